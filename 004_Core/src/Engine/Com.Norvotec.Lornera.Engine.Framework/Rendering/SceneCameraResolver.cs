using System;
using System.Numerics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

/// <summary>
/// Picks the active <see cref="CameraComponent"/> in a world and maps it onto a <see cref="Camera"/>
/// using the entity's world transform (including parent chains).
/// </summary>
public static class SceneCameraResolver
{
    /// <summary>
    /// Returns the active camera with the highest <see cref="CameraComponent.Priority"/>, or <c>null</c> if none.
    /// </summary>
    /// <param name="world">World that contains entities and components.</param>
    /// <param name="reuse">
    /// Optional existing <see cref="Camera"/> to update in-place (useful to avoid per-frame allocations).
    /// When <c>null</c>, a new <see cref="Camera"/> instance is allocated.
    /// </param>
    public static Lornera.Engine.Scene.Camera? ResolveMainCamera(World world, Lornera.Engine.Scene.Camera? reuse = null)
    {
        ArgumentNullException.ThrowIfNull(world);

        CameraComponent? best = null;
        Entity? bestEntity = null;

        foreach (CameraComponent candidate in world.Query<CameraComponent>())
        {
            if (!candidate.ActiveInHierarchy)
            {
                continue;
            }

            // Strict greater-than means that on equal priority the camera met first in query order
            // wins.
            if (best is null || candidate.Priority > best.Priority)
            {
                best = candidate;
                bestEntity = candidate.Entity;
            }
        }

        if (best is null || bestEntity is null)
        {
            return null;
        }

        Lornera.Engine.Scene.Camera target = reuse ?? new Lornera.Engine.Scene.Camera();

        target.Projection = best.Projection;

        // Non-finite values fall back to 60 degrees; others are clamped to 1..179, so 90 becomes
        // about 1.5708 radians.
        float fovDegrees = float.IsFinite(best.FieldOfViewDegrees) ? Math.Clamp(best.FieldOfViewDegrees, 1f, 179f) : 60f;
        target.FieldOfViewRadians = fovDegrees * (MathF.PI / 180f);
        target.OrthographicSize = float.IsFinite(best.OrthographicSize) && best.OrthographicSize > 0f ? best.OrthographicSize : 5f;
        target.NearPlane = float.IsFinite(best.NearPlane) && best.NearPlane > 0f ? best.NearPlane : 0.1f;
        // The far plane must lie beyond the near plane; otherwise it falls back to at least 1000,
        // or near plus 1.
        target.FarPlane = float.IsFinite(best.FarPlane) && best.FarPlane > target.NearPlane ? best.FarPlane : MathF.Max(1000f, target.NearPlane + 1f);

        // If the world matrix cannot be decomposed, the node keeps its previous transform, which
        // for a reused camera is last frame's pose.
        if (Matrix4x4.Decompose(bestEntity.Node.WorldMatrix, out Vector3 scale, out Quaternion rotation, out Vector3 translation))
        {
            target.Node.SetLocal(translation, rotation, scale);
        }

        return target;
    }
}
