namespace Lornera.Engine.Framework;

/// <summary>
/// Captured component state for a hot-swap replacement: the authored enabled flag, the
/// lifecycle phases entered with their generations, and a script's order and start flag.
/// </summary>
internal record struct ComponentReplacementState
{
    public bool Enabled;
    public bool AttachEntered;
    public bool EnableEntered;
    public bool WorldEntered;
    public bool PoolSpawnEntered;
    public World? WorldNotificationWorld;
    public ulong AttachmentGeneration;
    public long WorldAdmissionGeneration;
    public ulong PoolSpawnGeneration;
    /// <summary>
    /// The base Component never captures Order and Started, so they stay at their defaults unless
    /// an override fills them.
    /// </summary>
    public int Order;
    public bool Started;
}
