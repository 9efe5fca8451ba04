using System;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Lornera.Engine.Audio;
using Lornera.Engine.Audio.Sfx;
using static Lornera.Tests.Audio.AudioTestSignals;

namespace Lornera.Tests.Audio;

/// <summary>
/// These tests drive the mixer only through AudioRenderer, so every assertion measures rendered
/// stereo samples rather than voice state.
/// </summary>
public class AudioMixerTests
{
    [Fact]
    public void FlatAndSpatialVoicesMixToStereoAndRetire()
    {
        var device = new MixerAudioDevice(48000);
        var clip = device.LoadClip("tone.wav", WavDecoder.EncodePcm16(Sine(440, 0.1), 1, 48000));
        // The listener sits at the origin facing -Z, so a source on +X lies to its right.
        device.SetListener(Vector3.Zero, -Vector3.UnitZ);

        var flat = device.Play(clip, 0.5f);
        // 2400 frames is 50 ms at 48 kHz, inside the 100 ms clip, so every measured frame carries
        // the tone.
        var mix = AudioRenderer.RenderInterleaved(device, 2400);
        Assert.True(flat.IsValid);
        Assert.InRange(Rms(mix, 0), 0.16, 0.19); // 0.5 × 0.5 / √2
        Assert.Equal(Rms(mix, 0), Rms(mix, 1), 6);
        // Stopping the flat voice leaves only the spatial voice in the next render.
        device.Stop(flat);

        device.PlaySpatial(clip, new Vector3(0.5f, 0, 0));
        mix = AudioRenderer.RenderInterleaved(device, 2400);
        Assert.True(Rms(mix, 1) > 0.3 && Rms(mix, 0) < 1e-3); // hard right

        // The spatial voice has now passed 7200 frames, beyond the clip's 4800 (100 ms), so it
        // must have retired and the next render must be exact silence.
        AudioRenderer.RenderInterleaved(device, 4800);
        Assert.Equal(0, device.ActiveVoiceCount);
        Assert.Equal(0, Rms(AudioRenderer.RenderInterleaved(device, 512), 0));
    }

    [Fact]
    public void BusFilterCutsHighsAndReverbLeavesATail()
    {
        var device = new MixerAudioDevice(48000);
        var high = device.LoadClip(new AudioClipData(Sine(6000, 0.2), 1, 48000));
        var low = device.LoadClip(new AudioClipData(Sine(100, 0.2), 1, 48000));
        // A 500 Hz low-pass sits between the 100 Hz and 6 kHz tones.
        device.Mixer.Buses[0].SetFilter(BiquadKind.LowPass, 500, 48000);
        device.Play(high);
        // Starting at frame 1000 skips the filter's settling at the start of the render.
        double highRms = Rms(AudioRenderer.RenderInterleaved(device, 4800), 0, 1000);
        device.Play(low);
        // The 200 ms high tone is still playing during this render, but the filter removes it, so
        // this measures the 100 Hz tone.
        double lowRms = Rms(AudioRenderer.RenderInterleaved(device, 4800), 0, 1000);
        Assert.True(highRms < 0.01 && lowRms > 0.3, $"6 kHz {highRms}, 100 Hz {lowRms}");

        device.Mixer.Buses[0].ClearFilter();
        device.Mixer.Buses[0].SetReverb(48000, wet: 0.5f);
        device.Play(device.LoadClip(new AudioClipData(Sine(440, 0.05), 1, 48000)));
        // 12000 frames is 250 ms. The window from frame 4800 to 9600 (100 to 200 ms) starts well
        // after the 2400-frame clip has ended, so anything heard there is reverb.
        var mix = AudioRenderer.RenderInterleaved(device, 12000);
        Assert.True(Rms(mix, 0, 4800, 9600) > 1e-3, "reverb tail after the 50 ms clip ended");
    }

    [Fact]
    public void CompressorPullsLoudInputTowardTheThresholdAndLeavesQuietInput()
    {
        var compressor = new Compressor(-20f, 4f, 1f, 50f, 48000, kneeDb: 0f);
        var loud = Sine(1000, 0.5, amplitude: 1f);
        for (int i = 0; i < loud.Length; i++) loud[i] = compressor.Process(loud[i]);
        double loudPeak = 0;
        // Only the second half is measured, after the gain envelope has settled.
        for (int i = loud.Length / 2; i < loud.Length; i++) loudPeak = Math.Max(loudPeak, Math.Abs(loud[i]));
        Assert.InRange(20 * Math.Log10(loudPeak), -19, -10); // 0 dB in → about -15 dB out at 4:1 over -20 dB

        compressor.Reset();
        var quiet = Sine(1000, 0.1, amplitude: 0.01f);
        var copy = (float[])quiet.Clone();
        for (int i = 0; i < quiet.Length; i++) quiet[i] = compressor.Process(quiet[i]);
        // A 0.01 amplitude peaks at -40 dBFS, 20 dB under the threshold, and with a zero knee it
        // must come through bit-for-bit.
        Assert.Equal(copy, quiet);
    }

    [Fact]
    public void DecodersReadWavCadpAndOggAndRespectTheBound()
    {
        var tone = Sine(440, 0.25, 22050);
        var wav = WavDecoder.EncodePcm16(tone, 1, 22050);
        Assert.True(AudioDecoders.TryDecode(wav, out var fromWav));
        Assert.Equal((1, 22050, tone.Length), (fromWav.Channels, fromWav.SampleRate, fromWav.Frames));
        // 16-bit quantisation limits agreement to three decimals.
        Assert.Equal(tone[100], fromWav.Samples[100], 3);

        var cadp = EncodeCadp(tone, 22050);
        Assert.True(BoundedAudioDecoder.TryDecode(cadp, 1 << 20, out var fromCadp));
        Assert.Equal(tone.Length, fromCadp.Frames);
        double error = 0;
        for (int i = 64; i < tone.Length; i++) error = Math.Max(error, Math.Abs(tone[i] - fromCadp.Samples[i])); // past the first adaptation
        Assert.True(error < 0.05, $"ADPCM error {error}");

        // The 0.25 s tone (5512 frames) is over a bound of 1000, and going over the bound throws
        // rather than returning false.
        Assert.Throws<InvalidDataException>(() => BoundedAudioDecoder.TryDecode(wav, 1000, out _));
        // A 100-byte prefix keeps a header that promises more data than follows.
        Assert.Throws<InvalidDataException>(() => BoundedAudioDecoder.TryDecode(cadp.AsSpan(0, 100), 1 << 20, out _));
        // Input that is not audio returns false instead of throwing.
        Assert.False(AudioDecoders.TryDecode("not audio"u8, out _));

        var ogg = OggEncode(WavDecoder.EncodePcm16(Sine(440, 1, 22050), 1, 22050));
        Assert.True(OggVorbisDecoder.TryReadInfo(ogg, out var info));
        // 1 s at 22050 Hz is exactly 22050 frames.
        Assert.Equal((1, 22050, 22050L), (info.Channels, info.SampleRate, info.TotalFrames));
        Assert.True(BoundedAudioDecoder.TryDecode(ogg, 1 << 20, out var fromOgg));
        Assert.InRange(AudioAnalyzer.Analyze(fromOgg).DominantFrequencyHz!.Value, 430, 450);
        // 22050 frames exceed a bound of 10000.
        Assert.Throws<InvalidDataException>(() => BoundedAudioDecoder.TryDecode(ogg, 10000, out _));
    }

    [Fact]
    public void StreamsPlayWhatTheProducerWritesAndEndWhenItCompletes()
    {
        var device = new MixerAudioDevice(48000);
        var stream = device.CreateStreamingClip(1, 4800);
        // The 0.2 s tone is 9600 samples, and only the first 4800 fit.
        Assert.Equal(4800, stream.Write(Sine(440, 0.2)));  // the ring takes only its capacity
        var voice = device.Play(stream);
        Assert.True(voice.IsValid);
        Assert.False(device.Play(stream).IsValid);          // one consumer per stream
        var mix = AudioRenderer.RenderInterleaved(device, 6000);
        Assert.True(Rms(mix, 0, 0, 4800) > 0.2);
        // 6000 frames were rendered but only 4800 were written, which leaves 1200 underrun frames.
        Assert.Equal(1200, stream.UnderrunFrames);
        stream.CompleteWriting();
        AudioRenderer.RenderInterleaved(device, 512);
        // Once writing is complete, a drained stream ends its voice.
        Assert.Equal(0, device.ActiveVoiceCount);

        // A long Ogg is decoded incrementally on a producer task rather than expanded at load.
        device.AutomaticStreamingThresholdSeconds = 1;
        // 1.5 s is over the 1 s threshold, so this clip streams.
        var ogg = device.LoadClip("music.ogg", OggEncode(WavDecoder.EncodePcm16(Sine(440, 1.5, 24000), 1, 24000)));
        device.Play(ogg);
        double energy = 0;
        var watch = Stopwatch.StartNew();
        // The 20 s limit turns a stalled producer into a failure instead of a hang, and the sleep
        // gives the producer task time to run.
        while (device.ActiveVoiceCount > 0 && watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            energy += Rms(AudioRenderer.RenderInterleaved(device, 4800), 0);
            Thread.Sleep(1);
        }
        Assert.Equal(0, device.ActiveVoiceCount);
        // Each 100 ms render of the tone adds about 0.35 (0.5 / √2), so the 1.5 s clip gives about
        // 5.3. The bar of 3 tolerates underrun gaps.
        Assert.True(energy > 3, $"streamed energy {energy}");
    }

    [Fact]
    public void SfxSynthRendersEveryWaveAndPresetsAreSeeded()
    {
        float[]? previous = null;
        foreach (var wave in new[] { SfxWave.Square, SfxWave.Sawtooth, SfxWave.Sine, SfxWave.Noise, SfxWave.Triangle })
        {
            var clip = SfxSynth.Render(new SfxParameters { Wave = wave, Sustain = 0.1f, Decay = 0.1f }, 22050);
            Assert.True(Rms(clip.Samples) > 0.01, wave.ToString());
            if (previous is not null) Assert.NotEqual(previous, clip.Samples);
            previous = clip.Samples;
        }
        var triangle = SfxSynth.Render(new SfxParameters { Wave = SfxWave.Triangle, Sustain = 0.1f, Decay = 0.1f }, 22050);
        var noise = SfxSynth.Render(new SfxParameters { Wave = SfxWave.Noise, Sustain = 0.1f, Decay = 0.1f }, 22050);
        // A triangle's energy sits in its low harmonics, while noise spreads across the spectrum.
        Assert.True(AudioAnalyzer.Analyze(triangle).SpectralCentroidHz < AudioAnalyzer.Analyze(noise).SpectralCentroidHz / 2);

        var hit = SfxPresets.Create(SfxPreset.Hit, 57005);
        Assert.Equal(SfxSynth.Render(hit).Samples, SfxSynth.Render(SfxPresets.Create(SfxPreset.Hit, 57005)).Samples);
        Assert.NotEqual(SfxSynth.Render(hit).Samples, SfxSynth.Render(SfxPresets.Create(SfxPreset.Hit, 1)).Samples);
        // Preset names parse regardless of case.
        Assert.Equal(SfxPreset.Explosion, SfxPresets.Parse(SfxPresets.Name(SfxPreset.Explosion).ToUpperInvariant()));
        Assert.Throws<InvalidOperationException>(() => SfxPresets.Parse("kazoo"));

        var wav = SfxSynth.RenderWav(hit, 22050);
        Assert.True(WavDecoder.IsWav(wav));
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer)) SfxParameterSerializer.Write(writer, hit);
        var back = SfxParameterSerializer.Read(JsonDocument.Parse(buffer.ToArray()).RootElement, strict: true);
        Assert.Equal(SfxSynth.Render(hit).Samples, SfxSynth.Render(back).Samples);
        // A string where the seed number is expected leaves the fallback's seed in place.
        Assert.Equal(hit.Seed, SfxParameterSerializer.Read(JsonDocument.Parse("{\"seed\":\"7\"}").RootElement, hit).Seed);
    }

    [Fact]
    public void AnalyzerMeasuresLevelLoudnessAndSpectrum()
    {
        var result = AudioAnalyzer.Analyze(new AudioClipData(Sine(1000, 1), 1, 48000));
        Assert.Equal(0.5, result.SamplePeak, 3);
        Assert.InRange(result.IntegratedLufs!.Value, -9.3, -8.7); // a -6 dBFS 1 kHz sine is -9 LUFS
        Assert.InRange(result.DominantFrequencyHz!.Value, 990, 1010);
        var loudest = result.Spectrum[0];
        foreach (var band in result.Spectrum) if (band.Power > loudest.Power) loudest = band;
        Assert.Equal("mid", loudest.Name);
    }

    internal static byte[] OggEncode(byte[] wav)
    {
        // Each call gets its own temporary directory, so concurrent encodes cannot overwrite each
        // other's files.
        string dir = Directory.CreateTempSubdirectory("lornera-ogg").FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "in.wav"), wav);
            // This needs oggenc on the PATH. The relative file names resolve against
            // WorkingDirectory.
            using var oggenc = Process.Start(new ProcessStartInfo("oggenc", "-Q -q 4 -o out.ogg in.wav") { WorkingDirectory = dir })!;
            oggenc.WaitForExit();
            Assert.Equal(0, oggenc.ExitCode);
            return File.ReadAllBytes(Path.Combine(dir, "out.ogg"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
