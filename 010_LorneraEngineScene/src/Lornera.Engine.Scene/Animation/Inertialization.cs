using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>
/// Quintic *inertialization* for blend transitions — a far more natural
/// smooth-over than cross-fading. On a transition it records the gap between where
/// you are and where you're going plus your current velocity, then decays that gap
/// away with a quintic spline: it hits the new target with zero position, velocity
/// AND acceleration offset, so a crouch→run lands with no foot-slide or stutter.
/// The offset decays to zero over `duration`; afterwards the target is fully in effect.
/// </summary>
public sealed class Inertializer
{
    float _x0, _v0, _a0; // initial position/velocity/acceleration offset
    float _t1;           // transition duration
    float _t;            // elapsed since the transition began
    float _a, _b, _c;    // quintic coefficients
    bool _active;

    public bool Active => _active;

    /// <summary>Begin a transition: `current` is what you're showing now, `target` is where you're going.</summary>
    public void Transition(float current, float target, float velocity, float duration)
    {
        // The offset is current minus target, so target plus the offset reproduces `current` at t
        // = 0.
        _x0 = current - target;
        _v0 = velocity;
        _t1 = duration;
        _t = 0f;
        // With no duration, or with no gap and no velocity, there is nothing to decay and Apply
        // returns the target unchanged. _t is reset before this return in either case.
        if (duration <= 0f || (_x0 == 0f && _v0 == 0f))
        {
            _active = false;
            return;
        }
        // a0 = (-8 * v0 * t1 - 20 * x0) / t1^2    — continuous acceleration at the join
        _a0 = (-8f * _v0 * _t1 - 20f * _x0) / (_t1 * _t1);
        float t1_2 = _t1 * _t1, t1_3 = t1_2 * _t1, t1_4 = t1_3 * _t1, t1_5 = t1_4 * _t1;
        // the classic quintic that zeroes {x0, v0, a0} at the transition end:
        _a = -(_a0 * t1_2 + 6f * _v0 * _t1 + 12f * _x0) / (2f * t1_5);
        _b = (3f * _a0 * t1_2 + 16f * _v0 * _t1 + 30f * _x0) / (2f * t1_4);
        _c = -(3f * _a0 * t1_2 + 12f * _v0 * _t1 + 20f * _x0) / (2f * t1_3);
        _active = true;
    }

    /// <summary>The corrected pose value — `target` plus the decaying offset.</summary>
    public float Apply(float target, float dt)
    {
        if (!_active) return target;
        // The first returned value is already dt into the curve, not the exact starting offset.
        _t += dt;
        // Once elapsed time reaches the duration, the offset is dropped entirely rather than
        // evaluated at t1. The node stays inactive until the next Transition.
        if (_t >= _t1)
        {
            _active = false;
            return target;
        }
        float t = _t;
        float offset = _a * t * t * t * t * t + _b * t * t * t * t + _c * t * t * t + 0.5f * _a0 * t * t + _v0 * t + _x0;
        return target + offset;
    }

    /// <summary>The quintic decay curve for a *unit* offset over a unit duration:
    /// `d(τ) = 4τ⁵ − 15τ⁴ + 20τ³ − 10τ² + 1` with `τ = t / duration` — exactly 1 at
    /// τ=0, exactly 0 at τ=1, and C² across the join.</summary>
    public static float UnitDecay(float tau)
    {
        // Inputs outside [0,1] clamp to the endpoints. Worked value: τ = 0.5 gives 0.125 − 0.9375
        // + 2.5 − 2.5 + 1 = 0.1875.
        if (tau <= 0f) return 1f;
        if (tau >= 1f) return 0f;
        float t = tau;
        return 4f * t * t * t * t * t - 15f * t * t * t * t + 20f * t * t * t - 10f * t * t + 1f;
    }
}

/// <summary>
/// Pose-level inertialization — captures the whole-pose blend offset in LOCAL space
/// (translation/scale vector difference, rotation quaternion difference) and decays
/// it away. During a blend's *source* phase the realised pose is `target + decaying
/// offset` on every joint at once — one call, whole skeleton — where a crossfade
/// would ghost.
/// </summary>
public sealed class PoseInertializer
{
    struct Offset
    {
        public Vector3 T, S; // local translation / scale offset
        public Quaternion R; // local rotation offset
    }

    readonly Offset[] _offsets;
    float _t, _t1;
    bool _active;

    public bool Active => _active;
    public PoseInertializer(int jointCount) => _offsets = new Offset[jointCount];

    /// <summary>Capture the offset between the blend's source and target, to decay in `duration`.</summary>
    public void Transition(Pose current, Pose target, float duration)
    {
        for (int i = 0; i < _offsets.Length; i++)
        {
            _offsets[i].T = current.Joints[i].Translation - target.Joints[i].Translation;
            _offsets[i].S = current.Joints[i].Scale - target.Joints[i].Scale;
            // current × Conjugate(target) is the rotation that carries target onto current, so
            // applying it in front of target at decay 1 reproduces current.
            _offsets[i].R = Quaternion.Normalize(current.Joints[i].Rotation * Quaternion.Conjugate(target.Joints[i].Rotation));
        }
        _t = 0f;
        _t1 = duration;
        // Both poses must hold at least as many joints as this inertializer was built for.
        _active = duration > 0f;
    }

    /// <summary>Apply the decaying offset on top of `target`, writing `output` (in place is fine).</summary>
    public void Apply(Pose target, float dt, Pose output)
    {
        if (!_active)
        {
            output.CopyFrom(target);
            return;
        }
        _t += dt;
        if (_t >= _t1)
        {
            _active = false;
            output.CopyFrom(target);
            return;
        }
        // decay falls from 1 toward 0 as elapsed time goes from 0 to the duration.
        float decay = Inertializer.UnitDecay(_t / _t1);
        for (int i = 0; i < _offsets.Length; i++)
        {
            // target_j is read before output is written, which is why output may be the same Pose
            // as target. Slerp from identity scales the rotation offset's angle by decay.
            var target_j = target.Joints[i];
            output.Joints[i] = new JointPose
            {
                Translation = target_j.Translation + _offsets[i].T * decay,
                Scale = target_j.Scale + _offsets[i].S * decay,
                Rotation = Quaternion.Normalize(Quaternion.Slerp(Quaternion.Identity, _offsets[i].R, decay) * target_j.Rotation),
            };
        }
    }
}
