/*
 * Provides the shared fixture for the network runtime tests: a server and a client NetworkManager
 * over one loopback transport. The same three prefabs are registered on both managers, so their
 * contract hashes agree. The optional callbacks run before StartServer and StartClient, which lets
 * a test change authentication or registrations, and the constructor pumps one frame before
 * returning. Probe, Mover and Chat are the behaviours and the message that the tests spawn and
 * send.
 */
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Tests.NetRuntime;

/// <summary>A server and a client <see cref="NetworkManager"/> over one <see cref="LoopbackTransport"/>, both pumped per frame.</summary>
internal sealed class NetworkSession
{
    public const ushort ProbePrefab = 1, MoverPrefab = 2, VisualPrefab = 3;

    public readonly LoopbackTransport Transport = new();
    public readonly NetworkManager Server;
    public readonly NetworkManager Client;

    public NetworkSession(Action<NetworkManager>? configureServer = null, Action<NetworkManager>? configureClient = null)
    {
        Server = new NetworkManager(Transport);
        Client = new NetworkManager(Transport);
        foreach (var manager in new[] { Server, Client })
        {
            // Each manager gets its own factories, and the visual prefab also passes the contracts
            // of its two behaviours.
            manager.Prefabs.Register(ProbePrefab, () => new NetworkObject(new Probe()));
            manager.Prefabs.Register(MoverPrefab, () => new NetworkObject(new Mover()));
            manager.Prefabs.Register(VisualPrefab,
                () => new NetworkObject(new NetworkTransformBehaviour(), new NetworkSpriteAnimatorBehaviour()),
                NetworkTransformBehaviour.CreateContract(), NetworkSpriteAnimatorBehaviour.CreateContract());
        }
        configureServer?.Invoke(Server);
        configureClient?.Invoke(Client);
        Server.StartServer();
        Client.StartClient();
        Pump();
    }

    /// <summary>The server's connection for the loopback client.</summary>
    public NetworkConnection Connection => Server.Server.Clients[LoopbackTransport.LocalClientId];

    /// <summary>
    /// Within each frame the server is pumped before the client.
    /// </summary>
    public void Pump(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Server.Pump();
            Client.Pump();
        }
    }

    /// <summary>The client's replica of a server object.</summary>
    public NetworkObject Replica(NetworkObject serverObject) => Client.Client.Spawned[serverObject.ObjectId];
}

internal readonly record struct Stats(int A, int B);

/// <summary>Sync vars of every kind and one RPC of each direction.</summary>
internal sealed class Probe : NetworkBehaviour
{
    /// <summary>
    /// Builds a per-field delta for Stats: each Field supplies a getter, writer, reader and a
    /// with-expression setter for A or B.
    /// </summary>
    private static readonly FieldDelta<Stats> StatsDelta = FieldDelta<Stats>.Build()
        .Field(s => s.A, (w, v) => w.WriteInt32(v), r => r.ReadInt32(), (s, v) => s with { A = v })
        .Field(s => s.B, (w, v) => w.WriteInt32(v), r => r.ReadInt32(), (s, v) => s with { B = v })
        .Done();

    /// <summary>
    /// Health uses the default settings, Ammo goes over the unreliable channel, and Secret can be
    /// read only by the owner. Stats is sent as field deltas, with a writer and reader for whole
    /// values.
    /// </summary>
    public readonly SyncVar<int> Health = Int(100, default);
    public readonly SyncVar<int> Ammo = Int(0, new SyncTypeSettings(channel: Channel.Unreliable));
    public readonly SyncVar<int> Secret = Int(0, new SyncTypeSettings(read: ReadPermission.OwnerOnly));
    public readonly DeltaSyncVar<Stats> Stats = new(default, StatsDelta,
        (w, s) => { w.WriteInt32(s.A); w.WriteInt32(s.B); }, r => new Stats(r.ReadInt32(), r.ReadInt32()));

    public readonly List<string> Heard = new();
    public readonly List<bool> OwnershipChanges = new();

    public Probe()
    {
        // The server object and the replica both build Probe through this constructor, so
        // registration order is the same on both sides.
        RegisterSync(Health);
        RegisterSync(Ammo);
        RegisterSync(Secret);
        RegisterSync(Stats);
    }

    private static SyncVar<int> Int(int initial, SyncTypeSettings settings) =>
        new(initial, (w, v) => w.WriteInt32(v), r => r.ReadInt32()) { Settings = settings };

    protected override void RegisterRpcHandlers()
    {
        // RPC 1 runs on the server and logs the sender id with the text; RPC 2 runs on clients and
        // is shared by Announce and Whisper.
        RegisterServerRpc(1, (r, sender) => Heard.Add($"{sender.ClientId}:{r.ReadString()}"));
        RegisterClientRpc(2, r => Heard.Add(r.ReadString()!));
    }

    public override void OnOwnershipClient(bool isOwner) => OwnershipChanges.Add(isOwner);

    public void Shout(string text) => Send(text, w => SendServerRpc(1, w));

    /// <summary>
    /// bufferLast keeps this RPC, so observers that arrive later still receive it.
    /// </summary>
    public void Announce(string text) => Send(text, w => SendObserversRpc(2, w, bufferLast: true));

    public void Whisper(NetworkConnection target, string text) => Send(text, w => SendTargetRpc(target, 2, w));

    /// <summary>
    /// The writer from RetrieveWriter is disposed by using only after send has used it.
    /// </summary>
    private void Send(string text, Action<Writer> send)
    {
        using var w = RetrieveWriter();
        w.WriteString(text);
        send(w);
    }
}

/// <summary>Client-predicted 1D movement; <see cref="Speed"/> lets a test make the client mispredict.</summary>
internal sealed class Mover : PredictionBehaviour<int, float>
{
    public float Speed = 1f;
    public int Input;

    protected override int GatherInput() => Input;
    /// <summary>
    /// dt is ignored, and each simulated step adds input x Speed, so with Speed 2 one step of input
    /// 1 moves 2.
    /// </summary>
    protected override float Simulate(float state, int input, double dt) => state + input * Speed;
    protected override bool WithinTolerance(float predicted, float authoritative) => Math.Abs(predicted - authoritative) < 1e-4f;
    protected override void WriteInput(Writer writer, in int input) => writer.WriteInt32(input);
    protected override int ReadInput(Reader reader) => reader.ReadInt32();
    protected override void WriteState(Writer writer, in float state) => writer.WriteSingle(state);
    protected override float ReadState(Reader reader) => reader.ReadSingle();
}

/// <summary>
/// Chat supplies the static Deserialize that the tests pass to RegisterBroadcast.
/// </summary>
internal sealed record Chat(string Text) : INetworkMessage<Chat>
{
    public void Serialize(Writer writer) => writer.WriteString(Text);
    public static Chat Deserialize(Reader reader) => new(reader.ReadString()!);
}
