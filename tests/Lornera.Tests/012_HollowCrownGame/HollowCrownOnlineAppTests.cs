/*
 * Plays a full online session over a real WebSocket server on a free loopback port, with
 * HollowCrownOnlineApp as the room owner and a second HollowCrownOnlineClient as the guest. Frame
 * advances the app by one frame, then pumps the guest and the server for a set number of server
 * ticks, and Until repeats frames until a condition holds or 20 seconds pass. The scenario creates
 * a room through the entry screen, has the guest join and both ready up, starts the match, and
 * steers both players. The guest then hunts the idle host to end the match, R returns both players
 * to the lobby, and Escape leaves the client.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using HollowCrown.Core;
using HollowCrown.Game;
using HollowCrown.Net;
using HollowCrown.Server;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Platform;
using Lornera.Engine.Platform.Desktop;

namespace Lornera.Tests.HollowCrownGame;

// Real-time networking against a live server: run alone, not beside the other tests on CI's two cores.
[CollectionDefinition(nameof(HollowCrownOnlineAppTests), DisableParallelization = true)]
public class HollowCrownOnlineAppTestsCollection { }

[Collection(nameof(HollowCrownOnlineAppTests))]
public class HollowCrownOnlineAppTests
{
    const double Tick = 1.0 / 30.0;

    [Fact]
    public void The_online_app_creates_a_room_readies_starts_plays_in_lockstep_and_returns_to_the_room()
    {
        int port;
        // Binding to port 0 takes a free loopback port from the OS; it is released before the
        // server binds it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var url = $"ws://127.0.0.1:{port}/ws";
        using var serverTransport = new WebSocketServerTransport(url);
        var server = new NetworkManager(serverTransport, typeof(HelloRequest).Assembly);
        _ = new HollowCrownServer(server);
        server.StartServer();

        var device = new NullGraphicsDevice(1280, 720);
        var app = new HollowCrownOnlineApp(url, "player");
        HollowCrownOnlineClient? guest = null;
        var input = app.Input;
        Func<FixVec2> guestSteering = () => FixVec2.Zero;
        int serverTicksPerFrame = 1;
        // Each frame ends with a 10 ms sleep so socket traffic can move between pumps.
        void Frame()
        {
            DesktopHost.RunFrames(app, 1, Tick, device);
            for (int i = 0; i < serverTicksPerFrame; i++)
            {
                // The guest sends zero steering until its simulation exists.
                guest?.Pump(Tick, guest.Simulation is null ? FixVec2.Zero : guestSteering());
                server.Pump(); // one server tick
            }
            Thread.Sleep(10);
        }
        void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // On timeout the message reports the app client's state and error.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), $"timed out in {app.Client?.State}: {app.Client?.ErrorMessage}");
                Frame();
            }
        }
        void Press(Key key) { input.SetKey(key, true); Frame(); input.SetKey(key, false); Frame(); }
        // Click moves the pointer, presses the primary button for one frame, then releases it for
        // one.
        void Click(float x, float y) { input.SetPointer(new Vector2(x, y)); input.SetButton(PointerButton.Primary, true); Frame(); input.SetButton(PointerButton.Primary, false); Frame(); }

        try
        {
            // Entry screen: clear the name, type another, then click CREATE ROOM (the canvas is the 1280×720 surface).
            Frame();
            // Delete clears the default name before new characters are typed; the name is later
            // reported in upper case.
            Press(Key.Delete);
            foreach (char c in "Ada") input.AddTextInput(c);
            Frame();
            // The click lands inside the CREATE ROOM button on the 1280 by 720 surface.
            Click(108 + 148, 459 + 32);
            Until(() => app.Client?.State == HollowCrownOnlineState.Lobby);
            var host = app.Client!;
            Assert.Equal("ADA", host.PlayerName);
            Assert.True(host.IsOwner);

            // The guest joins the host's room by its lobby code.
            guest = new HollowCrownOnlineClient(url, "GUEST", host.LobbyCode);
            guest.Connect();
            Until(() => guest.State == HollowCrownOnlineState.Lobby && host.Lobby!.Members.Count == 2);
            guest.SetReady(true);
            // R readies the host; once both are ready the owner can start.
            Press(Key.R);
            Until(() => host.CanStartMatch);
            Click(894 + 141, 482 + 32);
            Until(() => host.State == HollowCrownOnlineState.InMatch && guest.State == HollowCrownOnlineState.InMatch);

            // S steers the local Maw toward simulation +Y; both clients replay the server's ticks and agree on its hash.
            app.Simulation!.TryGetMaw(host.LocalMawId, out var start);
            // A missing Maw gives NaN, which fails every comparison.
            float Y() => app.Simulation!.TryGetMaw(host.LocalMawId, out var maw) ? maw.Position.Y.ToFloat() : float.NaN;
            input.SetKey(Key.S, true);
            // The loop also waits until the guest's simulation is within 5 ticks of the host's.
            Until(() => Y() > start.Position.Y.ToFloat() + 1f && guest.Simulation!.TickIndex >= app.Simulation!.TickIndex - 5);
            input.SetKey(Key.S, false);
            Assert.Equal(HollowCrownOnlineState.InMatch, host.State);
            Assert.Equal(HollowCrownOnlineState.InMatch, guest.State);
            Assert.True(app.LastDrawCalls > 0);

            // The guest grows on props it can swallow, then swallows the idle host: the match ends, the owner
            // (the app) sees the results and R brings both back to the room.
            guestSteering = () => Hunt(guest.Simulation!, guest.LocalMawId, host.LocalMawId);
            // Four server ticks per frame speed up the hunt; the rate is set back to one
            // afterwards.
            serverTicksPerFrame = 4;
            Until(() => host.State == HollowCrownOnlineState.Results && guest.State == HollowCrownOnlineState.Results);
            Assert.Equal(guest.LocalMawId, app.Simulation!.WinnerMawId);
            Assert.True(app.LastDrawCalls > 0);
            serverTicksPerFrame = 1;
            Press(Key.R);
            Until(() => host.State == HollowCrownOnlineState.Lobby && guest.State == HollowCrownOnlineState.Lobby);
            Assert.Null(app.Simulation);

            Press(Key.Escape);
            // Escape drops the client but keeps the app running.
            Assert.Null(app.Client);
            Assert.True(app.IsRunning);
        }
        finally
        {
            // The guest, the app and the server connection are shut down even when an assertion
            // fails.
            guest?.Dispose();
            app.Stop();
            server.Server.StopConnection();
        }
    }

    /// <summary>Toward the nearest prop the hunter can swallow until it weighs twice its prey, then toward the prey.</summary>
    static FixVec2 Hunt(HollowCrownSimulation simulation, int hunterId, int preyId)
    {
        simulation.TryGetMaw(hunterId, out var hunter);
        simulation.TryGetMaw(preyId, out var prey);
        var target = prey.Position;
        // While the hunter weighs less than twice its prey, the nearest available prop that fits
        // its mouth replaces the prey as the target.
        if (hunter.Mass < prey.Mass * 2)
        {
            var mouth = HollowCrownBalance.GetMouthRadius(hunter.Mass);
            float best = float.MaxValue;
            foreach (var prop in simulation.Props)
            {
                float distance = (prop.Position - hunter.Position).Length.ToFloat();
                if (prop.Lifecycle == PropLifecycle.Available && distance < best &&
                    HollowCrownBalance.CanSwallow(HollowCrownPropCatalog.Get(prop.Kind).FootprintRadius, mouth))
                    (best, target) = (distance, prop.Position);
            }
        }
        var toward = target - hunter.Position;
        // The zero check returns zero when already on target, since a zero vector cannot be
        // normalized.
        return toward == FixVec2.Zero ? FixVec2.Zero : toward.Normalized();
    }
}
