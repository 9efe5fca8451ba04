using System;

namespace Lornera.Engine.Net.Transport
{
    /// <summary>
    /// Retransmission-timeout estimator for one UDP peer, after RFC 6298: smoothed RTT and RTT
    /// variation from unambiguous acknowledgements, and exponential back-off while frames are resent.
    /// <para>The <c>default</c> value is ready to use: before the first sample it reports
    /// <see cref="InitialRtoSeconds"/>.</para>
    /// </summary>
    public struct UdpRtoEstimator
    {
        public const double InitialRtoSeconds = 0.25;
        public const double MinRtoSeconds = 0.1;
        public const double MaxRtoSeconds = 2.0;

        private const double SmoothingGain = 1.0 / 8.0;
        private const double VariationGain = 1.0 / 4.0;

        private bool _hasSample;
        private double _smoothedRtt;
        private double _rttVariation;
        private double _latestRtt;
        private int _backOffs;

        public double SmoothedRttSeconds => _smoothedRtt;
        public double RttVariationSeconds => _rttVariation;
        public double LatestRttSeconds => _latestRtt;

        /// <summary>The current timeout, including back-off, clamped to [<see cref="MinRtoSeconds"/>, <see cref="MaxRtoSeconds"/>].</summary>
        public double RtoSeconds
        {
            get
            {
                double rto = _hasSample
                    ? Math.Clamp(_smoothedRtt + 4.0 * _rttVariation, MinRtoSeconds, MaxRtoSeconds)
                    : InitialRtoSeconds;
                for (int i = 0; i < _backOffs && rto < MaxRtoSeconds; i++)
                    rto *= 2.0;
                return Math.Min(rto, MaxRtoSeconds);
            }
        }

        /// <summary>Doubles the timeout after a retransmission, up to <see cref="MaxRtoSeconds"/>.</summary>
        public void BackOff()
        {
            if (RtoSeconds < MaxRtoSeconds)
                _backOffs++;
        }

        /// <summary>
        /// Takes an RTT sample from an acknowledged frame first sent at <paramref name="firstSent"/>.
        /// Frames that were resent are ambiguous (Karn's rule) and give no sample.
        /// </summary>
        public bool TryAddAcknowledgement(double firstSent, int resendCount, double now, out double sampleSeconds)
        {
            sampleSeconds = now - firstSent;
            if (resendCount != 0 || !(sampleSeconds >= 0.0) || double.IsInfinity(sampleSeconds))
            {
                sampleSeconds = 0.0;
                return false;
            }

            if (_hasSample)
            {
                _rttVariation += VariationGain * (Math.Abs(_smoothedRtt - sampleSeconds) - _rttVariation);
                _smoothedRtt += SmoothingGain * (sampleSeconds - _smoothedRtt);
            }
            else
            {
                _smoothedRtt = sampleSeconds;
                _rttVariation = sampleSeconds / 2.0;
                _hasSample = true;
            }
            _latestRtt = sampleSeconds;
            _backOffs = 0;
            return true;
        }
    }
}
