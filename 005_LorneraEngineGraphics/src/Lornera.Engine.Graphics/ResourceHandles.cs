/*
 * Wraps each GPU resource kind's integer id in its own record struct, so a texture id cannot be
 * passed where a buffer id is expected, and equality compares Value. Every type repeats one
 * pattern: None is default, which is Value 0, and IsValid decides usability.
 */
namespace Lornera.Engine.Graphics;

// Opaque GPU resource handles handed out by GraphicsDeviceBase. Ids start at 1; 0 is
// "none" (for a colour target: the backbuffer) and -1 the "no colour attachment" sentinel.

public readonly record struct BufferId(int Value)
{
    public static readonly BufferId None = default;
    /// <summary>
    /// Testing Value &gt; 0 rather than != 0 also rejects the -1 sentinel and any other negative
    /// id, so a TextureViewId(-1) reports IsValid false just as None does.
    /// </summary>
    public bool IsValid => Value > 0;
}

public readonly record struct TextureId(int Value)
{
    public static readonly TextureId None = default;
    public bool IsValid => Value > 0;
}

public readonly record struct TextureViewId(int Value)
{
    public static readonly TextureViewId None = default;
    public bool IsValid => Value > 0;
}

public readonly record struct SamplerId(int Value)
{
    public static readonly SamplerId None = default;
    public bool IsValid => Value > 0;
}

public readonly record struct ShaderId(int Value)
{
    public static readonly ShaderId None = default;
    public bool IsValid => Value > 0;
}

public readonly record struct BindGroupLayoutId(int Value)
{
    public static readonly BindGroupLayoutId None = default;
    public bool IsValid => Value > 0;
}

public readonly record struct PipelineId(int Value)
{
    public static readonly PipelineId None = default;
    public bool IsValid => Value > 0;
}

public readonly record struct ComputePipelineId(int Value)
{
    public static readonly ComputePipelineId None = default;
    public bool IsValid => Value > 0;
}

public readonly record struct BindGroupId(int Value)
{
    public static readonly BindGroupId None = default;
    public bool IsValid => Value > 0;
}
