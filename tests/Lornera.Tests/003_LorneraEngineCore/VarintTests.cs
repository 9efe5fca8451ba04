/*
 * Checks the varint helpers: zig-zag encodes -3 into one byte and reads it back with the same byte
 * count. The unsigned 300 takes two bytes, agreeing with SizeOf.
 */
using Lornera.Engine.Core;

namespace Lornera.Tests.EngineCore;

public class VarintTests
{
    [Fact]
    public void SignedValuesRoundTripThroughZigZagVarint()
    {
        Span<byte> buffer = stackalloc byte[10];
        int written = Varint.WriteSigned(buffer, -3);
        Assert.Equal(1, written);
        Assert.Equal(-3, Varint.ReadSigned(buffer, out int read));
        Assert.Equal(written, read);

        written = Varint.Write(buffer, 300);
        Assert.Equal(2, written);
        Assert.Equal(Varint.SizeOf(300), written);
        Assert.Equal(300ul, Varint.Read(buffer, out _));
    }
}
