namespace Lornera.Engine.Platform;

/// <summary>
/// Keyboard keys. The numeric layout is part of the contract: <see cref="None"/> is 0, the keys follow in the
/// desktop key map's order (A = 1 … Menu = 116), and <see cref="Count"/>/<see cref="Unknown"/> = 117 ends the range,
/// so <see cref="InputState"/> can index its per-key arrays directly.
/// </summary>
public enum Key
{
    None = 0,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
    Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadDecimal, KeypadDivide, KeypadMultiply, KeypadSubtract, KeypadAdd, KeypadEnter,
    Space, Apostrophe, Comma, Minus, Period, Slash, Semicolon, Equal,
    LeftBracket, Backslash, RightBracket, GraveAccent,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
    LeftShift, LeftControl, LeftAlt, LeftSuper, RightShift, RightControl, RightAlt, RightSuper,
    Enter, Escape, Tab, Backspace, Pause,
    Left, Right, Up, Down,
    PageUp, PageDown, Home, End, Insert, Delete, CapsLock, ScrollLock, NumLock, PrintScreen, Menu,

    /// <summary>Number of real keys plus <see cref="None"/>; also the "no such key" sentinel.</summary>
    Count,
    Unknown = Count,

    // Alternative names used by UI and dialogue code.
    LeftArrow = Left,
    RightArrow = Right,
    UpArrow = Up,
    DownArrow = Down,
    D1 = Digit1,
}

/// <summary>Pointer (mouse) buttons; the primary/secondary names alias left/right.</summary>
public enum PointerButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
    Primary = Left,
    Secondary = Right,
}

/// <summary>Gamepad buttons in the standard (GLFW gamepad mapping) order; bit <c>i</c> of a
/// <see cref="GamepadState.SetSnapshot"/> mask is button <c>i</c>.</summary>
public enum GamepadButton
{
    A, B, X, Y,
    LeftShoulder, RightShoulder,
    Back, Start, Guide,
    LeftStick, RightStick,
    DPadUp, DPadRight, DPadDown, DPadLeft,
    Count,
    Unknown = Count,
}

/// <summary>Gamepad axes in the standard (GLFW gamepad mapping) order.</summary>
public enum GamepadAxis
{
    LeftX, LeftY, RightX, RightY, LeftTrigger, RightTrigger,
    Count,
    Unknown = Count,
}

/// <summary>Which physical or virtual control an <see cref="InputBinding"/> reads.</summary>
public enum BindingSource
{
    Key = 0,
    PointerButton = 1,
    Virtual = 2,
    GamepadButton = 3,
    Gamepad = GamepadButton,
}

/// <summary>The change a touch contact reported in the last frame.</summary>
public enum TouchPhase
{
    Began,
    Moved,
    Stationary,
    Ended,
    Canceled,
    Cancelled = Canceled,
}
