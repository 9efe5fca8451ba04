using System.Globalization;
using System.Linq;

namespace Lornera.Engine.Net.Runtime;

/// <summary>The wire contract of one sync: its type, settings and payload layout token.</summary>
public sealed record NetworkSyncContract(string SyncType, SyncTypeSettings Settings, string LayoutToken)
{
    /// <summary>
    /// Names the sync type with the same version-free TypeName as behaviours, so the contract text
    /// stays the same when only an assembly version changes.
    /// </summary>
    public static NetworkSyncContract For<TSync>(SyncTypeSettings settings, string layoutToken)
        where TSync : SyncBase =>
        new(NetworkBehaviourContract.TypeName(typeof(TSync)), settings, layoutToken);

    /// <summary>The canonical text folded into the contract hash.</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture,
        $"{SyncType}/{Settings.WritePermission}/{Settings.ReadPermission}/{Settings.SendRate:R}/{(byte)Settings.Channel}/{LayoutToken}");
}

/// <summary>The wire contract of one behaviour type: its syncs in registration order.</summary>
public sealed record NetworkBehaviourContract(string BehaviourType, NetworkSyncContract[] Syncs)
{
    /// <summary>
    /// The syncs keep the order passed here, and ToString joins them in that order, so reordering
    /// the arguments changes the canonical text and the hash.
    /// </summary>
    public static NetworkBehaviourContract For<TBehaviour>(params NetworkSyncContract[] syncs)
        where TBehaviour : NetworkBehaviour =>
        new(TypeName(typeof(TBehaviour)), syncs);

    /// <summary>The canonical text folded into the contract hash.</summary>
    public override string ToString() => $"{BehaviourType}[{string.Join(";", Syncs.Select(s => s.ToString()))}]";

    /// <summary>A type name without assembly versions, so the hash stays the same across builds.</summary>
    internal static string TypeName(Type type) => type.IsGenericType
        ? $"{type.Namespace}.{type.Name}<{string.Join(",", type.GetGenericArguments().Select(TypeName))}>"
        : type.FullName ?? type.Name;
}
