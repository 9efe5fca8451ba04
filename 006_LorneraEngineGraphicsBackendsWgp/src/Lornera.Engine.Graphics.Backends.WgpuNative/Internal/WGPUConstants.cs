/*
 * Collects the native WebGPU enum and flag values the device passes across the interop boundary,
 * one static class per C enum, holding only the members used. Plain enums are int, and struct tags
 * and callback modes are uint. Usage and mask flag sets are ulong, so they can be OR-ed together
 * and passed as 64-bit flag fields. A handful of members are literals instead of aliases of W.
 */
namespace Lornera.Engine.Graphics.Backends.WgpuNative.Internal;

// The webgpu.h / wgpu.h enum values the device uses, grouped by their C enum name.
// Values come from W where it has them; the few it lacks are the header's.

internal static class WGPUSType
{
    /// <summary>
    /// Each SType tags a chained struct: one marks WGSL shader source, and each of the other three
    /// marks a surface source for one kind of platform window.
    /// </summary>
    public const uint ShaderSourceWGSL = W.SType_ShaderSourceWGSL;
    public const uint SurfaceSourceWindowsHWND = W.SType_SurfaceSourceWindowsHWND;
    public const uint SurfaceSourceXlibWindow = W.SType_SurfaceSourceXlibWindow;
    public const uint SurfaceSourceWaylandSurface = W.SType_SurfaceSourceWaylandSurface;
}

/// <summary>
/// Callback modes set when async callbacks fire: AllowProcessEvents only while events are
/// processed, AllowSpontaneous at any time the implementation chooses.
/// </summary>
internal static class WGPUCallbackMode
{
    public const uint AllowProcessEvents = W.Callback_AllowProcessEvents;
    public const uint AllowSpontaneous = W.Callback_AllowSpontaneous;
}

internal static class WGPUFeatureLevel { public const int Undefined = W.FeatureLevel_Undefined; }
internal static class WGPUPowerPreference { public const int HighPerformance = W.Power_HighPerformance; }

/// <summary>
/// Only the two texture compression features appear. A device must have the matching one enabled
/// before the BC7 or ASTC formats below can be used.
/// </summary>
internal static class WGPUFeatureName
{
    public const int TextureCompressionBC = W.Feature_TextureCompressionBC;
    public const int TextureCompressionASTC = W.Feature_TextureCompressionASTC;
}

/// <summary>
/// Each status class keeps only Success, so a result can only be tested as success versus any other
/// outcome.
/// </summary>
internal static class WGPURequestAdapterStatus { public const int Success = W.RequestAdapterStatus_Success; }
internal static class WGPURequestDeviceStatus { public const int Success = W.RequestDeviceStatus_Success; }
internal static class WGPUMapAsyncStatus { public const int Success = W.MapAsyncStatus_Success; }
internal static class WGPUMapMode { public const ulong Read = W.MapMode_Read; }

internal static class WGPUDeviceLostReason
{
    public const int Unknown = W.DeviceLostReason_Unknown;
    public const int Destroyed = W.DeviceLostReason_Destroyed;
    public const int CallbackCancelled = W.DeviceLostReason_CallbackCancelled;
    public const int FailedCreation = W.DeviceLostReason_FailedCreation;
}

/// <summary>
/// NoError sits beside the failure kinds so that a reported error type can be compared against it.
/// </summary>
internal static class WGPUErrorType
{
    public const int NoError = W.ErrorType_NoError;
    public const int Validation = W.ErrorType_Validation;
    public const int OutOfMemory = W.ErrorType_OutOfMemory;
    public const int Internal = W.ErrorType_Internal;
    public const int Unknown = W.ErrorType_Unknown;
}

internal static class WGPULogLevel
{
    public const int Error = W.LogLevel_Error;
    public const int Warn = W.LogLevel_Warn;
    public const int Info = W.LogLevel_Info;
    /// <summary>
    /// Debug is a literal while the other levels alias W, so it has to be kept equal to the native
    /// library's value by hand.
    /// </summary>
    public const int Debug = 4;
}

internal static class WGPUTextureFormat
{
    /// <summary>
    /// Undefined is zero, so a zero-initialised descriptor field reads as no format. R8Unorm and
    /// R16Uint are literals, and every other format aliases W.
    /// </summary>
    public const int Undefined = 0x00000000;
    public const int R8Unorm = 0x00000001;
    public const int R16Uint = 0x00000007;
    public const int RGBA8Unorm = W.Format_RGBA8Unorm;
    public const int RGBA8UnormSrgb = W.Format_RGBA8UnormSrgb;
    public const int BGRA8Unorm = W.Format_BGRA8Unorm;
    public const int BGRA8UnormSrgb = W.Format_BGRA8UnormSrgb;
    public const int RGBA16Float = W.Format_RGBA16Float;
    public const int RGBA32Float = W.Format_RGBA32Float;
    /// <summary>
    /// These compressed formats are only valid when the device enabled TextureCompressionBC or
    /// TextureCompressionASTC.
    /// </summary>
    public const int BC7RGBAUnorm = W.Format_BC7RGBAUnorm;
    public const int BC7RGBAUnormSrgb = W.Format_BC7RGBAUnormSrgb;
    public const int ASTC4x4Unorm = W.Format_ASTC4x4Unorm;
    public const int ASTC4x4UnormSrgb = W.Format_ASTC4x4UnormSrgb;
    public const int Depth24PlusStencil8 = W.Format_Depth24PlusStencil8;
    public const int Depth32Float = W.Format_Depth32Float;
}

internal static class WGPULoadOp
{
    /// <summary>
    /// Undefined is zero here and in WGPUStoreOp, so an attachment struct left zeroed carries no
    /// load or store op.
    /// </summary>
    public const int Undefined = 0;
    public const int Load = W.LoadOp_Load;
    public const int Clear = W.LoadOp_Clear;
}

internal static class WGPUStoreOp
{
    public const int Undefined = 0;
    public const int Store = W.StoreOp_Store;
    public const int Discard = W.StoreOp_Discard;
}

internal static class WGPUCompositeAlphaMode
{
    public const int Auto = W.CompositeAlpha_Auto;
    public const int Opaque = W.CompositeAlpha_Opaque;
    public const int PreMultiplied = W.CompositeAlpha_Premultiplied;
    /// <summary>
    /// PostMultiplied aliases W's Unpremultiplied constant, and PreMultiplied aliases
    /// Premultiplied, so the C# names differ from their source names.
    /// </summary>
    public const int PostMultiplied = W.CompositeAlpha_Unpremultiplied;
    public const int Inherit = W.CompositeAlpha_Inherit;
}

/// <summary>
/// Texture usages are bits combined with OR. For example, CopyDst | TextureBinding describes an
/// uploaded, sampled texture.
/// </summary>
internal static class WGPUTextureUsage
{
    public const ulong CopySrc = W.TextureUsage_CopySrc;
    public const ulong CopyDst = W.TextureUsage_CopyDst;
    public const ulong TextureBinding = W.TextureUsage_TextureBinding;
    public const ulong RenderAttachment = W.TextureUsage_RenderAttachment;
}

internal static class WGPUBufferUsage
{
    /// <summary>
    /// WebGPU only lets MapRead be combined with CopyDst, which gives a readback buffer that is
    /// copied into and then mapped with WGPUMapMode.Read.
    /// </summary>
    public const ulong MapRead = W.BufferUsage_MapRead;
    public const ulong CopySrc = W.BufferUsage_CopySrc;
    public const ulong CopyDst = W.BufferUsage_CopyDst;
    public const ulong Index = W.BufferUsage_Index;
    public const ulong Vertex = W.BufferUsage_Vertex;
    public const ulong Uniform = W.BufferUsage_Uniform;
    public const ulong Storage = W.BufferUsage_Storage;
    public const ulong Indirect = W.BufferUsage_Indirect;
}

internal static class WGPUSurfaceGetCurrentTextureStatus
{
    /// <summary>
    /// Both statuses yield a usable frame texture. Suboptimal signals that the surface
    /// configuration no longer fits well.
    /// </summary>
    public const int SuccessOptimal = W.SurfaceTexture_SuccessOptimal;
    public const int SuccessSuboptimal = W.SurfaceTexture_SuccessSuboptimal;
}

/// <summary>
/// Colour attachments of 2D textures pass this value as their depth slice, since only 3D textures
/// have slices.
/// </summary>
internal static class WGPUDepthSlice { public const uint Undefined = W.DepthSliceUndefined; }
internal static class WGPUTextureDimension { public const int _2D = W.TextureDimension_2D; }

internal static class WGPUTextureViewDimension
{
    public const int _2D = W.TextureViewDimension_2D;
    public const int _2DArray = W.TextureViewDimension_2DArray;
    public const int Cube = W.TextureViewDimension_Cube;
}

internal static class WGPUTextureAspect { public const int All = W.TextureAspect_All; }

internal static class WGPUVertexStepMode
{
    public const int Vertex = W.VertexStepMode_Vertex;
    public const int Instance = W.VertexStepMode_Instance;
}

internal static class WGPUPrimitiveTopology
{
    public const int PointList = W.Topology_PointList;
    public const int LineList = W.Topology_LineList;
    public const int LineStrip = W.Topology_LineStrip;
    public const int TriangleList = W.Topology_TriangleList;
    public const int TriangleStrip = W.Topology_TriangleStrip;
}

internal static class WGPUIndexFormat
{
    /// <summary>
    /// Index size sets buffer size: 1000 Uint16 indices take 2000 bytes, and 1000 Uint32 indices
    /// take 4000.
    /// </summary>
    public const int Uint16 = W.IndexFormat_Uint16;
    public const int Uint32 = W.IndexFormat_Uint32;
}

internal static class WGPUCullMode
{
    public const int None = W.CullMode_None;
    public const int Front = W.CullMode_Front;
    public const int Back = W.CullMode_Back;
}

internal static class WGPUFrontFace
{
    public const int CCW = W.FrontFace_CCW;
    public const int CW = W.FrontFace_CW;
}

/// <summary>
/// The blend result is operation(srcFactor·src, dstFactor·dst). With Add, SrcAlpha and
/// OneMinusSrcAlpha, src 1.0 at alpha 0.25 over dst 0.0 gives 0.25.
/// </summary>
internal static class WGPUBlendOperation
{
    public const int Add = W.BlendOp_Add;
    public const int Subtract = W.BlendOp_Subtract;
    public const int ReverseSubtract = W.BlendOp_ReverseSubtract;
    public const int Min = W.BlendOp_Min;
    public const int Max = W.BlendOp_Max;
}

internal static class WGPUBlendFactor
{
    public const int Zero = W.BlendFactor_Zero;
    public const int One = W.BlendFactor_One;
    public const int Src = W.BlendFactor_Src;
    public const int OneMinusSrc = W.BlendFactor_OneMinusSrc;
    public const int SrcAlpha = W.BlendFactor_SrcAlpha;
    public const int OneMinusSrcAlpha = W.BlendFactor_OneMinusSrcAlpha;
    public const int DstAlpha = W.BlendFactor_DstAlpha;
    public const int OneMinusDstAlpha = W.BlendFactor_OneMinusDstAlpha;
}

internal static class WGPUColorWriteMask { public const ulong All = W.ColorWriteMask_All; }

/// <summary>
/// Only Undefined and Always are named, so depth and stencil tests built from these constants never
/// reject fragments.
/// </summary>
internal static class WGPUCompareFunction
{
    public const int Undefined = W.Compare_Undefined;
    public const int Always = W.Compare_Always;
}

/// <summary>
/// This is a tri-state type in the C API; only its False and True members are named here.
/// </summary>
internal static class WGPUOptionalBool
{
    public const int False = W.OptionalBool_False;
    public const int True = W.OptionalBool_True;
}

internal static class WGPUStencilOperation { public const int Keep = W.StencilOp_Keep; }

internal static class WGPUFilterMode
{
    public const int Nearest = W.Filter_Nearest;
    public const int Linear = W.Filter_Linear;
}

internal static class WGPUMipmapFilter
{
    public const int Nearest = W.MipmapFilter_Nearest;
    public const int Linear = W.MipmapFilter_Linear;
}

internal static class WGPUAddressMode
{
    public const int ClampToEdge = W.Address_ClampToEdge;
    public const int Repeat = W.Address_Repeat;
    public const int MirrorRepeat = W.Address_MirrorRepeat;
}

internal static class WGPUBufferBindingType
{
    public const int Uniform = W.BufferBinding_Uniform;
    public const int Storage = W.BufferBinding_Storage;
    public const int ReadOnlyStorage = W.BufferBinding_ReadOnlyStorage;
}

internal static class WGPUSamplerBindingType
{
    public const int Filtering = W.SamplerBinding_Filtering;
    /// <summary>
    /// NonFiltering is a literal, unlike its neighbours that alias W.
    /// </summary>
    public const int NonFiltering = 3;
    public const int Comparison = W.SamplerBinding_Comparison;
}

internal static class WGPUTextureSampleType
{
    public const int Float = W.TextureSample_Float;
    /// <summary>
    /// UnfilterableFloat is a literal. Textures bound with this sample type may only be paired with
    /// NonFiltering samplers.
    /// </summary>
    public const int UnfilterableFloat = 3;
    public const int Depth = W.TextureSample_Depth;
}

/// <summary>
/// Sizes follow from the names: Float32x3 is 12 bytes, and Unorm8x4 is 4 bytes that the shader
/// reads as floats, for example 255 as 1.0 and 0 as 0.0.
/// </summary>
internal static class WGPUVertexFormat
{
    public const int Uint8x4 = W.VFmt_Uint8x4;
    public const int Unorm8x4 = W.VFmt_Unorm8x4;
    public const int Uint16x2 = W.VFmt_Uint16x2;
    public const int Float32 = W.VFmt_Float32;
    public const int Float32x2 = W.VFmt_Float32x2;
    public const int Float32x3 = W.VFmt_Float32x3;
    public const int Float32x4 = W.VFmt_Float32x4;
    public const int Uint32 = W.VFmt_Uint32;
}
