/*
 * Holds the results of analysing one clip. Every property is required and init-only, so an
 * instance must be built with an object initializer that sets all of them, and it cannot be
 * changed afterwards.
 */
using System.Collections.Generic;

namespace Lornera.Engine.Audio
{
    public sealed class AudioAnalysisResult
    {
        public required int Frames { get; init; }
        public required int Channels { get; init; }
        public required int SampleRate { get; init; }
        public required double DurationSeconds { get; init; }
        public required double SamplePeak { get; init; }
        /// <summary>
        /// The decibel-scaled fields, the crest factor, the loudness and the spectral frequencies
        /// are nullable while their linear counterparts are not, so these values can be absent
        /// while the linear ones always carry a number.
        /// </summary>
        public required double? SamplePeakDbfs { get; init; }
        public required double TruePeak { get; init; }
        public required double? TruePeakDbtp { get; init; }
        public required double RootMeanSquare { get; init; }
        public required double? RootMeanSquareDbfs { get; init; }
        public required double? CrestFactorDb { get; init; }
        public required double? IntegratedLufs { get; init; }
        public required int LoudnessBlocks { get; init; }
        public required bool LoudnessUsesShortClipExtension { get; init; }
        public required double SilenceRatio { get; init; }
        public required double SilenceThresholdDbfs { get; init; }
        public required double DcOffset { get; init; }
        public required int ClippedSamples { get; init; }
        public required int ClippedFrames { get; init; }
        public required int NonFiniteSamples { get; init; }
        public required int SpectrumFftSize { get; init; }
        public required int SpectrumWindows { get; init; }
        public required double? DominantFrequencyHz { get; init; }
        public required double? SpectralCentroidHz { get; init; }
        /// <summary>
        /// The property's type offers only read access to the spectrum bands.
        /// </summary>
        public required IReadOnlyList<AudioSpectrumBand> Spectrum { get; init; }
    }
}
