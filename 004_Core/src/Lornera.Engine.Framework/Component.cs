using Lornera.Engine.Net.Serialization;

namespace Lornera.Engine.Framework;

/// <summary>
/// Base of every entity part. The owning <see cref="Entity"/> drives the lifecycle
/// (attach, enable, world entry, pool spawn and their reverse) and records which of
/// those phases this instance has entered, so cleanup runs exactly once per phase.
/// </summary>
public abstract class Component
{
    private bool _enabled = true;

    /// <summary>The entity this component is attached to, or null while detached.</summary>
    public Entity? Entity { get; internal set; }

    /// <summary>The owning entity's transform node.</summary>
    public Scene.GraphNode Node =>
        Entity?.Node ?? throw new InvalidOperationException("A detached component has no transform node.");

    /// <summary>
    /// Whether this component authors itself as active. Changing it on an attached component
    /// runs OnEnable/OnDisable when the entity is enabled in its hierarchy.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Assigning the current value returns before any dispatch, so OnEnable/OnDisable never
            // run twice in a row.
            if (_enabled == value) return;
            var entity = Entity;
            // A detached component, or one its entity has not registered yet, only stores the
            // flag. No callbacks run and no save-callback check is made.
            if (entity is null || !entity.HasAttachedComponent(this))
            {
                _enabled = value;
                return;
            }

            // This check runs before the flag changes, so a rejected mutation leaves the component
            // exactly as it was.
            World.ThrowIfSaveApplicationCallbackMutation();
            _enabled = value;
            try { entity.DispatchComponentEnabledChanged(this, value); }
            catch when (value)
            {
                // Only a failed enable is rolled back to disabled. A failed disable propagates
                // with the flag already false.
                _enabled = false;
                throw;
            }
        }
    }

    /// <summary>Enabled itself and attached to an entity that is enabled in its hierarchy.</summary>
    public bool ActiveInHierarchy => _enabled && Entity is { EnabledInHierarchy: true };

    /// <summary>
    /// These lifecycle flags, the notification world and the generations are set by the owning
    /// entity. They travel together through CaptureReplacementState and RestoreReplacementState.
    /// </summary>
    internal bool AttachEntered;
    internal bool EnableEntered;
    internal bool WorldEntered;
    internal bool PoolSpawnEntered;
    internal World? WorldNotificationWorld;
    internal ulong AttachmentGeneration;
    internal long WorldAdmissionGeneration;
    internal ulong PoolSpawnGeneration;

    public virtual void OnAttach() { }
    public virtual void OnDetach() { }
    public virtual void OnEnable() { }
    public virtual void OnDisable() { }
    public virtual void OnDestroy() { }
    public virtual void OnWorldEnter(World world) { }
    public virtual void OnWorldExit(World world) { }

    /// <summary>Writes this component's save payload. Components without save state write nothing.</summary>
    public virtual void OnSerializeSave(Writer writer) { }

    /// <summary>Reads the payload written by <see cref="OnSerializeSave"/>.</summary>
    public virtual void OnDeserializeLoad(Reader reader) { }

    /// <summary>Snapshot of the data and lifecycle bookkeeping a component replacement hands over or rolls back.</summary>
    internal virtual ComponentReplacementState CaptureReplacementState() => new()
    {
        Enabled = _enabled,
        AttachEntered = AttachEntered,
        EnableEntered = EnableEntered,
        WorldEntered = WorldEntered,
        PoolSpawnEntered = PoolSpawnEntered,
        WorldNotificationWorld = WorldNotificationWorld,
        AttachmentGeneration = AttachmentGeneration,
        WorldAdmissionGeneration = WorldAdmissionGeneration,
        PoolSpawnGeneration = PoolSpawnGeneration,
    };

    /// <summary>
    /// Writes _enabled directly rather than through Enabled, so restoring runs no
    /// OnEnable/OnDisable and skips the save-callback check.
    /// </summary>
    internal virtual void RestoreReplacementState(in ComponentReplacementState state)
    {
        _enabled = state.Enabled;
        AttachEntered = state.AttachEntered;
        EnableEntered = state.EnableEntered;
        WorldEntered = state.WorldEntered;
        PoolSpawnEntered = state.PoolSpawnEntered;
        WorldNotificationWorld = state.WorldNotificationWorld;
        AttachmentGeneration = state.AttachmentGeneration;
        WorldAdmissionGeneration = state.WorldAdmissionGeneration;
        PoolSpawnGeneration = state.PoolSpawnGeneration;
    }
}
