using Lornera.Engine.Net.Transport;

namespace Lornera.Engine.Net.Runtime;

public readonly struct SyncTypeSettings
{
    /// <summary>
    /// new() zero-initialises the struct, which equals the constructor defaults: ServerOnly,
    /// Observers, zero send rate and the default channel.
    /// </summary>
    public static readonly SyncTypeSettings Default = new();

    public readonly WritePermission WritePermission;
    public readonly ReadPermission ReadPermission;
    /// <summary>
    /// A zero send rate means changes are sent without waiting.
    /// </summary>
    public readonly float SendRate;       // seconds between sends; 0 = immediate
    public readonly Channel Channel;

    public SyncTypeSettings(WritePermission write = WritePermission.ServerOnly,
                            ReadPermission read = ReadPermission.Observers,
                            float sendRate = 0f,
                            Channel channel = default)
    {
        WritePermission = write;
        ReadPermission = read;
        SendRate = sendRate;
        Channel = channel;
    }
}
