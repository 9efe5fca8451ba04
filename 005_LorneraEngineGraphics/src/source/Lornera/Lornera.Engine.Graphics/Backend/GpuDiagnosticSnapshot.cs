namespace Lornera.Engine.Graphics
{
    /// <summary>
    /// Point-in-time view of a backend's health: whether the device was lost (and why),
    /// plus the count and last of the validation/runtime errors it reported.
    /// </summary>
    public readonly struct GpuDiagnosticSnapshot
    {
        public GpuDiagnosticSnapshot(bool isDeviceLost, string deviceLostReason, string deviceLostMessage,
                                     long errorCount, string lastErrorType, string lastErrorMessage)
        {
            IsDeviceLost = isDeviceLost;
            DeviceLostReason = deviceLostReason;
            DeviceLostMessage = deviceLostMessage;
            ErrorCount = errorCount;
            LastErrorType = lastErrorType;
            LastErrorMessage = lastErrorMessage;
        }

        public bool IsDeviceLost { get; }
        public string DeviceLostReason { get; }
        public string DeviceLostMessage { get; }
        public long ErrorCount { get; }
        public string LastErrorType { get; }
        public string LastErrorMessage { get; }

        /// <summary>A device that is alive and has reported no errors.</summary>
        public static GpuDiagnosticSnapshot Healthy { get; } =
            new(false, string.Empty, string.Empty, 0, string.Empty, string.Empty);
    }
}
