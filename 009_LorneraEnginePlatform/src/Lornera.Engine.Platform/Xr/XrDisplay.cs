using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Platform;

/// <summary>A head-mounted display session: the tracked head pose and one view per eye.</summary>
public interface IXrDisplay
{
    /// <summary>Whether a session is running and its poses and views are current.</summary>
    bool IsSessionActive { get; }
    /// <summary>The tracked head pose in the display's reference space.</summary>
    XrPose HeadPose { get; }
    /// <summary>Per-eye views of the current frame (empty without a session).</summary>
    IReadOnlyList<XrView> Views { get; }
}

/// <summary>A tracked position and orientation.</summary>
public readonly record struct XrPose(Vector3 Position, Quaternion Orientation);

/// <summary>One eye's view and projection, with its viewport as fractions of the surface.</summary>
public readonly record struct XrView(
    Matrix4x4 ViewMatrix, Matrix4x4 ProjectionMatrix,
    float ViewportX, float ViewportY, float ViewportWidth, float ViewportHeight);
