/*
 * Decodes Ogg/Vorbis audio with NVorbis into interleaved float samples, checking the "OggS"
 * signature first. TryReadInfo and Decode pin the caller's span and read it through an
 * UnmanagedMemoryStream, disposing the reader before the pin is released. DecodeToStreamPass reads
 * a byte array through a read-only MemoryStream and pushes chunks into a streaming clip, checking
 * cancellation per chunk. Both decoding paths pull chunks of 4096 frames and count interleaved
 * samples against maxDecodedSamples.
 */
using NVorbis;

namespace Lornera.Engine.Audio;

/// <summary>What an Ogg/Vorbis header tells before any audio is decoded.</summary>
public readonly record struct OggVorbisInfo(int Channels, int SampleRate, long TotalFrames);

/// <summary>Ogg/Vorbis decoding over the managed NVorbis decoder: whole-clip decode with a sample cap, header
/// probing, and an incremental pass that feeds a <see cref="StreamingAudioClip"/>.</summary>
public static class OggVorbisDecoder
{
    private const int ChunkFrames = 4096;

    public static bool IsOgg(ReadOnlySpan<byte> data)
        => data.Length >= 4 && data[0] == (byte)'O' && data[1] == (byte)'g' && data[2] == (byte)'g' && data[3] == (byte)'S';

    /// <summary>
    /// Probes only the header: it returns false rather than throwing for non-Ogg data, a channel
    /// count or rate below 1, or any decoder exception other than running out of memory; a negative
    /// TotalSamples is reported as 0.
    /// </summary>
    public static unsafe bool TryReadInfo(ReadOnlySpan<byte> data, out OggVorbisInfo info)
    {
        info = default;
        if (!IsOgg(data)) return false;
        try
        {
            fixed (byte* p = data)
            {
                using var reader = new VorbisReader(new UnmanagedMemoryStream(p, data.Length), true);
                if (reader.Channels < 1 || reader.SampleRate < 1) return false;
                info = new OggVorbisInfo(reader.Channels, reader.SampleRate, Math.Max(0, reader.TotalSamples));
                return true;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>Decodes the whole stream. More than <paramref name="maxDecodedSamples"/> interleaved samples is an error.</summary>
    public static unsafe AudioClipData Decode(ReadOnlySpan<byte> data, int maxDecodedSamples = int.MaxValue)
    {
        if (!IsOgg(data)) throw new InvalidDataException("Not an Ogg stream.");
        fixed (byte* p = data)
        {
            using var reader = new VorbisReader(new UnmanagedMemoryStream(p, data.Length), true);
            int channels = reader.Channels;
            if (channels < 1 || reader.SampleRate < 1) throw new InvalidDataException("Ogg/Vorbis header is invalid.");
            // declared counts interleaved samples from the header's frame total and is checked
            // against the cap before anything is allocated.
            long declared = Math.Max(0, reader.TotalSamples) * channels;
            if (declared > maxDecodedSamples)
                throw new InvalidDataException($"Ogg/Vorbis expands to {declared:N0} samples; bounded limit is {maxDecodedSamples:N0}.");
            // Sized from the header, with at least one chunk of room when no length is declared; a
            // stereo stream with no declared total starts at 8192 floats.
            var samples = new float[Math.Max(declared, ChunkFrames * channels)];
            int count = 0;
            var chunk = new float[ChunkFrames * channels];
            int n;
            while ((n = reader.ReadSamples(chunk, 0, chunk.Length)) > 0)
            {
                if ((long)count + n > maxDecodedSamples)
                    throw new InvalidDataException($"Ogg/Vorbis expands past the bounded limit of {maxDecodedSamples:N0} samples.");
                // If the stream runs past its declared length, the buffer doubles or grows to
                // exactly what is needed, whichever is larger, capped at Array.MaxLength.
                if (count + n > samples.Length) Array.Resize(ref samples, (int)Math.Min(Array.MaxLength, Math.Max((long)samples.Length * 2, count + n)));
                Array.Copy(chunk, 0, samples, count, n);
                count += n;
            }
            // Drops a trailing partial frame and trims unused capacity, so the array length is a
            // whole number of frames.
            count -= count % channels;
            if (count != samples.Length) Array.Resize(ref samples, count);
            return new AudioClipData(samples, channels, reader.SampleRate);
        }
    }

    /// <summary>
    /// Decodes <paramref name="encoded"/> once from the start into <paramref name="destination"/>, blocking while its
    /// ring is full. The caller loops passes and completes the stream.
    /// </summary>
    public static void DecodeToStreamPass(byte[] encoded, StreamingAudioClip destination, int maxDecodedSamples,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        ArgumentNullException.ThrowIfNull(destination);
        using var reader = new VorbisReader(new MemoryStream(encoded, writable: false), true);
        if (reader.Channels != destination.Channels)
            throw new InvalidDataException($"Ogg/Vorbis has {reader.Channels} channels; the stream expects {destination.Channels}.");
        var chunk = new float[ChunkFrames * reader.Channels];
        long total = 0;
        int n;
        while ((n = reader.ReadSamples(chunk, 0, chunk.Length)) > 0)
        {
            // Cancellation is checked once per decoded chunk, before the chunk is counted or
            // written.
            cancellationToken.ThrowIfCancellationRequested();
            total += n;
            // total counts interleaved samples for this pass only, so each pass the caller loops
            // starts with a fresh budget.
            if (total > maxDecodedSamples)
                throw new InvalidDataException($"Ogg/Vorbis expands past the bounded limit of {maxDecodedSamples:N0} samples.");
            destination.Write(chunk.AsSpan(0, n), cancellationToken);
        }
    }
}
