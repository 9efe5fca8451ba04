using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// 3D deterministic rigid-body world — sphere/box/convex/capsule bodies, contact
/// events, spatial queries (AABB overlap, sphere overlap, raycast), and byte-exact
/// snapshot/restore with a <see cref="StateHash"/> determinism anchor.
/// </summary>
public interface IPhysicsWorld3D
{
    FixVec3 Gravity { get; set; }

    /// <summary>Live body count (shrinks on despawn).</summary>
    int BodyCount { get; }

    BodyId3D CreateBody(in BodyDef3D def);
    /// <summary>
    /// Despawning lowers BodyCount, so it counts live bodies only.
    /// </summary>
    void DestroyBody(BodyId3D id);
    bool IsValid(BodyId3D id);

    FixVec3 GetPosition(BodyId3D id);
    void SetPosition(BodyId3D id, FixVec3 position);
    FixQuat GetOrientation(BodyId3D id);
    void SetOrientation(BodyId3D id, FixQuat orientation);
    FixVec3 GetLinearVelocity(BodyId3D id);
    void SetLinearVelocity(BodyId3D id, FixVec3 velocity);
    /// <summary>
    /// This is a vector rate in 3D, where 2D uses a scalar Fixed32.
    /// </summary>
    FixVec3 GetAngularVelocity(BodyId3D id);
    void SetAngularVelocity(BodyId3D id, FixVec3 angularVelocity);
    int GetUserData(BodyId3D id);
    Fixed32 GetFriction(BodyId3D id);
    Fixed32 GetRestitution(BodyId3D id);
    void SetMaterial(BodyId3D id, Fixed32 friction, Fixed32 restitution);
    CollisionFilter GetCollisionFilter(BodyId3D id);
    void SetCollisionFilter(BodyId3D id, CollisionFilter filter);
    bool GetIsSensor(BodyId3D id);
    void SetIsSensor(BodyId3D id, bool isSensor);

    void ApplyImpulse(BodyId3D id, FixVec3 impulse, FixVec3 worldPoint);

    /// <summary>
    /// Contact events found here accumulate until they are drained.
    /// </summary>
    void Step(Fixed32 dt);

    // Contact observation — events since the last Step drain.
    IReadOnlyList<ContactEvent3D> DrainContacts();
    IReadOnlyList<ContactTransition3D> DrainContactTransitions();

    // Spatial queries — deterministic, read committed state only, NEVER Step.
    void OverlapAabb(in Aabb3D area, List<BodyId3D> results, uint layerMask = uint.MaxValue);
    /// <summary>
    /// layerMask defaults to all 32 bits set, which matches every layer.
    /// </summary>
    void OverlapSphere(FixVec3 center, Fixed32 radius, List<BodyId3D> results, uint layerMask = uint.MaxValue);
    bool Raycast(FixVec3 origin, FixVec3 direction, Fixed32 maxDistance, out RaycastHit3D hit,
        uint layerMask = uint.MaxValue);

    // Snapshot/restore — byte-exact, stable-index ordered.
    byte[] Snapshot();
    /// <summary>
    /// Feed only bytes produced by Snapshot; the layout is ordered by stable body index.
    /// </summary>
    void Restore(byte[] snapshot);
    /// <summary>
    /// Equal hashes after equal step sequences are the determinism check across worlds.
    /// </summary>
    uint StateHash();
}
