/*
 * Computes 2D camera positions: ClampedOrigin turns a target centre into a top-left view origin
 * kept inside the world rectangle, and Smooth moves the current origin toward that result each
 * frame. Both reject non-finite input, and a caller typically feeds ClampedOrigin's output to
 * Smooth as the desired position.
 */
using System;
using System.Numerics;

namespace Lornera.Engine.Scene;

public static class CameraFollow2D
{
    public static Vector2 ClampedOrigin(Vector2 targetCenter, Vector2 viewSize, Vector2 worldSize)
    {
        if (!IsFinite(targetCenter) || !IsFinite(viewSize) || !IsFinite(worldSize) ||
            viewSize.X <= 0f || viewSize.Y <= 0f || worldSize.X <= 0f || worldSize.Y <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(viewSize), "Camera vectors must be finite and dimensions positive.");
        }

        // The origin is the target minus half the view, clamped per axis; for example, world width
        // 800, view 320 and target x 100 give -60, which clamps to 0.
        return new Vector2(
            ClampAxis(targetCenter.X - viewSize.X * 0.5f, viewSize.X, worldSize.X),
            ClampAxis(targetCenter.Y - viewSize.Y * 0.5f, viewSize.Y, worldSize.Y));
    }

    public static Vector2 Smooth(Vector2 current, Vector2 desired, float deltaSeconds,
        float responsiveness = 10f, float snapDistance = float.PositiveInfinity)
    {
        if (!IsFinite(current) || !IsFinite(desired) ||
            !float.IsFinite(deltaSeconds) || deltaSeconds < 0f ||
            !float.IsFinite(responsiveness) || responsiveness < 0f ||
            float.IsNaN(snapDistance) || snapDistance < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(deltaSeconds));
        }

        // The default infinite snap distance never snaps; a finite one jumps straight to the
        // target after a teleport or large cut.
        if (Vector2.DistanceSquared(current, desired) > snapDistance * snapDistance)
            return desired;
        // The blend factor is deltaSeconds times responsiveness, capped at 1; at 60 fps with
        // responsiveness 10 the camera covers about 16.7% of the remaining gap per frame.
        return Vector2.Lerp(current, desired, Math.Clamp(deltaSeconds * responsiveness, 0f, 1f));
    }

    /// <summary>
    /// When the view is at least as wide as the world, the world is centred instead of clamped, so
    /// the origin goes negative: view 1000 on world 800 gives -100.
    /// </summary>
    private static float ClampAxis(float origin, float view, float world)
        => view >= world ? (world - view) * 0.5f : Math.Clamp(origin, 0f, world - view);
    private static bool IsFinite(Vector2 value) => float.IsFinite(value.X) && float.IsFinite(value.Y);
}
