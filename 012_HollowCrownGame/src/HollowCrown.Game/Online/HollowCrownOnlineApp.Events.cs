/*
 * Forwards simulation events to the shared dispatcher, along with the audio and renderer.
 */
using HollowCrown.Core;

namespace HollowCrown.Game;

public sealed partial class HollowCrownOnlineApp
{
    /// <summary>
    /// Passes 0 as the local id while no client exists.
    /// </summary>
    private void ProcessSimulationEvents(HollowCrownSimulation simulation) =>
        HollowCrownSimulationEvents.Dispatch(simulation, _client?.LocalMawId ?? 0, _audio, _renderer);
}
