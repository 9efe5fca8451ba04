using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// 2D deterministic rigid-body world — circle/polygon/capsule bodies, contact events,
/// spatial queries (AABB overlap, circle overlap, raycast), and byte-exact snapshot/restore
/// with <see cref="StateHash"/> determinism anchor.
/// </summary>
public interface IPhysicsWorld2D
{
    FixVec2 Gravity { get; set; }

    /// <summary>Live body count (shrinks on despawn).</summary>
    int BodyCount { get; }

    BodyId2D CreateBody(in BodyDef2D def);
    /// <summary>
    /// Despawning lowers BodyCount, so it counts live bodies only, not every id ever issued.
    /// </summary>
    void DestroyBody(BodyId2D id);
    bool IsValid(BodyId2D id);

    FixVec2 GetPosition(BodyId2D id);
    void SetPosition(BodyId2D id, FixVec2 position);
    Fixed32 GetAngle(BodyId2D id);
    void SetAngle(BodyId2D id, Fixed32 angle);
    FixVec2 GetLinearVelocity(BodyId2D id);
    void SetLinearVelocity(BodyId2D id, FixVec2 velocity);
    Fixed32 GetAngularVelocity(BodyId2D id);
    void SetAngularVelocity(BodyId2D id, Fixed32 angularVelocity);
    int GetUserData(BodyId2D id);
    Fixed32 GetFriction(BodyId2D id);
    Fixed32 GetRestitution(BodyId2D id);
    void SetMaterial(BodyId2D id, Fixed32 friction, Fixed32 restitution);
    CollisionFilter GetCollisionFilter(BodyId2D id);
    void SetCollisionFilter(BodyId2D id, CollisionFilter filter);
    bool GetIsSensor(BodyId2D id);
    void SetIsSensor(BodyId2D id, bool isSensor);

    void ApplyImpulse(BodyId2D id, FixVec2 impulse, FixVec2 worldPoint);

    /// <summary>
    /// Contact events produced here accumulate until the next DrainContacts or
    /// DrainContactTransitions call.
    /// </summary>
    void Step(Fixed32 dt);

    // Contact observation — events since the last Step drain.
    IReadOnlyList<ContactEvent2D> DrainContacts();
    IReadOnlyList<ContactTransition2D> DrainContactTransitions();

    // Spatial queries — deterministic, read committed state only, NEVER Step.
    void OverlapAabb(in Aabb2D area, List<BodyId2D> results, uint layerMask = uint.MaxValue);
    /// <summary>
    /// The default layerMask of uint.MaxValue sets all 32 bits, so every layer matches.
    /// </summary>
    void OverlapCircle(FixVec2 center, Fixed32 radius, List<BodyId2D> results, uint layerMask = uint.MaxValue);
    bool Raycast(FixVec2 origin, FixVec2 direction, Fixed32 maxDistance, out RaycastHit2D hit,
        uint layerMask = uint.MaxValue);
    void RaycastAll(FixVec2 origin, FixVec2 direction, Fixed32 maxDistance,
        List<RaycastHit2D> results, uint layerMask = uint.MaxValue);

    // Snapshot/restore — byte-exact, stable-index ordered.
    byte[] Snapshot();
    /// <summary>
    /// Feed only bytes produced by Snapshot; the layout is ordered by stable body index.
    /// </summary>
    void Restore(byte[] snapshot);
    /// <summary>
    /// Worlds fed the same steps should report equal hashes; a mismatch marks divergence.
    /// </summary>
    uint StateHash();
}
