using System;
using Lornera.Engine.Core;

namespace HollowCrown.Core
{
    /// <summary>
    /// A deterministic static prop placement using catalog kind plus fixed-point position.
    /// </summary>
    public readonly struct PropSpawn : IEquatable<PropSpawn>
    {
        /// <summary>
        /// Initializes a prop spawn.
        /// </summary>
        /// <param name="kind">Catalog prop kind.</param>
        /// <param name="position">Fixed-point world center.</param>
        public PropSpawn(PropKind kind, FixVec2 position)
        {
            Kind = kind;
            Position = position;
        }

        /// <summary>
        /// Gets the prop kind.
        /// </summary>
        public PropKind Kind { get; }

        /// <summary>
        /// Gets the fixed-point world center.
        /// </summary>
        public FixVec2 Position { get; }

        /// <summary>
        /// Compares two prop spawns for bitwise fixed-point equality.
        /// </summary>
        /// <param name="other">The prop spawn to compare.</param>
        /// <returns><c>true</c> when kind and position are identical.</returns>
        public bool Equals(PropSpawn other)
        {
            // Equality is exact on kind and fixed-point position with no tolerance, so props one
            // raw unit apart differ.
            return Kind == other.Kind && Position == other.Position;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is PropSpawn other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply wrap instead of throwing under checked builds. The
                // hash uses the same two fields as Equals, so equal spawns hash equally.
                return ((int)Kind * 397) ^ Position.GetHashCode();
            }
        }

        /// <inheritdoc />
        public static bool operator ==(PropSpawn left, PropSpawn right)
        {
            return left.Equals(right);
        }

        /// <inheritdoc />
        public static bool operator !=(PropSpawn left, PropSpawn right)
        {
            return !left.Equals(right);
        }
    }
}
