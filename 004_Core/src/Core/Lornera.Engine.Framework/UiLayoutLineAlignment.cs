/*
 * Six line alignment choices stored as a byte, with Start as the default.
 */
namespace Lornera.Engine.Framework;

public enum UiLayoutLineAlignment : byte
{
    Start,
    Center,
    End,
    SpaceBetween,
    SpaceAround,
    Stretch,
}
