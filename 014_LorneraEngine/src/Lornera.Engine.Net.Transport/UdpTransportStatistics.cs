namespace Lornera.Engine.Net.Transport
{
    /// <summary>
    /// A snapshot of a <see cref="UdpTransport"/>'s datagram counters and its latest round-trip
    /// estimates, in milliseconds.
    /// </summary>
    public readonly record struct UdpTransportStatistics(
        long PacketsSent,
        long BytesSent,
        long PacketsReceived,
        long BytesReceived,
        long RetransmittedPackets,
        long RetransmittedBytes,
        long RttSamples,
        double LatestRttMilliseconds,
        double SmoothedRttMilliseconds,
        double RttVariationMilliseconds,
        double RtoMilliseconds);
}
