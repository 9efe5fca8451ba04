/*
 * Horizontal HUD alignment stored in one byte, with Left as the zero default.
 */
namespace Lornera.Engine.Framework;

public enum HudAlign : byte
{
    Left,
    Center,
    Right,
}
