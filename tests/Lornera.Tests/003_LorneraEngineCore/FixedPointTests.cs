/*
 * Pins down the arithmetic of the Fixed32 type, whose One is raw 65536, and of the types built on
 * it: rounding direction, saturation, square root, trigonometry, vectors, quaternion and matrix
 * rotation, the wider Fixed64, the seeded DetRandom and FNV-1a hashing. Most assertions compare
 * raw integers instead of converted reals, so exact bit results are checked. Where a tolerance
 * appears, it is in raw units of 1/65536.
 */
using Lornera.Engine.Core;

namespace Lornera.Tests.EngineCore;

public class FixedPointTests
{
    static Fixed32 F(double v) => Fixed32.FromDouble(v);

    [Fact]
    public void NegativeValuesFloorOnMultiplyAndFloorToIntButTruncateOnDivide()
    {
        // Floors toward negative infinity: -1.5 gives -2, and even the smallest negative raw
        // floors to -1, not 0.
        Assert.Equal(-2, F(-1.5).FloorToInt());
        Assert.Equal(-1, Fixed32.FromRaw(-1).FloorToInt());
        Assert.Equal(-1, (Fixed32.FromRaw(-1) * Fixed32.Half).Raw);          // -0.5 raw floors to -1
        Assert.Equal(0, (Fixed32.FromRaw(-1) / Fixed32.FromInt(2)).Raw);     // truncates toward zero
        Assert.Equal(F(-0.75).Raw, (F(-1.5) * Fixed32.Half).Raw);
        Assert.Equal(-98304L, (long)F(-1.5));                                // explicit long cast is Raw
        Assert.Equal(int.MaxValue, Fixed32.FromWideRaw(1L << 40).Raw);       // narrowing saturates
    }

    [Fact]
    public void SqrtMatchesFixMathAndVectorLengths()
    {
        // Fixed32.Sqrt must match FixMath.SqrtRawQ16 bit for bit over zero, tiny values, exact
        // squares and int.MaxValue.
        foreach (int raw in new[] { 0, 1, 3, 65536, 131072, 1 << 20, 123456789, int.MaxValue })
            Assert.Equal((int)FixMath.SqrtRawQ16(raw), Fixed32.Sqrt(Fixed32.FromRaw(raw)).Raw);
        Assert.Equal(Fixed32.FromInt(3), Fixed32.Sqrt(Fixed32.FromInt(9)));
        // A negative input returns zero and does not throw.
        Assert.Equal(0, Fixed32.Sqrt(Fixed32.FromInt(-4)).Raw);
        // A 3-4-5 triangle gives an exact length.
        Assert.Equal(Fixed32.FromInt(5), FixVec2.FromInt(3, 4).Length);
    }

    [Fact]
    public void VectorHelpersMoveClampAndWidenDeterministically()
    {
        var from = FixVec2.Zero;
        var to = FixVec2.FromInt(6, 8);
        Assert.Equal(FixMath.MoveTowards(from, to, Fixed32.FromInt(5)), FixVec2.MoveTowards(from, to, Fixed32.FromInt(5)));
        Assert.Equal(to, FixVec2.MoveTowards(from, to, Fixed32.FromInt(50)));          // never overshoots
        // The length of the clamped vector may differ from 5 by up to 4 raw units.
        Assert.Equal(Fixed32.FromInt(5).Raw, FixVec2.ClampMagnitude(to, Fixed32.FromInt(5)).Length.Raw, 4.0);
        Assert.Equal(FixVec2.FromInt(3, 4), FixVec2.Lerp(from, to, Fixed32.Half));
        // The direction to (6,8) is (0.6, 0.8). Since 0.6·65536 = 39321.6 and 0.8·65536 = 52428.8,
        // the expected raws drop the fraction.
        Assert.Equal(new FixVec2(Fixed32.FromRaw(39321), Fixed32.FromRaw(52428)), FixMath.Direction(from, to));   // truncated unit
        var x = new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero);
        var y = new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero);
        Assert.Equal(new FixVec3(Fixed32.Zero, Fixed32.Zero, Fixed32.One), x.Cross(y));

        var big = Fixed64.FromInt(40_000);                           // beyond Fixed32's ±32768
        // The product and its square root stay exact in Fixed64; the last line checks that 1.5
        // comes back unchanged from Fixed64.
        Assert.Equal(Fixed64.FromLong(1_600_000_000), big * big);
        Assert.Equal(big, Fixed64.Sqrt(big * big));
        Assert.Equal(F(1.5), Fixed64.FromFixed32(F(1.5)).ToFixed32());
    }

    [Fact]
    public void TrigIsExactAtQuadrantEdgesAndCloseInBetween()
    {
        // halfPi is the double π/2 rounded to raw, while pi comes from halving TwoPi. The trig
        // routines must still give exact 0 and ±1 at both.
        var halfPi = F(System.Math.PI / 2);
        var pi = Fixed32.TwoPi / 2;             // 205887, the nearest raw to π
        Assert.Equal(0, Fixed32.Sin(Fixed32.Zero).Raw);
        Assert.Equal(65536, Fixed32.Sin(halfPi).Raw);
        Assert.Equal(0, Fixed32.Sin(pi).Raw);
        Assert.Equal(-65536, Fixed32.Sin(-halfPi).Raw);
        Assert.Equal(65536, Fixed32.Cos(Fixed32.Zero).Raw);
        Assert.Equal(0, Fixed32.Cos(halfPi).Raw);
        Assert.Equal(-65536, Fixed32.Cos(pi).Raw);
        Assert.Equal(Fixed32.Sin(F(1)).Raw, Fixed32.Sin(F(1) + Fixed32.TwoPi * 3).Raw);   // periodic
        Assert.Equal(-Fixed32.Sin(F(0.7)).Raw, Fixed32.Sin(F(-0.7)).Raw);                // odd

        // Atan2(0,0) returns 0 and does not throw. The axis cases return 0, π and ±π/2, using the
        // same raw values as above.
        Assert.Equal(0, Fixed32.Atan2(Fixed32.Zero, Fixed32.Zero).Raw);
        Assert.Equal(0, Fixed32.Atan2(Fixed32.Zero, Fixed32.One).Raw);
        Assert.Equal(pi.Raw, Fixed32.Atan2(Fixed32.Zero, -Fixed32.One).Raw);
        Assert.Equal(halfPi.Raw, Fixed32.Atan2(Fixed32.One, Fixed32.Zero).Raw);
        Assert.Equal(-halfPi.Raw, Fixed32.Atan2(-Fixed32.One, Fixed32.Zero).Raw);

        // Over about one period, Sin and Cos stay within 2 raw units of the double results. Atan2
        // gets the angle back within 3 from a point of radius 7, not 1.
        for (double a = -3.1; a < 3.1; a += 0.37)
        {
            Assert.InRange(Fixed32.Sin(F(a)).Raw - System.Math.Sin(a) * 65536, -2, 2);
            Assert.InRange(Fixed32.Cos(F(a)).Raw - System.Math.Cos(a) * 65536, -2, 2);
            var angle = Fixed32.Atan2(F(System.Math.Sin(a) * 7), F(System.Math.Cos(a) * 7));
            Assert.InRange(angle.Raw - a * 65536, -3, 3);
        }
    }

    [Fact]
    public void QuaternionRotationAndMatrixAgree()
    {
        // 90 degrees about +Z: (sin45 about Z, cos45).
        var q = new FixQuat(Fixed32.Zero, Fixed32.Zero, F(0.7071067811865476), F(0.7071067811865476));
        var v = new FixVec3(Fixed32.FromInt(2), Fixed32.Zero, Fixed32.One);
        // Rotating (2,0,1) by 90° about Z should give (0,2,1), with 4 raw units of rounding
        // allowed per component.
        var r = q.Rotate(v);
        Assert.InRange(r.X.Raw, -4, 4);
        Assert.InRange(r.Y.Raw - 2 * 65536, -4, 4);
        Assert.InRange(r.Z.Raw - 65536, -4, 4);

        // The matrix built from the same quaternion must give the rotated vector exactly. Its
        // transpose must bring X back to 2 within 8 raw units.
        var m = FixMatrix3.FromQuaternion(q);
        Assert.Equal(r, m.Mul(v));
        var back = m.Transpose().Mul(r);        // inverse rotation
        Assert.InRange(back.X.Raw - 2 * 65536, -8, 8);
        Assert.Equal(FixMatrix3.Diagonal(new FixVec3(Fixed32.One, Fixed32.One, Fixed32.One)).Mul(v), v);
        Assert.Equal(v, FixQuat.Identity.Rotate(v));
    }

    [Fact]
    public void DetRandomIsAPureFunctionOfItsSeedAndStaysInRange()
    {
        // Identical seed parts must give identical streams for every kind of draw. Changing one
        // part from 7 to 8 must change at least one of 64 draws.
        var a = DetRandom.CreateSeeded(42u, 7, 3u, 1u);
        var b = DetRandom.CreateSeeded(42u, 7, 3u, 1u);
        var other = DetRandom.CreateSeeded(42u, 8, 3u, 1u);
        bool differs = false;
        for (int i = 0; i < 64; i++)
        {
            uint x = a.NextUInt();
            Assert.Equal(x, b.NextUInt());
            differs |= x != other.NextUInt();
            // b repeats each of a's calls so the two stay aligned. The upper bound of NextInt is
            // exclusive, giving -5 to 4. Range(-0.5, 0.5) stays within raw -32768 to 32767.
            int n = a.NextInt(-5, 5);
            b.NextInt(-5, 5);
            Assert.InRange(n, -5, 4);
            var f = a.Range(F(-0.5), F(0.5));
            b.Range(F(-0.5), F(0.5));
            Assert.InRange(f.Raw, -32768, 32767);
        }
        Assert.True(differs);
        // An empty range (3, 3) returns its lower bound.
        Assert.Equal(3, a.NextInt(3, 3));
    }

    [Fact]
    public void Fnv1aFoldsLittleEndianBytes()
    {
        var h = Fnv1a32.Create();
        // The start value is the standard FNV-1a 32-bit offset basis.
        Assert.Equal(2166136261u, h.Value);
        h.FoldByte((byte)'a');
        Assert.Equal(0xE40C292Cu, h.Value);          // FNV-1a 32 of "a"

        // Folding a FixVec2 must equal folding its X as a Fixed32 and then its raw Y as an int, so
        // a vector hashes as its component raws in order.
        var x = Fnv1a32.Create();
        x.Fold(FixVec2.FromInt(1, 2));
        var y = Fnv1a32.Create();
        y.Fold(Fixed32.FromInt(1));
        y.Fold(2 << 16);
        Assert.Equal(x.Value, y.Value);
    }
}
