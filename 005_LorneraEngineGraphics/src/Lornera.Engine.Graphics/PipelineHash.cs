/*
 * Computes a 64-bit key for a render pipeline by folding the shader's hash and every field of the
 * pipeline description through FNV-1a. It also stores compiled pipeline blobs under such keys in a
 * cache that can be written to bytes and read back. Compute and the cache do not call each other:
 * a caller derives the key with Compute and passes it to TryGet or Store.
 */
namespace Lornera.Engine.Graphics;

/// <summary>Stable FNV-1a 64-bit fold of pipeline state + shader content.</summary>
public static class PipelineHash
{
    private const ulong Offset = 0xCBF29CE484222325UL, Prime = 0x100000001B3UL;

    public static ulong Compute(in RenderPipelineDesc d, ulong shaderHash)
    {
        ulong h = Offset;
        Fold(ref h, shaderHash);
        Fold(ref h, (byte)d.Topology); Fold(ref h, (byte)d.Cull); Fold(ref h, (byte)d.FrontFace);
        // The target count is folded ahead of the per-target fields, so the sequence starts with
        // its length.
        Fold(ref h, (ulong)d.ColorTargetCount);
        for (int i = 0; i < d.ColorTargetCount; i++)
        {
            var target = d.ColorTargetAt(i);
            Fold(ref h, (byte)target.Format);
            FoldBlend(ref h, target.Blend);
        }
        // Booleans fold as 1 or 0.
        Fold(ref h, (byte)d.DepthFormat); Fold(ref h, d.DepthTest ? 1u : 0);
        Fold(ref h, d.DepthWrite ? 1u : 0); Fold(ref h, (byte)d.DepthCompare); Fold(ref h, (ulong)d.SampleCount);
        // Null vertex layouts or null attribute lists add nothing, so a null list hashes the same
        // as an empty one.
        if (d.VertexLayouts != null)
            foreach (var l in d.VertexLayouts)
            {
                Fold(ref h, (ulong)l.StrideBytes); Fold(ref h, l.PerInstance ? 1u : 0);
                if (l.Attributes != null)
                    foreach (var a in l.Attributes) { Fold(ref h, (byte)a.Format); Fold(ref h, (ulong)a.Offset); Fold(ref h, (ulong)a.ShaderLocation); }
            }
        if (d.BindGroupLayouts != null)
            foreach (var layout in d.BindGroupLayouts) Fold(ref h, (ulong)layout.Value);
        return h;
    }

    private static void FoldBlend(ref ulong h, in BlendState b)
    { Fold(ref h, b.Enabled ? 1u : 0); Fold(ref h, (byte)b.SrcColor); Fold(ref h, (byte)b.DstColor); Fold(ref h, (byte)b.ColorOp); Fold(ref h, (byte)b.SrcAlpha); Fold(ref h, (byte)b.DstAlpha); Fold(ref h, (byte)b.AlphaOp); }

    /// <summary>
    /// Every value is folded as eight bytes, least significant first, whatever its original width:
    /// a byte-sized enum of 2 folds 0x02 and then seven zero bytes. Each byte is XORed in before
    /// the multiply, which is the FNV-1a order.
    /// </summary>
    private static void Fold(ref ulong h, ulong value)
    { for (int i = 0; i < 8; i++) { h = (h ^ (value & 0xFF)) * Prime; value >>= 8; } }
}

/// <summary>Versioned binary pipeline cache. A corrupt or stale-version blob yields an EMPTY cache (never a throw): a pipeline cache is an optimisation, so losing it must cost a cold start, not a crash.</summary>
public sealed class PipelineBinaryCache
{
    private const uint Magic = 0x43505350; // 'PSPC'
    /// <summary>
    /// A repeated key keeps the last blob stored or read.
    /// </summary>
    private readonly Dictionary<ulong, byte[]> _entries = new();
    public int Version { get; }
    public int Count => _entries.Count;
    public PipelineBinaryCache(int version) => Version = version;

    public bool TryGet(ulong key, out byte[] blob) => _entries.TryGetValue(key, out blob!);
    public void Store(ulong key, byte[] blob) => _entries[key] = blob;

    /// <summary>
    /// The layout is the magic (uint), the version and entry count (int), then for each entry the
    /// key (ulong), blob length (int) and blob bytes, all little-endian through BinaryWriter. One
    /// 5-byte entry gives 12 + 8 + 4 + 5 = 29 bytes.
    /// </summary>
    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(Magic); bw.Write(Version); bw.Write(_entries.Count);
        foreach (var entry in _entries) { bw.Write(entry.Key); bw.Write(entry.Value.Length); bw.Write(entry.Value); }
        return ms.ToArray();
    }

    public static PipelineBinaryCache Deserialize(byte[] data, int currentVersion)
    {
        var cache = new PipelineBinaryCache(currentVersion);
        // Twelve bytes is the header of magic, version and count. Shorter data cannot hold it.
        if (data == null || data.Length < 12) return cache;
        using var ms = new MemoryStream(data, false);
        using var br = new BinaryReader(ms);
        if (br.ReadUInt32() != Magic) return cache;
        if (br.ReadInt32() != currentVersion) return cache; // version-locked: stale driver output is discarded, not reused
        // A negative count skips the loop and yields an empty cache.
        int n = br.ReadInt32();
        // A truncated key or length throws EndOfStreamException, which the catch turns into an
        // empty cache.
        try
        {
            for (int i = 0; i < n; i++)
            {
                ulong key = br.ReadUInt64(); int len = br.ReadInt32();
                // A length beyond the remaining bytes discards the entries already read and
                // returns a fresh empty cache rather than a partial one.
                if (len < 0 || len > ms.Length - ms.Position) return new PipelineBinaryCache(currentVersion);
                cache._entries[key] = br.ReadBytes(len);
            }
        }
        catch (EndOfStreamException) { return new PipelineBinaryCache(currentVersion); }
        return cache;
    }
}
