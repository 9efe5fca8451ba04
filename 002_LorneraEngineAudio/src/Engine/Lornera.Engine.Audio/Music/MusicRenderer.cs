using System;
using Lornera.Engine.Audio.Music.Instruments;

namespace Lornera.Engine.Audio.Music;

// Offline export: renders the whole song with the live engine and the *exact same synthesis code*
// (so what you hear == what exports). Extends to the end of the last note plus a reverb tail.
public static class MusicRenderer
{
    // Renders a whole song to interleaved stereo floats, block by block, on a clone of the song.
    public static float[] RenderInterleaved(Song song, int sampleRate, int totalFrames,
        Func<string, AudioClipData?> resolver = null)
    {
        // A negative count renders nothing, and zero returns before any cloning or engine setup.
        if (totalFrames < 0)totalFrames = 0;
        var buffer = new float[totalFrames * 2];
        if (totalFrames == 0)return buffer;
        // Clone via a serializer round-trip so the source song is never modified.
        var clone = SongSerializer.Deserialize(SongSerializer.Serialize(song));
        // Looping is turned off so the render plays straight through instead of repeating the loop
        // region.
        clone.LoopEnabled = false;
        var engine = new MusicEngine(sampleRate) { SampleResolver = resolver };
        engine.SetSong(clone);
        engine.Play(true);
        engine.Transport.EndTick = double.MaxValue; // render to the computed frame count, not clip end
        // Mixes in fixed-size blocks with a shorter final block, e.g. 1300 frames become 512, 512
        // and 276; spans are f * 2 because the samples are interleaved stereo.
        const int block = 512;
        var done = 0;
        while (done < totalFrames)
        {
            var f = Math.Min(block, totalFrames - done);
            engine.MixInto(buffer.AsSpan(done * 2, f * 2), f);
            done += f;
        }
        return buffer;
    }

    public static AudioClipData RenderToClip(Song song, int sampleRate = 48000,
        double tailSeconds = 2.0, Func<string, AudioClipData?> resolver = null)
    {
        var totalFrames = TotalFrames(song, sampleRate, tailSeconds);
        return new AudioClipData(
            RenderInterleaved(song, sampleRate, totalFrames, resolver), 2, sampleRate);
    }

    public static byte[] RenderToWav(Song song, int sampleRate = 48000,
        double tailSeconds = 2.0, Func<string, AudioClipData?> resolver = null)
    {
        var totalFrames = TotalFrames(song, sampleRate, tailSeconds);
        return WavDecoder.EncodePcm16(RenderInterleaved(song, sampleRate, totalFrames, resolver),
            2, sampleRate);
    }

    public static double DurationSeconds(Song song, int sampleRate = 48000) =>
        song.TimingAt(sampleRate).TicksToSeconds(song.LengthTicks);

    /// <summary>
    /// A negative tail counts as zero, and Ceiling keeps a partial last frame. For example, a 4 s
    /// song plus a 2 s tail at 48000 gives 288000 frames. The result is at least 1 frame, and the
    /// cap keeps totalFrames * 2 within int range.
    /// </summary>
    private static int TotalFrames(Song song, int sampleRate, double tailSeconds)
    {
        var seconds = DurationSeconds(song, sampleRate) + Math.Max(0, tailSeconds);
        var total = (long)Math.Ceiling(seconds * sampleRate);
        if (total < 1)total = 1;
        if (total > 209715200L)total = 209715200L; // frame-count safety cap
        return (int)total;
    }
}
