using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Soft-step coefficients of a spring-damper solved implicitly over a substep of length h:
/// the velocity change is <c>-MassScale * (v + BiasRate * error) - ImpulseScale * impulse</c>.
/// With ω = 2π·hertz and ζ the damping ratio: BiasRate = ω / (2ζ + hω),
/// MassScale = hω(2ζ + hω) / (1 + hω(2ζ + hω)), ImpulseScale = 1 / (1 + hω(2ζ + hω)).
/// A zero frequency is a rigid constraint with no bias.
/// </summary>
public readonly struct SoftCoefficients
{
    public readonly Fixed32 BiasRate;
    public readonly Fixed32 MassScale;
    public readonly Fixed32 ImpulseScale;

    private SoftCoefficients(Fixed32 biasRate, Fixed32 massScale, Fixed32 impulseScale)
    {
        BiasRate = biasRate;
        MassScale = massScale;
        ImpulseScale = impulseScale;
    }

    public static SoftCoefficients Create(Fixed32 hertz, Fixed32 dampingRatio, Fixed32 h)
    {
        if (hertz.Raw <= 0) return new SoftCoefficients(Fixed32.Zero, Fixed32.One, Fixed32.Zero);
        Fixed32 omega = Fixed32.TwoPi * hertz;
        Fixed32 a1 = dampingRatio * 2 + h * omega;
        Fixed32 a2 = h * omega * a1;
        Fixed32 a3 = Fixed32.One / (Fixed32.One + a2);
        return new SoftCoefficients(a1.Raw > 0 ? omega / a1 : Fixed32.Zero, a2 * a3, a3);
    }
}
