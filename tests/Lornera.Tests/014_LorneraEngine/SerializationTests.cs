/*
 * Checks the binary Writer and Reader, their pools, the network contract fingerprint and the UDP
 * retransmission-timeout estimator, each by direct calls with hand-picked inputs. The layout bytes
 * checked below carry no type tags, so every read sequence must mirror its write sequence exactly.
 * The malformed-input test also checks which exception type each case raises: EndOfStreamException
 * for missing bytes and InvalidDataException for bytes that are present but not allowed.
 */
using Lornera.Engine.Net.Abstractions;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Tests.NetTransport;

public class SerializationTests
{
    [Fact]
    public void WriterAndReaderRoundTripEveryValueInTheSharedWireLayout()
    {
        var w = new Writer();
        w.WriteByte(200); w.WriteBool(true); w.WriteUInt16(0xBEEF); w.WriteUInt32(0xDEADBEEF);
        w.WriteInt32(-5); w.WriteInt64(long.MinValue); w.WriteSingle(1.5f); w.WriteDouble(-2.25);
        w.WritePackedUInt32(uint.MaxValue); w.WritePackedInt32(int.MinValue); w.WritePackedInt64(-1);
        w.WriteString("héllo"); w.WriteString(null); w.WriteString("");
        w.WriteBytes(new byte[] { 1, 2 }); w.WriteBytes(null);
        // WriteRaw writes only the segment's two bytes, 8 and 7, with no length prefix, so they
        // come back below as two plain ReadByte calls.
        w.WriteRaw(new ArraySegment<byte>(new byte[] { 9, 8, 7 }, 1, 2));

        var r = new Reader(w.ToArray());
        Assert.Equal(200, r.ReadByte()); Assert.True(r.ReadBool()); Assert.Equal(0xBEEF, r.ReadUInt16());
        Assert.Equal(0xDEADBEEF, r.ReadUInt32()); Assert.Equal(-5, r.ReadInt32()); Assert.Equal(long.MinValue, r.ReadInt64());
        Assert.Equal(1.5f, r.ReadSingle()); Assert.Equal(-2.25, r.ReadDouble());
        Assert.Equal(uint.MaxValue, r.ReadPackedUInt32()); Assert.Equal(int.MinValue, r.ReadPackedInt32()); Assert.Equal(-1, r.ReadPackedInt64());
        Assert.Equal("héllo", r.ReadString()); Assert.Null(r.ReadString()); Assert.Equal("", r.ReadString());
        Assert.Equal(new byte[] { 1, 2 }, r.ReadBytes()); Assert.Null(r.ReadBytes());
        Assert.Equal(8, r.ReadByte()); Assert.Equal(7, r.ReadByte());
        Assert.Equal(0, r.Remaining);

        // Save files and peers depend on these exact bytes: little-endian, zigzag varints, length + 1 prefixes.
        var layout = new Writer();
        // Traced: Int32 1 gives 01 00 00 00; packed -1 zigzags to 1, one byte 0x01; 64 zigzags to
        // 128, which needs two varint bytes 0x80 0x01; unsigned 300 is 0xAC 0x02 with no zigzag;
        // null is prefix 0, and "A" is prefix 2 followed by 0x41.
        layout.WriteInt32(1); layout.WritePackedInt32(-1); layout.WritePackedInt32(64); layout.WritePackedUInt32(300);
        layout.WriteString(null); layout.WriteString("A");
        Assert.Equal(new byte[] { 1, 0, 0, 0, 0x01, 0x80, 0x01, 0xAC, 0x02, 0x00, 0x02, 0x41 }, layout.ToArray());
    }

    [Fact]
    public void MalformedOrShortInputAndOversizedOutputAreRejected()
    {
        Assert.Throws<EndOfStreamException>(() => new Reader(new byte[3]).ReadInt32());
        Assert.Throws<EndOfStreamException>(() => new Reader(new byte[] { 6, 65 }).ReadString());           // 5 bytes announced, 1 present
        // Four 0xFF bytes carry 28 bits and still signal more, so the fifth byte would set bits
        // above bit 32; this counts as malformed data, not a short read.
        Assert.Throws<InvalidDataException>(() => new Reader(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x7F }).ReadPackedUInt32());
        // Prefix 4 announces three bytes, which are all present but exceed the cap of 2, so this
        // raises InvalidDataException rather than EndOfStreamException.
        Assert.Throws<InvalidDataException>(() => new Reader(new byte[] { 4, 1, 2, 3 }).ReadBytes(2));
        Assert.Throws<InvalidDataException>(() => new Reader(new byte[] { 2 }).ReadBool());
        Assert.Throws<InvalidDataException>(() => new Writer().WriteBytes(new byte[3], 2));

        var bounded = new Writer(1, 4);
        bounded.WriteUInt32(1);
        Assert.Throws<InvalidDataException>(() => bounded.WriteByte(0));

        var nested = new Reader(new byte[1]);
        for (int i = 0; i < Reader.MaxObjectDepth; i++) nested.EnterObject("T");
        Assert.Throws<InvalidDataException>(() => nested.EnterObject("T"));
    }

    [Fact]
    public void PoolsReuseInstancesAndReadersRouteDeferredReferences()
    {
        var writers = new WriterPool();
        var first = writers.Retrieve();
        first.WriteInt32(5);
        // Dispose returns the writer to its pool; the next Retrieve hands back the same instance
        // with its length reset to 0.
        first.Dispose();
        var again = writers.Retrieve();
        Assert.Same(first, again);
        Assert.Equal(0, again.Length);

        var readers = new ReaderPool();
        var reader = readers.Retrieve(new ArraySegment<byte>(new byte[] { 1, 2 }));
        reader.Context = this;
        var deferred = new List<int>();
        // Outside a deferred-reference scope DeferReference returns false and records nothing;
        // inside one it hands the id to the scope's callback and returns true; once the scope is
        // disposed it returns false again, so deferred ends up holding only 3.
        Assert.False(reader.DeferReference(3));
        using (reader.EnterDeferredReferenceScope(deferred.Add))
            Assert.True(reader.DeferReference(3));
        Assert.False(reader.DeferReference(4));
        Assert.Equal(new[] { 3 }, deferred);
        reader.Dispose();

        var reused = readers.Retrieve(new ArraySegment<byte>(new byte[] { 7 }));
        Assert.Same(reader, reused);
        Assert.Null(reused.Context);
        Assert.Equal(7, reused.ReadByte());
    }

    [Fact]
    public void ContractHashesAreStableAndFoldGeneratedContractsAndRuntimeEntries()
    {
        Assert.Equal(0x811C9DC5u, NetworkHash.Of(""));
        Assert.Equal(0xE40C292Cu, NetworkHash.Of("a")); // FNV-1a 32

        // The engine assembly alone gives BaseHash, and adding it beside the game assembly leaves
        // the result unchanged, so only assemblies with generated contracts change the
        // fingerprint.
        var hollowCrownNet = typeof(HollowCrown.Net.ErrorMessage).Assembly;
        uint withGenerated = NetworkContractFingerprint.ForAssemblies(new[] { hollowCrownNet });
        Assert.NotEqual(NetworkContractFingerprint.BaseHash, withGenerated);
        Assert.Equal(withGenerated, NetworkContractFingerprint.ForAssemblies(new[] { typeof(Writer).Assembly, hollowCrownNet }));
        Assert.Equal(NetworkContractFingerprint.BaseHash, NetworkContractFingerprint.ForAssemblies(new[] { typeof(Writer).Assembly }));

        Assert.Equal(withGenerated, NetworkContractFingerprint.WithRuntimeGraph(withGenerated, Array.Empty<string>()));
        // ["a","bc"] and ["ab","c"] join to the same text but hash differently, so each runtime
        // entry is folded in with its boundary.
        Assert.NotEqual(
            NetworkContractFingerprint.WithRuntimeGraph(withGenerated, new[] { "a", "bc" }),
            NetworkContractFingerprint.WithRuntimeGraph(withGenerated, new[] { "ab", "c" }));
    }

    [Fact]
    public void RtoEstimatorStartsSaneBacksOffAndIgnoresAmbiguousSamples()
    {
        var rto = default(UdpRtoEstimator);
        Assert.InRange(rto.RtoSeconds, 0.2, 1.0);

        rto.BackOff();
        rto.BackOff();
        Assert.Equal(4 * UdpRtoEstimator.InitialRtoSeconds, rto.RtoSeconds, 6);
        for (int i = 0; i < 10; i++) rto.BackOff();
        Assert.Equal(UdpRtoEstimator.MaxRtoSeconds, rto.RtoSeconds);

        Assert.False(rto.TryAddAcknowledgement(1.0, resendCount: 1, now: 1.05, out _)); // Karn's rule
        // The 0.4 s sample seeds the smoothed RTT at 0.4 and the variance at half of it, 0.2,
        // giving RTO = 0.4 + 4 × 0.2 = 1.2 s and discarding the earlier back-off.
        Assert.True(rto.TryAddAcknowledgement(1.0, resendCount: 0, now: 1.4, out double sample));
        Assert.Equal(0.4, sample, 6);
        Assert.Equal(0.4, rto.SmoothedRttSeconds, 6);
        Assert.Equal(0.4 + 4 * 0.2, rto.RtoSeconds, 6); // back-off cleared by the fresh sample
    }
}
