/*
 * Four save scopes stored as a byte, with Player as the zero default.
 */
namespace Lornera.Engine.Framework;

public enum SaveScope : byte
{
    Player,
    World,
    Global,
    Machine,
}
