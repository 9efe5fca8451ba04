using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Continuous collision detection helpers for 2D shapes, using fixed-point arithmetic.
/// Each function sweeps one shape along a segment and reports whether contact occurs, together with
/// the time of impact as a normalized fraction in <c>[0, 1]</c> (0 = at <c>from</c>, 1 = at
/// <c>to</c>).
/// </summary>
/// <remarks>
/// <para>
/// <see cref="SweptCircleVsCircle"/> solves the entry quadratic analytically.
/// </para>
/// <para>
/// <see cref="SweptCircleVsSegment"/> samples the movement at evenly spaced points and refines the
/// first contact by bisection, so a contact shorter than one sample step can be missed.
/// </para>
/// </remarks>
public static class Ccd2D
{
	/// <summary>
	/// With 16 samples each gap is 1/16 = 4096 raw; 12 bisections shrink it to 4096 &gt;&gt; 12 = 1
	/// raw unit, the finest Fixed32 step.
	/// </summary>
	private const int SampleCount = 16;
	private const int RefineIterations = 12;

	/// <summary>
	/// Sweeps a circle from <paramref name="from"/> to <paramref name="to"/> and reports whether it
	/// touches or overlaps a stationary circle at <paramref name="center"/> with combined radius
	/// <c>radius + otherRadius</c>.
	/// </summary>
	/// <remarks>
	/// Solves the clear segment-circle quadratic: with relative displacement R = (to - from) and the
	/// Minkowski-summed radius r = radius + otherRadius, contact occurs where |from + R*t - center|^2 =
	/// r^2, giving <c>a*t^2 + b*t + c = 0</c> with a = |R|^2, b = 2*(from - center).R, c = |from - center|^2 - r^2.
	/// When c is at or below zero (already touching or overlapping at t=0) the TOI is zero and the function returns true.
	/// When a is zero (no movement) the function returns false.
	/// Otherwise the discriminant is computed and, if non-negative, the smaller root is the TOI when it lies in
	/// [0, 1]; a negative discriminant or a root outside [0, 1] means no contact within the swept interval.
	/// </remarks>
	/// <param name="from">Swept circle's starting position.</param>
	/// <param name="to">Swept circle's ending position.</param>
	/// <param name="radius">Radius of the swept circle.</param>
	/// <param name="center">Center of the stationary circle.</param>
	/// <param name="otherRadius">Radius of the stationary circle.</param>
	/// <param name="toi">
	/// Output: when contact occurs, the normalized fraction [0, 1] of the movement at which the circles
	/// first touch. Set to <see cref="Fixed32.Zero"/> when already overlapping at <c>from</c>.
	/// </param>
	/// <returns>True if the swept circle touches the stationary circle within the movement.</returns>
	public static bool SweptCircleVsCircle(FixVec2 from, FixVec2 to, Fixed32 radius,
		FixVec2 center, Fixed32 otherRadius, out Fixed32 toi)
	{
		// Analytical quadratic. Fixed32 stores raw Q16.16 (value * 65536), so every product of two raw
		// values carries an extra factor of 65536 and is shifted right by 16 to stay in Q16.16.
		toi = Fixed32.Zero;

		// Differences are taken in long, so two int raws of opposite sign cannot overflow when
		// subtracted.
		long fromToCenterX = (long)from.X.Raw - center.X.Raw;
		long fromToCenterY = (long)from.Y.Raw - center.Y.Raw;
		long displacementX = (long)to.X.Raw - from.X.Raw;
		long displacementY = (long)to.Y.Raw - from.Y.Raw;

		// Minkowski-summed radius R, squared: (radius + otherRadius)^2 = radius^2 + 2*radius*otherRadius + otherRadius^2.
		long radiusRaw = radius.Raw;
		long otherRadiusRaw = otherRadius.Raw;
		long radiusSumSquared = Mul(radiusRaw, radiusRaw) + 2L * Mul(radiusRaw, otherRadiusRaw) + Mul(otherRadiusRaw, otherRadiusRaw);

		// Quadratic coefficients: a = |D|^2, b = 2*(from - center).D, c = |from - center|^2 - R^2.
		long a = Dot(displacementX, displacementY, displacementX, displacementY);
		long b = 2L * Dot(fromToCenterX, fromToCenterY, displacementX, displacementY);
		long c = Dot(fromToCenterX, fromToCenterY, fromToCenterX, fromToCenterY) - radiusSumSquared;

		// Already touching or overlapping at t=0: report zero TOI.
		if (c <= 0L)
		{
			toi = Fixed32.Zero;
			return true;
		}

		// Zero movement with no pre-existing overlap cannot cross the boundary.
		if (a == 0L)
			return false;

		// Mul forms the 128-bit product before the 16-bit shift, so no intermediate wraps; only a
		// shifted result beyond the long range is lost.
		long discriminant = Mul(b, b) - 4L * Mul(a, c);
		if (discriminant < 0L)
			return false;

		// Smaller (entry) root: t = (-b - sqrt(discriminant)) / (2*a), in unit Q16.16.
		long sqrtDiscriminant = FixMath.SqrtRawQ16(discriminant);
		// The shift by 16 keeps the quotient in Q16.16. For example, a numerator of 1.0 (65536)
		// over 2a = 4.0 (262144) gives 16384, which is 0.25.
		long numerator = (-b - sqrtDiscriminant) << 16;
		long entryRoot = numerator / (2L * a);

		// Entry root behind the movement or beyond it: no contact within [0, 1].
		if (entryRoot < 0L || entryRoot > 65536L)
			return false;

		// entryRoot lies in [0, 65536] here, so the cast to int cannot truncate.
		toi = Fixed32.FromRaw((int)entryRoot);
		return true;
	}

	/// <summary>
	/// Sweeps a circle across a static segment and returns whether contact occurs, plus the
	/// normalized time of impact <paramref name="toi"/> at the first contact.
	/// </summary>
	/// <remarks>
	/// The movement is sampled at 17 evenly spaced points (t = 0, 1/16, ..., 1). At the first sample whose
	/// squared distance to the segment is at most radius^2, the interval since the previous sample is
	/// bisected 12 times and the upper bound is reported. Contact at the first sample reports zero.
	/// </remarks>
	/// <param name="from">Swept circle's starting position.</param>
	/// <param name="to">Swept circle's ending position.</param>
	/// <param name="radius">Radius of the swept circle.</param>
	/// <param name="segA">First endpoint of the static segment.</param>
	/// <param name="segB">Second endpoint of the static segment.</param>
	/// <param name="toi">
	/// Output: when contact occurs, the normalized fraction [0, 1] of the movement at which the circle
	/// first touches the segment.
	/// </param>
	/// <returns>True if the swept circle contacts the segment within the movement.</returns>
	public static bool SweptCircleVsSegment(FixVec2 from, FixVec2 to, Fixed32 radius,
		FixVec2 segA, FixVec2 segB, out Fixed32 toi)
	{
		toi = Fixed32.Zero;
		Fixed32 radiusSquared = radius * radius;
		Fixed32 previous = Fixed32.Zero;
		bool hit = false;
		// The bound is inclusive, so step 16 samples t = 1, the end position.
		for (int step = 0; step <= SampleCount; step++)
		{
			Fixed32 t = Fixed32.FromInt(step) / Fixed32.FromInt(SampleCount);
			if (DistanceSqToSegment(FixVec2.Lerp(from, to, t), segA, segB) <= radiusSquared)
			{
				if (step == 0)
				{
					toi = Fixed32.Zero;
					return true;
				}

				// previous is the last sample without contact and t is the first with contact,
				// which is the bracket Refine expects.
				Refine(from, to, radius, segA, segB, previous, t, out toi);
				hit = true;
				break;
			}

			// previous advances only past samples that miss.
			previous = t;
		}

		return hit;
	}

	/// <summary>
	/// Bisects between lo (no contact) and hi (contact). hi stays on the contact side throughout,
	/// so the reported time is never before the bracketed contact and is late by at most the final
	/// interval width.
	/// </summary>
	private static void Refine(FixVec2 from, FixVec2 to, Fixed32 radius, FixVec2 segA, FixVec2 segB,
		Fixed32 lo, Fixed32 hi, out Fixed32 toi)
	{
		Fixed32 radiusSquared = radius * radius;
		for (int i = 0; i < RefineIterations; i++)
		{
			Fixed32 mid = (lo + hi) / Fixed32.FromInt(2);
			if (DistanceSqToSegment(FixVec2.Lerp(from, to, mid), segA, segB) <= radiusSquared)
				hi = mid;
			else
				lo = mid;
		}

		toi = hi;
	}

	private static Fixed32 DistanceSqToSegment(FixVec2 point, FixVec2 segA, FixVec2 segB)
	{
		long edgeX = (long)segB.X.Raw - segA.X.Raw;
		long edgeY = (long)segB.Y.Raw - segA.Y.Raw;
		long offsetX = (long)point.X.Raw - segA.X.Raw;
		long offsetY = (long)point.Y.Raw - segA.Y.Raw;
		long edgeLengthSquared = Dot(edgeX, edgeY, edgeX, edgeY);
		long closestX;
		long closestY;
		// A zero-length segment is treated as the point segA, which also avoids dividing by zero.
		if (edgeLengthSquared == 0L)
		{
			closestX = segA.X.Raw;
			closestY = segA.Y.Raw;
		}
		else
		{
			// This is the projection of the point onto the edge as a Q16.16 fraction; a point
			// halfway along gives 32768. Clamping to [0, 65536] snaps points beyond either end to
			// that endpoint.
			long t = (Dot(offsetX, offsetY, edgeX, edgeY) << 16) / edgeLengthSquared;
			if (t < 0L)
				t = 0L;
			else if (t > 65536L)
				t = 65536L;
			closestX = segA.X.Raw + (edgeX * t >> 16);
			closestY = segA.Y.Raw + (edgeY * t >> 16);
		}

		long deltaX = point.X.Raw - closestX;
		long deltaY = point.Y.Raw - closestY;
		long distanceSquared = Dot(deltaX, deltaY, deltaX, deltaY);
		// Saturate instead of casting: a wrapped cast could turn a far distance into a small or
		// negative value and report a false contact.
		return Fixed32.FromRaw(distanceSquared > int.MaxValue ? int.MaxValue : (int)distanceSquared);
	}

	/// <summary>
	/// Each product is shifted separately, so both terms are Q16.16 before adding, and the low 16
	/// bits of each are truncated.
	/// </summary>
	private static long Dot(long ax, long ay, long bx, long by)
		=> (ax * bx >> 16) + (ay * by >> 16);

	/// <summary>
	/// Computes the full 128-bit product shifted right by 16. high &lt;&lt; 48 supplies bits 64 to
	/// 79 with the sign, and low &gt;&gt; 16 supplies bits 16 to 63. For example, 2.0 * 3.0 =
	/// (131072 * 196608) &gt;&gt; 16 = 393216, which is 6.0.
	/// </summary>
	private static long Mul(long a, long b)
	{
		long high = Math.BigMul(a, b, out long low);
		return (high << 48) | (long)((ulong)low >> 16);
	}
}
