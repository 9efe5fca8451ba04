using System;

namespace Lornera.Engine.Platform;

/// <summary>
/// State of a single gamepad. Updated each frame from platform events,
/// similar to the keyboard.
/// </summary>
public sealed class GamepadState : IGamepadInput
{
    /// <summary>
    /// These sizes must cover every GamepadButton and GamepadAxis value, because the casts index
    /// the arrays directly and a larger value throws IndexOutOfRangeException.
    /// </summary>
    private const int ButtonCount = 15;
    private const int AxisCount = 6;

    private readonly bool[] _current = new bool[ButtonCount];
    private readonly bool[] _previous = new bool[ButtonCount];
    private readonly bool[] _consumed = new bool[ButtonCount];
    private readonly float[] _axes = new float[AxisCount];
    private readonly bool[] _consumedAxes = new bool[AxisCount];
    private bool _connected;

    /// <summary>Is the gamepad connected.</summary>
    public bool Connected
    {
        get => _connected;
        set
        {
            _connected = value;
            // Only the current state is cleared. _previous still holds the held buttons, so they
            // report released until the next EndFrame.
            if (!value)
            {
                Array.Clear(_current, 0, _current.Length);
                Array.Clear(_axes, 0, _axes.Length);
            }
        }
    }

    /// <summary>Update button.</summary>
    public void SetButton(GamepadButton b, bool down) => _current[(int)b] = down;

    /// <summary>
    /// Sets an axis. Sticks are clamped to -1 to 1, triggers to 0 to 1,
    /// non-finite values become 0.
    /// </summary>
    public void SetAxis(GamepadAxis axis, float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            value = 0f;
        }

        // Triggers clamp to 0..1 and sticks to -1..1, e.g. -0.3 on a trigger becomes 0.
        float min = axis is GamepadAxis.LeftTrigger or GamepadAxis.RightTrigger ? 0f : -1f;
        _axes[(int)axis] = value < min ? min : value > 1f ? 1f : value;
    }

    /// <summary>
    /// Applies a public host-input snapshot as one coherent gamepad state.
    /// Buttons follow <see cref="GamepadButton"/> bits; axes are clamped by
    /// <see cref="SetAxis"/>.
    /// </summary>
    public void SetSnapshot(bool connected, uint buttons,
        float leftX, float leftY, float rightX, float rightY,
        float leftTrigger, float rightTrigger)
    {
        Connected = connected;
        // While disconnected, the button mask and axes are ignored and the cleared state stays.
        if (!connected) return;
        // Bit i of the mask sets button i; bits 15 and above are ignored.
        for (int i = 0; i < _current.Length; i++) _current[i] = ((buttons >> i) & 1) != 0;
        SetAxis(GamepadAxis.LeftX, leftX);
        SetAxis(GamepadAxis.LeftY, leftY);
        SetAxis(GamepadAxis.RightX, rightX);
        SetAxis(GamepadAxis.RightY, rightY);
        SetAxis(GamepadAxis.LeftTrigger, leftTrigger);
        SetAxis(GamepadAxis.RightTrigger, rightTrigger);
    }

    /// <summary>Is the button held.</summary>
    public bool IsDown(GamepadButton b) => !_consumed[(int)b] && _current[(int)b];

    /// <summary>Was pressed this frame.</summary>
    public bool WasPressed(GamepadButton b) => !_consumed[(int)b] && RawWasPressed(b);

    /// <summary>Was released this frame.</summary>
    public bool WasReleased(GamepadButton b) => !_consumed[(int)b] && RawWasReleased(b);

    internal bool WasDown(GamepadButton b) => _previous[(int)b];

    internal bool RawIsDown(GamepadButton b) => _current[(int)b];

    internal bool RawWasPressed(GamepadButton b) => _current[(int)b] && !_previous[(int)b];

    internal bool RawWasReleased(GamepadButton b) => !_current[(int)b] && _previous[(int)b];

    /// <summary>
    /// Clears consumption only. Button history moves forward only in EndFrame, and Raw members
    /// ignore consumption.
    /// </summary>
    internal void BeginRoutingFrame()
    {
        Array.Clear(_consumed, 0, _consumed.Length);
        Array.Clear(_consumedAxes, 0, _consumedAxes.Length);
    }

    internal void Consume(GamepadButton button) => _consumed[(int)button] = true;

    internal void Consume(GamepadAxis axis) => _consumedAxes[(int)axis] = true;

    internal float RawAxis(GamepadAxis axis) => _axes[(int)axis];

    /// <summary>
    /// Axis value with a dead zone (applied symmetrically, sticks around zero, triggers from zero).
    /// </summary>
    public float Axis(GamepadAxis axis, float deadZone = 0.15f)
    {
        // A consumed axis reads 0 until the next BeginRoutingFrame.
        if (_consumedAxes[(int)axis]) return 0f;
        float v = _axes[(int)axis];
        // The rest of the range is rescaled to start at zero. With a dead zone of 0.15, 0.15 gives
        // 0, 0.575 gives 0.5 and 1 gives 1. A dead zone of 1 or more always gives 0, so the
        // division never sees zero.
        if (deadZone <= 0f) return v;
        float mag = v < 0f ? -v : v;
        if (mag <= deadZone) return 0f;
        float scaled = (mag - deadZone) / (1f - deadZone);
        return v < 0f ? -scaled : scaled;
    }

    /// <summary>Call at the end of a frame (after polling events).</summary>
    public void EndFrame() => Array.Copy(_current, _previous, _current.Length);
}
