/*
 * Draws triangles on the CPU into a row-major packed colour array and a parallel depth array, each
 * holding Width * Height entries. DrawTriangle divides clip positions by W and maps them to pixel
 * space. It culls by the sign of the screen-space area, then walks the clamped bounding box and
 * tests each pixel centre against three edge functions. Pixels that pass a less-or-equal depth
 * test get either the wireframe colour or a perspective-correct colour, optionally passed through
 * Shader. Clear fills both arrays and is what gives the depth test a far value to compare against.
 */
using System;
using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Graphics.Software;

/// <summary>
/// A small, single-threaded, perspective-correct triangle rasterizer. It writes into a
/// 32-bit color buffer and a float depth buffer.
///
/// <para>By default, counter-clockwise winding is treated as front-facing. This is WebGPU's
/// and glTF's default.</para>
/// </summary>
public sealed class SoftwareRasterizer
{
    /// <summary>
    /// Each dimension is at least 1 after the constructor clamps it, and pixel (x, y) is stored at
    /// index y * Width + x in both arrays.
    /// </summary>
    public readonly int Width;
    public readonly int Height;
    /// <summary>
    /// One packed pixel per entry, with red in the low byte up to alpha in the high byte, as built
    /// by Pack.
    /// </summary>
    public readonly uint[] Color;
    /// <summary>
    /// Per-pixel NDC z; a new fragment is kept only when its z is not greater than the stored
    /// value.
    /// </summary>
    public readonly float[] Depth;

    /// <summary>Cull back-facing triangles (clockwise when <see cref="FrontFaceCcw"/>).</summary>
    public bool CullBackface;
    /// <summary>
    /// DrawTriangle compares this with the sign of the screen-space area, where a positive area
    /// counts as counter-clockwise.
    /// </summary>
    public bool FrontFaceCcw = true;

    /// <summary>Optional fragment shader: interpolated UV + vertex color → final color.</summary>
    public Func<Vector2, Vector4, Vector4>? Shader;

    /// <summary>When &gt; 0, draws edges as lines in <see cref="WireColor"/> instead of filling.</summary>
    public float WireframeWidth;
    public Vector4 WireColor = new(1f, 1f, 1f, 1f);

    public struct Vertex
    {
        /// <summary>
        /// Clip-space position; if W is zero or negative, DrawTriangle drops the whole triangle.
        /// </summary>
        public Vector4 Position;
        public Vector4 Color;
        public Vector2 Uv;
    }

    public SoftwareRasterizer(int width, int height)
    {
        // A size below 1 becomes 1, so the arrays are never empty; for example, (0, 480) gives a 1
        // x 480 buffer.
        Width = width < 1 ? 1 : width;
        Height = height < 1 ? 1 : height;
        Color = new uint[Width * Height];
        Depth = new float[Width * Height];
    }

    public void Clear(in Color color, float depth = 1f)
    {
        var packed = Pack(color.R, color.G, color.B, color.A);
        for (var i = 0; i < Color.Length; i++)
        {
            Color[i] = packed;
            Depth[i] = depth;
        }
    }

    /// <summary>Rasterize one triangle given clip-space positions (x,y,z,w) and attributes.</summary>
    public void DrawTriangle(in Vertex va, in Vertex vb, in Vertex vc)
    {
        // The triangle is rejected rather than clipped, which also keeps ToScreen from dividing by
        // a zero or negative W.
        if (va.Position.W <= 0 || vb.Position.W <= 0 || vc.Position.W <= 0)
        {
            return; // behind the near plane — no near clipping in this minimal rasterizer
        }

        ToScreen(va.Position, out var sa, out var ia);
        ToScreen(vb.Position, out var sb, out var ib);
        ToScreen(vc.Position, out var sc, out var ic);

        // Twice the signed screen-space area. The same value later divides every edge value, so
        // near-zero areas are skipped to avoid dividing by almost nothing.
        var area = Edge(sa.X, sa.Y, sb.X, sb.Y, sc.X, sc.Y);
        if (MathF.Abs(area) < 1e-6f)
        {
            return;
        }
        var ccw = area > 0f;
        var frontFacing = ccw == FrontFaceCcw;
        if (CullBackface && !frontFacing)
        {
            return;
        }

        // The bounding box is rounded outward and clamped to the buffer; a triangle entirely off
        // screen gives minX > maxX or minY > maxY, so the loops never run.
        var minX = Math.Max(0, (int)MathF.Floor(MathF.Min(sa.X, MathF.Min(sb.X, sc.X))));
        var maxX = Math.Min(Width - 1, (int)MathF.Ceiling(MathF.Max(sa.X, MathF.Max(sb.X, sc.X))));
        var minY = Math.Max(0, (int)MathF.Floor(MathF.Min(sa.Y, MathF.Min(sb.Y, sc.Y))));
        var maxY = Math.Min(Height - 1, (int)MathF.Ceiling(MathF.Max(sa.Y, MathF.Max(sb.Y, sc.Y))));

        var iw0 = 1f / ia;
        var iw1 = 1f / ib;
        var iw2 = 1f / ic;

        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var px = x + 0.5f;
                var py = y + 0.5f;

                var e12 = Edge(sb.X, sb.Y, sc.X, sc.Y, px, py);
                var e20 = Edge(sc.X, sc.Y, sa.X, sa.Y, px, py);
                var e01 = Edge(sa.X, sa.Y, sb.X, sb.Y, px, py);

                // Both sign patterns count as inside, so either winding fills when culling is off;
                // because zero is included, pixels exactly on a shared edge are drawn by both
                // triangles.
                var insideCcw = e12 >= 0 && e20 >= 0 && e01 >= 0;
                var insideCw = e12 <= 0 && e20 <= 0 && e01 <= 0;
                if (!insideCcw && !insideCw)
                {
                    continue;
                }

                // The three edge values sum to area, so after dividing, the weights sum to 1 for
                // either winding; at vertex a, for example, e20 and e01 are 0 and l0 is 1.
                var l0 = e12 / area; // weight of vertex a
                var l1 = e20 / area; // weight of vertex b
                var l2 = e01 / area; // weight of vertex c

                // NDC z is affine in screen space, so plain barycentric weights are enough here
                // without the 1/W correction.
                var z = l0 * sa.Z + l1 * sb.Z + l2 * sc.Z;
                var index = y * Width + x;
                // Equal depth passes. Until Clear runs the array holds zeros, so only fragments
                // with z <= 0 pass.
                if (z > Depth[index])
                {
                    continue;
                }

                if (WireframeWidth > 0f)
                {
                    // The smallest weight measures distance to the nearest edge in barycentric
                    // units, not pixels; with 0.05, a pixel is drawn only within 5% of the way
                    // from an edge toward the opposite vertex, and other pixels leave colour and
                    // depth untouched.
                    var edge = MathF.Min(l0, MathF.Min(l1, l2));
                    if (edge > WireframeWidth)
                    {
                        continue;
                    }
                    Color[index] = Pack(WireColor.X, WireColor.Y, WireColor.Z, WireColor.W);
                    Depth[index] = z;
                    continue;
                }

                // Perspective-correct interpolation.
                var invW = l0 * iw0 + l1 * iw1 + l2 * iw2;
                var interpColor = (l0 * va.Color * iw0 + l1 * vb.Color * iw1 + l2 * vc.Color * iw2) / invW;

                Vector4 final = interpColor;
                if (Shader is not null)
                {
                    var uv = (l0 * va.Uv * iw0 + l1 * vb.Uv * iw1 + l2 * vc.Uv * iw2) / invW;
                    final = Shader(uv, interpColor);
                }

                Color[index] = Pack(final.X, final.Y, final.Z, final.W);
                Depth[index] = z;
            }
        }
    }

    /// <summary>Read back a pixel as a <see cref="Color"/> — round-trip of the 32-bit pack.</summary>
    public Color ColorAt(int x, int y)
    {
        // x and y are not checked against Width and Height individually; only the resulting flat
        // index has to fall inside the array.
        var p = Color[y * Width + x];
        return new Color(
            (p & 0xFFu) / 255f,
            ((p >> 8) & 0xFFu) / 255f,
            ((p >> 16) & 0xFFu) / 255f,
            ((p >> 24) & 0xFFu) / 255f);
    }

    private void ToScreen(Vector4 clip, out Vector3 screen, out float w)
    {
        w = clip.W;
        var ndcX = clip.X / w;
        var ndcY = clip.Y / w;
        var ndcZ = clip.Z / w;
        // NDC -1..1 maps to 0..Width and 0..Height, with Y flipped so that NDC +1 is the top row;
        // for example, ndcX 0 gives Width / 2.
        screen = new Vector3(
            (ndcX * 0.5f + 0.5f) * Width,
            (1f - (ndcY * 0.5f + 0.5f)) * Height,
            ndcZ);
    }

    /// <summary>
    /// Cross product of (p - a) and (b - a); its sign tells which side of line ab the point p lies
    /// on, and its magnitude is twice the area of triangle a, b, p.
    /// </summary>
    private static float Edge(float ax, float ay, float bx, float by, float px, float py) =>
        (px - ax) * (by - ay) - (py - ay) * (bx - ax);

    private static uint Pack(float r, float g, float b, float a) =>
        (uint)(Sat(r) | (Sat(g) << 8) | (Sat(b) << 16) | (Sat(a) << 24));

    /// <summary>
    /// Scales 0..1 to 0..255 with rounding, then clamps; 0.5 gives 128, -0.2 truncates to -50 and
    /// clamps to 0, and 1.5 gives 383, which clamps to 255.
    /// </summary>
    private static int Sat(float v)
    {
        var i = (int)(v * 255f + 0.5f);
        return i < 0 ? 0 : i > 255 ? 255 : i;
    }
}
