/*
 * Six primitive shapes stored as a byte, with Cube as the zero default.
 */
namespace Lornera.Engine.Framework;

public enum PrimitiveShape : byte
{
    Cube,
    Sphere,
    Plane,
    Cylinder,
    Cone,
    Capsule,
}
