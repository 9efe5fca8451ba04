using System.Collections.Generic;

namespace Lornera.Engine.Core;

/// <summary>Numeric id of an interned string; the default (0) is the invalid id.</summary>
public readonly record struct StringId(int Value)
{
    public bool IsValid => Value != 0;
}

/// <summary>Maps strings to dense <see cref="StringId"/>s (1, 2, 3, … in first-intern order); share one table to keep ids consistent across systems.</summary>
public sealed class StringInternTable
{
    private readonly Dictionary<string, StringId> _ids = new(System.StringComparer.Ordinal);

    /// <summary>The id of <paramref name="value"/>, assigning the next one on first sight; invalid for null or empty.</summary>
    public StringId Intern(string? value)
    {
        if (string.IsNullOrEmpty(value)) return default;
        if (!_ids.TryGetValue(value, out var id))
        {
            id = new StringId(_ids.Count + 1);
            _ids.Add(value, id);
        }
        return id;
    }

    /// <summary>Looks up an already-interned string without adding it.</summary>
    public bool TryGetId(string? value, out StringId id)
    {
        id = default;
        return !string.IsNullOrEmpty(value) && _ids.TryGetValue(value, out id);
    }
}
