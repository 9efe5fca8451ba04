using System;

namespace Lornera.Engine.Framework;

/// <summary>
/// Limits an inspected numeric member to a range and sets its drag speed.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class RangeAttribute : Attribute
{
    public float Min { get; }
    public float Max { get; }
    public float Speed { get; }

    /// <summary>
    /// Min and Max are stored as given. Nothing checks that Min ≤ Max.
    /// </summary>
    public RangeAttribute(float min, float max, float speed = 0.05f)
    {
        Min = min;
        Max = max;
        Speed = speed;
    }
}

/// <summary>Hover text the inspector shows for a member.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class TooltipAttribute : Attribute
{
    public string Text { get; }

    public TooltipAttribute(string text) => Text = text;
}

/// <summary>Groups an inspected member under a named section.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class CategoryAttribute : Attribute
{
    public string Name { get; }

    public CategoryAttribute(string name) => Name = name;
}

/// <summary>Shows the member in the inspector without letting it be edited.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ReadOnlyAttribute : Attribute
{
}

/// <summary>Keeps the member out of the inspector.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class HideInInspectorAttribute : Attribute
{
}
