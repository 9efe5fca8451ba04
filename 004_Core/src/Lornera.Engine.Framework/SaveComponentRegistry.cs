namespace Lornera.Engine.Framework;

/// <summary>
/// Maps savable component types to stable save tags and back to a factory. Only registered
/// types are written by <see cref="SaveSystem"/>; the payload is the component's own
/// <see cref="Component.OnSerializeSave"/> codec.
/// </summary>
public sealed class SaveComponentRegistry
{
    private readonly Dictionary<Type, string> _tags = new();
    /// <summary>
    /// Ordinal comparison makes tags case-sensitive, so "Currency" and "currency" are different
    /// tags.
    /// </summary>
    private readonly Dictionary<string, Func<Component>> _factories = new(StringComparer.Ordinal);

    /// <summary>The engine's built-in savable components.</summary>
    public static SaveComponentRegistry CreateDefault()
    {
        var registry = new SaveComponentRegistry();
        // These tags are what saves store. Renaming one leaves older saves holding a tag that
        // Create no longer knows.
        registry.Register<CurrencyComponent>("Currency")
            .Register<InventoryComponent>("Inventory")
            .Register<ResourceComponent>("Resource")
            .Register<ProgressionComponent>("Progression")
            .Register<QuestComponent>("Quest");
        return registry;
    }

    public SaveComponentRegistry Register<T>(string tag) where T : Component, new()
    {
        ArgumentException.ThrowIfNullOrEmpty(tag);
        // The tag is checked before the type is added, so a duplicate tag throws without leaving a
        // stray entry in _tags.
        if (_factories.ContainsKey(tag))
            throw new ArgumentException($"Save tag '{tag}' is already registered.", nameof(tag));
        if (!_tags.TryAdd(typeof(T), tag))
            throw new ArgumentException($"Component type '{typeof(T).FullName}' is already registered.");
        _factories.Add(tag, static () => new T());
        return this;
    }

    public bool TryGetTag(Type componentType, out string tag)
    {
        ArgumentNullException.ThrowIfNull(componentType);
        return _tags.TryGetValue(componentType, out tag!);
    }

    /// <summary>A new, detached component for <paramref name="tag"/>, or null for an unknown tag.</summary>
    public Component? Create(string tag) => _factories.TryGetValue(tag, out var factory) ? factory() : null;
}
