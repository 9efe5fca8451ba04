/*
 * Checks the engine's memory helpers: a growable frame arena, a bounded and an adaptive object
 * pool, list and buffer pools, a slot map with reusable slots and a little-endian byte buffer.
 * Each test owns its instances. Inside a test the order of calls matters, because the sequence of
 * Rent and Return decides which instance comes back and what the counters read.
 */
using Lornera.Engine.Core;

namespace Lornera.Tests.EngineCore;

public class MemoryTests
{
    [Fact]
    public void FrameArenaHandsOutAlignedSlabsAndResets()
    {
        // Starts at 64 bytes. After 3 bytes, the long block begins at offset 8 once aligned and
        // takes 20·8 = 160 bytes, 168 in all, so the arena has to grow. Reset sets Used back to
        // zero, but HighWater keeps the peak.
        var arena = new FrameArena(64);
        arena.Alloc<byte>(3);
        var longs = arena.AllocCleared<long>(20);                   // forces growth past 64 bytes
        Assert.Equal(20, longs.Length);
        Assert.Equal(8 + 160, arena.Used);                          // aligned to 8 after the 3 bytes
        Assert.True(arena.Capacity >= 168);
        arena.Reset();
        Assert.Equal(0, arena.Used);
        Assert.Equal(168, arena.HighWater);
    }

    [Fact]
    public void PoolsReuseInstancesWithinTheirBounds()
    {
        int resets = 0;
        // maxRetained is 1, so when b is returned after a the pool is already full. The reset
        // callback still ran for both returns, which is why resets reads 2 although only a is
        // kept. Allocations is 2, one for each instance created.
        var pool = new ObjectPool<List<int>>(() => new List<int>(), l => { l.Clear(); resets++; }, maxRetained: 1);
        var a = pool.Rent();
        var b = pool.Rent();
        a.Add(1);
        pool.Return(a);
        pool.Return(b);                                             // over capacity: dropped
        Assert.Same(a, pool.Rent());
        Assert.Empty(a);
        Assert.Equal(2, resets);
        Assert.Equal(2, pool.Allocations);

        var adaptive = new AdaptiveObjectPool<object>(() => new object(), minCapacity: 1, maxCapacity: 16, headroom: 2);
        // Holding six instances at once makes 6 the peak that the next Tune sizes from.
        var held = Enumerable.Range(0, 6).Select(_ => adaptive.Rent()).ToList();
        held.ForEach(adaptive.Return);
        adaptive.Tune();                                            // grows to peak 6 + headroom 2, pre-filled
        Assert.Equal(8, adaptive.Capacity);
        Assert.Equal(8, adaptive.Available);
        adaptive.Tune();                                            // idle window: shrinks back
        Assert.Equal(2, adaptive.Capacity);

        var lists = new ListPool<int>();
        List<int> leased;
        // Disposing the scoped lease returns the list, and the next Rent hands it back cleared.
        using (lists.RentScoped(out leased)) leased.Add(5);
        Assert.Same(leased, lists.Rent());
        Assert.Empty(leased);

        var buffers = new BufferPool();
        // Requests are rounded up to a bucket size. 100 becomes 128, and 65 falls in the same
        // bucket, so it reuses the returned buffer.
        var buffer = buffers.Rent(100);
        Assert.Equal(128, buffer.Length);
        buffers.Return(buffer);
        Assert.Same(buffer, buffers.Rent(65));
    }

    [Fact]
    public void SlotMapHandlesGoStaleWhenTheirSlotIsReused()
    {
        // After a remove and an add the slot index is reused. A handle taken before the reuse
        // fails IsAlive and TryGet, while the new handle resolves and survives a round trip
        // through Packed.
        var map = new SlotMap<string>();
        var first = map.Add("a");
        Assert.True(map.Remove(first));
        var second = map.Add("b");
        Assert.Equal(first.Index, second.Index);
        Assert.False(map.IsAlive(first));
        Assert.False(map.TryGet(first, out _));
        Assert.True(map.TryGet(second, out var value));
        Assert.Equal("b", value);
        Assert.Equal(second, Handle<string>.FromPacked(second.Packed));
    }

    [Fact]
    public void ByteBufferWritesLittleEndianAndPatchesReservedSlots()
    {
        // Starts with 4 bytes of room but 10 bytes are written, so the buffer must grow. The
        // reserved 4-byte slot is patched last with the final length 10. 0x0102 is stored as 02 01
        // and 1f as 00 00 80 3F, both little-endian.
        var buffer = new ByteBuffer(4);
        int slot = buffer.ReserveInt32();
        buffer.WriteUInt16(0x0102);
        buffer.WriteSingle(1f);
        buffer.PatchInt32(slot, buffer.Length);
        Assert.Equal(new byte[] { 10, 0, 0, 0, 0x02, 0x01, 0x00, 0x00, 0x80, 0x3F }, buffer.WrittenSpan.ToArray());
        buffer.Clear();
        Assert.Equal(0, buffer.Length);
    }
}
