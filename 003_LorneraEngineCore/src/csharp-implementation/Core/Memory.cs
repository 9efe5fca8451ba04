using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Lornera.Engine.Core
{
    // ─────────────────────────────────────────────────────────────────────────
    //  Memory — deliberate memory management for a large simulation world.
    //
    //  The rule for picking a tool: if every item lives as long as the frame,
    //  it's an ARENA (O(1) allocation, everything freed at once). If items die
    //  at different times, it's a POOL (stable capacity, instances reused) or a
    //  SLOT MAP (indices recycled + GENERATIONAL HANDLES so a dangling reference
    //  to a removed entry is CAUGHT instead of silently aliasing the entry that
    //  now lives in that slot).
    //    FrameArena        per-frame scratch — bump alloc, no GC, Reset.
    //    AdaptiveObjectPool<T>
    //                      reusable objects — resizes at a caller-owned safe
    //                      point from recent peak usage; bounded capacity.
    //    Handle<T> / SlotMap<T>
    //                      dense store w/ recycling + stale detection.
    //    ByteBuffer        growable byte stream (network packets).
    //    ObjectPool / ListPool / BufferPool
    //                      fixed-capacity object, list and byte-array pools.
    // ─────────────────────────────────────────────────────────────────────────

    internal static class CapacityMath
    {
        /// <summary>
        /// Ceiling that every growable store in this file uses as its maximum when none is passed
        /// in.
        /// </summary>
        internal const int MaxArrayLength = 0x7FEFFFFF;
        /// <summary>
        /// Largest power of two an int can hold; 1 &lt;&lt; 31 would overflow to a negative value.
        /// </summary>
        internal const int MaxPowerOfTwoLength = 1 << 30;
        /// <summary>
        /// Returns length + extra, or throws before anything is resized. Extra is a long so callers
        /// can pass a count × size product without it wrapping first.
        /// </summary>
        internal static int Required(int length, long extra, int maximum, string owner)
        {
            if (length < 0 || extra < 0 || maximum < 1 || length > maximum)
                throw new ArgumentOutOfRangeException(nameof(extra),
                    "Invalid " + owner + " capacity inputs.");
            // Compared as maximum - length so the sum itself never overflows; length 100, extra
            // 50, maximum 120 throws here.
            if (extra > maximum - (long)length)
                throw new InvalidOperationException(string.Format(
                    "{0} capacity {1} + {2} exceeds its maximum of {3}.",
                    owner, length, extra, maximum));
            return length + (int)extra;
        }
        /// <summary>
        /// Next capacity for a store of size current that must hold required: it doubles, clamps to
        /// maximum, then raises to required if doubling fell short. It never shrinks.
        /// </summary>
        internal static int Grow(int current, long required, int maximum, string owner)
        {
            if (current < 0 || maximum < 1 || current > maximum)
                throw new ArgumentOutOfRangeException(nameof(current),
                    "Invalid " + owner + " capacity inputs.");
            if (required < 0 || required > maximum)
                throw TooLarge(owner, required, maximum);
            if (required <= current) return current;

            // Zero capacity starts at 1, and the doubling is done in long so 2^30 × 2 does not
            // wrap. Current 256 with required 300 gives 512; current 1000, required 1200, maximum
            // 1500 gives 1500.
            long candidate = current == 0 ? 1L : ((long)current * 2L);
            if (candidate > maximum) candidate = maximum;
            if (candidate < required) candidate = required;
            return (int)candidate;
        }
        /// <summary>
        /// Smallest power of two at or above required, with required clamped up to 1 and capped by
        /// a power-of-two maximum.
        /// </summary>
        internal static int PowerOfTwoAtLeast(int required, int maximum, string owner)
        {
            if (required < 1) required = 1;
            if (maximum < 1 || (maximum & (maximum - 1)) != 0)
                throw new ArgumentOutOfRangeException(nameof(maximum),
                    "Maximum must be a positive power of two.");
            if (required > maximum) throw TooLarge(owner, required, maximum);

            // Subtracting one first keeps exact powers unchanged: 64 smears 63 back to 64, while
            // 100 smears 99 to 127 and yields 128.
            int v = required - 1;
            v |= v >> 1; v |= v >> 2; v |= v >> 4; v |= v >> 8; v |= v >> 16;
            long candidate = (uint)v + 1L;
            if (candidate > maximum) throw TooLarge(owner, candidate, maximum);
            return (int)candidate;
        }
        internal static void ValidateInitial(int initial, int maximum, string owner)
        {
            if (maximum < 1) throw new ArgumentOutOfRangeException(nameof(maximum));
            if (initial < 0 || initial > maximum) throw TooLarge(owner, initial, maximum);
        }
        private static InvalidOperationException TooLarge(string owner, long required,
            int maximum)
        {
            return new InvalidOperationException(string.Format(
                "{0} requires capacity {1}, above its maximum of {2}.",
                owner, required, maximum));
        }
    }

    /// <summary>Checked generational-handle arithmetic. At the finite maximum
    /// generation the slot retires permanently instead of wrapping or skipping.</summary>
    internal static class HandleGeneration
    {
        /// <summary>
        /// Generation 0 never names a live entry. At the maximum the generation becomes 0 and false
        /// is returned, so the slot never hands out a generation an older handle still carries.
        /// With maximum 3 the sequence is 1, 2, 3, then retired.
        /// </summary>
        internal static bool TryAdvance(ref int generation, int maximum)
        {
            if (generation <= 0 || maximum < 1 || generation > maximum)
                throw new InvalidOperationException("Invalid live handle generation.");
            if (generation == maximum) { generation = 0; return false; }
            generation++;
            return true;
        }
    }

    /// <summary>Per-frame bump allocator. Memory is a <c>byte[]</c> grown to the
    /// high-water mark during the first busy frames, then sliced.
    /// <see cref="Reset"/> frees everything in O(1) (one int).
    /// <see cref="HighWater"/> is the observability hook for sizing the arena.</summary>
    public sealed class FrameArena
    {
        private byte[] _buffer;
        private int _used;
        private readonly int _maxCapacity;
        public int HighWater { get; private set; }

        public FrameArena(int initialBytes = 64 * 1024)
            : this(initialBytes, CapacityMath.MaxArrayLength) { }
        internal FrameArena(int initialBytes, int maxCapacity)
        {
            if (initialBytes < 64) initialBytes = 64;
            CapacityMath.ValidateInitial(initialBytes, maxCapacity, nameof(FrameArena));
            _buffer = new byte[initialBytes];
            _maxCapacity = maxCapacity;
        }

        public int Used => _used;
        public int Capacity => _buffer.Length;

        /// <summary>An <b>unmanaged</b>, <c>stackalloc</c>-style slab: contents are
        /// NOT zeroed (use <see cref="AllocCleared{T}"/> if they must be). There is
        /// deliberately no per-object Free.</summary>
        public Span<T> Alloc<T>(int count) where T : unmanaged
        {
            // Zero or negative counts allocate nothing and leave Used unchanged.
            if (count <= 0) return Span<T>.Empty;
            int itemSize = Unsafe.SizeOf<T>();
            int alignSize = itemSize == 0 ? 1 : itemSize;
            // Items start at a multiple of their size. With _used at 5, Alloc<int>(3) starts at 8,
            // takes 12 bytes and leaves Used at 20.
            long startLong = Align(_used, alignSize);
            long bytesLong = (long)count * itemSize;
            // Sums in long and checks the maximum before any state changes, so a throwing request
            // leaves the arena as it was.
            int newUsed = CapacityMath.Required(0, startLong + bytesLong, _maxCapacity,
                nameof(FrameArena));
            if (newUsed > _buffer.Length) Grow(newUsed);
            int start = (int)startLong;
            int bytes = (int)bytesLong;
            _used = newUsed;
            // HighWater survives Reset, so it records the busiest frame since construction.
            if (_used > HighWater) HighWater = _used;
            return MemoryMarshal.Cast<byte, T>(_buffer.AsSpan(start, bytes));
        }

        public Span<T> AllocCleared<T>(int count) where T : unmanaged
        {
            Span<T> s = Alloc<T>(count);
            s.Clear();
            return s;
        }

        /// <summary>
        /// The buffer and its bytes stay. Spans handed out before Reset overlap whatever is
        /// allocated after it, so none may be used past this call.
        /// </summary>
        public void Reset()
        {
            _used = 0;
        }

        private void Grow(int needed)
        {
            int newSize = CapacityMath.Grow(_buffer.Length, needed, _maxCapacity, nameof(FrameArena));
            Array.Resize(ref _buffer, newSize);
        }

        private static long Align(int offset, int align)
        {
            long mask = align - 1L;
            // Sizes that are not powers of two, such as a 12-byte struct, get no alignment and
            // start at the current offset.
            if ((align & (int)mask) != 0) return offset;   // not a power of two
            // Rounds up: offset 5 with align 4 gives (5 + 3) & ~3 = 8.
            return (offset + mask) & ~mask;
        }
    }

    /// <summary>An <b>adaptive</b> pool of reference objects. Unlike
    /// <see cref="ObjectPool{T}"/>, whose capacity is fixed, this pool resizes its
    /// backing store from <b>demand</b>:
    /// <list type="bullet"><item><b>adapt to the user</b> — the store GROWS while
    /// usage is high (<see cref="Tune"/> raises it to the window's peak plus headroom,
    /// pre-filled so the next burst hits no allocation), and SHRINKS back once usage
    /// settles, so an idle game gives its memory back instead of keeping the peak's
    /// footprint forever. Both moves happen at <see cref="Tune"/>, a safe point the
    /// caller owns, so the hot <see cref="Rent"/>/<see cref="Return"/> path stays a
    /// branch and an index.</item>
    /// <item><b>bounded retention</b> — retained capacity never exceeds the maximum;
    /// an over-return with nothing live is ignored, never a negative count, and
    /// <see cref="Allocations"/> + <see cref="HitRate"/> make misses visible.</item>
    /// </list>
    /// Overflow beyond the current capacity is allocated but not retained.
    /// Not thread-safe — touch it only from one thread.</summary>
    public sealed class AdaptiveObjectPool<T> where T : class
    {
        private readonly Func<T> _factory;
        private readonly Action<T> _onReturn;
        private readonly int _minCapacity, _maxCapacity, _headroom;

        // Inventory is tracked separately from active leases: returned items never
        // increase the lease count merely by becoming inventory.
        private T[] _store;
        private int _count, _windowPeak;
        private long _misses;

        public AdaptiveObjectPool(Func<T> factory, Action<T> onReturn = null,
                                  int minCapacity = 4, int maxCapacity = 4096,
                                  int headroom = 4)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _onReturn = onReturn;
            // Minimum is at least 1 and maximum at least the minimum, so Clamp in Tune always has
            // lo <= hi.
            _minCapacity = minCapacity < 1 ? 1 : minCapacity;
            _maxCapacity = maxCapacity < _minCapacity ? _minCapacity : maxCapacity;
            _headroom = headroom < 0 ? 0 : headroom;
            _store = new T[_minCapacity];
        }

        public int Available => _count;      // inventory
        public int Capacity => _store.Length;
        public int Live { get; private set; }
        public int HighWaterMark { get; private set; }
        public long TotalRented { get; private set; }
        public long Allocations { get; private set; }

        public double HitRate => TotalRented == 0 ? 1.0 : 1.0 - (double)_misses / TotalRented;

        public T Rent()
        {
            TotalRented++;
            T item;
            if (_count > 0)
            {
                item = _store[--_count];
                // Clearing the vacated slot keeps the pool from referencing an item that is out on
                // lease.
                _store[_count] = null;
            }
            else
            {
                _misses++;       // the store is empty — counted BEFORE the allocation
                Allocations++;
                item = _factory();
            }
            // The window peak feeds Tune and is re-based there; HighWaterMark is the all-time peak
            // and never resets.
            if (++Live > _windowPeak) _windowPeak = Live;
            if (Live > HighWaterMark) HighWaterMark = Live;
            return item;
        }

        public void Return(T item)
        {
            if (item is null) return;
            if (Live > 0) Live--;               // clamp: an over-return is ignored, never negative
            // The return callback runs even when the item is about to be dropped for lack of room.
            _onReturn?.Invoke(item);
            // Store only up to the CURRENT capacity; past it the item is left to the
            // GC (it is already counted out of Live above). This is the leak guarantee.
            if (_count < _store.Length) _store[_count++] = item;
        }

        /// <summary>ADAPT and SETTLE — call once at a safe point, usually end-of-frame,
        /// owned by the caller. This is the whole resize brain.
        /// <b>Grow to the user:</b> when <c>windowPeak + headroom</c> exceeds the
        /// store, resize up to that target (pre-filled on the spot, so the next busy
        /// stretch is served with no <c>new</c> mid-frame).
        /// <b>Shrink back:</b> once usage drops, the next call sees a lower window
        /// and trims the store to it, never below <c>minCapacity</c>.
        /// Always re-bases the window at the end.</summary>
        public void Tune()
        {
            // Example with minCapacity 4 and headroom 4: a window peak of 10 targets 14. A store
            // of 8 grows to 14 and is filled to 14 idle items. A later window peaking at 2 targets
            // 6 and trims the store to 6.
            int target = Clamp(_windowPeak + _headroom, _minCapacity, _maxCapacity);
            // Growth pre-fills through the factory. Those allocations count in Allocations but are
            // not misses, so they do not lower HitRate.
            if (target > _store.Length)      { Resize(target); FillToCapacity(); }
            else if (target < _store.Length) Resize(target);
            // Items still leased at this point count toward the next window's peak.
            _windowPeak = Live;              // reset, ready for the next window
        }

        private void FillToCapacity()
        {
            while (_count < _store.Length)
            {
                Allocations++;               // paid HERE, at the resize, not in Rent
                _store[_count++] = _factory();
            }
        }

        /// <summary>Pre-allocates up to <paramref name="count"/> extra instances, up to
        /// capacity — a deliberate warm-up before a known burst. Retained capacity is
        /// NEVER exceeded, so prewarming past capacity is a no-op: the overflow would
        /// only be allocated and dropped. Every one counts as an
        /// <see cref="Allocations"/>.</summary>
        public void Prewarm(int count)
        {
            for (int i = 0; i < count && _count < _store.Length; i++)
            {
                Allocations++;
                _store[_count++] = _factory();
            }
        }

        /// <summary>
        /// Drops idle inventory only; capacity, Live and the counters are kept.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _count; i++) _store[i] = null;
            _count = 0;
        }

        /// <summary>Low-level resize — used via <see cref="Tune"/>, never the hot
        /// Rent/Return path. Trims only inventory, never active lease state.</summary>
        private void Resize(int newCapacity)
        {
            T[] fresh = new T[newCapacity];
            // On a shrink the lowest stack entries are kept. The rest go to the GC without the
            // return callback running again.
            int keep = _count < newCapacity ? _count : newCapacity;
            Array.Copy(_store, fresh, keep);
            _store = fresh;
            _count = keep;
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  ByteBuffer — growable byte stream (the network packet buffer).
    //  Writes use BinaryPrimitives little-endian into a single contiguous,
    //  reusable byte[] that grows when it runs out of room, with a Clear that
    //  resets logical length but KEEPS the backing store.
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>A growable byte stream (the network packet buffer); reports
    /// <see cref="Capacity"/> / <see cref="Length"/> for callers sizing packets.</summary>
    public sealed class ByteBuffer
    {
        private byte[] _data;   // backing store; _length = bytes written so far
        private int _length;    // logical bytes written
        private readonly int _maxCapacity;

        public ByteBuffer(int initialCapacity = 256)
            : this(initialCapacity, CapacityMath.MaxArrayLength)
        {
        }

        internal ByteBuffer(int initialCapacity, int maxCapacity)
        {
            // Capacity is at least 16 bytes whatever the request.
            if (initialCapacity < 16) initialCapacity = 16;
            CapacityMath.ValidateInitial(initialCapacity, maxCapacity, nameof(ByteBuffer));
            _data = new byte[initialCapacity];
            _maxCapacity = maxCapacity;
            _length = 0;
        }

        public int Length => _length;
        public int Capacity => _data.Length;

        /// <summary>Live bytes written so far (zero-copy view — hand straight to Socket.Send).</summary>
        public ReadOnlySpan<byte> WrittenSpan => new(_data, 0, _length);

        /// <summary>The raw backing array, for higher layers that need direct access to the
        /// contiguous storage.</summary>
        public byte[] RawArray => _data;

        /// <summary>
        /// Keeps the backing array and its old bytes. Only Length goes back to zero, so WrittenSpan
        /// shows nothing stale.
        /// </summary>
        public void Clear() => _length = 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void EnsureRoom(int extra)
        {
            // Throws before growing when the write would pass the maximum, so a failed write
            // leaves Length and contents unchanged. Growth replaces the array, so a RawArray
            // reference or WrittenSpan taken earlier still points at the old one.
            int required = CapacityMath.Required(_length, extra, _maxCapacity,
                nameof(ByteBuffer));
            if (required <= _data.Length) return;
            int newSize = CapacityMath.Grow(_data.Length, required, _maxCapacity,
                nameof(ByteBuffer));
            Array.Resize(ref _data, newSize);
        }

        public void WriteByte(byte v) { EnsureRoom(1); _data[_length++] = v; }

        public void WriteUInt16(ushort v)
        {
            EnsureRoom(2);
            BinaryPrimitives.WriteUInt16LittleEndian(_data.AsSpan(_length), v);
            _length += 2;
        }

        public void WriteInt32(int v)
        {
            EnsureRoom(4);
            BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(_length), v);
            _length += 4;
        }

        public void WriteUInt32(uint v)
        {
            EnsureRoom(4);
            BinaryPrimitives.WriteUInt32LittleEndian(_data.AsSpan(_length), v);
            _length += 4;
        }

        public void WriteInt64(long v)
        {
            EnsureRoom(8);
            BinaryPrimitives.WriteInt64LittleEndian(_data.AsSpan(_length), v);
            _length += 8;
        }

        public void WriteSingle(float v)
        {
            EnsureRoom(4);
            // BitConverter.SingleToInt32Bits is not on netstandard2.0, so reinterpret via
            // unsafe cast.
            BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(_length),
                                                    BitConverterSafe.SingleToInt32(v));
            _length += 4;
        }

        public void WriteBytes(ReadOnlySpan<byte> src)
        {
            EnsureRoom(src.Length);
            src.CopyTo(_data.AsSpan(_length));
            _length += src.Length;
        }

        /// <summary>Reserves an Int32 slot now (returns its offset) to be patched later with the
        /// final byte count — used to compute a length prefix after the payload is written,
        /// single-pass into the same buffer.</summary>
        public int ReserveInt32()
        {
            // The returned offset stays correct across later growth because it is an index, not a
            // reference.
            int offset = _length;
            WriteInt32(0);
            return offset;
        }

        /// <summary>
        /// Writes 4 bytes at offset without touching Length. The offset should come from
        /// ReserveInt32 on this buffer since the last Clear. For a length prefix: offset =
        /// ReserveInt32(), write the payload, then PatchInt32(offset, Length - offset - 4).
        /// </summary>
        public void PatchInt32(int offset, int value) =>
            BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(offset), value);
    }

    /// <summary>Reinterpret helpers netstandard2.0 is missing (BitConverter.SingleToInt32Bits).</summary>
    internal static class BitConverterSafe
    {
        /// <summary>
        /// Copies the bit pattern unchanged; no numeric conversion or rounding happens.
        /// </summary>
        public static unsafe int SingleToInt32(float v) => *(int*)&v;

        public static unsafe float Int32ToSingle(int v) => *(float*)&v;
    }

    /// <summary>A generational handle: <c>(index, generation)</c>. Indices are
    /// recycled from the SlotMap free list; the generation prevents a stale handle
    /// from resolving to the unrelated entry that now lives in that slot.
    /// <c>readonly struct</c>, 8 bytes — pass by value everywhere. The packed form
    /// below gives single-word access for anything that wants one 64-bit key.</summary>
    public readonly struct Handle<T> : IEquatable<Handle<T>>
    {
        public readonly int Index;
        public readonly int Generation;

        public Handle(int index, int generation)
        {
            Index = index;
            Generation = generation;
        }

        /// <summary>
        /// default(Handle&lt;T&gt;) is (0, 0) and is not valid, since no live slot ever has
        /// generation 0.
        /// </summary>
        public bool IsValid => Index >= 0 && Generation != 0;

        /// <summary>(index &lt;&lt; 32) | generation — O(1), usable as a dictionary key
        /// or a wire id.</summary>
        public ulong Packed => ((ulong)(uint)Index << 32) | (uint)Generation;

        /// <summary>
        /// True only for (0, 0), the default value. Invalid packs to 0xFFFFFFFF00000000 because the
        /// index goes through uint without sign extension, so Invalid is not None.
        /// </summary>
        public bool IsNone => Packed == 0UL;

        /// <summary>
        /// Inverse of Packed: FromPacked(h.Packed) == h for every handle, negative indices
        /// included.
        /// </summary>
        public static Handle<T> FromPacked(ulong packed) =>
            new((int)(packed >> 32), (int)(uint)packed);

        public static readonly Handle<T> Invalid = new(-1, 0);

        public bool Equals(Handle<T> other) => Index == other.Index && Generation == other.Generation;
        public override bool Equals(object obj) => obj is Handle<T> h && Equals(h);
        public override int GetHashCode() => unchecked(Index * 397) ^ Generation;
        public override string ToString() => IsValid ? $"#{Index}.g{Generation}" : "#invalid";
        public static bool operator ==(Handle<T> a, Handle<T> b) => a.Equals(b);
        public static bool operator !=(Handle<T> a, Handle<T> b) => !a.Equals(b);
    }

    /// <summary>A dense store: iteration over LIVE entries, O(1) add/remove, and — the
    /// part that matters for correctness — a stale handle (generation mismatch)
    /// resolves to "dead" instead of the new occupant of that slot. Capacity grows
    /// when full (unlike the fixed-size pools, which drop overflow). Single-threaded
    /// mutation only. Iterate live slots with <see cref="GetEnumerator"/>
    /// (self-filtering).</summary>
    public sealed class SlotMap<T>
    {
        private Slot[] _slots;
        private int _count;
        private int _freeHead;                  // -1 if no recycled slots available
        private readonly int _maxCapacity, _maxGeneration;
        /// <summary>
        /// Slots at or beyond this index have never been used; IsAlive and enumeration look no
        /// further.
        /// </summary>
        private int _appendCursor;              // next never-used slot index

        /// <summary>
        /// The public constructor raises capacity to at least 4 and caps generations only at
        /// int.MaxValue.
        /// </summary>
        public SlotMap(int capacity = 64)
            : this(capacity < 4 ? 4 : capacity, CapacityMath.MaxArrayLength, int.MaxValue) { }

        internal SlotMap(int capacity, int maxCapacity, int maxGeneration)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
            CapacityMath.ValidateInitial(capacity, maxCapacity, nameof(SlotMap<T>));
            if (maxGeneration < 1)
                throw new ArgumentOutOfRangeException(nameof(maxGeneration));
            _slots = new Slot[capacity];
            _freeHead = -1;
            _maxCapacity = maxCapacity;
            _maxGeneration = maxGeneration;
        }
        public int Count => _count;

        public Handle<T> Add(T value)
        {
            int index;
            // Recycled slots come first, most recently removed first, so the array grows only when
            // no freed slot is available.
            if (_freeHead >= 0)
            {
                index = _freeHead;
                _freeHead = _slots[index].NextFree;
            }
            else
            {
                // Retired slots are neither on the free list nor past the cursor, so Add never
                // reaches them again.
                if (_appendCursor == _slots.Length)
                    Array.Resize(ref _slots, CapacityMath.Grow(_slots.Length,
                        (long)_appendCursor + 1L, _maxCapacity, nameof(SlotMap<T>)));
                index = _appendCursor++;
            }

            ref Slot s = ref _slots[index];
            // Only a never-used slot has generation 0 here; a recycled one already carries the
            // generation Remove advanced it to.
            if (s.Generation == 0) s.Generation = 1;   // generation 0 reserved == "invalid handle"
            s.Value = value;
            s.Active = true;
            _count++;
            return new Handle<T>(index, s.Generation);
        }

        /// <summary>
        /// The uint cast turns negative indices, including Invalid's -1, into huge values that fail
        /// the bound check.
        /// </summary>
        public bool IsAlive(Handle<T> h) =>
            (uint)h.Index < (uint)_appendCursor && _slots[h.Index].Active && _slots[h.Index].Generation == h.Generation;

        public bool TryGet(Handle<T> h, out T value)
        {
            if (IsAlive(h)) { value = _slots[h.Index].Value; return true; }
            value = default;
            return false;
        }

        /// <summary>Direct ref into slot storage. The reference stays valid across
        /// other Add/Remove calls only if no Add resizes the backing array — keep a
        /// handle (re-call IsAlive + GetRef after any mutation) rather than hold a ref.</summary>
        public ref T GetRef(Handle<T> h)
        {
            if (!IsAlive(h)) throw new InvalidOperationException("Stale or invalid handle.");
            return ref _slots[h.Index].Value;
        }

        public bool Remove(Handle<T> h)
        {
            if (!IsAlive(h)) return false;
            ref Slot s = ref _slots[h.Index];
            // Cleared before the generation moves, so the old value is released whether the slot
            // is recycled or retired.
            s.Value = default!;                    // release the reference for GC
            s.Active = false;
            // Advancing here makes every handle issued for the removed entry fail IsAlive from now
            // on.
            if (HandleGeneration.TryAdvance(ref s.Generation, _maxGeneration))
            {
                s.NextFree = _freeHead;
                _freeHead = h.Index;               // push onto the free list for recycling
            }
            else
            {
                s.NextFree = -1;                   // terminal generation: slot retirement
            }
            _count--;
            return true;
        }

        // ── enumeration over live slots only, skipping holes ───────────────

        public Enumerator GetEnumerator() => new(this);

        /// <summary>
        /// Current means something only after MoveNext returned true. Each step re-reads the map's
        /// current array.
        /// </summary>
        public struct Enumerator
        {
            private readonly SlotMap<T> _map;
            private int _i;
            public Enumerator(SlotMap<T> map) { _map = map; _i = -1; }
            public T Current => _map._slots[_i].Value;
            public bool MoveNext()
            {
                while (++_i < _map._appendCursor)
                    if (_map._slots[_i].Active) return true;
                return false;
            }
        }

        private struct Slot
        {
            public T Value;
            public int Generation;
            public bool Active;
            public int NextFree;                   // free-list link (only valid when !Active)
        }
    }

    /// <summary>A bounded LIFO pool of reusable reference objects. Rent/Return are O(1).
    /// Capacity is the maximum number of idle instances retained; returns beyond it are
    /// dropped for the GC. Not thread-safe.</summary>
    public sealed class ObjectPool<T> where T : class
    {
        private readonly Func<T> _factory;
        private readonly Action<T> _onReturn;
        private readonly T[] _store;                  // fixed-capacity stack of idle instances
        private int _count;                          // number of valid entries in _store (single-threaded)
        private long _rentMisses;                    // rents that found the store empty

        public ObjectPool(Func<T> factory, Action<T> onReturn = null, int maxRetained = 1024)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _onReturn = onReturn;
            _store = new T[maxRetained < 1 ? 1 : maxRetained];
        }

        public int Available => _count;
        public int Capacity => _store.Length;
        public int Live { get; private set; }                   // currently borrowed
        public int HighWaterMark { get; private set; }         // peak in-use count
        public long TotalRented { get; private set; }
        public long Allocations { get; private set; }          // factory calls

        /// <summary>Fraction of <see cref="Rent"/> calls served from the store (no
        /// allocation): (TotalRented - rentMisses) / TotalRented. 1.0 = perfect reuse;
        /// low with a high <see cref="Live"/> means the store is empty under the burst
        /// and every further rent allocates.</summary>
        public double HitRate => TotalRented == 0
            ? 1.0
            : 1.0 - (double)_rentMisses / TotalRented;

        public T Rent()
        {
            TotalRented++;
            T item;
            if (_count > 0) { item = _store[--_count]; _store[_count] = null; }
            else { _rentMisses++; Allocations++; item = _factory(); }
            if (++Live > HighWaterMark) HighWaterMark = Live;
            return item;
        }

        public void Return(T item)
        {
            if (item is null) return;
            if (Live > 0) Live--;                       // no negative count on a bad double-return
            _onReturn?.Invoke(item);
            if (_count < _store.Length) _store[_count++] = item;   // over capacity: dropped, GC reclaims it safely
        }

        /// <summary>Pre-allocates up to <paramref name="count"/> extra instances as long as capacity
        /// permits. Overflow is rejected before calling the factory, so warm-up never
        /// exceeds retained capacity.</summary>
        public void Prewarm(int count)
        {
            for (int i = 0; i < count && _count < _store.Length; i++)
            {
                Allocations++;
                _store[_count++] = _factory();
            }
        }

        /// <summary>Drops all retained items (e.g. world unload) without resetting high-water marks
        /// or the live count.</summary>
        public void Clear()
        {
            for (int i = 0; i < _count; i++) _store[i] = null;
            _count = 0;
        }
    }

    /// <summary>A pool of Lists, the way games reuse List&lt;T&gt;. The win is not the empty list — it is
    /// <b>List&lt;T&gt;'s capacity surviving Clear()</b>. <c>Clear()</c> sets count to zero but keeps
    /// every slot the list ever grew to, so renting one that already paid that growth skips the whole
    /// grow-by-doubling allocation sequence.</summary>
    public sealed class ListPool<T>
    {
        private readonly int _maxRetained;
        private readonly Stack<List<T>> _pool = new();  // pushed on Return, popped on Rent (LIFO)
        public long Rented { get; private set; }        // total Rent() calls
        public long Returned { get; private set; }      // total Return() calls (includes no-op overflow)
        public int Available => _pool.Count;            // currently retained instances
        public long Outstanding => Rented - Returned;  // leaked if this climbs without bound

        public ListPool(int maxRetained = 256)
        {
            _maxRetained = maxRetained < 1 ? 1 : maxRetained;
        }

        /// <summary>Borrowed lists arrive <b>empty but capacity-warm</b>, so the first Add does not grow.</summary>
        public List<T> Rent() { Rented++; return _pool.Count > 0 ? _pool.Pop() : new List<T>(); }

        /// <summary>Clears it before pooling — never retain references to borrowed objects.</summary>
        public void Return(List<T> list)
        {
            if (list == null) return;
            // Cleared before the retention check, so even a dropped list no longer holds its
            // items. Returned also counts drops, so Outstanding tracks calls, not retained lists.
            list.Clear();
            Returned++;
            if (_pool.Count < _maxRetained) _pool.Push(list);
        }

        /// <summary>A disposable lease for scoped use — <c>using (pool.RentScoped(out var l)) { ... }</c> — so
        /// the Return cannot be forgotten.</summary>
        public readonly struct Lease : IDisposable
        {
            private readonly ListPool<T> _pool;
            private readonly List<T> _list;
            internal Lease(ListPool<T> pool, List<T> list) { _pool = pool; _list = list; }
            public void Dispose() => _pool.Return(_list);
        }

        public Lease RentScoped(out List<T> list) { list = Rent(); return new Lease(this, list); }
    }

    /// <summary>Power-of-two bucketed byte buffer pool for IPC/network scratch — same idea as
    /// ArrayPool.Shared, implemented locally to stay dependency-free.</summary>
    public sealed class BufferPool
    {
        private readonly int _maxPerBucket;            // max buffers to retain per size bucket
        /// <summary>
        /// Indices 0 to 30 cover 1 byte up to 2^30, the cap enforced in Rent.
        /// </summary>
        private readonly Stack<byte[]>[] _buckets = new Stack<byte[]>[31]; // bucket i holds arrays of exactly 2^i bytes
        public long Rented { get; private set; }
        public long Returned { get; private set; }

        public BufferPool(int maxPerBucket = 32)
        {
            _maxPerBucket = maxPerBucket < 1 ? 1 : maxPerBucket;
        }

        /// <summary>Smallest power-of-two bucket whose arrays can hold at least <paramref name="minSize"/> bytes.</summary>
        public byte[] Rent(int minSize)
        {
            if (minSize < 1) minSize = 1;
            if (minSize > CapacityMath.MaxPowerOfTwoLength)
                throw new ArgumentOutOfRangeException(nameof(minSize),
                    "Requested buffer exceeds the largest power-of-two bucket.");
            Rented++;
            // Rounds up to the bucket size: minSize 100 uses bucket 7 and yields a 128-byte array.
            // Reused arrays keep the bytes of their previous renter.
            int bucket = BucketFor(minSize);
            Stack<byte[]> stack = _buckets[bucket];
            if (stack != null && stack.Count > 0) return stack.Pop();
            return new byte[1 << bucket];
        }

        public void Return(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0) return;
            Returned++;
            // Lengths that are not powers of two fall through below. Length 100 maps to bucket 7,
            // and since 128 ≠ 100 the array is dropped while still counted in Returned.
            int bucket = BucketFor(buffer.Length);
            // Drop buffers whose length is not exactly a bucket size.
            if ((1 << bucket) != buffer.Length) return;
            (_buckets[bucket] ??= new Stack<byte[]>()).Push(buffer);
            // Cap retention per bucket so a spike doesn't pin memory forever: Pop (drop) the just-added element back.
            if (_buckets[bucket].Count > _maxPerBucket) _buckets[bucket].Pop();
        }

        private static int BucketFor(int size)
        {
            // Linear scan of at most 30 steps; sizes above 2^30 stop at bucket 30.
            int bucket = 0;
            while (bucket < 30 && (1 << bucket) < size) bucket++;
            return bucket;
        }
    }
}
