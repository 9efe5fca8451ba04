/*
 * Quest progress states stored in one byte, so a default value reads as Inactive.
 */
namespace Lornera.Engine.Framework;

public enum QuestState : byte
{
    Inactive,
    Active,
    Complete,
    Failed,
}
