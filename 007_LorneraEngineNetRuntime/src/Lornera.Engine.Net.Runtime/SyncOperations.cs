/*
 * Operation codes for replicated collections and timers, one byte each; values count from zero in
 * declaration order, so reordering changes decoding.
 */
namespace Lornera.Engine.Net.Runtime;

public enum SyncDictionaryOperation : byte
{
    Add,
    Set,
    Remove,
    Clear,
}

public enum SyncHashSetOperation : byte
{
    Add,
    Remove,
    Clear,
}

public enum SyncListOperation : byte
{
    Add,
    Insert,
    Set,
    RemoveAt,
    Clear,
}

public enum SyncStopwatchOperation : byte
{
    Start,
    Pause,
    Unpause,
    Stop,
}

public enum SyncTimerOperation : byte
{
    Start,
    Pause,
    Unpause,
    Stop,
    Finished,
}
