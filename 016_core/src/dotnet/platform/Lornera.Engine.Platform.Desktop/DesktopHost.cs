/*
 * Hosts an engine Application on the desktop. It gives the app a graphics device, a surface,
 * detected capabilities, an audio mixer with an output, and a save store on disk, then starts the
 * app and runs a frame loop with measured delta time and sleep-based pacing. Run drives a device
 * with no window, RunWindowed and RunOverlay present to a native window, and RunFrames steps a
 * fixed number of frames. In the three looping entry points, app.Stop runs in a finally block
 * before the save store is rolled back, the audio output is disposed and the device is disposed
 * and detached, each in nested finally blocks so one failure does not skip the rest.
 */
using System.Globalization;
using Lornera.Engine.Audio;
using Lornera.Engine.Audio.Backends.PulseAudio;
using Lornera.Engine.Core.Threading;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;
using Lornera.Engine.Graphics.Backends.WgpuNative;

namespace Lornera.Engine.Platform.Desktop;

/// <summary>
/// Reports monotonic seconds since construction; each loop creates its own, so its times are
/// relative to that loop's start.
/// </summary>
public sealed class StopwatchClock : IPlatformClock
{
    private readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();
    public double NowSeconds => _sw.Elapsed.TotalSeconds;
}

public static class DesktopHost
{
    /// <summary>
    /// Runs once, before DesktopHost is first used, so every entry point below sees this parallel
    /// scheduler as JobSchedulers.Default.
    /// </summary>
    static DesktopHost() => JobSchedulers.Default = new ParallelJobScheduler(-1);

    /// <summary>
    /// Maps a requested platform mode to the native one: Vsync becomes Fifo and LowLatency becomes
    /// Mailbox; Auto and any unlisted value become Auto.
    /// </summary>
    private static WgpuNativePresentMode ToNativePresentMode(PresentMode mode) => mode switch
    {
        PresentMode.Vsync => WgpuNativePresentMode.Fifo,
        PresentMode.LowLatency => WgpuNativePresentMode.Mailbox,
        PresentMode.Immediate => WgpuNativePresentMode.Immediate,
        _ => WgpuNativePresentMode.Auto,
    };

    /// <summary>
    /// Maps in the other direction, to read back the mode the device actually chose; anything other
    /// than Fifo, Mailbox or Immediate reads as Auto.
    /// </summary>
    private static PresentMode ToPlatformPresentMode(WgpuNativePresentMode mode) => mode switch
    {
        WgpuNativePresentMode.Fifo => PresentMode.Vsync,
        WgpuNativePresentMode.Mailbox => PresentMode.LowLatency,
        WgpuNativePresentMode.Immediate => PresentMode.Immediate,
        _ => PresentMode.Auto,
    };

    private static void Pace(FramePacer pacer, StopwatchClock clock, double frameStart)
    {
        // Converts the frame's elapsed seconds to milliseconds for the pacer, e.g. 0.004 s becomes
        // 4.0 ms; a result of zero or less means no sleep.
        double elapsedMs = (clock.NowSeconds - frameStart) * 1000.0;
        double sleepMs = pacer.SleepMillis(elapsedMs);
        if (sleepMs > 0.0)
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(sleepMs));
    }

    public static PlatformCapabilities DetectCapabilities(
        IGraphicsDevice? device = null,
        bool hasGamepad = false)
    {
        // Clamped to at least 1, so WorkerThreads below is cores minus one: 8 cores give 7 workers
        // and 1 core gives 0.
        int cores = Math.Max(1, Environment.ProcessorCount);
        long memoryBytes = 0;
        try
        {
            System.GCMemoryInfo memoryInfo = GC.GetGCMemoryInfo();
            memoryBytes = memoryInfo.TotalAvailableMemoryBytes;
            // Zero, negative and long.MaxValue results all become 0, the same "unknown" value used
            // when inspection throws.
            if (memoryBytes <= 0 || memoryBytes == long.MaxValue) memoryBytes = 0;
        }
        catch (PlatformNotSupportedException)
        {
            // Keep 0 (unknown) when runtime memory inspection is unavailable.
        }

        // A null device yields a null Backend and so GpuTier.Unknown; both wgpu backends are
        // reported as Discrete whatever adapter is in use.
        GpuTier gpuTier = device?.Backend switch
        {
            BackendKind.Headless => GpuTier.Headless,
            BackendKind.PortableSoftware => GpuTier.Software,
            BackendKind.Wgpu or BackendKind.WgpuNative => GpuTier.Discrete,
            _ => GpuTier.Unknown,
        };

        string os = OperatingSystem.IsWindows() ? "Windows" :
                    OperatingSystem.IsMacOS() ? "macOS" :
                    OperatingSystem.IsLinux() ? "Linux" :
                    Environment.OSVersion.Platform.ToString();

        return new PlatformCapabilities
        {
            CpuCores = cores,
            WorkerThreads = Math.Max(0, cores - 1),
            TotalMemoryBytes = memoryBytes,
            HasTouch = false,
            HasGamepad = hasGamepad,
            HasKeyboardMouse = true,
            GpuTier = gpuTier,
            Kind = PlatformKind.Desktop,
            Os = os,
            Locale = CultureInfo.CurrentCulture.Name,
        };
    }

    /// <summary>
    /// Attach an audio output to an application and start it. The application
    /// owns the mixer as its <see cref="Application.Audio"/> device; the caller
    /// owns (and disposes) the returned output.
    /// </summary>
    private static IAudioOutput AttachAudio(
        Lornera.Engine.Framework.Application app,
        IAudioOutput? output)
    {
        // Each call builds a new mixer, constructed with 48000, and replaces whatever app.Audio
        // held before.
        MixerAudioDevice mixer = new MixerAudioDevice(48000);
        app.Audio = mixer;
        // With no output given, the system default output is created and started on the mixer.
        IAudioOutput resolvedOutput = output ?? SystemAudio.CreateOutput();
        resolvedOutput.Start(mixer);
        return resolvedOutput;
    }

    /// <summary>
    /// Desktop saves live on disk, one folder per program under the user's local
    /// application data; a store the app chose itself is left in place.
    /// </summary>
    private static FileSaveStore? InstallSaveStore(Lornera.Engine.Framework.Application app)
    {
        FileSaveStore store = new FileSaveStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lornera", AppDomain.CurrentDomain.FriendlyName, "saves"));
        // Returns null when the app keeps its own store, so callers roll back only a store
        // installed here.
        return app.TryInstallPlatformSaveStore(store) ? store : null;
    }

    public static void Run(
        Lornera.Engine.Framework.Application app,
        IGraphicsDevice? device = null,
        int width = 1280,
        int height = 720,
        int targetFps = 144,
        IAudioOutput? audioOutput = null)
    {
        // Only a device created here is disposed at the end; a device the caller passes in is left
        // alive.
        bool ownsDevice = device == null;
        IGraphicsDevice d = device ?? GraphicsDeviceValidation.DebugDefault(
            new WgpuNativeDevice(width, height, 1, false, WgpuNativePresentMode.Auto));
        // Both start as null, so the finally block can tell which setup steps finished if one
        // throws partway through.
        IAudioOutput? audio = null;
        FileSaveStore? saves = null;
        try
        {
            app.Device = d;
            app.Surface = null;
            app.Capabilities = DetectCapabilities(d);
            audio = AttachAudio(app, audioOutput);
            saves = InstallSaveStore(app);
            app.Start();
            StopwatchClock clock = new StopwatchClock();
            double last = clock.NowSeconds;
            // The mode is fixed at Immediate because there is no surface whose present mode could
            // be followed.
            FramePacer pacer = new FramePacer { Mode = PresentMode.Immediate, TargetFps = targetFps };
            while (app.IsRunning)
            {
                double now = clock.NowSeconds;
                // The first dt covers only the time since the clock was read just before the loop;
                // later values include the previous frame's sleep.
                double dt = now - last;
                last = now;
                app.Frame(dt);
                // `now` is passed as the frame start, so the pacing budget counts from before
                // Frame runs.
                Pace(pacer, clock, now);
            }
        }
        finally
        {
            try
            {
                // Stop runs first so the app stops using saves, audio and the device before they
                // are released.
                app.Stop();
            }
            finally
            {
                if (saves != null) app.TryRollbackPlatformSaveStore(saves);
                try
                {
                    audio?.Dispose();
                }
                finally
                {
                    if (ownsDevice)
                    {
                        try
                        {
                            d.Dispose();
                        }
                        finally
                        {
                            // Clears app.Device only if it still holds this device, and does so
                            // even when Dispose throws.
                            if (ReferenceEquals(app.Device, d)) app.Device = null;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Steps the app with a fixed dt and no pacing, audio or save store; with frames at 0 or below
    /// only Start runs. After the last frame the app is left running and nothing is stopped or
    /// disposed here.
    /// </summary>
    public static void RunFrames(
        Lornera.Engine.Framework.Application app,
        int frames,
        double frameSeconds,
        IGraphicsDevice? device = null)
    {
        app.Device = device;
        app.Surface = null;
        app.Capabilities = DetectCapabilities(device);
        app.Start();
        for (int i = 0; i < frames; i++)
            app.Frame(frameSeconds);
    }

    /// <summary>
    /// Runs the app in a real OS window until the user quits: polls platform events,
    /// forwards input, and draws to the window surface each frame.
    /// </summary>
    public static void RunWindowed(
        Lornera.Engine.Framework.Application app,
        string title = "Lornera",
        int width = 1280,
        int height = 720,
        int targetFps = 144,
        int sampleCount = 1,
        IAudioOutput? audioOutput = null,
        PresentMode? presentMode = null,
        NativeWindowOptions? windowOptions = null)
    {
        // Without an explicit mode, a frame cap selects Immediate; otherwise Auto.
        PresentMode resolvedMode = presentMode ??
            (targetFps > 0 ? PresentMode.Immediate : PresentMode.Auto);

        using NativeWindow window = new NativeWindow(title, width, height, windowOptions ?? default);
        // The device is sized from the window's reported Width and Height rather than from the
        // requested arguments.
        window.AttachLifecycle(app.Lifecycle);
        WgpuNativeDevice nat = new WgpuNativeDevice(window.Width, window.Height,
            sampleCount, false,
            ToNativePresentMode(resolvedMode));
        IGraphicsDevice d = GraphicsDeviceValidation.DebugDefault(nat);
        IAudioOutput? audio = null;
        FileSaveStore? saves = null;
        try
        {
            // Attach the surface before anything else.
            nat.AttachSurface(window.GetSurfaceSource());
            audio = AttachAudio(app, audioOutput);
            saves = InstallSaveStore(app);
            app.Device = d;
            app.Surface = window;
            // Gamepad presence is sampled once, at startup.
            app.Capabilities = DetectCapabilities(d, window.HasConnectedGamepad);
            app.Start();
            StopwatchClock clock = new StopwatchClock();
            double last = clock.NowSeconds;
            // The frame cap follows the device's effective present mode, not the
            // requested one.
            FramePacer pacer = new FramePacer
            {
                Mode = ToPlatformPresentMode(nat.ActivePresentMode),
                TargetFps = targetFps,
            };
            // The loop ends either when the app stops running or when the window asks to close.
            while (app.IsRunning && !window.ShouldClose)
            {
                // frameStart is taken before events are polled, so the pacing budget includes
                // event handling.
                double frameStart = clock.NowSeconds;
                // When polling reports a change, the surface is resized before input and Frame, so
                // this frame renders at the new size.
                if (window.PollEvents())
                    d.ResizeSurface(window.Width, window.Height);
                window.PumpInput(app.Input); // before Frame → simulation sees this frame's input
                // dt is measured after polling, between successive post-poll timestamps.
                double now = clock.NowSeconds;
                double dt = now - last;
                last = now;
                app.Frame(dt);
                Pace(pacer, clock, frameStart);
            }
        }
        finally
        {
            try
            {
                app.Stop();
            }
            finally
            {
                if (saves != null) app.TryRollbackPlatformSaveStore(saves);
                // The surface is detached before the using declaration disposes the window on
                // exit.
                if (ReferenceEquals(app.Surface, window)) app.Surface = null;
                try
                {
                    audio?.Dispose();
                }
                finally
                {
                    try
                    {
                        // This device was always created here, so it is always disposed.
                        d.Dispose();
                    }
                    finally
                    {
                        if (ReferenceEquals(app.Device, d)) app.Device = null;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Runs the app inside an overlay window, which may be transparent.
    /// </summary>
    public static void RunOverlay(
        Lornera.Engine.Framework.Application app,
        string title = "WALLPAPER WRAITHS",
        int width = 1280,
        int height = 720,
        int targetFps = 60,
        NativeWindowOptions? options = null,
        Action<NativeWindow>? onWindow = null,
        IAudioOutput? audioOutput = null,
        PresentMode? presentMode = null)
    {
        // Same rule as RunWindowed: a frame cap with no explicit mode selects Immediate.
        PresentMode resolvedMode = presentMode ??
            (targetFps > 0 ? PresentMode.Immediate : PresentMode.Auto);

        // Without options, a fixed set of NativeWindowOptions in WindowMode.Windowed is used.
        NativeWindowOptions resolvedOptions = options ??
            new NativeWindowOptions(true, true, true, false, true, WindowMode.Windowed, -1);
        using NativeWindow window = new NativeWindow(title, width, height, resolvedOptions);
        window.AttachLifecycle(app.Lifecycle);
        // The window's transparency is passed to the device so its surface matches the window.
        WgpuNativeDevice nat = new WgpuNativeDevice(window.Width, window.Height, 1,
            window.IsTransparent, ToNativePresentMode(resolvedMode));
        IGraphicsDevice d = GraphicsDeviceValidation.DebugDefault(nat);
        IAudioOutput? audio = null;
        FileSaveStore? saves = null;
        try
        {
            // The callback runs inside the try block, before the surface is attached and before
            // any app setup, so cleanup still runs if it throws.
            onWindow?.Invoke(window);
            nat.AttachSurface(window.GetSurfaceSource());
            audio = AttachAudio(app, audioOutput);
            saves = InstallSaveStore(app);
            app.Device = d;
            app.Surface = window;
            app.Capabilities = DetectCapabilities(d, window.HasConnectedGamepad);
            app.Start();
            StopwatchClock clock = new StopwatchClock();
            double last = clock.NowSeconds;
            // The frame cap follows the device's effective present mode.
            FramePacer pacer = new FramePacer
            {
                Mode = ToPlatformPresentMode(nat.ActivePresentMode),
                TargetFps = targetFps,
            };
            while (app.IsRunning && !window.ShouldClose)
            {
                double frameStart = clock.NowSeconds;
                if (window.PollEvents())
                    d.ResizeSurface(window.Width, window.Height);
                window.PumpInput(app.Input);
                double now = clock.NowSeconds;
                double dt = now - last;
                last = now;
                app.Frame(dt);
                Pace(pacer, clock, frameStart);
            }
        }
        finally
        {
            try
            {
                app.Stop();
            }
            finally
            {
                if (saves != null) app.TryRollbackPlatformSaveStore(saves);
                // Cleared only when the app still points at this window, because the window is
                // disposed when the method returns.
                if (ReferenceEquals(app.Surface, window)) app.Surface = null;
                try
                {
                    audio?.Dispose();
                }
                finally
                {
                    try
                    {
                        d.Dispose();
                    }
                    finally
                    {
                        if (ReferenceEquals(app.Device, d)) app.Device = null;
                    }
                }
            }
        }
    }
}
