/*
 * Chooses the Pulse output when its library loads on Linux, else a 512-frame ThreadedAudioPump.
 */
namespace Lornera.Engine.Audio.Backends.PulseAudio;

public static class SystemAudio
{
    public static IAudioOutput CreateOutput()
    {
        if (PulseSimpleAudioOutput.IsAvailable())
            return new PulseSimpleAudioOutput();
        return new ThreadedAudioPump(512, null);
    }
}
