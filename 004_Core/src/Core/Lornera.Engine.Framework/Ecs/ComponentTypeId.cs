namespace Lornera.Engine.Framework.Ecs;

/// <summary>
/// Shared counter behind ComponentTypeId&lt;T&gt;; each closed generic type takes one value.
/// </summary>
internal static class ComponentTypeRegistry
{
    internal static int Next;
}

/// <summary>
/// A dense per-process id for each component type: signatures are one bit per id in a ulong,
/// which caps an <see cref="ArchetypeWorld"/> at 64 distinct component types. Queries remain
/// churn-free, since the id is a static that's initialized once per type.
/// </summary>
internal static class ComponentTypeId<T>
{
    /// <summary>
    /// Assigned in first-use order per type, so ids can differ between runs.
    /// </summary>
    public static readonly int Id = ComponentTypeRegistry.Next++;
}
