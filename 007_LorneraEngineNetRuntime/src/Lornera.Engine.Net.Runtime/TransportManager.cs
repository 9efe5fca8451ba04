/*
 * Wraps an ITransport. Writers and byte arrays become ArraySegments before each send, and the
 * incoming and outgoing iteration calls pass straight through.
 */
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Engine.Net.Runtime;

/// <summary>Thin facade over ITransport.</summary>
public sealed class TransportManager
{
    public TransportManager(ITransport transport) => Transport = transport;

    /// <summary>The active transport.</summary>
    public ITransport Transport { get; }

    public void SendToServer(Channel channel, Writer writer)
        => Transport.SendToServer(channel, writer.GetArraySegment());

    public void SendToClient(Channel channel, Writer writer, int connectionId)
        => Transport.SendToClient(channel, writer.GetArraySegment(), connectionId);

    /// <summary>
    /// The segment spans the whole array from offset zero and refers to it without copying.
    /// </summary>
    public void SendToClient(Channel channel, byte[] data, int connectionId)
        => Transport.SendToClient(channel, new ArraySegment<byte>(data), connectionId);

    /// <summary>
    /// The bool chooses whether the pass runs for the server side or the client side of the
    /// transport.
    /// </summary>
    public void IterateIncoming(bool server) => Transport.IterateIncoming(server);
    public void IterateOutgoing(bool asServer) => Transport.IterateOutgoing(asServer);
}
