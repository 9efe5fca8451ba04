using System;
using System.Collections.Generic;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Per-client, per-action token bucket.
    /// Each client buys each action with tokens that refill on a simulation-tick schedule,
    /// so a client spamming an expensive call (a build, an attack) drains its own budget and
    /// cannot stall the host for everyone else.
    /// </summary>
    public sealed class ActionRateLimiter {
        /// <summary>
        /// A default-constructed bucket has Init false, and TryConsume and Available treat such a
        /// bucket as absent.
        /// </summary>
        private struct Bucket {
            public int Tokens;    // whole actions currently available
            public int LastTick;  // tick of the last refill computation
            public bool Init;
        }

        // (clientId, actionId) packed into one key -> bucket.
        private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();
        private readonly List<long> _scratch = new List<long>();

        private static long Key(int clientId, int actionId) {
            // The client id fills the high 32 bits. Casting actionId to uint stops a negative
            // action id from sign-extending over them, which lets Forget recover the client id
            // with key >> 32.
            return ((long)clientId << 32) | (uint)actionId;
        }

        /// <summary>
        /// Tries to spend one token of <paramref name="actionId"/> for <paramref name="clientId"/>.
        /// The bucket holds at most <paramref name="capacity"/> tokens (the burst size) and
        /// regains one every <paramref name="refillTicks"/> simulation ticks.
        ///
        /// <b>First use starts full</b>, so a fresh client can land a normal burst; the bucket
        /// only stops a sustained rate above one action per <paramref name="refillTicks"/>.
        /// </summary>
        public bool TryConsume(int clientId, int actionId, int currentTick, int capacity, int refillTicks) {
            if (capacity < 1) {
                capacity = 1;
            }

            if (refillTicks < 1) {
                refillTicks = 1;
            }

            long key = Key(clientId, actionId);
            Bucket bucket;
            if (!_buckets.TryGetValue(key, out bucket) || !bucket.Init) {
                bucket = new Bucket {Tokens = capacity, LastTick = currentTick, Init = true};
            } else {
                int elapsed = currentTick - bucket.LastTick;
                // A tick earlier than LastTick grants nothing. The bucket is then unchanged apart
                // from the spend below.
                if (elapsed > 0) {
                    // Only whole refill periods count. LastTick advances by the ticks actually
                    // used rather than jumping to currentTick, so the remainder carries over:
                    // refillTicks 4 and elapsed 10 give 2 tokens and leave 2 ticks toward the next
                    // one.
                    int refill = elapsed / refillTicks;
                    if (refill > 0) {
                        bucket.Tokens = Math.Min(capacity, bucket.Tokens + refill);
                        bucket.LastTick += refill * refillTicks;
                    }
                }
            }

            bool allowed = bucket.Tokens >= 1;
            if (allowed) {
                bucket.Tokens -= 1;
            }

            // Bucket is a struct, so the copy is written back even on a refusal to keep the refill
            // progress.
            _buckets[key] = bucket;
            return allowed;
        }

        /// <summary>Returns the whole tokens currently available to <c>(clientId, actionId)</c>.</summary>
        public int Available(int clientId, int actionId) {
            Bucket bucket;
            // Unknown pairs report 0, although their first TryConsume starts at capacity.
            return _buckets.TryGetValue(Key(clientId, actionId), out bucket) && bucket.Init ? bucket.Tokens : 0;
        }

        /// <summary>Removes every bucket for a client — call on disconnect so ids can be recycled.</summary>
        public void Forget(int clientId) {
            // Keys are collected first because removing from a dictionary while enumerating its
            // keys can invalidate the enumerator. Reusing the list avoids a per-call allocation.
            _scratch.Clear();
            foreach (long key in _buckets.Keys) {
                if ((int)(key >> 32) == clientId) {
                    _scratch.Add(key);
                }
            }

            foreach (long key in _scratch) {
                _buckets.Remove(key);
            }
        }
    }
}
