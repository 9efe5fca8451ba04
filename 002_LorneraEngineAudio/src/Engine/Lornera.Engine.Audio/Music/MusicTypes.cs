using System;
using System.Collections.Generic;
using System.Linq;

namespace Lornera.Engine.Audio.Music;

/// <summary>Oscillator shapes of the PolySynth (the order of <see cref="MusicFactory.Waves"/>).</summary>
public enum Wave
{
    Off,
    Sine,
    Triangle,
    Saw,
    Square,
    Pulse,
    Noise,
}

/// <summary>What a track holds. Tracks hold MIDI-style note clips.</summary>
public enum TrackKind
{
    Midi,
}

/// <summary>The value an <see cref="AutomationClip"/> drives.</summary>
public enum AutoTarget
{
    ChannelVolume,
    ChannelPan,
    TrackVolume,
    TrackPan,
    MasterVolume,
    EffectParam,
}

/// <summary>A post-fader send from a mix channel into a lower-numbered channel.</summary>
public readonly record struct Send(int TargetChannel, float Amount);

/// <summary>One breakpoint of an automation lane.</summary>
public readonly record struct AutoPoint(int Tick, float Value);

/// <summary>Snapshot of the music transport; <see cref="Bar"/> and <see cref="Beat"/> are 1-based.</summary>
public readonly record struct MusicTransportState(bool Playing, bool Paused, double PositionSeconds, int Bar, int Beat);

public sealed record InstrumentDescriptor(string Name, string Description);

/// <summary>An effect type's name, description and parameters, for the generic inspector.</summary>
public sealed record EffectDescriptor(string Name, string Description, params ParamSpec[] Params);

/// <summary>One effect parameter: a number in Min..Max, a bool (0/1) or an enum chosen from <see cref="Options"/>.</summary>
public readonly record struct ParamSpec(string Name, string Kind, double Min, double Max, double Default, string[]? Options)
{
    public static ParamSpec Num(string name, double min, double max, double defaultValue)
        => new(name, "num", min, max, defaultValue, null);

    public static ParamSpec Bool(string name, bool defaultValue)
        => new(name, "bool", 0, 1, defaultValue ? 1 : 0, null);

    public static ParamSpec Choice(string name, IEnumerable<string> options, string defaultValue)
    {
        var list = options.ToArray();
        return new(name, "enum", 0, Math.Max(0, list.Length - 1), Math.Max(0, Array.IndexOf(list, defaultValue)), list);
    }
}

/// <summary>A device that plays a song alongside its sound effects.</summary>
public interface IMusicDevice
{
    void SetSong(Song song);
    void PlayMusic(bool restart = true);
    void StopMusic();
    void PauseMusic(bool paused);
    void SeekMusic(double seconds);
    void SeekMusicTicks(double ticks);
    void SetMusicVolume(float volume);
    MusicTransportState MusicState { get; }
}
