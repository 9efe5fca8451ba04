/*
 * Cross-axis alignment choices stored as a byte; Auto is zero, so an unset field reads as Auto.
 */
namespace Lornera.Engine.Framework;

public enum UiLayoutCrossAlignment : byte
{
    Auto,
    Start,
    Center,
    End,
    Stretch,
}
