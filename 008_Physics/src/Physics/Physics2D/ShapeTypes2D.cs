namespace Lornera.Engine.Physics.Physics2D;

/// <summary>Collision shape kinds with deterministic narrow-phase algorithms.</summary>
public enum ShapeType2D : byte
{
    /// <summary>Circle: analytic contact.</summary>
    Circle,
    /// <summary>Convex polygon: SAT edge-normal axes.</summary>
    Polygon,
    /// <summary>Capsule (segment swept by radius): closest-segment support, not SAT-as-polygon.</summary>
    Capsule,
    /// <summary>Convex polygon (the name authoring code uses).</summary>
    ConvexPolygon = Polygon,
    /// <summary>Box: a four-vertex polygon.</summary>
    Box = Polygon,
    /// <summary>Convex hull of authored points: a polygon.</summary>
    ConvexHull = Polygon,
}
