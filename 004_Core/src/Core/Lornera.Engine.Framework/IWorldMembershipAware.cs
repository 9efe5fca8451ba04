/*
 * Internal hooks that receive the World being entered or being left.
 */
namespace Lornera.Engine.Framework;

internal interface IWorldMembershipAware
{
    void OnEnteredWorld(World world);

    void OnLeavingWorld(World world);
}
