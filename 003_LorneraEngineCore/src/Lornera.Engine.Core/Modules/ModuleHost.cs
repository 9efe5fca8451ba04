namespace Lornera.Engine.Core.Modules;

/// <summary>Owns the <see cref="ModuleContext"/> that the host's modules share.</summary>
public sealed class ModuleHost
{
    public ModuleHost() => Context = new ModuleContext(this);

    /// <summary>The service registry the modules of this host provide to and resolve from.</summary>
    public ModuleContext Context { get; }
}
