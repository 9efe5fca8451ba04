using System.Reflection;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Editor;

/// <summary>
/// For texture fields: maps an asset path <-> the resolved `TextureId`. Graphics can't resolve an
/// asset *path* itself, so the editor wires these to its own resolve/reverse-lookup at startup;
/// null until then.
/// </summary>
public static class TextureFieldBridge
{
    public static Func<string, TextureId>? Resolve { get; set; }
    public static Func<TextureId, string>? PathOf { get; set; }

    /// <summary>
    /// Until the editor wires Resolve, every path maps to TextureId.None. A null path reaches
    /// Resolve as an empty string.
    /// </summary>
    public static TextureId ToId(string path) => Resolve?.Invoke(path ?? "") ?? TextureId.None;
    /// <summary>
    /// An unwired PathOf yields an empty path rather than throwing.
    /// </summary>
    public static string ToPath(TextureId id) => PathOf == null ? "" : PathOf(id);
}

/// <summary>
/// The structural API a serializable *struct* needs to expose its fields to the Inspector: a list
/// of `EditableField`s, each wired with closures that handle the read-modify-writeback a value type
/// needs (mutating a boxed copy without writing it back would silently edit nothing).
/// </summary>
public sealed class StructAccess
{
    public required IReadOnlyList<EditableField> Fields { get; init; }
}

/// <summary>
/// The structural API a list field needs to expose itself to the Inspector: a way to ask "how
/// many items" and "read/write/add/remove/swap item `i`", without knowing the element type (each
/// item is exposed as a plain `object`).
/// </summary>
public sealed class ListAccess
{
    public required FieldKind ElementKind { get; init; }
    /// <summary>
    /// Every delegate takes the owning Component, so one ListAccess describes the member and serves
    /// every instance of the component.
    /// </summary>
    public required Func<Component, int> Count { get; init; }
    public required Func<Component, int, object?> GetAt { get; init; }
    public required Action<Component, int, object?> SetAt { get; init; }
    public required Action<Component> Add { get; init; }
    public required Action<Component, int> RemoveAt { get; init; }
    public required Action<Component, int, int> Swap { get; init; }

    /// <summary>
    /// The element's enum type, when `ElementKind == FieldKind.Enum` - else `null`.
    /// </summary>
    public Type? ElementEnumType { get; init; }

    /// <summary>
    /// The display names for `ElementEnumType`'s values (what a non-list enum field's `EnumNames`
    /// holds); `null` whenever `ElementEnumType` is.
    /// </summary>
    public string[]? ElementEnumNames { get; init; }
}

/// <summary>
/// One editable property on a component, reflected generically.
/// </summary>
/// <remarks>
/// `List` is only `non-null` for `FieldKind.List` fields (see `ListAccess`); `Struct` similarly for
/// `FieldKind.Struct` fields - defaulted, not `required`, so other fields don't have to set them.
/// </remarks>
public sealed class EditableField
{
    public required string Name { get; init; }
    public required FieldKind Kind { get; init; }
    /// <summary>
    /// Get and Set take the component too, so one EditableField can be reused across instances.
    /// </summary>
    public required Func<Component, object?> Get { get; init; }
    public required Action<Component, object?> Set { get; init; }
    public float Min { get; init; }
    public float Max { get; init; }
    /// <summary>
    /// Keep this in step with the 0.05 fallback in InspectorMetadata.Read.
    /// </summary>
    public float Speed { get; init; } = 0.05f;
    /// <summary>For `[Range]`-constrained int/float fields, render as a horizontal slider instead of a plain number cell.</summary>
    public bool UseSlider { get; set; }
    /// <summary>Only meaningful for `FieldKind.Enum` - the concrete enum *type*.</summary>
    public Type? EnumType { get; init; }
    /// <summary>Only meaningful for `FieldKind.Enum` - the display names of the enum's values.</summary>
    public string[]? EnumNames { get; init; }
    public ListAccess? List { get; init; }
    public StructAccess? Struct { get; init; }
    /// <summary>Read-only - grayed out instead of editable.</summary>
    public bool ReadOnly { get; set; }
    /// <summary>Hide this field's row entirely - unlike `ReadOnly`, makes the field not render at all.</summary>
    public bool Hidden { get; set; }
    /// <summary>
    /// A per-instance visibility predicate, evaluated against a component; the row is hidden when
    /// it returns false.
    /// </summary>
    public Func<Component, bool>? VisibleIf { get; set; }

    /// <summary>The *effective* per-instance visibility check - folds `Hidden` + `VisibleIf` into one place.</summary>
    public bool IsVisible(Component c) => !Hidden && (VisibleIf?.Invoke(c) ?? true);
    public string? Tooltip { get; set; }
    public string? Category { get; set; }
}

/// <summary>
/// Display metadata extracted from a component member's `[Range]`/`[Tooltip]`/`[Category]`/
/// `[ReadOnly]`/`[HideInInspector]` attributes, pulled together in one place.
/// </summary>
public readonly struct InspectorMetadata
{
    public readonly float Min;
    public readonly float Max;
    public readonly float Speed;
    public readonly bool HasRange;
    public readonly string? Tooltip;
    public readonly string? Category;
    public readonly bool ReadOnly;
    public readonly bool Hidden;

    InspectorMetadata(float min, float max, float speed, bool hasRange,
        string? tooltip, string? category, bool readOnly, bool hidden) =>
        (Min, Max, Speed, HasRange, Tooltip, Category, ReadOnly, Hidden) =
            (min, max, speed, hasRange, tooltip, category, readOnly, hidden);

    public static InspectorMetadata Read(MemberInfo member)
    {
        // Attribute.GetCustomAttribute throws AmbiguousMatchException if the same attribute is
        // applied more than once to the member.
        var range = (RangeAttribute?)Attribute.GetCustomAttribute(member, typeof(RangeAttribute));
        var tip = (TooltipAttribute?)Attribute.GetCustomAttribute(member, typeof(TooltipAttribute));
        var cat = (CategoryAttribute?)Attribute.GetCustomAttribute(member, typeof(CategoryAttribute));
        var ro = Attribute.IsDefined(member, typeof(ReadOnlyAttribute));
        var hidden = Attribute.IsDefined(member, typeof(HideInInspectorAttribute));
        // Without [Range], Min and Max both fall back to 0 and Speed to 0.05, the same as
        // EditableField.Speed's default. HasRange is what tells "no range" apart from a real 0..0
        // range.
        return new InspectorMetadata(
            range?.Min ?? 0f, range?.Max ?? 0f, range?.Speed ?? 0.05f, range != null,
            tip?.Text, cat?.Name, ro, hidden);
    }
}
