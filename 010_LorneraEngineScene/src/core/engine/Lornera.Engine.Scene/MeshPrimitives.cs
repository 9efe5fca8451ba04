using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>CPU-side vertex layout matching the engine's mesh pipeline:
/// position (Float3) at offset 0, normal (Float3) at 12, uv (Float2) at 24. Total 32 bytes.</summary>
public struct MeshVertex
{
    /// <summary>
    /// Field order fixes the byte layout that VertexLayout describes and that Build reinterprets,
    /// so reordering or adding fields breaks both.
    /// </summary>
    public float Px, Py, Pz;
    public float Nx, Ny, Nz;
    public float U, V;

    public MeshVertex(float px, float py, float pz, float nx, float ny, float nz, float u, float v)
    {
        Px = px; Py = py; Pz = pz;
        Nx = nx; Ny = ny; Nz = nz;
        U = u; V = v;
    }
}

/// <summary>Procedural primitives — cube, plane, cylinder, cone, UV-sphere and capsule — packed
/// in the engine's standard mesh layout so they can be drawn through the same shader pipeline as
/// any other <see cref="Mesh"/>. All positions are object-space: cube/sphere/cylinder/cone/capsule
/// centred at origin, the plane lying flat in XZ at y = 0 facing +Y.</summary>
public static class MeshPrimitives
{
    /// <summary>Vertex layout shared by every primitive: position/normal/uv.</summary>
    public static VertexBufferLayout VertexLayout => new(
        stride: 32,
        attributes: new[]
        {
            new VertexAttribute(0, VertexFormat.Float3, 0),    // position
            new VertexAttribute(1, VertexFormat.Float3, 12),   // normal
            new VertexAttribute(2, VertexFormat.Float2, 24),   // uv
        },
        perInstance: false);

    /// <summary>Per-instance attributes (location 3..6) for instanced draws. Each instance
    /// carries a column-major <c>Matrix4x4</c> (4 Float4 columns at offsets 0/16/32/48)
    /// = 64 bytes per instance.</summary>
    public static VertexBufferLayout InstanceLayout => new(
        stride: 64,
        attributes: new[]
        {
            new VertexAttribute(3, VertexFormat.Float4, 0),    // world col0
            new VertexAttribute(4, VertexFormat.Float4, 16),   // world col1
            new VertexAttribute(5, VertexFormat.Float4, 32),   // world col2
            new VertexAttribute(6, VertexFormat.Float4, 48),   // world col3 (translation)
        },
        perInstance: true);

    /// <summary>
    /// Edge length is size, so the cube spans ±size/2 on each axis. Each face has its own four
    /// vertices, which gives it a flat normal and its own 0..1 UV square.
    /// </summary>
    public static Mesh Cube(IGraphicsDevice device, float size = 1f)
    {
        float h = size * 0.5f;

        // 6 faces × 4 verts × quad (2 tris) = 24 verts, 36 indices.
        // For each face we author a counter-clockwise quad in object space, with normals
        // pointing outward. Face order: +Z, -Z, +X, -X, +Y, -Y.
        var v = new List<MeshVertex>(24);
        var idx = new List<ushort>(36);

        // For every face below, triangles (a,b,c) and (a,c,d) are wound so that (b−a)×(c−a) points
        // along n.
        void Face(Vector3Local n,
                  Vector3Local a, Vector3Local b, Vector3Local c, Vector3Local d)
        {
            // Indices are taken relative to the vertex count on entry, so faces can be appended in
            // any order.
            ushort start = (ushort)v.Count;
            v.Add(new MeshVertex(a.X, a.Y, a.Z, n.X, n.Y, n.Z, 0, 0));
            v.Add(new MeshVertex(b.X, b.Y, b.Z, n.X, n.Y, n.Z, 1, 0));
            v.Add(new MeshVertex(c.X, c.Y, c.Z, n.X, n.Y, n.Z, 1, 1));
            v.Add(new MeshVertex(d.X, d.Y, d.Z, n.X, n.Y, n.Z, 0, 1));
            idx.Add(start); idx.Add((ushort)(start + 1)); idx.Add((ushort)(start + 2));
            idx.Add(start); idx.Add((ushort)(start + 2)); idx.Add((ushort)(start + 3));
        }

        // +Z
        Face(new Vector3Local(0, 0, 1),
            new Vector3Local(-h, -h, h), new Vector3Local(h, -h, h),
            new Vector3Local(h, h, h), new Vector3Local(-h, h, h));
        // -Z
        Face(new Vector3Local(0, 0, -1),
            new Vector3Local(h, -h, -h), new Vector3Local(-h, -h, -h),
            new Vector3Local(-h, h, -h), new Vector3Local(h, h, -h));
        // +X
        Face(new Vector3Local(1, 0, 0),
            new Vector3Local(h, -h, h), new Vector3Local(h, -h, -h),
            new Vector3Local(h, h, -h), new Vector3Local(h, h, h));
        // -X
        Face(new Vector3Local(-1, 0, 0),
            new Vector3Local(-h, -h, -h), new Vector3Local(-h, -h, h),
            new Vector3Local(-h, h, h), new Vector3Local(-h, h, -h));
        // +Y
        Face(new Vector3Local(0, 1, 0),
            new Vector3Local(-h, h, h), new Vector3Local(h, h, h),
            new Vector3Local(h, h, -h), new Vector3Local(-h, h, -h));
        // -Y
        Face(new Vector3Local(0, -1, 0),
            new Vector3Local(-h, -h, -h), new Vector3Local(h, -h, -h),
            new Vector3Local(h, -h, h), new Vector3Local(-h, -h, h));

        return Build(device, v.ToArray(), idx.ToArray(), "cube");
    }

    public static Mesh Plane(IGraphicsDevice device, float size = 1f)
    {
        // Single quad on XZ, normal +Y. Two triangles, 4 verts.
        float h = size * 0.5f;
        var verts = new[]
        {
            new MeshVertex(-h, 0, -h, 0, 1, 0, 0, 0),
            new MeshVertex( h, 0, -h, 0, 1, 0, 1, 0),
            new MeshVertex( h, 0,  h, 0, 1, 0, 1, 1),
            new MeshVertex(-h, 0,  h, 0, 1, 0, 0, 1),
        };
        // The order 0,2,1 makes (v2−v0)×(v1−v0) point along +Y, the same outward winding as the
        // cube faces.
        var indices = new ushort[] { 0, 2, 1, 0, 3, 2 };
        return Build(device, verts, indices, "plane");
    }

    public static Mesh Cylinder(IGraphicsDevice device, float radius = 0.5f,
                                float height = 1f, int segments = 24)
    {
        // Fewer than 3 segments cannot enclose an area. The clamp also keeps the divisions by
        // segments finite.
        segments = Math.Max(3, segments);
        float halfH = height * 0.5f;

        // Capacity is a side ring of (segments+1)·2 plus two caps of segments+2 each. Indices are
        // 6 per side quad plus 3 per triangle on each cap, 12·segments in all.
        var verts = new List<MeshVertex>((segments + 1) * 2 + (segments + 2) * 2);
        var indices = new List<ushort>(segments * 12);

        // Side wall: ring of (top, bottom) verts with radial normals so the silhouette stays
        // smooth across edges. Texture U wraps the segments so the side texture isn't
        // mirrored on the back.
        ushort sideStart = (ushort)verts.Count;
        // The loop includes segments, so the last column repeats the first position with U = 1
        // rather than reusing column 0 with U = 0.
        for (int i = 0; i <= segments; i++)
        {
            float u = (float)i / segments;
            float a = u * MathF.PI * 2f;
            float cx = MathF.Cos(a), cz = MathF.Sin(a);
            verts.Add(new MeshVertex(cx * radius, +halfH, cz * radius, cx, 0, cz, u, 0));
            verts.Add(new MeshVertex(cx * radius, -halfH, cz * radius, cx, 0, cz, u, 1));
        }
        for (int i = 0; i < segments; i++)
        {
            ushort top0 = (ushort)(sideStart + i * 2);
            ushort bot0 = (ushort)(top0 + 1);
            ushort top1 = (ushort)(top0 + 2);
            ushort bot1 = (ushort)(top0 + 3);
            // Both triangles face outward. For the first segment, (bot1−top0)×(bot0−top0) points
            // along +X.
            indices.Add(top0); indices.Add(bot1); indices.Add(bot0);
            indices.Add(top0); indices.Add(top1); indices.Add(bot1);
        }

        AddCap(verts, indices, radius, +halfH, segments, top: true);
        AddCap(verts, indices, radius, -halfH, segments, top: false);

        return Build(device, verts.ToArray(), indices.ToArray(), "cylinder");
    }

    public static Mesh Cone(IGraphicsDevice device, float radius = 0.5f,
                            float height = 1f, int segments = 24)
    {
        segments = Math.Max(3, segments);
        float halfH = height * 0.5f;

        // Capacity is three vertices per side triangle plus segments+2 for the base cap. The
        // default 24 segments give 98 vertices.
        var verts = new List<MeshVertex>(segments * 3 + segments + 2);
        var indices = new List<ushort>(segments * 6);

        // Side wall: per-segment triangle from apex to base edge with faceted normals.
        // Each segment is its own triangle so the silhouette stays sharp.
        Vector3 apex = new(0, +halfH, 0);
        for (int i = 0; i < segments; i++)
        {
            float a0 = (float)i / segments * MathF.PI * 2f;
            float a1 = (float)(i + 1) / segments * MathF.PI * 2f;
            Vector3 p0 = new(MathF.Cos(a0) * radius, -halfH, MathF.Sin(a0) * radius);
            Vector3 p1 = new(MathF.Cos(a1) * radius, -halfH, MathF.Sin(a1) * radius);
            // Cross(p1−apex, p0−apex) is the same product that the index order apex, p1, p0 below
            // produces, so the stored normal and the front face agree.
            Vector3 n  = Vector3.Normalize(Vector3.Cross(p1 - apex, p0 - apex));
            ushort start = (ushort)verts.Count;
            verts.Add(new MeshVertex(apex.X,    apex.Y,    apex.Z,    n.X, n.Y, n.Z, 0.5f, 0f));
            verts.Add(new MeshVertex(p0.X, p0.Y, p0.Z, n.X, n.Y, n.Z, (float)i / segments, 1f));
            verts.Add(new MeshVertex(p1.X, p1.Y, p1.Z, n.X, n.Y, n.Z, (float)(i + 1) / segments, 1f));
            indices.Add(start); indices.Add((ushort)(start + 2)); indices.Add((ushort)(start + 1));
        }
        AddCap(verts, indices, radius, -halfH, segments, top: false);

        return Build(device, verts.ToArray(), indices.ToArray(), "cone");
    }

    public static Mesh Sphere(IGraphicsDevice device, float radius = 0.5f,
                              int stacks = 16, int slices = 24)
    {
        stacks = Math.Max(2, stacks);
        slices = Math.Max(3, slices);

        // The vertex count (stacks+1)·(slices+1) must stay within 65,536 for the 16-bit indices.
        // The defaults give 17·25 = 425.
        var verts = new List<MeshVertex>((stacks + 1) * (slices + 1));
        var indices = new List<ushort>(stacks * slices * 6);

        // Standard UV-sphere: walk latitude rings, longitude in slice steps. Normals are
        // the unit position offsets from the centre — exact for a sphere. The seam (at +X)
        // gets duplicated vertices because we author the ring as slices+1 entries with the
        // same angle at both ends, so U can run from 0 to 1 without wrapping.
        for (int t = 0; t <= stacks; t++)
        {
            // At t = 0 and at t = stacks, ringR is 0, so every vertex in those rows sits on the
            // pole. As a result, one triangle of each quad in the first and last bands has zero
            // area.
            float tv = (float)t / stacks;
            float phi = tv * MathF.PI;                  // 0 .. π  (top to bottom)
            float y = MathF.Cos(phi);
            float ringR = MathF.Sin(phi);
            for (int s = 0; s <= slices; s++)
            {
                float su = (float)s / slices;
                float theta = su * MathF.PI * 2f;
                float x = ringR * MathF.Cos(theta);
                float z = ringR * MathF.Sin(theta);
                verts.Add(new MeshVertex(x * radius, y * radius, z * radius, x, y, z, su, tv));
            }
        }

        // row is the number of vertices per ring, so a + row is the same slice one ring further
        // down.
        int row = slices + 1;
        for (int t = 0; t < stacks; t++)
        {
            for (int s = 0; s < slices; s++)
            {
                ushort a = (ushort)(t * row + s);
                ushort b = (ushort)(a + row);
                indices.Add(a); indices.Add((ushort)(a + 1)); indices.Add(b);
                indices.Add((ushort)(a + 1)); indices.Add((ushort)(b + 1)); indices.Add(b);
            }
        }

        return Build(device, verts.ToArray(), indices.ToArray(), "sphere");
    }

    /// <summary>
    /// height covers only the straight section. The hemispheres add a radius at each end, so the
    /// capsule spans height + 2·radius along Y.
    /// </summary>
    public static Mesh Capsule(IGraphicsDevice device, float radius = 0.5f,
                               float height = 1f, int segments = 24, int rings = 8)
    {
        segments = Math.Max(3, segments);
        rings = Math.Max(2, rings);
        float halfH = height * 0.5f;

        var verts = new List<MeshVertex>();
        void Ring(float lat, float yCenter, float vCoord)
        {
            // Hemispherical ring at latitude `lat` ∈ [-π/2, π/2]; rings shifted by ±halfH.
            float cosLat = MathF.Cos(lat), sinLat = MathF.Sin(lat);
            for (int s = 0; s <= segments; s++)
            {
                float su = (float)s / segments;
                float theta = su * MathF.PI * 2f;
                float nx = cosLat * MathF.Cos(theta);
                float nz = cosLat * MathF.Sin(theta);
                float ny = sinLat;
                verts.Add(new MeshVertex(nx * radius, yCenter + sinLat * radius, nz * radius,
                    nx, ny, nz, su, vCoord));
            }
        }

        // Upper hemisphere rings then lower hemisphere rings; the two equator rings are
        // joined by the cylinder wall. Total rings = 2*(rings+1).
        var indices = new List<ushort>();
        int rowsTotal = 0;
        for (int i = 0; i <= rings; i++)
        {
            // The upper rings run from the pole (lat π/2) down to the equator with V from 0 to
            // 0.5. The lower loop continues from the equator to the bottom pole with V from 0.5 to
            // 1.
            float lat = (MathF.PI / 2f) * (1f - (float)i / rings);
            Ring(lat, halfH, (float)i / (rings * 2));
            rowsTotal++;
        }
        for (int i = 0; i <= rings; i++)
        {
            float lat = -(MathF.PI / 2f) * i / rings;
            Ring(lat, -halfH, 0.5f + (float)i / (rings * 2));
            rowsTotal++;
        }

        // With the defaults there are 18 rows of 25 vertices, 450 in all, which is well inside the
        // 16-bit index range.
        int row = segments + 1;
        // Consecutive rows are stitched with no special case, so the band between the last upper
        // ring and the first lower ring, both at lat 0, becomes the straight wall.
        for (int t = 0; t < rowsTotal - 1; t++)
        {
            for (int s = 0; s < segments; s++)
            {
                ushort a = (ushort)(t * row + s);
                ushort b = (ushort)(a + row);
                indices.Add(a); indices.Add((ushort)(a + 1)); indices.Add(b);
                indices.Add((ushort)(a + 1)); indices.Add((ushort)(b + 1)); indices.Add(b);
            }
        }

        return Build(device, verts.ToArray(), indices.ToArray(), "capsule");
    }

    private static void AddCap(List<MeshVertex> v, List<ushort> idx,
                               float radius, float y, int segments, bool top)
    {
        // Fan triangulation from the cap centre. Normals are ±Y so the cap reads as flat
        // even though it shares its rim with the side wall (which has radial normals).
        float ny = top ? 1f : -1f;
        // The rim is emitted segments+1 times, so the last fan triangle can use centerIdx + 1 +
        // segments without wrapping back.
        ushort centerIdx = (ushort)v.Count;
        v.Add(new MeshVertex(0, y, 0, 0, ny, 0, 0.5f, 0.5f));
        for (int i = 0; i <= segments; i++)
        {
            float a = (float)i / segments * MathF.PI * 2f;
            float cx = MathF.Cos(a), cz = MathF.Sin(a);
            // UV maps the disc onto the 0..1 square, centred at (0.5, 0.5) with the rim touching
            // each edge.
            v.Add(new MeshVertex(cx * radius, y, cz * radius, 0, ny, 0,
                0.5f + cx * 0.5f, 0.5f + cz * 0.5f));
        }
        for (int i = 0; i < segments; i++)
        {
            ushort r0 = (ushort)(centerIdx + 1 + i);
            ushort r1 = (ushort)(centerIdx + 2 + i);
            // Winding matters: top cap's normal is +Y so the front face points up,
            // bottom cap's normal is -Y so we flip the order.
            if (top) { idx.Add(centerIdx); idx.Add(r1); idx.Add(r0); }
            else     { idx.Add(centerIdx); idx.Add(r0); idx.Add(r1); }
        }
    }

    internal static Mesh Build(IGraphicsDevice device, MeshVertex[] verts, ushort[] indices, string label)
    {
        // AsBytes reinterprets the vertex array in memory order, which is why the MeshVertex field
        // order must match VertexLayout.
        var vbBytes = MemoryMarshal.AsBytes(verts.AsSpan()).ToArray();   // 32B stride, no pad
        var ibBytes = MemoryMarshal.AsBytes(indices.AsSpan()).ToArray();
        var mesh = Mesh.Create(device, vbBytes, verts.Length, VertexLayout,
                               ibBytes, indices.Length, IndexFormat.UInt16, label);

        // Tight local bounds so frustum culling can use the real geometry.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        // min and max start at the opposite extremes, so the first vertex sets both of them.
        foreach (ref readonly MeshVertex pv in verts.AsSpan())
        {
            min = Vector3.Min(min, new(pv.Px, pv.Py, pv.Pz));
            max = Vector3.Max(max, new(pv.Px, pv.Py, pv.Pz));
        }
        // With no vertices, min and max keep their start values, so Bounds is not assigned.
        if (verts.Length > 0) mesh.Bounds = new Aabb(min, max);
        return mesh;
    }

    /// <summary>Tiny vector helper for cube face authoring. Avoids dragging in
    /// <see cref="Vector3"/> for ~6×4 vertex literals where the .X/.Y/.Z names already
    /// communicate semantics.</summary>
    private readonly struct Vector3Local
    {
        public readonly float X, Y, Z;
        public Vector3Local(float x, float y, float z) { X = x; Y = y; Z = z; }
    }
}
