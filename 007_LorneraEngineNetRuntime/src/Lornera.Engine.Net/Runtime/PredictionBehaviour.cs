/*
 * Runs client-side prediction with server reconciliation for one networked component. Each tick
 * the owning client gathers and simulates input locally, queues it, and sends the oldest queued
 * inputs tagged with their ticks. The server stores received inputs in a 64-slot ring keyed by
 * tick, simulates them strictly in tick order, and sends its state plus the last consumed tick
 * back to the owner. The client then drops acknowledged inputs, replays the rest from that state,
 * and adopts the result when it differs beyond tolerance. Every message carries an epoch, so data
 * from before an ownership change or reset is discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Engine.Net.Runtime
{
    public abstract class PredictionBehaviour<TInput, TState> : NetworkBehaviour
        where TInput : struct where TState : struct
    {
        /// <summary>
        /// Caps inputs per replicate message, the decode buffers and the server's per-tick
        /// catch-up.
        /// </summary>
        private const int MaxWireRedundancy = 8;
        /// <summary>
        /// Ring size: a tick more than 64 ahead of the last consumed tick would land on a slot
        /// still in use.
        /// </summary>
        private const int ServerInputWindow = 64;

        /// <summary>
        /// Client inputs not yet acknowledged, in increasing tick order.
        /// </summary>
        private readonly List<(uint Tick, TInput Input)> _pending = [];
        /// <summary>
        /// These three arrays are indexed by tick % 64. The tick array tells a live entry apart
        /// from an older one that reused the slot.
        /// </summary>
        private readonly TInput[] _serverInputs = new TInput[ServerInputWindow];
        private readonly uint[] _serverInputTicks = new uint[ServerInputWindow];
        private readonly bool[] _serverInputPresent = new bool[ServerInputWindow];
        /// <summary>
        /// Scratch space, so a whole bundle is validated before any ring slot is written.
        /// </summary>
        private readonly TInput[] _decodeInputs = new TInput[MaxWireRedundancy];
        private readonly uint[] _decodeTicks = new uint[MaxWireRedundancy];
        private TState _state;
        /// <summary>
        /// Starts at 1 because epoch zero is reserved and is rejected in baselines.
        /// </summary>
        private uint _predictionEpoch = 1;
        private uint _localTick;
        /// <summary>
        /// Last input tick the server simulated. It is also the tick acknowledged in reconcile
        /// messages.
        /// </summary>
        private uint _serverInputTick;
        private uint _ticksSinceReconcile;
        private bool _hasAppliedReconcile;
        private uint _lastAppliedReconcileTick;
        private const int MaxPendingPredictionInputs = 1024;

        protected abstract TInput GatherInput();
        protected abstract TState Simulate(TState state, TInput input, double dt);
        protected abstract bool WithinTolerance(TState predicted, TState authoritative);
        protected abstract void WriteInput(Writer writer, in TInput input);
        protected abstract TInput ReadInput(Reader reader);
        protected abstract void WriteState(Writer writer, in TState state);
        protected abstract TState ReadState(Reader reader);

        public TState CurrentState => _state;
        protected virtual int ReconcileIntervalTicks => 1;
        protected virtual int InputRedundancy => 3;
        protected virtual int MaxCatchUpInputsPerTick => 8;

        protected virtual void OnStateChanged(in TState state) { }

        protected void SetInitialState(TState state)
        {
            _state = state;
            OnStateChanged(_state);
        }

        public override void OnStartNetwork()
        {
            Manager.Time.OnTick += PredictionTick;
        }

        public override void OnStopNetwork()
        {
            if (Manager is not null)
                Manager.Time.OnTick -= PredictionTick;
        }

        private void PredictionTick()
        {
            var dt = Manager.Time.TickDelta;

            if (IsServer)
            {
                // With MaxCatchUpInputsPerTick at 20, the budget is 8. The server may consume up
                // to that many buffered inputs in one tick to catch up after a gap.
                var budget = Math.Clamp(MaxCatchUpInputsPerTick, 1, MaxWireRedundancy);
                for (int advanced = 0; advanced < budget; advanced++)
                {
                    var nextTick = _serverInputTick + 1u;
                    var slot = (int)(nextTick % ServerInputWindow);
                    // Stops at the first missing tick, so inputs are never applied out of order.
                    if (!_serverInputPresent[slot] || _serverInputTicks[slot] != nextTick)
                        break;
                    var input = _serverInputs[slot];
                    // Clearing presence frees the slot for tick + 64.
                    _serverInputPresent[slot] = false;
                    _serverInputTick = nextTick;
                    _state = Simulate(_state, input, dt);
                    OnStateChanged(_state);
                }
                _ticksSinceReconcile++;
                // With no owner the counter keeps growing, so a reconcile goes out on the first
                // tick an owner exists.
                if (_ticksSinceReconcile >= ReconcileIntervalTicks)
                {
                    var owner = NetworkObject.Owner;
                    if (owner is not null)
                    {
                        _ticksSinceReconcile = 0;
                        using var w = Manager.Writers.Retrieve();
                        w.WriteUInt32(_predictionEpoch);
                        WriteState(w, _state);
                        SendReconcile(owner, _serverInputTick, w, Channel.ReliableOrdered);
                    }
                }
            }
            else if (IsOwner)
            {
                var input = GatherInput();
                _localTick++;
                _state = Simulate(_state, input, dt);
                _pending.Add((_localTick, input));
                // Drops the oldest entries, keeping the newest 1024.
                if (_pending.Count > MaxPendingPredictionInputs)
                    _pending.RemoveRange(0, _pending.Count - MaxPendingPredictionInputs);
                OnStateChanged(_state);

                using var w = Manager.Writers.Retrieve();
                w.WriteUInt32(_predictionEpoch);
                // Example: with InputRedundancy 3 and 10 pending inputs, 3 are sent; with 2
                // pending, 2 are sent. Because the entries come from the front of the list, they
                // are the oldest unacknowledged ones. The count is at least 1 because an input was
                // just queued.
                int redundancy = Math.Min(Math.Clamp(InputRedundancy, 1, MaxWireRedundancy), _pending.Count);
                w.WriteByte((byte)redundancy);
                for (int i = 0; i < redundancy; i++)
                {
                    var (tick, cmd) = _pending[i];
                    w.WriteUInt32(tick);
                    WriteInput(w, cmd);
                }
                SendReplicate(w, Channel.ReliableOrdered);
            }
        }

        internal override void ReceiveReplicate(Reader reader)
        {
            uint epoch = reader.ReadUInt32();
            int count = reader.ReadByte();
            // The count must match the 1..8 range the sender clamps to.
            if (count is < 1 or > MaxWireRedundancy)
                throw new InvalidDataException($"Replicate bundle count {count} is outside 1..{MaxWireRedundancy}.");

            for (int i = 0; i < count; i++)
            {
                uint tick = reader.ReadUInt32();
                // Compares ticks with wraparound, so 0xFFFFFFFF followed by 0 counts as
                // increasing.
                if (i > 0 && !IsNewerTick(tick, _decodeTicks[i - 1]))
                    throw new InvalidDataException("Replicate bundle ticks must be strictly increasing.");
                // Example: with _serverInputTick at 100, tick 164 is accepted and tick 165 is
                // rejected.
                if (IsNewerTick(tick, _serverInputTick) && tick - _serverInputTick > ServerInputWindow)
                    throw new InvalidDataException($"Replicate tick {tick} exceeds the {ServerInputWindow}-tick receive window after {_serverInputTick}.");
                _decodeTicks[i] = tick;
                _decodeInputs[i] = ReadInput(reader);
            }
            if (reader.Remaining != 0)
                throw new InvalidDataException($"Replicate bundle has {reader.Remaining} trailing byte(s).");

            // Malformed input is rejected above. A syntactically valid stale
            // epoch is benign and must not poison the receive byte stream.
            if (epoch != _predictionEpoch) return;

            for (int i = 0; i < count; i++)
            {
                uint tick = _decodeTicks[i];
                // Ignore valid old redundancy. A new epoch may deliberately
                // reuse ticks, so only the current epoch uses the replay floor.
                if (!IsNewerTick(tick, _serverInputTick))
                    continue;

                int slot = (int)(tick % (uint)ServerInputWindow);
                // The slot still holds a different, unconsumed tick, and overwriting it would lose
                // that input.
                if (_serverInputPresent[slot] && _serverInputTicks[slot] != tick)
                    throw new InvalidDataException("Replicate receive window alias detected.");
                _serverInputTicks[slot] = tick;
                _serverInputs[slot] = _decodeInputs[i];
                _serverInputPresent[slot] = true;
            }
        }

        internal override void ReceiveReconcile(Reader reader, uint ackedTick)
        {
            uint epoch = reader.ReadUInt32();
            var auth = ReadState(reader);
            if (reader.Remaining != 0)
                throw new InvalidDataException($"Reconcile state has {reader.Remaining} trailing byte(s).");
            if (epoch != _predictionEpoch) return;
            // Ignores reconciles at or before one already applied, such as duplicates.
            if (_hasAppliedReconcile && !IsNewerTick(ackedTick, _lastAppliedReconcileTick))
                return;
            _hasAppliedReconcile = true;
            _lastAppliedReconcileTick = ackedTick;
            // The server has already simulated these ticks, so they are contained in the
            // authoritative state.
            _pending.RemoveAll(p => !IsNewerTick(p.Tick, ackedTick));

            var dt = Manager.Time.TickDelta;
            // Re-simulates the inputs the server has not consumed, starting from its state, to
            // estimate the present.
            var replayed = auth;
            foreach (var (_, input) in _pending)
                replayed = Simulate(replayed, input, dt);

            // Differences within tolerance leave the local prediction untouched.
            if (!WithinTolerance(_state, replayed))
            {
                _state = replayed;
                OnStateChanged(_state);
            }
        }

        internal override void WritePredictionBaseline(Writer writer, bool includeForOwner)
        {
            // A flag tells the reader whether owner fields follow. The reader requires it to match
            // its own ownership.
            writer.WriteBool(includeForOwner);
            if (!includeForOwner) return;
            writer.WriteUInt32(_predictionEpoch);
            writer.WriteUInt32(_serverInputTick);
            WriteState(writer, _state);
        }

        internal override void ReadPredictionBaseline(Reader reader, bool isOwner)
        {
            var baselineIsOwner = reader.ReadBool();
            if (baselineIsOwner != isOwner)
                throw new InvalidDataException($"Prediction visibility mismatch for {NetworkObject.ObjectId}.{ComponentIndex}.");
            _pending.Clear();
            _hasAppliedReconcile = false;
            if (!baselineIsOwner)
            {
                // The server never uses epoch zero, so a non-owner ignores every reconcile
                // message.
                _predictionEpoch = 0;
                _localTick = 0;
                return;
            }
            var epoch = reader.ReadUInt32();
            if (epoch == 0) throw new InvalidDataException("Prediction epoch zero is reserved.");
            var acked = reader.ReadUInt32();
            var state = ReadState(reader);
            _predictionEpoch = epoch;
            // The next gathered input gets tick acked + 1, which is the next tick the server will
            // look for.
            _localTick = acked;
            _hasAppliedReconcile = true;
            _lastAppliedReconcileTick = acked;
            if (!WithinTolerance(_state, state))
            {
                _state = state;
                OnStateChanged(_state);
            }
        }

        internal override void OnPredictionOwnerChangedServer()
        {
            _predictionEpoch++;
            // Skips zero on wraparound, since zero is reserved.
            if (_predictionEpoch == 0) _predictionEpoch = 1;
            // Discards inputs buffered from the previous owner. _serverInputTick is kept, so the
            // new owner's baseline continues from it.
            Array.Clear(_serverInputPresent);
            _ticksSinceReconcile = 0;
        }

        internal override void ResetNetworkRuntimeState()
        {
            base.ResetNetworkRuntimeState();
            _pending.Clear();
            Array.Clear(_serverInputPresent);
            _localTick = 0;
            _serverInputTick = 0;
            _ticksSinceReconcile = 0;
            _hasAppliedReconcile = false;
            _lastAppliedReconcileTick = 0;
            // Bumping the epoch makes messages from before the reset fail the epoch check.
            _predictionEpoch++;
            if (_predictionEpoch == 0) _predictionEpoch = 1;
        }
        /// <summary>
        /// Wraparound-aware comparison. Example: candidate 2 and current 0xFFFFFFFE differ by 4, so
        /// candidate is newer.
        /// </summary>
        private static bool IsNewerTick(uint candidate, uint current)
            => candidate != current && unchecked((int)(candidate - current)) > 0;
    }
}
