namespace Lornera.Engine.Net.Transport
{
    /// <summary>Delivery channel of a transport send. Transports index channels as 0 and 1.</summary>
    public enum Channel : byte
    {
        /// <summary>Delivered once and in send order.</summary>
        Reliable = 0,

        /// <summary>Best effort: may be lost.</summary>
        Unreliable = 1,

        /// <summary>The reliable channel, which is already ordered.</summary>
        ReliableOrdered = Reliable,

        /// <summary>The unreliable channel; receivers discard stale data by their own sequence numbers.</summary>
        UnreliableSequenced = Unreliable,
    }
}
