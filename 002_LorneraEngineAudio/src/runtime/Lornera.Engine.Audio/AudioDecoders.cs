/*
 * Picks a codec for a raw byte blob by asking each registered decoder, in list order, whether it
 * recognizes the data, and decodes with the first one that does. The list starts with wrappers
 * around the WAV, IMA-ADPCM and Ogg/Vorbis static decoders. Register appends behind them, and
 * RegisterFirst puts a decoder ahead of all current ones. Registration and decoding share one
 * static list.
 */
namespace Lornera.Engine.Audio;

/// A codec: recognize a byte blob and decode it to an AudioClipData.
public interface IAudioDecoder
{
    bool CanDecode(ReadOnlySpan<byte> data);
    AudioClipData Decode(ReadOnlySpan<byte> data);
}

/// Ordered registry of decoders. Built-ins (WAV, ADPCM, Ogg/Vorbis) register first; any other
/// backend can RegisterFirst() to intercept before the built-ins probe.
public static class AudioDecoders
{
    private static readonly List<IAudioDecoder> _decoders = new()
    {
        new WavAudioDecoder(),
        new AdpcmAudioDecoder(),
        new OggVorbisAudioDecoder(),
    };

    /// <summary>
    /// Null decoders are silently ignored. Duplicates are not checked, so registering the same
    /// instance twice makes it probe twice.
    /// </summary>
    public static void Register(IAudioDecoder decoder) { if (decoder is not null) _decoders.Add(decoder); }
    public static void RegisterFirst(IAudioDecoder decoder) { if (decoder is not null) _decoders.Insert(0, decoder); }

    public static bool TryDecode(ReadOnlySpan<byte> data, out AudioClipData clip)
    {
        foreach (var d in _decoders)
        {
            // First match wins: if a decoder claims the data but throws from Decode, the exception
            // propagates instead of falling through to the next decoder.
            if (d.CanDecode(data)) { clip = d.Decode(data); return true; }
        }
        // On no match the shared Silent clip is returned, never null, so callers must check the
        // bool.
        clip = AudioClipData.Silent;
        return false;
    }

    private sealed class WavAudioDecoder : IAudioDecoder
    {
        public bool CanDecode(ReadOnlySpan<byte> d) => WavDecoder.IsWav(d);
        public AudioClipData Decode(ReadOnlySpan<byte> d) => WavDecoder.Decode(d);
    }
    private sealed class AdpcmAudioDecoder : IAudioDecoder
    {
        public bool CanDecode(ReadOnlySpan<byte> d) => ImaAdpcm.IsAdpcm(d);
        public AudioClipData Decode(ReadOnlySpan<byte> d) => ImaAdpcm.Decode(d);
    }
    private sealed class OggVorbisAudioDecoder : IAudioDecoder
    {
        public bool CanDecode(ReadOnlySpan<byte> d) => OggVorbisDecoder.IsOgg(d);
        public AudioClipData Decode(ReadOnlySpan<byte> d) => OggVorbisDecoder.Decode(d);
    }
}
