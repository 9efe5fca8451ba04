/*
 * Byte enum listing five input sources a UI click can come from.
 */
namespace Lornera.Engine.Framework;

public enum UiClickSource : byte
{
    Mouse,
    Touch,
    Keyboard,
    Gamepad,
    Accessibility,
}
