/*
 * Describes a 2D body before it is created, as a plain struct of fields: motion type, shape kind
 * and its geometry, pose, velocities, material, collision filtering and tags. Each static factory
 * fills in one shape's geometry, sets density to one and friction to the shared default, and
 * leaves every other field at its zero default. Restitution, angle, velocities, flags and user
 * data therefore start at zero unless the caller assigns them afterward.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

public struct BodyDef2D
{
    public BodyType2D Type;
    public ShapeType2D Shape;
    public FixVec2 Position;
    public Fixed32 Angle;
    public FixVec2 LinearVelocity;
    public Fixed32 AngularVelocity;
    public Fixed32 Radius;
    /// <summary>
    /// Polygon vertices in local space; the circle and capsule factories leave this null.
    /// </summary>
    public FixVec2[]? Vertices;
    /// <summary>Local-space capsule endpoints (used when <see cref="Shape"/> is <see cref="ShapeType2D.Capsule"/>).</summary>
    public FixVec2 CapsuleA;
    public FixVec2 CapsuleB;
    public Fixed32 Density;
    public Fixed32 Restitution;
    public Fixed32 Friction;
    public bool FixedRotation;
    public bool Bullet;
    public CollisionFilter Filter;
    public bool IsSensor;
    public int UserData;
    public uint Layer;

    public static BodyDef2D Circle(FixVec2 position, Fixed32 radius, BodyType2D type = BodyType2D.Dynamic)
    {
        return new BodyDef2D
        {
            Type = type,
            Shape = ShapeType2D.Circle,
            Position = position,
            Radius = radius,
            Density = Fixed32.One,
            Friction = DefaultFriction,
        };
    }

    /// <summary>
    /// Builds an axis-aligned rectangle centred on the body as four corners in counter-clockwise
    /// order from bottom-left; halfExtents (1, 0.5) gives (-1,-0.5), (1,-0.5), (1,0.5), (-1,0.5), a
    /// 2 by 1 box.
    /// </summary>
    public static BodyDef2D BoxShape(FixVec2 position, FixVec2 halfExtents, BodyType2D type = BodyType2D.Dynamic)
    {
        Fixed32 hx = halfExtents.X;
        Fixed32 hy = halfExtents.Y;
        FixVec2[] verts =
        {
            new(-hx, -hy),
            new(hx, -hy),
            new(hx, hy),
            new(-hx, hy),
        };
        return new BodyDef2D
        {
            Type = type,
            Shape = ShapeType2D.Polygon,
            Position = position,
            Vertices = verts,
            Density = Fixed32.One,
            Friction = DefaultFriction,
        };
    }

    /// <summary>
    /// Stores the caller's array reference itself, so later edits to that array show through in
    /// this definition.
    /// </summary>
    public static BodyDef2D ConvexPolygon(
        FixVec2 position,
        FixVec2[] localVertices,
        BodyType2D type = BodyType2D.Dynamic)
    {
        return new BodyDef2D
        {
            Type = type,
            Shape = ShapeType2D.Polygon,
            Position = position,
            Vertices = localVertices,
            Density = Fixed32.One,
            Friction = DefaultFriction,
        };
    }

    /// <summary>Capsule: local segment <paramref name="localA"/>–<paramref name="localB"/> with swept radius.</summary>
    public static BodyDef2D Capsule(
        FixVec2 position,
        FixVec2 localA,
        FixVec2 localB,
        Fixed32 radius,
        BodyType2D type = BodyType2D.Dynamic)
    {
        return new BodyDef2D
        {
            Type = type,
            Shape = ShapeType2D.Capsule,
            Position = position,
            CapsuleA = localA,
            CapsuleB = localB,
            Radius = radius,
            Density = Fixed32.One,
            Friction = DefaultFriction,
        };
    }

    /// <summary>
    /// Being a property, this converts 0.3 to fixed point again on every factory call rather than
    /// reading a stored value.
    /// </summary>
    private static Fixed32 DefaultFriction => Fixed32.FromDouble(0.3);
}
