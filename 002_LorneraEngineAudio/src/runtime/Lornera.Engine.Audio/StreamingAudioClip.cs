namespace Lornera.Engine.Audio;

/// <summary>
/// Single-producer / single-consumer ring of interleaved PCM frames. The producer (a decoder task or game code)
/// writes, the mixer thread reads; neither takes a lock. Readers wake a blocked writer as space frees up.
/// </summary>
public sealed class AudioRingBuffer
{
    private readonly float[] _data;
    private readonly ManualResetEventSlim _space = new(true);
    private long _written; // frames ever written
    private long _read;    // frames ever read

    public AudioRingBuffer(int capacityFrames, int channels)
    {
        if (capacityFrames < 1) throw new ArgumentOutOfRangeException(nameof(capacityFrames));
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));
        CapacityFrames = capacityFrames;
        Channels = channels;
        _data = new float[checked(capacityFrames * channels)];
    }

    public int CapacityFrames { get; }
    public int Channels { get; }
    public int AvailableFrames => (int)(Volatile.Read(ref _written) - Volatile.Read(ref _read));
    public int FreeFrames => CapacityFrames - AvailableFrames;

    /// <summary>Reads up to <c>destination.Length / Channels</c> whole frames; returns the frames read.</summary>
    public int Read(Span<float> destination)
    {
        long read = Volatile.Read(ref _read);
        int frames = (int)Math.Min(destination.Length / Channels, Volatile.Read(ref _written) - read);
        if (frames <= 0) return 0;
        int start = (int)(read % CapacityFrames) * Channels;
        int total = frames * Channels;
        int first = Math.Min(total, _data.Length - start);
        _data.AsSpan(start, first).CopyTo(destination);
        _data.AsSpan(0, total - first).CopyTo(destination.Slice(first));
        Volatile.Write(ref _read, read + frames);
        _space.Set();
        return frames;
    }

    /// <summary>Writes as many whole frames of <paramref name="source"/> as fit; returns the frames written.</summary>
    public int Write(ReadOnlySpan<float> source)
    {
        long written = Volatile.Read(ref _written);
        int frames = (int)Math.Min(source.Length / Channels, CapacityFrames - (written - Volatile.Read(ref _read)));
        if (frames <= 0) return 0;
        int start = (int)(written % CapacityFrames) * Channels;
        int total = frames * Channels;
        int first = Math.Min(total, _data.Length - start);
        source.Slice(0, first).CopyTo(_data.AsSpan(start));
        source.Slice(first, total - first).CopyTo(_data);
        Volatile.Write(ref _written, written + frames);
        return frames;
    }

    /// <summary>Blocks until at least one frame of space is free, or the token is cancelled.</summary>
    internal void WaitForSpace(CancellationToken cancellationToken)
    {
        while (FreeFrames == 0)
        {
            _space.Reset();
            if (FreeFrames > 0) return;
            _space.Wait(50, cancellationToken);
        }
    }
}

/// <summary>
/// A clip whose PCM arrives while it plays: a bounded ring filled by a producer (the Ogg streaming decoder, or game
/// code for procedural audio) and drained by exactly one mixer voice of the owning <see cref="MixerAudioDevice"/>.
/// The voice ends once the producer calls <see cref="CompleteWriting"/> and the ring runs dry.
/// </summary>
public sealed class StreamingAudioClip
{
    private readonly MixerAudioDevice _owner;
    private int _consumerClaimed;
    private volatile bool _complete;
    private long _underrunFrames;

    public StreamingAudioClip(MixerAudioDevice owner, int capacityFrames, int channels, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (channels is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(channels), "Streams carry 1 or 2 channels.");
        if (sampleRate < 1) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _owner = owner;
        Channels = channels;
        SampleRate = sampleRate;
        Buffer = new AudioRingBuffer(capacityFrames, channels);
    }

    public int Channels { get; }
    public int SampleRate { get; }
    public AudioRingBuffer Buffer { get; }

    /// <summary>True once the producer has written its last frame.</summary>
    public bool IsComplete => _complete;
    public int AvailableFrames => Buffer.AvailableFrames;

    /// <summary>Frames the mixer wanted but found missing while the stream was still open.</summary>
    public long UnderrunFrames => Interlocked.Read(ref _underrunFrames);

    public void ReportUnderrun(int frames)
    {
        if (frames > 0) Interlocked.Add(ref _underrunFrames, frames);
    }

    /// <summary>Claims the single consumer slot; a second voice on the same stream is refused.</summary>
    public bool TryClaimConsumer() => Interlocked.Exchange(ref _consumerClaimed, 1) == 0;

    public bool IsOwnedBy(MixerAudioDevice device) => ReferenceEquals(_owner, device);

    /// <summary>Writes what fits without blocking; returns the frames written.</summary>
    public int Write(ReadOnlySpan<float> interleaved)
    {
        if (_complete) throw new InvalidOperationException("The stream has been completed.");
        return Buffer.Write(interleaved);
    }

    /// <summary>Writes every whole frame, blocking while the ring is full.</summary>
    public void Write(ReadOnlySpan<float> interleaved, CancellationToken cancellationToken)
    {
        int frames = interleaved.Length / Channels;
        int done = 0;
        while (done < frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int n = Write(interleaved.Slice(done * Channels, (frames - done) * Channels));
            done += n;
            if (n == 0) Buffer.WaitForSpace(cancellationToken);
        }
    }

    public void CompleteWriting() => _complete = true;
}
