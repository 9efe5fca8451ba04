using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Platform;

/// <summary>Keyboard state and committed text of one frame.</summary>
public interface IKeyboardInput
{
    bool IsDown(Key key);
    bool WasPressed(Key key);
    bool WasReleased(Key key);

    /// <summary>UTF-32 text input committed this frame.</summary>
    IReadOnlyList<uint> TextInput { get; }
}

/// <summary>Pointer (mouse) position, movement, wheel and buttons of one frame.</summary>
public interface IPointerInput
{
    Vector2 PointerPosition { get; }
    Vector2 PointerDelta { get; }
    float ScrollDelta { get; }
    bool IsDown(PointerButton button);
    bool WasPressed(PointerButton button);
    bool WasReleased(PointerButton button);
}

/// <summary>One gamepad slot.</summary>
public interface IGamepadInput
{
    bool Connected { get; }
    float Axis(GamepadAxis axis, float deadZone = 0.15f);
    bool IsDown(GamepadButton button);
    bool WasPressed(GamepadButton button);
    bool WasReleased(GamepadButton button);
}

/// <summary>Touch contacts of one frame.</summary>
public interface ITouchInput
{
    /// <summary>Live contacts, ordered by id.</summary>
    IReadOnlyList<Touch> ActiveTouches { get; }

    /// <summary>Contacts that began this frame.</summary>
    IReadOnlyList<Touch> BeganTouches { get; }

    /// <summary>Contacts that ended or were canceled this frame (see <see cref="Touch.Phase"/>).</summary>
    IReadOnlyList<Touch> EndedTouches { get; }

    /// <summary>Number of live contacts.</summary>
    int Count { get; }

    /// <summary>With exactly one contact, its movement since the previous frame.</summary>
    bool TryGetDrag(out Vector2 delta);

    /// <summary>With exactly two contacts and at least one moving, the ratio of their new to old distance.</summary>
    bool TryGetPinch(out float scale);
}

/// <summary>The read-only input view gameplay gets each tick and frame.</summary>
public interface IInputView : IKeyboardInput, IPointerInput
{
    IReadOnlyList<IGamepadInput> Gamepads { get; }
    IGamepadInput Gamepad(int index);
    ITouchInput Touch { get; }
}
