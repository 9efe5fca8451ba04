using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lornera.Engine.Platform;

/// <summary>Application lifecycle state. <see cref="Running"/> is the default, so a new app ticks.</summary>
public enum AppState
{
    Running = 0,
    Paused,
    Suspended,
}

/// <summary>How presenting paces the main loop.</summary>
public enum PresentMode
{
    Auto = 0,
    Vsync,
    LowLatency,
    Immediate,
}

/// <summary>Coarse graphics capability of the device.</summary>
public enum GpuTier
{
    Unknown = 0,
    Headless,
    Software,
    Low,
    Medium,
    High,
    Discrete,
}

/// <summary>The platform head an app runs on.</summary>
public enum PlatformKind
{
    Unknown = 0,
    Desktop,
    Windows,
    Wasm,
    IOS,
    Console,
}

/// <summary>Graphics quality presets, ordered from cheapest to richest.</summary>
public enum QualityPreset
{
    Low = 0,
    Medium,
    High,
    Ultra,
}

/// <summary>How a window occupies its display.</summary>
public enum WindowMode
{
    Windowed = 0,
    BorderlessFullscreen,
    FullscreenExclusive,
}

/// <summary>Standard cursor shapes; <see cref="Hidden"/> is last.</summary>
public enum WindowCursor
{
    Default = 0,
    VerticalText,
    Crosshair,
    Handpoint,
    ResizeHorizontal,
    ResizeVertical,
    ResizeNorthWestSouthEast,
    ResizeNorthEastSouthWest,
    ResizeAll,
    NotAllowed,
    Hidden,
}

/// <summary>One connected display: full bounds, work area (without task bars), refresh rate and content scale.</summary>
public sealed record DisplayMonitor(
    string Id, string Name,
    int X, int Y, int Width, int Height,
    int WorkX, int WorkY, int WorkWidth, int WorkHeight,
    int RefreshRate, float ScaleX, float ScaleY, bool IsPrimary);

/// <summary>The drawable surface a game renders to, in framebuffer pixels.</summary>
public interface IGameSurface
{
    int Width { get; }
    int Height { get; }
}

/// <summary>Window chrome a backend may offer; each request resolves to <c>false</c> when it is refused
/// (see <see cref="WindowSurfaceRules"/>) or unsupported.</summary>
public interface IWindowSurface
{
    string Title { get; }
    Task<bool> SetTitleAsync(string title);
    Task<bool> SetCursorAsync(WindowCursor cursor);
    Task<string?> ReadClipboardTextAsync();
    Task<bool> WriteClipboardTextAsync(string text);
    Task<bool> SetIconAsync(int width, int height, byte[] rgba8);
}

/// <summary>Display placement of a window (see <see cref="DisplaySelection"/>).</summary>
public interface IDisplaySurface
{
    IReadOnlyList<DisplayMonitor> Monitors { get; }
    WindowMode Mode { get; }
    int MonitorIndex { get; }
    Task<bool> SetWindowModeAsync(WindowMode mode, int monitorIndex = -1);
}

/// <summary>Monotonic time source of a platform host.</summary>
public interface IPlatformClock
{
    double NowSeconds { get; }
}
