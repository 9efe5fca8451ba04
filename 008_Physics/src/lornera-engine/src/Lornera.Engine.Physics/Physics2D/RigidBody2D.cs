/*
 * Holds internal shape geometry and a rigid pose. Transform2D computes cosine and sine once at
 * construction, and Apply (rotate, then translate), Rotate and InvRotate reuse them. InvRotate
 * applies the transposed rotation, which undoes Rotate.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

internal sealed class Shape2D
{
    public ShapeType2D Type;
    public Fixed32 Radius;
    /// <summary>
    /// Empty arrays rather than null, so shapes without vertices can still be iterated.
    /// </summary>
    public FixVec2[] Verts = Array.Empty<FixVec2>();
    public FixVec2[] Normals = Array.Empty<FixVec2>();
}

internal readonly struct Transform2D
{
    public readonly FixVec2 P;
    public readonly Fixed32 C, S;

    public Transform2D(FixVec2 p, Fixed32 angle)
    {
        P = p;
        C = Fixed32.Cos(angle);
        S = Fixed32.Sin(angle);
    }

    public FixVec2 Apply(FixVec2 v) => new(
        P.X + (C * v.X - S * v.Y),
        P.Y + (S * v.X + C * v.Y));

    public FixVec2 Rotate(FixVec2 v) => new(
        C * v.X - S * v.Y,
        S * v.X + C * v.Y);

    public FixVec2 InvRotate(FixVec2 v) => new(
        C * v.X + S * v.Y,
        -S * v.X + C * v.Y);
}
