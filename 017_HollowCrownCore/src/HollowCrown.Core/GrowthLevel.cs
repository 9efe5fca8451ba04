using System;
using Lornera.Engine.Core;

namespace HollowCrown.Core
{
    /// <summary>
    /// Immutable deterministic maw attributes for one exact mass level.
    /// </summary>
    public readonly struct GrowthLevel : IEquatable<GrowthLevel>
    {
        /// <summary>
        /// Initializes one growth level.
        /// </summary>
        public GrowthLevel(
            int level,
            int minimumMass,
            Fixed32 mouthRadius,
            ObjectTier tierCap,
            Fixed32 speed)
        {
            // Values are stored as given with no range checks.
            Level = level;
            MinimumMass = minimumMass;
            MouthRadius = mouthRadius;
            TierCap = tierCap;
            Speed = speed;
        }

        /// <summary>
        /// Gets the one-based generated level.
        /// </summary>
        public int Level { get; }

        /// <summary>
        /// Gets the inclusive mass threshold that reaches this level.
        /// </summary>
        public int MinimumMass { get; }

        /// <summary>
        /// Gets the circular leading mouth radius.
        /// </summary>
        public Fixed32 MouthRadius { get; }

        /// <summary>
        /// Gets the coarse largest swallowable object class.
        /// </summary>
        public ObjectTier TierCap { get; }

        /// <summary>
        /// Gets the selected level's base movement speed.
        /// </summary>
        public Fixed32 Speed { get; }

        /// <inheritdoc />
        public bool Equals(GrowthLevel other)
        {
            // All five fields must match, and fixed-point values compare by exact value.
            return Level == other.Level
                && MinimumMass == other.MinimumMass
                && MouthRadius == other.MouthRadius
                && TierCap == other.TierCap
                && Speed == other.Speed;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is GrowthLevel other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashing only Level stays consistent with Equals, since equal values always share a
            // Level; distinct values with the same Level simply collide.
            return Level;
        }

        /// <inheritdoc />
        public static bool operator ==(GrowthLevel left, GrowthLevel right)
        {
            return left.Equals(right);
        }

        /// <inheritdoc />
        public static bool operator !=(GrowthLevel left, GrowthLevel right)
        {
            return !left.Equals(right);
        }
    }
}
