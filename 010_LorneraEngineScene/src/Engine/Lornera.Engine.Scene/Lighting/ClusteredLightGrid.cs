using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>
/// Clustered-forward light culling. View space is sliced into
/// DimX*DimY*DimZ clusters (X/Y along the slope at depth, Z
/// exponential near→far); each light is assigned to the clusters its
/// bounding sphere intersects. Pure CPU — the GPU only reads the
/// packed tables.
/// </summary>
public sealed class ClusteredLightGrid
{
    public const int MaxLights = 256;
    /// <summary>cullView matrix + projection matrix + 3 uint cluster-grid
    /// dimensions + uint per-cluster capacity + 2 float depth range, packed
    /// in that order.</summary>
    public const int ShaderParamsSize = 160;
    /// <summary>Upper bound on packed cluster storage (64 MiB = 16 Mi uints).
    /// A 16×9×24 * 32 grid is ~0.44 MiB; the cap rejects pathological configs.</summary>
    public const int MaxClusterBufferBytes = 64 * 1024 * 1024;

    public int DimX { get; }
    public int DimY { get; }
    public int DimZ { get; }
    public int ClusterCount => DimX * DimY * DimZ;
    public int MaxLightsPerCluster { get; }

    private readonly Aabb[] _clusterBounds;
    private readonly int[] _counts;
    private readonly int[] _indices; // per cluster, MaxLightsPerCluster slots

    // Grid parameters captured from the last BuildClusters, mirrored to
    // the GPU alongside the cluster tables.
    private float _near;
    private float _far;
    private Matrix4x4 _projection;
    private bool _hasProjection;
    private int _droppedAssignments;

    public ClusteredLightGrid(int dimX = 16, int dimY = 9, int dimZ = 24,
        int maxLightsPerCluster = 32)
    {
        if (dimX <= 0 || dimY <= 0 || dimZ <= 0)
            throw new ArgumentOutOfRangeException(nameof(dimX),
                "Cluster dimensions must be positive.");
        if (maxLightsPerCluster <= 0 || maxLightsPerCluster > MaxLights)
            throw new ArgumentOutOfRangeException(nameof(maxLightsPerCluster),
                maxLightsPerCluster,
                $"Per-cluster light capacity must be in [1,{MaxLights}].");

        // 64-bit products keep the size checks from overflowing Int32 in
        // flight. The grid is limited to at most 1e6 clusters in total.
        long cellsPerSlice = (long)dimX * dimY;
        // Dividing instead of multiplying keeps the product check exact. With a 1000×1000 slice,
        // only dimZ = 1 passes.
        if (cellsPerSlice > 1_000_000 || dimZ > 1_000_000 / cellsPerSlice)
            throw new ArgumentOutOfRangeException(nameof(dimX),
                "The requested cluster grid is too large.");
        long count = cellsPerSlice * dimZ;
        if (cellsPerSlice * dimZ > int.MaxValue / maxLightsPerCluster)
            throw new ArgumentOutOfRangeException(nameof(maxLightsPerCluster),
                "The requested cluster index table is too large.");

        // Reject pathological per-cluster capacities before allocating. This
        // gives callers an actionable error without constructing a multi-GB
        // int table first and without risking Int32 overflow in the sizes below.
        long packedBytes = checked((count * (1L + maxLightsPerCluster)) * sizeof(int));
        // One count word plus MaxLightsPerCluster slots per cluster, the same layout as
        // ClusterBufferSize. The default grid needs 3456 * 33 * 4 = 456,192 bytes. With at most
        // 1e6 clusters and 256 slots, the product stays below about 1.03e9, so the int sizes below
        // cannot overflow once this check passes.
        if (packedBytes > MaxClusterBufferBytes)
            throw new ArgumentOutOfRangeException(nameof(maxLightsPerCluster),
                $"The requested cluster table needs {packedBytes} bytes; " +
                $"the budget is {MaxClusterBufferBytes}.");

        int clusterCount = (int)count;
        DimX = dimX; DimY = dimY; DimZ = dimZ;
        MaxLightsPerCluster = maxLightsPerCluster;
        _clusterBounds = new Aabb[clusterCount];
        _counts = new int[clusterCount];
        _indices = new int[checked(clusterCount * maxLightsPerCluster)];
    }

    /// <summary>
    /// X varies fastest, then Y, then Z. With 16×9 slices, (2, 3, 1) maps to (1*9 + 3)*16 + 2 =
    /// 194. Arguments are not range-checked.
    /// </summary>
    public int ClusterIndex(int x, int y, int z) => (z * DimY + y) * DimX + x;

    /// <summary>
    /// Compute view-space cluster AABBs for a perspective camera at
    /// distance [near, far]. Call once per projection change, or per frame
    /// when FoV/aspect/depth change.
    /// </summary>
    public void BuildClusters(float fovYRadians, float aspect, float near, float far)
    {
        // The field of view must lie strictly inside (0, π) so the half-angle tangent is positive.
        if (!float.IsFinite(fovYRadians) || fovYRadians <= 0f || fovYRadians >= MathF.PI)
            throw new ArgumentOutOfRangeException(nameof(fovYRadians));
        if (!float.IsFinite(aspect) || aspect <= 0f)
            throw new ArgumentOutOfRangeException(nameof(aspect));
        if (!float.IsFinite(near) || !float.IsFinite(far) || near <= 0f || far <= near)
            throw new ArgumentOutOfRangeException(nameof(near),
                "Cluster depth range must satisfy 0 < near < far.");
        float tanHalfFov = MathF.Tan(fovYRadians * 0.5f);
        // Near π the tangent, or its product with a large aspect, can overflow to infinity even
        // though the inputs were finite.
        if (!float.IsFinite(tanHalfFov) || !float.IsFinite(tanHalfFov * aspect))
            throw new ArgumentOutOfRangeException(nameof(fovYRadians),
                "Projection slopes must remain finite.");
        Matrix4x4 projection = Matrix4x4.CreatePerspectiveFieldOfView(
            fovYRadians, aspect, near, far);
        BuildClusters(in projection, near, far);
    }

    /// <summary>
    /// Compute cluster volumes from a finite projection expressed in
    /// the same view space as <see cref="AssignLights"/>. Projections with a
    /// singular screen-space transform are rejected.
    /// </summary>
    public void BuildClusters(in Matrix4x4 projection, float near, float far)
    {
        if (!IsFinite(in projection))
            throw new ArgumentException(
                "The cluster projection matrix must contain only finite values.",
                nameof(projection));
        if (!float.IsFinite(near) || !float.IsFinite(far) ||
            near <= 0f || far <= near)
            throw new ArgumentOutOfRangeException(nameof(near),
                "Cluster depth range must satisfy 0 < near < far.");
        // Resolved before the cache test, so the comparison uses the range that is actually
        // stored.
        ResolveDepthRange(in projection, ref near, ref far);
        // Exact float equality. An identical call keeps the existing bounds untouched.
        if (_hasProjection && projection == _projection &&
            near == _near && far == _far)
            return;

        // Validate the extreme planes through the exact transform used by
        // the builder. This rejects singular projections instead of storing
        // indeterminate cluster bounds.
        _ = ViewPointAtNdc(in projection, -1f, -1f, near);
        _ = ViewPointAtNdc(in projection, 1f, 1f, far);

        // State changes only after both corner checks pass, so a projection rejected at those
        // corners leaves the previous grid in place.
        _near = near;
        _far = far;
        _projection = projection;
        _hasProjection = true;

        // Exponential Z distribution: slice k covers [near*(far/near)^(k/dimZ), near*(far/near)^((k+1)/dimZ)].
        for (int z = 0; z < DimZ; z++)
        {
            // Example: near 0.1, far 100 and DimZ 24 give a ratio of about 1.334 per slice, and
            // slice 12 starts at 0.1 * 1000^0.5 ≈ 3.16. Slice DimZ ends exactly at far.
            float zNear = SliceDistance(z, near, far);
            float zFar = SliceDistance(z + 1, near, far);
            for (int y = 0; y < DimY; y++)
            {
                for (int x = 0; x < DimX; x++)
                {
                    // NDC X in [-1,1] maps to view-space X via the inverse of
                    // the perspective transform at a given depth.
                    var min = new Vector3(float.MaxValue);
                    var max = new Vector3(float.MinValue);
                    // Eight corners: two X edges, two Y edges and two depths. The box encloses the
                    // frustum-shaped cell, so neighbouring boxes can overlap.
                    for (int corner = 0; corner <= 1; corner++)
                    {
                        for (int cy = 0; cy <= 1; cy++)
                        {
                            for (int cz = 0; cz <= 1; cz++)
                            {
                                float distance = cz == 0 ? zNear : zFar;
                                // With DimX 16, x = 3 and corner = 1 give 2 * (4/16) - 1 = -0.5.
                                float ndcX = 2f * ((float)(x + corner) / DimX) - 1f;
                                float ndcY = 2f * ((float)(y + cy) / DimY) - 1f;
                                Vector3 p = ViewPointAtNdc(in projection,
                                    ndcX, ndcY, distance);
                                min = Vector3.Min(min, p);
                                max = Vector3.Max(max, p);
                            }
                        }
                    }
                    _clusterBounds[ClusterIndex(x, y, z)] = new Aabb(min, max);
                }
            }
        }
    }

    /// <summary>
    /// Geometric progression near → far with ratio (far/near)^(1/DimZ).
    /// Log-linear across the slice count: slice k spans [near*(far/near)^(k/D),
    /// near*(far/near)^((k+1)/D)]. In view depth `-Z`, i.e. positive near the
    /// camera, NOT world-space height.
    /// </summary>
    private float SliceDistance(int slice, float near, float far)
    {
        // Geometric progression near→far: near * (far/near)^(slice/DimZ).
        return near * (float)Math.Pow(far / near, (double)slice / DimZ);
    }

    /// <summary>
    /// Assign each light to the clusters it influences. <paramref name="lights"/>
    /// and <paramref name="view"/> must be in the same camera/view space as
    /// <see cref="BuildClusters(in Matrix4x4, float, float)"/>.
    /// </summary>
    public void AssignLights(IReadOnlyList<GpuLight> lights, in Matrix4x4 view)
    {
        ArgumentNullException.ThrowIfNull(lights);
        // Only the counts are reset. Stale index slots past each count are never read.
        System.Array.Clear(_counts, 0, _counts.Length);
        _droppedAssignments = 0;

        // i is the light's position in lights, and that position is what the cluster tables store.
        int n = Math.Min(lights.Count, MaxLights);
        for (int i = 0; i < n; i++)
        {
            GpuLight light = lights[i];
            // Throws on an invalid light, after earlier lights have already been assigned.
            light.Validate();

            // Position and range are ignored here. Each directional light takes a slot in every
            // cluster.
            if (light.Type == LightType.Directional)
            {
                // Directional lights affect every cluster.
                for (int c = 0; c < ClusterCount; c++) Add(c, i);
                continue;
            }

            // The range is used unchanged as the view-space radius.
            Vector3 viewPos = Vector3.Transform(light.Position, view);
            float radius = light.Range;
            // Brute force over every cluster: 256 lights on the default grid means 884,736 sphere
            // tests.
            for (int c = 0; c < ClusterCount; c++)
            {
                if (!SphereIntersectsAabb(viewPos, radius, _clusterBounds[c]))
                    continue;
                Add(c, i);
            }
        }
    }

    private void Add(int cluster, int lightIndex)
    {
        int count = _counts[cluster];
        // Lights earlier in the list claim slots first. Later ones are dropped once a cluster is
        // full.
        if (count >= MaxLightsPerCluster)
        {
            _droppedAssignments++;
            return; // per-cluster capacity reached, excess lights are counted and dropped
        }
        _indices[cluster * MaxLightsPerCluster + count] = lightIndex;
        _counts[cluster] = count + 1;
    }

    /// <summary>Number of light assignments recorded for a cluster this frame.</summary>
    public int LightCount(int cluster) => _counts[cluster];

    /// <summary>Assignments discarded due to per-cluster capacity in the last assign.</summary>
    public int DroppedAssignments => _droppedAssignments;

    /// <summary>
    /// Only the filled slots are exposed.
    /// </summary>
    public ReadOnlySpan<int> LightsFor(int cluster)
        => _indices.AsSpan(cluster * MaxLightsPerCluster, _counts[cluster]);

    /// <summary>Find the cluster index containing a view-space point, or -1.
    /// Linear scan—intended for exact small-grid tests; use the view
    /// projection and <see cref="ClusterIndex"/> for bulk classification.
    /// </summary>
    public int ClusterContaining(Vector3 viewPos)
    {
        // The first match wins. On shared faces or overlapping boxes the lowest index is returned,
        // which can differ from ClusterIndexForViewPoint.
        for (int c = 0; c < ClusterCount; c++)
        {
            Aabb b = _clusterBounds[c];
            if (viewPos.X >= b.Min.X && viewPos.X <= b.Max.X
                && viewPos.Y >= b.Min.Y && viewPos.Y <= b.Max.Y
                && viewPos.Z >= b.Min.Z && viewPos.Z <= b.Max.Z)
                return c;
        }
        return -1;
    }

    /// <summary>Exposed primarily for tests.</summary>
    public Aabb ClusterBoundsView(int cluster) => _clusterBounds[cluster];

    /// <summary>
    /// Equivalent to the GPU projection path: compute the slice from
    /// view depth, then X/Y from NDC using `DimX`/`DimY`.
    /// This is the test oracle for
    /// <see cref="ClusterIndex(int,int,int)"/>.
    /// </summary>
    public int ClusterIndexForViewPoint(Vector3 viewPos)
    {
        if (!_hasProjection) return -1;
        // View space looks down -Z, so visible depth is positive.
        float depth = -viewPos.Z;
        if (depth < _near || depth > _far) return -1;
        Vector4 clip = Vector4.Transform(new Vector4(viewPos, 1f), _projection);
        // A W at or below zero means the point is on or behind the camera plane.
        if (!float.IsFinite(clip.X) || !float.IsFinite(clip.Y) ||
            !float.IsFinite(clip.W) || clip.W <= 0f)
            return -1;
        float ndcX = clip.X / clip.W;
        float ndcY = clip.Y / clip.W;
        float u = (ndcX + 1f) * 0.5f;
        float v = (ndcY + 1f) * 0.5f;
        // Half-open range: a point exactly on the right or top edge (NDC 1) counts as outside.
        if (u is < 0f or >= 1f || v is < 0f or >= 1f) return -1;
        // Clamps the case where rounding makes u * DimX reach DimX.
        int x = Math.Min(DimX - 1, (int)(u * DimX));
        int y = Math.Min(DimY - 1, (int)(v * DimY));
        // Inverse of SliceDistance. With near 0.1, far 100 and depth 3.16 this is 0.5, which is
        // slice 12 of 24. A depth equal to far gives 1 and is clamped to DimZ - 1.
        float sliceFloat = (float)(Math.Log(depth / _near) /
            Math.Log(_far / _near));
        int z = Math.Min(DimZ - 1, Math.Max(0, (int)(sliceFloat * DimZ)));
        return ClusterIndex(x, y, z);
    }

    public int TotalAssignments()
    {
        int total = 0;
        // At most 1e6 clusters × 256 = 2.56e8 assignments, which fits in an int.
        for (int i = 0; i < _counts.Length; i++) total += _counts[i];
        return total;
    }

    private static Vector3 ViewPointAtNdc(in Matrix4x4 p, float ndcX, float ndcY,
        float depth)
    {
        // Supports general finite projection matrices, including orthographic
        // X/Y scaling, by solving the projective X/Y equations at an explicit
        // view depth.
        float d = -depth;
        // Solves ndc * clip.W = clip.X and clip.Y, in row-vector form, for view X and Y at the
        // fixed Z = -depth. This is a 2×2 linear system solved by Cramer's rule.
        float a1 = p.M11 - ndcX * p.M14;
        float b1 = p.M21 - ndcX * p.M24;
        float c1 = -(d * p.M31 + p.M41 - ndcX * (d * p.M34 + p.M44));
        float a2 = p.M12 - ndcY * p.M14;
        float b2 = p.M22 - ndcY * p.M24;
        float c2 = -(d * p.M32 + p.M42 - ndcY * (d * p.M34 + p.M44));
        float det = a1 * b2 - b1 * a2;
        if (!float.IsFinite(det) || MathF.Abs(det) <= 1e-12f)
            throw new ArgumentException(
                "The cluster projection has a singular screen-space transform.",
                nameof(p));
        Vector3 point = new((c1 * b2 - b1 * c2) / det,
            (a1 * c2 - c1 * a2) / det, d);
        if (!IsFinite(in point))
            throw new ArgumentException(
                "The cluster projection produced non-finite frustum bounds.",
                nameof(p));
        return point;
    }

    private static void ResolveDepthRange(in Matrix4x4 projection,
        ref float near, ref float far)
    {
        float recoveredNear;
        float recoveredFar;
        // Right-handed .NET perspective and orthographic matrices encode their
        // own depth range; recover it from the matrix. Other matrices keep the
        // supplied range.
        if (MathF.Abs(projection.M34 + 1f) <= 1e-4f &&
            MathF.Abs(projection.M44) <= 1e-4f)
        {
            // System.Numerics right-handed perspective has M33 = f/(n-f) and M43 = n*f/(n-f), so
            // M43/M33 = n and M43/(M33+1) = f. Near 0.1 and far 100 recover 0.1 and 100.
            recoveredNear = projection.M43 / projection.M33;
            recoveredFar = projection.M43 / (projection.M33 + 1f);
        }
        else if (MathF.Abs(projection.M34) <= 1e-4f &&
            MathF.Abs(projection.M44 - 1f) <= 1e-4f)
        {
            // Orthographic depth mapping.
            recoveredNear = projection.M43 / projection.M33;
            // Orthographic has M33 = 1/(n-f) and M43 = n/(n-f), so (M43 - 1)/M33 = f.
            recoveredFar = (projection.M43 - 1f) / projection.M33;
        }
        else
        {
            return;
        }
        // The caller's exact values are kept when they agree within tolerance, so repeated builds
        // compare equal in the cache test.
        if (float.IsFinite(recoveredNear) && float.IsFinite(recoveredFar) &&
            recoveredNear > 0f && recoveredFar > recoveredNear &&
            (!NearlyEqual(recoveredNear, near) ||
             !NearlyEqual(recoveredFar, far)))
        {
            near = recoveredNear;
            far = recoveredFar;
        }
    }

    /// <summary>
    /// The tolerance is relative (1e-4) above magnitude 1 and absolute below it. For example, 100
    /// and 100.005 count as equal.
    /// </summary>
    private static bool NearlyEqual(float left, float right)
        => MathF.Abs(left - right) <= 1e-4f *
            MathF.Max(1f, MathF.Max(MathF.Abs(left), MathF.Abs(right)));

    private static bool IsFinite(in Matrix4x4 value)
        => float.IsFinite(value.M11) && float.IsFinite(value.M12) && float.IsFinite(value.M13) &&
           float.IsFinite(value.M14) && float.IsFinite(value.M21) && float.IsFinite(value.M22) &&
           float.IsFinite(value.M23) && float.IsFinite(value.M24) && float.IsFinite(value.M31) &&
           float.IsFinite(value.M32) && float.IsFinite(value.M33) && float.IsFinite(value.M34) &&
           float.IsFinite(value.M41) && float.IsFinite(value.M42) && float.IsFinite(value.M43) &&
           float.IsFinite(value.M44);

    private static bool IsFinite(in Vector3 value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    /// <summary>Closest point on AABB to a sphere center, then check the
    /// squared distance against the squared radius. Preferred over a conservative
    /// bounding-box-in-world-space test because it yields tight cluster volumes
    /// without overestimating far-away light coverage.</summary>
    private static bool SphereIntersectsAabb(Vector3 center, float radius, in Aabb box)
    {
        float AxisDist(float v, float lo, float hi)
        {
            if (v < lo) { float d = lo - v; return d * d; }
            if (v > hi) { float d = v - hi; return d * d; }
            return 0f;
        }
        float dist2 =
            AxisDist(center.X, box.Min.X, box.Max.X) +
            AxisDist(center.Y, box.Min.Y, box.Max.Y) +
            AxisDist(center.Z, box.Min.Z, box.Max.Z);
        // The squared comparison avoids a square root. A centre inside the box gives zero and
        // always intersects.
        return dist2 <= radius * radius;
    }

    /// <summary>
    /// The same size the constructor checked against MaxClusterBufferBytes, so it fits in an int.
    /// </summary>
    public int ClusterBufferSize => (ClusterCount + ClusterCount * MaxLightsPerCluster) * sizeof(int);

    /// <summary>Total byte size of the light record buffer for the given maximum.</summary>
    public static int LightBufferSize(int maxLights)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxLights);
        // A 16-byte header plus 48 bytes per record: 256 lights need 12,304 bytes. Overflow
        // throws.
        return checked(16 + maxLights * GpuLight.PackedSize);
    }

    /// <summary>
    /// Pack lights for GPU upload: 16-byte header (count + 3 pad) followed
    /// by exactly <paramref name="maxLights"/> tightly-packed 48-byte light
    /// records. Callers may pass a persistent destination to avoid allocation.
    /// </summary>
    public static int PackLightBuffer(IReadOnlyList<GpuLight> lights,
        int maxLights, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(lights);
        int requiredSize = LightBufferSize(maxLights);
        if (destination.Length < requiredSize)
            throw new ArgumentException(
                $"Light buffer needs {requiredSize} bytes but destination has {destination.Length}.",
                nameof(destination));
        Span<byte> packed = destination[..requiredSize];
        // Zeroes the header padding and every record slot past count.
        packed.Clear();
        // Cluster indices refer to list positions. For those indices to reach a packed record,
        // lights and maxLights must cover every light AssignLights considered.
        int count = Math.Min(lights.Count, maxLights);
        BinaryPrimitives.WriteUInt32LittleEndian(packed, (uint)count);
        for (int i = 0; i < count; i++)
            lights[i].Pack(packed[(16 + i * GpuLight.PackedSize)..]);
        return requiredSize;
    }

    /// <summary>Allocate and pack lights for GPU upload. Prefer reusable-destination
    /// overload for per-frame updates.</summary>
    public static byte[] PackLightBuffer(IReadOnlyList<GpuLight> lights, int maxLights)
    {
        byte[] data = new byte[LightBufferSize(maxLights)];
        PackLightBuffer(lights, maxLights, data);
        return data;
    }

    /// <summary>Pack AssignLights output as per-cluster counts followed by
    /// MaxLightsPerCluster index slots per cluster. Allocates a new array.
    /// </summary>
    public byte[] PackClusterBuffer()
    {
        byte[] data = new byte[ClusterBufferSize];
        PackClusterBuffer(data);
        return data;
    }

    public int PackClusterBuffer(Span<byte> destination)
    {
        int required = ClusterBufferSize;
        if (destination.Length < required)
            throw new ArgumentException(
                $"Cluster buffer needs {required} bytes but destination has {destination.Length}.",
                nameof(destination));
        Span<byte> packed = destination[..required];
        // Unused slots stay zero, which is also a valid light index. Only the count says how many
        // slots are meaningful.
        packed.Clear();
        int countHeader = ClusterCount * sizeof(int);
        for (int c = 0; c < ClusterCount; c++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(packed[(c * sizeof(int))..],
                (uint)_counts[c]);
            // On the default grid the count header is 3456 * 4 = 13,824 bytes, so cluster 1's
            // slots start at 13,824 + 128 = 13,952.
            int indicesBase = countHeader + c * MaxLightsPerCluster * sizeof(int);
            for (int j = 0; j < _counts[c]; j++)
                BinaryPrimitives.WriteUInt32LittleEndian(
                    packed[(indicesBase + j * sizeof(int))..],
                    (uint)_indices[c * MaxLightsPerCluster + j]);
        }
        return required;
    }

    /// <summary>
    /// Pack the matching cluster shader constants. Structure is
    /// <paramref name="cullView"/> (mat4) then <c>Projection</c> (mat4), four
    /// uints <c>DimX, DimY, DimZ, MaxLightsPerCluster</c>, then two IEEE-754 floats
    /// <c>Near, Far</c>. The projection is the one captured by the last
    /// <see cref="BuildClusters(in Matrix4x4, float, float)"/>.
    /// </summary>
    public int PackShaderParams(in Matrix4x4 cullView, Span<byte> destination)
    {
        if (!_hasProjection)
            throw new InvalidOperationException(
                "BuildClusters must establish a projection before packing shader parameters.");
        if (destination.Length < ShaderParamsSize)
            throw new ArgumentException(
                $"Cluster shader parameters need {ShaderParamsSize} bytes but destination has " +
                $"{destination.Length}.",
                nameof(destination));
        Span<byte> packed = destination[..ShaderParamsSize];
        // The data is 64 + 64 + 16 + 8 = 152 bytes. The remaining bytes up to 160 are padding and
        // stay zero.
        packed.Clear();
        // Matrices are copied as raw struct bytes, in M11..M44 order and the machine's byte order.
        // The scalars below are written explicitly little-endian.
        MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in cullView, 1))
            .CopyTo(packed[..64]);
        MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in _projection, 1))
            .CopyTo(packed[64..128]);
        BinaryPrimitives.WriteUInt32LittleEndian(packed[128..], (uint)DimX);
        BinaryPrimitives.WriteUInt32LittleEndian(packed[132..], (uint)DimY);
        BinaryPrimitives.WriteUInt32LittleEndian(packed[136..], (uint)DimZ);
        BinaryPrimitives.WriteUInt32LittleEndian(packed[140..], (uint)MaxLightsPerCluster);
        // These are the resolved near and far, which may come from the matrix rather than from the
        // caller.
        WriteFloat(packed[144..], _near);
        WriteFloat(packed[148..], _far);
        return ShaderParamsSize;
    }

    private static void WriteFloat(Span<byte> destination, float value)
        => BinaryPrimitives.WriteInt32LittleEndian(destination,
            BitConverter.SingleToInt32Bits(value));
}
