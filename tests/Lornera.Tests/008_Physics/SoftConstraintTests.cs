/*
 * Drives a soft-constraint body toward position 2 for 120 steps of 1/60 s, which is two simulated
 * seconds. It checks that the body settles within 0.02 of the target with almost no velocity, and
 * that a zero frequency leaves the body where it started.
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
        Assert.InRange(body.Position.ToFloat(), 1.98f, 2.02f);
        Assert.InRange(body.Velocity.ToFloat(), -0.05f, 0.05f);

        var rigid = new SoftConstraintBody(Fixed32.Zero);
        rigid.Advance(Fixed32.FromInt(2), dt, 4, Fixed32.Zero, Fixed32.One);
        Assert.Equal(Fixed32.Zero, rigid.Position);
    }
}
