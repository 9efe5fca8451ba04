using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Graphics;

/// <summary>Inline WGSL source for a single module.</summary>
public readonly struct ShaderModuleDesc
{
    public readonly ShaderStage Stages;
    public readonly string Source;
    public readonly string VertexEntry;
    public readonly string FragmentEntry;
    public readonly string? Label;

    /// <summary>
    /// Entry points default to "vs_main" and "fs_main". They must match the function names in
    /// Source.
    /// </summary>
    public ShaderModuleDesc(ShaderStage stages, string source,
        string vertexEntry = "vs_main", string fragmentEntry = "fs_main", string? label = null)
    {
        Stages = stages;
        Source = source;
        VertexEntry = vertexEntry;
        FragmentEntry = fragmentEntry;
        Label = label;
    }
}

/// <summary>A single vertex attribute in a vertex buffer layout.</summary>
public readonly struct VertexAttribute
{
    public readonly VertexFormat Format;
    public readonly int Offset;
    public readonly int ShaderLocation;

    /// <summary>
    /// The parameters are in the order location, format, offset, which differs from the field
    /// order. Positional calls must follow the parameter order.
    /// </summary>
    public VertexAttribute(int shaderLocation, VertexFormat format, int offset)
    {
        ShaderLocation = shaderLocation;
        Format = format;
        Offset = offset;
    }
}

/// <summary>
/// One vertex buffer the pipeline consumes — its stride and the attributes
/// it provides. The attribute layout is defined here rather than inferred
/// from shader reflection.
/// </summary>
public readonly struct VertexBufferLayout
{
    public readonly int StrideBytes;
    public readonly VertexAttribute[] Attributes;
    public readonly bool PerInstance;

    /// <summary>
    /// The stride is in bytes; the field name StrideBytes says so. PerInstance defaults to false.
    /// </summary>
    public VertexBufferLayout(int stride, VertexAttribute[] attributes, bool perInstance = false)
    {
        StrideBytes = stride;
        Attributes = attributes;
        PerInstance = perInstance;
    }
}

/// <summary>Per-target blend state (colour + alpha components).</summary>
public readonly struct BlendState
{
    public readonly bool Enabled;
    public readonly BlendFactor SrcColor;
    public readonly BlendFactor DstColor;
    public readonly BlendOp ColorOp;
    public readonly BlendFactor SrcAlpha;
    public readonly BlendFactor DstAlpha;
    public readonly BlendOp AlphaOp;

    public BlendState(BlendFactor srcColor, BlendFactor dstColor, BlendOp colorOp,
        BlendFactor srcAlpha, BlendFactor dstAlpha, BlendOp alphaOp)
    {
        // Every constructed state turns blending on. Only the default value leaves it off.
        Enabled = true;
        SrcColor = srcColor; DstColor = dstColor; ColorOp = colorOp;
        SrcAlpha = srcAlpha; DstAlpha = dstAlpha; AlphaOp = alphaOp;
    }

    /// <summary>
    /// A default BlendState has Enabled false, so blending is off and the factor and op fields are
    /// ignored. Any parameter that defaults to a BlendState gets this opaque state.
    /// </summary>
    public static readonly BlendState Opaque = default;

    /// <summary>
    /// The colour result is src*srcA + dst*(1-srcA). With srcA 0.25 that is 0.25*src + 0.75*dst.
    /// The alpha result is srcA + dstA*(1-srcA), so 0.25 + 0.75*dstA.
    /// </summary>
    public static readonly BlendState AlphaBlend = new BlendState(
        BlendFactor.SrcAlpha, BlendFactor.OneMinusSrcAlpha, BlendOp.Add,
        BlendFactor.One, BlendFactor.OneMinusSrcAlpha, BlendOp.Add);

    /// <summary>
    /// Colour adds src*srcA to the existing dst unscaled, so repeated draws only brighten. Alpha is
    /// the plain sum srcA + dstA.
    /// </summary>
    public static readonly BlendState Additive = new BlendState(
        BlendFactor.SrcAlpha, BlendFactor.One, BlendOp.Add,
        BlendFactor.One, BlendFactor.One, BlendOp.Add);
}

/// <summary>
/// One colour target of a multi-target pipeline — its attachment format and
/// its own blend. The first target is the main <c>Color</c> format in
/// <see cref="RenderPipelineDesc"/>; additional ones go in the
/// <c>additionalColorTargets</c> constructor argument.
/// </summary>
public readonly struct ColorTargetDesc
{
    public readonly TextureFormat Format;
    public readonly BlendState Blend;

    /// <summary>
    /// Leaving blend at its default gives the opaque state with blending off.
    /// </summary>
    public ColorTargetDesc(TextureFormat format, BlendState blend = default)
    { Format = format; Blend = blend; }
}

/// <summary>
/// A complete graphics (or depth-only) pipeline state. <c>ColorFormat</c> is
/// <see cref="TextureFormat.Undefined"/> for a pipeline which only
/// writes depth.
/// </summary>
public readonly struct RenderPipelineDesc
{
    public readonly ShaderId Shader;
    public readonly VertexBufferLayout[] VertexLayouts;
    public readonly PrimitiveTopology Topology;
    public readonly CullMode Cull;
    public readonly FrontFace FrontFace;
    public readonly TextureFormat ColorFormat;
    public readonly BlendState Blend;
    public readonly ColorTargetDesc[] AdditionalColorTargets;
    public readonly bool DepthTest;
    public readonly bool DepthWrite;
    public readonly CompareFunction DepthCompare;
    public readonly TextureFormat DepthFormat;
    public readonly BindGroupLayoutId[] BindGroupLayouts;
    public readonly string? Label;

    /// <summary>
    /// MSAA sample count, <c>1</c> = no multisampling. Values below <c>1</c>
    /// are raised to <c>1</c>.
    /// </summary>
    public readonly int SampleCount;

    /// <summary>True when this pipeline renders to no colour target.</summary>
    public bool IsDepthOnly => ColorFormat == TextureFormat.Undefined;

    /// <summary>
    /// Number of colour targets. <c>0</c> for a depth-only pipeline, otherwise
    /// <c>1 + AdditionalColorTargets.Length</c>.
    /// </summary>
    public int ColorTargetCount => IsDepthOnly ? 0 : 1 + (AdditionalColorTargets?.Length ?? 0);

    /// <summary>Colour target at index — <c>0</c> is the main, higher indices are additional.</summary>
    public ColorTargetDesc ColorTargetAt(int index)
    {
        // Casting both sides to uint rejects negative indices in the same compare: -1 becomes
        // 4294967295, which is never below the count.
        if ((uint)index >= (uint)ColorTargetCount) throw new ArgumentOutOfRangeException(nameof(index));
        // Index 0 is built from ColorFormat and Blend. Index n maps to AdditionalColorTargets[n -
        // 1], so 2 additional targets give indices 0..2.
        return index == 0
            ? new ColorTargetDesc(ColorFormat, Blend)
            : AdditionalColorTargets[index - 1];
    }

    /// <summary>
    /// The defaults are back-face culling with counter-clockwise front faces, blending off, and
    /// depth test and depth write both off. DepthFormat still defaults to Depth24PlusStencil8 even
    /// when depth is unused.
    /// </summary>
    public RenderPipelineDesc(
        ShaderId shader,
        VertexBufferLayout[] vertexLayouts,
        TextureFormat colorFormat,
        PrimitiveTopology topology = PrimitiveTopology.TriangleList,
        CullMode cull = CullMode.Back,
        FrontFace frontFace = FrontFace.Ccw,
        BlendState blend = default,
        bool depthTest = false,
        bool depthWrite = false,
        CompareFunction depthCompare = CompareFunction.Less,
        TextureFormat depthFormat = TextureFormat.Depth24PlusStencil8,
        BindGroupLayoutId[]? bindGroupLayouts = null,
        string? label = null,
        int sampleCount = 1,
        ColorTargetDesc[]? additionalColorTargets = null)
    {
        Shader = shader;
        VertexLayouts = vertexLayouts;
        ColorFormat = colorFormat;
        Topology = topology;
        Cull = cull;
        FrontFace = frontFace;
        Blend = blend;
        DepthTest = depthTest;
        DepthWrite = depthWrite;
        DepthCompare = depthCompare;
        DepthFormat = depthFormat;
        // Null becomes an empty array so constructed descriptors can be iterated without a null
        // check. A default(RenderPipelineDesc) skips the constructor and can still hold null here.
        BindGroupLayouts = bindGroupLayouts ?? Array.Empty<BindGroupLayoutId>();
        Label = label;
        SampleCount = sampleCount < 1 ? 1 : sampleCount;
        // Same null-to-empty rule. ColorTargetCount still uses ?. because a default instance
        // bypasses this assignment.
        AdditionalColorTargets = additionalColorTargets ?? Array.Empty<ColorTargetDesc>();
    }
}

/// <summary>A single binding in a bind-group layout.</summary>
public readonly struct BindGroupLayoutEntry
{
    public readonly int Binding;
    public readonly BindingType Type;
    public readonly ShaderStage Visibility;

    public BindGroupLayoutEntry(int binding, BindingType type, ShaderStage visibility)
    {
        Binding = binding;
        Type = type;
        Visibility = visibility;
    }
}

/// <summary>The @group/@binding shape shared by the vertex and fragment stages.</summary>
public readonly struct BindGroupLayoutDesc
{
    public readonly BindGroupLayoutEntry[] Entries;
    public readonly string? Label;

    public BindGroupLayoutDesc(BindGroupLayoutEntry[] entries, string? label = null)
    { Entries = entries; Label = label; }
}

/// <summary>
/// A concrete binding: which resource goes at which binding index. Buffer
/// entries carry the buffer with an offset and size; texture and sampler
/// entries carry their handle instead. Which field is meaningful is
/// determined by <c>Type</c>.
/// </summary>
public readonly struct BindGroupEntry
{
    public readonly int Binding;
    public readonly BindingType Type;
    public readonly BufferId Buffer;
    public readonly int BufferOffset;
    public readonly int BufferSize;
    public readonly TextureId Texture;
    public readonly SamplerId Sampler;

    /// <summary>
    /// The constructor is private, so entries come only from the factories below, and each factory
    /// fills the handle fields its Type does not use with None and 0.
    /// </summary>
    private BindGroupEntry(int binding, BindingType type,
        BufferId buffer, int offset, int size, TextureId texture, SamplerId sampler)
    {
        Binding = binding;
        Type = type;
        Buffer = buffer;
        BufferOffset = offset;
        BufferSize = size;
        Texture = texture;
        Sampler = sampler;
    }

    /// <summary>
    /// Offset and size default to 0 and are passed through unchanged.
    /// </summary>
    public static BindGroupEntry UniformBuffer(int binding, BufferId buffer,
        int offset = 0, int size = 0)
        => new BindGroupEntry(binding, BindingType.UniformBuffer, buffer, offset, size,
            TextureId.None, SamplerId.None);

    public static BindGroupEntry StorageBuffer(int binding, BufferId buffer,
        int offset = 0, int size = 0)
        => new BindGroupEntry(binding, BindingType.StorageBuffer, buffer, offset, size,
            TextureId.None, SamplerId.None);

    public static BindGroupEntry ReadOnlyStorageBuffer(int binding, BufferId buffer,
        int offset = 0, int size = 0)
        => new BindGroupEntry(binding, BindingType.ReadOnlyStorageBuffer, buffer, offset, size,
            TextureId.None, SamplerId.None);

    public static BindGroupEntry SampledTexture(int binding, TextureId texture)
        => new BindGroupEntry(binding, BindingType.SampledTexture, BufferId.None, 0, 0,
            texture, SamplerId.None);

    public static BindGroupEntry SamplerEntry(int binding, SamplerId sampler)
        => new BindGroupEntry(binding, BindingType.Sampler, BufferId.None, 0, 0,
            TextureId.None, sampler);

    public static BindGroupEntry DepthTexture(int binding, TextureId texture)
        => new BindGroupEntry(binding, BindingType.DepthTexture, BufferId.None, 0, 0,
            texture, SamplerId.None);

    /// <summary>A multisampled depth texture binding.</summary>
    public static BindGroupEntry DepthTextureMultisampled(int binding, TextureId texture)
        => new BindGroupEntry(binding, BindingType.DepthTextureMultisampled, BufferId.None, 0, 0,
            texture, SamplerId.None);

    /// <summary>A depth-comparison sampler binding, as used for shadow sampling.</summary>
    public static BindGroupEntry ComparisonSampler(int binding, SamplerId sampler)
        => new BindGroupEntry(binding, BindingType.ComparisonSampler, BufferId.None, 0, 0,
            TextureId.None, sampler);

    /// <summary>
    /// A cube texture binding, sampled with a direction vector. Distinct from
    /// <see cref="SampledTexture"/>.
    /// </summary>
    public static BindGroupEntry CubeTexture(int binding, TextureId texture)
        => new BindGroupEntry(binding, BindingType.CubeTexture, BufferId.None, 0, 0,
            texture, SamplerId.None);
}

/// <summary>A concrete bind group: a layout and its resolved entries.</summary>
public readonly struct BindGroupDesc
{
    public readonly BindGroupLayoutId Layout;
    public readonly BindGroupEntry[] Entries;
    public readonly string? Label;

    public BindGroupDesc(BindGroupLayoutId layout, BindGroupEntry[] entries, string? label = null)
    { Layout = layout; Entries = entries; Label = label; }
}

/// <summary>
/// Only EntryPoint names a function in the shader. Its default is "cs_main".
/// </summary>
public readonly struct ComputePipelineDesc
{
    public readonly ShaderId Shader;
    public readonly string EntryPoint;
    public readonly BindGroupLayoutId[] BindGroupLayouts;
    public readonly int WorkgroupSizeX;
    public readonly int WorkgroupSizeY;
    public readonly int WorkgroupSizeZ;
    public readonly string? Label;

    public ComputePipelineDesc(ShaderId shader,
        BindGroupLayoutId[]? bindGroupLayouts = null,
        string entryPoint = "cs_main",
        int workgroupSizeX = 1, int workgroupSizeY = 1, int workgroupSizeZ = 1,
        string? label = null)
    {
        Shader = shader;
        EntryPoint = entryPoint;
        BindGroupLayouts = bindGroupLayouts ?? Array.Empty<BindGroupLayoutId>();
        // Sizes below 1 are raised to 1, so 0 or -8 becomes 1 and the product X*Y*Z is always at
        // least 1.
        WorkgroupSizeX = workgroupSizeX < 1 ? 1 : workgroupSizeX;
        WorkgroupSizeY = workgroupSizeY < 1 ? 1 : workgroupSizeY;
        WorkgroupSizeZ = workgroupSizeZ < 1 ? 1 : workgroupSizeZ;
        Label = label;
    }
}

public readonly struct TextureViewDesc
{
    public readonly TextureId Texture;
    public readonly int BaseMip;
    public readonly int MipCount;
    public readonly int BaseLayer;
    public readonly int LayerCount;
    public readonly TextureFormat Format;
    public readonly string? Label;

    public TextureViewDesc(TextureId texture,
        int baseMip = 0, int mipCount = 0, int baseLayer = 0, int layerCount = 0,
        TextureFormat format = TextureFormat.Undefined, string? label = null)
    {
        Texture = texture;
        BaseMip = baseMip;
        MipCount = mipCount;
        BaseLayer = baseLayer;
        LayerCount = layerCount;
        Format = format;
        Label = label;
    }
}

/// <summary>
/// A single colour-attachment entry — its target and MSAA-resolve handles plus
/// load/store ops, clear colour, and the array layer written to.
/// </summary>
public readonly struct ColorAttachment(
    TextureId target,
    LoadOp loadOp,
    Color clearColor,
    StoreOp storeOp = StoreOp.Store,
    TextureId resolveTarget = default,
    int arrayLayer = 0)
{
    public readonly TextureId Target = target;
    public readonly LoadOp LoadOp = loadOp;
    public readonly Color ClearColor = clearColor;
    public readonly StoreOp StoreOp = storeOp;
    public readonly TextureId ResolveTarget = resolveTarget;
    public readonly int ArrayLayer = arrayLayer;

    /// <summary>Targets the swapchain — handle <see cref="TextureId.None"/>.</summary>
    public static ColorAttachment ClearBackbuffer(Color color)
        => new(TextureId.None, LoadOp.Clear, color);

    /// <summary>
    /// Explicit "no colour attachment" sentinel for a depth-only render pass.
    /// Distinct from <see cref="ClearBackbuffer"/>, which targets the swapchain.
    /// Identified by target handle -1.
    /// </summary>
    public static readonly ColorAttachment None
        = new(new TextureId(-1), LoadOp.Load, default, StoreOp.Discard);
}

/// <summary>
/// There are two forms. The single-attachment constructor leaves ColorAttachments null. The array
/// constructor fills both fields.
/// </summary>
public readonly struct RenderPassDesc
{
    /// <summary>
    /// The primary colour attachment. Passes with multiple attachments set
    /// <see cref="ColorAttachments"/> too; <see cref="Color"/> then mirrors
    /// entry 0.
    /// </summary>
    public readonly ColorAttachment Color;

    /// <summary>
    /// Optional array form. When non-null it takes the place of
    /// <see cref="Color"/> for <see cref="ColorCount"/> and <see cref="ColorAt"/>.
    /// </summary>
    public readonly ColorAttachment[]? ColorAttachments;

    public readonly bool HasDepth;
    public readonly TextureId DepthTarget;
    public readonly float DepthClear;

    /// <summary>Single colour attachment.</summary>
    public RenderPassDesc(
        ColorAttachment color,
        bool hasDepth = false,
        TextureId depthTarget = default,
        float depthClear = 1f)
    {
        Color = color;
        // A null array makes ColorCount report 1 and ColorAt return Color.
        ColorAttachments = null;
        HasDepth = hasDepth;
        DepthTarget = depthTarget;
        DepthClear = depthClear;
    }

    /// <summary>
    /// Array form — multi-attachment pass. <see cref="Color"/> mirrors entry 0.
    /// Throws if the array is null or empty.
    /// </summary>
    public RenderPassDesc(
        ColorAttachment[] colors,
        bool hasDepth = false,
        TextureId depthTarget = default,
        float depthClear = 1f)
    {
        // Rejecting null or empty arrays keeps colors[0] valid. It also keeps ColorCount at 1 or
        // more in both forms.
        if (colors == null || colors.Length == 0)
            throw new ArgumentException("Need at least one colour attachment.", nameof(colors));
        // Color is a copy of entry 0, so assigning a new value to colors[0] later changes
        // ColorAt(0) but not Color.
        Color = colors[0];
        // The caller's array is stored without copying, so later writes to it show through
        // ColorCount and ColorAt.
        ColorAttachments = colors;
        HasDepth = hasDepth;
        DepthTarget = depthTarget;
        DepthClear = depthClear;
    }

    /// <summary>Number of colour attachments this pass writes (always &gt;= 1).</summary>
    public int ColorCount => ColorAttachments?.Length ?? 1;

    /// <summary>The <paramref name="i"/>-th colour attachment.</summary>
    public ColorAttachment ColorAt(int i)
        => ColorAttachments is not null ? ColorAttachments[i] : Color;
}
