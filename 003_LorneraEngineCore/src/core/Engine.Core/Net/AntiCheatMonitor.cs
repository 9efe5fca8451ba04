using System.Collections.Generic;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Per-client suspicion score, kept in memory. A host reports violations through
    /// <see cref="RecordViolation"/> and asks <see cref="ShouldKick"/> whether a client
    /// has crossed <see cref="KickThreshold"/>.
    /// </summary>
    public sealed class AntiCheatMonitor {
        private readonly Dictionary<int, float> _score = new Dictionary<int, float>();
        private readonly Dictionary<ViolationType, long> _byType = new Dictionary<ViolationType, long>();

        /// <summary>Accumulated score at or above which a client should be dropped.</summary>
        public float KickThreshold { get; set; } = 100f;

        /// <summary>Total violations recorded across all clients and types.</summary>
        public long TotalViolations { get; private set; }

        /// <summary>Adds <paramref name="weight"/> (default 10) to <paramref name="clientId"/>.</summary>
        public void RecordViolation(int clientId, ViolationType type,  float weight = 10f) {
            // Negative weights count as zero, so a report never lowers a score. It still counts in
            // the per-type and total tallies below.
            _score[clientId] = ScoreOf(clientId) + (weight < 0f ? 0f : weight);
            long existing;
            _byType[type]  = (_byType.TryGetValue(type, out existing) ? existing : 0) + 1;
            TotalViolations++;
        }

        /// <summary>Current score; 0 for an unknown client.</summary>
        public float ScoreOf(int clientId) {
            float score;
            return _score.TryGetValue(clientId, out score) ? score : 0f;
        }

        /// <summary>True once a client has reached <see cref="KickThreshold"/>.</summary>
        public bool ShouldKick(int clientId) {
            // With the defaults (threshold 100, weight 10), ten violations without decay trigger a
            // kick.
            return ScoreOf(clientId) >= KickThreshold;
        }

        /// <summary>Violation count of a single type, across all clients.</summary>
        public long CountOf(ViolationType type) {
            long count;
            return _byType.TryGetValue(type, out count) ? count : 0L;
        }

        /// <summary>
        /// Multiplies every score by <paramref name="factor"/> — call on a slow timer so a
        /// client who stops misbehaving eventually recovers rather than carrying one bad
        /// streak forever. Scores that fall below 0.01 are removed entirely.
        /// </summary>
        public void Decay(float factor = 0.95f) {
            // Clamped to [0, 1] so decay can only shrink scores; a factor of 0 removes every
            // entry.
            if (factor < 0f) {
                factor = 0f;
            } else if (factor > 1f) {
                factor = 1f;
            }

            // Keys are copied because the loop removes and reassigns entries. At the default 0.95,
            // a score of 100 falls below 0.01 and is removed after 180 calls.
            List<int> keys = new List<int>(_score.Keys);
            foreach (int key in keys) {
                float next = _score[key] * factor;
                if (next < 0.01f) {
                    _score.Remove(key);
                } else {
                    _score[key] = next;
                }
            }
        }

        /// <summary>Drops a client's score — call on disconnect so ids can be recycled.</summary>
        public void Forget(int clientId) {
            // Only the score is dropped. Per-type counts and TotalViolations are not per client
            // and stay.
            _score.Remove(clientId);
        }
    }
}
