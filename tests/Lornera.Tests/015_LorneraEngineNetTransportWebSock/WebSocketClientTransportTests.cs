/*
 * Runs the WebSocket client transport against an HttpListener on a free loopback port and pumps it
 * with IterateIncoming alone. One test sends through an echo server and checks that both messages
 * come back on the Reliable channel and that an oversized send stops the connection. The other
 * test has the server close first and checks that the client answers the close handshake.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Lornera.Engine.Net.Transport;
using Lornera.Engine.Net.Transport.WebSocket.Client;

namespace Lornera.Tests.NetTransportWebSocket;

public class WebSocketClientTransportTests
{
    // A local echo endpoint: every binary message comes back unchanged.
    static async Task EchoOnce(HttpListener listener)
    {
        // Serves a single client: each message is joined from its fragments in the 64 KiB buffer
        // until EndOfMessage and echoed back as one binary frame. The loop ends on a close
        // message, on a socket that is no longer open, or on an abort.
        var context = await listener.GetContextAsync();
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var buffer = new byte[64 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                int count = 0;
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    count += result.Count;
                }
                while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                await socket.SendAsync(new ArraySegment<byte>(buffer, 0, count), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
        }
        catch (WebSocketException)
        {
            // The client aborted.
        }
    }

    static void PumpUntil(ITransport transport, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out pumping the WebSocket transport");
            transport.IterateIncoming(false);
            Thread.Sleep(1);
        }
    }

    [Fact]
    public async Task CarriesBinaryFramesToALocalEndpointAndStopsOnOversizedSends()
    {
        int port;
        // Binding port 0 and then releasing it yields a port that was free a moment before the
        // HttpListener takes it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var server = EchoOnce(listener);

        await using var transport = new WebSocketClientTransport($"ws://127.0.0.1:{port}/");
        var states = new List<LocalConnectionState>();
        var received = new List<(Channel Channel, byte[] Data)>();
        transport.OnLocalConnectionState += a => states.Add(a.State);
        transport.OnClientReceivedData += d => received.Add((d.Channel, d.Data.ToArray()));

        Assert.False(transport.StartConnection(true)); // client only
        Assert.True(transport.StartConnection(false));
        PumpUntil(transport, () => states.Contains(LocalConnectionState.Started));

        // A 32 768-byte frame is echoed intact, while the 32 769-byte send below stops the
        // connection, so the send limit lies exactly between the two.
        byte[] frame = Enumerable.Range(0, 32768).Select(i => (byte)i).ToArray();
        transport.SendToServer(Channel.Unreliable, new ArraySegment<byte>(frame));
        transport.SendToServer(Channel.Reliable, new ArraySegment<byte>(new byte[] { 1, 2, 3 }));
        PumpUntil(transport, () => received.Count == 2);
        Assert.Equal(frame, received[0].Data);
        Assert.Equal(new byte[] { 1, 2, 3 }, received[1].Data);
        // The echo comes back in binary frames, and the transport reports each one on Reliable,
        // whatever channel the send used.
        Assert.All(received, r => Assert.Equal(Channel.Reliable, r.Channel));
        Assert.Null(transport.LastSendError);

        // The oversized send is not thrown to the caller: the transport records an
        // InvalidDataException in LastSendError and moves to Stopped.
        transport.SendToServer(Channel.Reliable, new ArraySegment<byte>(new byte[32769]));
        PumpUntil(transport, () => states[^1] == LocalConnectionState.Stopped);
        Assert.IsType<InvalidDataException>(transport.LastSendError);
        Assert.Equal(LocalConnectionState.Stopped, transport.GetConnectionState(false));
        // The echo task ends once the client's socket is gone; waiting on it keeps the listener
        // alive until then.
        await server.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task AnswersTheServersCloseSoTheServerClosesCleanly()
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var server = Task.Run(async () =>
        {
            var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); // waits for the client's reply
            return socket.State;
        });

        await using var transport = new WebSocketClientTransport($"ws://127.0.0.1:{port}/");
        var states = new List<LocalConnectionState>();
        transport.OnLocalConnectionState += a => states.Add(a.State);
        Assert.True(transport.StartConnection(false));
        PumpUntil(transport, () => states.Contains(LocalConnectionState.Stopped));
        // A Closed state on the server side shows that the client replied to the close, while the
        // client itself reported Stopped.
        Assert.Equal(WebSocketState.Closed, await server.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
