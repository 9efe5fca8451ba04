/*
 * Runs a deterministic, fixed-step match in which each Maw moves, swallows props, eats or bumps
 * other Maws, and, in MawRoyale mode, loses mass outside a shrinking safe zone until one Maw
 * remains or time runs out. Every Reset overload builds or copies a layout and roster and hands
 * them to Initialize, and each Tick then runs a fixed pipeline over the shared arrays: zone
 * update, zone membership, movement, blessing ageing, Maw encounters, zone drain, prop suction and
 * falling, and completion. The `_mouthRadiusCache` array runs parallel to `_maws` and is refreshed
 * whenever mass changes. `_events` is a bounded buffer that is cleared at the start of every tick,
 * and StateHash folds the authoritative fields in a fixed order so that replays can be compared.
 */
using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace HollowCrown.Core;

/// <summary>
/// Deterministic authoritative Hollow Crown model for the first Aldermere slice.
/// </summary>
public sealed partial class HollowCrownSimulation
{
    /// <summary>Identifier of the single local player Maw.</summary>
    public const int PlayerMawId = 1;

    /// <summary>Total fixed in-match participants, including the local Human and recruited Humans.</summary>
    public const int MaximumParticipantCount = 24;

    /// <summary>Maximum participant label length in characters.</summary>
    public const int MaximumParticipantLabelLength = 24;

    /// <summary>Maximum Bot participants alongside the local Human.</summary>
    public const int MaximumBotCount = MaximumParticipantCount - 1;

    /// <summary>
    /// Set on a Maw when it eats another Maw. Because AgeBlessings runs after movement, a kill on
    /// tick t gives boosted movement on ticks t+1 through t+90.
    /// </summary>
    private const int BlessingDurationTicks = 90;
    /// <summary>
    /// In MawRoyale, once the tick index reaches this value the match completes even with several
    /// Maws alive, and the highest-ranked survivor wins.
    /// </summary>
    private const long MatchTimeoutTicks = 10800;
    /// <summary>
    /// The wander seed uses the tick index divided by this value, so a wandering Bot keeps one
    /// target for each 90-tick window, for example ticks 90 through 179.
    /// </summary>
    private const long BotTargetReselectionTicks = 90;
    /// <summary>
    /// Stream argument passed to the seeded generator for Bot wander targets.
    /// </summary>
    private const uint BotWanderStream = 2823u;
    /// <summary>
    /// Used twice: to inset wander targets from the map edge, and as the inward margin at which a
    /// Bot turns back toward the safe-zone center.
    /// </summary>
    private const int BotWanderMarginMeters = 3;
    /// <summary>
    /// The four fall constants are used only by CalculateFallTicks; see the worked example there.
    /// </summary>
    private const long FallMouthRadiusFactorRaw = 92;
    private const long FallNumerator = 1300;
    private const long FallRadiusCap = 13;
    private const int FallRadiusMinimumRaw = 5;

    /// <summary>
    /// Indexed by Bot seat in CreateOfflineRoster; its 23 entries cover every Bot index allowed by
    /// MaximumBotCount.
    /// </summary>
    private static readonly string[] BotLabels =
    {
        "BOT 01", "BOT 02", "BOT 03", "BOT 04", "BOT 05", "BOT 06", "BOT 07", "BOT 08",
        "BOT 09", "BOT 10", "BOT 11", "BOT 12", "BOT 13", "BOT 14", "BOT 15", "BOT 16",
        "BOT 17", "BOT 18", "BOT 19", "BOT 20", "BOT 21", "BOT 22", "BOT 23",
    };

    private GreyboxLayout _layout;
    private SafeZoneState _safeZone;
    /// <summary>
    /// Number of valid entries at the front of `_events`. It is reset at the start of each tick, so
    /// Events exposes only the latest tick.
    /// </summary>
    private int _eventCount;
    /// <summary>
    /// Decremented once per prop consumption.
    /// </summary>
    private int _activePropCount;
    /// <summary>
    /// Decremented on each Maw consumption and each fire elimination, and compared against one to
    /// end a MawRoyale match.
    /// </summary>
    private int _aliveMawCount;
    private int _botCount;
    private HollowCrownMatchMode _matchMode;
    private long _tickIndex;
    private MatchStatus _status;
    private int _winnerMawId;
    private MawParticipant[] _participants = Array.Empty<MawParticipant>();
    private PropState[] _props = Array.Empty<PropState>();
    private MawState[] _maws = Array.Empty<MawState>();
    /// <summary>
    /// Holds mouth radii indexed like `_maws`. FindSuctionOwner reads it, so it must be refreshed
    /// after any mass change that precedes suction.
    /// </summary>
    private Fixed32[] _mouthRadiusCache = Array.Empty<Fixed32>();
    /// <summary>
    /// Fixed-capacity buffer. Emit throws when a tick produces more events than it can hold.
    /// </summary>
    private SimulationEvent[] _events = Array.Empty<SimulationEvent>();

    /// <summary>Creates the deterministic first-playable match.</summary>
    public HollowCrownSimulation(
        uint seed = 1,
        int botCount = 0,
        HollowCrownMatchMode matchMode = HollowCrownMatchMode.MawRoyale)
    {
        Reset(seed, botCount, matchMode);
    }

    /// <summary>Creates the deterministic model from an existing gray-box layout.</summary>
    public HollowCrownSimulation(
        GreyboxLayout layout,
        int botCount = 0,
        HollowCrownMatchMode matchMode = HollowCrownMatchMode.MawRoyale)
    {
        Reset(layout, botCount, matchMode);
    }

    /// <summary>Creates a seeded match from an authoritative participant roster.</summary>
    public HollowCrownSimulation(
        uint seed,
        IReadOnlyList<MawParticipant> participants,
        HollowCrownMatchMode matchMode = HollowCrownMatchMode.MawRoyale)
    {
        Reset(seed, participants, matchMode);
    }

    /// <summary>Creates a layout-supplied match from an authoritative participant roster.</summary>
    public HollowCrownSimulation(
        GreyboxLayout layout,
        IReadOnlyList<MawParticipant> participants,
        HollowCrownMatchMode matchMode = HollowCrownMatchMode.MawRoyale)
    {
        Reset(layout, participants, matchMode);
    }

    /// <summary>Immutable deterministic gray-box layout.</summary>
    public GreyboxLayout Layout => _layout;

    /// <summary>Seed that fixed the logical layout.</summary>
    public uint Seed => _layout.Seed;

    /// <summary>Completed authoritative step count.</summary>
    public long TickIndex => _tickIndex;

    /// <summary>Current explicit match status.</summary>
    public MatchStatus Status => _status;

    /// <summary>Winner id after completion, or zero while active.</summary>
    public int WinnerMawId => _winnerMawId;

    /// <summary>Seeded offline Bot count, excluding the single local Human roster entry.</summary>
    public int BotCount => _botCount;

    /// <summary>Total local plus Bot participants, from 1 through 24.</summary>
    public int ParticipantCount => _participants.Length;

    /// <summary>Human participants in the roster.</summary>
    public int HumanCount => _participants.Length - _botCount;

    /// <summary>Roster entries in write order: local Human at seat one, then Bots.</summary>
    public ReadOnlySpan<MawParticipant> Participants => _participants;

    /// <summary>Immutable current match rules.</summary>
    public HollowCrownMatchMode MatchMode => _matchMode;

    /// <summary>Count of spawned props that have not completed their consumption lifecycle.</summary>
    public int ActivePropCount => _activePropCount;

    /// <summary>Count of Maws currently participating in the match.</summary>
    public int AliveMawCount => _aliveMawCount;

    /// <summary>Deterministic platform-agnostic safe-zone interpretation.</summary>
    public SafeZoneState SafeZone => _safeZone;

    /// <summary>The single offline local player.</summary>
    public MawState Player => _maws[0];

    /// <summary>All initial participants; eliminated entries remain in place.</summary>
    public ReadOnlySpan<MawState> Maws => _maws;

    /// <summary>All spawned props in stable identity order; consumed entries remain in place.</summary>
    public ReadOnlySpan<PropState> Props => _props;

    /// <summary>Ordered events from the most recent tick only.</summary>
    public ReadOnlySpan<SimulationEvent> Events => _events.AsSpan(0, _eventCount);

    /// <summary>Reinitializes all match state with the current layout, roster, and mode.</summary>
    public void Reset()
    {
        // Reuses the current layout, roster array and mode, so the rebuilt match starts from the
        // same inputs.
        Initialize(_layout, _participants, _matchMode);
    }

    /// <summary>Reseeds the layout, positions, props, safe zone, and status.</summary>
    public void Reset(
        uint seed,
        int botCount = 0,
        HollowCrownMatchMode matchMode = HollowCrownMatchMode.MawRoyale)
    {
        // CreateOfflineRoster throws for an out-of-range Bot count before Initialize is called, so
        // the running match state is not reinitialized on that error.
        Initialize(AldermereGreybox.Create(seed), CreateOfflineRoster(botCount), matchMode);
    }

    /// <summary>Reseeds layout, positions, props, safe zone, and status from a roster.</summary>
    public void Reset(
        uint seed,
        IReadOnlyList<MawParticipant> participants,
        HollowCrownMatchMode matchMode = HollowCrownMatchMode.MawRoyale)
    {
        // The roster is copied before validation, so later changes to the caller's list do not
        // reach the match.
        Initialize(AldermereGreybox.Create(seed), CopyAndValidateRoster(participants), matchMode);
    }

    /// <summary>
    /// Reinitializes the immutable gray-box layout supplied by production or presentation
    /// code and reseeds all deterministic match state.
    /// </summary>
    public void Reset(
        GreyboxLayout layout,
        int botCount = 0,
        HollowCrownMatchMode matchMode = HollowCrownMatchMode.MawRoyale)
    {
        // Only the layout is null-checked here. The Bot count is range-checked inside
        // CreateOfflineRoster.
        if (layout == null)
            throw new ArgumentNullException(nameof(layout));
        Initialize(layout, CreateOfflineRoster(botCount), matchMode);
    }

    /// <summary>Reinitializes a layout and participant roster under one immutable match mode.</summary>
    public void Reset(
        GreyboxLayout layout,
        IReadOnlyList<MawParticipant> participants,
        HollowCrownMatchMode matchMode = HollowCrownMatchMode.MawRoyale)
    {
        if (layout == null)
            throw new ArgumentNullException(nameof(layout));
        Initialize(layout, CopyAndValidateRoster(participants), matchMode);
    }

    /// <summary>Attempts to retrieve a Maw by its stable identity.</summary>
    public bool TryGetMaw(int id, out MawState state)
    {
        // Ids are matched by a linear scan over `_maws`, not used as an index.
        int index = FindMawIndex(id);
        if (index >= 0)
        {
            state = _maws[index];
            return true;
        }

        state = default;
        return false;
    }

    /// <summary>Attempts to retrieve a prop by its stable one-based identity.</summary>
    public bool TryGetProp(int id, out PropState state)
    {
        // Prop ids are one-based, so id 1 maps to index 0. The unsigned cast turns a negative
        // index, such as the one from id 0, into a large value, so a single comparison rejects
        // both too-small and too-large ids.
        int index = id - 1;
        if ((uint)index < (uint)_props.Length)
        {
            state = _props[index];
            return true;
        }

        state = default;
        return false;
    }

    /// <summary>Returns true when the supplied Maw is outside the active safe zone.</summary>
    public bool IsOutsideSafeZone(in MawState maw)
    {
        // Recomputes membership from the current position and zone rather than reading the Maw's
        // cached outside flag. It returns false in any mode other than MawRoyale.
        return _matchMode == HollowCrownMatchMode.MawRoyale && IsPositionOutsideSafeZone(maw.PositionValue);
    }

    /// <summary>Advances one fixed tick without any Human input.</summary>
    public void Tick()
    {
        Tick(ReadOnlySpan<MawInput>.Empty);
    }

    /// <summary>Advances one fixed tick with the local offline movement direction.</summary>
    public void Tick(FixVec2 playerDirection)
    {
        // A one-element stack buffer passes the single player input without a heap allocation.
        Span<MawInput> inputs = stackalloc MawInput[1];
        inputs[0] = new MawInput(PlayerMawId, playerDirection);
        Tick(inputs);
    }

    /// <summary>Advances one fixed tick with one participant's movement input.</summary>
    public void Tick(in MawInput input)
    {
        Span<MawInput> inputs = stackalloc MawInput[1];
        inputs[0] = input;
        Tick(inputs);
    }

    /// <summary>Advances one fixed tick with the supplied participant movement inputs.</summary>
    public void Tick(ReadOnlySpan<MawInput> inputs)
    {
        // The event count is cleared and prop positions are snapshotted even on a completed match,
        // so post-completion ticks report no events and no prop motion.
        _eventCount = 0;
        CapturePreviousPropPresentationState();
        if (_status == MatchStatus.Complete)
            return;

        // Incremented before any step, so events emitted this tick carry the new index and the
        // safe zone is evaluated for it.
        _tickIndex++;
        AdvanceSafeZone();
        // Membership is refreshed before movement, so move speed uses the outside flag from each
        // Maw's pre-move position.
        RefreshSafeZoneMembership();
        // Blessings are aged after movement, so a fresh blessing still boosts the first move that
        // follows it.
        MoveMaws(inputs);
        AgeBlessings();
        // Encounters use post-move positions. Maws eaten here are dead before the zone drain and
        // before props that were falling toward them are released.
        ResolveMawEncounters();
        // Runs after encounters, so fire drain applies only to Maws that survived this tick's
        // eating.
        ApplySafeZoneConsequences();
        // Runs after every mass change this tick, so suction uses current mouth sizes.
        UpdateProps();
        CompleteMatchIfNeeded();
    }

    /// <summary>Returns the stable whole-state hash for replay equality checks.</summary>
    public uint StateHash()
    {
        // The fold order is part of the hash. Reordering or adding folds changes every hash value.
        // Prop previous-position values, the event buffer and the mouth-radius cache are not
        // folded.
        var hash = Fnv1a32.Create();
        hash.Fold(_layout.StateHash());
        hash.Fold(_tickIndex);
        hash.Fold((uint)(byte)_status);
        hash.Fold(_winnerMawId);
        hash.Fold(_activePropCount);
        hash.Fold(_aliveMawCount);
        hash.Fold(_botCount);
        hash.Fold((uint)(byte)_matchMode);
        hash.Fold((uint)(byte)_safeZone.Phase);
        hash.Fold(_safeZone.Center);
        hash.Fold(_safeZone.Radius);
        hash.Fold(_safeZone.TargetCenter);
        hash.Fold(_safeZone.TargetRadius);
        hash.Fold(_safeZone.DrainPercentPerSecond);
        hash.Fold(_safeZone.IsActive);
        hash.Fold(_safeZone.IsShrinking);
        hash.Fold(_safeZone.TicksRemaining);
        hash.Fold(_maws.Length);
        for (int index = 0; index < _maws.Length; index++)
        {
            ref var maw = ref _maws[index];
            hash.Fold(maw.IdValue);
            // A null label is folded as an empty string, so it hashes the same as an empty label.
            hash.Fold(maw.LabelValue ?? string.Empty);
            hash.Fold(maw.IsBotValue);
            hash.Fold(maw.AliveValue);
            hash.Fold(maw.PositionValue);
            hash.Fold(maw.VelocityValue);
            hash.Fold(maw.MassValue);
            hash.Fold(maw.ScoreValue);
            hash.Fold(maw.BlessingTicksValue);
            hash.Fold(maw.LastKillTickValue);
            hash.Fold(maw.ConsumedByMawIdValue);
            hash.Fold(maw.IsOutsideSafeZoneValue);
            hash.Fold(maw.ZoneDrainAccumulatorRawValue);
        }

        hash.Fold(_props.Length);
        for (int index = 0; index < _props.Length; index++)
        {
            ref var prop = ref _props[index];
            hash.Fold(prop.IdValue);
            hash.Fold((uint)(byte)prop.KindValue);
            hash.Fold(prop.PositionValue);
            hash.Fold((uint)(byte)prop.LifecycleValue);
            hash.Fold(prop.ConsumeOwnerIdValue);
            hash.Fold(prop.FallingTotalTicksValue);
            hash.Fold(prop.FallingTicksRemainingValue);
        }

        return hash.Value;
    }

    private static MawParticipant[] CreateOfflineRoster(int botCount)
    {
        // The upper bound is MaximumBotCount, which matches the 23 in the message. Seat zero is
        // always the local Human labelled PLAYER.
        if (botCount is < 0 or > MaximumBotCount)
            throw new ArgumentOutOfRangeException(nameof(botCount), botCount, "Bot count must be between 0 and 23.");

        var participants = new MawParticipant[botCount + 1];
        participants[0] = new MawParticipant("PLAYER", false);
        for (int index = 0; index < botCount; index++)
            participants[index + 1] = new MawParticipant(BotLabels[index], true);
        return participants;
    }

    private static MawParticipant[] CopyAndValidateRoster(IReadOnlyList<MawParticipant> participants)
    {
        if (participants == null)
            throw new ArgumentNullException(nameof(participants));
        var copy = new MawParticipant[participants.Count];
        for (int index = 0; index < copy.Length; index++)
            copy[index] = participants[index];

        ValidateRoster(copy);
        return copy;
    }

    private static void ValidateRoster(IReadOnlyList<MawParticipant> participants)
    {
        // A roster needs between 1 and 24 entries. Labels must be non-blank and at most 24
        // characters. Duplicate labels are not rejected.
        if (participants.Count is < 1 or > MaximumParticipantCount)
            throw new ArgumentOutOfRangeException(nameof(participants), participants.Count, $"A match roster must contain between 1 and {MaximumParticipantCount} participants.");
        for (int index = 0; index < participants.Count; index++)
        {
            string? label = participants[index].Label;
            if (string.IsNullOrWhiteSpace(label) || label.Length > MaximumParticipantLabelLength)
                throw new ArgumentException($"Roster entry {index} must have a non-empty label no longer than {MaximumParticipantLabelLength} characters.", nameof(participants));
        }
    }

    private void MoveMaws(ReadOnlySpan<MawInput> inputs)
    {
        for (int index = 0; index < _maws.Length; index++)
        {
            ref var maw = ref _maws[index];
            // Dead Maws keep their last position and report zero velocity.
            if (!maw.AliveValue)
            {
                maw.VelocityValue = FixVec2.Zero;
                continue;
            }

            // Bots steer themselves and other Maws use their supplied input. Clamping to length
            // one stops a long input vector from raising speed; for example, (3, 4) becomes (0.6,
            // 0.8).
            FixVec2 normalizedDirection = FixVec2.ClampMagnitude(
                maw.IsBotValue ? GetBotDirection(index) : FindInput(maw.IdValue, inputs),
                Fixed32.One);
            // The outside-zone flag comes from RefreshSafeZoneMembership earlier in this tick.
            Fixed32 speed = HollowCrownBalance.GetMoveSpeed(
                maw.Level,
                maw.BlessingTicksValue > 0,
                maw.IsOutsideSafeZoneValue);
            FixVec2 start = maw.PositionValue;
            FixVec2 requestedMovement = normalizedDirection * speed * HollowCrownBalance.TickDelta;

            maw.PositionValue = MoveAgainstWorld(index, start, requestedMovement);
            // Velocity is derived from the actual clamped displacement, so a Maw held against the
            // map edge reports reduced or zero velocity along that axis.
            FixVec2 actualMovement = maw.PositionValue - start;
            maw.VelocityValue = new FixVec2(
                actualMovement.X / HollowCrownBalance.TickDelta,
                actualMovement.Y / HollowCrownBalance.TickDelta);
        }
    }

    private void CapturePreviousPropPresentationState()
    {
        // Snapshots every prop before any change this tick, so presentation code can interpolate
        // between the previous and the current values.
        for (int index = 0; index < _props.Length; index++)
        {
            ref var prop = ref _props[index];
            prop.PreviousPositionValue = prop.PositionValue;
            prop.PreviousFallingProgressValue = prop.FallingProgress;
        }
    }

    private FixVec2 GetBotDirection(int mawIndex)
    {
        ref var maw = ref _maws[mawIndex];
        // Steering priority: back toward the zone center when near or past the edge, then the
        // nearest swallowable available prop, then the nearest Maw it can eat, then a seeded
        // wander point.
        if (ShouldReturnToSafeZone(in maw))
            return FixMath.Direction(maw.PositionValue, _safeZone.Center);

        Fixed32 mouthRadius = HollowCrownBalance.GetMouthRadius(maw.MassValue);
        long bestDistance = long.MaxValue;
        FixVec2 bestTarget = FixVec2.Zero;
        bool foundTarget = false;

        for (int propIndex = 0; propIndex < _props.Length; propIndex++)
        {
            ref var prop = ref _props[propIndex];
            // Skips props that are falling or consumed, and props too large for the Bot's current
            // mouth.
            if (prop.LifecycleValue != PropLifecycle.Available || !HollowCrownBalance.CanSwallow(HollowCrownPropCatalog.Get(prop.KindValue).FootprintRadius, mouthRadius))
                continue;

            long distance = FixMath.DistanceSquaredRaw(maw.PositionValue, prop.PositionValue);
            // A strict comparison keeps the lowest-index candidate on equal distances, which keeps
            // target choice deterministic.
            if (distance >= bestDistance)
                continue;

            bestDistance = distance;
            bestTarget = prop.PositionValue;
            foundTarget = true;
        }

        if (!foundTarget)
        {
            // Searched only when no prop qualified, so a reachable prop always outranks a
            // catchable Maw.
            for (int otherIndex = 0; otherIndex < _maws.Length; otherIndex++)
            {
                if (otherIndex == mawIndex || !_maws[otherIndex].AliveValue)
                    continue;
                if (!HollowCrownBalance.HasMawConsumeMassRatio(maw.MassValue, _maws[otherIndex].MassValue))
                    continue;

                long distance = FixMath.DistanceSquaredRaw(maw.PositionValue, _maws[otherIndex].PositionValue);
                if (distance >= bestDistance)
                    continue;

                bestDistance = distance;
                bestTarget = _maws[otherIndex].PositionValue;
                foundTarget = true;
            }
        }

        if (!foundTarget)
        {
            // Keyed by seed, time window, Maw id and stream, so the same Bot picks the same wander
            // point in every replay of that window.
            var random = DetRandom.CreateSeeded(Seed, _tickIndex / BotTargetReselectionTicks, (uint)maw.IdValue, BotWanderStream);
            // For a 100-meter layout this gives 50 minus 3, so wander targets fall between -47 and
            // 47 on each axis.
            Fixed32 halfPlayable = (_layout.SizeMeters / 2) - Fixed32.FromInt(BotWanderMarginMeters);
            bestTarget = new FixVec2(
                random.Range(-halfPlayable, halfPlayable),
                random.Range(-halfPlayable, halfPlayable));
        }

        return FixMath.Direction(maw.PositionValue, bestTarget);
    }

    private bool ShouldReturnToSafeZone(in MawState maw)
    {
        // Bots ignore the zone outside MawRoyale, before it activates, and after its final phase.
        if (_matchMode != HollowCrownMatchMode.MawRoyale || !_safeZone.IsActive || _safeZone.Phase == SafeZonePhase.Finished)
            return false;

        Fixed32 outwardMargin = Fixed32.FromInt(BotWanderMarginMeters);
        Fixed32 targetRadius = _safeZone.Radius - outwardMargin;
        // When the zone radius is under the margin, the target radius clamps to zero and any Bot
        // position triggers a return to the center.
        if (targetRadius < Fixed32.Zero)
            targetRadius = Fixed32.Zero;

        long distance = FixMath.DistanceSquaredRaw(maw.PositionValue, _safeZone.Center);
        // Multiplying two raw values doubles the fractional bits, and the 16-bit shift brings the
        // product back to the scale of the squared distance it is compared with. For a zone radius
        // of 20, Bots turn back at 17 meters or more from the center.
        long targetRadiusSquared = (((long)targetRadius.Raw) * targetRadius.Raw) >> 16;
        return distance >= targetRadiusSquared;
    }

    private FixVec2 MoveAgainstWorld(int mawIndex, FixVec2 start, FixVec2 delta)
    {
        // Movement is resolved only against the map bounds; there is no obstacle test here.
        return ClampMawToBounds(mawIndex, start + delta);
    }

    private FixVec2 ClampMawToBounds(int mawIndex, FixVec2 position)
    {
        Fixed32 mouthRadius = HollowCrownBalance.GetMouthRadius(_maws[mawIndex].MassValue);
        // The limit keeps the whole mouth inside the map. A 100-meter layout and a mouth radius of
        // 2 allow positions from -48 to 48.
        Fixed32 limit = (_layout.SizeMeters / 2) - mouthRadius;
        // When the mouth is wider than half the map, the limit clamps to zero and pins the Maw at
        // the center.
        if (limit < Fixed32.Zero)
            limit = Fixed32.Zero;

        return new FixVec2(
            Fixed32.Clamp(position.X, -limit, limit),
            Fixed32.Clamp(position.Y, -limit, limit));
    }

    private void ResolveMawEncounters()
    {
        for (int firstIndex = 0; firstIndex < _maws.Length; firstIndex++)
        {
            if (!_maws[firstIndex].AliveValue)
                continue;

            // Each unordered pair is visited once, in ascending index order. Bumps move Maws
            // immediately, so later pairs see the bumped positions.
            for (int secondIndex = firstIndex + 1; secondIndex < _maws.Length; secondIndex++)
            {
                // The first Maw can be eaten by an earlier second Maw in this loop, and then it
                // must stop taking part in further pairs.
                if (!_maws[firstIndex].AliveValue)
                    break;
                if (!_maws[secondIndex].AliveValue)
                    continue;

                // The heavier Maw is the attacker. On equal mass, the lower index is the attacker.
                int attackerIndex = _maws[firstIndex].MassValue >= _maws[secondIndex].MassValue ? firstIndex : secondIndex;
                int victimIndex = attackerIndex == firstIndex ? secondIndex : firstIndex;
                long distance = FixMath.DistanceRaw(_maws[firstIndex].PositionValue, _maws[secondIndex].PositionValue);
                // Contact distance scales with the attacker's mouth, so a larger Maw reaches
                // farther.
                Fixed32 minimumDistance = HollowCrownBalance.GetMouthRadius(_maws[attackerIndex].MassValue) * HollowCrownBalance.MawConsumeDistanceFactor;
                if (distance > minimumDistance.Raw)
                    continue;

                // Contact with enough mass ratio means eating. Contact without it only pushes the
                // pair apart.
                if (HollowCrownBalance.HasMawConsumeMassRatio(_maws[attackerIndex].MassValue, _maws[victimIndex].MassValue))
                    ConsumeMaw(attackerIndex, victimIndex);
                else
                    BumpMaws(firstIndex, secondIndex, Fixed32.FromRaw((int)distance), minimumDistance);
            }
        }
    }

    private void ConsumeMaw(int winnerIndex, int victimIndex)
    {
        ref var winner = ref _maws[winnerIndex];
        ref var victim = ref _maws[victimIndex];
        // Score rises by the same amount as mass, and the winner's blessing is restarted at full
        // length even if one was already running.
        int massGain = HollowCrownBalance.MawKillMassGain(victim.MassValue);
        int oldLevel = winner.Level;

        victim.AliveValue = false;
        victim.VelocityValue = FixVec2.Zero;
        // Records who ate the victim. Fire eliminations store zero here instead.
        victim.ConsumedByMawIdValue = winner.IdValue;
        winner.MassValue += massGain;
        winner.ScoreValue += massGain;
        winner.BlessingTicksValue = BlessingDurationTicks;
        winner.LastKillTickValue = _tickIndex;
        // The cache is refreshed at once, so suction this tick sees the winner's new mouth size.
        RefreshMawGrowthCache(winnerIndex);
        _aliveMawCount--;

        Emit(SimulationEventKind.MawConsumed, winner.IdValue, victim.IdValue, victim.PositionValue, massGain);
        int newLevel = winner.Level;
        if (newLevel != oldLevel)
            Emit(SimulationEventKind.LevelChanged, winner.IdValue, oldLevel, winner.PositionValue, newLevel);
    }

    private void BumpMaws(int firstIndex, int secondIndex, Fixed32 distance, Fixed32 minimumDistance)
    {
        // The minimum distance comes from the attacker's mouth, so the required separation is that
        // contact distance.
        Fixed32 overlap = minimumDistance - distance;
        if (overlap <= Fixed32.Zero)
            return;

        FixVec2 normal;
        // Coincident Maws have no direction, so the lower id is pushed toward negative X and the
        // other toward positive X, which keeps the result deterministic.
        if (distance == Fixed32.Zero)
            normal = _maws[firstIndex].IdValue < _maws[secondIndex].IdValue ? FixVec2.FromInt(-1, 0) : FixVec2.FromInt(1, 0);
        else
            normal = FixMath.Direction(_maws[secondIndex].PositionValue, _maws[firstIndex].PositionValue);

        Fixed32 halfSeparation = overlap / 2;
        FixVec2 firstStart = _maws[firstIndex].PositionValue;
        FixVec2 secondStart = _maws[secondIndex].PositionValue;
        bool firstMoved = TryApplyBump(firstIndex, firstStart, normal * halfSeparation);
        bool secondMoved = TryApplyBump(secondIndex, secondStart, -normal * halfSeparation);

        // When the map edge stops one Maw completely, the other is moved the full overlap from its
        // start. With an overlap of 1 and the first Maw pinned, the second moves 1 instead of 0.5.
        // A partly clamped move counts as moved and gets no retry.
        if (!firstMoved && secondMoved)
            TryApplyBump(secondIndex, secondStart, -normal * overlap);
        else if (firstMoved && !secondMoved)
            TryApplyBump(firstIndex, firstStart, normal * overlap);

        // Both velocities are cleared after a bump, so presentation code does not read the push as
        // movement.
        _maws[firstIndex].VelocityValue = FixVec2.Zero;
        _maws[secondIndex].VelocityValue = FixVec2.Zero;
    }

    private bool TryApplyBump(int mawIndex, FixVec2 start, FixVec2 delta)
    {
        FixVec2 resolved = ClampMawToBounds(mawIndex, start + delta);
        _maws[mawIndex].PositionValue = resolved;
        // Reports whether clamping left the Maw anywhere other than its start.
        return resolved != start;
    }

    private void UpdateProps()
    {
        // Masses may have changed from eating and fire earlier this tick, so the whole cache is
        // rebuilt before any suction test.
        RefreshMawGrowthCache();
        // The most distance a prop can be pulled in one tick.
        Fixed32 suctionDistance = HollowCrownBalance.SuctionSpeed * HollowCrownBalance.TickDelta;
        for (int index = 0; index < _props.Length; index++)
        {
            ref var prop = ref _props[index];
            if (prop.LifecycleValue == PropLifecycle.Consumed)
                continue;

            if (prop.LifecycleValue == PropLifecycle.Falling)
            {
                int ownerIndex = FindMawIndex(prop.ConsumeOwnerIdValue);
                // When the owner is gone or dead, the prop becomes Available again at its current
                // position and can be pulled by another Maw on a later tick.
                if (ownerIndex < 0 || !_maws[ownerIndex].AliveValue)
                {
                    prop.LifecycleValue = PropLifecycle.Available;
                    prop.ConsumeOwnerIdValue = 0;
                    prop.FallingTotalTicksValue = 0;
                    prop.FallingTicksRemainingValue = 0;
                    continue;
                }

                prop.PositionValue = FixVec2.MoveTowards(prop.PositionValue, _maws[ownerIndex].PositionValue, suctionDistance);
                // The countdown starts on the tick after the fall begins, so a fall of 12 ticks
                // consumes the prop on its twelfth update in the Falling state.
                prop.FallingTicksRemainingValue--;
                if (prop.FallingTicksRemainingValue <= 0)
                    ConsumeProp(ref prop, ownerIndex);
                continue;
            }

            // Only Available props reach this point. Each one is pulled by at most one Maw per
            // tick.
            int suctionOwner = FindSuctionOwner(in prop);
            if (suctionOwner < 0)
                continue;

            ref var maw = ref _maws[suctionOwner];
            prop.PositionValue = FixVec2.MoveTowards(prop.PositionValue, maw.PositionValue, suctionDistance);
            Fixed32 distance = Fixed32.FromRaw((int)FixMath.DistanceRaw(prop.PositionValue, maw.PositionValue));
            PropDefinition definition = HollowCrownPropCatalog.Get(prop.KindValue);
            Fixed32 mouthRadius = HollowCrownBalance.GetMouthRadius(maw.MassValue);
            // The prop is pulled first and tested afterward, so a pull that brings it into overlap
            // starts the fall on the same tick.
            if (!HollowCrownBalance.HasFallingOverlap(distance, mouthRadius, definition.FootprintRadius))
                continue;

            int ticks = CalculateFallTicks(definition.FootprintRadius, mouthRadius);
            prop.LifecycleValue = PropLifecycle.Falling;
            prop.ConsumeOwnerIdValue = maw.IdValue;
            prop.FallingTotalTicksValue = ticks;
            prop.FallingTicksRemainingValue = ticks;
            Emit(SimulationEventKind.PropFallStarted, maw.IdValue, prop.IdValue, prop.PositionValue, ticks);
        }
    }

    private int FindSuctionOwner(in PropState prop)
    {
        PropDefinition definition = HollowCrownPropCatalog.Get(prop.KindValue);
        long bestDistance = long.MaxValue;
        int ownerIndex = -1;

        for (int index = 0; index < _maws.Length; index++)
        {
            ref var maw = ref _maws[index];
            // Reads the cached mouth radius, which UpdateProps and the consume paths keep current.
            if (!maw.AliveValue || !HollowCrownBalance.CanSwallow(definition.FootprintRadius, _mouthRadiusCache[index]))
                continue;

            Fixed32 maximumDistance = _mouthRadiusCache[index] * HollowCrownBalance.SuctionDistanceFactor;
            long distance = FixMath.DistanceSquaredRaw(maw.PositionValue, prop.PositionValue);
            // The squared reach is computed on the raw scale used by DistanceSquaredRaw. The
            // closest Maw in reach wins, and equal distances keep the lower index.
            long maximumDistanceSquared = (((long)maximumDistance.Raw) * maximumDistance.Raw) >> 16;
            if (distance <= maximumDistanceSquared && distance < bestDistance)
            {
                bestDistance = distance;
                ownerIndex = index;
            }
        }

        return ownerIndex;
    }

    private static int CalculateFallTicks(Fixed32 propRadius, Fixed32 mouthRadius)
    {
        // Both radii are raw values, so only their ratio matters: the result is 5 plus
        // floor(propRadius / mouthRadius × 1300 / 92), capped at a total of 18.
        long factored = mouthRadius.Raw * FallMouthRadiusFactorRaw;
        // Example: prop radius 1 (raw 65536) and mouth radius 2 (raw 131072) give 85196800 /
        // 12058624 = 7, so the fall lasts 12 ticks. A mouth radius of zero or below gives the
        // minimum of 5.
        long numerator = factored <= 0 ? 0 : propRadius.Raw * FallNumerator / factored;
        if (numerator < 0)
            numerator = 0;
        if (numerator > FallRadiusCap)
            numerator = FallRadiusCap;
        return (int)(FallRadiusMinimumRaw + numerator);
    }

    private void ConsumeProp(ref PropState prop, int ownerIndex)
    {
        ref var maw = ref _maws[ownerIndex];
        PropDefinition definition = HollowCrownPropCatalog.Get(prop.KindValue);
        int oldLevel = maw.Level;
        // Marked Consumed, so later ticks skip it, while the entry keeps its place in the prop
        // array.
        prop.LifecycleValue = PropLifecycle.Consumed;
        prop.FallingTicksRemainingValue = 0;
        maw.MassValue += definition.Mass;
        maw.ScoreValue += definition.Score;
        RefreshMawGrowthCache(ownerIndex);
        _activePropCount--;

        // The event position is the owner's position, not the prop's.
        Emit(SimulationEventKind.PropConsumed, maw.IdValue, prop.IdValue, maw.PositionValue, definition.Mass);
        int newLevel = maw.Level;
        if (newLevel != oldLevel)
            Emit(SimulationEventKind.LevelChanged, maw.IdValue, oldLevel, maw.PositionValue, newLevel);
    }

    private void AdvanceSafeZone()
    {
        SafeZoneState previous = _safeZone;
        // The zone shape is authored as a function of the tick and map size, then combined with
        // the previous center and radius through WithPrevious.
        SafeZoneState authored = HollowCrownSafeZone.Evaluate(_tickIndex, _layout.SizeMeters);
        _safeZone = authored.WithPrevious(previous.Center, previous.Radius);

        // The phase-change event has no actor and carries the new phase as its value.
        if (_safeZone.Phase != previous.Phase)
            Emit(SimulationEventKind.SafeZonePhaseChanged, 0, 0, _safeZone.Center, (byte)_safeZone.Phase);
    }

    private void RefreshSafeZoneMembership()
    {
        for (int index = 0; index < _maws.Length; index++)
        {
            if (_maws[index].AliveValue)
                SetSafeZoneMembership(index);
        }
    }

    private void ApplySafeZoneConsequences()
    {
        // Drain applies only in MawRoyale while the zone is active and unfinished, and only while
        // more than one Maw is alive, so a lone survivor is never burned.
        if (_matchMode != HollowCrownMatchMode.MawRoyale || _aliveMawCount <= 1 || !_safeZone.IsActive || _safeZone.Phase == SafeZonePhase.Finished)
            return;

        // Membership is re-evaluated because movement and bumps have changed positions since the
        // earlier refresh.
        RefreshSafeZoneMembership();
        int simultaneousFireWinner = FindSimultaneousFireWinner();
        for (int index = 0; index < _maws.Length; index++)
        {
            ref var maw = ref _maws[index];
            if (!maw.AliveValue || !maw.IsOutsideSafeZoneValue || index == simultaneousFireWinner)
                continue;

            int oldLevel = maw.Level;
            // Drain builds up in a raw accumulator with 16 fractional bits, so small drains lose
            // mass only once they total a whole unit; for example, a drain of half a unit per tick
            // costs 1 mass every second tick.
            long drain = CalculateZoneDrainRaw(in maw);
            maw.ZoneDrainAccumulatorRawValue += drain;
            int wholeMass = (int)(maw.ZoneDrainAccumulatorRawValue >> 16);
            if (wholeMass <= 0)
                continue;

            // The charge never exceeds the remaining mass, so mass reaches zero and does not go
            // negative.
            int charged = wholeMass > maw.MassValue ? maw.MassValue : wholeMass;
            maw.ZoneDrainAccumulatorRawValue -= (long)charged << 16;
            maw.MassValue -= charged;
            RefreshMawGrowthCache(index);

            int newLevel = maw.Level;
            if (newLevel != oldLevel)
                Emit(SimulationEventKind.LevelChanged, maw.IdValue, oldLevel, maw.PositionValue, newLevel);

            if (maw.MassValue > 0)
                continue;

            // Elimination by fire clears the accumulator and records no consumer.
            maw.ZoneDrainAccumulatorRawValue = 0;
            maw.AliveValue = false;
            maw.VelocityValue = FixVec2.Zero;
            maw.ConsumedByMawIdValue = 0;
            _aliveMawCount--;
            Emit(SimulationEventKind.MawConsumedByFire, maw.IdValue, 0, maw.PositionValue, 0);
        }
    }

    private int FindSimultaneousFireWinner()
    {
        int fireEliminations = 0;
        int winnerIndex = -1;
        for (int index = 0; index < _maws.Length; index++)
        {
            ref var maw = ref _maws[index];
            // Addition binds tighter than the shift, so this tests whether the accumulated drain
            // plus this tick's drain would reach the Maw's whole mass.
            if (!maw.AliveValue || !maw.IsOutsideSafeZoneValue || ((int)(maw.ZoneDrainAccumulatorRawValue + CalculateZoneDrainRaw(in maw) >> 16)) < maw.MassValue)
                continue;
            fireEliminations++;
            if (winnerIndex < 0 || IsHigherRank(index, winnerIndex))
                winnerIndex = index;
        }
        // A winner is returned only when every alive Maw would burn out this tick. The
        // highest-ranked of them is spared, so at least one Maw survives.
        return fireEliminations == _aliveMawCount ? winnerIndex : -1;
    }

    private void SetSafeZoneMembership(int mawIndex)
    {
        ref var maw = ref _maws[mawIndex];
        bool outside = _matchMode == HollowCrownMatchMode.MawRoyale && IsPositionOutsideSafeZone(maw.PositionValue);
        // Events are emitted only when the flag changes, not on every tick a Maw stays outside.
        if (outside == maw.IsOutsideSafeZoneValue)
            return;

        maw.IsOutsideSafeZoneValue = outside;
        Emit(outside ? SimulationEventKind.MawEnteredFire : SimulationEventKind.MawExitedFire, maw.IdValue, 0, maw.PositionValue, 0);
    }

    private bool IsPositionOutsideSafeZone(FixVec2 position)
    {
        if (!_safeZone.IsActive || _safeZone.Phase == SafeZonePhase.Finished)
            return false;

        long distance = FixMath.DistanceSquaredRaw(position, _safeZone.Center);
        long radius = (((long)_safeZone.Radius.Raw) * _safeZone.Radius.Raw) >> 16;
        // The comparison is strict, so a Maw exactly on the edge counts as inside.
        return distance > radius;
    }

    private void AgeBlessings()
    {
        for (int index = 0; index < _maws.Length; index++)
        {
            // Counts down to zero and stops there.
            if (_maws[index].BlessingTicksValue > 0)
                _maws[index].BlessingTicksValue--;
        }
    }

    private void RefreshMawGrowthCache()
    {
        for (int index = 0; index < _maws.Length; index++)
            RefreshMawGrowthCache(index);
    }

    private void RefreshMawGrowthCache(int mawIndex)
    {
        ref var maw = ref _maws[mawIndex];
        _mouthRadiusCache[mawIndex] = HollowCrownBalance.GetMouthRadius(maw.MassValue);
    }

    private void CompleteMatchIfNeeded()
    {
        if (_status == MatchStatus.Complete)
            return;

        if (_matchMode != HollowCrownMatchMode.MawRoyale)
            return;

        // Ends the match when one or no Maw is alive, or at the timeout.
        if (_aliveMawCount > 1 && _tickIndex < MatchTimeoutTicks)
            return;

        int winnerIndex = SelectWinnerIndex();
        // With no survivor the winner id is zero, and the event is placed at the zone center with
        // a value of zero.
        _winnerMawId = winnerIndex >= 0 ? _maws[winnerIndex].IdValue : 0;
        _status = MatchStatus.Complete;
        FixVec2 eventPosition = winnerIndex >= 0
            ? _maws[winnerIndex].PositionValue
            : _safeZone.Center;
        // The completion event carries the winner's final mass.
        int eventValue = winnerIndex >= 0 ? _maws[winnerIndex].MassValue : 0;

        Emit(SimulationEventKind.MatchCompleted, _winnerMawId, 0, eventPosition, eventValue);
    }

    private int SelectWinnerIndex()
    {
        // Only alive Maws can win. IsHigherRank breaks ties.
        int winnerIndex = -1;
        for (int index = 0; index < _maws.Length; index++)
        {
            if (!_maws[index].AliveValue)
                continue;
            if (winnerIndex < 0 || IsHigherRank(index, winnerIndex))
                winnerIndex = index;
        }
        return winnerIndex;
    }

    private bool IsHigherRank(int candidateIndex, int currentBestIndex)
    {
        ref var candidate = ref _maws[candidateIndex];
        ref var currentBest = ref _maws[currentBestIndex];
        // Ranking order: higher mass, then having any kill (a negative last-kill tick means none),
        // then the earlier last kill, then the lower id. For example, two Maws of mass 40 with
        // kills at ticks 300 and 120 rank the tick-120 Maw first.
        if (candidate.MassValue != currentBest.MassValue)
            return candidate.MassValue > currentBest.MassValue;

        bool candidateHasKill = candidate.LastKillTickValue >= 0;
        bool currentBestHasKill = currentBest.LastKillTickValue >= 0;
        if (candidateHasKill != currentBestHasKill)
            return candidateHasKill;
        if (candidateHasKill && candidate.LastKillTickValue != currentBest.LastKillTickValue)
            return candidate.LastKillTickValue < currentBest.LastKillTickValue;

        return candidate.IdValue < currentBest.IdValue;
    }

    private int FindMawIndex(int id)
    {
        for (int index = 0; index < _maws.Length; index++)
        {
            if (_maws[index].IdValue == id)
                return index;
        }

        // Returns -1 when no Maw has the id, and callers treat that as an absent owner.
        return -1;
    }

    private void Emit(SimulationEventKind kind, int actorId, int subjectId, FixVec2 position, int value)
    {
        // Capacity is fixed. Exceeding it throws in the middle of a tick, after some state has
        // already changed.
        if (_eventCount >= _events.Length)
            throw new InvalidOperationException("The bounded Hollow Crown tick-event capacity was exceeded.");

        // Every event is stamped with the current tick index.
        _events[_eventCount++] = new SimulationEvent(kind, _tickIndex, actorId, subjectId, position, value);
    }
}
