using Lornera.Engine.Audio;

namespace Lornera.Engine.Framework;

/// <summary>Loads audio assets for the playback components through the host's asset resolver.</summary>
public static class MusicRuntime
{
    /// <summary>
    /// Decoded samples of an audio asset (WAV, ADPCM, Ogg/Vorbis or any registered decoder),
    /// or null when the asset cannot be read or is in no known format.
    /// </summary>
    public static AudioClipData? LoadClipData(string asset)
    {
        byte[]? bytes = SequenceRuntime.Read(asset);
        if (bytes is null || bytes.Length == 0) return null;
        try { return AudioDecoders.TryDecode(bytes, out AudioClipData clip) ? clip : null; }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }
}
