/*
 * Internal byte enum whose zero value, None, is what a default field holds.
 */
namespace Lornera.Engine.Framework;

internal enum ScriptExecutionSlotScope : byte
{
    None,
    Scheduler,
    Event,
}
