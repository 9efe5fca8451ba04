/*
 * Computes level, dynamics, loudness, peak and spectrum statistics for an interleaved float clip
 * in one static call. Analyze first checks the channel count, sample rate and interleaved length,
 * then runs separate passes over the same buffer: level sums, K-weighted gated loudness, an
 * averaged windowed FFT spectrum and an interpolated inter-sample peak. The true-peak pass starts
 * from the sample peak found by the level pass, so the level pass must run first. Every pass reads
 * non-finite samples as zero, and each decibel figure is null when its linear input is zero or
 * non-finite.
 */
using System;
using System.Collections.Generic;

namespace Lornera.Engine.Audio;

/// <summary>
/// Deterministic DSP audio analysis: level, dynamics, DC offset, clipping and simple range.
/// </summary>
public static class AudioAnalyzer
{
    public const int MinSampleRate = 8_000;
    public const int MaxSampleRate = 192_000;
    public const int MaxChannels = 2;
    /// <summary>
    /// Counts interleaved samples rather than frames, so a stereo clip may hold at most 3,000,000
    /// frames.
    /// </summary>
    public const int MaxSamples = 6_000_000;
    public const double SilenceThresholdDbfs = -60;
    /// <summary>
    /// Must stay a power of two because Fft uses a radix-2 bit-reversal layout; at 48 kHz each bin
    /// spans 48000 / 4096 ≈ 11.72 Hz.
    /// </summary>
    private const int SpectrumSize = 4096;
    /// <summary>
    /// Caps the number of FFT passes, so long clips are only sampled at up to this many evenly
    /// spread positions.
    /// </summary>
    private const int MaxSpectrumWindows = 64;
    private const double SilenceAmplitude = 0.001; // -60 dBFS.
    /// <summary>
    /// In LUFS; a block passes the gate only when its loudness is strictly greater than this value.
    /// </summary>
    private const double AbsoluteLoudnessGate = -70;
    /// <summary>
    /// Each band covers the range from its low edge up to, but not including, its high edge. Edges
    /// above Nyquist are clamped, and the open-ended last band is cut off at Nyquist.
    /// </summary>
    private static readonly BandDefinition[] BandDefinitions =
    [
        new("sub",       20,    60),
        new("bass",      60,   250),
        new("lowMid",   250,   500),
        new("mid",      500,  2000),
        new("upperMid", 2000, 4000),
        new("presence", 4000, 6000),
        new("brilliance",6000,12000),
        new("air",     12000, double.PositiveInfinity)
    ];

    /// <summary>Analyzes an audio clip and returns comprehensive metrics.</summary>
    /// <exception cref="ArgumentNullException"/>
    public static AudioAnalysisResult Analyze(AudioClipData clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (clip.Channels is < 1 or > MaxChannels)
            throw new ArgumentOutOfRangeException(nameof(clip), $"Audio analysis supports 1..{MaxChannels} channels.");
        if (clip.SampleRate is < MinSampleRate or > MaxSampleRate)
            throw new ArgumentOutOfRangeException(nameof(clip), $"Audio analysis supports sample rates in {MinSampleRate}..{MaxSampleRate} Hz.");

        int frames = clip.Frames;
        // The checked product throws OverflowException instead of wrapping to a small or negative
        // count that could slip under the MaxSamples test.
        int sampleCount = checked(frames * clip.Channels);
        if (sampleCount > MaxSamples)
            throw new ArgumentOutOfRangeException(nameof(clip), $"Audio analysis is bounded to {MaxSamples:N0} interleaved samples.");

        var levels = MeasureLevels(clip, frames, sampleCount);
        var (integratedLufs, blocks, shortClipExtension) = MeasureIntegratedLoudness(clip, frames);
        var spectrum = MeasureSpectrum(clip, frames);
        // Takes the level pass's sample peak as its floor, so the true peak is never reported
        // below the sample peak.
        double truePeak = MeasureTruePeak(clip, frames, levels.SamplePeak);

        // Channels are pooled into one RMS; for example, one channel at constant 0.5 beside a
        // silent one gives sqrt(0.25 / 2) ≈ 0.354.
        double rms = sampleCount == 0 ? 0 : Math.Sqrt(levels.SumSquares / sampleCount);
        double? samplePeakDb = ToAmplitudeDb(levels.SamplePeak);
        double? truePeakDb = ToAmplitudeDb(truePeak);
        double? rmsDb = ToAmplitudeDb(rms);
        // Peak-to-RMS ratio in dB; a full-scale square wave (peak 1, RMS 1) gives 0, while a peak
        // of 1 over an RMS of 0.5 gives 20·log10(2) ≈ 6.02 dB.
        double? crest = rms > 0 && levels.SamplePeak > 0 ? 20 * Math.Log10(levels.SamplePeak / rms) : null;

        // An empty clip reports a silence ratio of 1 and a DC offset of 0, so no ratio divides by
        // zero.
        return new AudioAnalysisResult
        {
            Frames = frames,
            Channels = clip.Channels,
            SampleRate = clip.SampleRate,
            DurationSeconds = (double)frames / clip.SampleRate,
            SamplePeak = levels.SamplePeak,
            SamplePeakDbfs = samplePeakDb,
            TruePeak = truePeak,
            TruePeakDbtp = truePeakDb,
            RootMeanSquare = rms,
            RootMeanSquareDbfs = rmsDb,
            CrestFactorDb = crest,
            IntegratedLufs = integratedLufs,
            LoudnessBlocks = blocks,
            LoudnessUsesShortClipExtension = shortClipExtension,
            SilenceRatio = frames == 0 ? 1 : (double)levels.SilentFrames / frames,
            SilenceThresholdDbfs = SilenceThresholdDbfs,
            DcOffset = sampleCount == 0 ? 0 : levels.Sum / sampleCount,
            ClippedSamples = levels.ClippedSamples,
            ClippedFrames = levels.ClippedFrames,
            NonFiniteSamples = levels.NonFiniteSamples,
            SpectrumFftSize = spectrum.FftSize,
            SpectrumWindows = spectrum.Windows,
            DominantFrequencyHz = spectrum.DominantFrequencyHz,
            SpectralCentroidHz = spectrum.SpectralCentroidHz,
            Spectrum = spectrum.Bands
        };
    }

    /// <summary>
    /// Single pass over frames × channels samples; the sample array must hold at least that many
    /// values, or indexing throws IndexOutOfRangeException.
    /// </summary>
    private static LevelMeasurements MeasureLevels(AudioClipData clip, int frames, int sampleCount)
    {
        double peak = 0;
        double sumSquares = 0;
        double sum = 0;
        int silentFrames = 0, clippedSamples = 0, clippedFrames = 0, nonFiniteSamples = 0;
        int channels = clip.Channels;
        float[] samples = clip.Samples;

        for (int frame = 0; frame < frames; frame++)
        {
            bool frameClipped = false;
            double framePeak = 0;
            int baseIndex = frame * channels;
            for (int channel = 0; channel < channels; channel++)
            {
                float sample = samples[baseIndex + channel];
                double value;
                // Non-finite samples are counted and then treated as zero, so one NaN or infinity
                // cannot turn the peak, sum and sum of squares into NaN.
                if (!float.IsFinite(sample))
                {
                    nonFiniteSamples++;
                    value = 0;
                }
                else
                {
                    value = sample;
                }

                double magnitude = Math.Abs(value);
                peak = Math.Max(peak, magnitude);
                framePeak = Math.Max(framePeak, magnitude);
                sum += value;
                sumSquares += value * value;
                // The test uses >= 1.0, so a sample exactly at full scale counts as clipped, and
                // so does a sample beyond it.
                if (magnitude >= 1.0)
                {
                    clippedSamples++;
                    frameClipped = true;
                }
            }

            // A frame counts as silent only if every channel in it stays below the silence
            // amplitude.
            if (framePeak < SilenceAmplitude) silentFrames++;
            if (frameClipped) clippedFrames++;
        }

        return new LevelMeasurements(peak, sumSquares, sum, silentFrames, clippedSamples, clippedFrames, nonFiniteSamples);
    }

    /// <summary>
    /// Deterministically estimates inter-sample peaks with an 8-tap windowed-sinc
    /// interpolator. Every channel and every cyclic phase within each four-sample block
    /// is checked. For four samples per block, phase p corresponds to p / 4 of the
    /// original sample interval; phase 0 is the sample peak itself and is not re-counted.
    /// This is a transparent fixed reconstruction model rather than a full codec model.
    /// </summary>
    private static double MeasureTruePeak(AudioClipData clip, int frames, double samplePeak)
    {
        // With fewer than two frames there is no interval to interpolate, and a zero sample peak
        // means every finite sample is zero, so the sample peak is returned unchanged.
        if (frames < 2 || samplePeak == 0) return samplePeak;

        const int firstOffset = -3;
        const int taps = 8;
        var kernels = BuildTruePeakKernels(firstOffset, taps);
        double peak = samplePeak;
        int channels = clip.Channels;
        float[] samples = clip.Samples;

        // Each iteration interpolates points between this frame and the next, so the last frame
        // starts no interval.
        for (int frame = 0; frame < frames - 1; frame++)
        {
            for (int channel = 0; channel < channels; channel++)
            {
                // Phases 0, 1 and 2 correspond to 0.25, 0.5 and 0.75 of the interval, matching the
                // fractions used in BuildTruePeakKernels.
                for (int phase = 0; phase < 3; phase++)
                {
                    double interpolated = 0;
                    for (int tap = 0; tap < taps; tap++)
                    {
                        // The taps read frames from frame − 3 to frame + 4; taps that fall outside
                        // the clip are skipped, which acts as zero padding at both ends.
                        int sourceFrame = frame + firstOffset + tap;
                        if (sourceFrame < 0 || sourceFrame >= frames) continue;
                        float sample = samples[sourceFrame * channels + channel];
                        if (float.IsFinite(sample)) interpolated += sample * kernels[phase, tap];
                    }
                    // The absolute value is used because a negative overshoot counts as a peak
                    // just as a positive one does.
                    peak = Math.Max(peak, Math.Abs(interpolated));
                }
            }
        }

        return peak;
    }

    /// <summary>
    /// Returns a 3 × taps table, one normalized windowed-sinc kernel per fractional phase, which
    /// MeasureTruePeak applies to the same tap offsets.
    /// </summary>
    private static double[,] BuildTruePeakKernels(int firstOffset, int taps)
    {
        var kernels = new double[3, taps];
        for (int phase = 0; phase < 3; phase++)
        {
            double fraction = (phase + 1) * 0.25;
            double sum = 0;
            for (int tap = 0; tap < taps; tap++)
            {
                int offset = firstOffset + tap;
                // Distance from the interpolation point to each tap; for fraction 0.5 the taps at
                // offsets −3 and 4 lie at 3.5 and −3.5.
                double distanceFromCursor = fraction - offset;
                // Blackman window with half-width 4.25, which is 1 at distance zero and 0 at the
                // edge; the largest distance here is 3.75, so all eight taps get nonzero weight.
                double window = Math.Abs(distanceFromCursor / 4.25) >= 1
                    ? 0
                    : 0.42 + 0.5 * Math.Cos(Math.PI * distanceFromCursor / 4.25)
                        + 0.08 * Math.Cos(2 * Math.PI * distanceFromCursor / 4.25);
                // The zero case avoids 0/0 in sinc; with fractions of 0.25 to 0.75 against integer
                // offsets it never arises, but the guard keeps the kernel defined if the fractions
                // change.
                double sinc = distanceFromCursor == 0
                    ? 1
                    : Math.Sin(Math.PI * distanceFromCursor) / (Math.PI * distanceFromCursor);
                double value = sinc * window;
                kernels[phase, tap] = value;
                sum += value;
            }

            // Normalizing the finite kernel's DC gain prevents an affine offset in
            // the reconstruction model from appearing as significant true peak.
            if (Math.Abs(sum) > 1e-12)
            {
                for (int tap = 0; tap < taps; tap++) kernels[phase, tap] /= sum;
            }
        }

        return kernels;
    }

    /// <summary>
    /// Returns the gated loudness, the number of blocks formed before gating, and whether the
    /// short-clip fallback was used.
    /// </summary>
    private static (double? LoudnessLufs, int Blocks, bool ShortClipExtension)
        MeasureIntegratedLoudness(AudioClipData clip, int frames)
    {
        // An empty clip has no loudness, so it returns null with zero blocks.
        if (frames == 0) return (null, 0, false);

        int channels = clip.Channels;
        int sampleRate = clip.SampleRate;
        // The block is 400 ms and advances by 100 ms; at 48 kHz that is a window of 19,200 frames
        // and a hop of 4,800.
        int window = Math.Max(1, (int)Math.Round(sampleRate * 0.4));
        int hop = Math.Max(1, (int)Math.Round(sampleRate * 0.1));
        // Each channel keeps its own filter history, starting from zeroed default structs so the
        // filters begin at rest.
        var shelfState = new BiquadState[channels];
        var highPassState = new BiquadState[channels];
        var shelf = KWeightingShelf(sampleRate);
        var highPass = KWeightingHighPass(sampleRate);
        // Ring buffer of per-frame weighted energy (summed over channels) for the last window's
        // worth of frames, used to keep a running block sum.
        var squared = new double[window];
        var energies = new List<double>(Math.Max(1, frames / hop));
        double energy = 0, totalEnergy = 0;

        for (int frame = 0; frame < frames; frame++)
        {
            double sumSquares = 0;
            int baseIndex = frame * channels;
            for (int channel = 0; channel < channels; channel++)
            {
                float rawSample = clip.Samples[baseIndex + channel];
                double sample = float.IsFinite(rawSample) ? rawSample : 0;
                // Process is called directly on the array element so the struct's history is
                // updated in place; copying it to a local first would lose the filter state
                // between frames.
                double weighted = shelfState[channel].Process(sample, shelf);
                weighted = highPassState[channel].Process(weighted, highPass);
                // Channels are summed with equal weight.
                sumSquares += weighted * weighted;
            }

            int ringIndex = frame % window;
            // Once the ring is full, the value about to be overwritten leaves the running sum, so
            // energy always covers exactly the last window frames.
            if (frame >= window) energy -= squared[ringIndex];
            squared[ringIndex] = sumSquares;
            energy += sumSquares;
            totalEnergy += sumSquares;

            int filled = frame + 1;
            // Blocks are emitted at the first full window and then every hop; a 1 s clip at 48 kHz
            // yields blocks at 19,200, 24,000 … 48,000 frames, which is 7 blocks. Math.Max clamps
            // tiny negative drift from the running subtraction.
            if (filled >= window && ((filled - window) % hop) == 0)
                energies.Add(Math.Max(0, energy / window));
        }

        bool shortClipExtension = energies.Count == 0;
        if (shortClipExtension)
            // Clips shorter than BS.1770's 400 ms window have no complete block.
            // A deterministic whole-program-energy extension avoids a -infinity edge
            // while retaining the absolute gate's exclusion of extremely quiet audio.
            energies.Add(Math.Max(0, totalEnergy / frames));

        // Absolute gate: blocks with zero energy map to −infinity and are always dropped here.
        var absoluteGated = new List<double>(energies.Count);
        foreach (double blockEnergy in energies)
            if (EnergyToLufs(blockEnergy) > AbsoluteLoudnessGate) absoluteGated.Add(blockEnergy);

        // A clip below the absolute gate has no defined gated loudness value.
        if (absoluteGated.Count == 0) return (null, energies.Count, shortClipExtension);

        // The relative gate sits 10 LU below the loudness of the mean block energy; if that mean
        // is −20 LUFS, blocks at or below −30 LUFS are dropped.
        double relativeGate = EnergyToLufs(Average(absoluteGated)) - 10;
        double gatedSum = 0;
        int retained = 0;
        foreach (double blockEnergy in absoluteGated)
        {
            if (EnergyToLufs(blockEnergy) <= relativeGate) continue;
            gatedSum += blockEnergy;
            retained++;
        }

        // The reported block count includes blocks later removed by either gate.
        return retained == 0
            ? (null, energies.Count, shortClipExtension)
            : (EnergyToLufs(gatedSum / retained), energies.Count, shortClipExtension);
    }

    /// <summary>
    /// Averages one-sided power spectra of Hann-windowed FFTs across windows and channels, then
    /// derives the dominant bin, the centroid and the per-band power sums.
    /// </summary>
    private static SpectrumMeasurements MeasureSpectrum(AudioClipData clip, int frames)
    {
        // Band edges are clamped to Nyquist even for an empty clip, so the empty result has the
        // same band layout as a measured one.
        var emptyBands = new AudioSpectrumBand[BandDefinitions.Length];
        double nyquist = clip.SampleRate * 0.5;
        for (int band = 0; band < emptyBands.Length; band++)
        {
            var definition = BandDefinitions[band];
            emptyBands[band] = new(definition.Name, Math.Min(definition.LowHz, nyquist), Math.Min(definition.HighHz, nyquist), 0, null);
        }
        if (frames == 0)
            return new(SpectrumSize, 0, null, null, emptyBands);

        // Windows overlap nominally by half, up to the cap; 48,000 frames give 1 + 43,904 / 2048 =
        // 22 windows, and clips of up to 6,143 frames still get just one.
        int windows = frames <= SpectrumSize
            ? 1
            : Math.Min(MaxSpectrumWindows, 1 + (frames - SpectrumSize) / (SpectrumSize / 2));
        var real = new double[SpectrumSize];
        var imaginary = new double[SpectrumSize];
        int binCount = SpectrumSize / 2 + 1;
        var power = new double[binCount];
        // The Hann window spans only the copied frames. A clip shorter than SpectrumSize is
        // centred by windowStart and zero-padded; for example, 1,000 frames start at index 1,548.
        var window = new double[SpectrumSize];
        double windowPower = 0;
        int copied = Math.Min(SpectrumSize, frames);
        int windowStart = (SpectrumSize - copied) / 2;
        for (int i = 0; i < copied; i++)
        {
            // A single-frame clip gets weight 1, because the Hann formula would give a nonzero
            // weight that is not meaningful for one sample and the window power must not be zero.
            double value = copied == 1 ? 1 : 0.5 - 0.5 * Math.Cos(2 * Math.PI * (i + 0.5) / copied);
            window[i] = value;
            windowPower += value * value;
        }

        for (int window_index = 0; window_index < windows; window_index++)
        {
            // Several windows are spread evenly from frame 0 to frames − SpectrumSize; a single
            // window over a clip longer than SpectrumSize is centred.
            int start = windows == 1 ? Math.Max(0, (frames - SpectrumSize) / 2) : (int)Math.Round(window_index * (double)(frames - SpectrumSize) / (windows - 1));
            int availableFrames = Math.Min(SpectrumSize, frames - start);
            for (int channel = 0; channel < clip.Channels; channel++)
            {
                // Fft works in place, so both buffers are cleared before each channel is loaded.
                Array.Clear(real);
                Array.Clear(imaginary);
                for (int frame = 0; frame < availableFrames; frame++)
                {
                    float sample = clip.Samples[(start + frame) * clip.Channels + channel];
                    real[windowStart + frame] = (float.IsFinite(sample) ? sample : 0) * window[frame];
                }
                Fft(real, imaginary);
                for (int bin = 0; bin < binCount; bin++)
                {
                    double value = real[bin] * real[bin] + imaginary[bin] * imaginary[bin];
                    bool edge = bin == 0 || bin == SpectrumSize / 2;
                    // Non-edge bins are doubled to fold in their negative-frequency mirror, and
                    // each bin is divided by SpectrumSize times the window's summed squares so
                    // that window length does not scale the result.
                    power[bin] += value * (edge ? 1 : 2) / (SpectrumSize * windowPower);
                }
            }
        }

        double totalWindows = windows * clip.Channels;
        for (int bin = 0; bin < binCount; bin++) power[bin] /= totalWindows;
        double resolution = clip.SampleRate / (double)SpectrumSize;
        double total = 0, weighted = 0, peakPower = 0;
        int dominant = 0;
        // Starts at bin 1, so DC never becomes the dominant frequency and never pulls the
        // centroid; with equal powers the strict comparison keeps the lower bin.
        for (int bin = 1; bin < binCount; bin++)
        {
            double p = power[bin];
            double frequency = bin * resolution;
            total += p;
            weighted += p * frequency;
            if (p > peakPower) { peakPower = p; dominant = bin; }
        }

        var bands = new AudioSpectrumBand[BandDefinitions.Length];
        for (int band = 0; band < bands.Length; band++)
        {
            var definition = BandDefinitions[band];
            double cappedHigh = Math.Min(definition.HighHz, nyquist);
            double cappedLow = Math.Min(definition.LowHz, nyquist);
            double sum = 0;
            // A band whose low edge is at or above Nyquist keeps a zero sum and a null dB value.
            if (definition.LowHz < nyquist)
            {
                // The band that ends at Nyquist also includes the Nyquist bin. At 8 kHz, Nyquist
                // is 4000 Hz and the next band starts at 4000, so the 2000–4000 band is treated as
                // last.
                bool last = cappedHigh == nyquist && (band == bands.Length - 1 || BandDefinitions[band + 1].LowHz >= nyquist);
                for (int bin = 0; bin < binCount; bin++)
                {
                    double frequency = bin * resolution;
                    if (frequency >= definition.LowHz && (last ? frequency <= cappedHigh : frequency < cappedHigh)) sum += power[bin];
                }
            }
            bands[band] = new(definition.Name, cappedLow, cappedHigh, sum, ToPowerDb(sum));
        }

        return new(SpectrumSize, windows,
            peakPower > 0 ? dominant * resolution : null,
            total > 0 ? weighted / total : null,
            bands);
    }

    /// <summary>
    /// In-place iterative radix-2 forward transform with a negative exponent and no scaling; the
    /// array length must be a power of two.
    /// </summary>
    private static void Fft(double[] real, double[] imaginary)
    {
        int n = real.Length;
        // Bit-reversal permutation: j is the bit-reversed counterpart of i, kept up to date by
        // propagating a reversed carry, and each pair is swapped only once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
            j ^= bit;
            if (i < j)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]);
            }
        }

        // Butterfly stages double in length; the twiddle factor is advanced by complex
        // multiplication instead of calling Cos and Sin for every element.
        for (int length = 2; length <= n; length <<= 1)
        {
            double angle = -2 * Math.PI / length;
            double wReal = Math.Cos(angle), wImag = Math.Sin(angle);
            int half = length >> 1;
            for (int block = 0; block < n; block += length)
            {
                double curReal = 1, curImag = 0;
                for (int i = 0; i < half; i++)
                {
                    int even = block + i, odd = even + half;
                    double oddReal = real[odd] * curReal - imaginary[odd] * curImag;
                    double oddImag = real[odd] * curImag + imaginary[odd] * curReal;
                    real[odd] = real[even] - oddReal;
                    imaginary[odd] = imaginary[even] - oddImag;
                    real[even] += oddReal;
                    imaginary[even] += oddImag;
                    double nextReal = curReal * wReal - curImag * wImag;
                    curImag = curReal * wImag + curImag * wReal;
                    curReal = nextReal;
                }
            }
        }
    }

    /// <summary>
    /// High-shelf biquad coefficients, recomputed for each sample rate through k = tan(π·f0 / fs)
    /// and divided by a0, so Process can assume a leading denominator coefficient of 1.
    /// </summary>
    private static BiquadCoefficients KWeightingShelf(int sampleRate)
    {
        const double f0 = 1681.9744509555319;
        const double q = 0.7071752369554196;
        const double db = 3.999843853973347;
        const double pi = 3.141592653589793238462643383279502884;
        double k = Math.Tan(pi * f0 / sampleRate);
        double vh = Math.Pow(10, db / 20);
        double vb = Math.Pow(vh, 0.4996667741545416);
        double a0 = 1 + k / q + k * k;
        return new BiquadCoefficients(
            (vh + vb * k / q + k * k) / a0,
            2 * (k * k - vh) / a0,
            (vh - vb * k / q + k * k) / a0,
            2 * (k * k - 1) / a0,
            (1 - k / q + k * k) / a0);
    }

    /// <summary>
    /// The numerator 1, −2, 1 places a double zero at DC, so this stage removes any constant offset
    /// from the weighted signal.
    /// </summary>
    private static BiquadCoefficients KWeightingHighPass(int sampleRate)
    {
        const double f0 = 38.13547087602444;
        const double q = 0.5003270373238773;
        const double pi = 3.141592653589793238462643383279502884;
        double k = Math.Tan(pi * f0 / sampleRate);
        double a0 = 1 + k / q + k * k;
        return new BiquadCoefficients(
            1 / a0,
            -2 / a0,
            1 / a0,
            2 * (k * k - 1) / a0,
            (1 - k / q + k * k) / a0);
    }

    /// <summary>
    /// Zero energy maps to −infinity, which fails the absolute gate; an energy of 1 gives −0.691
    /// LUFS.
    /// </summary>
    private static double EnergyToLufs(double energy) =>
        energy <= 0 ? double.NegativeInfinity : -0.691 + 10 * Math.Log10(energy);

    /// <summary>
    /// Callers pass only nonempty lists, since the absolute-gate check returns before this runs on
    /// an empty one.
    /// </summary>
    private static double Average(List<double> values)
    {
        double sum = 0;
        foreach (double value in values) sum += value;
        return sum / values.Count;
    }

    /// <summary>
    /// Amplitude to decibels; 0.5 gives ≈ −6.02, and zero or non-finite input gives null instead of
    /// −infinity.
    /// </summary>
    private static double? ToAmplitudeDb(double amplitude) =>
        amplitude > 0 && double.IsFinite(amplitude) ? 20 * Math.Log10(amplitude) : null;

    /// <summary>
    /// Power quantities use 10·log10, so doubling the power adds about 3.01 dB.
    /// </summary>
    private static double? ToPowerDb(double power) =>
        power > 0 && double.IsFinite(power) ? 10 * Math.Log10(power) : null;

    private readonly record struct BandDefinition(string Name, double LowHz, double HighHz);

    private readonly record struct LevelMeasurements(double SamplePeak, double SumSquares, double Sum,
        int SilentFrames, int ClippedSamples, int ClippedFrames, int NonFiniteSamples);

    private readonly record struct SpectrumMeasurements(int FftSize, int Windows, double? DominantFrequencyHz,
        double? SpectralCentroidHz, IReadOnlyList<AudioSpectrumBand> Bands);

    /// <summary>
    /// A1 and A2 are the feedback coefficients after division by a0.
    /// </summary>
    private readonly record struct BiquadCoefficients(double B0, double B1, double B2, double A1, double A2);

    /// <summary>
    /// Mutable struct holding two past inputs and two past outputs, one per channel and per filter
    /// stage; callers must update it through its array slot.
    /// </summary>
    private struct BiquadState
    {
        private double _x1, _x2, _y1, _y2;

        public double Process(double input, BiquadCoefficients coefficients)
        {
            double output = coefficients.B0 * input + coefficients.B1 * _x1 + coefficients.B2 * _x2
                - coefficients.A1 * _y1 - coefficients.A2 * _y2;
            // History shifts only after the output is computed, so this sample's output uses the
            // previous two inputs and outputs.
            _x2 = _x1;
            _x1 = input;
            _y2 = _y1;
            _y1 = output;
            return output;
        }
    }
}
