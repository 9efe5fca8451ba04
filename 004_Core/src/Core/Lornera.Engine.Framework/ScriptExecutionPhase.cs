/*
 * Byte-sized enum of twenty script execution phases counting up from Start at zero, so reordering
 * members would change the stored numbers of the existing ones.
 */
namespace Lornera.Engine.Framework;

public enum ScriptExecutionPhase : byte
{
    Start,
    FixedTick,
    Update,
    LateUpdate,
    Timer,
    Coroutine,
    Attach,
    Enable,
    Disable,
    WorldEnter,
    WorldExit,
    Detach,
    Destroy,
    PoolSpawn,
    PoolDespawn,
    SaveSerialize,
    SaveDeserialize,
    EventDispatch,
    SaveRollback,
    Event,
}
