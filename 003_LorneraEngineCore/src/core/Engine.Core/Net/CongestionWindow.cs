namespace Lornera.Engine.Core {
    /// <summary>
    /// Sender-side AIMD congestion window for reliable delivery: +1/window growth per ack
    /// (additive increase) and a halving on loss (multiplicative decrease), bounded to
    /// [MinWindow, MaxWindow]. The bounds are plain constructor arguments the caller owns.
    /// </summary>
    public sealed class CongestionWindow {
        /// <summary>
        /// Kept as a double so sub-packet growth accumulates. Window and CanSend truncate it.
        /// </summary>
        private double _window;
        private int _inFlight;

        /// <summary>Creates a window clamped to [<paramref name="minWindow"/>, <paramref name="maxWindow"/>].</summary>
        public CongestionWindow(int initialWindow = 4, int minWindow = 2, int maxWindow = 256) {
            MinWindow = minWindow < 1 ? 1 : minWindow;
            // Compared against the already-clamped MinWindow, so MaxWindow is never below
            // MinWindow. Both must be set before Clamp runs on the next line.
            MaxWindow = maxWindow < MinWindow ? MinWindow : maxWindow;
            _window = Clamp(initialWindow);
        }

        /// <summary>Floor the window is never reduced below.</summary>
        public int MinWindow { get; }
        /// <summary>Ceiling the window never exceeds, e.g. the peer's receive capacity.</summary>
        public int MaxWindow { get; }

        /// <summary>Whole-packet window value currently in force.</summary>
        public int Window {
            get { return (int)_window; }
        }

        /// <summary>Packets sent but not yet acked or declared lost.</summary>
        public int InFlight {
            get { return _inFlight; }
        }

        /// <summary>True while in-flight is below the current window.</summary>
        public bool CanSend {
            get { return _inFlight < (int)_window; }
        }

        /// <summary>Records a packet as sent, consuming one window slot.</summary>
        public void OnSent() {
            _inFlight++;
        }

        /// <summary>
        /// A packet was acknowledged: frees its in-flight slot and grows the window by
        /// roughly one per full window of acks (additive increase).
        /// </summary>
        public void OnAcked() {
            // Guarded so a duplicate or late ack cannot push the in-flight count below zero.
            if (_inFlight > 0) {
                _inFlight--;
            }

            // Each ack adds 1/window: a window of 4 grows by 0.25 per ack and reaches 5 after four
            // acks.
            _window = Clamp(_window + 1.0d / _window);
        }

        /// <summary>
        /// A packet was declared lost (an RTO fired without its ack): frees its in-flight
        /// slot and halves the window (multiplicative decrease, clamped to the floor).
        /// </summary>
        public void OnLoss() {
            if (_inFlight > 0) {
                _inFlight--;
            }

            // A window of 5.5 becomes 2.75, so 2 sends are allowed. With the default floor, 3
            // becomes 2, not 1.5.
            _window = Clamp(_window / 2.0d);
        }

        private double Clamp(double w) {
            if (w < MinWindow) {
                return MinWindow;
            }

            return w > MaxWindow ? MaxWindow : w;
        }
    }
}
