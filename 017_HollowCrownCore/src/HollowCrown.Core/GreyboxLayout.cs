using System;
using Lornera.Engine.Core;

namespace HollowCrown.Core
{
    /// <summary>
    /// Immutable deterministic district layout exposed as read-only spans.
    /// </summary>
    public sealed class GreyboxLayout
    {
        /// <summary>
        /// Both arrays are private copies that are only exposed as read-only spans, so the layout
        /// cannot change after construction.
        /// </summary>
        private readonly PropSpawn[] _props;
        private readonly FixVec2[] _mawSpawns;

        /// <summary>
        /// Initializes a layout by copying caller-provided spans after catalog and bounds validation.
        /// </summary>
        /// <param name="seed">Generation seed retained for replay display and hashing.</param>
        /// <param name="districtName">Non-empty district name.</param>
        /// <param name="sizeMeters">District side length in world meters.</param>
        /// <param name="props">Prop placements with valid catalog kinds and in-bounds centers.</param>
        /// <param name="mawSpawns">At least one player spawn center inside the district bounds.</param>
        public GreyboxLayout(
            uint seed,
            string districtName,
            Fixed32 sizeMeters,
            PropSpawn[] props,
            FixVec2[] mawSpawns)
        {
            // Whitespace-only names are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(districtName))
            {
                throw new ArgumentException("A district name is required.", nameof(districtName));
            }

            if (sizeMeters <= Fixed32.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(sizeMeters));
            }

            if (props == null)
            {
                throw new ArgumentNullException(nameof(props));
            }

            if (mawSpawns == null)
            {
                throw new ArgumentNullException(nameof(mawSpawns));
            }

            if (mawSpawns.Length == 0)
            {
                throw new ArgumentException("At least one maw spawn is required.", nameof(mawSpawns));
            }

            Seed = seed;
            DistrictName = districtName;
            SizeMeters = sizeMeters;
            // Copying before validating means later edits to the caller's arrays cannot bypass the
            // checks or alter the stored layout.
            _props = new PropSpawn[props.Length];
            _mawSpawns = new FixVec2[mawSpawns.Length];
            Array.Copy(props, _props, props.Length);
            Array.Copy(mawSpawns, _mawSpawns, mawSpawns.Length);

            // For a 96 m district half is 48, so centers from -48 through 48 on each axis pass.
            var half = sizeMeters / 2;
            for (var i = 0; i < _props.Length; i++)
            {
                // Accessing the entry proves the kind belongs to the fixed catalog.
                HollowCrownPropCatalog.Get(_props[i].Kind);
                ValidateInside(_props[i].Position, half, nameof(props));
            }

            for (var i = 0; i < _mawSpawns.Length; i++)
            {
                ValidateInside(_mawSpawns[i], half, nameof(mawSpawns));
            }
        }

        /// <summary>
        /// Gets the seed used to generate this layout.
        /// </summary>
        public uint Seed { get; }

        /// <summary>
        /// Gets the player-facing district name.
        /// </summary>
        public string DistrictName { get; }

        /// <summary>
        /// Gets the square district side length.
        /// </summary>
        public Fixed32 SizeMeters { get; }

        /// <summary>
        /// Gets the number of starter and lane props.
        /// </summary>
        public int PropCount => _props.Length;

        /// <summary>
        /// Gets the number of player spawn points.
        /// </summary>
        public int MawSpawnCount => _mawSpawns.Length;

        /// <summary>
        /// Gets immutable prop placements in generation order.
        /// </summary>
        public ReadOnlySpan<PropSpawn> Props => _props;

        /// <summary>
        /// Gets immutable maw spawn centers in spawn-index order.
        /// </summary>
        public ReadOnlySpan<FixVec2> MawSpawns => _mawSpawns;

        /// <summary>
        /// Computes a stable FNV-1a hash of seed, identity, bounds, props, and spawns.
        /// </summary>
        /// <returns>Deterministic 32-bit layout fingerprint.</returns>
        public uint StateHash()
        {
            // Field order is part of the fingerprint, so reordering any fold changes every hash.
            // The counts folded before each list keep the props and spawns from blending into one
            // sequence.
            var hash = Fnv1a32.Create();
            hash.Fold(Seed);
            hash.Fold(DistrictName);
            hash.Fold(SizeMeters);
            hash.Fold(_props.Length);
            for (var i = 0; i < _props.Length; i++)
            {
                hash.Fold((uint)_props[i].Kind);
                hash.Fold(_props[i].Position);
            }

            hash.Fold(_mawSpawns.Length);
            for (var i = 0; i < _mawSpawns.Length; i++)
            {
                hash.Fold(_mawSpawns[i]);
            }

            return hash.Value;
        }

        private static void ValidateInside(FixVec2 position, Fixed32 half, string parameterName)
        {
            // The check uses strict greater-than, so a center exactly on the edge is accepted.
            if (Fixed32.Abs(position.X) > half || Fixed32.Abs(position.Y) > half)
            {
                throw new ArgumentOutOfRangeException(parameterName, "All placement centers must be inside the district bounds.");
            }
        }
    }
}
