namespace Lornera.Engine.Editor;

/// <summary>
/// Which editor widget a reflected field wants.
/// </summary>
public enum FieldKind : byte
{
    /// <summary><c>float</c> — a drag widget.</summary>
    Float,
    /// <summary><c>int</c> — a drag widget rounded at write.</summary>
    Int,
    /// <summary><c>bool</c> — a checkbox.</summary>
    Bool,
    /// <summary><c>System.Numerics.Vector3</c>.</summary>
    Vec3,
    /// <summary><c>System.Numerics.Quaternion</c>.</summary>
    Quaternion,
    /// <summary><c>System.Numerics.Vector4</c> shown as a color.</summary>
    Color,
    /// <summary><c>string</c> — an input box.</summary>
    String,
    /// <summary>An enum.</summary>
    Enum,
    /// <summary>A <c>string</c> that names an asset of a given <see cref="AssetKind"/>.</summary>
    AssetRef,
    /// <summary>An entity-id <c>int</c>.</summary>
    EntityRef,
    /// <summary>A list of elements.</summary>
    List,
    /// <summary>A nested struct whose fields expand under a header.</summary>
    Struct,
    /// <summary>A texture id.</summary>
    TextureId,
}
