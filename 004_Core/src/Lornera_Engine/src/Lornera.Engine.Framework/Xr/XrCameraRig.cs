namespace Lornera.Engine.Framework;

using System;
using System.Collections.Generic;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;

/// <summary>
/// Drives a <see cref="Camera"/> from an <see cref="IXrDisplay"/> each frame. The renderer reads
/// the camera's per-eye <see cref="Camera.Views"/>, so a stereo pass renders both eyes from one
/// automatically. The display is optional: when it is absent or its session is not active the
/// camera keeps its mono transform and view, so the same code drives flat and headset rendering.
/// </summary>
public sealed class XrCameraRig
{
    /// <summary>
    /// The buffer is reused across frames and sized for stereo. It only grows when more views
    /// arrive and never shrinks.
    /// </summary>
    View[] _scratch = new View[2];

    /// <param name="camera">The camera to drive.</param>
    public XrCameraRig(Camera camera)
    {
        Camera = camera;
    }

    /// <summary>Gets the camera driven by this rig.</summary>
    public Camera Camera
    {
        get;
    }

    /// <summary>Gets a value indicating whether the last <see cref="Sync"/> drove the camera from a headset.</summary>
    public bool IsActive
    {
        get; private set;
    }

    /// <summary>
    /// Reads the headset head pose and per-eye views and writes them into the camera. Call once per
    /// frame before rendering. Returns <see langword="true"/> when the camera was driven from the
    /// display, or <see langword="false"/> (keeping its mono transform and view) when there is no
    /// running session.
    /// </summary>
    /// <param name="display">The XR display, or <see langword="null"/> for flat-screen rendering.</param>
    public bool Sync(IXrDisplay? display)
    {
        if (display is null)
        {
            IsActive = false;
            return false;
        }

        IReadOnlyList<XrView> views = display.Views;
        // On these early returns, nothing is written to the camera.
        if (!display.IsSessionActive || views.Count == 0)
        {
            IsActive = false;
            return false;
        }

        XrPose pose = display.HeadPose;
        // Unit scale replaces any local scale on the camera node.
        Camera.Node.SetLocal(pose.Position, pose.Orientation, Vector3.One);

        if (_scratch.Length < views.Count)
        {
            _scratch = new View[views.Count];
        }

        for (int i = 0; i < views.Count; i++)
        {
            XrView v = views[i];
            _scratch[i] = new View(v.ViewMatrix, v.ProjectionMatrix, new Rect(v.ViewportX, v.ViewportY, v.ViewportWidth, v.ViewportHeight));
        }

        // The buffer may be longer than the current view count, so only the filled entries are
        // passed.
        Camera.SetViews(_scratch.AsSpan(0, views.Count));
        IsActive = true;
        return true;
    }
}
