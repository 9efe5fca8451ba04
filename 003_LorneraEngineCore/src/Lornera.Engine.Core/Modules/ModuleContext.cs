namespace Lornera.Engine.Core.Modules;

/// <summary>
/// Typed service registry shared by all modules.
///
/// Cross-module communication goes through this registry instead of direct module-to-module
/// references, keeping every module independent.
/// </summary>
public sealed class ModuleContext
{
    /// <summary>
    /// Keyed by the exact T passed to Provide, so a service provided as its concrete class is not
    /// found by asking for an interface it implements.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Type, object> _services = new();

    public ModuleHost Host { get; }

    internal ModuleContext(ModuleHost host) => Host = host;

    /// <summary>
    /// Providing the same T again replaces the earlier service.
    /// </summary>
    public void Provide<T>(T service) where T : class
        => _services[typeof(T)] = service;

    /// <summary>Gets a provided service, or null if none registered for T.</summary>
    public T? Get<T>() where T : class
        => _services.TryGetValue(typeof(T), out var s) ? (T)s : null;

    public bool TryGet<T>(out T? service) where T : class
    {
        if (_services.TryGetValue(typeof(T), out var s)) { service = (T)s; return true; }
        service = null;
        return false;
    }
}
