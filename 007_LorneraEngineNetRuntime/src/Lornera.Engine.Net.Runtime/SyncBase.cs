using System.Collections.Generic;
using Lornera.Engine.Net.Serialization;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// Base of every synchronised type registered on a <see cref="NetworkBehaviour"/>: its index, settings,
/// dirty flag and authority revision, the send-rate gate, and per-connection acknowledgements of
/// unreliable full values.
/// </summary>
public abstract class SyncBase
{
    private Dictionary<int, uint>? _acknowledged;
    private uint _lastSentTick;
    private bool _hasSent;

    /// <summary>The behaviour this sync is registered on.</summary>
    public NetworkBehaviour? Behaviour { get; private set; }

    /// <summary>Permissions, channel and send rate. Set before registration.</summary>
    public SyncTypeSettings Settings { get; set; } = SyncTypeSettings.Default;

    /// <summary>This sync's index on its behaviour.</summary>
    public byte SyncIndex { get; private set; }

    /// <summary>The authority revision, raised by every change; never zero once changed.</summary>
    public uint Revision { get; private set; }

    /// <summary>Whether a change waits to be sent.</summary>
    public bool IsDirty { get; private set; }

    internal void Initialize(NetworkBehaviour behaviour, byte syncIndex)
    {
        Behaviour = behaviour;
        SyncIndex = syncIndex;
    }

    /// <summary>Records a local change: a new revision, and the behaviour joins the server's dirty set.</summary>
    protected void MarkDirty()
    {
        Revision = Revision == uint.MaxValue ? 1u : Revision + 1u;
        IsDirty = true;
        Behaviour?.MarkSyncDirty();
    }

    /// <summary>Every current recipient has this state: the change baseline moves up to it.</summary>
    internal void ClearDirty()
    {
        IsDirty = false;
        ResetState();
    }

    /// <summary>Whether the send rate allows a send at <paramref name="tick"/>.</summary>
    internal bool ShouldSend(uint tick, double tickDelta) =>
        Settings.SendRate <= 0f || !_hasSent ||
        unchecked(tick - _lastSentTick) * tickDelta >= Settings.SendRate - 1e-9;

    internal void MarkSent(uint tick)
    {
        _lastSentTick = tick;
        _hasSent = true;
    }

    internal void Acknowledge(int connectionId, uint revision)
    {
        _acknowledged ??= new();
        if (!_acknowledged.TryGetValue(connectionId, out uint known) || unchecked((int)(revision - known)) > 0)
            _acknowledged[connectionId] = revision;
    }

    internal bool HasAcknowledged(int connectionId) =>
        _acknowledged is not null && _acknowledged.TryGetValue(connectionId, out uint known) && known == Revision;

    internal abstract void WriteFull(Writer writer);

    internal abstract void ReadFull(Reader reader);

    internal virtual void WriteDelta(Writer writer) => WriteFull(writer);

    internal virtual void WriteDelta(Writer writer, int connectionId) => WriteDelta(writer);

    internal virtual void ReadDelta(Reader reader) => ReadFull(reader);

    internal virtual void ReadUnreliableFull(Reader reader) => ReadFull(reader);

    /// <summary>Moves the delta baseline to the current value.</summary>
    internal virtual void ResetState()
    {
    }

    internal virtual void ResetStateForConnection(int connectionId)
    {
    }

    internal virtual void ForgetConnection(int connectionId) => _acknowledged?.Remove(connectionId);

    internal virtual void ResetNetworkRuntimeState()
    {
        IsDirty = false;
        _hasSent = false;
        _acknowledged?.Clear();
    }

    /// <summary>The reader lost permission to read this sync: drop back to the initial value.</summary>
    internal virtual void ResetForPermissionRevoked()
    {
    }
}
