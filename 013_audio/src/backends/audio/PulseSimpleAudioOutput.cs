/*
 * Plays a render source through the PulseAudio simple API. Start builds a float32 stereo sample
 * spec, opens a playback stream and runs a background thread that repeatedly renders one block
 * into a pinned buffer and writes it to the server. If no server answers or a write fails, mixing
 * continues on a ThreadedAudioPump, so game audio state still advances without sound.
 * PulseSimpleNative loads the library once and maps its import name to that handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lornera.Engine.Audio.Backends.PulseAudio;

/// <summary>
/// Pulse via libpulse-simple. 1024-frame blocks by default, 32-bit float stereo @ source rate, written from a background thread.
/// </summary>
public sealed class PulseSimpleAudioOutput : IAudioOutput
{
    private readonly int _blockFrames;

    public bool Active { get; private set; }

    private Thread? _thread;
    private volatile bool _run;
    private IAudioRenderSource? _source;
    private nint _pa;
    private nint _spec;
    private nint _err;
    private float[] _buf = Array.Empty<float>();
    private GCHandle _bufPin;
    private ThreadedAudioPump? _fallback;

    public PulseSimpleAudioOutput(int blockFrames = 1024)
    {
        // Blocks below 64 frames are raised to 64, so a request for 16 becomes 64.
        _blockFrames = Math.Max(64, blockFrames);
    }

    public static bool IsAvailable() => OperatingSystem.IsLinux() && PulseSimpleNative.TryLoad();

    public void Start(IAudioRenderSource source)
    {
        // Stopping first releases any stream, thread and buffers from an earlier Start, so Start
        // can be called again.
        Stop();
        _source = source ?? throw new ArgumentNullException(nameof(source));
        if (!IsAvailable())
        {
            // Without the library nothing is started and Active stays false.
            return;
        }

        // Laid out as pa_sample_spec: a 4-byte format, a 4-byte rate and a 1-byte channel count,
        // padded to 12 bytes; 2 channels means interleaved stereo.
        var spec = Marshal.AllocHGlobal(12);
        Marshal.WriteInt32(spec, 0, PulseSimpleNative.PA_SAMPLE_FLOAT32LE);
        Marshal.WriteInt32(spec, 4, source.SampleRate);
        Marshal.WriteByte(spec, 8, 2);
        _spec = spec;
        _err = Marshal.AllocHGlobal(4);
        var name = Marshal.StringToCoTaskMemUTF8("Lornera");
        var stream = Marshal.StringToCoTaskMemUTF8("game-audio");
        try
        {
            _pa = PulseSimpleNative.pa_simple_new(0, name, PulseSimpleNative.PA_STREAM_PLAYBACK, 0, stream, spec, 0, 0, _err);
        }
        finally
        {
            Marshal.FreeCoTaskMem(name);
            Marshal.FreeCoTaskMem(stream);
        }
        if (_pa == 0)
        {
            // No server answered: keep the mix running (voices finish, music advances) on the plain pump.
            Cleanup();
            _fallback = new ThreadedAudioPump(_blockFrames);
            _fallback.Start(source);
            return;
        }

        _buf = new float[_blockFrames * 2];
        // Pinned so the address handed to pa_simple_write stays fixed even when the GC moves
        // objects.
        _bufPin = GCHandle.Alloc(_buf, GCHandleType.Pinned);
        Active = true;
        _run = true;
        _thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = "lornera-pulse",
        };
        _thread.Start();
    }

    private void Loop()
    {
        // Fields are copied to locals once, since Stop zeroes them if this thread outlives its
        // join timeout.
        var src = _source!;
        var pa = _pa;
        var pe = _err;
        var ptr = _bufPin.AddrOfPinnedObject();
        // Two channels of 4-byte floats, so 1024 frames give 1024 × 2 × 4 = 8192 bytes per write.
        var bytes = (nuint)(_blockFrames * 2 * 4);
        var span = _buf.AsSpan(0, _blockFrames * 2);
        while (_run)
        {
            src.Render(span, _blockFrames);
            // The write blocks until the server takes the data, which paces rendering to playback
            // speed.
            if (PulseSimpleNative.pa_simple_write(pa, ptr, bytes, pe) < 0)
            {
                // A failure after Stop cleared _run comes from the stream being torn down, so no
                // fallback is started then.
                if (_run)
                {
                    // Stream lost: keep the mix running on the plain pump.
                    Active = false;
                    _fallback = new ThreadedAudioPump(_blockFrames);
                    _fallback.Start(src);
                }
                break;
            }
        }
    }

    public void Stop()
    {
        _run = false;
        var t = _thread;
        _thread = null;
        // Native memory is freed only after the loop has exited and can no longer touch it.
        if (t is null || t.Join(2000))
        {
            if (_pa != 0)
            {
                PulseSimpleNative.pa_simple_free(_pa);
                _pa = 0;
            }
            Cleanup();
        }
        else
        {
            // The thread may still be inside a write, so the pointers are dropped without being
            // freed.
            _pa = 0;
            _spec = 0;
            _err = 0;
            _bufPin = default;
        }
        _fallback?.Stop();
        _fallback = null;
        Active = false;
    }

    private void Cleanup()
    {
        if (_bufPin.IsAllocated) _bufPin.Free();
        if (_spec != 0) { Marshal.FreeHGlobal(_spec); _spec = 0; }
        if (_err != 0) { Marshal.FreeHGlobal(_err); _err = 0; }
    }

    public void Dispose() => Stop();
}

internal static class PulseSimpleNative
{
    private const string Lib = "pulse-simple";
    public const int PA_STREAM_PLAYBACK = 1;
    public const int PA_SAMPLE_FLOAT32LE = 5;

    [DllImport(Lib)]
    public static extern nint pa_simple_new(
        nint server, nint name, int dir, nint dev, nint streamName, nint ss, nint map, nint attr, nint error);

    [DllImport(Lib)]
    public static extern int pa_simple_write(nint s, nint data, nuint bytes, nint error);

    [DllImport(Lib)]
    public static extern int pa_simple_drain(nint s, nint error);

    [DllImport(Lib)]
    public static extern int pa_simple_flush(nint s, nint error);

    [DllImport(Lib)]
    public static extern void pa_simple_free(nint s);

    private static int _state;
    private static readonly object _gate = new();
    private static nint _handle;

    public static bool TryLoad()
    {
        lock (_gate)
        {
            // _state caches the outcome (0 untried, 1 loaded, -1 failed), so loading is attempted
            // only once per process.
            if (_state != 0) return _state == 1;
            try
            {
                // The resolver makes every DllImport of Lib in this assembly bind to the handle
                // loaded below.
                NativeLibrary.SetDllImportResolver(typeof(PulseSimpleNative).Assembly, Resolve);
                // Pulse needs the soname — on many distros only libpulse-simple.so.0 exists
                foreach (var name in new[] { "libpulse-simple.so.0", "libpulse-simple.so", Lib })
                {
                    if (NativeLibrary.TryLoad(name, out _handle) && _handle != 0)
                    {
                        _state = 1;
                        return true;
                    }
                }
            }
            catch
            {
                // resolver may only be settable once
            }

            _state = -1;
            return false;
        }
    }

    private static nint Resolve(string lib, System.Reflection.Assembly asm, System.Runtime.InteropServices.DllImportSearchPath? path)
    {
        // Returning 0 lets the runtime use its default probing for other names, or when nothing
        // was loaded.
        if (lib != Lib) return 0;
        if (_handle != 0) return _handle;
        return 0;
    }
}
