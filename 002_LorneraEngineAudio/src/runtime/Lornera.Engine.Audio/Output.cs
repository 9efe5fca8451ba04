using System.Diagnostics;

namespace Lornera.Engine.Audio;

/// <summary>Headless-test output: the host can render blocks via the mixer directly,
/// or call AudioRenderer for the same numbers as batches.</summary>
public sealed class NullAudioOutput : IAudioOutput
{
    /// <summary>
    /// Starts no thread and never calls Render.
    /// </summary>
    public void Start(IAudioRenderSource source) { }
    public void Stop() { }
    public void Dispose() { }
}

/// <summary>Pull-based pump thread that calls the mixer ahead of a user-provided sink
/// at the declared block cadence. Sink receives interleaved stereo PCM. The platform
/// supplies the device wiring; this core class owns the timing + block hand-off.</summary>
public sealed class ThreadedAudioPump : IAudioOutput
{
    private readonly int _blockFrames;
    private readonly Action<float[], int>? _sink;
    private Thread? _thread;
    private volatile bool _run;
    private IAudioRenderSource? _source;

    public ThreadedAudioPump(int blockFrames = 512, Action<float[], int>? sink = null)
    {
        // The minimum block size is 32 frames.
        _blockFrames = blockFrames < 32 ? 32 : blockFrames;
        _sink = sink;
    }

    public void Start(IAudioRenderSource source)
    {
        // Stopping first keeps a repeated Start from leaving two loops pulling from the source.
        Stop();
        _source = source;
        _run = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "lornera-audio" };
        _thread.Start();
    }

    private void Loop()
    {
        // The source is read once per thread, so reassigning _source later does not affect a
        // running loop.
        var src = _source!;
        var buf = new float[_blockFrames * 2];
        double blockSecs = (double)_blockFrames / src.SampleRate;
        var sw = Stopwatch.StartNew();
        double sleepDebt = 0;
        while (_run)
        {
            src.Render(buf, _blockFrames);
            _sink?.Invoke(buf, _blockFrames);
            // The deadline accumulates in ideal block time, so render and sleep jitter do not
            // compound. Example: 512 frames at 48 kHz is about 10.67 ms per block.
            sleepDebt += blockSecs;
            double remaining = (sleepDebt - sw.Elapsed.TotalSeconds) * 1000.0;
            // Sleeps only when more than 1 ms ahead. When more than 100 ms behind, the schedule
            // restarts from now instead of rendering back-to-back to catch up.
            if (remaining > 1.0) Thread.Sleep((int)remaining);
            else if (remaining < -100) sleepDebt = sw.Elapsed.TotalSeconds; // host stalled — re-anchor.
        }
    }

    public void Stop()
    {
        _run = false;
        // Waits at most 250 ms for the loop to observe _run = false.
        _thread?.Join(250);
        _thread = null;
    }

    public void Dispose() => Stop();
}

public static class AudioRenderer
{
    /// <summary>Render `totalFrames` of mixer output into one interleaved stereo array.</summary>
    public static float[] RenderInterleaved(IAudioRenderSource source, int totalFrames, int blockFrames = 512)
    {
        if (totalFrames < 0) totalFrames = 0;
        var dest = new float[totalFrames * 2];
        var buf = new float[blockFrames * 2];
        int rendered = 0;
        while (rendered < totalFrames)
        {
            // The last chunk may be shorter than blockFrames.
            int chunk = Math.Min(blockFrames, totalFrames - rendered);
            source.Render(buf, chunk);
            Array.Copy(buf, 0, dest, rendered * 2, chunk * 2);
            rendered += chunk;
        }
        return dest;
    }

    public static byte[] RenderToWav(IAudioRenderSource source, double seconds, int blockFrames = 512)
    {
        // Truncates toward zero: 1.5 s at 44.1 kHz is 66,150 frames, encoded as 16-bit stereo.
        int frames = (int)(seconds * source.SampleRate);
        var pcm = RenderInterleaved(source, frames, blockFrames);
        return WavDecoder.EncodePcm16(pcm, 2, source.SampleRate);
    }
}
