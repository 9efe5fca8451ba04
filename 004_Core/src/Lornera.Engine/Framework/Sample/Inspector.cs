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

    public RangeAttribute(float min, float max, float speed = 0.05f)
    {
        Min = min;
        Max = max;
        Speed = speed;
    }
}
