using System;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// The runtime's owning type, constructed by the host over a <see cref="ITransport"/> with the generated registration.
/// Run-loop drive is <see cref="Pump"/>, the host timer's single entry point.
/// </summary>
public sealed class NetworkManager
{
    /// <summary>
    /// _compiledContractHash can be replaced until capture. _capturedContractHash is meaningful
    /// only once _contractCaptured is true.
    /// </summary>
    private uint _compiledContractHash;
    private uint _capturedContractHash;
    private bool _contractCaptured;

    /// <summary>Initialises a new <see cref="NetworkManager"/> over a transport. Contract roots are taken from the calling assembly.</summary>
    /// <param name="transport">The transport adapter the manager uses for all packet I/O.</param>
    /// <exception cref="ArgumentNullException"><paramref name="transport"/> is <see langword="null"/>.</exception>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public NetworkManager(ITransport transport)
        : this(
            transport,
            Abstractions.NetworkContractFingerprint.ForAssemblies(new[] { System.Reflection.Assembly.GetCallingAssembly() }))
    {
    }

    /// <summary>Initialises a manager with an explicit root set.</summary>
    /// <param name="transport">The transport adapter for packet I/O.</param>
    /// <param name="contractAssemblies">The assembly roots whose contract entries this manager registry will hash.</param>
    public NetworkManager(ITransport transport, params System.Reflection.Assembly[] contractAssemblies)
        : this(transport, ContractForExplicitRoots(contractAssemblies))
    {
    }

    /// <summary>The pool of idle <see cref="Serialization.Writer"/>s shared by sends in this endpoint.</summary>
    public WriterPool Writers { get; } = new();

    /// <summary>The pool of idle <see cref="Serialization.Reader"/>s the manager rents to wrap incoming packets.</summary>
    public ReaderPool Readers { get; } = new();

    /// <summary>Gets the host-owned lag-compensation history used by server-authoritative hit resolution.</summary>
    public LagCompensator LagCompensation { get; } = new();

    private NetworkManager(ITransport transport, uint compiledContractHash)
    {
        TransportManager = new TransportManager(transport ?? throw new ArgumentNullException(nameof(transport)));
        Time = new TimeManager(30);
        Prefabs = new NetworkPrefabRegistry();
        Server = new ServerManager(this);
        Client = new ClientManager(this);
        _compiledContractHash = compiledContractHash;
    }

    private static uint ContractForExplicitRoots(System.Reflection.Assembly[] contractAssemblies)
    {
        if (contractAssemblies is null)
        {
            throw new ArgumentNullException(nameof(contractAssemblies));
        }

        // With no roots, the contract is just the base hash with no assembly contributions.
        return contractAssemblies.Length == 0
            ? Abstractions.NetworkContractFingerprint.BaseHash
            : Abstractions.NetworkContractFingerprint.ForAssemblies(contractAssemblies);
    }

    /// <summary>
    /// The transport manager routing incoming packets to this manager's connection handlers.
    /// </summary>
    public TransportManager TransportManager { get; }

    /// <summary>
    /// Runtime time state, advanced once per <see cref="Pump"/>.
    /// </summary>
    public TimeManager Time { get; }

    /// <summary>
    /// Generated registrations populate this registry before start captures the effective contract.
    /// </summary>
    public NetworkPrefabRegistry Prefabs { get; }

    /// <summary>
    /// The server role.
    /// </summary>
    public ServerManager Server { get; }

    /// <summary>
    /// The client role.
    /// </summary>
    public ClientManager Client { get; }

    /// <summary>
    /// Contract hash for this endpoint.
    /// The default is the hash of the generated registrations of the contract roots; runtime <see cref="NetworkPrefabRegistry"/> entries are folded in until the contract is captured for start.
    /// </summary>
    public uint ContractHash
    {
        // Before capture, the hash is recomputed on every read, so prefabs registered later change
        // it. After capture, it stays fixed.
        get => _contractCaptured
            ? _capturedContractHash
            : Abstractions.NetworkContractFingerprint.WithRuntimeGraph(
                _compiledContractHash,
                Prefabs.PreviewContractEntries());
        set
        {
            // Do not mutate a manager whose effective contract has been captured.
            if (_contractCaptured || Server.IsStarted || Client.IsStarted)
            {
                throw new InvalidOperationException("The network contract cannot change after it has been captured for Start.");
            }

            // Replaces only the compiled part. The getter still folds in runtime prefab entries
            // until capture.
            _compiledContractHash = value;
        }
    }

    internal void PrepareContractForStart()
    {
        // Capture happens once, and later calls keep the first captured hash.
        if (_contractCaptured)
        {
            return;
        }

        // The captured entries, not the preview, feed the stored hash.
        var runtimeEntries = Prefabs.CaptureContractEntries();
        _capturedContractHash = Abstractions.NetworkContractFingerprint.WithRuntimeGraph(
            _compiledContractHash,
            runtimeEntries);
        _contractCaptured = true;
    }

    /// <summary>
    /// The opaque auth/identity payload this endpoint uses for its handshake, or <see langword="null"/>.
    /// </summary>
    public byte[]? AuthPayload { get; set; }

    /// <summary>
    /// Gets whether this endpoint has an active server role.
    /// </summary>
    public bool IsServerStarted => Server.IsStarted;

    /// <summary>Gets whether this endpoint has an active client role.</summary>
    public bool IsClientStarted => Client.IsStarted;

    /// <summary>
    /// Starts server networking.
    /// </summary>
    public void StartServer() => Server.StartConnection();

    /// <summary>Starts client networking.</summary>
    public void StartClient() => Client.StartConnection();

    /// <summary>
    /// Pumps inbound packets, advances time and drains outgoing packets once per host loop tick. Inbound iterates the server first, then the client; outbound likewise.
    /// </summary>
    public void Pump()
    {
        // On a host both roles run. Server inbound is drained before client inbound.
        if (Server.IsStarted)
        {
            TransportManager.IterateIncoming(true);
        }

        if (Client.IsStarted)
        {
            TransportManager.IterateIncoming(false);
        }

        // Time advances once per Pump, after all inbound packets and before any outbound sends.
        Time.Advance();

        if (Server.IsStarted)
        {
            TransportManager.IterateOutgoing(asServer: true);
        }

        if (Client.IsStarted)
        {
            TransportManager.IterateOutgoing(asServer: false);
        }
    }
}

/// <summary>Per-type broadcast id: a hash of the full type name (namespace + generic arguments), computed once per type.</summary>
/// <typeparam name="T">The message payload type whose full name keys the id.</typeparam>
internal static class BroadcastId<T>
{
    /// <summary>Gets the precomputed hash id for type <typeparamref name="T"/>.</summary>
    public static readonly uint Value = Abstractions.NetworkHash.Of(typeof(T).FullName ?? typeof(T).Name);
}
