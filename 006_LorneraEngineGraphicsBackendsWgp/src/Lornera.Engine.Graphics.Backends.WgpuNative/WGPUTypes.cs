/*
 * Declares blittable mirrors of native WebGPU C structs that the backend fills and passes by
 * pointer, so each field's type, order and size has to match the native layout. Native pointers
 * and object handles are nint, element counts are nuint, and 32-bit booleans are uint. The _pad
 * fields name the 4-byte gaps left before an 8-byte field. Larger descriptors either embed
 * sub-structs inline or hold a pointer and count for an array of them. The nextInChain/chainNext
 * pair links an extension struct, tagged with a W.SType_* value, to its parent. Callback-info
 * structs carry a function pointer, a W.Callback_* mode and two userdata words.
 */
namespace Lornera.Engine.Graphics.Backends.WgpuNative;

/// <summary>
/// data points at UTF-8 text and length counts its bytes, so no terminating zero is needed.
/// </summary>
internal struct WGPUStringView
{
    public nint  data;
    public nuint length;
}

/// <summary>
/// forceFallbackAdapter is a 32-bit bool (0 or 1); compatibleSurface is a surface handle the
/// adapter must be able to present to, or 0.
/// </summary>
internal struct WGPURequestAdapterOptions
{
    public nint nextInChain;
    public int  featureLevel;
    public int  powerPreference;
    public uint forceFallbackAdapter;
    public int  backendType;
    public nint compatibleSurface;
}

/// <summary>
/// callback is a native function pointer invoked once the request settles, with userdata1 and
/// userdata2 handed back unchanged to identify the request; the same layout repeats in the device,
/// buffer-map and device-lost variants.
/// </summary>
internal struct WGPURequestAdapterCallbackInfo
{
    public nint nextInChain;
    public uint mode;
    public uint _pad;
    public nint callback;
    public nint userdata1;
    public nint userdata2;
}

internal struct WGPURequestDeviceCallbackInfo
{
    public nint nextInChain;
    public uint mode;
    public uint _pad;
    public nint callback;
    public nint userdata1;
    public nint userdata2;
}

internal struct WGPUBufferMapCallbackInfo
{
    public nint nextInChain;
    public uint mode;
    public uint _pad;
    public nint callback;
    public nint userdata1;
    public nint userdata2;
}

internal struct WGPUQueueDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
}

internal struct WGPUColor
{
    public double r;
    public double g;
    public double b;
    public double a;
}

/// <summary>
/// minBindingSize 0 skips the size check at pipeline creation; hasDynamicOffset is a 32-bit bool.
/// </summary>
internal struct WGPUBufferBindingLayout
{
    public nint  nextInChain;
    public int   type;
    public uint  hasDynamicOffset;
    public ulong minBindingSize;
}

internal struct WGPUSamplerBindingLayout
{
    public nint nextInChain;
    public int  type;
    public uint _pad;
}

internal struct WGPUTextureBindingLayout
{
    public nint  nextInChain;
    public int   sampleType;
    public int   viewDimension;
    public uint  multisampled;
    public uint  _pad;
}

internal struct WGPUStorageTextureBindingLayout
{
    public nint nextInChain;
    public int  access;
    public int  format;
    public int  viewDimension;
    public uint _pad;
}

/// <summary>
/// The four sub-structs are always present inline; an entry uses the one whose type field is
/// non-zero. visibility holds shader-stage bit flags.
/// </summary>
internal struct WGPUBindGroupLayoutEntry
{
    public nint                  nextInChain;
    public uint                  binding;
    public uint                  _pad0;
    public ulong                 visibility;
    public uint                  bindingArraySize;
    public uint                  _pad1;
    public WGPUBufferBindingLayout     buffer;
    public WGPUSamplerBindingLayout    sampler;
    public WGPUTextureBindingLayout    texture;
    public WGPUStorageTextureBindingLayout storageTexture;
}

/// <summary>
/// Set buffer with offset and size (size may be W.WholeSize), or sampler, or textureView, matching
/// the layout entry with the same binding number.
/// </summary>
internal struct WGPUBindGroupEntry
{
    public nint  nextInChain;
    public uint  binding;
    public uint  _pad0;
    public nint  buffer;
    public ulong offset;
    public ulong size;
    public nint  sampler;
    public nint  textureView;
}

internal struct WGPUVertexAttribute
{
    public nint  nextInChain;
    public int   format;
    public uint  _pad;
    public ulong offset;
    public uint  shaderLocation;
    public uint  _pad2;
}

/// <summary>
/// arrayStride is the byte distance between consecutive elements: a Float32x3 position at 0 plus a
/// Float32x2 uv at 12 gives 20. attributes points at attributeCount WGPUVertexAttribute values,
/// which must stay in memory during the native call.
/// </summary>
internal struct WGPUVertexBufferLayout
{
    public nint    nextInChain;
    public int     stepMode;
    public uint    _pad;
    public ulong   arrayStride;
    public nuint   attributeCount;
    public nint    attributes;
}

/// <summary>
/// buffers points at bufferCount WGPUVertexBufferLayout values, and an array index is the vertex
/// buffer slot; entryPoint names the WGSL function.
/// </summary>
internal struct WGPUVertexState
{
    public nint           nextInChain;
    public nint           module;
    public WGPUStringView entryPoint;
    public nuint          constantCount;
    public nint           constants;
    public nuint          bufferCount;
    public nint           buffers;
}

internal struct WGPUBlendComponent
{
    public int operation;
    public int srcFactor;
    public int dstFactor;
}

/// <summary>
/// Color and alpha are blended separately; an additive color blend is Add with factors One and One.
/// </summary>
internal struct WGPUBlendState
{
    public WGPUBlendComponent color;
    public WGPUBlendComponent alpha;
}

/// <summary>
/// blend points at a WGPUBlendState, or is 0 to write the fragment output without blending.
/// </summary>
internal struct WGPUColorTargetState
{
    public nint  nextInChain;
    public int   format;
    public uint  _pad;
    public nint  blend;
    public ulong writeMask;
}

internal struct WGPUPrimitiveState
{
    public nint nextInChain;
    public int  topology;
    public int  stripIndexFormat;
    public int  frontFace;
    public int  cullMode;
    public uint unclippedDepth;
}

internal struct WGPUStencilFaceState
{
    public int compare;
    public int failOp;
    public int depthFailOp;
    public int passOp;
}

/// <summary>
/// depthWriteEnabled takes W.OptionalBool_* values; depthBias, depthBiasSlopeScale and
/// depthBiasClamp offset the depth written per fragment.
/// </summary>
internal struct WGPUDepthStencilState
{
    public nint               nextInChain;
    public int                format;
    public int                depthWriteEnabled;
    public int                depthCompare;
    public WGPUStencilFaceState stencilFront;
    public WGPUStencilFaceState stencilBack;
    public uint               stencilReadMask;
    public uint               stencilWriteMask;
    public int                depthBias;
    public float              depthBiasSlopeScale;
    public float              depthBiasClamp;
}

/// <summary>
/// count is samples per pixel (1 for none); mask selects which samples are written, with all bits
/// set for every sample.
/// </summary>
internal struct WGPUMultisampleState
{
    public nint  nextInChain;
    public uint  count;
    public uint  mask;
    public uint  alphaToCoverageEnabled;
    public uint  _pad;
}

internal struct WGPUFragmentState
{
    public nint           nextInChain;
    public nint           module;
    public WGPUStringView entryPoint;
    public nuint          constantCount;
    public nint           constants;
    public nuint          targetCount;
    public nint           targets;
}

/// <summary>
/// vertex, primitive and multisample are embedded, while depthStencil and fragment are pointers
/// that may be 0 to omit them; a layout of 0 asks for one derived from the shaders.
/// </summary>
internal struct WGPURenderPipelineDescriptor
{
    public nint                  nextInChain;
    public WGPUStringView        label;
    public nint                  layout;
    public WGPUVertexState       vertex;
    public WGPUPrimitiveState    primitive;
    public nint                  depthStencil;
    public WGPUMultisampleState  multisample;
    public nint                  fragment;
}

internal struct WGPUComputeState
{
    public nint           nextInChain;
    public nint           module;
    public WGPUStringView entryPoint;
    public nuint          constantCount;
    public nint           constants;
}

internal struct WGPUComputePipelineDescriptor
{
    public nint               nextInChain;
    public WGPUStringView     label;
    public nint               layout;
    public WGPUComputeState   compute;
}

internal struct WGPUComputePassDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
    public nint           timestampWrites;
}

/// <summary>
/// depthSlice takes W.DepthSliceUndefined unless view is a 3D slice; resolveTarget is 0 without
/// multisampling; clearValue is read only with W.LoadOp_Clear.
/// </summary>
internal struct WGPURenderPassColorAttachment
{
    public nint      nextInChain;
    public nint      view;
    public uint      depthSlice;
    public uint      _pad;
    public nint      resolveTarget;
    public int       loadOp;
    public int       storeOp;
    public WGPUColor clearValue;
}

internal struct WGPURenderPassDepthStencilAttachment
{
    public nint  nextInChain;
    public nint  view;
    public int   depthLoadOp;
    public int   depthStoreOp;
    public float depthClearValue;
    public uint  depthReadOnly;
    public int   stencilLoadOp;
    public int   stencilStoreOp;
    public uint  stencilClearValue;
    public uint  stencilReadOnly;
}

internal struct WGPURenderPassDescriptor
{
    public nint             nextInChain;
    public WGPUStringView   label;
    public nuint            colorAttachmentCount;
    public nint             colorAttachments;
    public nint             depthStencilAttachment;
    public nint             occlusionQuerySet;
    public nint             timestampWrites;
}

internal struct WGPUTexelCopyTextureInfo
{
    public nint          texture;
    public uint          mipLevel;
    public WGPUOrigin3D  origin;
    public int           aspect;
}

internal struct WGPUOrigin3D
{
    public uint x;
    public uint y;
    public uint z;
}

/// <summary>
/// bytesPerRow must be a multiple of 256 for buffer-texture copies, so a 100-pixel RGBA8 row of 400
/// bytes is laid out as 512. rowsPerImage separates the layers of a multi-layer copy.
/// </summary>
internal struct WGPUTexelCopyBufferLayout
{
    public ulong offset;
    public uint  bytesPerRow;
    public uint  rowsPerImage;
}

internal struct WGPUTexelCopyBufferInfo
{
    public WGPUTexelCopyBufferLayout layout;
    public nint                      buffer;
}

/// <summary>
/// depthOrArrayLayers is the depth of a 3D texture and the layer count otherwise, e.g. 6 for a
/// cube, 1 for a plain 2D texture.
/// </summary>
internal struct WGPUExtent3D
{
    public uint width;
    public uint height;
    public uint depthOrArrayLayers;
}

/// <summary>
/// Each pointer/count pair describes an array of format, present-mode or alpha-mode values written
/// by the native side.
/// </summary>
internal struct WGPUSurfaceCapabilities
{
    public nint  nextInChain;
    public ulong usages;
    public nuint formatCount;
    public nint  formats;
    public nuint presentModeCount;
    public nint  presentModes;
    public nuint alphaModeCount;
    public nint  alphaModes;
}

/// <summary>
/// texture is usable only when status equals W.SurfaceTexture_SuccessOptimal or
/// W.SurfaceTexture_SuccessSuboptimal.
/// </summary>
internal struct WGPUSurfaceTexture
{
    public nint nextInChain;
    public nint texture;
    public int  status;
}

internal struct WGPUDeviceLostCallbackInfo
{
    public nint nextInChain;
    public uint mode;
    public uint _pad;
    public nint callback;
    public nint userdata1;
    public nint userdata2;
}

internal struct WGPUUncapturedErrorCallbackInfo
{
    public nint nextInChain;
    public nint callback;
    public nint userdata1;
    public nint userdata2;
}

/// <summary>
/// defaultQueue and both callback-info structs are embedded; requiredFeatures points at
/// requiredFeatureCount W.Feature_* values; requiredLimits is 0 for default limits.
/// </summary>
internal struct WGPUDeviceDescriptor
{
    public nint                    nextInChain;
    public WGPUStringView          label;
    public nuint                   requiredFeatureCount;
    public nint                    requiredFeatures;
    public nint                    requiredLimits;
    public WGPUQueueDescriptor     defaultQueue;
    public WGPUDeviceLostCallbackInfo deviceLostCallbackInfo;
    public WGPUUncapturedErrorCallbackInfo uncapturedErrorCallbackInfo;
}

/// <summary>
/// width and height are the surface size in pixels; viewFormats lists extra formats for views, 0
/// with a zero count for none.
/// </summary>
internal struct WGPUSurfaceConfiguration
{
    public nint  nextInChain;
    public nint  device;
    public int   format;
    public uint  _pad0;
    public ulong usage;
    public uint  width;
    public uint  height;
    public nuint viewFormatCount;
    public nint  viewFormats;
    public int   alphaMode;
    public int   presentMode;
}

internal struct WGPUBufferDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
    public ulong          usage;
    public ulong          size;
    public uint           mappedAtCreation;
    public uint           _pad;
}

/// <summary>
/// A full mip chain for 256x256 has log2(256)+1 = 9 levels; sampleCount 1 means no multisampling.
/// </summary>
internal struct WGPUTextureDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
    public ulong          usage;
    public int            dimension;
    public WGPUExtent3D   size;
    public int            format;
    public uint           mipLevelCount;
    public uint           sampleCount;
    public nuint          viewFormatCount;
    public nint           viewFormats;
}

internal struct WGPUTextureViewDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
    public int            format;
    public int            dimension;
    public uint           baseMipLevel;
    public uint           mipLevelCount;
    public uint           baseArrayLayer;
    public uint           arrayLayerCount;
    public int            aspect;
    public ulong          usage;
}

/// <summary>
/// lodMinClamp and lodMaxClamp bound the mip level sampled; compare W.Compare_Undefined gives an
/// ordinary filtering sampler.
/// </summary>
internal struct WGPUSamplerDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
    public int            addressModeU;
    public int            addressModeV;
    public int            addressModeW;
    public int            magFilter;
    public int            minFilter;
    public int            mipmapFilter;
    public float          lodMinClamp;
    public float          lodMaxClamp;
    public int            compare;
    public ushort         maxAnisotropy;
    public ushort         _pad;
}

/// <summary>
/// Linked from WGPUShaderModuleDescriptor.nextInChain with sType W.SType_ShaderSourceWGSL; that
/// descriptor has no code field, so shader text reaches the native side only through this chain.
/// </summary>
internal struct WGPUShaderSourceWGSL
{
    public nint  chainNext;
    public uint  sType;
    public uint  _pad;
    public WGPUStringView code;
}

internal struct WGPUShaderModuleDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
}

internal struct WGPUBindGroupLayoutDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
    public nuint          entryCount;
    public nint           entries;
}

internal struct WGPUBindGroupDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
    public nint           layout;
    public nuint          entryCount;
    public nint           entries;
}

internal struct WGPUPipelineLayoutDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
    public nuint          bindGroupLayoutCount;
    public nint           bindGroupLayouts;
    public uint           immediateSize;
    public uint           _pad;
}

/// <summary>
/// Carries no window data itself; a surface-source struct below is linked through nextInChain with
/// its matching W.SType_SurfaceSource* value.
/// </summary>
internal struct WGPUSurfaceDescriptor
{
    public nint           nextInChain;
    public WGPUStringView label;
}

/// <summary>
/// window is an integer window id rather than a pointer, hence ulong, while display is a native
/// pointer.
/// </summary>
internal struct WGPUSurfaceSourceXlibWindow
{
    public nint  chainNext;
    public uint  sType;
    public uint  _pad;
    public nint  display;
    public ulong window;
}

internal struct WGPUSurfaceSourceWindowsHWND
{
    public nint chainNext;
    public uint sType;
    public uint _pad;
    public nint hinstance;
    public nint hwnd;
}

internal struct WGPUSurfaceSourceWaylandSurface
{
    public nint chainNext;
    public uint sType;
    public uint _pad;
    public nint display;
    public nint surface;
}

/// <summary>
/// Names which kind of request a native callback completes: adapter, device or buffer map.
/// </summary>
internal enum WgpuCallbackOperation : byte
{
    AdapterRequest,
    DeviceRequest,
    BufferMap,
}

/// <summary>What one adapter, device or map callback delivered: its status, the handle it
/// carried (if any) and its message. <c>default</c> means the callback has not fired yet.</summary>
internal readonly record struct WgpuCallbackResult(bool Completed, int Status, nint Handle, string Message);
