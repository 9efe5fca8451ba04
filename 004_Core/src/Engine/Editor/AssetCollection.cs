using System;

namespace Lornera.Engine.Editor;

/// A saved asset-browser view: a set of filter rules that select
/// assets in the Project panel. Criteria left empty match every asset.
public sealed class AssetCollection
{
    public string Name { get; set; } = "";

    /// Text matched case-insensitively against the asset's file name.
    public string Query { get; set; } = "";

    /// Mirrors the type= search key: one of AssetKind's member names,
    /// case-insensitive. Empty means no type criterion.
    public string Kind { get; set; } = "";

    /// Color tag to match exactly; 0 matches any tag,
    /// -1 = untagged only (== 0).
    public int Color { get; set; }

    /// Filter-builder expression. Non-empty ⇒ the collection is dynamic;
    /// empty ⇒ static.
    public string Dynamic { get; set; } = "";

    /// True for a dynamic (filter-builder) collection.
    public bool IsDynamic => Dynamic.Length > 0;

    /// Whether one asset passes every non-empty criterion.
    public bool Matches(string fileName, AssetKind kind, int colorTag)
    {
        // Compares against the enum's ToString name, so Kind must spell a member name rather than
        // its numeric value.
        if (Kind.Length > 0
            && !string.Equals(Kind, kind.ToString(), StringComparison.OrdinalIgnoreCase))
            return false;
        if (Color != 0)
        {
            // Any negative Color, not only -1, keeps just untagged assets (colorTag 0); a positive
            // Color needs an exact tag match.
            if (Color < 0 ? colorTag != 0 : colorTag != Color)
                return false;
        }

        // Substring match anywhere in the file name, not a prefix.
        if (Query.Length > 0
            && fileName.IndexOf(Query, StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        return true;
    }
}
