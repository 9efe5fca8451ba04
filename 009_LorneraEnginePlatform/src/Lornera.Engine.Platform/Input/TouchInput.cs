/*
 * Tracks touch contacts fed by platform events and exposes per-frame snapshots of active, newly
 * begun and ended contacts. Events update a dictionary of live contacts keyed by id and append to
 * began/ended lists. The public getters, Count and the drag/pinch gestures all skip ids in a
 * consumed set. The internal Raw accessors do not filter. EndFrame must run after the app has
 * polled: it resets live contacts to Stationary with Previous equal to Position and clears the
 * began/ended lists. Only BeginRoutingFrame clears the consumed set, so claims survive EndFrame.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Platform
{
    /// <summary>A touch contact, tracked centrally by <see cref="TouchInput"/>.</summary>
    public struct Touch
    {
        /// <summary>The stable contact id.</summary>
        public int Id;

        /// <summary>The current position in logical pixels.</summary>
        public Vector2 Position;

        /// <summary>The position at the previous frame, for drag deltas.</summary>
        public Vector2 Previous;

        /// <summary>The phase — the change reported last frame, so the first poll after an event sees it.</summary>
        public TouchPhase Phase;

        /// <summary>The movement since the previous frame.</summary>
        public Vector2 Delta => Position - Previous;
    }

    /// <summary>
    /// Central <see cref="ITouchInput"/> implementation: the platform window feeds it touch/mouse
    /// events, the UI routing layer consults its singular <see cref="Consume(int)"/> flag, and the
    /// app polls the snapshot after each engine frame.
    /// </summary>
    public sealed class TouchInput : ITouchInput
    {
        /// <summary>
        /// Live contacts only; End, Cancel and CancelAll remove a contact from here and append its
        /// last state to _ended.
        /// </summary>
        private readonly Dictionary<int, Touch> _touches = new Dictionary<int, Touch>();
        /// <summary>
        /// Working lists rebuilt in place on each access, so the same list instances are reused
        /// from read to read.
        /// </summary>
        private readonly List<Touch> _snapshot = new List<Touch>();
        private readonly List<Touch> _rawSnapshot = new List<Touch>();
        private readonly List<Touch> _began = new List<Touch>();
        private readonly List<Touch> _beganSnapshot = new List<Touch>();
        private readonly List<Touch> _ended = new List<Touch>();
        private readonly List<Touch> _endedSnapshot = new List<Touch>();
        /// <summary>
        /// Contact ids claimed by the UI layer; they are hidden from every public snapshot, Count,
        /// TryGetDrag and TryGetPinch until BeginRoutingFrame clears them.
        /// </summary>
        private readonly HashSet<int> _consumed = new HashSet<int>();
        /// <summary>
        /// Created once in the constructor, so each public property returns the same view instance
        /// on every read.
        /// </summary>
        private readonly ReadOnlyListView<Touch> _snapshotView;
        private readonly ReadOnlyListView<Touch> _beganSnapshotView;
        private readonly ReadOnlyListView<Touch> _endedSnapshotView;

        /// <summary>Creates a tracker that maintains stable read-only views over its working snapshots.</summary>
        public TouchInput()
        {
            _snapshotView = new ReadOnlyListView<Touch>(_snapshot);
            _beganSnapshotView = new ReadOnlyListView<Touch>(_beganSnapshot);
            _endedSnapshotView = new ReadOnlyListView<Touch>(_endedSnapshot);
        }

        /// <inheritdoc />
        public IReadOnlyList<Touch> ActiveTouches
        {
            // Each read re-filters and re-sorts _touches, so the result reflects any Consume calls
            // made since the previous read.
            get { RebuildVisible(); return _snapshotView; }
        }

        /// <inheritdoc />
        public IReadOnlyList<Touch> EndedTouches
        {
            // Holds both Ended and Canceled contacts in event order, minus consumed ids.
            get { RebuildVisibleEnded(); return _endedSnapshotView; }
        }

        /// <inheritdoc />
        public IReadOnlyList<Touch> BeganTouches
        { get { RebuildVisibleBegan(); return _beganSnapshotView; } }

        /// <inheritdoc />
        public int Count
        {
            // Counts unconsumed live contacts without building a snapshot; TryGetDrag and
            // TryGetPinch gate on this value.
            get
            {
                int count = 0;
                foreach (var pair in _touches)
                {
                    if (!_consumed.Contains(pair.Key))
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Includes consumed contacts, sorted by id; EndFrame rebuilds the same list.
        /// </summary>
        internal IReadOnlyList<Touch> RawActiveTouches
        {
            get { RebuildRaw(); return _rawSnapshot; }
        }

        /// <summary>
        /// Returns the working lists directly, unfiltered and in event order.
        /// </summary>
        internal IReadOnlyList<Touch> RawBeganTouches { get { return _began; } }
        internal IReadOnlyList<Touch> RawEndedTouches { get { return _ended; } }

        /// <summary>True once a contact has been consumed this routing frame.</summary>
        internal bool IsConsumed(int id) => _consumed.Contains(id);

        /// <summary>Claims a contact so it is hidden from the visible snapshots this routing frame.</summary>
        internal void Consume(int id) => _consumed.Add(id);

        internal void BeginRoutingFrame() => _consumed.Clear();

        /// <summary>Records a contact-down event.</summary>
        public void Begin(int id, Vector2 position)
        {
            // A NaN or infinite coordinate on either axis drops the event, so it can never reach
            // Position or Previous and poison later deltas.
            if (!IsFinite(position))
            {
                return;
            }

            // Reusing an id before EndFrame drops that id's earlier began and ended records. For
            // example, if contact 3 ends and contact 3 begins again in the same frame, the release
            // no longer appears in EndedTouches.
            RemoveEnded(id);
            RemoveBegan(id);
            // Previous equals Position, so a new contact's Delta is zero until it moves.
            var touch = new Touch { Id = id, Position = position, Previous = position, Phase = TouchPhase.Began };
            _touches[id] = touch;
            _began.Add(touch);
        }

        /// <summary>Records a contact-move event.</summary>
        public void Move(int id, Vector2 position)
        {
            if (!IsFinite(position))
            {
                return;
            }

            // A move for an unknown id is treated as a contact-down, so a missed down event still
            // yields a contact, in the Began phase.
            if (!_touches.TryGetValue(id, out Touch touch))
            {
                Begin(id, position);
                return;
            }

            // Previous takes the last event's position, not the last frame's. With moves (0,0) to
            // (5,0) to (8,0) in one frame, Delta is (3,0), and a final move to the same point
            // reports Stationary.
            touch.Previous = touch.Position;
            touch.Position = position;
            touch.Phase = touch.Position == touch.Previous ? TouchPhase.Stationary : TouchPhase.Moved;
            _touches[id] = touch;
        }

        /// <summary>Records a contact-release event.</summary>
        public void End(int id) => End(id, null);

        /// <summary>Records a contact-release event at an explicit position, coalescing intermediate move(s).</summary>
        public void End(int id, Vector2 position) => End(id, (Vector2?)position);

        /// <summary>
        /// Unknown ids are ignored. An absent or non-finite final position keeps the last known
        /// one, which gives a zero Delta.
        /// </summary>
        private void End(int id, Vector2? position)
        {
            if (!_touches.TryGetValue(id, out Touch touch))
            {
                return;
            }

            // The contact leaves _touches first, so it drops out of ActiveTouches and Count
            // immediately.
            _touches.Remove(id);
            touch.Previous = touch.Position;
            if (position.HasValue && IsFinite(position.Value))
            {
                touch.Position = position.Value;
            }
            touch.Phase = TouchPhase.Ended;
            _ended.Add(touch);
        }

        /// <summary>Records a contact cancellation below the application/UI layer.</summary>
        public void Cancel(int id) => Cancel(id, null);

        /// <summary>Records a contact cancellation and final position below the application/UI layer.</summary>
        public void Cancel(int id, Vector2 position) => Cancel(id, (Vector2?)position);

        /// <summary>
        /// Mirrors End except for the Canceled phase.
        /// </summary>
        private void Cancel(int id, Vector2? position)
        {
            if (!_touches.TryGetValue(id, out Touch touch))
            {
                return;
            }

            _touches.Remove(id);
            touch.Previous = touch.Position;
            if (position.HasValue && IsFinite(position.Value))
            {
                touch.Position = position.Value;
            }
            touch.Phase = TouchPhase.Canceled;
            _ended.Add(touch); // the phase is what distinguishes it
        }

        /// <summary>Cancels every live contact when the canonical input epoch is abandoned.</summary>
        public void CancelAll()
        {
            // Every live contact is reported as Canceled with a zero Delta and no final position.
            foreach (var touch in _touches.Values)
            {
                var canceled = touch;
                canceled.Previous = canceled.Position;
                canceled.Phase = TouchPhase.Canceled;
                _ended.Add(canceled);
            }

            _touches.Clear();
            // Clearing the snapshot lists empties the live views until their next rebuild. The
            // began list is left intact.
            _snapshot.Clear();
            _rawSnapshot.Clear();
        }

        /// <summary>Prepares next frame: still-active contacts report stationary, ended ones are gone.</summary>
        public void EndFrame()
        {
            // Works from the raw, unfiltered list, so consumed contacts are also reset to
            // Stationary with Previous equal to Position.
            RebuildRaw();
            for (int index = 0; index < _rawSnapshot.Count; index++)
            {
                Touch touch = _rawSnapshot[index];
                touch.Previous = touch.Position;
                touch.Phase = TouchPhase.Stationary;
                _touches[touch.Id] = touch;
            }

            // Ended and began records are visible for exactly one frame of polling.
            _ended.Clear();
            _endedSnapshot.Clear();
            _began.Clear();
            _beganSnapshot.Clear();
        }

        /// <inheritdoc />
        public bool TryGetDrag(out Vector2 delta)
        {
            // Needs exactly one unconsumed contact; otherwise it returns false with a zero delta.
            delta = Vector2.Zero;
            if (Count != 1)
            {
                return false;
            }

            // With Count equal to 1, exactly one entry passes the filter.
            foreach (var pair in _touches)
            {
                if (!_consumed.Contains(pair.Key))
                {
                    delta = pair.Value.Delta;
                }
            }

            return true;
        }

        /// <inheritdoc />
        public bool TryGetPinch(out float scale)
        {
            // Scale stays 1 whenever the method returns false.
            scale = 1f;
            if (Count != 2)
            {
                return false;
            }

            Touch first = default;
            Touch second = default;
            int found = 0;
            foreach (var pair in _touches)
            {
                if (_consumed.Contains(pair.Key))
                {
                    continue;
                }

                if (found++ == 0)
                {
                    first = pair.Value;
                }
                else
                {
                    second = pair.Value;
                }
            }
            // Both contacts must be unconsumed, and at least one must have Moved; two Stationary
            // contacts yield false.
            if (found != 2 || (first.Phase != TouchPhase.Moved && second.Phase != TouchPhase.Moved))
            {
                return false;
            }

            // Ratio of current to previous separation. Points 100 apart that move to 150 apart
            // give a scale of 1.5. The ratio does not depend on which contact is first.
            float before = Vector2.Distance(first.Previous, second.Previous);
            float after = Vector2.Distance(first.Position, second.Position);
            // Coincident previous points would make the division by zero.
            if (before <= float.Epsilon || float.IsNaN(before) || float.IsInfinity(before) || float.IsNaN(after) || float.IsInfinity(after))
            {
                return false;
            }

            float result = after / before;
            // A very large after over a tiny before can still overflow to infinity.
            if (float.IsNaN(result) || float.IsInfinity(result))
            {
                return false;
            }

            scale = result;
            return true;
        }

        private void RebuildRaw()
        {
            _rawSnapshot.Clear();
            foreach (var pair in _touches)
            {
                _rawSnapshot.Add(pair.Value);
            }

            _rawSnapshot.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        private void RebuildVisible()
        {
            _snapshot.Clear();
            foreach (var pair in _touches)
            {
                if (!_consumed.Contains(pair.Key))
                {
                    _snapshot.Add(pair.Value);
                }
            }

            // Deterministic order by id, independent of dictionary layout.
            _snapshot.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        /// <summary>
        /// Keeps event order, unlike ActiveTouches, which is sorted by id.
        /// </summary>
        private void RebuildVisibleEnded()
        {
            _endedSnapshot.Clear();
            for (int index = 0; index < _ended.Count; index++)
            {
                if (!_consumed.Contains(_ended[index].Id))
                {
                    _endedSnapshot.Add(_ended[index]);
                }
            }
        }

        private void RebuildVisibleBegan()
        {
            _beganSnapshot.Clear();
            for (int index = 0; index < _began.Count; index++)
            {
                if (!_consumed.Contains(_began[index].Id))
                {
                    _beganSnapshot.Add(_began[index]);
                }
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry.
        /// </summary>
        private void RemoveEnded(int id)
        {
            for (int index = _ended.Count - 1; index >= 0; index--)
            {
                if (_ended[index].Id == id)
                {
                    _ended.RemoveAt(index);
                }
            }
        }

        private void RemoveBegan(int id)
        {
            for (int index = _began.Count - 1; index >= 0; index--)
            {
                if (_began[index].Id == id)
                {
                    _began.RemoveAt(index);
                }
            }
        }

        private static bool IsFinite(Vector2 value) =>
            !float.IsNaN(value.X) && !float.IsInfinity(value.X) &&
            !float.IsNaN(value.Y) && !float.IsInfinity(value.Y);
    }
}
