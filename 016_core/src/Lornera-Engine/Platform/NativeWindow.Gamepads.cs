using Lornera.Engine.Platform;

namespace Lornera.Engine.Platform.Desktop;

public sealed partial class NativeWindow
{
    /// <summary>Fill the input's gamepad slots from the joysticks GLFW recognises as gamepads,
    /// in joystick order; slots without one are reported disconnected. GLFW triggers run
    /// -1..1 and are rescaled to 0..1.</summary>
    private void PumpGamepads(InputState input)
    {
        int slot = 0;
        try
        {
            for (int joystick = GlfwNativeMethods.GLFW_JOYSTICK_1;
                 joystick <= GlfwNativeMethods.GLFW_JOYSTICK_LAST && slot < input.Gamepads.Count; joystick++)
            {
                if (GlfwNativeMethods.glfwJoystickIsGamepad(joystick) != GlfwNativeMethods.GLFW_TRUE
                    || GlfwNativeMethods.glfwGetGamepadState(joystick, out GlfwNativeMethods.GlfwGamepadState state)
                        != GlfwNativeMethods.GLFW_TRUE) continue;
                uint buttons = 0;
                unsafe
                {
                    for (int b = 0; b < (int)GamepadButton.Count; b++)
                        AddButton(ref buttons, (GamepadButton)b, state.Buttons[b]);
                    input.Gamepad(slot++).SetSnapshot(true, buttons,
                        state.Axes[0], state.Axes[1], state.Axes[2], state.Axes[3],
                        Trigger(state.Axes[4]), Trigger(state.Axes[5]));
                }
            }
        }
        catch (EntryPointNotFoundException) { /* GLFW before 3.3 has no gamepad mappings */ }
        for (; slot < input.Gamepads.Count; slot++)
            input.Gamepad(slot).SetSnapshot(false, 0, 0, 0, 0, 0, 0, 0);
    }
}
