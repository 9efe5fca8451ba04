/*
 * Declares immutable descriptions of buffers, textures and samplers that callers pass to the
 * device's Create methods. The constructors clamp count fields that must be at least one, so 0 or
 * a negative value for mip levels, samples or anisotropy becomes 1. Width, height and buffer size
 * are stored as given. The sampler presets are built through the same constructor and take its
 * defaults for anything they do not pass.
 */
namespace Lornera.Engine.Graphics;

public readonly struct BufferDesc
{
    public readonly BufferUsage Usage;
    public readonly int SizeBytes;
    /// <summary>
    /// This is a view over the caller's memory, not a copy. The default value means no initial
    /// data.
    /// </summary>
    public readonly ReadOnlyMemory<byte> InitialData;
    public readonly string? Label;
    public BufferDesc(BufferUsage usage, int sizeBytes, ReadOnlyMemory<byte> initialData = default, string? label = null)
    { Usage = usage; SizeBytes = sizeBytes; InitialData = initialData; Label = label; }
}

public readonly struct TextureDesc
{
    public readonly int Width;
    public readonly int Height;
    public readonly TextureFormat Format;
    public readonly int MipLevelCount;
    public readonly bool RenderTarget;
    /// <summary>
    /// Same as for buffers: a view, not a copy, and empty when not given.
    /// </summary>
    public readonly ReadOnlyMemory<byte> InitialData;
    public readonly string? Label;
    /// <summary>Number of MSAA samples. 1 = not multisampled; >1 makes the texture a multisample attachment.</summary>
    public readonly int SampleCount;
    /// <summary>False for an attachment that cannot be bound to a sampler.</summary>
    public readonly bool Sampleable;
    /// <summary>A cube texture: six array layers of equal size.</summary>
    public readonly bool Cube;
    public TextureDesc(int width, int height, TextureFormat format, int mipLevelCount = 1, bool renderTarget = false, ReadOnlyMemory<byte> initialData = default, string? label = null, int sampleCount = 1, bool sampleable = true, bool cube = false)
    { Width = width; Height = height; Format = format; MipLevelCount = mipLevelCount < 1 ? 1 : mipLevelCount; RenderTarget = renderTarget; InitialData = initialData; Label = label; SampleCount = sampleCount < 1 ? 1 : sampleCount; Sampleable = sampleable; Cube = cube; }
    /// <summary>The number of array layers this texture holds, DERIVED from Cube rather than stored as its own field, so there is no second copy of the same fact that could disagree with it.</summary>
    public int ArrayLayers => Cube ? 6 : 1;
}

public readonly struct SamplerDesc
{
    public readonly FilterMode MinFilter;
    public readonly FilterMode MagFilter;
    public readonly FilterMode MipmapFilter;
    public readonly AddressMode AddressU;
    public readonly AddressMode AddressV;
    public readonly int MaxAnisotropy;
    public readonly bool IsComparison;
    public readonly CompareFunction Compare;
    public SamplerDesc(FilterMode min = FilterMode.Linear, FilterMode mag = FilterMode.Linear,
                       AddressMode u = AddressMode.ClampToEdge, AddressMode v = AddressMode.ClampToEdge,
                       bool isComparison = false, CompareFunction compare = CompareFunction.Less,
                       FilterMode mipmapFilter = FilterMode.Nearest, int maxAnisotropy = 1)
    { MinFilter = min; MagFilter = mag; AddressU = u; AddressV = v; MipmapFilter = mipmapFilter; MaxAnisotropy = maxAnisotropy < 1 ? 1 : maxAnisotropy; IsComparison = isComparison; Compare = compare; }

    /// <summary>
    /// Only the min filter is given. From the defaults, magnification is linear, addressing clamps
    /// to edge, mip filtering is nearest and anisotropy is 1.
    /// </summary>
    public static readonly SamplerDesc LinearClamp = new(FilterMode.Linear);
    /// <summary>
    /// Mip filtering is also nearest here, stated explicitly.
    /// </summary>
    public static readonly SamplerDesc NearestClamp = new(FilterMode.Nearest, FilterMode.Nearest, mipmapFilter: FilterMode.Nearest);
    public static readonly SamplerDesc LinearRepeat = new(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat);
    /// <summary>
    /// Linear mip filtering with anisotropy up to 16 and repeat addressing on both axes.
    /// </summary>
    public static readonly SamplerDesc TrilinearRepeatAniso = new(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, false, CompareFunction.Less, FilterMode.Linear, 16);
    /// <summary>
    /// A comparison sampler using Less, with clamped addressing and nearest mip filtering.
    /// </summary>
    public static readonly SamplerDesc Shadow = new(FilterMode.Linear, FilterMode.Linear, AddressMode.ClampToEdge, AddressMode.ClampToEdge, true, CompareFunction.Less, FilterMode.Nearest, 1);
}
