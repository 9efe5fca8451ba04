/*
 * Tests spatial audio with the software device and the static mixer. The device computes a stereo
 * mix for each voice from the listener and the source position, and it recomputes the mix when the
 * listener moves. The mixer's distance falloff, equal-power panning and Doppler ratio are checked
 * directly with fixed numbers.
 */
using System.Numerics;
using Lornera.Engine.Platform;

namespace Lornera.Tests.Platform;

public class SpatialAudioTests
{
    [Fact]
    public void SoftwareDevicePansAndAttenuatesASourceAroundTheListener()
    {
        var device = new SoftwareAudioDevice();
        // The listener faces -Z with Y up, so +X lies on its right.
        device.SetListener(Vector3.Zero, -Vector3.UnitZ);
        AudioClip clip = device.LoadClip("hit.wav", new byte[4]);
        // The source sits 2 units to the right of the listener.
        AudioVoice voice = device.PlaySpatial(clip, new Vector3(2, 0, 0));
        Assert.True(clip.IsValid && voice.IsValid);

        VoiceMix mix = device.ActiveVoices[voice.Id].Mix;
        // At distance 2 the gain stays below 1 even on the right channel.
        Assert.True(mix.Right > 0.1f && mix.Left < 1e-3f);      // hard right, and quieter than at the ears
        Assert.True(mix.Right < 1f);

        // Moving the listener to x = 4 puts the source 2 units to its left. The voice's mix
        // changes without replaying the voice, so SetListener updates voices that are already
        // playing.
        device.SetListener(new Vector3(4, 0, 0), -Vector3.UnitZ); // the source is now on the left
        mix = device.ActiveVoices[voice.Id].Mix;
        Assert.True(mix.Left > mix.Right);

        device.Stop(voice);
        // Stop removes the voice from ActiveVoices.
        Assert.Empty(device.ActiveVoices);
        Assert.False(AudioVoice.None.IsValid);
    }

    [Fact]
    public void EveryFalloffModelFallsFromFullToSilence()
    {
        foreach (AttenuationModel model in new[] { AttenuationModel.Linear, AttenuationModel.Inverse, AttenuationModel.InverseSquare, AttenuationModel.Logarithmic })
        {
            // The arguments are distance, then 1 and 50 as the range ends. At 0.5, below the near
            // end, every model gives full gain, and at 50 every model gives 0.
            Assert.Equal(1f, SpatialMixer.Attenuation(model, 0.5f, 1f, 50f));
            float near = SpatialMixer.Attenuation(model, 5f, 1f, 50f), far = SpatialMixer.Attenuation(model, 20f, 1f, 50f);
            Assert.True(1f > near && near > far && far > 0f, model.ToString());
            Assert.Equal(0f, SpatialMixer.Attenuation(model, 50f, 1f, 50f));
        }
        // The None model ignores distance entirely, even at 1000.
        Assert.Equal(1f, SpatialMixer.Attenuation(AttenuationModel.None, 1000f, 1f, 50f));
        // At distance 5 the inverse-square curve has fallen further than the inverse curve.
        Assert.True(SpatialMixer.Attenuation(AttenuationModel.InverseSquare, 5f, 1f, 50f) < SpatialMixer.Attenuation(AttenuationModel.Inverse, 5f, 1f, 50f));

        VoiceMix ahead = SpatialMixer.Compute(AudioListener.Default, new Vector3(0, 0, -0.5f), 1f);
        Assert.Equal(ahead.Left, ahead.Right, 5);
        // A source straight ahead gets equal left and right gains whose squares add up to 1, which
        // puts each near 0.7071.
        Assert.Equal(1f, ahead.Left * ahead.Left + ahead.Right * ahead.Right, 4); // equal power
    }

    [Fact]
    public void DopplerRaisesApproachingAndLowersReceding()
    {
        Vector3 source = new(100, 0, 0);
        // The source sits at x 100. A velocity of -50 moves it toward the listener and raises the
        // ratio above 1; +50 lowers it below 1.
        Assert.True(SpatialMixer.Doppler(Vector3.Zero, Vector3.Zero, source, new Vector3(-50, 0, 0)) > 1f);
        Assert.True(SpatialMixer.Doppler(Vector3.Zero, Vector3.Zero, source, new Vector3(50, 0, 0)) < 1f);
        // Motion across the line of sight changes nothing, so the ratio is exactly 1.
        Assert.Equal(1f, SpatialMixer.Doppler(Vector3.Zero, Vector3.Zero, source, new Vector3(0, 50, 0)));
        // A very fast approach is capped, so the ratio stays at 2.
        Assert.Equal(2f, SpatialMixer.Doppler(Vector3.Zero, Vector3.Zero, source, new Vector3(-10000, 0, 0)));
    }
}
