using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Soft spring-damper constraint driving a point mass toward a target along one
/// axis with semi-implicit Euler substeps. Deterministic on Fixed32.
/// </summary>
public sealed class SoftConstraintBody
{
    public Fixed32 Position;
    public Fixed32 Velocity;

    public SoftConstraintBody(Fixed32 position, Fixed32 velocity = default)
    {
        Position = position;
        Velocity = velocity;
    }

    /// <summary>
    /// Advances <paramref name="subSteps"/> substeps of length dt/subSteps, each
    /// solving Δv = −δ·(v + bias) − Γ·(accumulated impulse). Bias is proportional
    /// to the position error: bias = coef·(Position − Target). Each relaxation
    /// iteration cancels the remaining velocity.
    /// </summary>
    public void Advance(Fixed32 target, Fixed32 dt, int subSteps, Fixed32 hertz, Fixed32 dampingRatio,
        int relaxIterations = 0)
    {
        int inner = subSteps < 1 ? 1 : subSteps;
        var h = dt / Fixed32.FromInt(inner);
        var coefs = SoftCoefficients.Create(hertz, dampingRatio, h);
        var totalImpulse = Fixed32.Zero;

        for (int s = 0; s < inner; s++)
        {
            // Semi-implicit: update velocity from bias + accumulated impulse, then position.
            var error = Position - target;
            var bias = coefs.BiasRate * error;
            var dv = -(coefs.MassScale * (Velocity + bias)) - coefs.ImpulseScale * totalImpulse;
            totalImpulse += dv;
            Velocity += dv;

            Position += h * Velocity;

            // Relaxation pass — removes the velocity left after the position update.
            for (int i = 0; i < relaxIterations; i++)
            {
                Velocity += -Velocity;
            }
        }
    }
}
