using System;
using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene.Render3D;

/// <summary>
/// Pure cascaded-shadow math, no GPU dependency so it is unit-tested without a device. A cascade is a
/// directional light orthographic projection looking down the light direction across the camera
/// sub-frustum, plus the partition of the near..far range into <c>count</c> slices.
/// <para>
/// Matrix convention: model-form - <c>Matrix = view * proj</c>, row-vector multiplication
/// (<c>Vector4.Transform(v, m)</c>), NDC z in 0..1. Non-shimmering cascades come from padding each
/// ortho box by one texel and snapping the projected origin to the texel grid, which eliminates
/// sub-texel camera motion.
/// </para>
/// </summary>
public static class ShadowCascades
{
    /// <summary>
    /// Returns <c>count</c> logarithmic-uniform view-space boundaries between <paramref name="near"/> and
    /// <paramref name="far"/>, biased by <paramref name="lambda"/>: <c>lambda = 1</c> is pure log-uniform
    /// (dense near the camera), <c>lambda = 0</c> is pure linear, <c>0.5</c> (the default) the classic
    /// blend.
    /// <para>
    /// A literal <c>log(0)</c> near boundary would propagate NaN through every downstream matrix, so
    /// <c>near &lt;= 0</c> or NaN is interpreted as a small positive near plane (0.001 m).
    /// </para>
    /// </summary>
    public static float[] SplitDistances(int count, float near, float far, float lambda = 0.5f)
    {
        // A count below 1 is raised to 1, so one boundary at far is always returned.
        if (count < 1)
        {
            count = 1;
        }

        var boundaries = new float[count];
        SplitDistances(count, near, far, lambda, boundaries.AsSpan());
        return boundaries;
    }

    /// <summary>Allocation-free split boundaries. <paramref name="destination"/> must hold
    /// <paramref name="count"/> entries; formulas and guards
    /// match the array overload. <see cref="SplitDistances(int, float, float, float)"/> delegates here
    /// writing a temporary array, so the two are numerically identical.</summary>
    public static void SplitDistances(int count, float near, float far, float lambda, Span<float> destination)
    {
        if (count < 1)
        {
            count = 1;
        }
        // Checked after the count clamp, so a count of 0 still needs one entry.
        if (destination.Length < count)
        {
            throw new ArgumentException($"At least {count} destination entries are required.", nameof(destination));
        }

        if (!float.IsFinite(near) || near <= 0)
        {
            near = 0.001f;
        }

        // near advanced by count ULPs: the smallest far that leaves room for count strictly
        // increasing floats above near.
        float smallestNearSplit = near;
        for (int i = 0; i < count; i++)
        {
            smallestNearSplit = MathF.BitIncrement(smallestNearSplit);
        }
        // A near close to float.MaxValue overflows to infinity when stepped, so the search
        // restarts from 0.001.
        if (!float.IsFinite(smallestNearSplit))
        {
            near = 0.001f;
            smallestNearSplit = near;
            for (int i = 0; i < count; i++)
            {
                smallestNearSplit = MathF.BitIncrement(smallestNearSplit);
            }
        }
        // An invalid far, or one too close to near, becomes near + 1 (computed in double). For
        // example, near 0.1 with far 0.05 gives far 1.1. If near + 1 exceeds the float range, far
        // becomes the smallest far that still fits.
        if (!float.IsFinite(far) || far < smallestNearSplit)
        {
            double tentativeFar = near + 1.0;
            far = tentativeFar <= float.MaxValue ? (float)tentativeFar : smallestNearSplit;
            if (far < smallestNearSplit)
            {
                far = smallestNearSplit;
            }
        }

        if (!float.IsFinite(lambda))
        {
            lambda = 0.5f;
        }
        // Values outside 0..1 would extrapolate past the log and linear curves.
        lambda = Math.Clamp(lambda, 0f, 1f);

        // Logs are taken in double to keep precision over very wide near..far ranges.
        double logNear = Math.Log(near);
        double logFar = Math.Log(far);
        double logSpan = logFar - logNear;

        for (int i = 1; i <= count; i++)
        {
            // For count 4, p is 0.25, 0.5, 0.75, 1.
            float p = (float)i / count;

            // Logarithmic and uniform boundaries between near and far, weighted by lambda.
            double log = Math.Exp(logNear + logSpan * p);
            double uni = near + ((double)far - near) * p;
            // Example with near 1, far 100, count 2, lambda 0.5. At i=1, log = 10 and uni = 50.5,
            // so the boundary is 30.25. At i=2 the boundary is 100.
            double value = lambda * log + (1f - lambda) * uni;

            // Clamped in double before the float cast, so the cast cannot overflow.
            destination[i - 1] = value <= near ? near : value >= far ? far : (float)value;
        }

        // Exp(Log(far)) can differ from far by rounding.
        destination[count - 1] = far; // pin the far end exactly

        // The float cast can land two slices on the same boundary (e.g. huge near/far ranges where
        // lambda*log ~ 0, or pure-linear lambda=0 split where successive uni differ only past float
        // epsilon). Cascades require strict monotonicity, so walk backwards from far and force each slice
        // to sit strictly less than the one above; then walk forwards as a final guard against any far
        // pinning.
        for (int i = count - 2; i >= 0; i--)
        {
            float maxPrev = MathF.BitDecrement(destination[i + 1]);
            if (destination[i] > maxPrev)
            {
                destination[i] = maxPrev;
            }
        }

        // far was raised to at least count ULPs above near, so this pass has room for count
        // distinct values above near.
        float floor = near;
        for (int i = 0; i < count; i++)
        {
            if (destination[i] <= floor)
            {
                destination[i] = MathF.BitIncrement(floor);
            }

            floor = destination[i];
        }
    }

    /// <summary>Eight world-space corners of a clip frustum (4 near + 4 far),
    /// produced by transforming the eight NDC cube corners through
    /// <paramref name="invViewProj"/>. Layout:
    /// indices 0–3 are the near plane corners (bottom-left, bottom-right, top-right,
    /// top-left), indices 4–7 the far plane corners in the same order. Row-vector convention
    /// (<c>Vector4.Transform</c>); throws <see cref="ArgumentException"/> on a non-finite or near-zero-w
    /// transformed corner.</summary>
    public static unsafe void FrustumCorners(Matrix4x4 invViewProj, Span<Vector3> corners8)
    {
        if (corners8.Length < 8)
        {
            throw new ArgumentException("Eight output corners are required.", nameof(corners8));
        }

        // NDC cube corners in D3D/Vulkan convention (x,y in -1..1, z in 0..1).
        Vector3* ndc = stackalloc Vector3[8];
        // The order must match the layout SliceCorners relies on: corner k and corner k+4 form one
        // near-to-far edge.
        ndc[0] = new(-1f, -1f, 0f);
        ndc[1] = new(1f, -1f, 0f);
        ndc[2] = new(1f, 1f, 0f);
        ndc[3] = new(-1f, 1f, 0f);
        ndc[4] = new(-1f, -1f, 1f);
        ndc[5] = new(1f, -1f, 1f);
        ndc[6] = new(1f, 1f, 1f);
        ndc[7] = new(-1f, 1f, 1f);
        ReadOnlySpan<Vector3> ndcCorners = new(ndc, 8);

        for (int i = 0; i < 8; i++)
        {
            Vector4 c = Vector4.Transform(new Vector4(ndcCorners[i], 1f), invViewProj);
            // Dividing by a near-zero w would give huge or infinite corners that poison every
            // cascade fit.
            if (!float.IsFinite(c.X) || !float.IsFinite(c.Y) || !float.IsFinite(c.Z) || !float.IsFinite(c.W) ||
                MathF.Abs(c.W) < 1e-8f)
            {
                throw new ArgumentException("The inverse view-projection does not produce a finite frustum.", nameof(invViewProj));
            }
            // Perspective divide back to world space.
            corners8[i] = new Vector3(c.X, c.Y, c.Z) / c.W;
        }
    }

    /// <summary>Returns the world-space corners of the slice between
    /// <paramref name="nearFrac"/> and <paramref name="farFrac"/> (each 0..1, sorted) of a camera
    /// frustum described by <paramref name="frustum8"/>. Output: 8 corners in same layout.</summary>
    public static void SliceCorners(
        ReadOnlySpan<Vector3> frustum8,
        float nearFrac,
        float farFrac,
        Span<Vector3> out8)
    {
        if (frustum8.Length < 8)
        {
            throw new ArgumentException("Eight frustum corners are required.", nameof(frustum8));
        }
        if (out8.Length < 8)
        {
            throw new ArgumentException("Eight output corners are required.", nameof(out8));
        }
        if (!float.IsFinite(nearFrac))
        {
            nearFrac = 0f;
        }
        if (!float.IsFinite(farFrac))
        {
            farFrac = 1f;
        }
        nearFrac = Math.Clamp(nearFrac, 0f, 1f);
        // farFrac is at least nearFrac, so a slice is never inverted. Equal fractions give a flat
        // slice, which FitOrthoToCorners widens.
        farFrac = Math.Clamp(farFrac, nearFrac, 1f);

        for (int k = 0; k < 4; k++)
        {
            // The fraction is a linear distance along each world-space edge, not an NDC depth.
            Vector3 edge = frustum8[k + 4] - frustum8[k];
            out8[k] = frustum8[k] + (edge * nearFrac);
            out8[k + 4] = frustum8[k] + (edge * farFrac);
        }
    }

    /// <summary>
    /// Fits a directional orthographic <c>lightVP</c> to the given world-space corners, sealed against
    /// shimmering by:
    /// <list type="bullet"><item>axis-aligning the box in light space (corner min/max in <c>lightView</c>);</item><item>
    /// padding the XY extent by one texel and snapping the projected origin to the texel grid when
    /// <paramref name="shadowMapResolution"/> is positive (eliminates sub-texel pan under camera
    /// motion);</item><item>adding 1 m of depth margin on both ends, with near pulled back further by
    /// <paramref name="casterPullBack"/>;</item><item>expanding degenerate (flat) extents on any axis
    /// (e.g. looking straight down).</item></list>
    /// </summary>
    /// <param name="casterPullBack">How far behind the slice's near plane the orthographic near plane
    /// extends, capturing off-screen casters between the slice and the light. Default 0; negative or
    /// non-finite values are treated as 0.</param>
    public static Matrix4x4 FitOrthoToCorners(
        Vector3 lightDirection,
        ReadOnlySpan<Vector3> corners,
        int shadowMapResolution = 0,
        float casterPullBack = 0f)
    {
        if (corners.IsEmpty)
        {
            throw new ArgumentException("At least one corner is required.", nameof(corners));
        }

        // Centroid of corners defines the light-view origin (so the box is centred on the frustum slice).
        double cx = 0, cy = 0, cz = 0;
        for (int i = 0; i < corners.Length; i++)
        {
            if (!IsFinite(corners[i]))
            {
                throw new ArgumentException("Corners must be finite.", nameof(corners));
            }
            // Sums are accumulated in double, so large world coordinates over many corners lose
            // less precision.
            cx += corners[i].X;
            cy += corners[i].Y;
            cz += corners[i].Z;
        }

        Vector3 centroid = new(
            (float)(cx / corners.Length),
            (float)(cy / corners.Length),
            (float)(cz / corners.Length));

        Vector3 lightDirNorm = IsFinite(lightDirection) && lightDirection.LengthSquared() > 1e-8f
            ? Vector3.Normalize(lightDirection)
            : -Vector3.UnitY; // fallback to sun-from-above
        // CreateLookAt needs an up vector that is not parallel to the view direction, so a light
        // that is nearly vertical uses X.
        Vector3 up = MathF.Abs(lightDirNorm.Y) > 0.99f ? Vector3.UnitX : Vector3.UnitY;

        // Light view: looks from centroid - lightDir, along lightDir.
        Matrix4x4 lightView = Matrix4x4.CreateLookAt(centroid - lightDirNorm, centroid, up);

        // Corner min/max in light space.
        Vector3 lightMin = new(float.MaxValue);
        Vector3 lightMax = new(float.MinValue);
        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 lv = Vector3.Transform(corners[i], lightView);
            lightMin = Vector3.Min(lightMin, lv);
            lightMax = Vector3.Max(lightMax, lv);
        }

        // Expand a degenerate (flat) box on any axis to keep the matrix finite.
        ExpandDegenerate(ref lightMin.X, ref lightMax.X, 1e-3f);
        ExpandDegenerate(ref lightMin.Y, ref lightMax.Y, 1e-3f);
        ExpandDegenerate(ref lightMin.Z, ref lightMax.Z, 1e-3f);

        // Pad the XY extent by one texel on each side so the snapped box still covers the slice.
        if (shadowMapResolution > 0)
        {
            // One texel in world units. For example, a 20 m extent at 2048 texels pads about
            // 0.0098 m on each side.
            float texelWorld = (lightMax.X - lightMin.X) / shadowMapResolution;
            float texelWorldY = (lightMax.Y - lightMin.Y) / shadowMapResolution;
            lightMin.X -= texelWorld;
            lightMax.X += texelWorld;
            lightMin.Y -= texelWorldY;
            lightMax.Y += texelWorldY;
        }

        // Near/far bracket the light-space depth range with 1 m of margin; near is pulled back further by
        // casterPullBack (clamped non-negative) so off-screen casters toward the light still rasterise.
        if (!float.IsFinite(casterPullBack) || casterPullBack < 0)
        {
            casterPullBack = 0f;
        }
        // CreateLookAt is right-handed and looks down -Z, so points in front have negative z. Near
        // and far are therefore -maxZ and -minZ. For example, z from -30 to -10 gives near 9 -
        // casterPullBack and far 31.
        Matrix4x4 ortho = Matrix4x4.CreateOrthographicOffCenter(
            lightMin.X,
            lightMax.X,
            lightMin.Y,
            lightMax.Y,
            -lightMax.Z - 1f - casterPullBack,
            -lightMin.Z + 1f);

        // Row-vector convention: the view transform applies first, then the ortho projection.
        Matrix4x4 lightViewProj = lightView * ortho;

        // Snap the projected world origin to the texel grid by translating the ortho projection in XY only
        // (no Z change), so sub-texel camera motion does not shift the shadow map between frames.
        if (shadowMapResolution > 0)
        {
            // Clip X spans -1..1 across the map, so one texel is 1/half clip units. At 2048
            // texels, 0.00123 snaps to 1/1024, which is about 0.000977.
            float half = shadowMapResolution * 0.5f;
            // The world origin is a fixed point, so snapping it moves the grid by whole texels
            // only as the box moves.
            Vector4 centreClip = Vector4.Transform(new Vector4(0f, 0f, 0f, 1f), lightViewProj);
            if (float.IsFinite(centreClip.X) && float.IsFinite(centreClip.Y))
            {
                float snappedX = MathF.Round(centreClip.X * half, MidpointRounding.AwayFromZero) / half;
                float snappedY = MathF.Round(centreClip.Y * half, MidpointRounding.AwayFromZero) / half;
                // M41 and M42 are the translation row under the row-vector convention, so this
                // shifts only clip X and Y.
                ortho.M41 += snappedX - centreClip.X;
                ortho.M42 += snappedY - centreClip.Y;
                lightViewProj = lightView * ortho;
            }
        }

        return lightViewProj;
    }

    /// <summary>
    /// Builds the complete per-cascade light matrices for one camera frame: derives the eight
    /// world-space corners of the camera frustum slice between each pair of
    /// consecutive split fractions, then fits one light-space orthographic projection per slice to match.
    /// </summary>
    /// <param name="invViewProj">Inverse of the camera view-projection. (0..1 depth).</param>
    /// <param name="lightDirection">World-space direction the directional light travels in.</param>
    /// <param name="splitFractions">Ascending list of split positions in 0..1, e.g.
    /// [0.08, 0.25, 0.55, 1.0] yields four cascades: 0..8%, 8%..25%, 25%..55%, 55..100%.</param>
    /// <param name="outVp">Output buffer receiving one light view-projection per cascade.</param>
    /// <param name="shadowMapResolution">Square shadow map edge in texels; pass 0 to disable texel snapping
    /// (for non-square or runtime resolutions).</param>
    /// <param name="casterPullBack">Extra near-plane pull-back passed to <see cref="FitOrthoToCorners"/>.</param>
    public static void ComputeCascades(
        Matrix4x4 invViewProj,
        Vector3 lightDirection,
        ReadOnlySpan<float> splitFractions,
        Span<Matrix4x4> outVp,
        int shadowMapResolution = 0,
        float casterPullBack = 0f)
    {
        Span<Vector3> frust = stackalloc Vector3[8];
        Span<Vector3> slice = stackalloc Vector3[8];
        // Throws on an unusable inverse view-projection before any output is written.
        FrustumCorners(invViewProj, frust);
        // The first cascade starts at the camera near plane.
        float prevFrac = 0f;
        for (int i = 0; i < splitFractions.Length && i < outVp.Length; i++)
        {
            // Each fraction is clamped to at least the previous one. An unsorted or non-finite
            // entry yields a flat slice rather than an inverted one.
            float nextFrac = float.IsFinite(splitFractions[i])
                ? Math.Clamp(splitFractions[i], prevFrac, 1f)
                : prevFrac;
            SliceCorners(frust, prevFrac, nextFrac, slice);
            outVp[i] = FitOrthoToCorners(lightDirection, slice, shadowMapResolution, casterPullBack);
            prevFrac = nextFrac;
        }
    }

    /// <summary>
    /// Conservative cascade participation test: transforms the eight local AABB corners by
    /// <paramref name="model"/> × <paramref name="lightViewProjection"/> (row-vector
    /// convention, matching <see cref="FitOrthoToCorners(Vector3, ReadOnlySpan{Vector3}, int, float)"/>) and rejects only when
    /// all eight corners share one outside plane. Correctness-first: false negatives would be dropped
    /// shadow casters, so any non-finite input returns <c>true</c> (conservative).
    /// </summary>
    public static bool IntersectsCascade(in Aabb localBounds, in Matrix4x4 model, in Matrix4x4 lightViewProjection)
    {
        // Non-finite, inverted or zero-size bounds are treated as intersecting.
        if (!IsFinite(localBounds.Min) || !IsFinite(localBounds.Max) ||
            localBounds.Max.X < localBounds.Min.X || localBounds.Max.Y < localBounds.Min.Y || localBounds.Max.Z < localBounds.Min.Z ||
            localBounds.Size.LengthSquared() <= 1e-12f)
        {
            return true;
        }

        Matrix4x4 clip = model * lightViewProjection;
        bool allLeft = true, allRight = true, allBottom = true, allTop = true, allNear = true, allFar = true;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose min or max on X, Y and Z, covering all eight corners.
            Vector3 corner = new(
                (i & 1) == 0 ? localBounds.Min.X : localBounds.Max.X,
                (i & 2) == 0 ? localBounds.Min.Y : localBounds.Max.Y,
                (i & 4) == 0 ? localBounds.Min.Z : localBounds.Max.Z);
            Vector4 v = Vector4.Transform(new Vector4(corner, 1f), clip);
            if (!float.IsFinite(v.X) || !float.IsFinite(v.Y) || !float.IsFinite(v.Z) || !float.IsFinite(v.W))
            {
                return true; // conservative: never cull on non-finite input
            }
            // An object is culled only if every corner lies outside the same plane. Corners
            // outside different planes keep the object, which can leave false positives but never
            // drops a caster.
            allLeft &= v.X < -v.W;
            allRight &= v.X > v.W;
            allBottom &= v.Y < -v.W;
            allTop &= v.Y > v.W;
            allNear &= v.Z < 0f;            // clip z range is 0..w
            allFar &= v.Z > v.W;
        }

        return !(allLeft || allRight || allBottom || allTop || allNear || allFar);
    }

    private static bool IsFinite(Vector3 v)
    {
        return float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }

    private static void ExpandDegenerate(ref float min, ref float max, float minimumExtent)
    {
        if (max - min >= minimumExtent)
        {
            return;
        }

        float center = (min + max) * 0.5f;
        min = center - (minimumExtent * 0.5f);
        max = center + (minimumExtent * 0.5f);
    }
}
