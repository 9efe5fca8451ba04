namespace Lornera.Engine.Audio;

/// <summary>Mean power of one named frequency band of <see cref="AudioAnalyzer"/>'s spectrum (null dB when silent).</summary>
public sealed record AudioSpectrumBand(string Name, double LowHz, double HighHz, double Power, double? PowerDb);
