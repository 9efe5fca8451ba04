/*
 * Tracks a smoothed amplitude envelope of an audio clip. Each Process call takes the peak of the
 * mono-mixed samples in one window starting at a given frame, then moves the stored envelope
 * toward that peak with a one-pole filter. It uses the attack time when the peak is above the
 * envelope and the release time otherwise. The envelope persists across calls until Reset, so
 * successive calls build on each other.
 */
using System;

namespace Lornera.Engine.Audio
{
    public sealed class AudioAmplitudeAnalyzer
    {
        private double _attackSec = 0.012;
        private double _releaseSec = 0.080;
        private double _env;
        private int _sampleRate = 48000;

        public AudioAmplitudeAnalyzer(float attackMs = 12, float releaseMs = 80, int sampleRate = 48000)
        {
            SetTimes(attackMs, releaseMs, sampleRate);
        }

        public void SetTimes(float attackMs, float releaseMs, int sampleRate)
        {
            // Clamping keeps the sample rate at least 1 and both time constants at least 0.1 ms,
            // so the divisions in Process never divide by zero.
            _sampleRate = sampleRate < 1 ? 1 : sampleRate;
            _attackSec = Math.Max(0.0001, attackMs * 0.001);
            _releaseSec = Math.Max(0.0001, releaseMs * 0.001);
        }

        public float Envelope => (float)_env;

        public void Reset()
        {
            _env = 0.0;
        }

        public float Process(AudioClipData clip, int frame, int window = 0)
        {
            if (window <= 0)
            {
                // With no window given, ten milliseconds of frames are used, e.g. 48000 / 100 =
                // 480.
                window = Math.Max(1, _sampleRate / 100);
            }

            double dt = (double)window / (double)_sampleRate;

            double peak = 0.0;
            if (clip is not null && clip.Frames > 0)
            {
                int end = Math.Min(clip.Frames, frame + window);
                int start = Math.Max(0, frame);
                for (int f = start; f < end; f++)
                {
                    double mono = 0.0;
                    for (int c = 0; c < clip.Channels; c++)
                    {
                        mono += clip.At(f, c);
                    }

                    // Channels are averaged before taking the absolute value, so channels of
                    // opposite sign partly cancel.
                    mono = Math.Abs(mono / clip.Channels);
                    if (mono > peak)
                    {
                        peak = mono;
                    }
                }
            }

            double tau = peak > _env ? _attackSec : _releaseSec;
            // Example at 48 kHz with a 480-frame window: dt = 0.01, so a rising step with 12 ms
            // attack gives coeff ≈ 0.565, while a falling step with 80 ms release gives ≈ 0.118.
            double coeff = 1.0 - Math.Exp(-dt / tau);
            _env += (peak - _env) * coeff;
            if (_env < 0.0)
            {
                _env = 0.0;
            }

            return (float)_env;
        }
    }
}
