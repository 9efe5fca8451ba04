/*
 * Plain mutable description of a body to create: motion type, shape and its dimensions, material,
 * flags, collision filter and a user integer. Factory methods each fill in one shape and share the
 * same material defaults.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>
    /// A value type, so copying a def copies every field except HullVertices, whose array is shared
    /// by reference between the copies.
    /// </summary>
    public struct BodyDef3D
    {
        public BodyType3D Type;
        public ShapeType3D Shape;
        public FixVec3 Position;
        public FixVec3 LinearVelocity;
        public FixVec3 AngularVelocity;

        /// <summary>
        /// Set by the Sphere and Capsule factories. HalfExtents is set by BoxShape and Capsule.
        /// </summary>
        public Fixed32 Radius;
        public FixVec3 HalfExtents;
        /// <summary>Local-space convex hull vertices, used when <see cref="Shape"/> == <see cref="ShapeType3D.Convex"/>.</summary>
        public FixVec3[] HullVertices;
        public Fixed32 Density;
        public Fixed32 Restitution;
        public Fixed32 Friction;

        public bool FixedRotation;
        public bool Bullet;

        /// <summary>
        /// NullPhysicsWorld3D does not store this as given but passes it through Resolve(0u) first,
        /// both on creation and in SetCollisionFilter.
        /// </summary>
        public CollisionFilter Filter;
        public bool IsSensor;
        /// <summary>
        /// Stored by NullPhysicsWorld3D and returned from GetUserData, which gives 0 for an invalid
        /// handle.
        /// </summary>
        public int UserData;

        /// <summary>
        /// Every factory sets Density to one, Restitution to zero and Friction to 0.3. Filter,
        /// IsSensor, UserData and the two flags keep their default values, so callers assign them
        /// afterwards.
        /// </summary>
        public static BodyDef3D Sphere(FixVec3 position, Fixed32 radius, BodyType3D type = BodyType3D.Dynamic) => new()
        {
            Type = type, Shape = ShapeType3D.Sphere, Position = position, Radius = radius,
            Density = Fixed32.One, Restitution = Fixed32.Zero, Friction = Fixed32.FromDouble(0.3),
        };

        /// <summary>
        /// Sets HalfExtents but leaves Radius zero, just as the Sphere factory leaves HalfExtents
        /// zero.
        /// </summary>
        public static BodyDef3D BoxShape(FixVec3 position, FixVec3 halfExtents, BodyType3D type = BodyType3D.Dynamic) => new()
        {
            Type = type, Shape = ShapeType3D.Box, Position = position, HalfExtents = halfExtents,
            Density = Fixed32.One, Restitution = Fixed32.Zero, Friction = Fixed32.FromDouble(0.3),
        };

        /// <summary>Convex hull from local-space vertices. The array is used as-is.</summary>
        public static BodyDef3D Convex(FixVec3[] localVertices, FixVec3 position, BodyType3D type = BodyType3D.Dynamic) => new()
        {
            Type = type, Shape = ShapeType3D.Convex, Position = position, HullVertices = localVertices,
            Density = Fixed32.One, Restitution = Fixed32.Zero, Friction = Fixed32.FromDouble(0.3),
        };

        /// <summary>Capsule with the given <paramref name="radius"/> and <paramref name="halfHeight"/>;
        /// <see cref="HalfExtents"/> is set to (radius, halfHeight, radius).</summary>
        public static BodyDef3D Capsule(FixVec3 position, Fixed32 radius, Fixed32 halfHeight, BodyType3D type = BodyType3D.Dynamic) => new()
        {
            Type = type, Shape = ShapeType3D.Capsule, Position = position, Radius = radius,
            HalfExtents = new FixVec3(radius, halfHeight, radius),
            Density = Fixed32.One, Restitution = Fixed32.Zero, Friction = Fixed32.FromDouble(0.3),
        };
    }
}
