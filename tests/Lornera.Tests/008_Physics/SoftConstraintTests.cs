/*
 * Drives a soft-constraint body toward a target and checks three cases: a 5 Hz spring with damping
 * 1 settles on target within two simulated seconds, zero frequency leaves it at rest, and one
 * two-substep step matches a hand computation from SoftCoefficients, including the term for the
 * carried impulse.
 */
using Lornera.Engine.Core;
using Lornera.Engine.Physics.Physics2D;

namespace Lornera.Tests.Physics;

public class SoftConstraintTests
{
    [Fact]
    public void DampedSpringSettlesOnTargetAndZeroHertzDoesNotPull()
    {
        var body = new SoftConstraintBody(Fixed32.Zero);
        Fixed32 dt = Fixed32.FromDouble(1.0 / 60.0);
        for (int i = 0; i < 120; i++)
            body.Advance(Fixed32.FromInt(2), dt, 4, Fixed32.FromInt(5), Fixed32.One);
        // 120 steps of 1/60 s make two seconds, with 4 substeps in each step.
        Assert.InRange(body.Position.ToFloat(), 1.98f, 2.02f);
        Assert.InRange(body.Velocity.ToFloat(), -0.05f, 0.05f);

        var rigid = new SoftConstraintBody(Fixed32.Zero);
        rigid.Advance(Fixed32.FromInt(2), dt, 4, Fixed32.Zero, Fixed32.One);
        Assert.Equal(Fixed32.Zero, rigid.Position);

        // The second substep's Γ·(accumulated impulse) term carries the first substep's Δv.
        var soft = new SoftConstraintBody(Fixed32.Zero);
        soft.Advance(Fixed32.One, dt, 2, Fixed32.FromInt(5), Fixed32.One);
        Fixed32 h = dt / Fixed32.FromInt(2);
        var k = SoftCoefficients.Create(Fixed32.FromInt(5), Fixed32.One, h);
        // In the first substep the position is 0, the target is 1 and no impulse has accumulated
        // yet, so only the bias on the error of −1 acts.
        Fixed32 v1 = -(k.MassScale * (Fixed32.Zero + k.BiasRate * (Fixed32.Zero - Fixed32.One)));
        // The second substep starts at position h·v1 and also subtracts ImpulseScale times the
        // impulse v1 carried over from the first.
        Fixed32 dv2 = -(k.MassScale * (v1 + k.BiasRate * (h * v1 - Fixed32.One))) - k.ImpulseScale * v1;
        Assert.Equal(v1 + dv2, soft.Velocity);
    }
}
