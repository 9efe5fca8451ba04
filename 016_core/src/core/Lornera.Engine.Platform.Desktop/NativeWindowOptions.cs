/*
 * Immutable window-creation settings defaulting to decorated, opaque, windowed, with MonitorIndex
 * -1.
 */
namespace Lornera.Engine.Platform.Desktop;

public readonly record struct NativeWindowOptions(
    bool Borderless = false,
    bool AlwaysOnTop = false,
    bool Transparent = false,
    bool MousePassthrough = false,
    bool PreferNativePlatform = false,
    WindowMode InitialMode = WindowMode.Windowed,
    int MonitorIndex = -1);
