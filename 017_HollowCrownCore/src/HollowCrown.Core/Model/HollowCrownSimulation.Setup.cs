using System;
using Lornera.Engine.Core;

namespace HollowCrown.Core;

/// <summary>Match setup and the per-tick lookups the model shares.</summary>
public sealed partial class HollowCrownSimulation
{
    private void Initialize(GreyboxLayout layout, MawParticipant[] participants, HollowCrownMatchMode matchMode)
    {
        _layout = layout;
        _participants = participants;
        _matchMode = matchMode;
        _tickIndex = 0;
        _status = MatchStatus.Active;
        _winnerMawId = 0;
        _eventCount = 0;

        ReadOnlySpan<PropSpawn> spawns = layout.Props;
        _props = new PropState[spawns.Length];
        for (int index = 0; index < _props.Length; index++)
        {
            ref var prop = ref _props[index];
            prop.IdValue = index + 1;
            prop.KindValue = spawns[index].Kind;
            prop.PositionValue = spawns[index].Position;
            prop.PreviousPositionValue = prop.PositionValue;
            prop.LifecycleValue = PropLifecycle.Available;
        }

        // Seats take spawns spread evenly around the layout's ring, seat one first.
        ReadOnlySpan<FixVec2> mawSpawns = layout.MawSpawns;
        _maws = new MawState[participants.Length];
        _botCount = 0;
        for (int index = 0; index < _maws.Length; index++)
        {
            ref var maw = ref _maws[index];
            maw.IdValue = index + 1;
            maw.LabelValue = participants[index].Label;
            maw.IsBotValue = participants[index].IsBot;
            maw.AliveValue = true;
            maw.PositionValue = mawSpawns[index * mawSpawns.Length / _maws.Length];
            maw.MassValue = HollowCrownBalance.InitialMass;
            maw.LastKillTickValue = -1;
            if (maw.IsBotValue)
                _botCount++;
        }

        _activePropCount = _props.Length;
        _aliveMawCount = _maws.Length;
        _mouthRadiusCache = new Fixed32[_maws.Length];
        RefreshMawGrowthCache();

        // Bound of one tick: a zone change, two fire crossings, an encounter and a burn (each
        // with a level change) per Maw, a fall or a swallow with level change per prop, the end.
        _events = new SimulationEvent[2 + (6 * _maws.Length) + (2 * _props.Length)];

        _safeZone = HollowCrownSafeZone.Evaluate(0, layout.SizeMeters);
    }

    private static FixVec2 FindInput(int mawId, ReadOnlySpan<MawInput> inputs)
    {
        for (int index = 0; index < inputs.Length; index++)
        {
            if (inputs[index].MawId == mawId)
                return inputs[index].Direction;
        }

        return FixVec2.Zero;
    }

    private long CalculateZoneDrainRaw(in MawState maw)
    {
        return ((long)maw.MassValue << 16) * _safeZone.DrainPercentPerSecond / (100L * HollowCrownBalance.TickRate);
    }
}
