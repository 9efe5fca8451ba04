using System.Diagnostics;
using Lornera.Engine.Audio;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics.Backends.WgpuNative;
using Lornera.Engine.Platform;
using Lornera.Engine.Platform.Desktop;

namespace Lornera.Tests.Desktop;

/// <summary>GLFW windows (Debian's libglfw3) on an Xvfb display, one at a time; never beside 013's PulseAudio test,
/// since both set variables of the C environment (DISPLAY, PULSE_SERVER) that native libraries read.</summary>
[Collection("C environment")]
public class DesktopWindowTests : IClassFixture<XvfbDisplay>
{
    private readonly XvfbDisplay _x;
    public DesktopWindowTests(XvfbDisplay x) => _x = x;

    /// <summary>Notes what it sees in the first frame that has the K key down, then waits for its window to close.</summary>
    private sealed class KeyApp : Application
    {
        /// <summary>
        /// Set on the render thread and polled by the task that drives xdotool.
        /// </summary>
        public volatile bool SawKey;
        public (int, int) Size;
        public bool DrawsToTheWindow;
        public GpuTier Tier;
        public ISaveStore? Saves;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        protected override void OnRender(in RenderContext ctx)
        {
            // Only the first frame with K down is recorded.
            if (!SawKey && ctx.Input!.IsDown(Key.K))
            {
                Size = (ctx.SurfaceWidth, ctx.SurfaceHeight);
                DrawsToTheWindow = Surface is NativeWindow && ctx.Device is WgpuNativeDevice { IsNativeReady: true, HasSurface: true };
                (Tier, Saves) = (Capabilities.GpuTier, SaveStore);
                SawKey = true;
            }
            if (_watch.Elapsed > TimeSpan.FromSeconds(20)) Stop();   // never hang the suite
        }
    }

    [Fact]
    public void RunWindowedAppReadsAKeyFromItsWindowAndEndsWhenTheWindowIsClosed()
    {
        var app = new KeyApp();
        var user = Task.Run(() =>
        {
            string id = _x.XDoTool("search --sync --name lornera-run-windowed");
            // The window is resized from its initial 320x200 before the key goes down, so the
            // recorded size shows whether the surface followed.
            _x.XDoTool($"windowsize --sync {id} 400 300 windowfocus --sync {id} keydown k");
            var watch = Stopwatch.StartNew();
            while (!app.SawKey && watch.Elapsed < TimeSpan.FromSeconds(15)) Thread.Sleep(10);
            // The key is released before the close, so no key stays down after the window is gone.
            _x.XDoTool("keyup k");
            _x.RequestClose(ulong.Parse(id));                        // what a window manager's close button sends
        });
        // Blocks this thread until the window is closed.
        DesktopHost.RunWindowed(app, "lornera-run-windowed", 320, 200, targetFps: 60, audioOutput: new NullAudioOutput());
        // Rethrows any failure from the xdotool task.
        user.Wait();

        Assert.True(app.SawKey);
        Assert.Equal((400, 300), app.Size);                                  // the surface followed the window
        Assert.True(app.DrawsToTheWindow);                                   // wgpu (the stand-in) on the X11 window
        Assert.Equal(GpuTier.Discrete, app.Tier);
        Assert.IsType<FileSaveStore>(app.Saves);
        Assert.False(app.IsRunning);
        Assert.Null(app.Surface);
        Assert.Null(app.Device);
        Assert.Equal("", _x.XDoTool("search --name lornera-run-windowed"));   // the window is gone
    }

    [Fact]
    public void WindowReadsItsMonitorFollowsAResizeAndPumpsKeysAndMouse()
    {
        using var window = new NativeWindow("lornera-native-window", 320, 200);
        Assert.Equal((320, 200), (window.Width, window.Height));
        DisplayMonitor monitor = Assert.Single(window.Monitors);
        // Matches the 1024x768 screen that XvfbDisplay starts Xvfb with.
        Assert.Equal((1024, 768), (monitor.Width, monitor.Height));
        Assert.Equal(0, window.MonitorIndex);
        Assert.Equal(1f, window.ScaleX);

        string id = _x.XDoTool("search --sync --name lornera-native-window");
        int resizes = 0;
        window.Resized += (_, _) => resizes++;
        _x.XDoTool($"windowsize --sync {id} 640 480");
        Assert.True(WaitFor(window.PollEvents));
        // Exactly one Resized event for the one resize.
        Assert.Equal((640, 480, 1), (window.Width, window.Height, resizes));

        var input = new InputState();
        _x.XDoTool($"windowfocus --sync {id} keydown j");
        Assert.True(WaitFor(() => { window.PollEvents(); window.PumpInput(input); return input.IsDown(Key.J); }));
        // The key press also shows up as typed text.
        Assert.Equal("j", string.Concat(input.TextInput.Select(c => (char)c)));
        _x.XDoTool("keyup j");

        _x.XDoTool($"mousemove --window {id} --sync 30 40 click 1");           // sticky: a click reads as down once
        Assert.True(WaitFor(() => { window.PollEvents(); window.PumpInput(input); return input.IsDown(PointerButton.Left); }));
        Assert.Equal(new System.Numerics.Vector2(30, 40), input.PointerPosition);
        Assert.False(input.Gamepad(0).Connected);   // no joystick on this machine
    }

    private static bool WaitFor(Func<bool> condition)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            if (condition()) return true;
            Thread.Sleep(10);
        }
        return false;
    }
}
