namespace Lornera.Engine.Editor;

/// <summary>
/// The editor's notion of an asset's *kind* — what an <see cref="FieldKind.AssetRef"/> field is browsing for.
/// <see cref="Unknown"/> is what unrecognized extensions classify as.
/// </summary>
public enum AssetKind
{
    /// <summary>
    /// Int-backed, unlike FieldKind; default(AssetKind) is Unknown.
    /// </summary>
    Unknown, Texture, Model, Audio, Scene, Prefab, Script, Material
}
