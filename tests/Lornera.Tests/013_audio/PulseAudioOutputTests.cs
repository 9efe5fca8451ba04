using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Lornera.Engine.Audio;
using Lornera.Engine.Audio.Backends.PulseAudio;
using static Lornera.Tests.Audio.AudioTestSignals;

namespace Lornera.Tests.Audio;

/// <summary>
/// Plays the mix through libpulse-simple into a PulseAudio server the test starts itself (Debian's pulseaudio,
/// installed by .ci/run) with one null sink, and reads the sound back from that sink's monitor.
/// It sets PULSE_SERVER in the C environment, which libpulse reads with DISPLAY, so it shares a collection with the
/// window tests that set DISPLAY: setenv while another thread's native code calls getenv is not safe.
/// </summary>
[Collection("C environment")]
public class PulseAudioOutputTests
{
    // A pulseaudio server with one null sink, listening on the unix socket it is given.
    private static Process StartServer(string dir, string socket)
    {
        // No default config, no daemon, no idle exit and no pid file. There is one 48 kHz stereo
        // null sink, and the socket allows anonymous access so no cookie is needed.
        var start = new ProcessStartInfo("pulseaudio",
            "-n --daemonize=no --exit-idle-time=-1 --use-pid-file=no --log-target=stderr "
            + "-L \"module-null-sink sink_name=lornera rate=48000 channels=2\" "
            + $"-L \"module-native-protocol-unix socket={socket} auth-anonymous=1\"")
        { RedirectStandardError = true, WorkingDirectory = dir };
        // HOME and the runtime directory point at the temp dir so this server keeps its files
        // there, apart from any user server.
        start.Environment["HOME"] = dir;
        start.Environment["XDG_RUNTIME_DIR"] = dir;
        var server = Process.Start(start)!;
        // Redirected stderr must be drained, or a full pipe stalls the server when it logs.
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        return server;
    }

    [Fact]
    public void MixPlaysIntoANullSinkAndComesBackFromItsMonitor()
    {
        string dir = Directory.CreateTempSubdirectory("lornera-pulse").FullName;
        string socket = Path.Combine(dir, "native");
        using var server = StartServer(dir, socket);
        // Overwrite is 1, so a value left by an earlier test is replaced.
        setenv("PULSE_SERVER", "unix:" + socket, 1);
        try
        {
            // The socket file appears at bind(), a moment before pulseaudio listens on it: wait until it takes a connection.
            var watch = Stopwatch.StartNew();
            bool listening;
            while (!(listening = Accepts(socket)) && watch.Elapsed < TimeSpan.FromSeconds(15)) Thread.Sleep(20);
            Assert.True(listening, "pulseaudio did not open its socket");

            var device = new MixerAudioDevice(48000);
            // The tone loops so it lasts however long the read loop runs.
            device.Play(device.LoadClip(new AudioClipData(Sine(1000, 1), 1, 48000)), 1f, loop: true);
            using var monitor = new MonitorRecorder("unix:" + socket, "lornera.monitor");
            using var output = SystemAudio.CreateOutput();
            output.Start(device);
            // Active means the real PulseAudio output was opened, not the pump fallback.
            Assert.True(output is PulseSimpleAudioOutput { Active: true });

            // Read until a tenth of a second holds the tone throughout, at most ten seconds. The server keeps only
            // about 0.1 s of the stream, so on a loaded machine the output thread can miss its turn and the sink plays
            // a stretch of silence; a block with such a gap has a phase jump that moves the spectrum's peak.
            var block = new float[4800 * 2];
            float[] heard = Array.Empty<float>();
            // 100 reads of 0.1 s each give the ten-second limit.
            for (int i = 0; i < 100 && heard.Length == 0; i++)
            {
                monitor.Read(block);
                if (HoldsToneThroughout(block)) heard = (float[])block.Clone();
            }
            output.Stop();
            Assert.NotEmpty(heard);
            var analysis = AudioAnalyzer.Analyze(new AudioClipData(heard, 2, 48000));
            Assert.InRange(analysis.DominantFrequencyHz!.Value, 990, 1010);
            Assert.InRange(analysis.SamplePeak, 0.45, 0.55); // a flat voice at volume 1 plays the 0.5 tone at its own level
        }
        finally
        {
            // The variable is cleared before the server dies. The process must exit before its
            // directory and socket are deleted.
            unsetenv("PULSE_SERVER");
            server.Kill();
            server.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void WithoutAServerTheMixStillRunsOnThePump()
    {
        // The path does not exist, so connecting fails and the output must fall back to the pump.
        setenv("PULSE_SERVER", "unix:/nonexistent/lornera/native", 1);
        try
        {
            var device = new MixerAudioDevice(48000);
            device.Play(device.LoadClip(new AudioClipData(Sine(440, 0.05), 1, 48000)));
            using var output = SystemAudio.CreateOutput();
            output.Start(device);
            var watch = Stopwatch.StartNew();
            while (device.ActiveVoiceCount > 0 && watch.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(10);
            Assert.False(output is PulseSimpleAudioOutput { Active: true });
            Assert.Equal(0, device.ActiveVoiceCount);
        }
        finally { unsetenv("PULSE_SERVER"); }
    }

    [Fact]
    public void WhenTheServerGoesAwayTheMixCarriesOnOnThePump()
    {
        string dir = Directory.CreateTempSubdirectory("lornera-pulse").FullName;
        string socket = Path.Combine(dir, "native");
        using var server = StartServer(dir, socket);
        setenv("PULSE_SERVER", "unix:" + socket, 1);
        try
        {
            var watch = Stopwatch.StartNew();
            while (!Accepts(socket) && watch.Elapsed < TimeSpan.FromSeconds(15)) Thread.Sleep(20);
            var device = new MixerAudioDevice(48000);
            using var output = SystemAudio.CreateOutput();
            output.Start(device);
            Assert.True(output is PulseSimpleAudioOutput { Active: true });

            // The server dies only after the output is confirmed active, so the test covers losing
            // a live connection.
            server.Kill();
            server.WaitForExit();
            device.Play(device.LoadClip(new AudioClipData(Sine(440, 0.5), 1, 48000)));
            watch.Restart();
            while (device.ActiveVoiceCount > 0 && watch.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(10);
            Assert.False(output is PulseSimpleAudioOutput { Active: true });
            Assert.Equal(0, device.ActiveVoiceCount);
        }
        finally
        {
            unsetenv("PULSE_SERVER");
            // The server was usually killed already in the try block.
            if (!server.HasExited) server.Kill();
            server.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>Every 10 ms of both channels carries the 0.5 tone (RMS 0.354): no silent stretch longer than ~3 ms.</summary>
    private static bool HoldsToneThroughout(float[] stereo)
    {
        // Steps of 480 frames are 10 ms. A 3 ms gap leaves RMS 0.354 × √0.7 ≈ 0.296, which falls
        // below 0.3.
        for (int from = 0; from < stereo.Length / 2; from += 480)
            if (Rms(stereo, 0, from, from + 480) < 0.3 || Rms(stereo, 1, from, from + 480) < 0.3) return false;
        return true;
    }

    private static bool Accepts(string path)
    {
        // Connecting, not checking the file, shows that the server is listening.
        using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try { probe.Connect(new UnixDomainSocketEndPoint(path)); return true; }
        catch (SocketException) { return false; }
    }

    [DllImport("libc.so.6")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc.so.6")] private static extern int unsetenv(string name);

    /// <summary>A PulseAudio record stream on a source (here the null sink's monitor), float32 stereo at 48 kHz.</summary>
    private sealed class MonitorRecorder : IDisposable
    {
        private readonly nint _stream;

        public MonitorRecorder(string server, string source)
        {
            // Format 5 is libpulse's float32 little-endian format.
            var spec = new SampleSpec { Format = 5, Rate = 48000, Channels = 2 };
            // uint.MaxValue leaves a field to the server's default. The fragment is 4800 frames ×
            // 2 channels × 4 bytes, one 0.1 s block.
            var attr = new BufferAttr { MaxLength = uint.MaxValue, TLength = uint.MaxValue, PreBuf = uint.MaxValue, MinReq = uint.MaxValue, FragSize = 4800 * 8 };
            // Direction 2 is a record stream, and a null channel map takes the default.
            _stream = pa_simple_new(server, "lornera-test", 2, source, "monitor", ref spec, 0, ref attr, out int error);
            Assert.True(_stream != 0, $"record stream refused (pulse error {error})");
        }

        public void Read(float[] buffer)
        {
            unsafe
            {
                // The length is in bytes, 4 per float, and pa_simple_read blocks until the buffer
                // is full.
                fixed (float* p = buffer) Assert.Equal(0, pa_simple_read(_stream, (nint)p, (nuint)(buffer.Length * 4), out _));
            }
        }

        public void Dispose() => pa_simple_free(_stream);

        /// <summary>
        /// The field order and widths match libpulse's C structs, with channels as a single byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct SampleSpec { public int Format; public uint Rate; public byte Channels; }
        [StructLayout(LayoutKind.Sequential)] private struct BufferAttr { public uint MaxLength, TLength, PreBuf, MinReq, FragSize; }

        [DllImport("libpulse-simple.so.0")]
        private static extern nint pa_simple_new(string server, string name, int dir, string dev, string streamName,
            ref SampleSpec spec, nint map, ref BufferAttr attr, out int error);
        [DllImport("libpulse-simple.so.0")] private static extern int pa_simple_read(nint s, nint data, nuint bytes, out int error);
        [DllImport("libpulse-simple.so.0")] private static extern void pa_simple_free(nint s);
    }
}
