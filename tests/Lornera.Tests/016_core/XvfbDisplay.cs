using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lornera.Tests.Desktop;

/// <summary>An X server of its own for the window tests: Debian's Xvfb (installed by .ci/run) on a free display
/// number, made this process's DISPLAY, and xdotool to send it input.</summary>
public sealed class XvfbDisplay : IDisposable
{
    private readonly Process _server;
    public string Display { get; }

    public XvfbDisplay()
    {
        // -displayfd: Xvfb takes a free display number itself (no race with another run picking the same one) and
        // prints it once it accepts connections (its socket file appears before it listens).
        _server = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stderr is read and thrown away so that Xvfb cannot block on a full pipe.
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        // With -displayfd 1 the first line on stdout is the display number.
        var number = _server.StandardOutput.ReadLineAsync();
        Assert.True(number.Wait(TimeSpan.FromSeconds(15)) && !string.IsNullOrEmpty(number.Result), "Xvfb did not start");
        Display = ":" + number.Result;
        setenv("DISPLAY", Display, 1); // GLFW reads the C environment, not .NET's copy of it
    }

    /// <summary>Runs xdotool against this display and returns its output.</summary>
    public string XDoTool(string arguments)
    {
        var start = new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true };
        // Set explicitly for xdotool, because the setenv call changed only the C environment, not
        // the copy .NET passes to child processes.
        start.Environment["DISPLAY"] = Display;
        using var tool = Process.Start(start)!;
        // Reading all output before waiting keeps xdotool from blocking on a full pipe.
        string output = tool.StandardOutput.ReadToEnd();
        Assert.True(tool.WaitForExit(15_000), "xdotool " + arguments + " hung");
        // Trimmed, so a search that finds nothing returns an empty string.
        return output.Trim();
    }

    /// <summary>Asks a window to close the way a window manager does: a WM_DELETE_WINDOW client message.</summary>
    public void RequestClose(ulong window)
    {
        // A separate Xlib connection is opened for each request and closed once the event has been
        // sent.
        nint display = XOpenDisplay(Display);
        Assert.True(display != 0, "cannot open " + Display);
        // Format 32 makes the data words longs; Data0 carries the WM_DELETE_WINDOW atom.
        var message = new XClientMessageEvent
        {
            Type = 33, Display = display, Window = window, Format = 32,   // ClientMessage
            MessageType = XInternAtom(display, "WM_PROTOCOLS", 0),
            Data0 = (long)XInternAtom(display, "WM_DELETE_WINDOW", 0),
        };
        XSendEvent(display, window, 0, 0, ref message);
        XCloseDisplay(display);                                           // flushes the event
    }

    public void Dispose()
    {
        // DISPLAY is cleared before the server goes away.
        unsetenv("DISPLAY");
        kill(_server.Id, 15);           // SIGTERM lets Xvfb remove its socket and lock files; a SIGKILL leaves them in /tmp
        // SIGKILL only if Xvfb has not exited 5 s after SIGTERM.
        if (!_server.WaitForExit(5000)) _server.Kill();
        _server.WaitForExit();
    }

    [DllImport("libc.so.6")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc.so.6")] private static extern int unsetenv(string name);
    [DllImport("libc.so.6")] private static extern int kill(int pid, int signal);
    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string name);
    [DllImport("libX11.so.6")] private static extern ulong XInternAtom(nint display, string name, int onlyIfExists);
    [DllImport("libX11.so.6")] private static extern int XSendEvent(nint display, ulong window, int propagate, long mask, ref XClientMessageEvent e);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);

    /// <summary>Xlib's XClientMessageEvent, padded to the size of the XEvent union (24 longs).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    private struct XClientMessageEvent
    {
        /// <summary>
        /// With 64-bit longs and natural alignment, Type is padded to 8 and Serial starts at 8,
        /// matching Xlib's layout; 192 bytes = 24 longs of 8 bytes.
        /// </summary>
        public int Type;
        public ulong Serial;
        public int SendEvent;
        public nint Display;
        public ulong Window;
        public ulong MessageType;
        public int Format;
        public long Data0, Data1, Data2, Data3, Data4;
    }
}
