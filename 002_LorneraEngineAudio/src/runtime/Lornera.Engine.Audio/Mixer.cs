/*
 * Mixes pooled voices into an interleaved stereo block, one bus at a time. For each bus, Render
 * sums the active voices routed to it into a scratch buffer and runs the bus filter, then its
 * reverb. It then scales the result by bus gain times master and adds it to the output. A voice
 * plays either an in-memory clip, stepped by a fractional cursor with linear interpolation, or a
 * streaming clip. A stream is copied directly when rates match, or otherwise passed through a
 * two-frame interpolator whose state lives on the voice between blocks. A voice marks itself
 * inactive when a non-looping clip ends or a completed stream runs dry.
 */
using Lornera.Engine.Platform;

namespace Lornera.Engine.Audio;

/// <summary>One playing voice. Pooled and allocation-free; reset by the mixer when freed.</summary>
public sealed class AudioVoiceState
{
    public int Id;
    public AudioClipData Clip = AudioClipData.Silent;
    /// <summary>
    /// When this is non-null, the voice renders from the stream and Clip is ignored.
    /// </summary>
    public StreamingAudioClip? Stream;
    /// <summary>Sample-frame cursor into the clip (double for fractional-rate resampling).</summary>
    public double Cursor;
    public float Pitch = 1f;
    public float GainL = 1f;
    public float GainR = 1f;
    public int BusIndex;
    public bool Loop;
    public bool Active;
    /// <summary>
    /// Stream resampler state carried across blocks. StreamPhase is the fractional position between
    /// the current and next frames, and the Has flags say which of those two slots hold data.
    /// </summary>
    public double StreamPhase;
    public float StreamCurrentL;
    public float StreamCurrentR;
    public float StreamNextL;
    public float StreamNextR;
    public bool StreamHasCurrent;
    public bool StreamHasNext;

    /// <summary>
    /// Restores every field to its initial value, so a pooled voice carries no stream or
    /// interpolation state into its next use.
    /// </summary>
    public void Reset()
    {
        Id = 0;
        Clip = AudioClipData.Silent;
        Stream = null;
        Cursor = 0;
        Pitch = 1f;
        GainL = GainR = 1f;
        BusIndex = 0;
        Loop = false;
        Active = false;
        StreamPhase = 0;
        StreamCurrentL = StreamCurrentR = StreamNextL = StreamNextR = 0;
        StreamHasCurrent = StreamHasNext = false;
    }
}

public sealed class AudioMixer
{
    /// <summary>
    /// Bus 0 always exists, and voices with an out-of-range BusIndex are mixed into it.
    /// </summary>
    public readonly List<AudioBus> Buses = new() { new AudioBus("master") };
    public int OutputRate { get; }
    public float Master = 1f;

    /// <summary>
    /// The scratch arrays grow on demand and are reused, so Render allocates only when a block is
    /// larger than any before. One mixer must not render from two threads at once.
    /// </summary>
    private float[] _busScratch = Array.Empty<float>();
    private float[] _streamScratch = Array.Empty<float>();

    public AudioMixer(int outputRate = 48000)
    {
        // A rate below 1 falls back to 48000 rather than being clamped to 1.
        OutputRate = outputRate < 1 ? 48000 : outputRate;
    }

    public int AddBus(string name, float gain = 1f)
    {
        Buses.Add(new AudioBus(name, gain));
        return Buses.Count - 1;
    }

    /// Render every voice into the shared stereo accumulator, processing per-bus DSP
    /// in isolation. `stereo` is cleared before mixing.
    public void Render(IReadOnlyList<AudioVoiceState> voices, Span<float> stereo, int frames)
    {
        // Only the first frames·2 floats are cleared and written, so stereo must hold at least
        // that many.
        stereo.Slice(0, frames * 2).Clear();
        float master = Master < 0f ? 0f : Master;
        // Per-bus scratch (stereo, `frames` long). Grown lazily; reused across blocks.
        int scratchNeeded = frames * 2;
        if (_busScratch.Length < scratchNeeded) _busScratch = new float[scratchNeeded];
        var busLeft = _busScratch.AsSpan(0, scratchNeeded);

        // All voices are scanned once per bus, so the cost per block is buses × voices.
        for (int b = 0; b < Buses.Count; b++)
        {
            var bus = Buses[b];
            busLeft.Clear();
            bool any = false;
            for (int v = 0; v < voices.Count; v++)
            {
                var s = voices[v];
                if (!s.Active) continue;
                // The unsigned compare also catches negative indices and sends them to bus 0.
                var busIdx = (uint)s.BusIndex < (uint)Buses.Count ? s.BusIndex : 0;
                if (busIdx != b) continue;
                if (RenderVoice(s, busLeft, frames)) any = true;
            }
            // A bus that received no samples skips its effects, so its filter and reverb state
            // does not advance.
            if (!any) continue;

            var fl = bus.FilterLeft;
            // Effects run only when both the left and right instances are set; one side alone is
            // skipped.
            if (fl is not null)
            {
                var fr = bus.FilterRight;
                if (fr is not null)
                    for (int i = 0; i < frames; i++)
                    {
                        busLeft[i * 2] = fl.Process(busLeft[i * 2]);
                        busLeft[i * 2 + 1] = fr.Process(busLeft[i * 2 + 1]);
                    }
            }

            var revL = bus.ReverbLeft;
            if (revL is not null)
            {
                var revR = bus.ReverbRight;
                if (revR is not null)
                    for (int i = 0; i < frames; i++)
                    {
                        busLeft[i * 2] = revL.Process(busLeft[i * 2]);
                        busLeft[i * 2 + 1] = revR.Process(busLeft[i * 2 + 1]);
                    }
            }

            // Master was clamped to at least 0 above; bus gain is used as given.
            float busGain = bus.Gain * master;
            for (int i = 0; i < scratchNeeded; i++) stereo[i] += busLeft[i] * busGain;
        }
    }

    private bool RenderVoice(AudioVoiceState v, Span<float> dst, int frames)
    {
        var stream = v.Stream;
        if (stream is not null) return RenderStream(v, stream, dst, frames);

        var clip = v.Clip;
        // An empty clip deactivates the voice at once.
        int n = clip.Frames;
        if (n <= 0) { v.Active = false; return false; }
        // Source frames to advance per output frame. A 44,100 Hz clip on 48,000 Hz output at pitch
        // 1 steps 0.91875 frames each time.
        double ratio = (double)clip.SampleRate / OutputRate * AudioPlaybackRate.Sanitize(v.Pitch);
        double cur = v.Cursor;
        float gl = v.GainL, gr = v.GainR;
        bool wrote = false;

        for (int i = 0; i < frames; i++)
        {
            // Looping wraps by modulo, keeping any overshoot. Otherwise the voice stops and this
            // voice writes nothing more into the block.
            if (cur >= n)
            {
                if (v.Loop) cur %= n;
                else { v.Active = false; break; }
            }
            int i0 = (int)cur;
            double f = cur - i0;
            int i1 = i0 + 1;
            // The interpolation partner wraps to frame 0 when looping; otherwise the last frame is
            // held. Example: cur = 99.5 in a 100-frame non-looping clip uses frame 99 for both
            // ends.
            if (i1 >= n) i1 = v.Loop ? 0 : i0;
            float l0 = clip.At(i0, 0);
            float l1 = clip.At(i1, 0);
            float left = (float)(l0 + (l1 - l0) * f);
            // Mono clips copy left to right. With more than two channels, only channels 0 and 1
            // are read.
            float right = left;
            if (clip.Channels > 1)
            {
                float r0 = clip.At(i0, 1);
                float r1 = clip.At(i1, 1);
                right = (float)(r0 + (r1 - r0) * f);
            }
            // Adds into the bus scratch, so voices on one bus sum.
            dst[i * 2]     += left * gl;
            dst[i * 2 + 1] += right * gr;
            cur += ratio;
            wrote = true;
        }
        v.Cursor = cur;
        return wrote;
    }

    private bool RenderStream(AudioVoiceState voice, StreamingAudioClip stream, Span<float> destination, int frames)
    {
        // Streams at the output rate are copied frame for frame; any other rate goes through the
        // interpolator.
        if (stream.SampleRate != OutputRate) return RenderResampledStream(voice, stream, destination, frames);

        int channels = stream.Channels;
        int sampleCount = checked(frames * channels);
        if (_streamScratch.Length < sampleCount) _streamScratch = new float[sampleCount];
        var scratch = _streamScratch.AsSpan(0, sampleCount);
        int read = stream.Buffer.Read(scratch);
        // A short read on a stream that is still filling is reported as an underrun. This voice
        // adds nothing to the rest of the block.
        if (read < frames && !stream.IsComplete) stream.ReportUnderrun(frames - read);

        float gl = voice.GainL, gr = voice.GainR;
        // The loop treats read as a frame count, indexing scratch at i × channels.
        for (int i = 0; i < read; i++)
        {
            int source = i * channels;
            float left = scratch[source];
            float right = channels == 1 ? left : scratch[source + 1];
            destination[i * 2] += left * gl;
            destination[i * 2 + 1] += right * gr;
        }

        voice.Cursor += read;
        // The voice ends only when the stream is complete and its buffer is empty, so a stalled
        // open stream stays active.
        if (stream.IsComplete && stream.AvailableFrames == 0) voice.Active = false;
        return read != 0;
    }

    private bool RenderResampledStream(AudioVoiceState voice, StreamingAudioClip stream, Span<float> destination, int frames)
    {
        // Source frames consumed per output frame. The fraction accumulates this ratio, and each
        // whole unit moves next into current. Example: 24,000 Hz into 48,000 Hz gives 0.5, so each
        // source frame is output once as-is and once halfway to the next.
        double ratio = (double)stream.SampleRate / OutputRate;
        double fraction = voice.StreamPhase;
        float gl = voice.GainL, gr = voice.GainR;
        int produced = 0;
        // Sized to at least two floats, or to the channel count for wider streams, and allocated
        // on the stack on every call.
        Span<float> frame = stackalloc float[Math.Max(2, stream.Channels)];

        while (produced < frames)
        {
            // The first frame of a stream, or of a reset voice, must be loaded before any output.
            if (!voice.StreamHasCurrent)
            {
                if (!TryReadStreamFrame(stream, frame, out voice.StreamCurrentL, out voice.StreamCurrentR))
                {
                    if (stream.IsComplete) voice.Active = false;
                    else stream.ReportUnderrun(frames - produced);
                    break;
                }
                voice.StreamHasCurrent = true;
            }

            bool starved = false;
            // Advance one whole source frame per step: pull a next frame if none is buffered, then
            // shift it into current.
            while (fraction >= 1d)
            {
                if (!voice.StreamHasNext
                    && TryReadStreamFrame(stream, frame, out voice.StreamNextL, out voice.StreamNextR))
                    voice.StreamHasNext = true;

                if (!voice.StreamHasNext)
                {
                    if (stream.IsComplete) voice.Active = false;
                    else stream.ReportUnderrun(frames - produced);
                    starved = true;
                    break;
                }

                voice.StreamCurrentL = voice.StreamNextL;
                voice.StreamCurrentR = voice.StreamNextR;
                voice.StreamHasNext = false;
                fraction -= 1d;
            }

            if (starved || !voice.Active) break;
            // A fractional position needs the next frame to interpolate. If an open stream has
            // none, rendering stops here and keeps the phase for the next block. At the end of a
            // completed stream, the current frame is output without interpolation.
            if (fraction > 0 && !voice.StreamHasNext
                && TryReadStreamFrame(stream, frame, out voice.StreamNextL, out voice.StreamNextR))
                voice.StreamHasNext = true;
            if (fraction > 0 && !voice.StreamHasNext && !stream.IsComplete)
            {
                stream.ReportUnderrun(frames - produced);
                break;
            }

            float left = voice.StreamCurrentL;
            float right = voice.StreamCurrentR;
            if (voice.StreamHasNext)
            {
                left = (float)(left + (voice.StreamNextL - left) * fraction);
                right = (float)(right + (voice.StreamNextR - right) * fraction);
            }
            destination[produced * 2] += left * gl;
            destination[produced * 2 + 1] += right * gr;
            produced++;
            fraction += ratio;
        }

        // Phase and the buffered frames persist on the voice, so the next block resumes
        // mid-interpolation.
        voice.StreamPhase = fraction;
        // Cursor counts output frames produced here, not source frames consumed.
        voice.Cursor += produced;
        return produced != 0;
    }

    private static bool TryReadStreamFrame(
        StreamingAudioClip stream, Span<float> scratch, out float left, out float right)
    {
        int channels = stream.Channels;
        // Reads exactly one frame of floats, and zero means nothing is available. Mono is
        // duplicated to both sides.
        if (stream.Buffer.Read(scratch[..channels]) == 0)
        {
            left = right = 0;
            return false;
        }
        left = scratch[0];
        right = channels == 1 ? left : scratch[1];
        return true;
    }
}
