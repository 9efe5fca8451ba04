using System.Collections.Generic;
using System.Reflection;

namespace Lornera.Engine.Net.Abstractions;

/// <summary>
/// The contract hash two endpoints compare in their handshake: the generated message contracts
/// of the contract-root assemblies, plus the runtime registrations (prefabs and their behaviours).
/// </summary>
public static class NetworkContractFingerprint
{
    /// <summary>The type the network contract generator emits into each contract assembly.</summary>
    public const string GeneratedContractTypeName = "Lornera.Engine.Net.Generated.__GeneratedNetworkContract";

    /// <summary>The hash of an empty contract: no generated messages, no runtime registrations.</summary>
    public static readonly uint BaseHash = NetworkHash.Of("Lornera.Engine.Net.Contract/1");

    /// <summary>
    /// Folds the generated contract hash of each assembly into <see cref="BaseHash"/>, in a stable order
    /// (by assembly name). Assemblies without a generated contract add nothing.
    /// </summary>
    public static uint ForAssemblies(Assembly[] assemblies)
    {
        ArgumentNullException.ThrowIfNull(assemblies);
        var generated = new SortedDictionary<string, uint>(StringComparer.Ordinal);
        foreach (var assembly in assemblies)
        {
            ArgumentNullException.ThrowIfNull(assembly, nameof(assemblies));
            var field = assembly.GetType(GeneratedContractTypeName, throwOnError: false)
                ?.GetField("Hash", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field?.GetValue(null) is uint hash)
                generated[assembly.GetName().Name ?? assembly.FullName ?? string.Empty] = hash;
        }

        uint result = BaseHash;
        foreach (var (name, hash) in generated)
            result = NetworkHash.Append(NetworkHash.Append(result, name), hash);
        return result;
    }

    /// <summary>
    /// Folds the runtime registration entries, in order, into <paramref name="compiledHash"/>.
    /// Each entry is one canonical text line (e.g. a prefab id with its behaviour and sync contracts).
    /// No entries leave the hash unchanged.
    /// </summary>
    public static uint WithRuntimeGraph(uint compiledHash, IEnumerable<string> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        uint result = compiledHash;
        foreach (var entry in entries)
            result = NetworkHash.Append(NetworkHash.Append(result, entry), 0u);
        return result;
    }
}
