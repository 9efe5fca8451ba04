using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>One level of a LOD (level-of-detail) pyramid: a mesh reference and the
/// maximum camera distance at which it's used.</summary>
public readonly struct LodLevel
{
    public readonly Mesh Mesh;
    public readonly float MaxDistance;

    public LodLevel(Mesh mesh, float maxDistance)
    {
        Mesh = mesh;
        MaxDistance = maxDistance;
    }
}

/// <summary>Distance-based mesh selector. <see cref="Select"/> returns the first mesh whose
/// <c>MaxDistance</c> covers the input distance, or <c>null</c> if no level covers it.
/// Levels are expected to be added in ascending <c>MaxDistance</c> order; if two
/// levels share the same <c>MaxDistance</c>, the one added first wins.</summary>
public sealed class LodGroup
{
    private readonly List<LodLevel> _levels = new();

    /// <summary>Distance past which the object isn't drawn at all. <c>0</c> = never cull.</summary>
    public float CullDistance { get; set; }

    public int LevelCount => _levels.Count;
    public IReadOnlyList<LodLevel> Levels => _levels;

    /// <summary>Registers a mesh to use up to (and including) <paramref name="maxDistance"/>
    /// from the camera. Returns <c>this</c> so you can chain.</summary>
    public LodGroup AddLevel(Mesh mesh, float maxDistance)
    {
        _levels.Add(new LodLevel(mesh, maxDistance));
        return this;
    }

    /// <summary>Index of the level to use at the given camera distance, or <c>-1</c> if past
    /// <see cref="CullDistance"/> or past the last level's <c>MaxDistance</c>.</summary>
    public int SelectLevel(float distance)
    {
        if (_levels.Count == 0) return -1;
        // A CullDistance of zero or below never culls; a positive one overrides any level whose
        // MaxDistance reaches further.
        if (CullDistance > 0f && distance > CullDistance) return -1;

        // Levels are scanned in insertion order and never sorted, so the first level with distance
        // <= MaxDistance wins, even if a later one has a smaller MaxDistance.
        for (int i = 0; i < _levels.Count; i++)
            if (distance <= _levels[i].MaxDistance) return i;
        return -1;
    }

    /// <summary>Mesh for the level selected at <paramref name="distance"/>, or <c>null</c> if
    /// the object should be culled.</summary>
    public Mesh? Select(float distance)
    {
        int i = SelectLevel(distance);
        return i < 0 ? null : _levels[i].Mesh;
    }

    /// <summary>Same as <see cref="SelectLevel"/> but uses actual screen-space size (in NDC,
    /// i.e. fraction of viewport height covered by the bounding sphere) to be FOV-correct —
    /// useful when the camera FOV varies, since <see cref="SelectLevel"/>'s per-level
    /// distances only make sense at the FOV they were tuned for.</summary>
    public int SelectLevelByScreenHeight(float distance, float boundsRadius, float fovYRadians)
    {
        // A near-zero distance skips the division below and picks level 0. An empty group gives
        // -1.
        if (_levels.Count == 0 || distance <= 0.0001f) return _levels.Count > 0 ? 0 : -1;
        // Example: radius 1, distance 10 and fovY 90° give tan 45° = 1, so 2·1/(10·1) = 0.2 of the
        // viewport height.
        float screenHeight = 2f * boundsRadius / (distance * (float)Math.Tan(fovYRadians * 0.5));

        // Walk from finest to coarsest. Any level whose threshold the object is still
        // covering enough pixels for stays picked; the first one that drops below the
        // threshold is the one we want.
        for (int i = 0; i < _levels.Count; i++)
        {
            // Each threshold is the screen height the object would have at that level's
            // MaxDistance, using the same formula.
            float threshold = 2f * boundsRadius / (_levels[i].MaxDistance * (float)Math.Tan(fovYRadians * 0.5));
            if (screenHeight >= threshold) return i;
        }
        return -1;     // smaller on screen than the coarsest level's threshold → cull
    }
}
