using System.Numerics;
using System.Runtime.InteropServices;

namespace Lornera.Engine.Scene.Render3D;

/// <summary>How camera-facing particles combine with the scene.</summary>
public enum ParticleBlendMode
{
    Alpha,
    Additive,
}

/// <summary>One billboard particle as <c>BuiltinShaders.ParticleWgsl</c> reads it per instance (48 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ParticleInstance
{
    /// <summary>World position (xyz) and billboard size (w).</summary>
    public Vector4 PositionSize;
    /// <summary>Linear RGBA.</summary>
    public Vector4 Color;
    /// <summary>x = rotation in radians; yzw reserved.</summary>
    public Vector4 Params;

    public ParticleInstance(Vector3 position, float size, Vector4 color, float rotation = 0f)
    {
        PositionSize = new Vector4(position, size);
        Color = color;
        Params = new Vector4(rotation, 0f, 0f, 0f);
    }
}
