using System;
using System.Collections.Generic;

namespace Lornera.Engine.Graphics
{
    public readonly struct FrameSlot
    {
        public readonly int Index;
        public readonly FrameRecorder Recorder;
        /// <summary>
        /// Default has a null Recorder, so IsValid is false, and Index is 0.
        /// </summary>
        public static readonly FrameSlot None = default;
        internal FrameSlot(int index, FrameRecorder recorder) { Index = index; Recorder = recorder; }
        public bool IsValid => Recorder != null;
    }

    /// <summary>
    /// Multi-buffered ring of <see cref="FrameRecorder"/>s used to overlap a
    /// frame's recording with its execution. A slot cycles
    /// Free → Recording → Ready → InFlight → Free. The ring only recycles a slot after
    /// the poller has released it, so a recorder is never overwritten while executing.
    /// <para>
    /// Concurrency: <see cref="TryAcquire"/>/<see cref="Publish"/> are used by the (single)
    /// recording thread; <see cref="TryTakeReady"/>/<see cref="Recycle"/> by the poller. A
    /// lock guards the (tiny) queue state; the heavy per-slot byte work is otherwise
    /// uncontended.
    /// </para>
    /// </summary>
    public sealed class FrameRing
    {
        private readonly FrameRecorder[] _recorders;
        private readonly SlotState[] _state;
        public int Depth { get; }

        private readonly Queue<int> _free = new Queue<int>();
        private readonly Queue<int> _ready = new Queue<int>();
        private readonly object _sync = new object();

        public FrameRing(int depth = 2, int recorderCapacity = 4096)
        {
            // Clamp to [1,4].
            Depth = depth < 1 ? 1 : depth > 4 ? 4 : depth;
            _recorders = new FrameRecorder[Depth];
            _state = new SlotState[Depth];
            for (int i = 0; i < Depth; i++)
            {
                _recorders[i] = new FrameRecorder(recorderCapacity);
                _state[i] = SlotState.Free;
                _free.Enqueue(i);
            }
        }

        /// <summary>Acquires a free slot for recording; false if every slot is busy (backpressure).</summary>
        public bool TryAcquire(out FrameSlot slot)
        {
            lock (_sync)
            {
                if (_free.Count == 0)
                {
                    slot = FrameSlot.None;
                    return false;
                }
                int i = _free.Dequeue();
                _state[i] = SlotState.Recording;
                // The recorder is cleared on acquire, not on recycle, so an InFlight slot's bytes
                // stay intact until the slot is acquired again. Each acquire gives a new
                // RecordingId.
                _recorders[i].Reset();
                slot = new FrameSlot(i, _recorders[i]);
                return true;
            }
        }

        /// <summary>Hands a recorded slot to the poller.</summary>
        public void Publish(in FrameSlot slot)
        {
            lock (_sync)
            {
                // Calls that don't match the slot's current state are ignored rather than
                // throwing, so publishing twice is a no-op.
                if (_state[slot.Index] != SlotState.Recording) return;
                _state[slot.Index] = SlotState.Ready;
                _ready.Enqueue(slot.Index);
            }
        }

        /// <summary>Poller pops the oldest published slot and marks it InFlight; false if none ready.</summary>
        public bool TryTakeReady(out FrameSlot slot)
        {
            lock (_sync)
            {
                if (_ready.Count == 0)
                {
                    slot = FrameSlot.None;
                    return false;
                }
                // Slots leave in publish order, so frames execute in the order they were recorded.
                int i = _ready.Dequeue();
                _state[i] = SlotState.InFlight;
                slot = new FrameSlot(i, _recorders[i]);
                return true;
            }
        }

        /// <summary>Poller releases an executed slot back to the free pool.</summary>
        public void Recycle(in FrameSlot slot)
        {
            lock (_sync)
            {
                // Only an InFlight slot returns to the free pool, so a repeated Recycle does not
                // enqueue the index twice.
                if (_state[slot.Index] != SlotState.InFlight) return;
                _state[slot.Index] = SlotState.Free;
                _free.Enqueue(slot.Index);
            }
        }

        /// <summary>Number of slots published but not yet picked up by the poller (approximate overlap health).</summary>
        public int ReadyCount { get { lock (_sync) return _ready.Count; } }

        /// <summary>Number of free slots (approximate recording headroom).</summary>
        public int FreeCount { get { lock (_sync) return _free.Count; } }

        private enum SlotState : byte { Free, Recording, Ready, InFlight }
    }
}
