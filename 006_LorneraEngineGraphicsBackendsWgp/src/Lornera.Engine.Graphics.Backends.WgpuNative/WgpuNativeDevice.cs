/*
 * Implements a graphics device on the wgpu-native C API, running either against a window surface
 * or headless against offscreen textures. Engine resource descriptors become native handles kept
 * in per-kind dictionaries keyed by each id's integer value. A recorded byte command stream is
 * replayed onto a command encoder that is submitted pass by pass. Native callbacks decode their
 * message string views and hand results, uncaptured errors and device loss to a callback router,
 * whose snapshot backs Diagnostics and the device-lost checks. Replay first scans the stream to
 * learn whether target 0, the presentation surface, is drawn to, and acquires and presents a
 * surface texture only in that case. Each Destroy method releases one native handle and drops its
 * entries, and Dispose calls them in dependency order before it releases the surface, queue,
 * device, adapter and instance.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Lornera.Engine.Graphics.Backends.WgpuNative.Internal;

namespace Lornera.Engine.Graphics.Backends.WgpuNative;

/// <summary>
/// The modern backend: it drives <c>wgpu-native</c> directly, which runs on the
/// driver's native backend (Vulkan / D3D12 / Metal) and takes WGSL shaders.
///
/// <para>
/// Frames are recorded as a command stream and replayed onto the native device,
/// either into a presentation surface or into explicit offscreen textures.
/// </para>
/// </summary>
public sealed partial class WgpuNativeDevice : GraphicsDeviceBase
{
    // --- diagnostics --------------------------------------------------------

    /// <summary>Process-wide logging flag: on unless the quiet environment
    /// variable is set.</summary>
    private static readonly bool Verbose =
        Environment.GetEnvironmentVariable("LORNERA_WGPU_QUIET") == null;
    private static readonly object LogInstallGate = new();
    private static bool _logInstalled;

    /// <summary>
    /// Only messages routed through here obey the quiet variable; OnLog writes to standard error
    /// directly and is not gated by Verbose.
    /// </summary>
    private static void Log(string msg)
    {
        if (Verbose) Console.Error.WriteLine($"[wgpu] {msg}");
    }

    /// <summary>
    /// Turns a native string view into a managed string. A null data pointer yields an empty
    /// string. The nuint.MaxValue length is the webgpu.h marker for a null-terminated string, so
    /// that case scans for the terminator. An explicit length is used as given. Either way the
    /// result is capped at 65536 bytes, so a malformed view cannot produce an unbounded read.
    /// </summary>
    private static string DecodeStringView(WGPUStringView message)
    {
        if (message.data == IntPtr.Zero)
            return string.Empty;
        try
        {
            int length;
            // A length of nuint.MaxValue means the text is null-terminated rather than counted.
            if (message.length == nuint.MaxValue)
            {
                unsafe
                {
                    byte* p = (byte*)message.data;
                    // The scan stops at the first zero byte or at 65536 bytes, whichever comes
                    // first, so text with no terminator in that window is cut at 65536 bytes.
                    for (length = 0; length < 65536 && p[length] != 0; length++) { }
                }
            }
            else
            {
                // The clamp also keeps the int cast in range: a reported length of 100000 becomes
                // 65536.
                length = (int)Math.Min((ulong)message.length, 65536);
            }

            // With an explicit byte count, PtrToStringUTF8 decodes exactly that many bytes and
            // does not rely on a terminator.
            return length == 0 ? string.Empty : Marshal.PtrToStringUTF8(message.data, length) ?? string.Empty;
        }
        catch
        {
            // Any exception while reading becomes this fixed text, so decoding does not throw out
            // of the unmanaged callbacks that call it.
            return "The backend returned an unreadable diagnostic message.";
        }
    }

    /// <summary>
    /// Gives a readable name for a native error type in diagnostics; an unlisted value keeps its
    /// number, so 42 becomes "Unknown(42)".
    /// </summary>
    private static string ErrorTypeName(int type) => type switch
    {
        WGPUErrorType.NoError => nameof(WGPUErrorType.NoError),
        WGPUErrorType.Validation => nameof(WGPUErrorType.Validation),
        WGPUErrorType.OutOfMemory => nameof(WGPUErrorType.OutOfMemory),
        WGPUErrorType.Internal => nameof(WGPUErrorType.Internal),
        WGPUErrorType.Unknown => nameof(WGPUErrorType.Unknown),
        _ => $"Unknown({type})"
    };

    /// <summary>
    /// Works like ErrorTypeName, but for device-lost reasons; an unlisted reason prints as
    /// "Unknown(n)".
    /// </summary>
    private static string DeviceLostReasonName(int reason) => reason switch
    {
        WGPUDeviceLostReason.Unknown => nameof(WGPUDeviceLostReason.Unknown),
        WGPUDeviceLostReason.Destroyed => nameof(WGPUDeviceLostReason.Destroyed),
        WGPUDeviceLostReason.CallbackCancelled => nameof(WGPUDeviceLostReason.CallbackCancelled),
        WGPUDeviceLostReason.FailedCreation => nameof(WGPUDeviceLostReason.FailedCreation),
        _ => $"Unknown({reason})"
    };

    /// <summary>
    /// Being UnmanagedCallersOnly with the cdecl convention lets native code call this through a
    /// plain function pointer. The adapter request completes by forwarding u1 as-is and u2 widened
    /// to a long to the router, along with the status, the adapter handle and the decoded message.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnAdapter(int status, IntPtr adapter, WGPUStringView message, IntPtr u1, IntPtr u2)
        => WgpuNativeCallbackRouter.Complete(u1, u2.ToInt64(), WgpuCallbackOperation.AdapterRequest, status, adapter, DecodeStringView(message));

    /// <summary>
    /// This completes a device request the same way OnAdapter completes an adapter request, with
    /// the new device handle as the result.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnDevice(int status, IntPtr device, WGPUStringView message, IntPtr u1, IntPtr u2)
        => WgpuNativeCallbackRouter.Complete(u1, u2.ToInt64(), WgpuCallbackOperation.DeviceRequest, status, device, DecodeStringView(message));

    /// <summary>
    /// A map completion has no handle to return, so IntPtr.Zero goes to the router in its place.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnBufferMapped(int status, WGPUStringView message, IntPtr u1, IntPtr u2)
        => WgpuNativeCallbackRouter.Complete(u1, u2.ToInt64(), WgpuCallbackOperation.BufferMap, status, IntPtr.Zero, DecodeStringView(message));

    /// <summary>
    /// Uncaptured validation, memory and internal errors go to the router by type name; the device
    /// argument is not used, because u1 already selects the router target.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnUncapturedError(IntPtr device, int type, WGPUStringView message, IntPtr u1, IntPtr u2)
        => WgpuNativeCallbackRouter.ReportError(u1, ErrorTypeName(type), DecodeStringView(message));

    /// <summary>
    /// Device loss is recorded in the router, and ThrowIfDeviceLost later reads it from the
    /// snapshot to stop BeginFrame and ReplayFrame.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnDeviceLost(IntPtr device, int reason, WGPUStringView message, IntPtr u1, IntPtr u2)
        => WgpuNativeCallbackRouter.ReportDeviceLost(u1, DeviceLostReasonName(reason), DecodeStringView(message));

    /// <summary>
    /// The native log sink tags each message by level and writes it to standard error whatever the
    /// Verbose setting is.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnLog(int level, WGPUStringView message, IntPtr userdata)
    {
        string text = DecodeStringView(message);
        // Any level other than Error, Warn, Info or Debug is tagged TRC, including levels this
        // switch does not name.
        string tag = level switch
        {
            WGPULogLevel.Error => "ERR",
            WGPULogLevel.Warn => "WARN",
            WGPULogLevel.Info => "INFO",
            WGPULogLevel.Debug => "DBG",
            _ => "TRC"
        };
        Console.Error.WriteLine($"[wgpu:{tag}] {text}");
    }

    /// <summary>
    /// This convenience overload waits up to five seconds for the readback by passing that timeout
    /// to the overload that takes a TimeSpan.
    /// </summary>
    public byte[] ReadTexturePixels(TextureId id, int width, int height)
        => ReadTexturePixels(id, width, height, TimeSpan.FromSeconds(5));

    /// <summary>
    /// Native handles are zero until created. _device being nonzero is the readiness test used by
    /// IsNativeReady and by every resource-creation method.
    /// </summary>
    private nint _instance, _adapter, _device, _queue;
    private nint _surface;
    /// <summary>
    /// The raw native format chosen by PickSurfaceFormat; the MSAA colour target is created in this
    /// same format so it can resolve into the surface texture.
    /// </summary>
    private int _surfaceFormat;
    /// <summary>
    /// These compression flags are read each time Capabilities is built.
    /// </summary>
    private bool _supportsBcTextureCompression;
    private bool _supportsAstcTextureCompression;
    private int _alphaMode;   // WGPUCompositeAlphaMode
    /// <summary>
    /// The requested mode is fixed at construction; PickSurfaceFormat sets the active mode to it
    /// only when the surface lists it, and to Fifo otherwise.
    /// </summary>
    private readonly WgpuNativePresentMode _requestedPresentMode;
    private WgpuNativePresentMode _activePresentMode;
    /// <summary>
    /// Kept even when AttachSurface returns early because no instance exists.
    /// </summary>
    private WgpuSurfaceSource _surfaceSource;

    public bool NativeLibraryAvailable { get; }
    public bool IsNativeReady => _device != IntPtr.Zero;
    /// <summary>
    /// Headless means a device exists and no surface is attached; a device created for a window is
    /// not headless even when a frame draws only offscreen.
    /// </summary>
    public bool IsHeadlessReady => _device != IntPtr.Zero && _surface == IntPtr.Zero;
    public bool HasSurface => _surface != IntPtr.Zero;

    /// <summary>
    /// Set after the first surface acquire so that its status is logged just once.
    /// </summary>
    private bool _firstFrame;

    /// <summary>
    /// Limits the "device not ready" message in ReplayFrame to a single line, however many frames
    /// are dropped.
    /// </summary>
    private bool _warnedNotReady;

    /// <summary>
    /// A value above 1 makes the surface path render into _msaaColorView and resolve into the
    /// surface texture.
    /// </summary>
    private readonly int _sampleCount;
    /// <summary>
    /// The MSAA colour target for the surface, valid for _msaaW by _msaaH; EnsureMsaaTarget
    /// rebuilds it whenever that size changes.
    /// </summary>
    private nint _msaaColorTex, _msaaColorView;
    private int _msaaW, _msaaH;
    /// <summary>
    /// When set, PickSurfaceFormat looks for a non-opaque composite alpha mode.
    /// </summary>
    private readonly bool _transparent;

    /// <summary>
    /// All handle dictionaries are keyed by the engine id's Value. Creation stores the handle even
    /// when native creation returned zero, so every lookup also checks for IntPtr.Zero.
    /// </summary>
    private readonly Dictionary<int, nint> _buffers = new();
    /// <summary>
    /// Byte sizes from creation, used as the binding size when a bind-group entry gives none.
    /// </summary>
    private readonly Dictionary<int, ulong> _bufferSizes = new();
    private readonly Dictionary<int, nint> _textures = new();
    /// <summary>
    /// One default view per texture, a cube view for cube textures, used for attachments and bind
    /// groups; the views made by OnCreateTextureView are kept apart in _explicitTextureViews.
    /// </summary>
    private readonly Dictionary<int, nint> _textureViews = new();
    private readonly Dictionary<int, nint> _explicitTextureViews = new();
    /// <summary>
    /// Maps each explicit view id to its source texture id, so DestroyTexture can release the views
    /// that borrow a texture before the texture itself.
    /// </summary>
    private readonly Dictionary<int, int> _explicitTextureViewOwners = new();
    /// <summary>
    /// Six single-layer 2D views per cube texture, indexed by face, which serve as render targets
    /// when a pass names a cube face.
    /// </summary>
    private readonly Dictionary<int, nint[]> _cubeFaceViews = new();
    private readonly Dictionary<int, TextureFormat> _textureFormats = new();
    /// <summary>
    /// Mip and layer counts from creation, which OnCreateTextureView checks explicit view ranges
    /// against.
    /// </summary>
    private readonly Dictionary<int, int> _textureMipLevels = new();
    private readonly Dictionary<int, int> _textureLayers = new();
    private readonly HashSet<int> _cubeTextures = new();
    /// <summary>
    /// Sizes of textures created with a nonzero handle, used to decide the current pass size.
    /// </summary>
    private readonly Dictionary<int, (int Width, int Height)> _textureSizes = new();
    /// <summary>
    /// Attachment size of the render pass in progress, which SetScissor clamps against.
    /// </summary>
    private int _passW, _passH;
    private readonly Dictionary<int, nint> _samplers = new();
    private readonly Dictionary<int, nint> _shaders = new();
    /// <summary>
    /// The fragment entry is stored empty when the shader's stages do not include Fragment.
    /// </summary>
    private readonly Dictionary<int, (string VertexEntry, string FragmentEntry)> _shaderEntries = new();
    private readonly Dictionary<int, nint> _bgls = new();
    private readonly Dictionary<int, nint> _pipelines = new();
    private readonly Dictionary<int, nint> _computePipelines = new();
    private readonly Dictionary<int, nint> _bindGroups = new();
    /// <summary>
    /// Receives every native callback result and error; its Snapshot is what Diagnostics returns.
    /// </summary>
    private readonly WgpuNativeCallbackRouter _callbacks;
    private bool _disposed;

    public override int SampleCount => _sampleCount;
    public WgpuNativePresentMode RequestedPresentMode => _requestedPresentMode;
    public WgpuNativePresentMode ActivePresentMode => _activePresentMode;
    public override BackendKind Backend => BackendKind.Wgpu;

    /// <summary>
    /// Rebuilt on every read, so it reflects the compression flags as they stand when it is called.
    /// </summary>
    public override GpuCapabilities Capabilities
        => GpuCapabilities.FullWebGpu(TextureFormat.Bgra8, bcTextureCompression: _supportsBcTextureCompression, astcTextureCompression: _supportsAstcTextureCompression);

    /// <summary>
    /// ThrowIfDeviceLost reads device loss from this snapshot.
    /// </summary>
    public override GpuDiagnosticSnapshot Diagnostics => _callbacks.Snapshot;

    /// <summary>
    /// Provide the native surface on which this device will present.
    /// </summary>
    public void AttachSurface(in WgpuSurfaceSource source)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The source is stored before the instance check, so it is kept even when no surface can
        // be created.
        _surfaceSource = source;
        // With no native instance, the call only logs and returns; no exception is thrown.
        if (_instance == IntPtr.Zero) { Log("AttachSurface: no instance — aborting."); return; }

        Log($"AttachSurface: kind={source.Kind} display=0x{source.Display.ToInt64():X} window=0x{source.Window.ToInt64():X} x11win={source.X11Window}");
        // CreateSurface returns zero for an invalid source or an unsupported kind, which ends up
        // in the branch below.
        _surface = CreateSurface(source);
        Log($"surface=0x{_surface.ToInt64():X}");
        if (_surface == IntPtr.Zero)
        {
            Log("SURFACE CREATION FAILED — the window cannot present.");
            return;
        }

        // A device created earlier, for example headless, gets the surface configured in place,
        // and no new device is acquired.
        if (IsNativeReady)
        {
            // The device already exists; a surface attached late just needs
            // configuring against it.
            PickSurfaceFormat();
            // ConfigureSurface and EnsureMsaaTarget do nothing for a non-positive size, so with a
            // zero SurfaceWidth or SurfaceHeight the surface stays unconfigured until
            // ResizeSurface brings a real size.
            ConfigureSurface(SurfaceWidth, SurfaceHeight);
            EnsureMsaaTarget(SurfaceWidth, SurfaceHeight);
            Log($"configured an attached surface on the existing device {SurfaceWidth}x{SurfaceHeight}");
        }
        else
        {
            // _surface is already set here, so Acquire runs with the surface in place.
            Acquire(presentable: true);
        }
    }

    /// <summary>
    /// Initialize the device without a presentation surface so explicit offscreen
    /// color/depth textures can be rendered and read back. Returns false when the
    /// native runtime, adapter, or device is unavailable.
    /// </summary>
    public bool InitializeHeadless()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Repeat calls do not reacquire: an existing device reports true only when no surface is
        // attached.
        if (IsNativeReady) return _surface == IntPtr.Zero;
        // A surface without a ready device cannot become headless; the reason goes to the
        // diagnostics instead of an exception.
        if (_surface != IntPtr.Zero)
        {
            _callbacks.RecordFailure("HeadlessInitialize", "A presentation surface is already attached.");
            return false;
        }
        // Without an instance no adapter or device can be requested, so the failure is recorded
        // and false is returned.
        if (_instance == IntPtr.Zero)
        {
            _callbacks.RecordFailure("HeadlessInitialize", "wgpu-native is unavailable or instance creation failed.");
            return false;
        }
        Acquire(presentable: false);
        // Success is read back from the device state, so any failure inside Acquire shows up here
        // as false.
        return IsHeadlessReady;
    }

    /// <summary>
    /// Choose a surface format, alpha mode and present mode from the surface's
    /// capabilities.
    ///
    /// It prefers a plain BGRA8/RGBA8 unorm format and otherwise keeps the first
    /// format the surface reports.
    /// </summary>
    private unsafe void PickSurfaceFormat()
    {
        // Native code fills caps with arrays it owns; the finally block frees those arrays even
        // when a read or a log call below throws.
        WGPUSurfaceCapabilities caps = default;
        int capsStatus = WgpuNativeMethods.wgpuSurfaceGetCapabilities(_surface, _adapter, (IntPtr)(&caps));
        try
        {
            if (caps.formatCount > 0 && caps.formats != IntPtr.Zero)
            {
                // The format list is an array of 32-bit ints, and its first entry is the fallback
                // when no plain 8-bit unorm format is listed.
                int first = Marshal.ReadInt32(caps.formats);
                int chosen = first;
                // The first BGRA8Unorm or RGBA8Unorm in the surface's own order wins; the sRGB
                // variants do not match. For example, [RGBA16Float, BGRA8UnormSrgb, BGRA8Unorm]
                // picks BGRA8Unorm.
                for (int i = 0; i < (int)caps.formatCount; i++)
                {
                    int f = Marshal.ReadInt32(caps.formats, i * 4);
                    if (f == WGPUTextureFormat.BGRA8Unorm || f == WGPUTextureFormat.RGBA8Unorm)
                    { chosen = f; break; }
                }
                // When the surface reports no formats, _surfaceFormat keeps whatever value it
                // already had.
                _surfaceFormat = chosen;
            }

            // The composite alpha mode is what makes the surface an alpha-blended
            // layer when a transparent overlay is requested.
            _alphaMode = WGPUCompositeAlphaMode.Auto;
            // Without a transparent request the mode stays Auto, and the list is not read at all.
            if (_transparent && caps.alphaModeCount > 0 && caps.alphaModes != IntPtr.Zero)
            {
                var modes = caps.alphaModes;
                int count = (int)caps.alphaModeCount;
                // prefer PreMultiplied, then PostMultiplied, then Inherit
                int[] preference = { WGPUCompositeAlphaMode.PreMultiplied, WGPUCompositeAlphaMode.PostMultiplied, WGPUCompositeAlphaMode.Inherit };
                // The mode starts as Opaque so that it stays Opaque when none of the three
                // preferred modes is listed. For example, reported modes [Opaque, Inherit] give
                // Inherit.
                _alphaMode = WGPUCompositeAlphaMode.Opaque;
                foreach (int want in preference)
                {
                    bool ok = false;
                    // The whole reported list is searched for each preferred mode in turn, so the
                    // order of preference decides the result, not the order in the list.
                    for (int i = 0; i < count; i++)
                        if (Marshal.ReadInt32(modes, i * 4) == want) { ok = true; break; }
                    if (ok) { _alphaMode = want; break; }
                }
                if (_alphaMode == WGPUCompositeAlphaMode.Opaque)
                    Log("transparent overlay requested but no transparent alpha mode is supported — falling back to opaque.");
            }

            // - Requested Mailbox/Immediate/FifoRelaxed only if present.
            // - Always intersect with the caps list.
            _activePresentMode = WgpuNativePresentMode.Fifo; // guaranteed-legal baseline
            // The baseline is replaced only when the requested mode appears among the reported
            // modes.
            if (caps.presentModeCount > 0 && caps.presentModes != IntPtr.Zero)
            {
                // The engine enum is compared by its integer value, so its members must carry the
                // same numbers as the native present modes.
                int rawReq = (int)_requestedPresentMode;
                for (int i = 0; i < (int)caps.presentModeCount; i++)
                {
                    if (Marshal.ReadInt32(caps.presentModes, i * 4) == rawReq)
                    {
                        _activePresentMode = _requestedPresentMode;
                        break;
                    }
                }
            }
            // This also fires when the surface reports no present modes at all, since the active
            // mode then stays at Fifo.
            if (_activePresentMode != _requestedPresentMode)
                Log($"present mode {_requestedPresentMode} unsupported by this surface — falling back to Fifo.");

            Log($"surface caps status={capsStatus} formatCount={(ulong)caps.formatCount} alphaModeCount={(ulong)caps.alphaModeCount} chosen=0x{_surfaceFormat:X} alpha={_alphaMode} present={_activePresentMode}");
        }
        finally
        {
            // Required after wgpuSurfaceGetCapabilities, and it runs whatever the returned status
            // was.
            WgpuNativeMethods.wgpuSurfaceCapabilitiesFreeMembers(caps);
        }
    }

    // ------------------------------------------------------- surface

    /// <summary>
    /// Configures the presentation surface for the given size.
    /// </summary>
    private unsafe void ConfigureSurface(int width, int height)
    {
        // A missing device or surface, or a non-positive size, makes this a silent no-op.
        if (_device == IntPtr.Zero || _surface == IntPtr.Zero || width <= 0 || height <= 0) return;

        // The surface texture is configured only as a render attachment, which is how ReplayFrame
        // uses it.
        var cfg = new WGPUSurfaceConfiguration
        {
            device = _device,
            format = _surfaceFormat,
            usage = WGPUTextureUsage.RenderAttachment,
            width = (uint)width,
            height = (uint)height,
            alphaMode = _alphaMode,
            presentMode = (int)_activePresentMode
        };
        // The surface is reconfigured in full on every call: on attach, on resize, and after a
        // failed texture acquire in ReplayFrame.
        WgpuNativeMethods.wgpuSurfaceConfigure(_surface, (IntPtr)(&cfg));
    }

    private unsafe void EnsureMsaaTarget(int w, int h)
    {
        // Without MSAA, or before a device exists, or for a non-positive size, no colour target is
        // kept.
        if (_sampleCount <= 1 || _device == IntPtr.Zero || w <= 0 || h <= 0) return;
        // An existing target of the same size is reused as it is.
        if (_msaaColorView != IntPtr.Zero && _msaaW == w && _msaaH == h) return;
        // The view is released before the texture it was made from.
        if (_msaaColorView != IntPtr.Zero)
        {
            WgpuNativeMethods.wgpuTextureViewRelease(_msaaColorView);
            _msaaColorView = IntPtr.Zero;
        }
        if (_msaaColorTex != IntPtr.Zero)
        {
            WgpuNativeMethods.wgpuTextureRelease(_msaaColorTex);
            _msaaColorTex = IntPtr.Zero;
        }
        // Single mip, same format as the surface and the configured sample count; the texture is
        // used only as an attachment that resolves into the surface view.
        var td = new WGPUTextureDescriptor
        {
            usage = WGPUTextureUsage.RenderAttachment,
            dimension = WGPUTextureDimension._2D,
            size = new WGPUExtent3D { width = (uint)w, height = (uint)h, depthOrArrayLayers = 1 },
            format = _surfaceFormat,
            mipLevelCount = 1,
            sampleCount = (uint)_sampleCount
        };
        // If texture creation fails, the view stays zero, and ReplayFrame then draws target 0
        // straight into the surface view with no resolve.
        _msaaColorTex = WgpuNativeMethods.wgpuDeviceCreateTexture(_device, (IntPtr)(&td));
        _msaaColorView = _msaaColorTex != IntPtr.Zero ? WgpuNativeMethods.wgpuTextureCreateView(_msaaColorTex, IntPtr.Zero) : IntPtr.Zero;
        // The size is recorded even on failure, but the reuse check also needs a nonzero view, so
        // a failed target is tried again on the next call.
        _msaaW = w; _msaaH = h;
        Log($"msaa colour target {w}x{h} x{_sampleCount} = 0x{_msaaColorView.ToInt64():X}");
    }

    private unsafe nint CreateSurface(in WgpuSurfaceSource source)
    {
        // Returns zero without a native instance or when the source reports itself invalid.
        if (_instance == IntPtr.Zero || !source.IsValid) return IntPtr.Zero;

        // The platform struct is chained through nextInChain as a pointer to a stack local, so
        // each case creates the surface inside its own block while that local is still alive.
        var desc = new WGPUSurfaceDescriptor { };
        switch (source.Kind)
        {
            // Xlib surfaces take the numeric X11Window id, not the Window pointer field.
            case SurfaceKind.Xlib:
            {
                var x = new WGPUSurfaceSourceXlibWindow
                {
                    sType = WGPUSType.SurfaceSourceXlibWindow,
                    display = source.Display,
                    window = source.X11Window
                };
                desc.nextInChain = (IntPtr)(&x);
                return WgpuNativeMethods.wgpuInstanceCreateSurface(_instance, (IntPtr)(&desc));
            }
            // For Wayland, the Window field carries the surface pointer, which goes into the
            // surface member.
            case SurfaceKind.Wayland:
            {
                var w = new WGPUSurfaceSourceWaylandSurface
                {
                    sType = WGPUSType.SurfaceSourceWaylandSurface,
                    display = source.Display,
                    surface = source.Window
                };
                desc.nextInChain = (IntPtr)(&w);
                return WgpuNativeMethods.wgpuInstanceCreateSurface(_instance, (IntPtr)(&desc));
            }
            // For Win32, only the window handle is passed, and hinstance is left zero.
            case SurfaceKind.Win32:
            {
                var w = new WGPUSurfaceSourceWindowsHWND
                {
                    sType = WGPUSType.SurfaceSourceWindowsHWND,
                    hinstance = IntPtr.Zero,
                    hwnd = source.Window
                };
                desc.nextInChain = (IntPtr)(&w);
                return WgpuNativeMethods.wgpuInstanceCreateSurface(_instance, (IntPtr)(&desc));
            }
            // Any other surface kind yields zero, which AttachSurface logs as a failed creation.
            default:
                return IntPtr.Zero;
        }
    }

    public override void ResizeSurface(int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A zero or negative size is ignored entirely, so the base size, the surface configuration
        // and the MSAA target all keep their previous values.
        if (width <= 0 || height <= 0) return;
        // The base size is updated first, so that SurfaceWidth and SurfaceHeight used later in
        // replay match the new configuration.
        base.ResizeSurface(width, height);
        ConfigureSurface(width, height);
        EnsureMsaaTarget(width, height);
    }

    // ------------------------------------------------------ resource creation

    protected override unsafe void OnCreateBuffer(BufferId id, in BufferDesc desc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Without a device nothing is recorded, so later lookups of this id find no entry.
        if (_device == IntPtr.Zero) return;

        // CopyDst is always added, because both the initial upload and WriteBuffer write through
        // the queue.
        ulong usage = MapBufferUsage(desc.Usage) | WGPUBufferUsage.CopyDst;
        var d = new WGPUBufferDescriptor
        {
            usage = usage,
            size = (ulong)desc.SizeBytes,
            mappedAtCreation = 0
        };
        nint buf = WgpuNativeMethods.wgpuDeviceCreateBuffer(_device, (IntPtr)(&d));
        // The handle and the requested size are stored even when creation returned zero.
        _buffers[id.Value] = buf;
        _bufferSizes[id.Value] = (ulong)desc.SizeBytes;

        // The initial contents are written through the queue; WebGPU copies the data during the
        // call, so the span only needs to stay pinned until the call returns.
        if (buf != IntPtr.Zero && !desc.InitialData.IsEmpty)
        {
            var span = desc.InitialData.Span;
            fixed (byte* data = &span.GetPinnableReference())
            {
                WgpuNativeMethods.wgpuQueueWriteBuffer(
                    _queue, buf, 0,
                    data, (nuint)span.Length);
            }
        }
    }

    protected override unsafe void OnCreateTexture(TextureId id, in TextureDesc desc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_device == IntPtr.Zero) return;

        // Format, mip count and layer count are recorded before the native texture is created, so
        // they are present even if creation fails.
        _textureFormats[id.Value] = desc.Format;
        _textureMipLevels[id.Value] = desc.MipLevelCount;
        _textureLayers[id.Value] = desc.ArrayLayers;
        if (desc.Cube) _cubeTextures.Add(id.Value);
        bool isDepth = IsDepthFormat(desc.Format);
        bool msaa = desc.SampleCount > 1;
        ulong usage;
        // MSAA and depth textures are attachments, with TextureBinding only when they are
        // sampleable. Colour textures always get TextureBinding, CopySrc and CopyDst, plus
        // RenderAttachment only when they are render targets.
        if (msaa)
            usage = WGPUTextureUsage.RenderAttachment | (desc.Sampleable ? WGPUTextureUsage.TextureBinding : 0UL);
        else if (isDepth)
            // depth attachment; TextureBinding only when its depth is to be sampled (shadows)
            usage = WGPUTextureUsage.RenderAttachment | (desc.Sampleable ? WGPUTextureUsage.TextureBinding : 0UL);
        else
            // sampled + attachment + readable, so the readback tool can copy it out
            usage = WGPUTextureUsage.TextureBinding
                  | (desc.RenderTarget ? WGPUTextureUsage.RenderAttachment : 0UL)
                  | WGPUTextureUsage.CopyDst
                  | WGPUTextureUsage.CopySrc;

        // ArrayLayers becomes depthOrArrayLayers, so a cube texture needs ArrayLayers of 6 for the
        // six-layer views made below.
        uint depthOrLayers = (uint)desc.ArrayLayers;
        var td = new WGPUTextureDescriptor
        {
            usage = usage,
            dimension = WGPUTextureDimension._2D,
            size = new WGPUExtent3D
            {
                width = (uint)desc.Width,
                height = (uint)desc.Height,
                depthOrArrayLayers = depthOrLayers
            },
            format = MapTextureFormat(desc.Format),
            mipLevelCount = (uint)desc.MipLevelCount,
            sampleCount = (uint)desc.SampleCount
        };
        nint tex = WgpuNativeMethods.wgpuDeviceCreateTexture(_device, (IntPtr)(&td));
        _textures[id.Value] = tex;
        // A failed texture keeps its zero handle and metadata, but gets no views and no size
        // entry.
        if (tex == IntPtr.Zero) return;

        if (desc.Cube)
        {
            // A Cube-texture view over every mip/face plus one 2D view per
            // face (the writable attachments the face passes render into). Array-layer i of
            // the underlying texture is cube face i, in +X,-X,+Y,-Y,+Z,-Z order.
            int viewFormat = MapTextureFormat(desc.Format);
            var cubeView = new WGPUTextureViewDescriptor
            {
                format = viewFormat,
                dimension = WGPUTextureViewDimension.Cube,
                baseMipLevel = 0,
                mipLevelCount = (uint)desc.MipLevelCount,
                baseArrayLayer = 0,
                arrayLayerCount = 6
            };
            // The cube view covers every mip, while each face view covers mip 0 only, so a pass
            // that names a cube face renders to the top mip.
            _textureViews[id.Value] = WgpuNativeMethods.wgpuTextureCreateView(tex, (IntPtr)(&cubeView));
            var faces = new nint[6];
            for (uint f = 0; f < 6; f++)
            {
                var fv = new WGPUTextureViewDescriptor
                {
                    format = viewFormat,
                    dimension = WGPUTextureViewDimension._2D,
                    baseMipLevel = 0,
                    mipLevelCount = 1,
                    baseArrayLayer = f,
                    arrayLayerCount = 1
                };
                faces[f] = WgpuNativeMethods.wgpuTextureCreateView(tex, (IntPtr)(&fv));
            }
            _cubeFaceViews[id.Value] = faces;
        }
        else
        {
            // A null descriptor gives the texture's default full view.
            _textureViews[id.Value] = WgpuNativeMethods.wgpuTextureCreateView(tex, IntPtr.Zero);
        }
        _textureSizes[id.Value] = (desc.Width, desc.Height);

        // per-mip pixel data upload
        if (!isDepth && !msaa && !desc.InitialData.IsEmpty)
        {
            var span = desc.InitialData.Span;
            int sliceOffset = 0;
            // Each mip halves the previous size, floored and never below 1: width 10 and height 3
            // give mips of 10x3, 5x1, 2x1 and 1x1.
            for (uint mip = 0; mip < (uint)desc.MipLevelCount; mip++)
            {
                int mipW = Math.Max(1, desc.Width >> (int)mip);
                int mipH = Math.Max(1, desc.Height >> (int)mip);
                // Size, row pitch and rows per image all come from TextureFormatInfo for the
                // format, and sliceOffset advances by exactly mipBytes, so InitialData must hold
                // each mip packed back to back in that layout. Span.Slice throws
                // ArgumentOutOfRangeException if the data runs short.
                int mipBytes = TextureFormatInfo.MipByteLength(desc.Format, mipW, mipH);
                int bytesPerRow = TextureFormatInfo.MipBytesPerRow(desc.Format, mipW);
                int rowsPerImage = TextureFormatInfo.MipRowsPerImage(desc.Format, mipH);
                // The origin z of 0 and an extent depth of 1 mean that only array layer 0 of each
                // mip receives data.
                var dst = new WGPUTexelCopyTextureInfo
                {
                    texture = tex,
                    mipLevel = mip,
                    origin = new WGPUOrigin3D { x = 0, y = 0, z = 0 },
                    aspect = WGPUTextureAspect.All
                };
                var layout = new WGPUTexelCopyBufferLayout
                {
                    offset = 0,
                    bytesPerRow = (uint)bytesPerRow,
                    rowsPerImage = (uint)rowsPerImage
                };
                var extent = new WGPUExtent3D { width = (uint)mipW, height = (uint)mipH, depthOrArrayLayers = 1 };

                var mipSpan = span.Slice(sliceOffset, mipBytes);
                fixed (byte* p = &mipSpan.GetPinnableReference())
                {
                    WgpuNativeMethods.wgpuQueueWriteTexture(
                        _queue, (IntPtr)(&dst), p, (nuint)mipSpan.Length,
                        (IntPtr)(&layout), (IntPtr)(&extent));
                }
                sliceOffset += mipBytes;
            }
        }
    }

    protected override unsafe void OnCreateTextureView(TextureViewId id, in TextureViewDesc desc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An unknown texture id, or one whose creation failed, makes this return without storing a
        // view.
        if (_device == IntPtr.Zero || !_textures.TryGetValue(desc.Texture.Value, out nint texture) || texture == IntPtr.Zero)
            return;

        // Missing metadata counts as a single mip and a single layer for the range checks.
        int mipLevels = _textureMipLevels.TryGetValue(desc.Texture.Value, out int sourceMipLevels) ? sourceMipLevels : 1;
        int arrayLayers = _textureLayers.TryGetValue(desc.Texture.Value, out int sourceArrayLayers) ? sourceArrayLayers : 1;
        // The base mip and base layer must lie inside the source texture; otherwise the call
        // throws before any native call is made.
        if (desc.BaseMip < 0 || desc.BaseMip >= mipLevels)
            throw new ArgumentOutOfRangeException(nameof(desc), "Texture-view base mip is outside the source texture.");
        if (desc.BaseLayer < 0 || desc.BaseLayer >= arrayLayers)
            throw new ArgumentOutOfRangeException(nameof(desc), "Texture-view base layer is outside the source texture.");
        // A count of 0 means "to the end". For example, 8 mips with BaseMip 3 and MipCount 0 give
        // 5 mips.
        int mipCount = desc.MipCount == 0 ? mipLevels - desc.BaseMip : desc.MipCount;
        int layerCount = desc.LayerCount == 0 ? arrayLayers - desc.BaseLayer : desc.LayerCount;
        // An explicit count must fit in what remains after the base, so 8 mips, BaseMip 3 and
        // MipCount 6 throws.
        if (mipCount < 1 || mipCount > mipLevels - desc.BaseMip)
            throw new ArgumentOutOfRangeException(nameof(desc), "Texture-view mip count is outside the source texture.");
        if (layerCount < 1 || layerCount > arrayLayers - desc.BaseLayer)
            throw new ArgumentOutOfRangeException(nameof(desc), "Texture-view layer count is outside the source texture.");

        // A cube dimension needs a cube texture viewed from layer 0 with exactly 6 layers; any
        // other multi-layer range becomes a 2D array, and a single layer becomes 2D. For example,
        // layers 2 to 3 of a cube give a 2D array.
        bool cubeView = _cubeTextures.Contains(desc.Texture.Value) && desc.BaseLayer == 0 && layerCount == 6;
        var view = new WGPUTextureViewDescriptor
        {
            format = desc.Format == TextureFormat.Undefined ? WGPUTextureFormat.Undefined : MapTextureFormat(desc.Format),
            dimension = cubeView
                ? WGPUTextureViewDimension.Cube
                : layerCount > 1 ? WGPUTextureViewDimension._2DArray : WGPUTextureViewDimension._2D,
            baseMipLevel = (uint)desc.BaseMip,
            mipLevelCount = (uint)mipCount,
            baseArrayLayer = (uint)desc.BaseLayer,
            arrayLayerCount = (uint)layerCount
        };
        // The native view is stored even if creation returned zero, and its owner is recorded for
        // DestroyTexture.
        _explicitTextureViews[id.Value] = WgpuNativeMethods.wgpuTextureCreateView(texture, (IntPtr)(&view));
        _explicitTextureViewOwners[id.Value] = desc.Texture.Value;
    }

    protected override unsafe void OnCreateSampler(SamplerId id, in SamplerDesc desc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_device == IntPtr.Zero) return;

        // WebGPU only allows anisotropy above 1 when the min, mag and mipmap filters are all
        // linear. In that case the value is clamped to 1 to 16, so 32 becomes 16 and 0 becomes 1;
        // otherwise it is 1.
        ushort maxAnisotropy = desc.MinFilter == FilterMode.Linear
            && desc.MagFilter == FilterMode.Linear
            && desc.MipmapFilter == FilterMode.Linear
            ? (ushort)Math.Clamp(desc.MaxAnisotropy, 1, 16)
            : (ushort)1;

        var d = new WGPUSamplerDescriptor
        {
            addressModeU = MapAddress(desc.AddressU),
            addressModeV = MapAddress(desc.AddressV),
            addressModeW = WGPUAddressMode.ClampToEdge,
            magFilter = MapFilter(desc.MagFilter),
            minFilter = MapFilter(desc.MinFilter),
            mipmapFilter = desc.MipmapFilter == FilterMode.Linear ? WGPUMipmapFilter.Linear : WGPUMipmapFilter.Nearest,
            lodMinClamp = 0.0f,
            lodMaxClamp = 32.0f,
            compare = desc.IsComparison ? MapCompare(desc.Compare) : WGPUCompareFunction.Undefined,
            maxAnisotropy = maxAnisotropy
        };
        _samplers[id.Value] = WgpuNativeMethods.wgpuDeviceCreateSampler(_device, (IntPtr)(&d));
    }

    protected override unsafe void OnCreateShader(ShaderId id, in ShaderModuleDesc desc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_device == IntPtr.Zero) return;

        // WGSL is passed as UTF-8 with an explicit byte length, so no null terminator is needed.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(desc.Source);
        // The byte array stays pinned while the shader module is created, which is as long as the
        // native call reads it.
        fixed (byte* p = bytes)
        {
            var src = new WGPUShaderSourceWGSL
            {
                sType = WGPUSType.ShaderSourceWGSL,
                code = new WGPUStringView { data = (IntPtr)p, length = (nuint)bytes.Length }
            };
            var sm = new WGPUShaderModuleDescriptor { nextInChain = (IntPtr)(&src) };
            nint module = WgpuNativeMethods.wgpuDeviceCreateShaderModule(_device, (IntPtr)(&sm));
            _shaders[id.Value] = module;
            // Entry-point names are stored alongside the module; a shader without the Fragment
            // stage gets an empty fragment entry.
            _shaderEntries[id.Value] = (desc.VertexEntry, (desc.Stages & ShaderStage.Fragment) != 0 ? desc.FragmentEntry : string.Empty);

            // log the WGSL compile result
            Log($"shader {id.Value}: {(module != IntPtr.Zero ? "ok" : "FAILED")} ({bytes.Length} bytes wgsl)");
        }
    }

    protected override unsafe void OnCreateBindGroupLayout(BindGroupLayoutId id, in BindGroupLayoutDesc desc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_device == IntPtr.Zero) return;

        var entries = desc.Entries;
        // At least one element is allocated so that the pointer is valid even for an empty layout,
        // while entryCount still passes the real count of 0.
        var layoutEntries = stackalloc WGPUBindGroupLayoutEntry[entries.Length == 0 ? 1 : entries.Length];
        for (int i = 0; i < entries.Length; i++)
        {
            var e = entries[i];
            // Visibility is cast straight from the engine value, so the engine's stage flags must
            // use the native shader-stage bit values.
            var o = new WGPUBindGroupLayoutEntry
            {
                binding = (uint)e.Binding,
                visibility = (uint)e.Visibility
            };
            // Each binding type fills exactly one of buffer, texture or sampler; an unlisted type
            // leaves all three at their defaults.
            switch (e.Type)
            {
                case BindingType.UniformBuffer:
                    o.buffer = new WGPUBufferBindingLayout { type = WGPUBufferBindingType.Uniform }; break;
                case BindingType.StorageBuffer:
                    o.buffer = new WGPUBufferBindingLayout { type = WGPUBufferBindingType.Storage }; break;
                case BindingType.ReadOnlyStorageBuffer:
                    o.buffer = new WGPUBufferBindingLayout { type = WGPUBufferBindingType.ReadOnlyStorage }; break;
                // Both depth bindings use the Depth sample type on a 2D view; only the
                // multisampled flag tells them apart.
                case BindingType.DepthTexture:
                case BindingType.DepthTextureMultisampled:
                    o.texture = new WGPUTextureBindingLayout
                    {
                        sampleType = WGPUTextureSampleType.Depth,
                        viewDimension = WGPUTextureViewDimension._2D,
                        multisampled = e.Type == BindingType.DepthTextureMultisampled ? 1u : 0u
                    }; break;
                // Comparison samplers pair with the Depth texture bindings above for shadow
                // lookups.
                case BindingType.ComparisonSampler:
                    o.sampler = new WGPUSamplerBindingLayout { type = WGPUSamplerBindingType.Comparison }; break;
                case BindingType.SampledTexture:
                    o.texture = new WGPUTextureBindingLayout
                    {
                        sampleType = WGPUTextureSampleType.Float,
                        viewDimension = WGPUTextureViewDimension._2D
                    }; break;
                case BindingType.Sampler:
                    o.sampler = new WGPUSamplerBindingLayout { type = WGPUSamplerBindingType.Filtering }; break;
                // Unfilterable-float textures must be sampled with NonFiltering samplers, which is
                // why that sampler type is separate.
                case BindingType.SampledTextureNonFiltering:
                    o.texture = new WGPUTextureBindingLayout
                    {
                        sampleType = WGPUTextureSampleType.UnfilterableFloat,
                        viewDimension = WGPUTextureViewDimension._2D
                    }; break;
                // Multisampled textures are declared unfilterable, since a multisampled view
                // cannot be filtered.
                case BindingType.SampledTextureMultisampled:
                    o.texture = new WGPUTextureBindingLayout
                    {
                        sampleType = WGPUTextureSampleType.UnfilterableFloat,
                        viewDimension = WGPUTextureViewDimension._2D,
                        multisampled = 1
                    }; break;
                // A cube binding expects the cube view that OnCreateTexture stores as a cube
                // texture's default view.
                case BindingType.SampledCubeTexture:
                    o.texture = new WGPUTextureBindingLayout
                    {
                        sampleType = WGPUTextureSampleType.Float,
                        viewDimension = WGPUTextureViewDimension.Cube
                    }; break;
                case BindingType.NonFilteringSampler:
                    o.sampler = new WGPUSamplerBindingLayout { type = WGPUSamplerBindingType.NonFiltering }; break;
            }
            layoutEntries[i] = o;
        }

        var d = new WGPUBindGroupLayoutDescriptor
        {
            entryCount = (nuint)entries.Length,
            entries = (IntPtr)layoutEntries
        };
        nint bgl = WgpuNativeMethods.wgpuDeviceCreateBindGroupLayout(_device, (IntPtr)(&d));
        // The layout is stored even when creation fails; OnCreateBindGroup treats a zero layout as
        // missing.
        _bgls[id.Value] = bgl;
        Log($"bgl {id.Value}: {(bgl != IntPtr.Zero ? "ok" : "FAILED")} ({entries.Length} entries)");
    }

    protected override unsafe void OnCreateBindGroup(BindGroupId id, in BindGroupDesc desc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_device == IntPtr.Zero) return;

        // With no usable layout, the group is logged and no entry is stored, so SetBindGroup for
        // this id is skipped during replay.
        if (!_bgls.TryGetValue(desc.Layout.Value, out nint layout) || layout == IntPtr.Zero)
        {
            Log($"bind group {id.Value}: layout {desc.Layout.Value} missing");
            return;
        }

        var entries = desc.Entries;
        // At least one entry is allocated, for the same reason as in OnCreateBindGroupLayout, so
        // an empty group still passes a valid pointer.
        var native = stackalloc WGPUBindGroupEntry[entries.Length == 0 ? 1 : entries.Length];
        for (int i = 0; i < entries.Length; i++)
        {
            var e = entries[i];
            var o = new WGPUBindGroupEntry { binding = (uint)e.Binding };
            switch (e.Type)
            {
                case BindingType.UniformBuffer:
                case BindingType.StorageBuffer:
                case BindingType.ReadOnlyStorageBuffer:
                    // An unknown buffer id leaves the handle at zero in the native entry; no error
                    // is raised here.
                    _buffers.TryGetValue(e.Buffer.Value, out nint buf);
                    // A positive BufferSize is used as given; otherwise the full size recorded at
                    // creation is used. For example, a 256-byte buffer with BufferSize 0 binds 256
                    // bytes, and with BufferSize 64 it binds 64.
                    ulong sz = e.BufferSize > 0 ? (ulong)e.BufferSize
                        : _bufferSizes.TryGetValue(e.Buffer.Value, out ulong bufferSize) ? bufferSize : 0UL;
                    o.buffer = buf;
                    o.offset = (ulong)e.BufferOffset;
                    o.size = sz;
                    break;
                case BindingType.SampledTexture:
                case BindingType.SampledTextureNonFiltering:
                case BindingType.SampledTextureMultisampled:
                case BindingType.SampledCubeTexture:
                case BindingType.DepthTexture:
                case BindingType.DepthTextureMultisampled:
                    // Texture bindings always use the texture's default view, looked up by texture
                    // id; views from OnCreateTextureView are not consulted here.
                    _textureViews.TryGetValue(e.Texture.Value, out nint view);
                    o.textureView = view;
                    break;
                case BindingType.Sampler:
                case BindingType.NonFilteringSampler:
                case BindingType.ComparisonSampler:
                    _samplers.TryGetValue(e.Sampler.Value, out nint s);
                    o.sampler = s;
                    break;
            }
            native[i] = o;
        }

        var d = new WGPUBindGroupDescriptor
        {
            layout = layout,
            entryCount = (nuint)entries.Length,
            entries = (IntPtr)native
        };
        // The group is stored even if native creation returned zero; replay skips zero handles.
        _bindGroups[id.Value] = WgpuNativeMethods.wgpuDeviceCreateBindGroup(_device, (IntPtr)(&d));
    }

    public override unsafe void WriteBuffer(BufferId buffer, int offset, ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Writes are silently dropped without a queue or for an unknown or failed buffer.
        if (_queue == IntPtr.Zero || !_buffers.TryGetValue(buffer.Value, out nint handle) || handle == IntPtr.Zero)
            return;
        fixed (byte* p = &data.GetPinnableReference())
        {
            WgpuNativeMethods.wgpuQueueWriteBuffer(_queue, handle, (ulong)offset,
                p, (nuint)data.Length);
        }
    }

    public override FrameRecorder BeginFrame()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Device loss stops recording before a frame begins, not only at replay.
        ThrowIfDeviceLost();
        return base.BeginFrame();
    }

    private void ThrowIfDeviceLost()
    {
        // The exception takes the snapshot itself, so it carries the lost reason and message the
        // router recorded.
        var snapshot = Diagnostics;
        if (snapshot.IsDeviceLost)
            throw new GraphicsDeviceLostException(in snapshot);
    }

    // ------------------------------------------------------------ frame replay

    protected override unsafe void ReplayFrame(FrameRecorder frame, ReadOnlySpan<byte> stream)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Loss is checked again here, because it may arrive between recording and replay.
        ThrowIfDeviceLost();
        // Without a device, every frame is dropped; the message is logged once, and no exception
        // is thrown.
        if (!IsNativeReady)
        {
            if (!_warnedNotReady) { Log("ReplayFrame: device not ready — nothing renders."); _warnedNotReady = true; }
            return;
        }

        // Scan the stream first to learn whether it renders to the presentation
        // surface; frames that don't can replay without one.
        bool usesPresentationSurface;
        string validationReason;
        // The pre-scan checks that the whole stream parses and finds any use of target 0 before
        // any native object is created for this frame.
        if (!TryAnalyzeSurfaceUse(stream, out usesPresentationSurface, out validationReason))
            throw new InvalidOperationException(validationReason);
        // For a stream that draws to target 0, validationReason holds the pre-scan's message about
        // target 0, which is reused when no surface is attached.
        if (usesPresentationSurface && _surface == IntPtr.Zero)
            throw new InvalidOperationException(validationReason);

        WGPUSurfaceTexture st = default;
        nint surfaceView = IntPtr.Zero;
        if (usesPresentationSurface)
        {
            // A surface texture is acquired only when the stream draws to target 0, so
            // offscreen-only frames neither acquire nor present.
            WgpuNativeMethods.wgpuSurfaceGetCurrentTexture(_surface, (IntPtr)(&st));
            if (!_firstFrame)
            {
                Log($"first frame: surface status={st.status} texture=0x{st.texture.ToInt64():X}");
                _firstFrame = true;
            }
            // Only the optimal and suboptimal success statuses are drawn to. Any other status, or
            // a null texture, releases what was returned, reconfigures the surface at the current
            // size and drops the frame. No encoder exists yet at this point, so there is nothing
            // else to clean up.
            if (st.texture == IntPtr.Zero ||
                (st.status != WGPUSurfaceGetCurrentTextureStatus.SuccessOptimal &&
                 st.status != WGPUSurfaceGetCurrentTextureStatus.SuccessSuboptimal))
            {
                // Not ready: release what was returned, reconfigure and skip this frame.
                if (st.texture != IntPtr.Zero)
                    WgpuNativeMethods.wgpuTextureRelease(st.texture);
                ConfigureSurface(SurfaceWidth, SurfaceHeight);
                return; // nothing drawn this frame
            }

            // A default view of the acquired texture, released after present.
            surfaceView = WgpuNativeMethods.wgpuTextureCreateView(st.texture, IntPtr.Zero);
        }
        // This encoder is replaced after every finished pass, so it holds only the commands of the
        // current pass.
        nint encoder = WgpuNativeMethods.wgpuDeviceCreateCommandEncoder(_device, IntPtr.Zero);

        // Zero means no pass is open; the draw and state commands below are ignored while their
        // kind of pass is not open.
        nint pass = IntPtr.Zero;
        nint computePass = IntPtr.Zero;
        var reader = new CommandStreamReader(stream);
        while (reader.Next(out CommandOpcode op))
        {
            switch (op)
            {
                case CommandOpcode.BeginRenderPass:
                {
                    // Operands are read in this fixed order, and TryAnalyzeSurfaceUse skips
                    // exactly the same fields, so both walks stay aligned.
                    int target = reader.ReadI32();
                    int colorLoad = reader.ReadU8();
                    int colorStore = reader.ReadU8();
                    float r = reader.ReadF32(), g = reader.ReadF32(), b = reader.ReadF32(), a = reader.ReadF32();
                    int resolveId = reader.ReadI32();
                    int cubeFace = reader.ReadI32();
                    byte clearDepth = reader.ReadU8();
                    int dsTarget = reader.ReadI32();
                    float clearDepthValue = reader.ReadF32();

                    // A negative target gives a pass with no colour attachment, used for
                    // depth-only rendering; target 0 is the surface, and any positive target is a
                    // texture id.
                    bool wasTarget = target >= 0;
                    bool previewTarget = target == 0;

                    WGPURenderPassColorAttachment col = default;
                    if (wasTarget)
                    {
                        // Target 0 is the presentation surface, drawn through the MSAA
                        // buffer when there is one; other targets are offscreen textures
                        // or single cube faces.
                        nint offView = IntPtr.Zero;
                        // A face view is used only when the target is a cube texture and cubeFace
                        // is within 0 to 5.
                        if (!previewTarget && _cubeFaceViews.TryGetValue(target, out var faceViews) && cubeFace >= 0 && cubeFace < faceViews.Length)
                            offView = faceViews[cubeFace];
                        // An offscreen target with no usable view aborts replay after releasing
                        // the encoder.
                        if (!previewTarget && offView == IntPtr.Zero
                            && (!_textureViews.TryGetValue(target, out nint existingView) || existingView == IntPtr.Zero))
                        {
                            WgpuNativeMethods.wgpuCommandEncoderRelease(encoder);
                            throw new InvalidOperationException($"Native replay references missing offscreen color texture {target}.");
                        }

                        // The colour view is picked in order: the cube face view first; for target
                        // 0, the MSAA view if one exists, else the surface view; otherwise the
                        // target's default view.
                        nint c0 = offView != IntPtr.Zero ? offView : previewTarget
                            ? (_msaaColorView != IntPtr.Zero ? _msaaColorView : surfaceView)
                            : _textureViews[target];
                        // Target 0 resolves into the surface view only when drawing through MSAA.
                        // Other targets resolve into resolveId's default view when resolveId is
                        // nonzero and known.
                        nint resolve = previewTarget
                            ? (_msaaColorView != IntPtr.Zero ? surfaceView : IntPtr.Zero)
                            : (resolveId != 0 && _textureViews.TryGetValue(resolveId, out nint rv) ? rv : IntPtr.Zero);

                        col = new WGPURenderPassColorAttachment
                        {
                            view = c0,
                            depthSlice = WGPUDepthSlice.Undefined,
                            resolveTarget = resolve,
                            loadOp = colorLoad == (int)LoadOp.Clear ? WGPULoadOp.Clear : WGPULoadOp.Load,
                            storeOp = colorStore == (int)StoreOp.Discard ? WGPUStoreOp.Discard : WGPUStoreOp.Store,
                            clearValue = new WGPUColor { r = r, g = g, b = b, a = a }
                        };
                    }

                    WGPURenderPassDepthStencilAttachment ds = default;
                    nint dsPtr = IntPtr.Zero;
                    // The depth attachment is added only when dsTarget is nonzero and has a usable
                    // view; otherwise the pass has no depth, and nothing is reported.
                    if (dsTarget != 0 && _textureViews.TryGetValue(dsTarget, out nint dv) && dv != IntPtr.Zero)
                    {
                        // WebGPU requires stencil ops to be Undefined for formats without a
                        // stencil aspect, so they are set only for Depth24Stencil8.
                        bool hasStencil = _textureFormats.TryGetValue(dsTarget, out var fmt) && HasStencil(fmt);
                        // One clear flag drives both the depth and the stencil load ops.
                        int depthLoad = clearDepth != 0 ? WGPULoadOp.Clear : WGPULoadOp.Load;
                        ds = new WGPURenderPassDepthStencilAttachment
                        {
                            view = dv,
                            depthLoadOp = depthLoad,
                            depthStoreOp = WGPUStoreOp.Store,
                            depthClearValue = clearDepthValue,
                            stencilLoadOp = hasStencil ? depthLoad : WGPULoadOp.Undefined,
                            stencilStoreOp = hasStencil ? WGPUStoreOp.Store : WGPUStoreOp.Undefined
                        };
                        // The pointer to the local ds stays valid until the pass begins, because
                        // both are inside this case block.
                        dsPtr = (IntPtr)(&ds);
                    }

                    var passDesc = new WGPURenderPassDescriptor
                    {
                        colorAttachmentCount = wasTarget ? 1u : 0u,
                        colorAttachments = wasTarget ? (IntPtr)(&col) : IntPtr.Zero,
                        depthStencilAttachment = dsPtr
                    };
                    // The pass is begun on the current encoder; it stays open until EndRenderPass.
                    pass = WgpuNativeMethods.wgpuCommandEncoderBeginRenderPass(encoder, (IntPtr)(&passDesc));
                    // The pass size is taken in order from the surface, the colour target's size,
                    // the depth target's size, and finally the surface size. For example, a
                    // depth-only pass with target -1 and a 1024x1024 depth texture gets 1024x1024.
                    if (previewTarget)
                    {
                        _passW = SurfaceWidth; _passH = SurfaceHeight;
                    }
                    else if (wasTarget && _textureSizes.TryGetValue(target, out var targetSize))
                    {
                        _passW = targetSize.Width; _passH = targetSize.Height;
                    }
                    else if (dsTarget != 0 && _textureSizes.TryGetValue(dsTarget, out (int Width, int Height) depthSize))
                    {
                        _passW = depthSize.Width; _passH = depthSize.Height;
                    }
                    else
                    {
                        _passW = SurfaceWidth; _passH = SurfaceHeight;
                    }
                    break;
                }
                case CommandOpcode.BeginRenderPassMrT:
                {
                    // A count of 0 is raised to 1, so at least one attachment is read and bound.
                    int colorCount = reader.ReadU8();
                    if (colorCount < 1) colorCount = 1;
                    var attachments = stackalloc WGPURenderPassColorAttachment[colorCount];
                    int firstTarget = 0;
                    for (int i = 0; i < colorCount; i++)
                    {
                        int target = reader.ReadI32();
                        if (i == 0) firstTarget = target;
                        int colorLoad = reader.ReadU8();
                        int colorStore = reader.ReadU8();
                        float r = reader.ReadF32(), g = reader.ReadF32(), b = reader.ReadF32(), a = reader.ReadF32();
                        // Two 32-bit fields per attachment are read only to keep the reader
                        // aligned; multiple-target attachments get no resolve target and no cube
                        // face.
                        _ = reader.ReadI32();
                        _ = reader.ReadI32();
                        // Target 0 binds the surface view directly, without the MSAA view, and an
                        // unknown target leaves the view at zero.
                        nint view = target == 0 ? surfaceView : _textureViews.TryGetValue(target, out nint v) ? v : IntPtr.Zero;
                        attachments[i] = new WGPURenderPassColorAttachment
                        {
                            view = view,
                            depthSlice = WGPUDepthSlice.Undefined,
                            resolveTarget = IntPtr.Zero,
                            loadOp = colorLoad == (int)LoadOp.Clear ? WGPULoadOp.Clear : WGPULoadOp.Load,
                            storeOp = colorStore == (int)StoreOp.Discard ? WGPUStoreOp.Discard : WGPUStoreOp.Store,
                            clearValue = new WGPUColor { r = r, g = g, b = b, a = a }
                        };
                    }
                    byte clearDepth = reader.ReadU8();
                    int dsTarget = reader.ReadI32();
                    float clearDepthValue = reader.ReadF32();
                    WGPURenderPassDepthStencilAttachment ds = default;
                    nint dsPtr = IntPtr.Zero;
                    if (dsTarget != 0 && _textureViews.TryGetValue(dsTarget, out nint dv) && dv != IntPtr.Zero)
                    {
                        bool hasStencil = _textureFormats.TryGetValue(dsTarget, out var fmt) && HasStencil(fmt);
                        int depthLoad = clearDepth != 0 ? WGPULoadOp.Clear : WGPULoadOp.Load;
                        ds = new WGPURenderPassDepthStencilAttachment
                        {
                            view = dv,
                            depthLoadOp = depthLoad,
                            depthStoreOp = WGPUStoreOp.Store,
                            depthClearValue = clearDepthValue,
                            stencilLoadOp = hasStencil ? depthLoad : WGPULoadOp.Undefined,
                            stencilStoreOp = hasStencil ? WGPUStoreOp.Store : WGPUStoreOp.Undefined
                        };
                        dsPtr = (IntPtr)(&ds);
                    }
                    var passDesc = new WGPURenderPassDescriptor
                    {
                        colorAttachmentCount = (uint)colorCount,
                        colorAttachments = (IntPtr)attachments,
                        depthStencilAttachment = dsPtr
                    };
                    pass = WgpuNativeMethods.wgpuCommandEncoderBeginRenderPass(encoder, (IntPtr)(&passDesc));
                    // The size comes from the first attachment when it is a known texture, and
                    // otherwise from the surface.
                    if (firstTarget != 0 && _textureSizes.TryGetValue(firstTarget, out var cSize))
                    {
                        _passW = cSize.Width; _passH = cSize.Height;
                    }
                    else
                    {
                        _passW = SurfaceWidth; _passH = SurfaceHeight;
                    }
                    break;
                }
                case CommandOpcode.SetPipeline:
                {
                    int id = reader.ReadI32();
                    // The command is ignored outside a render pass or for an unknown or failed
                    // pipeline.
                    if (pass != IntPtr.Zero
                        && _pipelines.TryGetValue(id, out nint p)
                        && p != IntPtr.Zero)
                    {
                        WgpuNativeMethods.wgpuRenderPassEncoderSetPipeline(pass, p);
                    }
                    break;
                }
                case CommandOpcode.SetBindGroup:
                {
                    uint slot = reader.ReadU32();
                    int id = reader.ReadI32();
                    // A bind group goes to the open compute pass if there is one, else to the open
                    // render pass, and never uses dynamic offsets.
                    if (_bindGroups.TryGetValue(id, out nint g) && g != IntPtr.Zero)
                    {
                        if (computePass != IntPtr.Zero)
                            WgpuNativeMethods.wgpuComputePassEncoderSetBindGroup(computePass, slot, g, 0, IntPtr.Zero);
                        else if (pass != IntPtr.Zero)
                            WgpuNativeMethods.wgpuRenderPassEncoderSetBindGroup(pass, slot, g, 0, IntPtr.Zero);
                    }
                    break;
                }
                case CommandOpcode.SetVertexBuffer:
                {
                    uint slot = reader.ReadU32();
                    int id = reader.ReadI32();
                    if (pass != IntPtr.Zero
                        && _buffers.TryGetValue(id, out nint b)
                        && b != IntPtr.Zero)
                    {
                        // The buffer is bound from offset 0 with ulong.MaxValue, the webgpu.h
                        // whole-size value, so the rest of the buffer is used.
                        WgpuNativeMethods.wgpuRenderPassEncoderSetVertexBuffer(
                            pass, slot, b, 0, ulong.MaxValue);
                    }
                    break;
                }
                case CommandOpcode.SetIndexBuffer:
                {
                    int id = reader.ReadI32();
                    // Any format byte other than Uint32 binds the index buffer as Uint16.
                    int format = reader.ReadU8();
                    if (pass != IntPtr.Zero
                        && _buffers.TryGetValue(id, out nint b)
                        && b != IntPtr.Zero)
                    {
                        WgpuNativeMethods.wgpuRenderPassEncoderSetIndexBuffer(
                            pass, b,
                            (uint)(format == (int)IndexFormat.Uint32
                                ? WGPUIndexFormat.Uint32
                                : WGPUIndexFormat.Uint16),
                            0, ulong.MaxValue);
                    }
                    break;
                }
                case CommandOpcode.SetViewport:
                {
                    float x = reader.ReadF32(), y = reader.ReadF32();
                    float w = reader.ReadF32(), h = reader.ReadF32();
                    float mn = reader.ReadF32(), mx = reader.ReadF32();
                    // The viewport is passed through unclamped, unlike the scissor rect below.
                    if (pass != IntPtr.Zero)
                        WgpuNativeMethods.wgpuRenderPassEncoderSetViewport(pass, x, y, w, h, mn, mx);
                    break;
                }
                case CommandOpcode.SetScissor:
                {
                    int sx = reader.ReadI32(), sy = reader.ReadI32();
                    int sw = reader.ReadI32(), sh = reader.ReadI32();
                    if (pass != IntPtr.Zero)
                    {
                        // When no pass size is known, the surface size stands in.
                        int surfW = _passW > 0 ? _passW : SurfaceWidth;
                        int surfH = _passH > 0 ? _passH : SurfaceHeight;
                        // clamp to the pass's attachment — wgpu rejects a
                        // scissor rect that overflows it, and an invalid rect
                        // kills the whole command buffer.
                        if (sx < 0) { sw += sx; sx = 0; }
                        if (sy < 0) { sh += sy; sy = 0; }
                        // For example, with an 800x600 pass, the rect (-10, 50, 900, 700) becomes
                        // (0, 50, 890, 700) after the left edge is clamped, then (0, 50, 800, 550)
                        // after the right and bottom edges are clamped.
                        if (sx + sw > surfW) sw = surfW - sx;
                        if (sy + sh > surfH) sh = surfH - sy;
                        // A rect that is empty after clamping skips the call, so the previous
                        // scissor stays in effect.
                        if (sw <= 0 || sh <= 0) break;
                        WgpuNativeMethods.wgpuRenderPassEncoderSetScissorRect(
                            pass, (uint)sx, (uint)sy, (uint)sw, (uint)sh);
                    }
                    break;
                }
                case CommandOpcode.Draw:
                {
                    uint vertexCount = reader.ReadU32(), instanceCount = reader.ReadU32();
                    uint firstVertex = reader.ReadU32(), firstInstance = reader.ReadU32();
                    // Draw and DrawIndexed are ignored when no render pass is open, but their
                    // operands are still consumed.
                    if (pass != IntPtr.Zero)
                        WgpuNativeMethods.wgpuRenderPassEncoderDraw(pass, vertexCount, instanceCount, firstVertex, firstInstance);
                    break;
                }
                case CommandOpcode.DrawIndexed:
                {
                    uint indexCount = reader.ReadU32(), instanceCount = reader.ReadU32(), firstIndex = reader.ReadU32();
                    // The base vertex is signed, so indices can be offset downward.
                    int baseVertex = reader.ReadI32();
                    uint firstInstance = reader.ReadU32();
                    if (pass != IntPtr.Zero)
                        WgpuNativeMethods.wgpuRenderPassEncoderDrawIndexed(pass, indexCount, instanceCount, firstIndex, baseVertex, firstInstance);
                    break;
                }
                case CommandOpcode.DrawIndirect:
                {
                    int id  = reader.ReadI32();
                    uint off = reader.ReadU32();
                    // An indirect draw reads its arguments from the buffer at a 32-bit byte
                    // offset; an unknown buffer skips the draw.
                    if (pass != IntPtr.Zero && _buffers.TryGetValue(id, out nint ib) && ib != IntPtr.Zero)
                        WgpuNativeMethods.wgpuRenderPassEncoderDrawIndirect(pass, ib, off);
                    break;
                }
                case CommandOpcode.DrawIndexedIndirect:
                {
                    int id  = reader.ReadI32();
                    uint off = reader.ReadU32();
                    if (pass != IntPtr.Zero && _buffers.TryGetValue(id, out nint ib) && ib != IntPtr.Zero)
                        WgpuNativeMethods.wgpuRenderPassEncoderDrawIndexedIndirect(pass, ib, off);
                    break;
                }
                case CommandOpcode.WriteBuffer:
                {
                    int id = reader.ReadI32();
                    uint offset = reader.ReadU32();
                    int size = (int)reader.ReadU32();
                    // The payload is read even when the buffer is unknown, so the reader stays
                    // aligned. Queue writes take effect before any later submit, and the current
                    // pass is only submitted at its end, so within a pass this write is also seen
                    // by draws recorded before it.
                    var data = reader.ReadBytes(size);
                    if (_buffers.TryGetValue(id, out nint b) && b != IntPtr.Zero)
                    {
                        fixed (byte* p = &data.GetPinnableReference())
                        {
                            WgpuNativeMethods.wgpuQueueWriteBuffer(
                                _queue, b, (ulong)offset, p, (nuint)size);
                        }
                    }
                    break;
                }
                case CommandOpcode.EndRenderPass:
                {
                    if (pass != IntPtr.Zero)
                    {
                        // The pass is ended and released before its encoder is finished.
                        WgpuNativeMethods.wgpuRenderPassEncoderEnd(pass);
                        WgpuNativeMethods.wgpuRenderPassEncoderRelease(pass);
                        pass = IntPtr.Zero;

                        // Each pass is finished and submitted on its own, in recorded
                        // order, so a later pass sees what an earlier one rendered.
                        nint early = WgpuNativeMethods.wgpuCommandEncoderFinish(encoder, IntPtr.Zero);
                        // The single command buffer is pinned in a one-element array for the
                        // submit call.
                        nint[] earlyBufs = { early };
                        fixed (nint* pb = earlyBufs)
                            WgpuNativeMethods.wgpuQueueSubmit(_queue, 1, (IntPtr)pb);
                        WgpuNativeMethods.wgpuCommandBufferRelease(early);
                        WgpuNativeMethods.wgpuCommandEncoderRelease(encoder);
                        // A fresh encoder is created for whatever comes next in the stream.
                        encoder = WgpuNativeMethods.wgpuDeviceCreateCommandEncoder(_device, IntPtr.Zero);
                    }
                    break;
                }
                case CommandOpcode.BeginComputePass:
                {
                    var passDesc = new WGPUComputePassDescriptor { };
                    // The compute pass uses an empty descriptor and opens on the current encoder.
                    computePass = WgpuNativeMethods.wgpuCommandEncoderBeginComputePass(encoder, (IntPtr)(&passDesc));
                    break;
                }
                case CommandOpcode.SetComputePipeline:
                {
                    int id = reader.ReadI32();
                    // A compute pipeline is set only inside an open compute pass.
                    if (computePass != IntPtr.Zero
                        && _computePipelines.TryGetValue(id, out nint p)
                        && p != IntPtr.Zero)
                    {
                        WgpuNativeMethods.wgpuComputePassEncoderSetPipeline(computePass, p);
                    }
                    break;
                }
                case CommandOpcode.DispatchCompute:
                {
                    uint x = reader.ReadU32(), y = reader.ReadU32(), z = reader.ReadU32();
                    // Workgroup counts are passed as read; without an open compute pass the
                    // dispatch is skipped.
                    if (computePass != IntPtr.Zero)
                        WgpuNativeMethods.wgpuComputePassEncoderDispatchWorkgroups(computePass, x, y, z);
                    break;
                }
                case CommandOpcode.EndComputePass:
                {
                    if (computePass != IntPtr.Zero)
                    {
                        // The compute pass ends the same way as a render pass: end, release,
                        // finish, submit, and then a new encoder.
                        WgpuNativeMethods.wgpuComputePassEncoderEnd(computePass);
                        WgpuNativeMethods.wgpuComputePassEncoderRelease(computePass);
                        computePass = IntPtr.Zero;

                        // Compute writes must be visible to the passes that follow,
                        // so they close out like a render pass does.
                        nint early = WgpuNativeMethods.wgpuCommandEncoderFinish(encoder, IntPtr.Zero);
                        nint[] earlyBufs = { early };
                        fixed (nint* pb = earlyBufs)
                            WgpuNativeMethods.wgpuQueueSubmit(_queue, 1, (IntPtr)pb);
                        WgpuNativeMethods.wgpuCommandBufferRelease(early);
                        WgpuNativeMethods.wgpuCommandEncoderRelease(encoder);
                        encoder = WgpuNativeMethods.wgpuDeviceCreateCommandEncoder(_device, IntPtr.Zero);
                    }
                    break;
                }
                default:
                    // The pre-scan rejects the same set of unknown opcodes first, with a message
                    // instead of this exception.
                    throw new InvalidOperationException($"Unknown opcode {op}.");
            }
        }

        // release the trailing, unsubmitted encoder
        WgpuNativeMethods.wgpuCommandEncoderRelease(encoder);

        // Present follows every per-pass submit; then the view and the acquired texture are
        // released.
        if (usesPresentationSurface)
        {
            WgpuNativeMethods.wgpuSurfacePresent(_surface);
            WgpuNativeMethods.wgpuTextureViewRelease(surfaceView);
            WgpuNativeMethods.wgpuTextureRelease(st.texture);
        }
    }


    public static bool IsHeadlessCompatibleCommandStream(ReadOnlySpan<byte> stream, out string reason)
    {
        // True only when the stream parses and never targets 0; a stream that fails to parse keeps
        // the parser's reason.
        if (!TryAnalyzeSurfaceUse(stream, out bool usesSurface, out reason)) return false;
        if (usesSurface) return false;
        // On success the reason is cleared to empty.
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Walks the stream consuming exactly the operands ReplayFrame reads, without touching native
    /// state. It keeps going after finding target 0, so the rest of the stream is still checked.
    /// Only the two exception types caught below turn into a false result; any other exception
    /// propagates.
    /// </summary>
    private static bool TryAnalyzeSurfaceUse(ReadOnlySpan<byte> stream, out bool usesSurface, out string reason)
    {
        usesSurface = false;
        reason = string.Empty;
        try
        {
            var reader = new CommandStreamReader(stream);
            while (reader.Next(out CommandOpcode op))
            {
                switch (op)
                {
                    case CommandOpcode.BeginRenderPass:
                    {
                        // The colour target is the first field; 0 marks use of the surface.
                        if (reader.ReadI32() == 0)
                        {
                            usesSurface = true;
                            reason = "Headless native replay cannot use backbuffer target 0; render to an explicit offscreen texture.";
                        }
                        reader.ReadU8(); reader.ReadU8();
                        for (int i = 0; i < 4; i++) reader.ReadF32();
                        // These skip resolve id, cube face, the clear-depth flag, depth target and
                        // clear depth, in that order.
                        reader.ReadI32(); reader.ReadI32(); reader.ReadU8(); reader.ReadI32(); reader.ReadF32();
                        break;
                    }
                    case CommandOpcode.BeginRenderPassMrT:
                    {
                        // Each attachment skipped here is one target, two op bytes, four colour
                        // floats and two ints.
                        int count = reader.ReadU8();
                        for (int i = 0; i < count; i++)
                        {
                            if (reader.ReadI32() == 0)
                            {
                                usesSurface = true;
                                reason = "Headless native replay cannot use backbuffer target 0 in an MRT pass; render to explicit offscreen textures.";
                            }
                            reader.ReadU8(); reader.ReadU8();
                            for (int j = 0; j < 4; j++) reader.ReadF32();
                            reader.ReadI32(); reader.ReadI32();
                        }
                        // The shared depth fields follow the attachments: the clear flag, the
                        // depth target and the clear value.
                        reader.ReadU8(); reader.ReadI32(); reader.ReadF32();
                        break;
                    }
                    case CommandOpcode.SetPipeline:
                    case CommandOpcode.SetComputePipeline:
                        reader.ReadI32();
                        break;
                    case CommandOpcode.SetBindGroup:
                    case CommandOpcode.SetVertexBuffer:
                        reader.ReadU32(); reader.ReadI32();
                        break;
                    case CommandOpcode.SetIndexBuffer:
                        reader.ReadI32(); reader.ReadU8();
                        break;
                    case CommandOpcode.SetViewport:
                        for (int i = 0; i < 6; i++) reader.ReadF32();
                        break;
                    case CommandOpcode.SetScissor:
                        for (int i = 0; i < 4; i++) reader.ReadI32();
                        break;
                    case CommandOpcode.Draw:
                        for (int i = 0; i < 4; i++) reader.ReadU32();
                        break;
                    case CommandOpcode.DrawIndexed:
                        reader.ReadU32(); reader.ReadU32(); reader.ReadU32(); reader.ReadI32(); reader.ReadU32();
                        break;
                    case CommandOpcode.WriteBuffer:
                        // The payload length comes from the stream, so an oversized length fails
                        // inside ReadBytes and is reported through the catch below.
                        reader.ReadI32(); reader.ReadU32(); reader.ReadBytes((int)reader.ReadU32());
                        break;
                    case CommandOpcode.EndRenderPass:
                    case CommandOpcode.BeginComputePass:
                    case CommandOpcode.EndComputePass:
                        break;
                    case CommandOpcode.DispatchCompute:
                        reader.ReadU32(); reader.ReadU32(); reader.ReadU32();
                        break;
                    case CommandOpcode.DrawIndirect:
                    case CommandOpcode.DrawIndexedIndirect:
                        reader.ReadI32(); reader.ReadU32();
                        break;
                    default:
                        // An unknown opcode makes the stream unreadable from here on, since its
                        // operand size is not known.
                        reason = $"Headless native replay found unsupported opcode {op}.";
                        return false;
                }
            }
            return true;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidOperationException)
        {
            // Reader failures such as reading past the end become a readable reason instead of an
            // exception.
            reason = "Headless native replay received an invalid command stream: " + ex.Message;
            return false;
        }
    }

    // ------------------------------------------------------------- mapping

    private static ulong MapBufferUsage(BufferUsage u)
    {
        // Each engine flag is translated on its own, so for example Vertex with CopyDst maps to
        // both native bits, and unknown bits are dropped.
        ulong r = 0;
        if ((u & BufferUsage.Vertex) != 0) r |= WGPUBufferUsage.Vertex;
        if ((u & BufferUsage.Index) != 0) r |= WGPUBufferUsage.Index;
        if ((u & BufferUsage.Uniform) != 0) r |= WGPUBufferUsage.Uniform;
        if ((u & BufferUsage.Storage) != 0) r |= WGPUBufferUsage.Storage;
        if ((u & BufferUsage.CopySrc) != 0) r |= WGPUBufferUsage.CopySrc;
        if ((u & BufferUsage.CopyDst) != 0) r |= WGPUBufferUsage.CopyDst;
        if ((u & BufferUsage.Indirect) != 0) r |= WGPUBufferUsage.Indirect;
        return r;
    }

    /// <summary>
    /// Unlisted formats, Undefined among them, throw ArgumentOutOfRangeException, which is why
    /// OnCreateTextureView handles Undefined before calling this.
    /// </summary>
    private static int MapTextureFormat(TextureFormat f) => f switch
    {
        TextureFormat.Rgba8 => WGPUTextureFormat.RGBA8Unorm,
        TextureFormat.Bgra8 => WGPUTextureFormat.BGRA8Unorm,
        TextureFormat.Rgba8Srgb => WGPUTextureFormat.RGBA8UnormSrgb,
        TextureFormat.Bgra8Srgb => WGPUTextureFormat.BGRA8UnormSrgb,
        TextureFormat.Rgba16Float => WGPUTextureFormat.RGBA16Float,
        TextureFormat.Rgba32Float => WGPUTextureFormat.RGBA32Float,
        TextureFormat.Bc7 => WGPUTextureFormat.BC7RGBAUnorm,
        TextureFormat.Bc7Srgb => WGPUTextureFormat.BC7RGBAUnormSrgb,
        TextureFormat.Astc4x4 => WGPUTextureFormat.ASTC4x4Unorm,
        TextureFormat.Astc4x4Srgb => WGPUTextureFormat.ASTC4x4UnormSrgb,
        TextureFormat.R8 => WGPUTextureFormat.R8Unorm,
        TextureFormat.R16Uint => WGPUTextureFormat.R16Uint,
        TextureFormat.Depth32 => WGPUTextureFormat.Depth32Float,
        TextureFormat.Depth24Stencil8 => WGPUTextureFormat.Depth24PlusStencil8,
        _ => throw new ArgumentOutOfRangeException(nameof(f), f, "Unknown native texture format.")
    };

    /// <summary>
    /// Depth formats skip the initial upload and get attachment-style usage in OnCreateTexture.
    /// </summary>
    private static bool IsDepthFormat(TextureFormat f) => f == TextureFormat.Depth32 || f == TextureFormat.Depth24Stencil8;

    // only this one carries a stencil aspect.
    private static bool HasStencil(TextureFormat f) => f == TextureFormat.Depth24Stencil8;

    /// <summary>
    /// WGPUCompareFunction reserves 0 for Undefined, so the engine's compare
    /// functions map onto it by a shift of one.
    /// </summary>
    private static int MapCompare(CompareFunction c) => (int)c + 1;

    /// <summary>The non-depth aspect of a depth/stencil pipeline state; we stencil nothing, so all ops are Keep.</summary>
    private static WGPUStencilFaceState DefaultStencil() => new()
    {
        compare = WGPUCompareFunction.Always,
        failOp = WGPUStencilOperation.Keep,
        depthFailOp = WGPUStencilOperation.Keep,
        passOp = WGPUStencilOperation.Keep
    };

    /// <summary>
    /// An unlisted vertex format maps to Float32x2 rather than throwing.
    /// </summary>
    private static int MapVertexFormat(VertexFormat f) => f switch
    {
        VertexFormat.Float32 => WGPUVertexFormat.Float32,
        VertexFormat.Float32x2 => WGPUVertexFormat.Float32x2,
        VertexFormat.Float32x3 => WGPUVertexFormat.Float32x3,
        VertexFormat.Float32x4 => WGPUVertexFormat.Float32x4,
        VertexFormat.Uint8x4 => WGPUVertexFormat.Uint8x4,
        VertexFormat.Uint8x4Norm => WGPUVertexFormat.Unorm8x4,
        VertexFormat.Uint16x2 => WGPUVertexFormat.Uint16x2,
        VertexFormat.Uint32 => WGPUVertexFormat.Uint32,
        _ => WGPUVertexFormat.Float32x2
    };

    /// <summary>
    /// An unlisted topology falls back to a triangle list.
    /// </summary>
    private static int MapTopology(PrimitiveTopology t) => t switch
    {
        PrimitiveTopology.TriangleList => WGPUPrimitiveTopology.TriangleList,
        PrimitiveTopology.TriangleStrip => WGPUPrimitiveTopology.TriangleStrip,
        PrimitiveTopology.LineList => WGPUPrimitiveTopology.LineList,
        PrimitiveTopology.LineStrip => WGPUPrimitiveTopology.LineStrip,
        PrimitiveTopology.PointList => WGPUPrimitiveTopology.PointList,
        _ => WGPUPrimitiveTopology.TriangleList
    };

    /// <summary>
    /// An unlisted cull mode falls back to no culling.
    /// </summary>
    private static int MapCull(CullMode c) => c switch
    {
        CullMode.None => WGPUCullMode.None,
        CullMode.Front => WGPUCullMode.Front,
        CullMode.Back => WGPUCullMode.Back,
        _ => WGPUCullMode.None
    };

    /// <summary>
    /// The engine's SrcColor factors map to the native Src and OneMinusSrc; an unlisted factor
    /// becomes One.
    /// </summary>
    private static int MapBlendFactor(BlendFactor f) => f switch
    {
        BlendFactor.Zero => WGPUBlendFactor.Zero,
        BlendFactor.One => WGPUBlendFactor.One,
        BlendFactor.SrcAlpha => WGPUBlendFactor.SrcAlpha,
        BlendFactor.OneMinusSrcAlpha => WGPUBlendFactor.OneMinusSrcAlpha,
        BlendFactor.DstAlpha => WGPUBlendFactor.DstAlpha,
        BlendFactor.OneMinusDstAlpha => WGPUBlendFactor.OneMinusDstAlpha,
        BlendFactor.SrcColor => WGPUBlendFactor.Src,
        BlendFactor.OneMinusSrcColor => WGPUBlendFactor.OneMinusSrc,
        _ => WGPUBlendFactor.One
    };

    /// <summary>
    /// An unlisted blend operation falls back to Add.
    /// </summary>
    private static int MapBlendOp(BlendOp o) => o switch
    {
        BlendOp.Add => WGPUBlendOperation.Add,
        BlendOp.Subtract => WGPUBlendOperation.Subtract,
        BlendOp.Min => WGPUBlendOperation.Min,
        BlendOp.Max => WGPUBlendOperation.Max,
        BlendOp.ReverseSubtract => WGPUBlendOperation.ReverseSubtract,
        _ => WGPUBlendOperation.Add
    };

    /// <summary>
    /// Anything other than Linear filters as Nearest.
    /// </summary>
    private static int MapFilter(FilterMode f) => f == FilterMode.Linear ? WGPUFilterMode.Linear : WGPUFilterMode.Nearest;

    /// <summary>
    /// An unlisted address mode clamps to the edge.
    /// </summary>
    private static int MapAddress(AddressMode a) => a switch
    {
        AddressMode.ClampToEdge => WGPUAddressMode.ClampToEdge,
        AddressMode.Repeat => WGPUAddressMode.Repeat,
        AddressMode.MirrorRepeat => WGPUAddressMode.MirrorRepeat,
        _ => WGPUAddressMode.ClampToEdge
    };

    // ------------------------------------------------------------- resource free

    public override void DestroyBuffer(BufferId id)
    {
        // Zero handles are skipped, but the entries are removed either way, and an unknown id is a
        // no-op.
        if (_buffers.TryGetValue(id.Value, out nint b) && b != IntPtr.Zero)
            WgpuNativeMethods.wgpuBufferRelease(b);
        _buffers.Remove(id.Value);
        _bufferSizes.Remove(id.Value);
    }

    public override void DestroyTexture(TextureId id)
    {
        // Explicit views borrow the texture. Release any still registered against it
        // before releasing the base texture and its views.
        if (_explicitTextureViewOwners.Count > 0)
        {
            // The matching view ids are gathered first, because DestroyTextureView removes entries
            // from the owner dictionary, which cannot be changed while it is being enumerated.
            var views = new List<int>();
            foreach (var owner in _explicitTextureViewOwners)
                if (owner.Value == id.Value)
                    views.Add(owner.Key);
            foreach (int view in views)
                DestroyTextureView(new TextureViewId(view));
        }

        // The default view and the cube face views are released before the texture they were made
        // from.
        if (_textureViews.TryGetValue(id.Value, out nint v) && v != IntPtr.Zero)
            WgpuNativeMethods.wgpuTextureViewRelease(v);
        if (_cubeFaceViews.TryGetValue(id.Value, out nint[]? faces))
        {
            foreach (nint face in faces)
                if (face != IntPtr.Zero) WgpuNativeMethods.wgpuTextureViewRelease(face);
            _cubeFaceViews.Remove(id.Value);
        }
        if (_textures.TryGetValue(id.Value, out nint t) && t != IntPtr.Zero)
            WgpuNativeMethods.wgpuTextureRelease(t);
        // Every piece of per-texture metadata is dropped, so the id can be created again from
        // scratch.
        _textureViews.Remove(id.Value);
        _textures.Remove(id.Value);
        _textureFormats.Remove(id.Value);
        _textureSizes.Remove(id.Value);
        _textureMipLevels.Remove(id.Value);
        _textureLayers.Remove(id.Value);
        _cubeTextures.Remove(id.Value);
    }

    public override void DestroyTextureView(TextureViewId id)
    {
        // Both the view and its owner link are removed, so a later DestroyTexture no longer finds
        // it.
        if (_explicitTextureViews.TryGetValue(id.Value, out nint view) && view != IntPtr.Zero)
            WgpuNativeMethods.wgpuTextureViewRelease(view);
        _explicitTextureViews.Remove(id.Value);
        _explicitTextureViewOwners.Remove(id.Value);
    }

    public override void DestroySampler(SamplerId id)
    {
        // Like the other Destroy methods, this releases only a nonzero handle, then forgets the
        // id.
        if (_samplers.TryGetValue(id.Value, out nint s) && s != IntPtr.Zero)
            WgpuNativeMethods.wgpuSamplerRelease(s);
        _samplers.Remove(id.Value);
    }

    public override void DestroyShaderModule(ShaderId id)
    {
        if (_shaders.TryGetValue(id.Value, out nint m) && m != IntPtr.Zero)
            WgpuNativeMethods.wgpuShaderModuleRelease(m);
        // The entry-point names go together with the module.
        _shaders.Remove(id.Value);
        _shaderEntries.Remove(id.Value);
    }

    public override void DestroyPipeline(PipelineId id)
    {
        // Render and compute pipelines live in separate dictionaries with their own release calls.
        if (_pipelines.TryGetValue(id.Value, out nint p) && p != IntPtr.Zero)
            WgpuNativeMethods.wgpuRenderPipelineRelease(p);
        _pipelines.Remove(id.Value);
    }

    public override void DestroyComputePipeline(ComputePipelineId id)
    {
        if (_computePipelines.TryGetValue(id.Value, out nint p) && p != IntPtr.Zero)
            WgpuNativeMethods.wgpuComputePipelineRelease(p);
        _computePipelines.Remove(id.Value);
    }

    public override void DestroyBindGroup(BindGroupId id)
    {
        // Bind groups are released on their own; the layouts, views, samplers and buffers they
        // refer to are not touched.
        if (_bindGroups.TryGetValue(id.Value, out nint g) && g != IntPtr.Zero)
            WgpuNativeMethods.wgpuBindGroupRelease(g);
        _bindGroups.Remove(id.Value);
    }

    public override void DestroyBindGroupLayout(BindGroupLayoutId id)
    {
        // Releasing a layout leaves bind groups already created from it in place.
        if (_bgls.TryGetValue(id.Value, out nint l) && l != IntPtr.Zero)
            WgpuNativeMethods.wgpuBindGroupLayoutRelease(l);
        _bgls.Remove(id.Value);
    }

    public override void Dispose()
    {
        // Dispose is idempotent. The flag is set first; the Destroy methods do not check it, so
        // they still run below.
        if (_disposed) return;
        _disposed = true;

        // Objects that refer to others are released first: bind groups, then pipelines, then
        // layouts and explicit views, then samplers, textures, buffers and shaders. Keys are
        // copied to arrays because each Destroy call removes its entry.
        foreach (int id in _bindGroups.Keys.ToArray()) DestroyBindGroup(new BindGroupId(id));
        foreach (int id in _pipelines.Keys.ToArray()) DestroyPipeline(new PipelineId(id));
        foreach (int id in _computePipelines.Keys.ToArray()) DestroyComputePipeline(new ComputePipelineId(id));
        foreach (int id in _bgls.Keys.ToArray()) DestroyBindGroupLayout(new BindGroupLayoutId(id));
        foreach (int id in _explicitTextureViews.Keys.ToArray()) DestroyTextureView(new TextureViewId(id));
        foreach (int id in _samplers.Keys.ToArray()) DestroySampler(new SamplerId(id));
        foreach (int id in _textures.Keys.ToArray()) DestroyTexture(new TextureId(id));
        foreach (int id in _buffers.Keys.ToArray()) DestroyBuffer(new BufferId(id));
        foreach (int id in _shaders.Keys.ToArray()) DestroyShaderModule(new ShaderId(id));

        // The MSAA view goes before its texture, as in EnsureMsaaTarget.
        if (_msaaColorView != IntPtr.Zero) { WgpuNativeMethods.wgpuTextureViewRelease(_msaaColorView); _msaaColorView = IntPtr.Zero; }
        if (_msaaColorTex != IntPtr.Zero) { WgpuNativeMethods.wgpuTextureRelease(_msaaColorTex); _msaaColorTex = IntPtr.Zero; }

        if (_surface != IntPtr.Zero)
        {
            // The surface is unconfigured only while a device still exists, and it is released
            // before the device.
            if (_device != IntPtr.Zero) WgpuNativeMethods.wgpuSurfaceUnconfigure(_surface);
            WgpuNativeMethods.wgpuSurfaceRelease(_surface);
            _surface = IntPtr.Zero;
        }

        // The callback router is disposed before the queue, device, adapter and instance are
        // released.
        _callbacks.Dispose();
        // Core handles are released in reverse order of creation: queue, device, adapter, then
        // instance.
        if (_queue != IntPtr.Zero) { WgpuNativeMethods.wgpuQueueRelease(_queue); _queue = IntPtr.Zero; }
        if (_device != IntPtr.Zero) { WgpuNativeMethods.wgpuDeviceRelease(_device); _device = IntPtr.Zero; }
        if (_adapter != IntPtr.Zero) { WgpuNativeMethods.wgpuAdapterRelease(_adapter); _adapter = IntPtr.Zero; }
        if (_instance != IntPtr.Zero) { WgpuNativeMethods.wgpuInstanceRelease(_instance); _instance = IntPtr.Zero; }

        // The base class is disposed last, after every native handle has been released.
        base.Dispose();
    }
}
