namespace Lornera.Engine.Editor;

/// <summary>
/// Registers the set of components shipped with the engine and that
/// the editor's Add Component palette knows about by default.
/// </summary>
public static partial class BuiltinComponents
{
    /// <summary>
    /// Each call builds and returns a new registry with the built-in components registered.
    /// </summary>
    public static EditorComponentRegistry CreateDefaultRegistry()
    {
        var r = new EditorComponentRegistry();
        Register(r);
        return r;
    }
}
