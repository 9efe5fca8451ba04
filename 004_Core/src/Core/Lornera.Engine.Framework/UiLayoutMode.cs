/*
 * Horizontal, vertical or grid layout, stored as a byte, with Horizontal as the zero default.
 */
namespace Lornera.Engine.Framework;

public enum UiLayoutMode : byte
{
    Horizontal,
    Vertical,
    Grid,
}
