namespace Lornera.Engine.Core {
    /// <summary>Replication tier chosen by <see cref="RelevanceTierPolicy"/> from distance.</summary>
    public enum UpdateTier {
        Near,
        Mid,
        Far,
        Dormant
    }

    /// <summary>Kind of cheating suspicion reported to <see cref="AntiCheatMonitor"/>.</summary>
    public enum ViolationType {
        Movement,
        RateLimit,
        InvalidInput
    }
}
