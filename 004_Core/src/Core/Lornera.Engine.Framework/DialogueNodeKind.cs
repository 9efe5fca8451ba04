/*
 * Kinds of dialogue node, stored in one byte; Start is the zero value, so a default field reads as
 * Start.
 */
namespace Lornera.Engine.Framework;

public enum DialogueNodeKind : byte
{
    Start,
    Line,
    Choice,
    End,
}
