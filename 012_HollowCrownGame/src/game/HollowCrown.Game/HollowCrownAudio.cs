/*
 * Synthesizes six sound effects once, in the constructor, by rendering each parameter set to a WAV
 * clip and loading it into the audio device. It then plays those clips on request. Consume sounds
 * choose a clip by tier and lower their pitch as level and tier rise, and the level-up sound plays
 * at a fixed lowered pitch.
 */
using System;
using Lornera.Engine.Audio.Sfx;
using Lornera.Engine.Platform;

namespace HollowCrown.Game;

internal sealed class HollowCrownAudio
{
    private readonly IAudioDevice _device;
    private readonly AudioClip _nibble;
    private readonly AudioClip _gulp;
    private readonly AudioClip _level;
    private readonly AudioClip _kill;
    private readonly AudioClip _horn;
    private readonly AudioClip _fireWarning;

    public HollowCrownAudio(IAudioDevice device)
    {
        _device = device;
        _nibble = Load("hc.nibble", new SfxParameters
        {
            Wave = SfxWave.Sawtooth,
            Seed = 41246,
            Gain = 0.52f,
            Attack = 0.000f,
            Sustain = 0.045f,
            SustainPunch = 0.28f,
            Decay = 0.120f,
            StartFrequency = 0.62f,
            Slide = -0.24f,
            LowPassCutoff = 0.52f,
            HighPassCutoff = 0.08f,
        });
        _gulp = Load("hc.gulp", new SfxParameters
        {
            Wave = SfxWave.Triangle,
            Seed = 12648430,
            Gain = 0.72f,
            Attack = 0.010f,
            Sustain = 0.140f,
            SustainPunch = 0.48f,
            Decay = 0.260f,
            StartFrequency = 0.34f,
            Slide = -0.36f,
            VibratoDepth = 0.080f,
            VibratoSpeed = 0.22f,
            LowPassCutoff = 0.72f,
        });
        _level = Load("hc.level", SfxPresets.Create(SfxPreset.Powerup, 124897));
        _kill = Load("hc.kill", SfxPresets.Create(SfxPreset.Hit, 57005));
        _horn = Load("hc.horn", new SfxParameters
        {
            Wave = SfxWave.Square,
            Seed = 41427,
            Gain = 0.45f,
            Attack = 0.080f,
            Sustain = 0.420f,
            SustainPunch = 0.25f,
            Decay = 0.440f,
            StartFrequency = 0.20f,
            Slide = -0.025f,
            VibratoDepth = 0.035f,
            VibratoSpeed = 0.11f,
            LowPassCutoff = 0.46f,
        });
        _fireWarning = Load("hc.fire-warning", new SfxParameters
        {
            Wave = SfxWave.Sawtooth,
            Seed = 61870,
            Gain = 0.48f,
            Attack = 0.010f,
            Sustain = 0.160f,
            SustainPunch = 0.34f,
            Decay = 0.300f,
            StartFrequency = 0.28f,
            Slide = -0.18f,
            LowPassCutoff = 0.38f,
            HighPassCutoff = 0.05f,
        });
    }

    public void PlayConsume(int tier, int level)
    {
        // Tiers up to 2 play the short nibble at volume 0.28, and higher tiers play the longer
        // gulp at 0.48.
        AudioVoice voice = _device.Play(tier <= 2 ? _nibble : _gulp, tier <= 2 ? 0.28f : 0.48f, false);
        // Pitch is changed only when the device returned a playable voice.
        if (voice.IsValid)
        {
            // With level 4 and tier 3 the pitch is 1.34 - 0.188 - 0.075 = 1.077. With level 20 and
            // tier 5 it would be 0.275, so the clamp raises it to the 0.42 floor.
            _device.SetVoicePitch(voice, Math.Clamp(1.34f - (level * 0.047f) - (tier * 0.025f), 0.42f, 1.35f));
        }
    }

    public void PlayLevelUp()
    {
        AudioVoice voice = _device.Play(_level, 0.58f, false);
        if (voice.IsValid)
        {
            _device.SetVoicePitch(voice, 0.78f);
        }
    }

    /// <summary>
    /// These three sounds discard the returned voice, so they play at the device's default pitch.
    /// </summary>
    public void PlayKill() => _device.Play(_kill, 0.68f, false);
    public void PlayHorn() => _device.Play(_horn, 0.38f, false);
    public void PlayFireWarning() => _device.Play(_fireWarning, 0.44f, false);

    /// <summary>
    /// The clip is registered under the name plus ".wav" and rendered at a 22050 Hz sample rate.
    /// </summary>
    private AudioClip Load(string name, SfxParameters parameters)
        => _device.LoadClip(name + ".wav", SfxSynth.RenderWav(parameters, 22050));
}
