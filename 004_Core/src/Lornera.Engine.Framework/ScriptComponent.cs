/*
 * Adds to the component base an execution order and the started flag, plus bookkeeping for the
 * world's tick registration. When a component is replaced, its order and started flag go into the
 * replacement state and come back out. Its tick registration is not carried over.
 */
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

/// <summary>
/// Base for game-logic components. OnStart runs once, OnFixedTick runs per simulation
/// tick, OnUpdate/OnLateUpdate run each frame.
/// </summary>
public abstract class ScriptComponent : Component
{
    private int _order;
    internal bool Started;
    internal bool TickRegistered;
    internal World? TickRegistrationWorld;
    internal ulong TickRegistrationGeneration;
    internal override ComponentReplacementState CaptureReplacementState()
    {
        // The base state is extended rather than rebuilt, so whatever the base class captures is
        // kept.
        ComponentReplacementState state = base.CaptureReplacementState();
        state.Order = _order;
        state.Started = Started;
        return state;
    }

    internal override void RestoreReplacementState(in ComponentReplacementState state)
    {
        base.RestoreReplacementState(in state);
        _order = state.Order;
        Started = state.Started;
        // A restored component counts as unregistered; only the generation keeps its old value.
        TickRegistered = false;
        TickRegistrationWorld = null;
    }

    public int Order
    {
        get => _order;
        set
        {
            // Assigning the same value does nothing, so it neither triggers the mutation check nor
            // dirties the order.
            if (_order == value) return;
            Entity? entity = Entity;
            // The mutation check runs only when the component is actually attached to its entity.
            if (entity is not null && entity.HasAttachedComponent(this))
                World.ThrowIfSaveApplicationCallbackMutation();
            _order = value;
            // Only a registered component marks its world's tick order dirty; an unregistered one
            // just stores the value.
            if (TickRegistered)
                TickRegistrationWorld?.MarkTickOrderDirty();
        }
    }

    public virtual void OnStart() { }
    public virtual void OnFixedTick(in TickContext ctx) { }
    public virtual void OnUpdate(in RenderContext ctx) { }
    public virtual void OnLateUpdate(in RenderContext ctx) { }
}
