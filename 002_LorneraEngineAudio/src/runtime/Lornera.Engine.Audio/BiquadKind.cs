namespace Lornera.Engine.Audio;

/// <summary>The Audio-EQ-Cookbook responses <see cref="BiquadFilter"/> implements.</summary>
public enum BiquadKind
{
    LowPass,
    HighPass,
    BandPass,
    Notch,
    Peaking,
    LowShelf,
    HighShelf,
}
