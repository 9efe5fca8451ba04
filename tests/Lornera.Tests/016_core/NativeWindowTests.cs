using Lornera.Engine.Platform;
using Lornera.Engine.Platform.Desktop;

namespace Lornera.Tests.Desktop;

/// <summary>A GLFW window (Debian's libglfw3) on an Xvfb display.</summary>
public class NativeWindowTests : IClassFixture<XvfbDisplay>
{
    private readonly XvfbDisplay _x;
    public NativeWindowTests(XvfbDisplay x) => _x = x;

    [Fact]
    public void WindowReadsItsMonitorFollowsAResizeAndPumpsKeys()
    {
        using var window = new NativeWindow("lornera-native-window", 320, 200);
        Assert.Equal((320, 200), (window.Width, window.Height));
        DisplayMonitor monitor = Assert.Single(window.Monitors);
        Assert.Equal((1024, 768), (monitor.Width, monitor.Height));
        Assert.Equal(0, window.MonitorIndex);
        Assert.Equal(1f, window.ScaleX);

        string id = _x.XDoTool("search --sync --name lornera-native-window");
        int resizes = 0;
        window.Resized += (_, _) => resizes++;
        _x.XDoTool($"windowsize --sync {id} 640 480");
        Assert.True(WaitFor(window.PollEvents));
        Assert.Equal((640, 480, 1), (window.Width, window.Height, resizes));

        var input = new InputState();
        _x.XDoTool($"windowfocus --sync {id} keydown j");
        Assert.True(WaitFor(() => { window.PollEvents(); window.PumpInput(input); return input.IsDown(Key.J); }));
        Assert.Equal("j", string.Concat(input.TextInput.Select(c => (char)c)));
        _x.XDoTool("keyup j");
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
