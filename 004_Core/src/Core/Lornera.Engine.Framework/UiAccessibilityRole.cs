/*
 * Accessibility roles for UI elements, stored as a byte, with Auto as the zero default.
 */
namespace Lornera.Engine.Framework;

public enum UiAccessibilityRole : byte
{
    Auto,
    Group,
    Dialog,
    Button,
    Text,
    Image,
    ScrollView,
}
