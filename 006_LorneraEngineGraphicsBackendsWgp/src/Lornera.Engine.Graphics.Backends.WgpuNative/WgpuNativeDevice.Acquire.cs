/*
 * Brings a wgpu-native device up in stages and builds GPU objects on it. The constructor records
 * the surface settings and creates the native instance. Acquire then requests an adapter and a
 * device. Each request answers through a native callback, which AwaitCallback waits for by pumping
 * events and matching the generation number the callback router issued. While the device handle
 * Acquire sets is still zero, both pipeline methods return without building anything. Pipeline
 * creation assembles native descriptors in stack memory, stores the handles by id and releases the
 * temporary layout; ReadTexturePixels copies a texture into a mapped buffer and strips the row
 * padding.
 */
using System.Text;
using Lornera.Engine.Graphics.Backends.WgpuNative.Internal;

namespace Lornera.Engine.Graphics.Backends.WgpuNative;

/// <summary>
/// Device bring-up (instance, adapter, device, queue), render and compute pipeline
/// creation, and texture readback.
/// </summary>
public sealed partial class WgpuNativeDevice
{
    /// <summary>How long bring-up waits for the adapter and device callbacks.</summary>
    private static readonly TimeSpan AcquireTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Loads wgpu-native and creates its instance. The adapter and device come later:
    /// with <see cref="AttachSurface"/> for a window, or <see cref="InitializeHeadless"/>.
    /// </summary>
    public WgpuNativeDevice(int width, int height, int sampleCount, bool transparent, WgpuNativePresentMode presentMode)
    {
        SurfaceWidth = width;
        SurfaceHeight = height;
        // A sample count of zero or less is stored as 1.
        _sampleCount = Math.Max(1, sampleCount);
        _transparent = transparent;
        _requestedPresentMode = presentMode;
        // The active mode starts as Fifo whatever was requested; the requested mode is kept
        // separately in _requestedPresentMode.
        _activePresentMode = WgpuNativePresentMode.Fifo;
        _surfaceFormat = WGPUTextureFormat.BGRA8Unorm;
        // The router is created before the library check, so it exists even when the constructor
        // returns early.
        _callbacks = new WgpuNativeCallbackRouter(Log);

        // If the library is missing, _instance stays zero, and Acquire later returns at its first
        // check, leaving no adapter or device.
        NativeLibraryAvailable = WgpuNativeMethods.IsAvailable();
        if (!NativeLibraryAvailable)
        {
            Log("wgpu_native was not found — nothing will render.");
            return;
        }
        InstallLogCallback();
        _instance = WgpuNativeMethods.wgpuCreateInstance(IntPtr.Zero);
        Log($"wgpu-native 0x{WgpuNativeMethods.wgpuGetVersion():X8}: instance=0x{_instance.ToInt64():X}");
    }

    private static unsafe void InstallLogCallback()
    {
        // A static lock and flag make the install happen once per process, so the log level is
        // fixed from Verbose at the first install and later devices do not change it.
        lock (LogInstallGate)
        {
            if (_logInstalled) return;
            // The callback is a pointer to a static method, so no delegate object has to be kept
            // alive for native code.
            delegate* unmanaged[Cdecl]<int, WGPUStringView, IntPtr, void> onLog = &OnLog;
            WgpuNativeMethods.wgpuSetLogCallback((IntPtr)onLog, IntPtr.Zero);
            WgpuNativeMethods.wgpuSetLogLevel(Verbose ? WGPULogLevel.Warn : WGPULogLevel.Error);
            _logInstalled = true;
        }
    }

    /// <summary>
    /// Requests the adapter (compatible with the surface when presentable), then the
    /// device with the texture-compression features the adapter has, its queue, and the
    /// lost-device and uncaptured-error callbacks. A presentable device then configures
    /// its surface.
    /// </summary>
    private unsafe void Acquire(bool presentable)
    {
        // Without an instance (library missing) there is nothing to request from.
        if (_instance == IntPtr.Zero) return;

        var options = new WGPURequestAdapterOptions
        {
            featureLevel = WGPUFeatureLevel.Undefined,
            powerPreference = WGPUPowerPreference.HighPerformance,
            compatibleSurface = presentable ? _surface : IntPtr.Zero
        };
        delegate* unmanaged[Cdecl]<int, IntPtr, WGPUStringView, IntPtr, IntPtr, void> onAdapter = &OnAdapter;
        // The generation travels in userdata2, and AwaitCallback asks the router for the result of
        // exactly this generation.
        long generation = _callbacks.Begin(WgpuCallbackOperation.AdapterRequest);
        WgpuNativeMethods.wgpuInstanceRequestAdapter(_instance, (IntPtr)(&options), new WGPURequestAdapterCallbackInfo
        {
            mode = WGPUCallbackMode.AllowProcessEvents,
            callback = (IntPtr)onAdapter,
            userdata1 = _callbacks.Token,
            userdata2 = (IntPtr)generation
        });
        // AwaitCallback also returns on timeout, with Completed false and no handle.
        var adapter = AwaitCallback(WgpuCallbackOperation.AdapterRequest, generation, AcquireTimeout);
        if (adapter.Status != WGPURequestAdapterStatus.Success || adapter.Handle == IntPtr.Zero)
        {
            // A timed-out request records a fixed text because no callback message exists;
            // returning here leaves _adapter and _device zero.
            _callbacks.RecordFailure("RequestAdapter", adapter.Completed ? adapter.Message : "No adapter answered in time.");
            return;
        }
        _adapter = adapter.Handle;

        _supportsBcTextureCompression = WgpuNativeMethods.wgpuAdapterHasFeature(_adapter, WGPUFeatureName.TextureCompressionBC) != 0;
        _supportsAstcTextureCompression = WgpuNativeMethods.wgpuAdapterHasFeature(_adapter, WGPUFeatureName.TextureCompressionASTC) != 0;
        // There are at most two optional features, so two slots are enough. For example, an
        // adapter with BC but not ASTC gives featureCount 1 with features[0] = BC.
        int* features = stackalloc int[2];
        int featureCount = 0;
        if (_supportsBcTextureCompression) features[featureCount++] = WGPUFeatureName.TextureCompressionBC;
        if (_supportsAstcTextureCompression) features[featureCount++] = WGPUFeatureName.TextureCompressionASTC;

        // The lost-device callback is registered as spontaneous, so it may fire outside event
        // processing; both callbacks carry the router token so they report to this device's
        // router.
        delegate* unmanaged[Cdecl]<IntPtr, int, WGPUStringView, IntPtr, IntPtr, void> onLost = &OnDeviceLost;
        delegate* unmanaged[Cdecl]<IntPtr, int, WGPUStringView, IntPtr, IntPtr, void> onError = &OnUncapturedError;
        delegate* unmanaged[Cdecl]<int, IntPtr, WGPUStringView, IntPtr, IntPtr, void> onDevice = &OnDevice;
        var deviceDesc = new WGPUDeviceDescriptor
        {
            requiredFeatureCount = (nuint)featureCount,
            requiredFeatures = (IntPtr)features,
            deviceLostCallbackInfo = new WGPUDeviceLostCallbackInfo
            {
                mode = WGPUCallbackMode.AllowSpontaneous,
                callback = (IntPtr)onLost,
                userdata1 = _callbacks.Token
            },
            uncapturedErrorCallbackInfo = new WGPUUncapturedErrorCallbackInfo
            {
                callback = (IntPtr)onError,
                userdata1 = _callbacks.Token
            }
        };
        // A new generation is issued for the device request, reusing the local variable.
        generation = _callbacks.Begin(WgpuCallbackOperation.DeviceRequest);
        WgpuNativeMethods.wgpuAdapterRequestDevice(_adapter, (IntPtr)(&deviceDesc), new WGPURequestDeviceCallbackInfo
        {
            mode = WGPUCallbackMode.AllowProcessEvents,
            callback = (IntPtr)onDevice,
            userdata1 = _callbacks.Token,
            userdata2 = (IntPtr)generation
        });
        var device = AwaitCallback(WgpuCallbackOperation.DeviceRequest, generation, AcquireTimeout);
        if (device.Status != WGPURequestDeviceStatus.Success || device.Handle == IntPtr.Zero)
        {
            // As with the adapter, a failure leaves _device zero, so pipeline creation later
            // returns early.
            _callbacks.RecordFailure("RequestDevice", device.Completed ? device.Message : "No device answered in time.");
            return;
        }
        _device = device.Handle;
        // The queue is taken once here and used for every later submit, including readback.
        _queue = WgpuNativeMethods.wgpuDeviceGetQueue(_device);
        Log($"device=0x{_device.ToInt64():X} queue=0x{_queue.ToInt64():X} bc={_supportsBcTextureCompression} astc={_supportsAstcTextureCompression} presentable={presentable}");

        // A presentable request made without a surface skips configuration. Otherwise the format
        // is picked first because configuration uses it, and the MSAA target follows at the stored
        // surface size.
        if (presentable && _surface != IntPtr.Zero)
        {
            PickSurfaceFormat();
            ConfigureSurface(SurfaceWidth, SurfaceHeight);
            EnsureMsaaTarget(SurfaceWidth, SurfaceHeight);
        }
    }

    /// <summary>Pumps the native event loop until the callback of this generation has fired or the time is up.</summary>
    private WgpuCallbackResult AwaitCallback(WgpuCallbackOperation operation, long generation, TimeSpan timeout)
    {
        // The deadline is in milliseconds of TickCount64; a 5-second timeout gives now + 5000.
        long deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (true)
        {
            var result = _callbacks.Result(operation, generation);
            // The result is checked before the deadline, so a callback that already fired is
            // returned even when time has run out.
            if (result.Completed || Environment.TickCount64 > deadline) return result;
            // During the adapter and device requests _device is still zero, so only instance
            // events are processed; once a device exists it is polled without waiting.
            if (_device != IntPtr.Zero) WgpuNativeMethods.wgpuDevicePoll(_device, 0, IntPtr.Zero);
            WgpuNativeMethods.wgpuInstanceProcessEvents(_instance);
            // Sleeping 1 ms only while still incomplete avoids a busy spin; a result that arrived
            // during pumping is returned on the next pass without sleeping.
            if (!_callbacks.Result(operation, generation).Completed) Thread.Sleep(1);
        }
    }

    /// <summary>
    /// The view carries an explicit length, so the bytes need no terminating zero.
    /// </summary>
    private static unsafe WGPUStringView View(byte* text, int length) => new() { data = (IntPtr)text, length = (nuint)length };

    /// <summary>A pipeline layout over the given bind-group layouts; none means the pipeline's automatic layout.</summary>
    private unsafe nint CreatePipelineLayout(BindGroupLayoutId[] layouts)
    {
        // Callers release only non-zero layouts, so this zero result is never released.
        if (layouts.Length == 0) return IntPtr.Zero;
        nint* handles = stackalloc nint[layouts.Length];
        for (int i = 0; i < layouts.Length; i++)
            handles[i] = _bgls.TryGetValue(layouts[i].Value, out nint bgl) ? bgl : IntPtr.Zero;
        var d = new WGPUPipelineLayoutDescriptor
        {
            bindGroupLayoutCount = (nuint)layouts.Length,
            bindGroupLayouts = (IntPtr)handles
        };
        // The caller owns the returned layout and releases it after creating its pipeline.
        return WgpuNativeMethods.wgpuDeviceCreatePipelineLayout(_device, (IntPtr)(&d));
    }

    protected override unsafe void OnCreatePipeline(PipelineId id, in RenderPipelineDesc desc)
    {
        // A disposed device throws, but a device that was never acquired returns silently and
        // leaves no entry in _pipelines.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_device == IntPtr.Zero) return;
        // A missing or zero shader module is only logged, so no handle is stored for this pipeline
        // id.
        if (!_shaders.TryGetValue(desc.Shader.Value, out nint module) || module == IntPtr.Zero)
        {
            Log($"pipeline {id.Value}: shader {desc.Shader.Value} missing");
            return;
        }
        // The entry names are stored under the same shader id; an empty fragment name later means
        // no fragment stage.
        var (vertexEntry, fragmentEntry) = _shaderEntries[desc.Shader.Value];

        // Vertex buffers and their attributes.
        var vertexLayouts = desc.VertexLayouts ?? Array.Empty<VertexBufferLayout>();
        int attributeCount = 0;
        // Counting every buffer's attributes first lets one contiguous array hold them all, with
        // each buffer pointing at its own slice. Layouts with 3 and 2 attributes give 5 slots:
        // buffer 0 starts at 0 with 3, buffer 1 starts at 3 with 2.
        foreach (var layout in vertexLayouts) attributeCount += layout.Attributes?.Length ?? 0;
        // Math.Max(1, …) keeps each stack allocation at least one element long, so the pointers
        // are valid even with no attributes or buffers.
        var attributes = stackalloc WGPUVertexAttribute[Math.Max(1, attributeCount)];
        var buffers = stackalloc WGPUVertexBufferLayout[Math.Max(1, vertexLayouts.Length)];
        int next = 0;
        for (int i = 0; i < vertexLayouts.Length; i++)
        {
            // This marks where this buffer's slice starts in the shared attribute array.
            int first = next;
            foreach (var a in vertexLayouts[i].Attributes ?? Array.Empty<VertexAttribute>())
            {
                attributes[next++] = new WGPUVertexAttribute
                {
                    format = MapVertexFormat(a.Format),
                    offset = (ulong)a.Offset,
                    shaderLocation = (uint)a.ShaderLocation
                };
            }
            buffers[i] = new WGPUVertexBufferLayout
            {
                stepMode = vertexLayouts[i].PerInstance ? WGPUVertexStepMode.Instance : WGPUVertexStepMode.Vertex,
                arrayStride = (ulong)vertexLayouts[i].StrideBytes,
                attributeCount = (nuint)(next - first),
                attributes = (IntPtr)(attributes + first)
            };
        }

        // Colour targets, each with its own blend; none for a depth-only pipeline.
        int targetCount = desc.ColorTargetCount;
        // Blends live in their own stack array so each target's blend pointer stays valid until
        // the pipeline is created.
        var blends = stackalloc WGPUBlendState[Math.Max(1, targetCount)];
        var targets = stackalloc WGPUColorTargetState[Math.Max(1, targetCount)];
        for (int i = 0; i < targetCount; i++)
        {
            var target = desc.ColorTargetAt(i);
            var b = target.Blend;
            blends[i] = new WGPUBlendState
            {
                color = new WGPUBlendComponent { operation = MapBlendOp(b.ColorOp), srcFactor = MapBlendFactor(b.SrcColor), dstFactor = MapBlendFactor(b.DstColor) },
                alpha = new WGPUBlendComponent { operation = MapBlendOp(b.AlphaOp), srcFactor = MapBlendFactor(b.SrcAlpha), dstFactor = MapBlendFactor(b.DstAlpha) }
            };
            targets[i] = new WGPUColorTargetState
            {
                format = MapTextureFormat(target.Format),
                blend = b.Enabled ? (IntPtr)(blends + i) : IntPtr.Zero,
                writeMask = WGPUColorWriteMask.All
            };
        }

        // Depth state is attached only when testing or writing. A write-only pipeline still uses
        // DepthFormat and compares with Always.
        bool hasDepth = desc.DepthTest || desc.DepthWrite;
        var depth = new WGPUDepthStencilState
        {
            format = hasDepth ? MapTextureFormat(desc.DepthFormat) : WGPUTextureFormat.Undefined,
            depthWriteEnabled = desc.DepthWrite ? WGPUOptionalBool.True : WGPUOptionalBool.False,
            depthCompare = desc.DepthTest ? MapCompare(desc.DepthCompare) : WGPUCompareFunction.Always,
            stencilFront = DefaultStencil(),
            stencilBack = DefaultStencil(),
            stencilReadMask = uint.MaxValue,
            stencilWriteMask = uint.MaxValue
        };

        nint pipelineLayout = CreatePipelineLayout(desc.BindGroupLayouts);
        // Entry names are encoded to UTF-8 and pinned below, so the string views point at stable
        // memory for the creation call.
        byte[] vs = Encoding.UTF8.GetBytes(vertexEntry);
        byte[] fs = Encoding.UTF8.GetBytes(fragmentEntry);
        fixed (byte* vsName = vs, fsName = fs)
        {
            var fragment = new WGPUFragmentState
            {
                module = module,
                entryPoint = View(fsName, fs.Length),
                targetCount = (nuint)targetCount,
                targets = (IntPtr)targets
            };
            var d = new WGPURenderPipelineDescriptor
            {
                layout = pipelineLayout,
                vertex = new WGPUVertexState
                {
                    module = module,
                    entryPoint = View(vsName, vs.Length),
                    bufferCount = (nuint)vertexLayouts.Length,
                    buffers = (IntPtr)buffers
                },
                primitive = new WGPUPrimitiveState
                {
                    topology = MapTopology(desc.Topology),
                    frontFace = desc.FrontFace == FrontFace.Cw ? WGPUFrontFace.CW : WGPUFrontFace.CCW,
                    cullMode = MapCull(desc.Cull)
                },
                depthStencil = hasDepth ? (IntPtr)(&depth) : IntPtr.Zero,
                multisample = new WGPUMultisampleState { count = (uint)desc.SampleCount, mask = uint.MaxValue },
                // A depth-only pipeline keeps its fragment stage when the shader has one (alpha-tested shadows).
                fragment = fragmentEntry.Length > 0 ? (IntPtr)(&fragment) : IntPtr.Zero
            };
            // A failed creation still stores the zero handle under the id and is logged as FAILED;
            // any earlier handle under that id is overwritten.
            nint pipeline = WgpuNativeMethods.wgpuDeviceCreateRenderPipeline(_device, (IntPtr)(&d));
            _pipelines[id.Value] = pipeline;
            Log($"pipeline {id.Value}: {(pipeline != IntPtr.Zero ? "ok" : "FAILED")} ({targetCount} colour targets, depth={hasDepth})");
        }
        // The layout is released once the pipeline has been created from it.
        if (pipelineLayout != IntPtr.Zero) WgpuNativeMethods.wgpuPipelineLayoutRelease(pipelineLayout);
    }

    protected override unsafe void OnCreateComputePipeline(ComputePipelineId id, in ComputePipelineDesc desc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // As for render pipelines, a missing device or shader leaves no entry for this id.
        if (_device == IntPtr.Zero) return;
        if (!_shaders.TryGetValue(desc.Shader.Value, out nint module) || module == IntPtr.Zero)
        {
            Log($"compute pipeline {id.Value}: shader {desc.Shader.Value} missing");
            return;
        }
        nint pipelineLayout = CreatePipelineLayout(desc.BindGroupLayouts);
        byte[] entry = Encoding.UTF8.GetBytes(desc.EntryPoint);
        fixed (byte* name = entry)
        {
            var d = new WGPUComputePipelineDescriptor
            {
                layout = pipelineLayout,
                compute = new WGPUComputeState { module = module, entryPoint = View(name, entry.Length) }
            };
            // The handle is stored even when creation returned zero, and unlike render pipelines
            // nothing is logged.
            _computePipelines[id.Value] = WgpuNativeMethods.wgpuDeviceCreateComputePipeline(_device, (IntPtr)(&d));
        }
        if (pipelineLayout != IntPtr.Zero) WgpuNativeMethods.wgpuPipelineLayoutRelease(pipelineLayout);
    }

    /// <summary>
    /// Copies mip 0 of a texture into a mappable buffer, waits for the map and returns
    /// the texels row by row without the copy's 256-byte row padding.
    /// </summary>
    public unsafe byte[] ReadTexturePixels(TextureId id, int width, int height, TimeSpan timeout)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A lost device throws before any buffer is created.
        ThrowIfDeviceLost();
        if (!IsNativeReady)
            throw new InvalidOperationException("ReadTexturePixels needs a native device; attach a surface or call InitializeHeadless first.");
        if (!_textures.TryGetValue(id.Value, out nint texture) || texture == IntPtr.Zero)
            throw new ArgumentException($"Texture {id.Value} does not exist on this device.", nameof(id));

        TextureFormat format = _textureFormats[id.Value];
        int rowBytes = TextureFormatInfo.MipBytesPerRow(format, width);
        int rows = TextureFormatInfo.MipRowsPerImage(format, height);
        // Rows are rounded up to a multiple of 256 for the copy. A 400-byte row gives (400 + 255)
        // & ~255 = 512.
        int paddedRow = (rowBytes + 255) & ~255;
        // The size is computed in ulong so that a large padded row times the row count cannot
        // overflow int.
        ulong size = (ulong)paddedRow * (ulong)rows;

        // The buffer must be both a copy destination and mappable for reading.
        var bufferDesc = new WGPUBufferDescriptor { usage = WGPUBufferUsage.MapRead | WGPUBufferUsage.CopyDst, size = size };
        nint buffer = WgpuNativeMethods.wgpuDeviceCreateBuffer(_device, (IntPtr)(&bufferDesc));
        if (buffer == IntPtr.Zero)
            throw new InvalidOperationException("ReadTexturePixels could not create its readback buffer.");
        // The finally releases the buffer on every path, including the timeout and mapping
        // exceptions.
        try
        {
            // With the other fields left at default, the copy starts at mip 0 and origin 0.
            var src = new WGPUTexelCopyTextureInfo { texture = texture, aspect = WGPUTextureAspect.All };
            var dst = new WGPUTexelCopyBufferInfo
            {
                layout = new WGPUTexelCopyBufferLayout { bytesPerRow = (uint)paddedRow, rowsPerImage = (uint)rows },
                buffer = buffer
            };
            // The extent comes from the caller's width and height, not from the texture's recorded
            // size.
            var extent = new WGPUExtent3D { width = (uint)width, height = (uint)height, depthOrArrayLayers = 1 };
            nint encoder = WgpuNativeMethods.wgpuDeviceCreateCommandEncoder(_device, IntPtr.Zero);
            WgpuNativeMethods.wgpuCommandEncoderCopyTextureToBuffer(encoder, (IntPtr)(&src), (IntPtr)(&dst), (IntPtr)(&extent));
            nint commands = WgpuNativeMethods.wgpuCommandEncoderFinish(encoder, IntPtr.Zero);
            // The copy is submitted before the map request, so the map covers the copied data.
            WgpuNativeMethods.wgpuQueueSubmit(_queue, 1, (IntPtr)(&commands));
            WgpuNativeMethods.wgpuCommandBufferRelease(commands);
            WgpuNativeMethods.wgpuCommandEncoderRelease(encoder);

            delegate* unmanaged[Cdecl]<int, WGPUStringView, IntPtr, IntPtr, void> onMapped = &OnBufferMapped;
            long generation = _callbacks.Begin(WgpuCallbackOperation.BufferMap);
            WgpuNativeMethods.wgpuBufferMapAsync(buffer, WGPUMapMode.Read, 0, (nuint)size, new WGPUBufferMapCallbackInfo
            {
                mode = WGPUCallbackMode.AllowProcessEvents,
                callback = (IntPtr)onMapped,
                userdata1 = _callbacks.Token,
                userdata2 = (IntPtr)generation
            });
            // Readback waits for the caller's timeout rather than the bring-up timeout.
            var mapped = AwaitCallback(WgpuCallbackOperation.BufferMap, generation, timeout);
            if (!mapped.Completed)
                throw new TimeoutException($"ReadTexturePixels: texture {id.Value} was not mapped within {timeout}.");
            if (mapped.Status != WGPUMapAsyncStatus.Success)
                throw new InvalidOperationException($"ReadTexturePixels: mapping failed: {mapped.Message}");

            nint data = WgpuNativeMethods.wgpuBufferGetMappedRange(buffer, 0, (nuint)size);
            if (data == IntPtr.Zero)
                throw new InvalidOperationException("ReadTexturePixels: the mapped range is unavailable.");
            // The result keeps only the unpadded bytes: 10 rows of 400 bytes give 4000 bytes out
            // of a 5120-byte buffer.
            var pixels = new byte[rowBytes * rows];
            for (int y = 0; y < rows; y++)
                new ReadOnlySpan<byte>((byte*)data + (long)y * paddedRow, rowBytes).CopyTo(pixels.AsSpan(y * rowBytes));
            WgpuNativeMethods.wgpuBufferUnmap(buffer);
            return pixels;
        }
        finally
        {
            WgpuNativeMethods.wgpuBufferRelease(buffer);
        }
    }
}
