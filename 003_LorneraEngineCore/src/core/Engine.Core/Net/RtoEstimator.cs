/*
 * Turns round-trip samples into an exponentially smoothed mean and mean deviation, and derives a
 * retransmission timeout of mean plus four deviations, clamped to MinRtoMs through MaxRtoMs.
 */
using System;

namespace Lornera.Engine.Core {
    public sealed class RtoEstimator {
        private double _srtt;
        private double _rttvar;
        
        private bool _init;
        
        private const double Alpha = 0.125d;
        private const double Beta = 0.25d; 

        // Lower bound on the timeout, in milliseconds.
        public double MinRtoMs { get; set; } = 50.0d;
        
        // Upper bound on the timeout, in milliseconds.
        public double MaxRtoMs { get; set; } = 3000.0d;
        
        public double SmoothedRttMs {
            get { return _srtt; }
        }

        public double RttVarianceMs {
            get { return _rttvar; }
        }

        public void AddSample(double rttMs) {
            if (rttMs < 0.0d) {
                rttMs = 0.0d;
            }

            // Until this first sample arrives, RtoMs returns MinRtoMs. The sample then seeds both
            // values directly, e.g. 80 ms gives a mean of 80 and a deviation of 40.
            if (!_init) {
                _srtt = rttMs;
                _rttvar = rttMs / 2.0d;
                _init = true;
                return;
            }

            // Deviation is updated first so it measures the sample against the previous mean; 0.75
            // and 0.875 equal 1 - Beta and 1 - Alpha. Example: mean 100, deviation 50, sample 140
            // gives deviation 47.5 and mean 105.
            _rttvar = (0.75d * _rttvar) + (Beta * System.Math.Abs(_srtt - rttMs));
            _srtt = (0.875d * _srtt) + (Alpha * rttMs);
        }

        public double RtoMs {
            get {
                if (!_init) {
                    return MinRtoMs;
                }

                // With those values, 105 + 4 * 47.5 = 295 ms, inside the default clamp.
                double candidate = _srtt + (4.0d * _rttvar);
                
                if (candidate < MinRtoMs) {
                    return MinRtoMs;
                } else if (candidate > MaxRtoMs) {
                    return MaxRtoMs;
                } else {
                    return candidate;
                }
            }
        }
    }
}
