/*
 * Wraps one GLFW window for the desktop engine: it creates the window with hints from
 * NativeWindowOptions, exposes native handles for a wgpu surface, and moves keyboard, mouse,
 * scroll and text input into InputState. A process-wide lock with an init flag and a live-window
 * count makes the first window initialize GLFW and the last released window terminate it. Native
 * callbacks only buffer data. PollEvents runs GLFW's event pump and tracks framebuffer size and
 * display changes, and PumpInput or ConsumeDroppedFiles then drains those buffers. Mode switches
 * save windowed placement on the way into fullscreen and restore it on the way back, and the Async
 * members work synchronously and report failure as false or null.
 */
using System.Runtime.InteropServices;
using Lornera.Engine.Graphics.Backends.WgpuNative;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Platform.Desktop;

/// <summary>GLFW native window (desktop): surface handles for wgpu + input pumping into <see cref="InputState"/>.</summary>
public sealed partial class NativeWindow : IWindowSurface, IDisplaySurface, IGameSurface, IDisposable
{
    /// <summary>GLFW is a process-wide C library. Calling init/terminate independently for
    /// multiple windows corrupts its own input queue and frequently leaves the native process
    /// terminated before the managed finalizer runs. Windows share one initialization lifetime
    /// and terminate only after the last native window is destroyed.</summary>
    private static readonly object GlfwLifetimeSync = new();
    /// <summary>
    /// Set once glfwInit succeeds and cleared on glfwTerminate; it is read and written only inside
    /// GlfwLifetimeSync.
    /// </summary>
    private static bool _glfwInitialized;
    /// <summary>
    /// Count of live native windows across all instances, also guarded by GlfwLifetimeSync;
    /// glfwTerminate runs when it drops to zero.
    /// </summary>
    private static int _windowCount;
    /// <summary>
    /// Native window pointer, zero after ReleaseNativeWindow; most public methods check it and
    /// return false or null instead of calling GLFW.
    /// </summary>
    public nint Handle { get; private set; }
    /// <summary>
    /// Holds framebuffer pixels, not the logical window width; set from glfwGetFramebufferSize in
    /// the constructor and in PollEvents.
    /// </summary>
    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>
    /// Raised by PollEvents with the new framebuffer width and height, after Width and Height
    /// already hold those values.
    /// </summary>
    public event Action<int, int>? Resized;

    /// <summary>Translated typed characters, buffered between frames.</summary>
    private readonly List<uint> _pendingChars = [];
    /// <summary>
    /// Dropped file paths copied out of OnDrop, held until ConsumeDroppedFiles drains them.
    /// </summary>
    private readonly List<string> _pendingDrops = [];
    /// <summary>
    /// These delegate fields are assigned once in the constructor and referenced for the instance's
    /// lifetime, which keeps the function pointers given to GLFW valid.
    /// </summary>
    private readonly GlfwNativeMethods.GlfwCharFun _charFun;
    private readonly GlfwNativeMethods.GlfwScrollFun _scrollFun;
    private readonly GlfwNativeMethods.GlfwDropFun _dropFun;
    private readonly GlfwNativeMethods.GlfwWindowFocusFun _focusFun;
    private readonly GlfwNativeMethods.GlfwWindowIconifyFun _iconifyFun;
    /// <summary>
    /// Null until AttachLifecycle; while null, focus and iconify events are dropped.
    /// </summary>
    private AppLifecycle? _lifecycle;
    /// <summary>
    /// Sum of vertical wheel offsets since the last PumpInput; callbacks of +1 and -0.5 leave 0.5.
    /// </summary>
    private double _pendingScrollY;
    /// <summary>Content scale reported by GLFW for this window.</summary>
    public float ScaleX { get; private set; } = 1f;
    public float ScaleY { get; private set; } = 1f;
    /// <summary>
    /// Changed only by TrySetWindowMode, after its native calls have returned.
    /// </summary>
    public WindowMode Mode { get; private set; }
    /// <summary>
    /// -1 until RefreshDisplayState first runs; afterwards an index into the current ReadMonitors
    /// list, or -1 when no monitors are reported.
    /// </summary>
    private int _monitorIndex = -1;
    public int MonitorIndex => _monitorIndex;
    /// <summary>
    /// Raised by RefreshDisplayState during polls when scale or monitor change, and after every
    /// successful mode change.
    /// </summary>
    public event Action? DisplayChanged;
    private bool _isBorderless;
    /// <summary>
    /// The restore fields record windowed position, size and decoration when a fullscreen mode is
    /// entered; until that happens _restoreCaptured is false and RestoreWindowedPlacement falls
    /// back to the monitor work area.
    /// </summary>
    private bool _restoreBorderless;
    private bool _restoreCaptured;
    private int _restoreX;
    private int _restoreY;
    private int _restoreWidth;
    private int _restoreHeight;
    /// <summary>
    /// Enumerates monitors again on each access, so indices can shift between reads if displays
    /// change.
    /// </summary>
    public IReadOnlyList<DisplayMonitor> Monitors => ReadMonitors().Descriptions;
    public string Title { get; private set; }
    /// <summary>
    /// Last requested cursor shape, kept even while captured so releasing capture can choose hidden
    /// or normal mode.
    /// </summary>
    public WindowCursor Cursor { get; private set; }
    public bool IsTransparent { get; }
    /// <summary>
    /// Standard cursor objects created on demand, one per requested shape; all are destroyed in
    /// ReleaseNativeWindow.
    /// </summary>
    private readonly Dictionary<WindowCursor, nint> _cursorHandles = [];
    /// <summary>
    /// Mirrors the last SetCursorCaptured argument; SetCursorAsync checks it to leave the disabled
    /// cursor mode alone.
    /// </summary>
    private bool _cursorCaptured;
    // GLFW platform ids stay in this desktop adapter rather than leaking into the platform contract.
    public string PlatformName => GlfwNativeMethods.glfwGetPlatform() switch
    {
        GlfwNativeMethods.GLFW_PLATFORM_X11 => "X11",
        GlfwNativeMethods.GLFW_PLATFORM_WAYLAND => "Wayland",
        GlfwNativeMethods.GLFW_PLATFORM_NULL => "Null",
        GlfwNativeMethods.GLFW_PLATFORM_COCOA => "Cocoa",
        GlfwNativeMethods.GLFW_PLATFORM_WIN32 => "Win32",
        _ => "unknown"
    };
    /// <summary>
    /// Forwards to the full constructor with a default-valued NativeWindowOptions.
    /// </summary>
    public NativeWindow(string title, int width, int height) : this(title, width, height, default) { }

    /// <summary>
    /// Arguments are validated before any native call, so bad input throws without touching GLFW
    /// state. Creation runs under GlfwLifetimeSync, and the later setup runs outside it inside a
    /// try that releases the window on any exception.
    /// </summary>
    public NativeWindow(string title, int width, int height, NativeWindowOptions options)
    {
        // Keep delegate instances rooted for the whole lifetime of the native callbacks.
        // A stored pointer alone would not stop the managed delegate from being collected.
        if (!WindowSurfaceRules.IsValidTitle(title)) throw new ArgumentException(
            "Window title is invalid or exceeds the UTF-8 limit.", nameof(title));
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        // Method-group conversions create the delegate instances that the fields then keep alive.
        _charFun = OnChar;
        _scrollFun = OnScroll;
        _dropFun = OnDrop;
        _focusFun = OnWindowFocus;
        _iconifyFun = OnWindowIconify;
        IsTransparent = options.Transparent;
        _isBorderless = options.Borderless;
        Title = title;
        // Checked before taking the lock, so a missing library throws
        // PlatformNotSupportedException without changing the shared counters.
        if (!GlfwNativeMethods.IsAvailable())
            throw new PlatformNotSupportedException("GLFW shared library not found. Install glfw3 or run headless.");
        lock (GlfwLifetimeSync)
        {
        // Only the first window, or the first after a terminate, initializes GLFW; later windows
        // reuse that instance, so the platform hint applies once per lifetime.
        if (!_glfwInitialized)
        {
            // On Linux X11 is requested first unless Wayland is asked for explicitly, or the
            // native platform is preferred and a Wayland display is present. If X11 cannot be
            // initialized, GLFW falls back to any available platform.
            bool wayland = string.Equals(
                Environment.GetEnvironmentVariable("LORNERA_GLFW_PLATFORM"), "wayland",
                StringComparison.OrdinalIgnoreCase) ||
                (options.PreferNativePlatform &&
                    !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")));
            // On systems other than Linux this is false and no platform hint is set, so GLFW picks
            // its own backend.
            bool linux = OperatingSystem.IsLinux() && !wayland;
            if (linux) GlfwNativeMethods.glfwInitHint(
                GlfwNativeMethods.GLFW_PLATFORM_HINT, GlfwNativeMethods.GLFW_PLATFORM_X11);
            // glfwInit returns 0 on failure.
            if (GlfwNativeMethods.glfwInit() == 0)
            {
                // Only the X11-hinted attempt gets a retry with the hint reset to any platform;
                // Wayland or non-Linux failures throw at once.
                if (linux)
                {
                    GlfwNativeMethods.glfwInitHint(
                        GlfwNativeMethods.GLFW_PLATFORM_HINT, GlfwNativeMethods.GLFW_PLATFORM_ANY);
                    if (GlfwNativeMethods.glfwInit() == 0)
                        throw new InvalidOperationException("glfwInit failed (no display? run the null/headless backend on CI).");
                }
                else throw new InvalidOperationException("glfwInit failed (no display? run the null/headless backend on CI).");
            }
            // Set only after a successful init, so a throw above leaves the flag false and the
            // next window tries again.
            _glfwInitialized = true;
        }
        // Hints apply to the next window created; NO_API means no OpenGL context is made, since
        // the window is handed to wgpu through GetSurfaceSource.
        GlfwNativeMethods.glfwWindowHint(GlfwNativeMethods.GLFW_CLIENT_API, GlfwNativeMethods.GLFW_NO_API);
        GlfwNativeMethods.glfwWindowHint(GlfwNativeMethods.GLFW_RESIZABLE, 1);
        // The same option was stored in _isBorderless above, so CaptureWindowedPlacement can
        // remember it later.
        GlfwNativeMethods.glfwWindowHint(GlfwNativeMethods.GLFW_DECORATED, options.Borderless ? 0 : 1);
        GlfwNativeMethods.glfwWindowHint(GlfwNativeMethods.GLFW_FLOATING, options.AlwaysOnTop ? 1 : 0);
        GlfwNativeMethods.glfwWindowHint(GlfwNativeMethods.GLFW_TRANSPARENT_FRAMEBUFFER, options.Transparent ? 1 : 0);
        // The requested size is in window coordinates; the framebuffer size is read back
        // separately below.
        Handle = GlfwNativeMethods.glfwCreateWindow(width, height, title, IntPtr.Zero, IntPtr.Zero);
        if (Handle == IntPtr.Zero)
        {
            // With no other live window, the fresh init is undone so GLFW is not left running with
            // nothing to terminate it; _windowCount is not incremented on this path.
            if (_windowCount == 0)
            {
                GlfwNativeMethods.glfwTerminate();
                _glfwInitialized = false;
            }
            throw new InvalidOperationException("glfwCreateWindow failed.");
        }
        // Counted inside the lock and before further setup, so the decrement in
        // ReleaseNativeWindow from the catch below stays balanced.
        _windowCount++;
        }
        // Any exception from here releases the window, decrementing _windowCount and possibly
        // terminating GLFW, then rethrows.
        try
        {
        // Raw input is requested per capture transaction. Keeping the ordinary pointer system
        // CURSOR_NORMAL makes release/window focus loss return to menu-cursor usage immediately.
        GlfwNativeMethods.glfwSetInputMode(Handle, GlfwNativeMethods.GLFW_STICKY_KEYS, 1);
        GlfwNativeMethods.glfwSetInputMode(Handle, GlfwNativeMethods.GLFW_STICKY_MOUSE_BUTTONS, 1);
        if (options.MousePassthrough) SetMousePassthrough(true);
        int fbw, fbh;
        // Width and Height start as framebuffer pixels, which can differ from the requested size
        // on scaled displays.
        GlfwNativeMethods.glfwGetFramebufferSize(Handle, out fbw, out fbh);
        Width = fbw;
        Height = fbh;
        // No event is raised because no handler can have subscribed during construction.
        RefreshDisplayState(raiseEvent: false);
        // Callbacks are registered after sizing; events arrive only during later glfwPollEvents
        // calls and land in the pending buffers.
        GlfwNativeMethods.glfwSetCharCallback(Handle, Marshal.GetFunctionPointerForDelegate(_charFun));
        GlfwNativeMethods.glfwSetScrollCallback(Handle, Marshal.GetFunctionPointerForDelegate(_scrollFun));
        GlfwNativeMethods.glfwSetDropCallback(Handle, Marshal.GetFunctionPointerForDelegate(_dropFun));
        GlfwNativeMethods.glfwSetWindowFocusCallback(Handle, Marshal.GetFunctionPointerForDelegate(_focusFun));
        GlfwNativeMethods.glfwSetWindowIconifyCallback(Handle, Marshal.GetFunctionPointerForDelegate(_iconifyFun));
        // A non-windowed initial mode that cannot be applied throws, and the catch turns that into
        // a released window.
        if (options.InitialMode != WindowMode.Windowed
            && !TrySetWindowMode(options.InitialMode, options.MonitorIndex))
            throw new InvalidOperationException(
                $"GLFW could not enter {options.InitialMode} on monitor {options.MonitorIndex}.");
        }
        catch
        {
            // The caller never receives an instance to dispose, so the window and counters are
            // released here.
            ReleaseNativeWindow();
            throw;
        }
    }

    /// <summary>
    /// Codepoints are queued raw and forwarded by PumpInput in arrival order.
    /// </summary>
    private void OnChar(nint window, uint codepoint) => _pendingChars.Add(codepoint);

    /// <summary>GLFW scroll callback; accumulates vertical wheel offsets between frames.</summary>
    private void OnScroll(nint window, double xoffset, double yoffset) => _pendingScrollY += yoffset;

    /// <summary>
    /// GLFW_TRUE means focus gained; any other value is passed on as focus lost.
    /// </summary>
    private void OnWindowFocus(nint window, int focused) =>
        _lifecycle?.SetFocus(focused == GlfwNativeMethods.GLFW_TRUE);

    /// <summary>
    /// Minimizing pauses the attached lifecycle and restoring resumes it; events before
    /// AttachLifecycle are ignored.
    /// </summary>
    private void OnWindowIconify(nint window, int iconified)
    {
        if (_lifecycle is null) return;
        if (iconified == GlfwNativeMethods.GLFW_TRUE) _lifecycle.Pause();
        else _lifecycle.Resume();
    }

    /// <summary>Connect window events to the same explicit lifecycle owner used by the host.
    /// The app must be paused before attaching so an already-minimized window is not dropped.</summary>
    public void AttachLifecycle(AppLifecycle lifecycle) =>
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));

    /// <summary>GLFW drop callback. GLFW owns paths only during the callback, so copy them.</summary>
    private void OnDrop(nint window, int count, nint paths)
    {
        // paths points to an array of count native string pointers, nint.Size bytes apart; with
        // 8-byte pointers, entry 2 is read at offset 16.
        for (int i = 0; i < count; i++)
        {
            string? path = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(paths, i * nint.Size));
            // Null or empty strings are skipped, so fewer than count paths can be queued.
            if (!string.IsNullOrEmpty(path)) _pendingDrops.Add(path);
        }
    }

    /// <summary>Drain paths that GLFW reported since the previous polling pass.</summary>
    public IReadOnlyList<string> ConsumeDroppedFiles()
    {
        // Returns an empty collection rather than null when nothing was dropped.
        if (_pendingDrops.Count == 0) return [];
        // The caller gets its own array, so clearing the buffer and later drops do not change it.
        string[] drained = _pendingDrops.ToArray();
        _pendingDrops.Clear(); return drained;
    }

    /// <summary>GLFW exposes one pointer with two representations: the normal cursor and a
    /// disabled/virtual focus lock. Combat-look capture needs the latter; menus and a released
    /// cursor need the former (its possibly app-specific shape remains restored).</summary>
    public void SetCursorCaptured(bool captured)
    {
        // Recorded before the native call so SetCursorAsync stops replacing the disabled mode.
        _cursorCaptured = captured;
        // Releasing capture honours a Hidden shape by choosing hidden mode instead of normal.
        GlfwNativeMethods.glfwSetInputMode(Handle, GlfwNativeMethods.GLFW_CURSOR, captured
            ? GlfwNativeMethods.GLFW_CURSOR_DISABLED
            : Cursor == WindowCursor.Hidden
                ? GlfwNativeMethods.GLFW_CURSOR_HIDDEN
                : GlfwNativeMethods.GLFW_CURSOR_NORMAL);
        // This is only a requested transaction; unsupported hardware/backends intentionally
        // keep ordinary OS mouse acceleration instead of silently revealing a menu cursor.
        if (captured && GlfwNativeMethods.glfwRawMouseMotionSupported() == GlfwNativeMethods.GLFW_TRUE)
            GlfwNativeMethods.glfwSetInputMode(
                Handle,
                GlfwNativeMethods.GLFW_RAW_MOUSE_MOTION,
                GlfwNativeMethods.GLFW_TRUE);
    }

    /// <summary>
    /// Changes decoration at runtime and records the state that CaptureWindowedPlacement saves.
    /// </summary>
    public void SetBorderless(bool borderless)
    {
        GlfwNativeMethods.glfwSetWindowAttrib(Handle, GlfwNativeMethods.GLFW_DECORATED,
            borderless ? 0 : 1);
        _isBorderless = borderless;
    }

    /// <summary>
    /// Floating keeps the window above other windows; unlike borderless, this state is not kept in
    /// a field.
    /// </summary>
    public void SetAlwaysOnTop(bool onTop)
    {
        GlfwNativeMethods.glfwSetWindowAttrib(Handle, GlfwNativeMethods.GLFW_FLOATING,
            onTop ? GlfwNativeMethods.GLFW_TRUE : GlfwNativeMethods.GLFW_FALSE);
    }

    /// <summary>Toggle GLFW's per-window mouse passthrough attribute (GLFW 3.4+). A runtime
    /// that predates the attribute makes this a silent no-op.</summary>
    public void SetMousePassthrough(bool passthrough)
    {
        // The catch swallows any exception from the native call, not only a missing entry point.
        try { GlfwNativeMethods.glfwSetWindowAttrib(Handle, GlfwNativeMethods.GLFW_MOUSE_PASSTHROUGH,
            passthrough ? GlfwNativeMethods.GLFW_TRUE : GlfwNativeMethods.GLFW_FALSE); }
        catch { /* pre-3.4 runtime: no native passthrough on this system */ }
    }

    /// <summary>
    /// Position uses GLFW screen coordinates for the content area's upper-left corner.
    /// </summary>
    public void SetPosition(int x, int y) => GlfwNativeMethods.glfwSetWindowPos(Handle, x, y);

    /// <summary>
    /// Reads the same screen coordinates that SetPosition writes.
    /// </summary>
    public (int X, int Y) GetPosition()
    {
        GlfwNativeMethods.glfwGetWindowPos(Handle, out int x, out int y);
        return (x, y);
    }

    /// <summary>
    /// Like the other Async members, the work is synchronous and the returned Task is already
    /// completed.
    /// </summary>
    public Task<bool> SetTitleAsync(string title)
    {
        // A released window or a title that WindowSurfaceRules rejects returns false without a
        // native call, and Title keeps its old value.
        if (Handle == IntPtr.Zero || !WindowSurfaceRules.IsValidTitle(title)) return Task.FromResult(false);
        // Title changes only after the native call returns.
        try { GlfwNativeMethods.glfwSetWindowTitle(Handle, title); Title = title; return Task.FromResult(true); }
        catch (EntryPointNotFoundException) { return Task.FromResult(false); }
    }

    /// <summary>
    /// The unsigned cast rejects negatives and any value past Hidden in one comparison; -1 becomes
    /// 4294967295 and fails.
    /// </summary>
    public Task<bool> SetCursorAsync(WindowCursor cursor)
    {
        if (Handle == IntPtr.Zero || (uint)cursor > (uint)WindowCursor.Hidden)
            return Task.FromResult(false);
        try
        {
            // Stored before any native work, so releasing capture later sees the requested shape
            // even when this call returns early.
            Cursor = cursor;
            // While captured, the cursor stays disabled and the shape is only recorded.
            if (_cursorCaptured) return Task.FromResult(true);
            if (cursor == WindowCursor.Hidden)
            {
                GlfwNativeMethods.glfwSetInputMode(Handle, GlfwNativeMethods.GLFW_CURSOR,
                    GlfwNativeMethods.GLFW_CURSOR_HIDDEN);
                return Task.FromResult(true);
            }
            // Each shape's cursor is created once and reused. A shape the platform cannot create
            // falls back to the arrow cursor, which is then cached under the requested shape.
            if (!_cursorHandles.TryGetValue(cursor, out nint handle))
            {
                handle = GlfwNativeMethods.glfwCreateStandardCursor(MapCursor(cursor));
                if (handle == IntPtr.Zero && cursor != WindowCursor.Default)
                    handle = GlfwNativeMethods.glfwCreateStandardCursor(GlfwNativeMethods.GLFW_ARROW_CURSOR);
                // Returns false only when both the requested shape and the arrow fallback could
                // not be created.
                if (handle == IntPtr.Zero) return Task.FromResult(false);
                _cursorHandles[cursor] = handle;
            }
            GlfwNativeMethods.glfwSetCursor(Handle, handle);
            // Normal mode undoes any earlier hidden mode.
            GlfwNativeMethods.glfwSetInputMode(Handle, GlfwNativeMethods.GLFW_CURSOR,
                GlfwNativeMethods.GLFW_CURSOR_NORMAL);
            return Task.FromResult(true);
        }
        catch (EntryPointNotFoundException) { return Task.FromResult(false); }
    }

    /// <summary>
    /// Returns null for a released window, an empty clipboard, an over-long string, or text
    /// WindowSurfaceRules rejects.
    /// </summary>
    public unsafe Task<string?> ReadClipboardTextAsync()
    {
        if (Handle == IntPtr.Zero) return Task.FromResult<string?>(null);
        try
        {
            IntPtr pointer = GlfwNativeMethods.glfwGetClipboardString(Handle);
            if (pointer == IntPtr.Zero) return Task.FromResult<string?>(null);
            // GLFW's string is NUL-terminated and pointer-backed. Read only up to a fixed
            // 1 MiB bound instead of scanning arbitrary memory into a managed string.
            const int max = 1048576;
            byte* bytes = (byte*)pointer;
            int length = 0;
            while (length <= max && bytes[length] != 0) length++;
            if (length > max) return Task.FromResult<string?>(null);
            // Decodes exactly the counted bytes as UTF-8.
            string text = Marshal.PtrToStringUTF8(pointer, length);
            return Task.FromResult(WindowSurfaceRules.IsValidClipboardText(text) ? text : null);
        }
        catch (EntryPointNotFoundException) { return Task.FromResult<string?>(null); }
    }

    /// <summary>
    /// Rejected text returns false before the clipboard is touched.
    /// </summary>
    public Task<bool> WriteClipboardTextAsync(string text)
    {
        if (Handle == IntPtr.Zero || !WindowSurfaceRules.IsValidClipboardText(text))
            return Task.FromResult(false);
        try { GlfwNativeMethods.glfwSetClipboardString(Handle, text); return Task.FromResult(true); }
        catch (EntryPointNotFoundException) { return Task.FromResult(false); }
    }

    /// <summary>
    /// Max limits default to GLFW_DONT_CARE, GLFW's value for no limit; WindowSurfaceRules checks
    /// the four values together first.
    /// </summary>
    public Task<bool> SetSizeLimitsAsync(int minWidth, int minHeight,
        int maxWidth = GlfwNativeMethods.GLFW_DONT_CARE, int maxHeight = GlfwNativeMethods.GLFW_DONT_CARE)
    {
        if (Handle == IntPtr.Zero || !WindowSurfaceRules.IsValidSizeLimits(
            minWidth, minHeight, maxWidth, maxHeight)) return Task.FromResult(false);
        try
        {
            GlfwNativeMethods.glfwSetWindowSizeLimits(Handle, minWidth, minHeight, maxWidth, maxHeight);
            return Task.FromResult(true);
        }
        catch (EntryPointNotFoundException) { return Task.FromResult(false); }
    }
    /// <summary>
    /// IsValidIcon checks dimensions and buffer before the array is pinned, and a single image is
    /// passed.
    /// </summary>
    public unsafe Task<bool> SetIconAsync(int width, int height, byte[] rgba8)
    {
        if (Handle == IntPtr.Zero || !WindowSurfaceRules.IsValidIcon(width, height, rgba8))
            return Task.FromResult(false);
        try
        {
            fixed (byte* pixels = rgba8)
            {
                // glfwSetWindowIcon copies the pixel data before returning. The fixed pointer
                // therefore remains inside this synchronous native call, preventing GC movement.
                GlfwNativeMethods.GlfwImage image = new()
                {
                    Width = width, Height = height, Pixels = (nint)pixels
                };
                // &image points at a stack local that stays valid for the duration of this call.
                GlfwNativeMethods.glfwSetWindowIcon(Handle, 1, (nint)(&image));
            }
            return Task.FromResult(true);
        }
        catch (EntryPointNotFoundException) { return Task.FromResult(false); }
    }

    /// <summary>
    /// Shapes without an explicit arm, including Default, map to the arrow cursor.
    /// </summary>
    private static int MapCursor(WindowCursor cursor) => cursor switch
    {
        WindowCursor.VerticalText => GlfwNativeMethods.GLFW_IBEAM_CURSOR,
        WindowCursor.Crosshair => GlfwNativeMethods.GLFW_CROSSHAIR_CURSOR,
        WindowCursor.Handpoint => GlfwNativeMethods.GLFW_POINTING_HAND_CURSOR,
        WindowCursor.ResizeHorizontal => GlfwNativeMethods.GLFW_RESIZE_EW_CURSOR,
        WindowCursor.ResizeVertical => GlfwNativeMethods.GLFW_RESIZE_NS_CURSOR,
        WindowCursor.ResizeNorthWestSouthEast => GlfwNativeMethods.GLFW_RESIZE_NWSE_CURSOR,
        WindowCursor.ResizeNorthEastSouthWest => GlfwNativeMethods.GLFW_RESIZE_NESW_CURSOR,
        WindowCursor.ResizeAll => GlfwNativeMethods.GLFW_RESIZE_ALL_CURSOR,
        WindowCursor.NotAllowed => GlfwNativeMethods.GLFW_NOT_ALLOWED_CURSOR,
        _ => GlfwNativeMethods.GLFW_ARROW_CURSOR,
    };

    /// <summary>
    /// Wraps the synchronous TrySetWindowMode result in a completed Task.
    /// </summary>
    public Task<bool> SetWindowModeAsync(WindowMode mode, int monitorIndex = -1) =>
        Task.FromResult(TrySetWindowMode(mode, monitorIndex));

    /// <summary>
    /// Picks a monitor, saves windowed placement when leaving windowed mode, and applies the mode.
    /// It then refreshes scale and monitor and raises DisplayChanged whether or not anything
    /// visible changed.
    /// </summary>
    private bool TrySetWindowMode(WindowMode mode, int monitorIndex)
    {
        // The unsigned cast rejects negative modes and anything past FullscreenExclusive.
        if (Handle == IntPtr.Zero || (uint)mode > (uint)WindowMode.FullscreenExclusive) return false;
        MonitorInventory inventory;
        try { inventory = ReadMonitors(); }
        catch (EntryPointNotFoundException) { return false; }
        // Without monitors there is no target rectangle, so the call fails.
        if (inventory.Descriptions.Length == 0) return false;
        int index = monitorIndex;
        if (index < 0)
        {
            GlfwNativeMethods.glfwGetWindowPos(Handle, out int x, out int y);
            GlfwNativeMethods.glfwGetWindowSize(Handle, out int w, out int h);
            // A negative index means use the monitor that DisplaySelection.ByLargestOverlap
            // returns for the window's current position and size.
            index = DisplaySelection.ByLargestOverlap(inventory.Descriptions, x, y, w, h);
        }
        // Rejects an explicit index past the list and any out-of-range result from the overlap
        // lookup.
        if ((uint)index >= (uint)inventory.Descriptions.Length) return false;

        // Saved so a missing entry point midway can roll back Mode and the monitor index;
        // placement changes already made stay as they are.
        var previousMode = Mode;
        int previousMonitor = _monitorIndex;
        try
        {
            // Placement is captured only on the transition out of windowed mode, so moving between
            // two fullscreen modes keeps the original windowed geometry.
            if (mode != WindowMode.Windowed && Mode == WindowMode.Windowed) CaptureWindowedPlacement();
            DisplayMonitor target = inventory.Descriptions[index];
            nint targetHandle = inventory.Handles[index];
            switch (mode)
            {
                case WindowMode.Windowed:
                    RestoreWindowedPlacement(target);
                    break;
                case WindowMode.BorderlessFullscreen:
                    // Leaving exclusive fullscreen first detaches the window from its monitor onto
                    // the target rectangle, before it is made borderless and fitted to that
                    // rectangle.
                    if (Mode == WindowMode.FullscreenExclusive)
                        GlfwNativeMethods.glfwSetWindowMonitor(Handle, IntPtr.Zero,
                            target.X, target.Y, target.Width, target.Height, GlfwNativeMethods.GLFW_DONT_CARE);
                    SetBorderless(true);
                    GlfwNativeMethods.glfwSetWindowPos(Handle, target.X, target.Y);
                    GlfwNativeMethods.glfwSetWindowSize(Handle, target.Width, target.Height);
                    break;
                case WindowMode.FullscreenExclusive:
                    // With a monitor given, glfwSetWindowMonitor ignores the 0, 0 position; a
                    // reported refresh rate of 0 becomes GLFW_DONT_CARE.
                    GlfwNativeMethods.glfwSetWindowMonitor(Handle, targetHandle, 0, 0,
                        target.Width, target.Height,
                        target.RefreshRate > 0 ? target.RefreshRate : GlfwNativeMethods.GLFW_DONT_CARE);
                    break;
            }
            Mode = mode;
            _monitorIndex = index;
            // raiseEvent is false because DisplayChanged is raised on the next line regardless,
            // which avoids a second event.
            RefreshDisplayState(raiseEvent: false);
            DisplayChanged?.Invoke();
            return true;
        }
        catch (EntryPointNotFoundException)
        {
            Mode = previousMode;
            _monitorIndex = previousMonitor;
            return false;
        }
    }

    /// <summary>
    /// Sizes are clamped to at least 1, so a later restore never asks GLFW for a zero-sized window.
    /// </summary>
    private void CaptureWindowedPlacement()
    {
        GlfwNativeMethods.glfwGetWindowPos(Handle, out _restoreX, out _restoreY);
        GlfwNativeMethods.glfwGetWindowSize(Handle, out _restoreWidth, out _restoreHeight);
        _restoreWidth = Math.Max(1, _restoreWidth);
        _restoreHeight = Math.Max(1, _restoreHeight);
        _restoreBorderless = _isBorderless;
        _restoreCaptured = true;
    }

    /// <summary>
    /// Without a captured placement, the window goes to the work area origin at up to 1280x720. A
    /// 1920x1040 work area at (0, 40) gives 1280x720 at (0, 40), and a 1024x600 one gives 1024x600.
    /// </summary>
    private void RestoreWindowedPlacement(DisplayMonitor fallback)
    {
        int x = _restoreCaptured ? _restoreX : fallback.WorkX;
        int y = _restoreCaptured ? _restoreY : fallback.WorkY;
        int width = _restoreCaptured ? _restoreWidth : Math.Max(1, Math.Min(1280, fallback.WorkWidth));
        int height = _restoreCaptured ? _restoreHeight : Math.Max(1, Math.Min(720, fallback.WorkHeight));
        // Exclusive fullscreen is left through glfwSetWindowMonitor with a null monitor; in the
        // other modes moving and resizing is enough.
        if (Mode == WindowMode.FullscreenExclusive)
            GlfwNativeMethods.glfwSetWindowMonitor(Handle, IntPtr.Zero, x, y, width, height,
                GlfwNativeMethods.GLFW_DONT_CARE);
        else
        {
            GlfwNativeMethods.glfwSetWindowPos(Handle, x, y);
            GlfwNativeMethods.glfwSetWindowSize(Handle, width, height);
        }
        // Decoration is removed only if the window was borderless when captured; with no capture
        // the window ends up decorated.
        SetBorderless(_restoreCaptured && _restoreBorderless);
    }

    /// <summary>
    /// Reads GLFW's close flag for this window; CancelCloseRequest resets it.
    /// </summary>
    public bool ShouldClose => GlfwNativeMethods.glfwWindowShouldClose(Handle) != GlfwNativeMethods.GLFW_FALSE;

    /// <summary>
    /// Lets the host veto a close by clearing the flag; a no-op after release.
    /// </summary>
    public void CancelCloseRequest()
    {
        if (Handle != IntPtr.Zero) GlfwNativeMethods.glfwSetWindowShouldClose(Handle, 0);
    }

    /// <summary>Polls events; returns true when the framebuffer size changed.</summary>
    public bool PollEvents()
    {
        // The char, scroll, drop, focus and iconify callbacks run inside this call and fill the
        // pending buffers.
        GlfwNativeMethods.glfwPollEvents();
        GlfwNativeMethods.glfwGetFramebufferSize(Handle, out int w, out int h);
        // Compared with the previous values. 1280x720 to 1280x720 returns false; 1280x720 to
        // 1920x1080 raises Resized(1920, 1080) and returns true.
        bool resized = w != Width || h != Height;
        Width = w; Height = h;
        if (resized) Resized?.Invoke(w, h);
        // Scale and monitor changes raise DisplayChanged separately from Resized.
        RefreshDisplayState(true);
        return resized;
    }

    /// <summary>
    /// Scales are kept positive and finite, falling back to 1; a missing content-scale entry point
    /// sets both to 1.
    /// </summary>
    private void RefreshDisplayState(bool raiseEvent)
    {
        float oldX = ScaleX, oldY = ScaleY;
        int oldMonitor = _monitorIndex;
        try
        {
            GlfwNativeMethods.glfwGetWindowContentScale(Handle, out float scaleX, out float scaleY);
            ScaleX = float.IsFinite(scaleX) && scaleX > 0f ? scaleX : 1f;
            ScaleY = float.IsFinite(scaleY) && scaleY > 0f ? scaleY : 1f;
        }
        catch (EntryPointNotFoundException) { ScaleX = ScaleY = 1f; }
        MonitorInventory inventory = ReadMonitors();
        // In exclusive fullscreen this handle is found in the list. When it matches none of the
        // listed handles, the index comes from window overlap instead.
        nint current = GlfwNativeMethods.glfwGetWindowMonitor(Handle);
        _monitorIndex = Array.IndexOf(inventory.Handles, current);
        // With no monitors the index stays -1.
        if (_monitorIndex < 0 && inventory.Descriptions.Length > 0)
        {
            GlfwNativeMethods.glfwGetWindowPos(Handle, out int x, out int y);
            GlfwNativeMethods.glfwGetWindowSize(Handle, out int w, out int h);
            _monitorIndex = DisplaySelection.ByLargestOverlap(inventory.Descriptions, x, y, w, h);
        }
        // Uses exact float comparison; a change in either scale or in the monitor index raises a
        // single event.
        if (raiseEvent && (oldX != ScaleX || oldY != ScaleY || oldMonitor != _monitorIndex))
            DisplayChanged?.Invoke();
    }

    /// <summary>
    /// Parallel arrays: Descriptions[i] and Handles[i] describe the same monitor.
    /// </summary>
    private readonly record struct MonitorInventory(DisplayMonitor[] Descriptions, nint[] Handles);

    /// <summary>
    /// Builds one DisplayMonitor per GLFW monitor, replacing missing or invalid values with
    /// defaults so callers never see a zero size or scale.
    /// </summary>
    private static MonitorInventory ReadMonitors()
    {
        nint monitors = GlfwNativeMethods.glfwGetMonitors(out int count);
        // A null array or non-positive count yields two empty arrays rather than null.
        if (monitors == IntPtr.Zero || count <= 0)
            return new MonitorInventory([], []);
        // At most 64 monitors are described; any beyond that are ignored.
        count = Math.Min(count, 64);
        var descriptions = new DisplayMonitor[count];
        var handles = new nint[count];
        nint primary = GlfwNativeMethods.glfwGetPrimaryMonitor();
        for (int i = 0; i < count; i++)
        {
            nint monitor = Marshal.ReadIntPtr(monitors, i * nint.Size);
            handles[i] = monitor;
            GlfwNativeMethods.glfwGetMonitorPos(monitor, out int x, out int y);
            nint modePointer = GlfwNativeMethods.glfwGetVideoMode(monitor);
            // A missing video mode leaves a zeroed struct, which the clamps below turn into a 1x1
            // monitor at 0 Hz.
            GlfwNativeMethods.GlfwVideoMode mode = modePointer == IntPtr.Zero
                ? default : Marshal.PtrToStructure<GlfwNativeMethods.GlfwVideoMode>(modePointer);
            int width = Math.Max(1, mode.Width), height = Math.Max(1, mode.Height);
            // Work area and scale start as the full monitor rectangle and 1, so a GLFW without
            // these entry points still yields usable values.
            int workX = x, workY = y, workWidth = width, workHeight = height;
            float scaleX = 1, scaleY = 1;
            try
            {
                GlfwNativeMethods.glfwGetMonitorWorkarea(monitor, out workX, out workY, out workWidth, out workHeight);
                GlfwNativeMethods.glfwGetMonitorContentScale(monitor, out scaleX, out scaleY);
            }
            catch (EntryPointNotFoundException) { /* fixed monitor fallback for older GLFW */ }
            // An empty or negative work area is replaced by the whole monitor rectangle.
            if (workWidth <= 0 || workHeight <= 0) { workX = x; workY = y; workWidth = width; workHeight = height; }
            if (!float.IsFinite(scaleX) || scaleX <= 0) scaleX = 1;
            if (!float.IsFinite(scaleY) || scaleY <= 0) scaleY = 1;
            // A null name falls back to a one-based label, so the third monitor becomes "Monitor
            // 3".
            string name = Marshal.PtrToStringUTF8(GlfwNativeMethods.glfwGetMonitorName(monitor))
                ?? $"Monitor {i + 1}";
            // The id combines list position and name, so it changes if GLFW reorders its monitors.
            descriptions[i] = new DisplayMonitor($"glfw:{i}:{name}", name, x, y, width, height,
                workX, workY, workWidth, workHeight, Math.Max(0, mode.RefreshRate), scaleX, scaleY,
                monitor == primary);
        }
        return new MonitorInventory(descriptions, handles);
    }

    /// <summary>
    /// True at the first joystick slot GLFW reports as a gamepad; false when none is reported or
    /// the entry point is missing.
    /// </summary>
    public bool HasConnectedGamepad
    {
        get
        {
            try
            {
                for (int joystick = GlfwNativeMethods.GLFW_JOYSTICK_1;
                     joystick <= GlfwNativeMethods.GLFW_JOYSTICK_LAST; joystick++)
                {
                    if (GlfwNativeMethods.glfwJoystickIsGamepad(joystick)
                        == GlfwNativeMethods.GLFW_TRUE) return true;
                }
            }
            catch (EntryPointNotFoundException) { }
            return false;
        }
    }

    /// <summary>
    /// Reads current key, button and cursor state, then drains scroll and text and finally pumps
    /// gamepads; the buffers it drains are filled during PollEvents. Keys are walked from Key.A
    /// while their value is below 117, and keys that MapKey maps to 0 are skipped and keep their
    /// previous state.
    /// </summary>
    public void PumpInput(InputState input)
    {
        // A native input pump is scoped to the focused context. Clearing every poll would
        // erase queued IME text/control keys emitted by an editable surface before IMGUI runs.

        // Keyboard: poll a broad key set (covers all printable ASCII and common control keys).
        for (Key k = Key.A; (int)k < 117; k++)
            if (MapKey(k) is int gk and not 0) input.SetKey(k, GlfwNativeMethods.glfwGetKey(Handle, gk) == GlfwNativeMethods.GLFW_PRESS);

        // Mouse
        input.SetButton(PointerButton.Primary, GlfwNativeMethods.glfwGetMouseButton(Handle, GlfwNativeMethods.GLFW_MOUSE_BUTTON_LEFT) == GlfwNativeMethods.GLFW_PRESS);
        input.SetButton(PointerButton.Secondary, GlfwNativeMethods.glfwGetMouseButton(Handle, GlfwNativeMethods.GLFW_MOUSE_BUTTON_RIGHT) == GlfwNativeMethods.GLFW_PRESS);
        input.SetButton(PointerButton.Middle, GlfwNativeMethods.glfwGetMouseButton(Handle, GlfwNativeMethods.GLFW_MOUSE_BUTTON_MIDDLE) == GlfwNativeMethods.GLFW_PRESS);
        // The cursor comes in window coordinates; window and framebuffer sizes give the ratio that
        // converts it to framebuffer pixels.
        GlfwNativeMethods.glfwGetCursorPos(Handle, out double cx, out double cy);
        GlfwNativeMethods.glfwGetWindowSize(Handle, out int ww, out int wh);
        GlfwNativeMethods.glfwGetFramebufferSize(Handle, out int fw, out int fh);
        input.SetPointer(ScaleCursorToFramebuffer(new System.Numerics.Vector2((float)cx, (float)cy),
            ww, wh, fw, fh));

        // Scroll wheel
        if (_pendingScrollY != 0) { input.AddScroll((float)_pendingScrollY); _pendingScrollY = 0; }

        // Text input (typed characters since last frame)
        if (_pendingChars.Count > 0)
        {
            // Codepoints go out in arrival order, and the buffer is cleared so none is delivered
            // twice.
            foreach (uint cp in _pendingChars) input.AddTextInput(cp);
            _pendingChars.Clear();
        }

        // Gamepads are pumped last, after keyboard, mouse and text.
        PumpGamepads(input);
    }

    /// <summary>Convert GLFW window cursor coordinates to the physical framebuffer expected
    /// by the renderer/UI. Since GLFW 3.3 the two spaces differ on HiDPI and Wayland outputs.
    /// Invalid densities fall back to 1:1 and gigantic coordinates saturate at ±2^24
    /// rather than producing infinities after multiplication.</summary>
    internal static System.Numerics.Vector2 ScaleCursorToFramebuffer(System.Numerics.Vector2 logicalPosition,
        int windowWidth, int windowHeight, int framebufferWidth, int framebufferHeight)
    {
        // Each axis is scaled by drawable size over logical size, and a non-positive size on
        // either side gives ratio 1. With an 800x600 window, a 1600x1200 framebuffer and a cursor
        // at (100.5, 50), the result is (201, 100).
        float Scale(float coordinate, int logicalSize, int drawableSize)
        {
            // NaN or infinite coordinates map to 0 instead of propagating.
            if (!float.IsFinite(coordinate)) return 0f;
            double ratio = logicalSize > 0 && drawableSize > 0
                ? (double)drawableSize / logicalSize
                : 1d;
            if (!double.IsFinite(ratio) || ratio <= 0d) ratio = 1d;
            double scaled = coordinate * ratio;
            // Saturates at ±16777216, so 20,000,000 clamps to 16,777,216.
            if (scaled <= -16777216d) return -16777216f;
            if (scaled >= 16777216d) return 16777216f;
            return (float)scaled;
        }
        return new System.Numerics.Vector2(
            Scale(logicalPosition.X, windowWidth, framebufferWidth),
            Scale(logicalPosition.Y, windowHeight, framebufferHeight));
    }

    /// <summary>
    /// Sets the bit at the button's enum value only when down is exactly 1; a button value of 3
    /// adds 0b1000, and any other byte leaves mask unchanged.
    /// </summary>
    private static void AddButton(ref uint mask, GamepadButton button, byte down)
    {
        if (down == 1) mask |= 1u << (int)button;
    }

    /// <summary>
    /// Maps an axis in -1..1 to 0..1: -1 gives 0, 0 gives 0.5 and 1 gives 1.
    /// </summary>
    private static float Trigger(float value) => (value + 1f) * 0.5f;

    /// <summary>
    /// Windows and macOS are checked first; only the remaining systems reach the Wayland or X11
    /// choice.
    /// </summary>
    public WgpuSurfaceSource GetSurfaceSource()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return WgpuSurfaceSource.Windows(GlfwNativeMethods.glfwGetWin32Window(Handle));
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return WgpuSurfaceSource.Metal(GlfwNativeMethods.glfwGetCocoaWindow(Handle));
        // Linux: the backend depends on how GLFW was initialized. Outside a Wayland session
        // no Wayland display is available, so it discriminates between Wayland and X11.
        nint waylandDisplay = SafeCall(() => GlfwNativeMethods.glfwGetWaylandDisplay());
        // A non-zero Wayland display means GLFW runs on Wayland; otherwise X11 display and window
        // handles are used.
        if (waylandDisplay != IntPtr.Zero)
            return WgpuSurfaceSource.Wayland(waylandDisplay,
                GlfwNativeMethods.glfwGetWaylandWindow(Handle));
        return WgpuSurfaceSource.Xlib(GlfwNativeMethods.glfwGetX11Display(),
            GlfwNativeMethods.glfwGetX11Window(Handle));
    }

    /// <summary>
    /// Any exception, not only a missing entry point, becomes zero.
    /// </summary>
    private static nint SafeCall(Func<nint> f)
    {
        try { return f(); } catch { return IntPtr.Zero; }
    }

    /// <summary>
    /// Keys without a GLFW counterpart return 0, which PumpInput treats as unmapped.
    /// </summary>
    private static int MapKey(Key k) => k switch
    {
        Key.A => GlfwNativeMethods.GLFW_KEY_A, Key.B => GlfwNativeMethods.GLFW_KEY_B,
        Key.C => GlfwNativeMethods.GLFW_KEY_C, Key.D => GlfwNativeMethods.GLFW_KEY_D,
        Key.E => GlfwNativeMethods.GLFW_KEY_E, Key.F => GlfwNativeMethods.GLFW_KEY_F,
        Key.G => GlfwNativeMethods.GLFW_KEY_G, Key.H => GlfwNativeMethods.GLFW_KEY_H,
        Key.I => GlfwNativeMethods.GLFW_KEY_I, Key.J => GlfwNativeMethods.GLFW_KEY_J,
        Key.K => GlfwNativeMethods.GLFW_KEY_K, Key.L => GlfwNativeMethods.GLFW_KEY_L,
        Key.M => GlfwNativeMethods.GLFW_KEY_M, Key.N => GlfwNativeMethods.GLFW_KEY_N,
        Key.O => GlfwNativeMethods.GLFW_KEY_O, Key.P => GlfwNativeMethods.GLFW_KEY_P,
        Key.Q => GlfwNativeMethods.GLFW_KEY_Q, Key.R => GlfwNativeMethods.GLFW_KEY_R,
        Key.S => GlfwNativeMethods.GLFW_KEY_S, Key.T => GlfwNativeMethods.GLFW_KEY_T,
        Key.U => GlfwNativeMethods.GLFW_KEY_U, Key.V => GlfwNativeMethods.GLFW_KEY_V,
        Key.W => GlfwNativeMethods.GLFW_KEY_W, Key.X => GlfwNativeMethods.GLFW_KEY_X,
        Key.Y => GlfwNativeMethods.GLFW_KEY_Y, Key.Z => GlfwNativeMethods.GLFW_KEY_Z,
        Key.Digit0 => GlfwNativeMethods.GLFW_KEY_0, Key.Digit1 => GlfwNativeMethods.GLFW_KEY_1, Key.Digit2 => GlfwNativeMethods.GLFW_KEY_2,
        Key.Digit3 => GlfwNativeMethods.GLFW_KEY_3, Key.Digit4 => GlfwNativeMethods.GLFW_KEY_4, Key.Digit5 => GlfwNativeMethods.GLFW_KEY_5,
        Key.Digit6 => GlfwNativeMethods.GLFW_KEY_6, Key.Digit7 => GlfwNativeMethods.GLFW_KEY_7, Key.Digit8 => GlfwNativeMethods.GLFW_KEY_8,
        Key.Digit9 => GlfwNativeMethods.GLFW_KEY_9,
        Key.Keypad0 => GlfwNativeMethods.GLFW_KEY_KP_0, Key.Keypad1 => GlfwNativeMethods.GLFW_KEY_KP_1, Key.Keypad2 => GlfwNativeMethods.GLFW_KEY_KP_2,
        Key.Keypad3 => GlfwNativeMethods.GLFW_KEY_KP_3, Key.Keypad4 => GlfwNativeMethods.GLFW_KEY_KP_4, Key.Keypad5 => GlfwNativeMethods.GLFW_KEY_KP_5,
        Key.Keypad6 => GlfwNativeMethods.GLFW_KEY_KP_6, Key.Keypad7 => GlfwNativeMethods.GLFW_KEY_KP_7, Key.Keypad8 => GlfwNativeMethods.GLFW_KEY_KP_8,
        Key.Keypad9 => GlfwNativeMethods.GLFW_KEY_KP_9, Key.KeypadDecimal => GlfwNativeMethods.GLFW_KEY_KP_DECIMAL,
        Key.KeypadDivide => GlfwNativeMethods.GLFW_KEY_KP_DIVIDE, Key.KeypadMultiply => GlfwNativeMethods.GLFW_KEY_KP_MULTIPLY,
        Key.KeypadSubtract => GlfwNativeMethods.GLFW_KEY_KP_SUBTRACT, Key.KeypadAdd => GlfwNativeMethods.GLFW_KEY_KP_ADD,
        Key.KeypadEnter => GlfwNativeMethods.GLFW_KEY_KP_ENTER,
        Key.Space => GlfwNativeMethods.GLFW_KEY_SPACE, Key.Apostrophe => GlfwNativeMethods.GLFW_KEY_APOSTROPHE,
        Key.Comma => GlfwNativeMethods.GLFW_KEY_COMMA, Key.Minus => GlfwNativeMethods.GLFW_KEY_MINUS,
        Key.Period => GlfwNativeMethods.GLFW_KEY_PERIOD, Key.Slash => GlfwNativeMethods.GLFW_KEY_SLASH,
        Key.Semicolon => GlfwNativeMethods.GLFW_KEY_SEMICOLON, Key.Equal => GlfwNativeMethods.GLFW_KEY_EQUAL,
        Key.LeftBracket => GlfwNativeMethods.GLFW_KEY_LEFT_BRACKET, Key.Backslash => GlfwNativeMethods.GLFW_KEY_BACKSLASH,
        Key.RightBracket => GlfwNativeMethods.GLFW_KEY_RIGHT_BRACKET, Key.GraveAccent => GlfwNativeMethods.GLFW_KEY_GRAVE_ACCENT,
        Key.F1 => GlfwNativeMethods.GLFW_KEY_F1,
        Key.F2 => GlfwNativeMethods.GLFW_KEY_F2,
        Key.F3 => GlfwNativeMethods.GLFW_KEY_F3,
        Key.F4 => GlfwNativeMethods.GLFW_KEY_F4,
        Key.F5 => GlfwNativeMethods.GLFW_KEY_F5,
        Key.F6 => GlfwNativeMethods.GLFW_KEY_F6,
        Key.F7 => GlfwNativeMethods.GLFW_KEY_F7,
        Key.F8 => GlfwNativeMethods.GLFW_KEY_F8,
        Key.F9 => GlfwNativeMethods.GLFW_KEY_F9,
        Key.F10 => GlfwNativeMethods.GLFW_KEY_F10,
        Key.F11 => GlfwNativeMethods.GLFW_KEY_F11,
        Key.F12 => GlfwNativeMethods.GLFW_KEY_F12,
        Key.F13 => GlfwNativeMethods.GLFW_KEY_F13,
        Key.F14 => GlfwNativeMethods.GLFW_KEY_F14,
        Key.F15 => GlfwNativeMethods.GLFW_KEY_F15,
        Key.F16 => GlfwNativeMethods.GLFW_KEY_F16,
        Key.F17 => GlfwNativeMethods.GLFW_KEY_F17,
        Key.F18 => GlfwNativeMethods.GLFW_KEY_F18,
        Key.F19 => GlfwNativeMethods.GLFW_KEY_F19,
        Key.F20 => GlfwNativeMethods.GLFW_KEY_F20,
        Key.F21 => GlfwNativeMethods.GLFW_KEY_F21,
        Key.F22 => GlfwNativeMethods.GLFW_KEY_F22,
        Key.F23 => GlfwNativeMethods.GLFW_KEY_F23,
        Key.F24 => GlfwNativeMethods.GLFW_KEY_F24,
        Key.LeftShift => GlfwNativeMethods.GLFW_KEY_LEFT_SHIFT,
        Key.LeftControl => GlfwNativeMethods.GLFW_KEY_LEFT_CONTROL,
        Key.LeftAlt => GlfwNativeMethods.GLFW_KEY_LEFT_ALT,
        Key.LeftSuper => GlfwNativeMethods.GLFW_KEY_LEFT_SUPER,
        Key.RightShift => GlfwNativeMethods.GLFW_KEY_RIGHT_SHIFT,
        Key.RightControl => GlfwNativeMethods.GLFW_KEY_RIGHT_CONTROL,
        Key.RightAlt => GlfwNativeMethods.GLFW_KEY_RIGHT_ALT,
        Key.RightSuper => GlfwNativeMethods.GLFW_KEY_RIGHT_SUPER,
        Key.Enter => GlfwNativeMethods.GLFW_KEY_ENTER,
        Key.Escape => GlfwNativeMethods.GLFW_KEY_ESCAPE,
        Key.Tab => GlfwNativeMethods.GLFW_KEY_TAB,
        Key.Backspace => GlfwNativeMethods.GLFW_KEY_BACKSPACE,
        Key.Pause => GlfwNativeMethods.GLFW_KEY_PAUSE,
        Key.Left => GlfwNativeMethods.GLFW_KEY_LEFT,
        Key.Right => GlfwNativeMethods.GLFW_KEY_RIGHT,
        Key.Up => GlfwNativeMethods.GLFW_KEY_UP,
        Key.Down => GlfwNativeMethods.GLFW_KEY_DOWN, Key.PageUp => GlfwNativeMethods.GLFW_KEY_PAGE_UP,
        Key.PageDown => GlfwNativeMethods.GLFW_KEY_PAGE_DOWN, Key.Home => GlfwNativeMethods.GLFW_KEY_HOME,
        Key.End => GlfwNativeMethods.GLFW_KEY_END, Key.Insert => GlfwNativeMethods.GLFW_KEY_INSERT,
        Key.Delete => GlfwNativeMethods.GLFW_KEY_DELETE, Key.CapsLock => GlfwNativeMethods.GLFW_KEY_CAPS_LOCK,
        Key.ScrollLock => GlfwNativeMethods.GLFW_KEY_SCROLL_LOCK, Key.NumLock => GlfwNativeMethods.GLFW_KEY_NUM_LOCK,
        Key.PrintScreen => GlfwNativeMethods.GLFW_KEY_PRINT_SCREEN, Key.Menu => GlfwNativeMethods.GLFW_KEY_MENU,
        _ => 0
    };

    /// <summary>
    /// Disposing twice is a no-op, because the handle is zero after the first release.
    /// </summary>
    public void Dispose() => ReleaseNativeWindow();

    /// <summary>
    /// Runs under the lifetime lock, so the window count and the terminate decision stay consistent
    /// with window creation in the constructor.
    /// </summary>
    private void ReleaseNativeWindow()
    {
        lock (GlfwLifetimeSync)
        {
            if (Handle == IntPtr.Zero) return;
            // Cached cursors are destroyed before the window, and zero entries are skipped.
            foreach (nint cursor in _cursorHandles.Values)
                if (cursor != IntPtr.Zero) GlfwNativeMethods.glfwDestroyCursor(cursor);
            _cursorHandles.Clear();
            GlfwNativeMethods.glfwDestroyWindow(Handle);
            Handle = IntPtr.Zero;
            _windowCount--;
            // Terminates only when this was the last live window, so other windows keep a running
            // GLFW.
            if (_windowCount == 0 && _glfwInitialized)
            {
                GlfwNativeMethods.glfwTerminate();
                _glfwInitialized = false;
            }
        }
    }
}
