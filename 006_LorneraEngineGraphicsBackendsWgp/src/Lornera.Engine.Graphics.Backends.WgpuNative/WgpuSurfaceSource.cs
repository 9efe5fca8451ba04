/*
 * Bundles the native window handles a platform reports into one value that tells which kind of
 * wgpu surface to create and which handles that surface needs. The factory methods fill only the
 * fields that match each Kind.
 */
namespace Lornera.Engine.Graphics.Backends.WgpuNative;

/// <summary>Native window adapter → wgpu surface source.</summary>
public enum SurfaceKind : byte
{
    None = 0,
    Win32 = 1,
    Metal = 2,
    Xlib = 3,
    Wayland = 4,
    Android = 5,
}

/// <summary>Describes the native swapchain surface for wgpu-native.</summary>
public readonly struct WgpuSurfaceSource
{
    /// <summary>
    /// Selects which of the other fields hold data. None is also the value in a default-constructed
    /// struct.
    /// </summary>
    public readonly SurfaceKind Kind;
    /// <summary>
    /// Display connection, set only for Xlib and Wayland.
    /// </summary>
    public readonly nint Display;
    /// <summary>
    /// Window-level handle, which is the HWND, NSWindow, Wayland surface or Android native window
    /// depending on Kind. It is zero for Xlib.
    /// </summary>
    public readonly nint Window;
    /// <summary>
    /// X11 window id, stored as a ulong and set only for Xlib.
    /// </summary>
    public readonly ulong X11Window;

    private WgpuSurfaceSource(SurfaceKind kind, nint display, nint window, ulong x11Window)
    {
        Kind = kind;
        Display = display;
        Window = window;
        X11Window = x11Window;
    }

    /// <summary>
    /// False for default(WgpuSurfaceSource), because only the factory methods set a Kind other than
    /// None.
    /// </summary>
    public bool IsValid => Kind != SurfaceKind.None;

    public static WgpuSurfaceSource Windows(nint hwnd) => new(SurfaceKind.Win32, 0, hwnd, 0);
    public static WgpuSurfaceSource Metal(nint nsWindow) => new(SurfaceKind.Metal, 0, nsWindow, 0);
    public static WgpuSurfaceSource Xlib(nint display, ulong window) => new(SurfaceKind.Xlib, display, 0, window);
    public static WgpuSurfaceSource Wayland(nint display, nint surface) => new(SurfaceKind.Wayland, display, surface, 0);
    public static WgpuSurfaceSource Android(nint nativeWindow) => new(SurfaceKind.Android, 0, nativeWindow, 0);
}
