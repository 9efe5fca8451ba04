using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>
/// A foundational IK constraint: twist a *leaf-ish* joint (head, spine tip, weapon
/// arm root) so its chosen local axis points at a world target. The solve is
/// one shortest-arc rotation (`FromTo`) composed onto the joint's current world
/// rotation, with an optional max-angle clamp so the head can't spin 180°. Needs
/// the joint's global transform, which is why it sits last in a
/// `SkeletonModifierStack`.
/// </summary>
public static class LookAtController
{
    /// <summary>Returns a new WORLD rotation for the joint so `localForward` (a direction in the joint's local space, e.g. -Z for a rifle barrel, or +Y for a spine) points at `target`. `maxAngleRad` clamps how far the joint may twist off its current facing.</summary>
    public static Quaternion Solve(Vector3 jointWorldPos, Quaternion currentWorldRot, Vector3 target, Vector3 localForward, float maxAngleRad = MathF.PI)
    {
        Vector3 toTarget = target - jointWorldPos;
        // 1e-12 on the squared length is a distance of 1e-6; below that the direction is
        // undefined.
        if (toTarget.LengthSquared() < 1e-12f) return currentWorldRot; // target's on top of the joint — nothing to solve
        Vector3 desired = Vector3.Normalize(toTarget);

        // Where the joint's forward currently points in world space.
        Vector3 current = Vector3.Normalize(Vector3.Transform(localForward, currentWorldRot));
        Quaternion delta = FromTo(current, desired);

        // A shortest-arc delta never exceeds π, so a limit at or within 1e-4 of π cannot bite and
        // the clamp is skipped.
        if (maxAngleRad < MathF.PI - 1e-4f) delta = ClampAngle(delta, maxAngleRad);
        // delta multiplies on the left, so it is applied after currentWorldRot, as a world-space
        // turn.
        return Quaternion.Normalize(delta * currentWorldRot); // compose the twist on top
    }

    // Shortest-arc quaternion taking `from` onto `to` — the half-vector trick (no
    // acos). Handles the degenerate antiparallel case by picking any perpendicular axis.
    internal static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        float d = Vector3.Dot(from, to);
        if (d >= 0.999999f) return Quaternion.Identity;            // already aligned
        if (d <= -0.999999f)
        {   // opposite — 180° about any axis perpendicular to `from`
            // Crossing with UnitX fails only when `from` lies along X; UnitY then gives a usable
            // perpendicular.
            Vector3 axis = Vector3.Cross(Vector3.UnitX, from);
            if (axis.LengthSquared() < 1e-6f) axis = Vector3.Cross(Vector3.UnitY, from);
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.PI);
        }
        Vector3 cross = Vector3.Cross(from, to);
        // Example: from = X and to = Y give d = 0 and cross = Z, so (0,0,1,1) normalises to a 90°
        // turn about Z. W = 1 + d ≥ 0 keeps the result on the short arc.
        return Quaternion.Normalize(new Quaternion(cross.X, cross.Y, cross.Z, 1f + d));
    }

    // Clamp a rotation quaternion's rotation angle to maxAngleRad, keeping its axis:
    // recover the axis from the vector part and rebuild the rotation at maxAngleRad.
    internal static Quaternion ClampAngle(Quaternion q, float maxAngleRad)
    {
        q = Quaternion.Normalize(q);
        float angle = 2f * MathF.Acos(Math.Clamp(q.W, -1f, 1f));
        if (angle <= maxAngleRad) return q;
        float s = MathF.Sqrt(Math.Max(0f, 1f - q.W * q.W)); // sin(θ/2)
        // A sin(θ/2) near zero leaves no recoverable axis in the vector part, so identity is
        // returned.
        if (s < 1e-6f) return Quaternion.Identity;
        var axis = new Vector3(q.X, q.Y, q.Z) / s;
        return Quaternion.CreateFromAxisAngle(axis, maxAngleRad);
    }
}
