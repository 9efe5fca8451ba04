/*
 * Holds the integer values that the backend writes into the native WebGPU descriptor structs
 * declared alongside it. They are grouped by the field they fill: chain sTypes, callback modes,
 * statuses, formats, pipeline state, binding types and usage flags. Nothing here has behaviour,
 * and each value must equal the native one exactly, or the receiving call reads a different
 * option. Where a group starts at 1, a zero-filled field holds none of its listed values. The
 * ulong groups are bit flags meant to be OR-ed together.
 */
namespace Lornera.Engine.Graphics.Backends.WgpuNative;

internal static class W
{
    /// <summary>
    /// sType values tag chained structs such as WGPUShaderSourceWGSL and the surface-source
    /// structs, so the native side knows what a nextInChain pointer leads to; the tag must match
    /// the struct actually linked.
    /// </summary>
    public const uint SType_ShaderSourceWGSL                    = 0x00000002u;
    public const uint SType_SurfaceSourceMetalLayer             = 0x00000004u;
    public const uint SType_SurfaceSourceWindowsHWND            = 0x00000005u;
    public const uint SType_SurfaceSourceXlibWindow             = 0x00000006u;
    public const uint SType_SurfaceSourceWaylandSurface         = 0x00000007u;

    /// <summary>
    /// These go into the mode field of the callback-info structs and decide when the native side
    /// may invoke the callback: AllowProcessEvents only while events are processed,
    /// AllowSpontaneous at any point.
    /// </summary>
    public const uint Callback_AllowProcessEvents                = 0x00000002u;
    public const uint Callback_AllowSpontaneous                  = 0x00000003u;

    /// <summary>
    /// Fill WGPURequestAdapterOptions.featureLevel and powerPreference.
    /// </summary>
    public const int FeatureLevel_Undefined                      = 0;
    public const int Power_HighPerformance                       = 2;

    /// <summary>
    /// Feature ids written into the array that WGPUDeviceDescriptor.requiredFeatures points at.
    /// </summary>
    public const int Feature_TextureCompressionBC                = 4;
    public const int Feature_TextureCompressionASTC              = 7;

    /// <summary>
    /// Success is 1, so a zero status, as in a default WgpuCallbackResult, never compares equal to
    /// success.
    /// </summary>
    public const int RequestAdapterStatus_Success                = 1;
    public const int RequestDeviceStatus_Success                 = 1;
    public const int Status_Success                              = 1;

    public const int DeviceLostReason_Unknown                    = 1;
    public const int DeviceLostReason_Destroyed                  = 2;
    public const int DeviceLostReason_CallbackCancelled          = 3;
    public const int DeviceLostReason_FailedCreation             = 4;

    /// <summary>
    /// Error types the uncaptured-error callback reports; NoError is 1, not 0.
    /// </summary>
    public const int ErrorType_NoError                           = 1;
    public const int ErrorType_Validation                        = 2;
    public const int ErrorType_OutOfMemory                       = 3;
    public const int ErrorType_Internal                          = 4;
    public const int ErrorType_Unknown                           = 5;

    /// <summary>
    /// Each Srgb entry here sits one above its Unorm partner, e.g. RGBA8Unorm 0x16 and
    /// RGBA8UnormSrgb 0x17.
    /// </summary>
    public const int Format_RGBA8Unorm                           = 0x00000016;
    public const int Format_RGBA8UnormSrgb                       = 0x00000017;
    public const int Format_BGRA8Unorm                           = 0x0000001B;
    public const int Format_BGRA8UnormSrgb                       = 0x0000001C;
    public const int Format_RGBA16Float                          = 0x00000028;
    public const int Format_RGBA32Float                          = 0x00000029;

    /// <summary>
    /// BC7 formats need Feature_TextureCompressionBC on the device, and the ASTC pair below need
    /// Feature_TextureCompressionASTC.
    /// </summary>
    public const int Format_BC7RGBAUnorm                         = 0x0000003E;
    public const int Format_BC7RGBAUnormSrgb                     = 0x0000003F;

    public const int Format_ASTC4x4Unorm                         = 0x0000004A;
    public const int Format_ASTC4x4UnormSrgb                     = 0x0000004B;

    /// <summary>
    /// Only Stencil8 and Depth24PlusStencil8 in this group carry a stencil aspect.
    /// </summary>
    public const int Format_Stencil8                             = 0x0000002C;
    public const int Format_Depth16Unorm                         = 0x0000002D;
    public const int Format_Depth24Plus                          = 0x0000002E;
    public const int Format_Depth24PlusStencil8                 = 0x0000002F;
    public const int Format_Depth32Float                         = 0x00000030;

    /// <summary>
    /// With LoadOp_Clear the attachment's clear value is written first; with LoadOp_Load the
    /// existing contents are kept.
    /// </summary>
    public const int LoadOp_Load                                 = 1;
    public const int LoadOp_Clear                                = 2;
    public const int StoreOp_Store                               = 1;
    public const int StoreOp_Discard                             = 2;

    /// <summary>
    /// WgpuNativePresentMode reuses these values, so a member casts straight to the native int; its
    /// Auto = 0 sits below Fifo = 1.
    /// </summary>
    public const int PresentMode_Fifo                            = 1;
    public const int PresentMode_FifoRelaxed                     = 2;
    public const int PresentMode_Immediate                       = 3;
    public const int PresentMode_Mailbox                         = 4;

    /// <summary>
    /// Auto is 0, so a zero-filled WGPUSurfaceConfiguration.alphaMode lets the native side choose.
    /// </summary>
    public const int CompositeAlpha_Auto                         = 0;
    public const int CompositeAlpha_Opaque                       = 1;
    public const int CompositeAlpha_Premultiplied                = 2;
    public const int CompositeAlpha_Unpremultiplied              = 3;
    public const int CompositeAlpha_Inherit                      = 4;

    /// <summary>
    /// Texture usage bits are OR-ed into ulong usage fields; a sampled texture filled by copies
    /// uses TextureBinding | CopyDst = 0x4 | 0x2 = 0x6.
    /// </summary>
    public const ulong TextureUsage_CopySrc                      = 0x0000000000000001UL;
    public const ulong TextureUsage_CopyDst                      = 0x0000000000000002UL;
    public const ulong TextureUsage_TextureBinding               = 0x0000000000000004UL;
    public const ulong TextureUsage_RenderAttachment             = 0x0000000000000010UL;

    /// <summary>
    /// A vertex buffer that also receives copies is Vertex | CopyDst = 0x20 | 0x8 = 0x28.
    /// </summary>
    public const ulong BufferUsage_MapRead                       = 0x0000000000000001UL;
    public const ulong BufferUsage_CopySrc                       = 0x0000000000000004UL;
    public const ulong BufferUsage_CopyDst                       = 0x0000000000000008UL;
    public const ulong BufferUsage_Index                         = 0x0000000000000010UL;
    public const ulong BufferUsage_Vertex                        = 0x0000000000000020UL;
    public const ulong BufferUsage_Uniform                       = 0x0000000000000040UL;
    public const ulong BufferUsage_Storage                       = 0x0000000000000080UL;
    public const ulong BufferUsage_Indirect                      = 0x0000000000000100UL;

    /// <summary>
    /// Both statuses mean a texture was obtained; Suboptimal signals that the surface configuration
    /// no longer matches well.
    /// </summary>
    public const int SurfaceTexture_SuccessOptimal               = 1;
    public const int SurfaceTexture_SuccessSuboptimal            = 2;

    public const ulong MapMode_Read                              = 0x0000000000000001UL;
    public const int MapAsyncStatus_Success                      = 1;

    /// <summary>
    /// Both sentinels have all bits set. DepthSliceUndefined (uint.MaxValue) fills depthSlice when
    /// the view is not a 3D slice, and WholeSize (ulong.MaxValue) as a size means from the offset
    /// to the buffer's end.
    /// </summary>
    public const uint DepthSliceUndefined                        = 0xFFFFFFFFu;
    public const ulong WholeSize                                 = 0xFFFFFFFFFFFFFFFFUL;

    public const int TextureDimension_2D                         = 2;
    public const int TextureViewDimension_2D                    = 2;
    public const int TextureViewDimension_2DArray               = 3;
    public const int TextureViewDimension_Cube                  = 4;
    public const int TextureAspect_All                           = 1;

    public const int VertexStepMode_Vertex                       = 1;
    public const int VertexStepMode_Instance                     = 2;

    /// <summary>
    /// Only the two strip topologies use WGPUPrimitiveState.stripIndexFormat.
    /// </summary>
    public const int Topology_PointList                          = 1;
    public const int Topology_LineList                           = 2;
    public const int Topology_LineStrip                          = 3;
    public const int Topology_TriangleList                       = 4;
    public const int Topology_TriangleStrip                      = 5;

    public const int IndexFormat_Uint16                          = 1;
    public const int IndexFormat_Uint32                          = 2;

    /// <summary>
    /// With FrontFace_CCW and CullMode_Back, triangles wound clockwise on screen are discarded.
    /// </summary>
    public const int CullMode_None                               = 1;
    public const int CullMode_Front                              = 2;
    public const int CullMode_Back                               = 3;

    public const int FrontFace_CCW                               = 1;
    public const int FrontFace_CW                                = 2;

    /// <summary>
    /// Add with SrcAlpha and OneMinusSrcAlpha computes src*a + dst*(1-a), so a = 0.25 over black
    /// gives a quarter of the source colour.
    /// </summary>
    public const int BlendOp_Add                                 = 1;
    public const int BlendOp_Subtract                            = 2;
    public const int BlendOp_ReverseSubtract                     = 3;
    public const int BlendOp_Min                                 = 4;
    public const int BlendOp_Max                                 = 5;

    public const int BlendFactor_Zero                            = 1;
    public const int BlendFactor_One                             = 2;
    public const int BlendFactor_Src                             = 3;
    public const int BlendFactor_OneMinusSrc                     = 4;
    public const int BlendFactor_SrcAlpha                        = 5;
    public const int BlendFactor_OneMinusSrcAlpha               = 6;
    public const int BlendFactor_Dst                             = 7;
    public const int BlendFactor_OneMinusDst                     = 8;
    public const int BlendFactor_DstAlpha                        = 9;
    public const int BlendFactor_OneMinusDstAlpha               = 10;

    /// <summary>
    /// All four channel bits set (1+2+4+8), so every channel of the color target is written.
    /// </summary>
    public const ulong ColorWriteMask_All                        = 15UL;

    /// <summary>
    /// Compare_Undefined (0) in a sampler descriptor makes it a non-comparison sampler.
    /// </summary>
    public const int Compare_Undefined                           = 0x00000000;
    public const int Compare_Less                                = 0x00000002;
    public const int Compare_Always                              = 0x00000008;

    /// <summary>
    /// OptionalBool fills int fields such as WGPUDepthStencilState.depthWriteEnabled instead of the
    /// 0/1 uint booleans used elsewhere.
    /// </summary>
    public const int OptionalBool_False                          = 0;
    public const int OptionalBool_True                           = 1;

    public const int StencilOp_Keep                              = 1;

    /// <summary>
    /// Repeat wraps coordinates, so u = 1.25 samples at 0.25, while ClampToEdge reuses the edge
    /// texel beyond [0,1].
    /// </summary>
    public const int Filter_Nearest                              = 1;
    public const int Filter_Linear                               = 2;
    public const int MipmapFilter_Nearest                        = 1;
    public const int MipmapFilter_Linear                         = 2;
    public const int Address_ClampToEdge                         = 1;
    public const int Address_Repeat                              = 2;
    public const int Address_MirrorRepeat                       = 3;

    /// <summary>
    /// A type of 0 in a layout entry's buffer, sampler or texture sub-struct marks that kind as
    /// unused by the entry.
    /// </summary>
    public const int BufferBinding_Uniform                       = 2;
    public const int BufferBinding_Storage                       = 3;
    public const int BufferBinding_ReadOnlyStorage               = 4;

    public const int SamplerBinding_Filtering                    = 2;
    public const int SamplerBinding_Comparison                   = 4;

    public const int TextureSample_Float                         = 2;
    public const int TextureSample_Depth                         = 4;

    /// <summary>
    /// Byte size follows the name: Float32x3 is 12 bytes, Unorm8x4 is 4.
    /// </summary>
    public const int VFmt_Uint8x4                                = 0x00000003;
    public const int VFmt_Unorm8x4                               = 0x00000009;
    public const int VFmt_Uint16x2                               = 0x0000000e;
    public const int VFmt_Float32                                = 0x0000001c;
    public const int VFmt_Float32x2                              = 0x0000001d;
    public const int VFmt_Float32x3                              = 0x0000001e;
    public const int VFmt_Float32x4                              = 0x0000001f;
    public const int VFmt_Uint32                                 = 0x00000020;

    /// <summary>
    /// Ordered by increasing verbosity from Off = 0 to Info = 3.
    /// </summary>
    public const int LogLevel_Off                                = 0;
    public const int LogLevel_Error                              = 1;
    public const int LogLevel_Warn                               = 2;
    public const int LogLevel_Info                               = 3;
}
