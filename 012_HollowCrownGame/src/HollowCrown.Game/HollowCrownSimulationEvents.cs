/*
 * Reads each event of the simulation by readonly reference and, judged against one local Maw id,
 * plays matching sounds and adds renderer bursts. The audio and renderer may each be null, and the
 * null-conditional calls then skip that output while the other still runs. Some cases react only
 * when the local Maw is the actor. Event kinds not listed here are ignored.
 */
using HollowCrown.Core;

namespace HollowCrown.Game;

/// <summary>Turns the events of the simulation's latest tick into sounds and renderer bursts, as heard and seen by one local Maw.</summary>
internal static class HollowCrownSimulationEvents
{
    public static void Dispatch(HollowCrownSimulation simulation, int localMawId, HollowCrownAudio? audio, HollowCrownRenderer? renderer)
    {
        foreach (ref readonly var e in simulation.Events)
        {
            bool localActor = e.ActorId == localMawId;
            switch (e.Kind)
            {
                // A consumed prop plays a sound only if it is still found by its subject id. Its
                // catalog tier, cast to int, and the local Maw's level select the sound.
                case SimulationEventKind.PropConsumed when localActor && simulation.TryGetProp(e.SubjectId, out var prop):
                    simulation.TryGetMaw(localMawId, out var maw);
                    audio?.PlayConsume((int)HollowCrownPropCatalog.Get(prop.Kind).Tier, maw.Level);
                    break;
                // Only a rise counts: the event needs Value greater than SubjectId. An equal or
                // lower value gives no sound and no burst.
                case SimulationEventKind.LevelChanged when localActor && e.Value > e.SubjectId:
                    audio?.PlayLevelUp();
                    renderer?.AddBurst(in e, true);
                    break;
                case SimulationEventKind.MawConsumed:
                    // The kill sound plays whether the local Maw ate or was eaten. A burst is
                    // added for every such event, and it is highlighted only when the local Maw is
                    // the actor.
                    if (localActor || e.SubjectId == localMawId) audio?.PlayKill();
                    renderer?.AddBurst(in e, localActor);
                    break;
                case SimulationEventKind.MawConsumedByFire:
                    if (localActor) audio?.PlayKill();
                    renderer?.AddBurst(in e, localActor);
                    break;
                case SimulationEventKind.MawEnteredFire when localActor:
                    audio?.PlayFireWarning();
                    break;
                // Only a change into the Shrinking phase plays the warning; other phase changes
                // stay silent.
                case SimulationEventKind.SafeZonePhaseChanged when e.Value == (int)SafeZonePhase.Shrinking:
                    audio?.PlayFireWarning();
                    break;
                case SimulationEventKind.MatchCompleted:
                    audio?.PlayHorn();
                    break;
            }
        }
    }
}
