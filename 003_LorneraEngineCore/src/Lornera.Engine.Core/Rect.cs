namespace Lornera.Engine.Core;

/// <summary>Axis-aligned float rectangle: origin (X, Y) and size; Y grows downward in screen space.</summary>
public readonly record struct Rect(float X, float Y, float Width, float Height)
{
    public float Right => X + Width;
    public float Bottom => Y + Height;
}
