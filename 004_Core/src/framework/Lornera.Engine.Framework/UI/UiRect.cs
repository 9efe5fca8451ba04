using System.Numerics;

namespace Lornera.Engine.Framework;

/// <summary>An axis-aligned screen rectangle in pixels (origin top-left, Y down).</summary>
public readonly struct UiRect
{
    public UiRect(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public float X { get; }
    public float Y { get; }
    public float Width { get; }
    public float Height { get; }
    public float Right => X + Width;
    public float Bottom => Y + Height;

    /// <summary>The overlap of both rectangles; empty (zero size) when they do not overlap.</summary>
    public UiRect Intersect(UiRect other)
    {
        float left = MathF.Max(X, other.X);
        float top = MathF.Max(Y, other.Y);
        float right = MathF.Min(Right, other.Right);
        float bottom = MathF.Min(Bottom, other.Bottom);
        return new UiRect(left, top, MathF.Max(0f, right - left), MathF.Max(0f, bottom - top));
    }

    public bool Contains(Vector2 point) => Contains(point, 0f);

    /// <summary>Half-open hit test, grown by <paramref name="padding"/> pixels on every side.</summary>
    public bool Contains(Vector2 point, float padding) =>
        point.X >= X - padding && point.X < Right + padding &&
        point.Y >= Y - padding && point.Y < Bottom + padding;
}
