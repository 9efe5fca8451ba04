namespace Lornera.Engine.Core
{
    /// <summary>
    /// 32-bit FNV-1a accumulator for deterministic state hashes. A mutable struct: fold values in a fixed
    /// order and read <see cref="Value"/>. Multi-byte values fold little-endian.
    /// </summary>
    public struct Fnv1a32
    {
        private const uint OffsetBasis = 2166136261;
        private const uint Prime = 16777619;

        public uint Value { get; private set; }

        public static Fnv1a32 Create() => new Fnv1a32 { Value = OffsetBasis };

        public void FoldByte(byte value) => Value = (Value ^ value) * Prime;

        public void Fold(bool value) => FoldByte(value ? (byte)1 : (byte)0);

        public void Fold(uint value)
        {
            FoldByte((byte)value);
            FoldByte((byte)(value >> 8));
            FoldByte((byte)(value >> 16));
            FoldByte((byte)(value >> 24));
        }

        public void Fold(int value) => Fold((uint)value);

        public void Fold(long value)
        {
            Fold((uint)value);
            Fold((uint)((ulong)value >> 32));
        }

        /// <summary>Length, then each UTF-16 code unit.</summary>
        public void Fold(string value)
        {
            Fold(value.Length);
            foreach (char c in value)
            {
                FoldByte((byte)c);
                FoldByte((byte)(c >> 8));
            }
        }

        public void Fold(Fixed32 value) => Fold(value.Raw);

        public void Fold(FixVec2 value)
        {
            Fold(value.X.Raw);
            Fold(value.Y.Raw);
        }
    }
}
