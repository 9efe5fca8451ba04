/*
 * Internal byte-sized pool states; Unowned is the zero value, so a new or default field reads as
 * Unowned.
 */
namespace Lornera.Engine.Framework;

internal enum EntityPoolState : byte
{
    Unowned,
    Parked,
    Spawning,
    Active,
    Despawning,
    Retired,
    Faulted,
    Failed,
    Cancelling,
    Rethrowing,
    Rolling,
    Compromised,
}
