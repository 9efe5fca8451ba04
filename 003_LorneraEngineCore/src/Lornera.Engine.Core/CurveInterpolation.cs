namespace Lornera.Engine.Core;

/// <summary>How a <see cref="ResponseCurve"/> blends between keys; the lowercased names are its text form.</summary>
public enum CurveInterpolation
{
    Linear,
    Smooth,
    Step,
}
