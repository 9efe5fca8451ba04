using Lornera.Engine.Core;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Authoritative bound on how far an entity may travel between two ticks.
    ///
    /// <para>The host is fixed-point throughout, and a float round trip on the value that
    /// decides whether a move is legal would break determinism, so everything below is
    /// raw-integer.</para>
    /// </summary>
    public static class MovementValidator {
        /// <summary>
        /// How far an entity can travel in one fixed step at <paramref name="maxSpeed"/>,
        /// widened by <paramref name="tolerance"/> to absorb ping jitter and tick-rate
        /// drift. Compute once per entity per step; <see cref="IsLegal"/> and
        /// <see cref="Clamp"/> then work off the result.
        /// </summary>
        public static Fixed32 MaxReach(Fixed32 maxSpeed, Fixed32 dt, Fixed32 tolerance) {
            // maxSpeed 5, dt 0.5 and tolerance 0.2 give 5 × 0.5 × 1.2 = 3.
            return maxSpeed * dt * (Fixed32.One + tolerance);
        }

        /// <summary>
        /// True if <c>prev -> claimed</c> is no longer than <paramref name="maxReach"/>.
        /// A non-positive reach means the entity was static this step, so only an
        /// unchanged position is legal.
        /// </summary>
        public static bool IsLegal(FixVec2 prev, FixVec2 claimed, Fixed32 maxReach) {
            if (maxReach.Raw <= 0) {
                return prev == claimed;
            }

            // Same squaring as the radius test: long avoids overflow, and >> 16 removes the extra
            // fixed-point scale so both sides match.
            long reach2 = ((long)maxReach.Raw * maxReach.Raw) >> 16;
            return FixMath.DistanceSquaredRaw(prev, claimed) <= reach2;
        }

        /// <summary>
        /// Returns <paramref name="claimed"/> unchanged when it is legal, otherwise the
        /// farthest point along the same line the entity could legally occupy.
        /// </summary>
        public static FixVec2 Clamp(FixVec2 prev, FixVec2 claimed, Fixed32 maxReach) {
            // A non-positive reach pins the entity at prev, matching IsLegal.
            if (maxReach.Raw <= 0) {
                return prev;
            }

            long dist = FixMath.DistanceRaw(prev, claimed);
            // A zero distance means no movement, and this also keeps distF below from being zero
            // when dividing.
            if (dist == 0 || dist <= maxReach.Raw) {
                return claimed;
            }

            // Widen to long so the coordinate differences cannot overflow, then normalise
            // the delta before scaling it by the reach.
            long dx = (long)claimed.X.Raw - prev.X.Raw;
            long dy = (long)claimed.Y.Raw - prev.Y.Raw;

            // Guard the narrowing, not the arithmetic: the differences are exact in long, but a
            // Fixed32 holds only 32 bits.
            if (dist <= int.MaxValue && dx >= int.MinValue && dx <= int.MaxValue
                                     && dy >= int.MinValue && dy <= int.MaxValue) {
                Fixed32 distF = Fixed32.FromRaw((int)dist);

                FixVec2 delta = new FixVec2(
                    Fixed32.FromRaw((int)dx),
                    Fixed32.FromRaw((int)dy));

                // Unit direction times reach. For prev (0, 0), claimed (6, 8) and reach 5: dist
                // 10, direction (0.6, 0.8), result (3, 4).
                FixVec2 dir = new FixVec2(delta.X / distF, delta.Y / distF);
                return prev + dir * maxReach;
            }

            // Difference beyond Fixed32 range: fall back to the general clamp.
            return FixMath.MoveTowards(prev, claimed, maxReach);
        }
    }
}
