/*
 * Loads the GLFW native library at run time by trying several file names in turn, then points
 * every import declared with the "glfw" name at that loaded handle through an assembly-wide import
 * resolver. Until IsAvailable has found a handle, that resolver does not exist and the runtime's
 * default lookup of the name applies. The constants mirror GLFW hint, attribute, input-mode,
 * cursor-shape and platform values passed to the imported functions. The delegates and structs
 * describe callback signatures and native memory layouts exchanged with GLFW. The loaded handle
 * and the resolver flag are shared static state guarded by one lock.
 */
using System.Runtime.InteropServices;

namespace Lornera.Engine.Platform.Desktop;

internal static partial class GlfwNativeMethods
{
    /// <summary>
    /// Library name used by every import below; the resolver installed in IsAvailable matches this
    /// exact string and answers it with the loaded handle.
    /// </summary>
    private const string Lib = "glfw";
    public const int GLFW_CLIENT_API = 0x00022001;
    public const int GLFW_RESIZABLE = 0x00020003;
    public const int GLFW_TRUE = 1;
    public const int GLFW_FALSE = 0;
    public const int GLFW_PRESS = 1;
    public const int GLFW_RELEASE = 0;
    public const int GLFW_JOYSTICK_LAST = 15;
    public const int GLFW_DONT_CARE = -1;
    public const int GLFW_NO_API = 0;
    public const int GLFW_DECORATED = 0x00020005;
    public const int GLFW_FLOATING = 0x00020007;
    public const int GLFW_TRANSPARENT_FRAMEBUFFER = 0x0002000A;
    public const int GLFW_MOUSE_PASSTHROUGH = 0x0002000D;
    public const int GLFW_CURSOR = 0x00033001;
    public const int GLFW_STICKY_KEYS = 0x00033002;
    public const int GLFW_STICKY_MOUSE_BUTTONS = 0x00033003;
    public const int GLFW_CURSOR_NORMAL = 0x00034001;
    public const int GLFW_CURSOR_HIDDEN = 0x00034002;
    public const int GLFW_CURSOR_DISABLED = 0x00034003;
    public const int GLFW_RAW_MOUSE_MOTION = 0x00033005;
    public const int GLFW_ARROW_CURSOR = 0x00036001;
    public const int GLFW_IBEAM_CURSOR = 0x00036002;
    public const int GLFW_CROSSHAIR_CURSOR = 0x00036003;
    public const int GLFW_POINTING_HAND_CURSOR = 0x00036004;
    public const int GLFW_RESIZE_EW_CURSOR = 0x00036005;
    public const int GLFW_RESIZE_NS_CURSOR = 0x00036006;
    public const int GLFW_RESIZE_NWSE_CURSOR = 0x00036007;
    public const int GLFW_RESIZE_NESW_CURSOR = 0x00036008;
    public const int GLFW_RESIZE_ALL_CURSOR = 0x00036009;
    public const int GLFW_NOT_ALLOWED_CURSOR = 0x0003600A;
    public const int GLFW_PLATFORM = 0x00050003;
    public const int GLFW_ANY_PLATFORM = 0x00060000;
    public const int GLFW_PLATFORM_WAYLAND = 0x00060003;
    public const int GLFW_PLATFORM_X11 = 0x00060004;

    /// <summary>
    /// Zero means no library is loaded yet; nothing here clears it once set, so later calls reuse
    /// the same handle.
    /// </summary>
    private static nint _handle;

    /// <summary>
    /// Serializes loading and resolver installation, because SetDllImportResolver may be called
    /// only once per assembly and throws if a resolver is already set.
    /// </summary>
    private static readonly object ResolverSync = new();
    private static bool _resolverInstalled;

    /// <summary>
    /// Tried in order and the first name that loads wins, so the order sets which file is preferred
    /// when several are present.
    /// </summary>
    private static readonly string[] Candidates =
    [
        "glfw",
        "glfw3",
        "libglfw.so.3",
        "libglfw.so",
        "libglfw.so.3.4",
        "libglfw.3.dylib",
        "glfw3.dll",
    ];

    /// <summary>
    /// Loads on the first successful call and answers true at once afterwards. Example: if "glfw"
    /// fails and "glfw3" loads, the loop stops with that handle. If no candidate loads it returns
    /// false with the handle still zero, so a later call walks the whole list again.
    /// </summary>
    internal static bool IsAvailable()
    {
        lock (ResolverSync)
        {
            if (_handle != nint.Zero)
                return true;

            foreach (string name in Candidates)
            {
                try
                {
                    // A failed TryLoad writes zero into _handle, so the next candidate starts from
                    // zero; the extra zero check breaks only on a real handle.
                    if (NativeLibrary.TryLoad(name, out _handle) && _handle != nint.Zero)
                        break;
                }
                catch
                {
                    // Try next soname.
                }
            }

            if (_handle == nint.Zero)
                return false;

            // The lambda reads _handle when an import is first bound, not when it is installed.
            // Returning zero for any other library name makes the runtime fall back to its default
            // loading.
            if (!_resolverInstalled)
            {
                NativeLibrary.SetDllImportResolver(
                    typeof(GlfwNativeMethods).Assembly,
                    (lib, _, _) => lib == Lib ? _handle : nint.Zero);
                _resolverInstalled = true;
            }

            return true;
        }
    }

    /// <summary>
    /// Cdecl callback signatures matching GLFW's C callbacks; the setters take raw function
    /// pointers, and a delegate handed to GLFW must stay referenced while GLFW holds it or the GC
    /// may collect it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GlfwCharFun(nint window, uint codepoint);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GlfwScrollFun(nint window, double xoffset, double yoffset);

    /// <summary>
    /// paths points to an array of count UTF-8 path strings owned by GLFW for the duration of the
    /// call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GlfwDropFun(nint window, int count, nint paths);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GlfwWindowFocusFun(nint window, int focused);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GlfwWindowIconifyFun(nint window, int iconified);

    /// <summary>
    /// Matches GLFW's image layout: Pixels points to Width*Height 8-bit RGBA pixels, so a 16x16
    /// icon needs 1024 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GlfwImage
    {
        public int Width;
        public int Height;
        public nint Pixels;
    }

    /// <summary>
    /// Matches GLFW's video mode layout; filled by reading the pointer returned by
    /// glfwGetVideoMode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GlfwVideoMode
    {
        public int Width;
        public int Height;
        public int RedBits;
        public int GreenBits;
        public int BlueBits;
        public int RefreshRate;
    }

    /// <summary>
    /// 15 button bytes holding GLFW_PRESS or GLFW_RELEASE, then 6 axis floats, matching GLFW's
    /// gamepad state layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GlfwGamepadState
    {
        public unsafe fixed byte Buttons[15];
        public unsafe fixed float Axes[6];
    }

    /// <summary>
    /// Each callback setter returns the previously installed callback pointer, or zero if none was
    /// set.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwSetCharCallback")]
    internal static partial nint glfwSetCharCallback(nint window, nint callback);

    [LibraryImport(Lib, EntryPoint = "glfwSetScrollCallback")]
    internal static partial nint glfwSetScrollCallback(nint window, nint callback);

    [LibraryImport(Lib, EntryPoint = "glfwSetDropCallback")]
    internal static partial nint glfwSetDropCallback(nint window, nint callback);

    [LibraryImport(Lib, EntryPoint = "glfwSetWindowFocusCallback")]
    internal static partial nint glfwSetWindowFocusCallback(nint window, nint callback);

    [LibraryImport(Lib, EntryPoint = "glfwSetWindowIconifyCallback")]
    internal static partial nint glfwSetWindowIconifyCallback(nint window, nint callback);

    [LibraryImport(Lib, EntryPoint = "glfwSetInputMode")]
    internal static partial void glfwSetInputMode(nint window, int mode, int value);

    [LibraryImport(Lib, EntryPoint = "glfwCreateStandardCursor")]
    internal static partial nint glfwCreateStandardCursor(int shape);

    [LibraryImport(Lib, EntryPoint = "glfwDestroyCursor")]
    internal static partial void glfwDestroyCursor(nint cursor);

    [LibraryImport(Lib, EntryPoint = "glfwSetCursor")]
    internal static partial void glfwSetCursor(nint window, nint cursor);

    [LibraryImport(Lib, EntryPoint = "glfwInit")]
    internal static partial int glfwInit();

    [LibraryImport(Lib, EntryPoint = "glfwTerminate")]
    internal static partial void glfwTerminate();

    [LibraryImport(Lib, EntryPoint = "glfwWindowHint")]
    internal static partial void glfwWindowHint(int hint, int value);

    [LibraryImport(Lib, EntryPoint = "glfwInitHint")]
    internal static partial void glfwInitHint(int hint, int value);

    [LibraryImport(Lib, EntryPoint = "glfwSetWindowAttrib")]
    internal static partial void glfwSetWindowAttrib(nint window, int attrib, int value);

    [LibraryImport(Lib, EntryPoint = "glfwGetWindowPos")]
    internal static partial void glfwGetWindowPos(nint window, out int x, out int y);

    [LibraryImport(Lib, EntryPoint = "glfwSetWindowPos")]
    internal static partial void glfwSetWindowPos(nint window, int x, int y);

    [LibraryImport(Lib, EntryPoint = "glfwGetWindowSize")]
    internal static partial void glfwGetWindowSize(nint window, out int width, out int height);

    [LibraryImport(Lib, EntryPoint = "glfwSetWindowSize")]
    internal static partial void glfwSetWindowSize(nint window, int width, int height);

    [LibraryImport(Lib, EntryPoint = "glfwGetWindowContentScale")]
    internal static partial void glfwGetWindowContentScale(nint window, out float scaleX, out float scaleY);

    /// <summary>
    /// Takes a null-terminated UTF-8 string; the caller must include the terminator.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwSetWindowTitle")]
    internal static unsafe partial void glfwSetWindowTitle(nint window, byte* title);

    [LibraryImport(Lib, EntryPoint = "glfwSetClipboardString")]
    internal static unsafe partial void glfwSetClipboardString(nint window, byte* text);

    /// <summary>
    /// Returns a GLFW-owned UTF-8 string, or zero when none is available; copy it before the next
    /// clipboard call.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwGetClipboardString")]
    internal static partial nint glfwGetClipboardString(nint window);

    /// <summary>
    /// Passing zero as monitor switches to windowed mode using x, y, width and height; refreshRate
    /// may be GLFW_DONT_CARE.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwSetWindowMonitor")]
    internal static partial void glfwSetWindowMonitor(
        nint window,
        nint monitor,
        int x,
        int y,
        int width,
        int height,
        int refreshRate);

    [LibraryImport(Lib, EntryPoint = "glfwGetWindowMonitor")]
    internal static partial nint glfwGetWindowMonitor(nint window);

    /// <summary>
    /// Any bound may be GLFW_DONT_CARE to leave that limit unset.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwSetWindowSizeLimits")]
    internal static partial void glfwSetWindowSizeLimits(
        nint window,
        int minWidth,
        int minHeight,
        int maxWidth,
        int maxHeight);

    /// <summary>
    /// images points to count contiguous GlfwImage structs.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwSetWindowIcon")]
    internal static partial void glfwSetWindowIcon(nint window, int count, nint images);

    [LibraryImport(Lib, EntryPoint = "glfwGetPlatform")]
    internal static partial int glfwGetPlatform();

    [LibraryImport(Lib, EntryPoint = "glfwRawMouseMotionSupported")]
    internal static partial int glfwRawMouseMotionSupported();

    /// <summary>
    /// Returns a pointer to an array of count monitor handles owned by GLFW.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwGetMonitors")]
    internal static partial nint glfwGetMonitors(out int count);

    [LibraryImport(Lib, EntryPoint = "glfwGetPrimaryMonitor")]
    internal static partial nint glfwGetPrimaryMonitor();

    [LibraryImport(Lib, EntryPoint = "glfwGetMonitorName")]
    internal static partial nint glfwGetMonitorName(nint monitor);

    [LibraryImport(Lib, EntryPoint = "glfwGetMonitorPos")]
    internal static partial void glfwGetMonitorPos(nint monitor, out int x, out int y);

    [LibraryImport(Lib, EntryPoint = "glfwGetMonitorWorkarea")]
    internal static partial void glfwGetMonitorWorkarea(
        nint monitor,
        out int x,
        out int y,
        out int width,
        out int height);

    [LibraryImport(Lib, EntryPoint = "glfwGetMonitorContentScale")]
    internal static partial void glfwGetMonitorContentScale(nint monitor, out float scaleX, out float scaleY);

    [LibraryImport(Lib, EntryPoint = "glfwGetVideoMode")]
    internal static partial nint glfwGetVideoMode(nint monitor);

    [LibraryImport(Lib, EntryPoint = "glfwCreateWindow")]
    internal static unsafe partial nint glfwCreateWindow(
        int width,
        int height,
        byte* title,
        nint monitor,
        nint share);

    [LibraryImport(Lib, EntryPoint = "glfwDestroyWindow")]
    internal static partial void glfwDestroyWindow(nint window);

    [LibraryImport(Lib, EntryPoint = "glfwWindowShouldClose")]
    internal static partial int glfwWindowShouldClose(nint window);

    [LibraryImport(Lib, EntryPoint = "glfwSetWindowShouldClose")]
    internal static partial void glfwSetWindowShouldClose(nint window, int value);

    [LibraryImport(Lib, EntryPoint = "glfwGetFramebufferSize")]
    internal static partial void glfwGetFramebufferSize(nint window, out int width, out int height);

    [LibraryImport(Lib, EntryPoint = "glfwGetCursorPos")]
    internal static partial void glfwGetCursorPos(nint window, out double x, out double y);

    [LibraryImport(Lib, EntryPoint = "glfwPollEvents")]
    internal static partial void glfwPollEvents();

    [LibraryImport(Lib, EntryPoint = "glfwGetKey")]
    internal static partial int glfwGetKey(nint window, int key);

    [LibraryImport(Lib, EntryPoint = "glfwGetMouseButton")]
    internal static partial int glfwGetMouseButton(nint window, int button);

    [LibraryImport(Lib, EntryPoint = "glfwJoystickIsGamepad")]
    internal static partial int glfwJoystickIsGamepad(int joystickId);

    /// <summary>
    /// Returns GLFW_TRUE only when the joystick has a gamepad mapping and state was filled.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwGetGamepadState")]
    internal static unsafe partial int glfwGetGamepadState(int joystickId, out GlfwGamepadState state);

    /// <summary>
    /// Native handle accessors are only meaningful on the platform GLFW is running on, which
    /// glfwGetPlatform reports.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwGetX11Display")]
    internal static partial nint glfwGetX11Display();

    /// <summary>
    /// An X11 window is an integer XID rather than a pointer, hence ulong.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "glfwGetX11Window")]
    internal static partial ulong glfwGetX11Window(nint window);

    [LibraryImport(Lib, EntryPoint = "glfwGetWin32Window")]
    internal static partial nint glfwGetWin32Window(nint window);

    [LibraryImport(Lib, EntryPoint = "glfwGetCocoaWindow")]
    internal static partial nint glfwGetCocoaWindow(nint window);

    [LibraryImport(Lib, EntryPoint = "glfwGetWaylandDisplay")]
    internal static partial nint glfwGetWaylandDisplay();

    [LibraryImport(Lib, EntryPoint = "glfwGetWaylandWindow")]
    internal static partial nint glfwGetWaylandWindow(nint window);
}
