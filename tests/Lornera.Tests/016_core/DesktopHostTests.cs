/*
 * Tests the desktop host three ways: RunFrames drives an app for a fixed number of frames with no
 * window or device, DetectCapabilities reports the machine and a given graphics device, and Run
 * renders and mixes audio until the app stops itself. In the tone test, the audio pump's thread
 * and the render thread share one float, always read and written through Volatile. That test also
 * checks which save store the app holds during the run and after it.
 */
using System.Diagnostics;
using System.Numerics;
using Lornera.Engine.Audio;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;
using Lornera.Engine.Platform.Desktop;

namespace Lornera.Tests.Desktop;

public class DesktopHostTests
{
    /// <summary>
    /// Counts fixed-step callbacks so the headless test can compare them with the number of frames
    /// it asked for.
    /// </summary>
    private sealed class CountingApp : Application
    {
        public int FixedUpdates;
        protected override void OnFixedUpdate(in TickContext ctx) => FixedUpdates++;
    }

    [Fact]
    public void RunFramesTicksTheAppHeadless()
    {
        var app = new CountingApp();                  // 30 Hz
        // Ten frames with a step of 1/30 s; the count below expects exactly one fixed update per
        // frame at this step.
        DesktopHost.RunFrames(app, 10, 1 / 30.0);
        Assert.True(app.IsRunning);
        Assert.Equal(10, app.FixedUpdates);
        Assert.Null(app.Surface);
        Assert.Equal(PlatformKind.Desktop, app.Capabilities.Kind);
    }

    [Fact]
    public void CapabilitiesDescribeThisMachineAndTheDevice()
    {
        PlatformCapabilities caps = DesktopHost.DetectCapabilities(new NullGraphicsDevice(), hasGamepad: true);
        Assert.Equal(Environment.ProcessorCount, caps.CpuCores);
        // One core is held back from the worker pool, so a 4-core machine reports 3 workers.
        Assert.Equal(Environment.ProcessorCount - 1, caps.WorkerThreads);
        Assert.Equal(GpuTier.Headless, caps.GpuTier);
        Assert.True(caps.HasGamepad && caps.HasKeyboardMouse && !caps.HasTouch);
        Assert.Equal("Linux", caps.Os);
        Assert.True(caps.TotalMemoryBytes > 0);
        // With no device passed, the tier is Unknown, unlike Headless for the null device above.
        Assert.Equal(GpuTier.Unknown, DesktopHost.DetectCapabilities().GpuTier);
    }

    /// <summary>Plays a tone and draws a cube and a HUD label from OnStart; stops once the output has carried the tone.</summary>
    private sealed class ToneApp : Application
    {
        public float Heard;
        public ISaveStore? SavesWhileRunning;
        public int Frames;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        protected override void OnStart()
        {
            // 4800 samples at 48 kHz is 0.1 s of a 440 Hz sine at amplitude 0.5; looping keeps it
            // playing for the whole run.
            var tone = new float[4800];
            for (int i = 0; i < tone.Length; i++) tone[i] = 0.5f * MathF.Sin(i * 2 * MathF.PI * 440 / 48000);
            Audio.Play(Audio.LoadClip("tone.wav", WavDecoder.EncodePcm16(tone, 1, 48000)), 1f, loop: true);
            SavesWhileRunning = SaveStore;
            var camera = World.CreateEntity("Camera");
            camera.Position = new Vector3(0, 1, 8);
            camera.Add<CameraComponent>();
            World.CreateEntity("Box").Add<MeshRendererComponent>();
            var canvas = World.CreateEntity("Canvas");
            canvas.Add<UiCanvasComponent>();
            var label = World.CreateEntity("Label");
            label.SetParent(canvas);
            label.Add<UiRectTransformComponent>();
            label.Add<UiTextComponent>().Text = "HELLO";
        }

        protected override void OnRender(in RenderContext ctx)
        {
            Frames++;
            // Heard is written by the audio pump's thread, hence the volatile read. Stopping needs
            // a peak above 0.4 and at least five frames, and the ten-second limit ends the run if
            // no audio ever arrives.
            if ((Volatile.Read(ref Heard) > 0.4f && Frames >= 5) || _watch.Elapsed > TimeSpan.FromSeconds(10)) Stop();
        }
    }

    [Fact]
    public void RunDrawsTheWorldAndHudPlaysTheAppsAudioThroughTheOutputAndKeepsSavesOnDisk()
    {
        var app = new ToneApp();
        // The callback scans frames * 2 samples, reading each block as two interleaved channels,
        // and keeps only the largest absolute value seen so far.
        var pump = new ThreadedAudioPump(256, (block, frames) =>
        {
            float peak = 0;
            for (int i = 0; i < frames * 2; i++) peak = Math.Max(peak, Math.Abs(block[i]));
            if (peak > Volatile.Read(ref app.Heard)) Volatile.Write(ref app.Heard, peak);
        });
        DesktopHost.Run(app, width: 64, height: 64, targetFps: 120, audioOutput: pump);

        Assert.True(app.Frames >= 5);                     // its own wgpu device (the stand-in), without a window
        Assert.Null(app.Device);                          // and disposed it at the end
        // A tone of amplitude 0.5 played at volume 1 should peak near 0.5 at the output.
        Assert.InRange(app.Heard, 0.45f, 0.55f);
        Assert.IsType<MixerAudioDevice>(app.Audio);
        Assert.IsType<FileSaveStore>(app.SavesWhileRunning);
        Assert.IsType<MemorySaveStore>(app.SaveStore);   // the host takes its store back when the run ends
        Assert.False(app.IsRunning);
    }
}
