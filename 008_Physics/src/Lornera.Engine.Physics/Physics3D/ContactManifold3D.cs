/*
 * Holds a contact manifold of up to four points, each in its own fixed field next to its own
 * penetration depth. The public constructor gives every point the manifold's penetration, while
 * PersistentSingle and TwoPoint use private constructors that keep per-point depths and set unused
 * slots to default. GetPoint and GetPenetration read slots by index, and WithNormal copies
 * everything except the normal.
 */
namespace Lornera.Engine.Physics.Physics3D;

using Lornera.Engine.Core;

internal readonly struct ManifoldPoint3D
{
    public readonly FixVec3 PointA;
    public readonly FixVec3 PointB;
    /// <summary>
    /// Zero means the point has no stable feature; BoxHullTopology3D.TryRemapManifold passes such
    /// points through unchanged and lets several of them share it.
    /// </summary>
    public readonly uint FeatureId;

    public ManifoldPoint3D(FixVec3 pointA, FixVec3 pointB, uint featureId)
    {
        PointA = pointA;
        PointB = pointB;
        FeatureId = featureId;
    }
}

internal readonly struct ContactManifold3D
{
    public readonly FixVec3 Normal;
    public readonly Fixed32 Penetration;
    /// <summary>
    /// The public constructor stores slots past Count as given, while the private constructors set
    /// them to default.
    /// </summary>
    public readonly int Count;

    private readonly ManifoldPoint3D _point0;
    private readonly ManifoldPoint3D _point1;
    private readonly ManifoldPoint3D _point2;
    private readonly ManifoldPoint3D _point3;
    private readonly Fixed32 _penetration0;
    private readonly Fixed32 _penetration1;
    private readonly Fixed32 _penetration2;
    private readonly Fixed32 _penetration3;

    public ContactManifold3D(FixVec3 normal, Fixed32 penetration, int count,
        ManifoldPoint3D point0, ManifoldPoint3D point1,
        ManifoldPoint3D point2, ManifoldPoint3D point3)
    {
        Normal = normal;
        Penetration = penetration;
        Count = count;
        _point0 = point0;
        _point1 = point1;
        _point2 = point2;
        _point3 = point3;
        // Every per-point depth is the shared penetration here; distinct depths need
        // PersistentSingle or TwoPoint.
        _penetration0 = penetration;
        _penetration1 = penetration;
        _penetration2 = penetration;
        _penetration3 = penetration;
    }

    private ContactManifold3D(FixVec3 normal, Fixed32 penetration, ManifoldPoint3D point, Fixed32 pointPenetration)
    {
        Normal = normal;
        Penetration = penetration;
        Count = 1;
        _point0 = point;
        _point1 = default;
        _point2 = default;
        _point3 = default;
        _penetration0 = pointPenetration;
        _penetration1 = default;
        _penetration2 = default;
        _penetration3 = default;
    }

    private ContactManifold3D(FixVec3 normal, Fixed32 penetration,
        ManifoldPoint3D point0, Fixed32 penetration0,
        ManifoldPoint3D point1, Fixed32 penetration1)
    {
        Normal = normal;
        Penetration = penetration;
        Count = 2;
        _point0 = point0;
        _point1 = point1;
        _point2 = default;
        _point3 = default;
        _penetration0 = penetration0;
        _penetration1 = penetration1;
        _penetration2 = default;
        _penetration3 = default;
    }

    public static ContactManifold3D Single(FixVec3 normal, Fixed32 penetration, FixVec3 point)
    {
        // The same point serves as both PointA and PointB and the feature id is 0, so the point
        // carries no stable feature.
        return new ContactManifold3D(normal, penetration, 1,
            new ManifoldPoint3D(point, point, 0), default, default, default);
    }

    public static ContactManifold3D PersistentSingle(FixVec3 normal, Fixed32 penetration,
        ManifoldPoint3D point, Fixed32 pointPenetration)
    {
        return new ContactManifold3D(normal, penetration, point, pointPenetration);
    }

    public static ContactManifold3D TwoPoint(FixVec3 normal, Fixed32 penetration,
        ManifoldPoint3D point0, Fixed32 penetration0,
        ManifoldPoint3D point1, Fixed32 penetration1)
    {
        return new ContactManifold3D(normal, penetration, point0, penetration0, point1, penetration1);
    }

    public ManifoldPoint3D GetPoint(int index)
    {
        // Indices above 3 throw, but an index below 4 and at or past Count returns an unused slot
        // without an error.
        return index switch
        {
            0 => _point0,
            1 => _point1,
            2 => _point2,
            3 => _point3,
            _ => throw new System.ArgumentOutOfRangeException(nameof(index))
        };
    }

    public Fixed32 GetPenetration(int index)
    {
        // Same index rule as GetPoint; for manifolds from the public constructor every index 0..3
        // returns the shared penetration.
        return index switch
        {
            0 => _penetration0,
            1 => _penetration1,
            2 => _penetration2,
            3 => _penetration3,
            _ => throw new System.ArgumentOutOfRangeException(nameof(index))
        };
    }

    public ContactManifold3D WithNormal(FixVec3 normal)
    {
        return new ContactManifold3D(normal, this);
    }

    /// <summary>
    /// Takes over every field except Normal, so feature ids and per-point depths survive a change
    /// of normal.
    /// </summary>
    private ContactManifold3D(FixVec3 normal, in ContactManifold3D source)
    {
        Normal = normal;
        Penetration = source.Penetration;
        Count = source.Count;
        _point0 = source._point0;
        _point1 = source._point1;
        _point2 = source._point2;
        _point3 = source._point3;
        _penetration0 = source._penetration0;
        _penetration1 = source._penetration1;
        _penetration2 = source._penetration2;
        _penetration3 = source._penetration3;
    }
}
