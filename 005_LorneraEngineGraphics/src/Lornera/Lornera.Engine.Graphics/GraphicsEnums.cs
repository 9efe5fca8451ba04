/*
 * Defines the small option sets used across the graphics API, covering backend choice, binding
 * kinds, blending, buffer and shader-stage flags, formats, and pass load/store behaviour. Several
 * members are aliases that share an underlying value with another member. Switches and
 * dictionaries therefore treat such pairs as one value, and ToString may report either name.
 */
using System;

namespace Lornera.Engine.Graphics;

public enum BackendKind : byte
{
    /// <summary>
    /// Null is the first member, so it has value 0 and is what default(BackendKind) yields;
    /// Headless shares that value.
    /// </summary>
    Null, WebGpu, WebGl2, WgpuNative, PortableSoftware,
    /// <summary>Alias of <see cref="Null"/>: no GPU, frames are only decoded.</summary>
    Headless = Null,
    /// <summary>Alias of <see cref="WgpuNative"/>.</summary>
    Wgpu = WgpuNative,
}

public enum BindingType : byte
{
    UniformBuffer,
    StorageBuffer,
    SampledTexture,
    Sampler,
    DepthTexture,
    ComparisonSampler,
    DepthTextureMultisampled,
    CubeTexture,
    ReadOnlyStorageBuffer,
    /// <summary>A float texture read without filtering (unfilterable sample type).</summary>
    SampledTextureNonFiltering,
    /// <summary>A multisampled colour texture, read with textureLoad.</summary>
    SampledTextureMultisampled,
    NonFilteringSampler,
    /// <summary>Alias of <see cref="CubeTexture"/>.</summary>
    SampledCubeTexture = CubeTexture,
}

public enum BlendFactor : byte
{
    Zero,
    One,
    SrcAlpha,
    OneMinusSrcAlpha,
    DstAlpha,
    OneMinusDstAlpha,
    SrcColor,
    OneMinusSrcColor,
}

public enum BlendOp : byte { Add, Subtract, ReverseSubtract, Min, Max }

/// <summary>
/// Values are distinct powers of two and combine with bitwise OR; for example, Vertex | CopyDst is
/// 65.
/// </summary>
[Flags]
public enum BufferUsage : uint
{
    None = 0u,
    Vertex = 1u,
    Index = 2u,
    Uniform = 4u,
    Storage = 8u,
    Indirect = 16u,
    CopySrc = 32u,
    CopyDst = 64u,
}

public enum CullMode : byte { None, Front, Back }
public enum FrontFace : byte { Ccw, Cw }
public enum IndexFormat : byte { Uint16, Uint32, UInt16 = Uint16, UInt32 = Uint32 }
public enum LoadOp : byte { Clear, Load }
public enum PrimitiveTopology : byte { TriangleList, TriangleStrip, LineList, LineStrip, PointList }
public enum ResourceAccess : byte { None, Read, Write }

/// <summary>
/// Combines like BufferUsage; for example, Vertex | Fragment is 3.
/// </summary>
[Flags]
public enum ShaderStage : byte
{
    None = 0,
    Vertex = 1,
    Fragment = 2,
    Compute = 4,
}

public enum StoreOp : byte { Store, Discard }

public enum TextureFormat : byte
{
    Undefined = 0,
    Rgba8Unorm = 1,
    Rgba8UnormSrgb = 2,
    Bgra8Unorm = 3,
    Bgra8UnormSrgb = 4,
    R8Unorm = 5,
    Rg8Unorm = 6,
    Rgba16Float = 7,
    Rgba32Float = 8,
    Bc7RgbaUnorm = 9,
    Bc7RgbaUnormSrgb = 10,
    Astc4x4Unorm = 11,
    Astc4x4UnormSrgb = 12,
    /// <summary>
    /// The depth formats jump to 20 and 21 while R16Uint takes 13, so the values are neither
    /// contiguous nor in declaration order.
    /// </summary>
    Depth24PlusStencil8 = 20,
    Depth32Float = 21,
    R16Uint = 13,

    // Short spellings used by the backends and asset handlers.
    Rgba8 = Rgba8Unorm,
    Rgba8Srgb = Rgba8UnormSrgb,
    Bgra8 = Bgra8Unorm,
    Bgra8Srgb = Bgra8UnormSrgb,
    R8 = R8Unorm,
    Bc7 = Bc7RgbaUnorm,
    Bc7Unorm = Bc7RgbaUnorm,
    Bc7Srgb = Bc7RgbaUnormSrgb,
    Astc4x4 = Astc4x4Unorm,
    Astc4x4Srgb = Astc4x4UnormSrgb,
    Depth32 = Depth32Float,
    Depth24Stencil8 = Depth24PlusStencil8,
}

public enum VertexFormat : byte
{
    Float32,
    Float32x2,
    Float32x3,
    Float32x4,
    Uint8x4,
    Unorm8x4,
    Uint16x2,
    Uint32,
    Float2 = Float32x2,
    Float3 = Float32x3,
    Float4 = Float32x4,
    Uint8x4Norm = Unorm8x4,
}
