using System;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Maps a distance to an update tier, and a tier to a send stride and a position quantize step.
    /// Radii are expected ascending; a MidRadius at or below NearRadius makes Mid unreachable.
    /// </summary>
    public sealed class RelevanceTierPolicy {
        public float NearRadius { get; set; } = 20f;  // tiles
        public float MidRadius  { get; set; } = 60f;  // tiles
        public float FarRadius  { get; set; } = 150f; // tiles

        public int NearStride { get; set; } = 1;      // every sync pass
        public int MidStride  { get; set; } = 3;      // every 3rd pass
        public int FarStride  { get; set; } = 10;     // every 10th pass

        public float MidQuantize { get; set; } = 0.05f; // tiles (positional quantize step)
        public float FarQuantize { get; set; } = 0.25f; // tiles

        /// <summary>
        /// Bounds are inclusive, so exactly 20 is Near. A NaN distance fails every comparison and
        /// comes back Dormant.
        /// </summary>
        public UpdateTier Classify(float distance) {
            if (distance <= NearRadius) {
                return UpdateTier.Near;
            }
            if (distance <= MidRadius) {
                return UpdateTier.Mid;
            }
            if (distance <= FarRadius) {
                return UpdateTier.Far;
            }
            return UpdateTier.Dormant;
        }

        /// <summary>
        /// Strides below 1 are raised to 1, so the modulo in ShouldSend never divides by zero.
        /// Dormant and unknown tiers get int.MaxValue.
        /// </summary>
        public int Stride(UpdateTier tier) {
            switch (tier) {
                case UpdateTier.Near: return NearStride < 1 ? 1 : NearStride;
                case UpdateTier.Mid: return MidStride < 1 ? 1 : MidStride;
                case UpdateTier.Far: return FarStride < 1 ? 1 : FarStride;
                default: return int.MaxValue;
            }
        }

        public bool ShouldSend(UpdateTier tier, int tick) {
            if (tier == UpdateTier.Dormant) {
                return false;
            }

            int stride = Stride(tier);
            // A negative tick yields a negative remainder in C#, so only exact multiples of the
            // stride send.
            return (tick % stride) == 0;
        }

        /// <summary>
        /// Same as <see cref="ShouldSend(UpdateTier, int)"/> but gives each object its own
        /// stride phase keyed by <paramref name="objectId"/>, so a tier's members don't all
        /// fire on the same pass and produce a synchronized send burst every Nth tick.
        ///
        /// The phase is derived from the id rather than stored, so it is stable without any
        /// extra per-object state. For Near (stride 1) every object still sends every pass,
        /// so positional sync of nearby objects is unaffected.
        /// </summary>
        public bool ShouldSend(UpdateTier tier, int tick, int objectId) {
            if (tier == UpdateTier.Dormant) {
                return false;
            }

            int stride = Stride(tier);
            if (stride <= 1) {
                return true;
            }

            // The double modulo keeps the phase in [0, stride) for negative ids. With stride 3, id
            // 7 gets phase 1 and sends on ticks 1, 4, 7; id -2 also gets phase 1.
            int phase = ((objectId % stride) + stride) % stride;
            return ((tick % stride) + stride) % stride == phase;
        }

        public float QuantizeStep(UpdateTier tier) {
            switch (tier) {
                case UpdateTier.Mid: return MidQuantize;
                case UpdateTier.Far: return FarQuantize;
                default: return 0.0f; // Near: full fidelity
            }
        }

        /// <summary>
        /// Rounds a coordinate onto this tier's quantize grid: round(coord / step) * step.
        /// Distant objects are sent on a coarser grid, trading precision we cannot see for
        /// fewer delta entries. Near returns the coordinate unchanged.
        /// </summary>
        public float Quantize(float coord, UpdateTier tier) {
            float step = QuantizeStep(tier);
            if (step <= 0.0f) {
                return coord;
            }

            // Math.Round rounds halves to even by default. Coordinate 1.23 with step 0.25 gives
            // 4.92, rounded to 5, so 1.25. The float result may not be an exact multiple of step.
            return (float)Math.Round(coord / step) * step;
        }
    }
}
