// STAND-IN. The Hollow Crown game server can't be had here, so this plain stand-in (stubs/hollowcrown-server/,
// see README "Stand-ins") answers the online client's protocol as HollowCrownOnlineClient expects it: hello,
// private rooms with a code, ready flags, a start countdown, then a lockstep match it runs in its own
// HollowCrownSimulation, sending each tick's human inputs with the resulting state hash, and results.
using HollowCrown.Core;
using HollowCrown.Net;
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Net.Transport;

namespace HollowCrown.Server;

/// <summary>
/// The server side of the Hollow Crown protocol over one <see cref="NetworkManager"/>. It advances on the
/// manager's tick (<see cref="TimeManager.OnTick"/>), which the host pumps at <see cref="HollowCrownBalance.TickRate"/>.
/// </summary>
public sealed class HollowCrownServer
{
    /// <summary>Server ticks between the start request and <see cref="MatchStart"/>: the client's "three seconds".</summary>
    public const int CountdownTicks = 3 * HollowCrownBalance.TickRate;

    private const int LobbyCodeLength = 6;
    private const string LobbyCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly NetworkManager _network;
    private readonly Dictionary<int, Player> _players = new();
    private readonly Dictionary<string, Lobby> _lobbies = new(StringComparer.Ordinal);

    public HollowCrownServer(NetworkManager network)
    {
        _network = network ?? throw new ArgumentNullException(nameof(network));
        var server = network.Server;
        server.RegisterBroadcast<HelloRequest>(HelloRequest.Deserialize, OnHello);
        server.RegisterBroadcast<CreateLobbyRequest>(CreateLobbyRequest.Deserialize, OnCreateLobby);
        server.RegisterBroadcast<JoinLobbyRequest>(JoinLobbyRequest.Deserialize, OnJoinLobby);
        server.RegisterBroadcast<ReadyRequest>(ReadyRequest.Deserialize, OnReady);
        server.RegisterBroadcast<StartMatchRequest>(StartMatchRequest.Deserialize, OnStartMatch);
        server.RegisterBroadcast<ReturnToLobbyRequest>(ReturnToLobbyRequest.Deserialize, OnReturnToLobby);
        server.RegisterBroadcast<InputRequest>(InputRequest.Deserialize, OnInput);
        server.OnDisconnected += OnDisconnected;
        network.Time.OnTick += Tick;
    }

    /// <summary>Receives one line per lobby and match event, for the console.</summary>
    public Action<string>? Log { get; set; }

    private void OnHello(NetworkConnection connection, HelloRequest request)
    {
        if (_players.ContainsKey(connection.ClientId))
        {
            Error(connection, HollowCrownErrorCode.InvalidHello, "THIS CREST WAS ALREADY PRESENTED.", fatal: false);
            return;
        }
        if (request.ProtocolVersion != HollowCrownProtocol.Version)
        {
            Error(connection, HollowCrownErrorCode.ProtocolMismatch,
                $"THE SERVER SPEAKS PROTOCOL {HollowCrownProtocol.Version}, NOT {request.ProtocolVersion}.", fatal: true);
            return;
        }
        if (!HollowCrownProtocol.IsValidPlayerName(request.PlayerName))
        {
            Error(connection, HollowCrownErrorCode.InvalidHello, "THAT NAME CANNOT BE CARRIED TO ALDERMERE.", fatal: true);
            return;
        }

        _players.Add(connection.ClientId, new Player(connection, request.PlayerName));
        _network.Server.Broadcast(connection, new HelloAccepted(connection.ClientId));
    }

    private void OnCreateLobby(NetworkConnection connection, CreateLobbyRequest request)
    {
        if (!TryGetPlayerOutsideLobby(connection, out var player))
            return;
        if (!HollowCrownProtocol.IsValidCreateLobby(request))
        {
            Error(connection, HollowCrownErrorCode.InvalidLobbyState, "THOSE ROOM SETTINGS ARE NOT OFFERED.", fatal: true);
            return;
        }

        string code;
        do
        {
            code = string.Create(LobbyCodeLength, 0, static (span, _) =>
            {
                for (var i = 0; i < span.Length; i++)
                    span[i] = LobbyCodeAlphabet[Random.Shared.Next(LobbyCodeAlphabet.Length)];
            });
        }
        while (_lobbies.ContainsKey(code));

        var lobby = new Lobby(code, request.MaxPlayers, request.BotCount, request.MatchMode, player);
        _lobbies.Add(code, lobby);
        player.Lobby = lobby;
        Log?.Invoke($"room {code} raised by {player.Name} ({request.MaxPlayers} seats, {request.BotCount} bots)");
        SendLobby(lobby);
    }

    private void OnJoinLobby(NetworkConnection connection, JoinLobbyRequest request)
    {
        if (!TryGetPlayerOutsideLobby(connection, out var player))
            return;
        if (!HollowCrownProtocol.IsValidLobbyCode(request.LobbyCode))
        {
            Error(connection, HollowCrownErrorCode.InvalidLobbyCode, "THAT IS NOT A ROOM CODE.", fatal: true);
            return;
        }
        if (!_lobbies.TryGetValue(request.LobbyCode, out var lobby))
        {
            Error(connection, HollowCrownErrorCode.LobbyNotFound, $"NO ROOM {request.LobbyCode} IS OPEN.", fatal: true);
            return;
        }
        if (lobby.Phase != LobbyPhase.Waiting)
        {
            Error(connection, HollowCrownErrorCode.InvalidLobbyState, $"ROOM {lobby.Code} IS ALREADY PLAYING.", fatal: true);
            return;
        }
        if (lobby.Humans.Count + lobby.BotCount >= lobby.MaxPlayers)
        {
            Error(connection, HollowCrownErrorCode.LobbyFull, $"ROOM {lobby.Code} IS FULL.", fatal: true);
            return;
        }

        lobby.Humans.Add(player);
        player.Lobby = lobby;
        Log?.Invoke($"room {lobby.Code}: {player.Name} joined");
        SendLobby(lobby);
    }

    private void OnReady(NetworkConnection connection, ReadyRequest request)
    {
        if (!TryGetWaitingLobby(connection, out var player, out var lobby))
            return;

        player.IsReady = request.IsReady;
        SendLobby(lobby);
    }

    private void OnStartMatch(NetworkConnection connection, StartMatchRequest request)
    {
        if (!TryGetWaitingLobby(connection, out var player, out var lobby))
            return;
        if (lobby.Host != player)
        {
            Error(connection, HollowCrownErrorCode.NotHost, "ONLY THE ROOM OWNER SOUNDS THE HORN.", fatal: false);
            return;
        }
        if (lobby.Humans.Count + lobby.BotCount < 2 || lobby.Humans.Exists(human => !human.IsReady))
        {
            Error(connection, HollowCrownErrorCode.InvalidLobbyState, "EVERY CREST MUST BE READY, AND TWO MUST STAND.", fatal: false);
            return;
        }

        lobby.Phase = LobbyPhase.Countdown;
        lobby.CountdownTicks = CountdownTicks;
        SendLobby(lobby);
    }

    private void OnReturnToLobby(NetworkConnection connection, ReturnToLobbyRequest request)
    {
        if (!TryGetPlayerInLobby(connection, out var player, out var lobby))
            return;
        if (lobby.Host != player)
        {
            Error(connection, HollowCrownErrorCode.NotHost, "ONLY THE ROOM OWNER CALLS THE REMATCH.", fatal: false);
            return;
        }
        if (lobby.Phase != LobbyPhase.Results)
        {
            Error(connection, HollowCrownErrorCode.InvalidLobbyState, "THE CROWN HAS NOT BEEN CLAIMED YET.", fatal: false);
            return;
        }

        lobby.Humans.RemoveAll(human => !human.Connected);
        foreach (var human in lobby.Humans)
            human.IsReady = false;
        lobby.Phase = LobbyPhase.Waiting;
        lobby.Simulation = null;
        lobby.Roster = Array.Empty<Player>();
        SendLobby(lobby);
    }

    private void OnInput(NetworkConnection connection, InputRequest request)
    {
        // Inputs that trail a finished match, or reach a room between matches, are simply late.
        if (!_players.TryGetValue(connection.ClientId, out var player) || player.Lobby is not { Phase: LobbyPhase.InMatch })
            return;
        if (!request.Input.IsValid)
        {
            Error(connection, HollowCrownErrorCode.InvalidInput, "THAT STEERING CANNOT BE READ.", fatal: false);
            return;
        }
        // The newest input wins; an older one that arrives late is dropped.
        if (request.Sequence > player.InputSequence)
        {
            player.InputSequence = request.Sequence;
            player.Input = request.Input;
        }
    }

    private void OnDisconnected(NetworkConnection connection)
    {
        if (!_players.Remove(connection.ClientId, out var player) || player.Lobby is not { } lobby)
            return;

        player.Connected = false;
        player.Input = default;
        Log?.Invoke($"room {lobby.Code}: {player.Name} left");
        if (!lobby.Humans.Exists(human => human.Connected))
        {
            _lobbies.Remove(lobby.Code);
            Log?.Invoke($"room {lobby.Code} closed");
            return;
        }
        if (lobby.Host == player)
            lobby.Host = lobby.Humans.Find(human => human.Connected)!;

        switch (lobby.Phase)
        {
            case LobbyPhase.Waiting:
            case LobbyPhase.Countdown:
                // Before a match the seat is freed at once, and a countdown stops for the changed room.
                lobby.Humans.Remove(player);
                lobby.Phase = LobbyPhase.Waiting;
                SendLobby(lobby);
                break;
            case LobbyPhase.Results:
                // The match roster stays until the rematch call; only the owner may have changed.
                SendLobby(lobby);
                break;
        }
    }

    /// <summary>One server tick: counts down the starting rooms and advances every running match one step.</summary>
    private void Tick()
    {
        foreach (var lobby in _lobbies.Values)
        {
            if (lobby.Phase == LobbyPhase.Countdown && --lobby.CountdownTicks <= 0)
                BeginMatch(lobby);
            else if (lobby.Phase == LobbyPhase.InMatch)
                StepMatch(lobby);
        }
    }

    private void BeginMatch(Lobby lobby)
    {
        var members = BuildMembers(lobby);
        var participants = new MatchParticipant[members.Length];
        var roster = new MawParticipant[members.Length];
        for (var i = 0; i < members.Length; i++)
        {
            participants[i] = new MatchParticipant(members[i].MawId, members[i].Label, members[i].IsBot);
            roster[i] = new MawParticipant(members[i].Label, members[i].IsBot);
        }

        var seed = (uint)Random.Shared.NextInt64(0, 1L << 32);
        lobby.Simulation = new HollowCrownSimulation(seed, roster, lobby.MatchMode);
        lobby.Roster = lobby.Humans.ToArray();
        lobby.WireInputs = new AuthoritativeMawInput[lobby.Roster.Length];
        lobby.TickInputs = new MawInput[lobby.Roster.Length];
        foreach (var human in lobby.Roster)
        {
            human.Input = default;
            human.InputSequence = 0;
        }
        lobby.Phase = LobbyPhase.InMatch;

        Log?.Invoke($"room {lobby.Code}: match {seed} starts with {roster.Length} maws");
        for (var i = 0; i < lobby.Roster.Length; i++)
        {
            var human = lobby.Roster[i];
            if (human.Connected)
            {
                _network.Server.Broadcast(human.Connection, new MatchStart(
                    seed, lobby.Simulation.TickIndex, lobby.MatchMode, (byte)(i + 1), participants));
            }
        }
    }

    private void StepMatch(Lobby lobby)
    {
        var simulation = lobby.Simulation!;
        for (var i = 0; i < lobby.Roster.Length; i++)
        {
            var human = lobby.Roster[i];
            var mawId = (byte)(i + 1);
            lobby.WireInputs[i] = new AuthoritativeMawInput(mawId, human.InputSequence, human.Input);
            // The replay applies the quantized input, so the server applies exactly that too.
            lobby.TickInputs[i] = new MawInput(mawId, human.Input.ToDirection());
        }

        simulation.Tick(lobby.TickInputs);
        var tick = new AuthoritativeTick(simulation.TickIndex, lobby.WireInputs, simulation.StateHash());
        foreach (var human in lobby.Roster)
        {
            if (human.Connected)
                _network.Server.Broadcast(human.Connection, tick);
        }

        if (simulation.Status == MatchStatus.Complete)
        {
            lobby.Phase = LobbyPhase.Results;
            Log?.Invoke($"room {lobby.Code}: the crown goes to maw {simulation.WinnerMawId} at tick {simulation.TickIndex}");
            SendLobby(lobby);
        }
    }

    /// <summary>Sends each connected member the room as it stands, with that member's own Maw id.</summary>
    private void SendLobby(Lobby lobby)
    {
        var members = BuildMembers(lobby);
        for (var i = 0; i < lobby.Humans.Count; i++)
        {
            var human = lobby.Humans[i];
            if (human.Connected)
            {
                _network.Server.Broadcast(human.Connection,
                    new LobbyState(lobby.Code, lobby.Phase, lobby.MaxPlayers, (byte)(i + 1), members));
            }
        }
    }

    /// <summary>The seats in Maw order: humans in joining order, then the bots.</summary>
    private static LobbyMember[] BuildMembers(Lobby lobby)
    {
        var members = new LobbyMember[lobby.Humans.Count + lobby.BotCount];
        for (var i = 0; i < lobby.Humans.Count; i++)
        {
            var human = lobby.Humans[i];
            members[i] = new LobbyMember((byte)(i + 1), human.Name, false, human == lobby.Host, human.IsReady);
        }
        for (var bot = 0; bot < lobby.BotCount; bot++)
        {
            var index = lobby.Humans.Count + bot;
            members[index] = new LobbyMember((byte)(index + 1), $"BOT {bot + 1:00}", true, false, true);
        }
        return members;
    }

    private bool TryGetPlayerOutsideLobby(NetworkConnection connection, out Player player)
    {
        if (!TryGetPlayer(connection, out player))
            return false;
        if (player.Lobby is not null)
        {
            Error(connection, HollowCrownErrorCode.AlreadyInLobby, $"YOU ARE ALREADY IN ROOM {player.Lobby.Code}.", fatal: false);
            return false;
        }
        return true;
    }

    private bool TryGetWaitingLobby(NetworkConnection connection, out Player player, out Lobby lobby)
    {
        if (!TryGetPlayerInLobby(connection, out player, out lobby))
            return false;
        if (lobby.Phase != LobbyPhase.Waiting)
        {
            Error(connection, HollowCrownErrorCode.InvalidLobbyState, "THE ROOM IS NOT MUSTERING NOW.", fatal: false);
            return false;
        }
        return true;
    }

    private bool TryGetPlayerInLobby(NetworkConnection connection, out Player player, out Lobby lobby)
    {
        lobby = null!;
        if (!TryGetPlayer(connection, out player))
            return false;
        if (player.Lobby is null)
        {
            Error(connection, HollowCrownErrorCode.NotInLobby, "YOU ARE NOT IN A ROOM.", fatal: false);
            return false;
        }
        lobby = player.Lobby;
        return true;
    }

    private bool TryGetPlayer(NetworkConnection connection, out Player player)
    {
        if (_players.TryGetValue(connection.ClientId, out player!))
            return true;
        Error(connection, HollowCrownErrorCode.InvalidHello, "PRESENT YOUR CREST FIRST.", fatal: true);
        return false;
    }

    private void Error(NetworkConnection connection, HollowCrownErrorCode code, string detail, bool fatal) =>
        _network.Server.Broadcast(connection, new ErrorMessage(code, detail, fatal), Channel.Reliable);

    private sealed class Player(NetworkConnection connection, string name)
    {
        public NetworkConnection Connection { get; } = connection;
        public string Name { get; } = name;
        public Lobby? Lobby { get; set; }
        public bool Connected { get; set; } = true;
        public bool IsReady { get; set; }
        public QuantizedMawInput Input { get; set; }
        public uint InputSequence { get; set; }
    }

    private sealed class Lobby(string code, byte maxPlayers, byte botCount, HollowCrownMatchMode matchMode, Player host)
    {
        public string Code { get; } = code;
        public byte MaxPlayers { get; } = maxPlayers;
        public byte BotCount { get; } = botCount;
        public HollowCrownMatchMode MatchMode { get; } = matchMode;
        public LobbyPhase Phase { get; set; } = LobbyPhase.Waiting;
        public List<Player> Humans { get; } = new() { host };
        public Player Host { get; set; } = host;
        public int CountdownTicks { get; set; }
        public HollowCrownSimulation? Simulation { get; set; }
        public Player[] Roster { get; set; } = Array.Empty<Player>();
        public AuthoritativeMawInput[] WireInputs { get; set; } = Array.Empty<AuthoritativeMawInput>();
        public MawInput[] TickInputs { get; set; } = Array.Empty<MawInput>();
    }
}
