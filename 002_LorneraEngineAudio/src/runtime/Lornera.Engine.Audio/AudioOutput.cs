namespace Lornera.Engine.Audio;

/// <summary>Anything that can fill interleaved stereo PCM on demand: the mixer device, or a test tone.</summary>
public interface IAudioRenderSource
{
    int SampleRate { get; }

    /// <summary>Writes <paramref name="frames"/> interleaved stereo frames into <paramref name="stereo"/>.</summary>
    void Render(Span<float> stereo, int frames);
}

/// <summary>A sink that pulls blocks from a render source on its own schedule (a device thread, a pump).</summary>
public interface IAudioOutput : IDisposable
{
    void Start(IAudioRenderSource source);
    void Stop();
}
