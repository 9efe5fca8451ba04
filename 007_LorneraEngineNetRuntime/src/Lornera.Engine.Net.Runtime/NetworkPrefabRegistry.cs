using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// The spawnable prefabs of one manager: a factory per prefab id, and optionally the behaviour contracts
/// its instances must carry. Registrations are part of the handshake's contract hash, so both endpoints
/// register the same prefabs before they start; after the contract is captured the registry is closed.
/// </summary>
public sealed class NetworkPrefabRegistry
{
    private readonly SortedDictionary<ushort, Entry> _entries = new();
    private bool _captured;

    private sealed record Entry(Func<NetworkObject> Factory, NetworkBehaviourContract[] Behaviours);

    /// <summary>Registers <paramref name="factory"/> for <paramref name="prefabId"/>.</summary>
    /// <param name="behaviours">The contracts of the instances' behaviours, in order; none skips the layout check.</param>
    public void Register(ushort prefabId, Func<NetworkObject> factory, params NetworkBehaviourContract[] behaviours)
    {
        ArgumentNullException.ThrowIfNull(factory);
        if (_captured)
            throw new InvalidOperationException("Prefabs cannot be registered after the network contract was captured for Start.");
        if (!_entries.TryAdd(prefabId, new Entry(factory, behaviours ?? [])))
            throw new InvalidOperationException($"Prefab {prefabId} is already registered.");
    }

    /// <summary>Instantiates a registered prefab for a spawn received from the server.</summary>
    public NetworkObject Create(ushort prefabId)
    {
        if (!_entries.TryGetValue(prefabId, out var entry))
            throw new InvalidDataException($"Prefab {prefabId} is not registered.");
        var obj = entry.Factory() ?? throw new InvalidOperationException($"Prefab {prefabId}'s factory returned null.");
        ValidateInstance(prefabId, obj);
        return obj;
    }

    /// <summary>Checks that <paramref name="obj"/> may be spawned as <paramref name="prefabId"/>.</summary>
    public void ValidateInstance(ushort prefabId, NetworkObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (!_entries.TryGetValue(prefabId, out var entry))
            throw new InvalidOperationException($"Prefab {prefabId} is not registered.");
        if (entry.Behaviours.Length == 0) return;
        bool matches = entry.Behaviours.Length == obj.Behaviours.Count;
        for (int i = 0; matches && i < obj.Behaviours.Count; i++)
            matches = NetworkBehaviourContract.TypeName(obj.Behaviours[i].GetType()) == entry.Behaviours[i].BehaviourType;
        if (!matches)
            throw new InvalidOperationException($"NetworkObject '{obj.GetType().FullName}' does not carry the behaviours prefab {prefabId} declares.");
    }

    /// <summary>The contract lines of the current registrations.</summary>
    public IEnumerable<string> PreviewContractEntries() =>
        _entries.Select(e => $"prefab:{e.Key}:{string.Join("|", e.Value.Behaviours.Select(b => b.ToString()))}").ToArray();

    /// <summary>Closes the registry and returns its contract lines.</summary>
    public IEnumerable<string> CaptureContractEntries()
    {
        _captured = true;
        return PreviewContractEntries();
    }
}
