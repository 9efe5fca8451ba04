/*
 * Declares source-generated P/Invoke bindings to the wgpu-native C library and finds that library
 * at run time. Every binding names the library "wgpu_native". IsAvailable loads a copy by trying
 * several file names and then an app-local runtimes folder. It then registers an import resolver
 * so the bindings use the handle it found. Handles and descriptors cross the boundary as raw nint
 * pointers, so callers build descriptor memory themselves and pair each create or request call
 * with its matching release call.
 */
using System.Runtime.InteropServices;

namespace Lornera.Engine.Graphics.Backends.WgpuNative;

internal static partial class WgpuNativeMethods
{
    /// <summary>
    /// Logical name used by every LibraryImport below and also compared inside the resolver in
    /// IsAvailable, so both uses must keep the same string.
    /// </summary>
    private const string Lib = "wgpu_native";
    /// <summary>
    /// OS handle of the loaded library. A nonzero value means a load succeeded, and it is the value
    /// the resolver returns for Lib.
    /// </summary>
    private static nint _handle;
    /// <summary>
    /// Ensures the resolver is registered only once, because the runtime allows an assembly to
    /// register a single import resolver and refuses a second one.
    /// </summary>
    private static bool _resolverInstalled;

    /// <summary>
    /// Descriptor is a pointer to a caller-built native descriptor struct. The returned instance
    /// handle is paired with wgpuInstanceRelease.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial nint wgpuCreateInstance(nint descriptor);
    [LibraryImport(Lib)]
    internal static partial void wgpuInstanceRelease(nint instance);
    [LibraryImport(Lib)]
    internal static partial void wgpuSetLogCallback(nint callback, nint userdata);
    [LibraryImport(Lib)]
    internal static partial void wgpuSetLogLevel(int level);
    [LibraryImport(Lib)]
    internal static partial uint wgpuGetVersion();

    /// <summary>
    /// The callback info struct is passed by value, so the function pointer and userdata inside it
    /// must stay valid until the callback runs.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial ulong wgpuInstanceRequestAdapter(nint instance, nint options, WGPURequestAdapterCallbackInfo callbackInfo);
    [LibraryImport(Lib)]
    internal static partial ulong wgpuAdapterRequestDevice(nint adapter, nint descriptor, WGPURequestDeviceCallbackInfo callbackInfo);
    [LibraryImport(Lib)]
    internal static partial uint wgpuAdapterHasFeature(nint adapter, int feature);
    [LibraryImport(Lib)]
    internal static partial void wgpuInstanceProcessEvents(nint instance);
    [LibraryImport(Lib)]
    internal static partial void wgpuAdapterRelease(nint adapter);

    /// <summary>
    /// capabilities points to caller-allocated memory that the call fills. The arrays it receives
    /// are freed with wgpuSurfaceCapabilitiesFreeMembers, which takes the filled struct by value.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial int wgpuSurfaceGetCapabilities(nint surface, nint adapter, nint capabilities);
    [LibraryImport(Lib)]
    internal static partial void wgpuSurfaceCapabilitiesFreeMembers(WGPUSurfaceCapabilities capabilities);
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceGetQueue(nint device);
    [LibraryImport(Lib)]
    internal static partial ulong wgpuDeviceGetLostFuture(nint device);
    [LibraryImport(Lib)]
    internal static partial void wgpuDeviceRelease(nint device);
    [LibraryImport(Lib)]
    internal static partial void wgpuQueueRelease(nint queue);

    /// <summary>
    /// Each create call takes a device handle and a pointer to a native descriptor that the caller
    /// builds and keeps alive for the call. Each returned handle has a matching release call below.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateBuffer(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateTexture(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateSampler(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateShaderModule(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateRenderPipeline(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateBindGroup(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateBindGroupLayout(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreatePipelineLayout(nint device, nint descriptor);

    [LibraryImport(Lib)]
    internal static partial void wgpuBufferRelease(nint buffer);
    [LibraryImport(Lib)]
    internal static partial void wgpuTextureRelease(nint texture);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPipelineRelease(nint pipeline);
    [LibraryImport(Lib)]
    internal static partial void wgpuSamplerRelease(nint sampler);
    [LibraryImport(Lib)]
    internal static partial void wgpuShaderModuleRelease(nint module);
    [LibraryImport(Lib)]
    internal static partial void wgpuBindGroupRelease(nint bindGroup);
    [LibraryImport(Lib)]
    internal static partial void wgpuBindGroupLayoutRelease(nint bindGroupLayout);
    [LibraryImport(Lib)]
    internal static partial void wgpuPipelineLayoutRelease(nint pipelineLayout);

    /// <summary>
    /// data must point to at least size bytes that stay fixed in memory for the whole call.
    /// </summary>
    [LibraryImport(Lib)]
    internal static unsafe partial void wgpuQueueWriteBuffer(nint queue, nint buffer, ulong bufferOffset, void* data, nuint size);
    [LibraryImport(Lib)]
    internal static unsafe partial void wgpuQueueWriteTexture(nint queue, nint destination, void* data, nuint dataSize, nint dataLayout, nint writeSize);
    /// <summary>
    /// commands points to an array of commandCount command-buffer handles, such as those returned
    /// by wgpuCommandEncoderFinish.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial void wgpuQueueSubmit(nint queue, nuint commandCount, nint commands);

    // Readback support (texture → buffer copy + map).
    [LibraryImport(Lib)]
    internal static partial void wgpuCommandEncoderCopyTextureToBuffer(nint encoder, nint source, nint destination, nint copySize);
    /// <summary>
    /// Maps a readback buffer. mode is a bit mask, and the callback signals completion. After that,
    /// wgpuBufferGetMappedRange exposes the bytes, and wgpuBufferUnmap must be called before the
    /// GPU uses the buffer again.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial ulong wgpuBufferMapAsync(nint buffer, ulong mode, nuint offset, nuint size, WGPUBufferMapCallbackInfo callbackInfo);
    [LibraryImport(Lib)]
    internal static partial nint wgpuBufferGetMappedRange(nint buffer, nuint offset, nuint size);
    [LibraryImport(Lib)]
    internal static partial void wgpuBufferUnmap(nint buffer);
    /// <summary>
    /// wait is a native boolean passed as a uint, where nonzero asks the call to block until
    /// submitted work completes.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial uint wgpuDevicePoll(nint device, uint wait, nint wrappedSubmissionIndex);

    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateCommandEncoder(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuCommandEncoderBeginRenderPass(nint encoder, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial nint wgpuCommandEncoderFinish(nint encoder, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderSetPipeline(nint pass, nint pipeline);
    /// <summary>
    /// dynamicOffsets points to dynamicOffsetCount 32-bit offsets, one for each dynamic binding in
    /// the group.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderSetBindGroup(nint pass, uint groupIndex, nint group, nuint dynamicOffsetCount, nint dynamicOffsets);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderSetVertexBuffer(nint pass, uint slot, nint buffer, ulong offset, ulong size);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderSetIndexBuffer(nint pass, nint buffer, uint format, ulong offset, ulong size);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderSetViewport(nint pass, float x, float y, float width, float height, float minDepth, float maxDepth);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderSetScissorRect(nint pass, uint x, uint y, uint width, uint height);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderDraw(nint pass, uint vertexCount, uint instanceCount, uint firstVertex, uint firstInstance);
    /// <summary>
    /// baseVertex is signed because it is added to each index read from the index buffer and may
    /// move it backwards.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderDrawIndexed(nint pass, uint indexCount, uint instanceCount, uint firstIndex, int baseVertex, uint firstInstance);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderEnd(nint pass);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderDrawIndirect(nint pass, nint indirectBuffer, ulong indirectOffset);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderDrawIndexedIndirect(nint pass, nint indirectBuffer, ulong indirectOffset);

    [LibraryImport(Lib)]
    internal static partial nint wgpuInstanceCreateSurface(nint instance, nint descriptor);
    /// <summary>
    /// Surfaces go through a cycle of configure, get current texture, create a view, render, and
    /// present, and they are unconfigured before release.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial void wgpuSurfaceConfigure(nint surface, nint config);
    [LibraryImport(Lib)]
    internal static partial void wgpuSurfaceGetCurrentTexture(nint surface, nint surfaceTextureOut);
    [LibraryImport(Lib)]
    internal static partial nint wgpuTextureCreateView(nint texture, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial void wgpuTextureViewRelease(nint view);
    [LibraryImport(Lib)]
    internal static partial void wgpuSurfacePresent(nint surface);
    [LibraryImport(Lib)]
    internal static partial void wgpuSurfaceUnconfigure(nint surface);
    [LibraryImport(Lib)]
    internal static partial void wgpuSurfaceRelease(nint surface);
    [LibraryImport(Lib)]
    internal static partial void wgpuCommandEncoderRelease(nint encoder);
    [LibraryImport(Lib)]
    internal static partial void wgpuRenderPassEncoderRelease(nint pass);

    // Compute.
    [LibraryImport(Lib)]
    internal static partial nint wgpuDeviceCreateComputePipeline(nint device, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial void wgpuComputePipelineRelease(nint pipeline);
    [LibraryImport(Lib)]
    internal static partial nint wgpuCommandEncoderBeginComputePass(nint encoder, nint descriptor);
    [LibraryImport(Lib)]
    internal static partial void wgpuComputePassEncoderSetPipeline(nint pass, nint pipeline);
    [LibraryImport(Lib)]
    internal static partial void wgpuComputePassEncoderSetBindGroup(nint pass, uint groupIndex, nint group, nuint dynamicOffsetCount, nint dynamicOffsets);
    [LibraryImport(Lib)]
    internal static partial void wgpuComputePassEncoderDispatchWorkgroups(nint pass, uint x, uint y, uint z);
    [LibraryImport(Lib)]
    internal static partial void wgpuComputePassEncoderEnd(nint pass);
    [LibraryImport(Lib)]
    internal static partial void wgpuComputePassEncoderRelease(nint pass);

    // CommandBuffer.
    [LibraryImport(Lib)]
    internal static partial void wgpuCommandBufferRelease(nint commandBuffer);

    /// <summary>
    /// Returns true once a copy of wgpu-native is loaded and the resolver is in place. Calls made
    /// before this succeeds get the runtime's default probing for Lib.
    /// </summary>
    internal static bool IsAvailable()
    {
        // With a cached handle, later calls return at once without probing again.
        if (_handle != 0) return true;

        // Try standard lookup, then alongside the app (runtimes layout).
        string[] candidates = [Lib, "libwgpu_native.so", "wgpu_native.dll", "libwgpu_native.dylib"];
        // Names are tried in order, and the first nonzero handle stops the loop. The bare name
        // uses the platform's normal search, and the other names cover each OS's file naming.
        foreach (string c in candidates)
        {
            // Exceptions from a failed probe are swallowed so one bad candidate does not end the
            // search. TryLoad also sets _handle back to zero when it fails.
            try { if (NativeLibrary.TryLoad(c, out _handle) && _handle != 0) break; }
            catch { /* try next */ }
        }

        if (_handle == 0)
        {
            // Fall back to runtimes/<rid>/native/<lib> next to the app.
            string rid = RuntimeInformation.RuntimeIdentifier;
            // Only the current OS's file name is tried here. For example, on linux-x64 the path
            // becomes <base>/runtimes/linux-x64/native/libwgpu_native.so.
            string fileName = OperatingSystem.IsWindows() ? "wgpu_native.dll"
                : OperatingSystem.IsMacOS() ? "libwgpu_native.dylib" : "libwgpu_native.so";
            string next = Path.Combine(AppContext.BaseDirectory, "runtimes", rid, "native", fileName);
            // The existence check skips a load attempt for a missing file, and any load error
            // leaves _handle at zero.
            try { if (File.Exists(next)) NativeLibrary.TryLoad(next, out _handle); }
            catch { }
        }

        // false tells the caller that no copy of the library could be loaded by any route above.
        if (_handle == 0) return false;
        if (!_resolverInstalled)
        {
            // The resolver answers only for Lib and returns zero for every other name, which
            // passes those names to the default lookup.
            NativeLibrary.SetDllImportResolver(typeof(WgpuNativeMethods).Assembly,
                (string lib, System.Reflection.Assembly _, DllImportSearchPath? _) => lib == Lib ? _handle : 0);
            _resolverInstalled = true;
        }
        return true;
    }
}
