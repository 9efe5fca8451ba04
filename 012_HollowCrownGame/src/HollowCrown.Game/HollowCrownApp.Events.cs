/*
 * Passes the simulation, the player's Maw id, audio and renderer to the shared event dispatcher.
 */
using HollowCrown.Core;

namespace HollowCrown.Game;

public sealed partial class HollowCrownApp
{
    void ProcessSimulationEvents() =>
        HollowCrownSimulationEvents.Dispatch(_simulation, HollowCrownSimulation.PlayerMawId, _audio, _renderer);
}
