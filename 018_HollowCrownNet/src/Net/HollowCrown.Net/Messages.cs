using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Abstractions;

namespace HollowCrown.Net;

[NetworkSerializable]
public partial record HelloRequest(ushort ProtocolVersion, string PlayerName) : INetworkMessage<HelloRequest>;

[NetworkSerializable]
public partial record HelloAccepted(int ClientId) : INetworkMessage<HelloAccepted>;

[NetworkSerializable]
public partial record CreateLobbyRequest(byte MaxPlayers, byte BotCount,
    HollowCrown.Core.HollowCrownMatchMode MatchMode) : INetworkMessage<CreateLobbyRequest>;

[NetworkSerializable]
public partial record JoinLobbyRequest(string LobbyCode) : INetworkMessage<JoinLobbyRequest>;

[NetworkSerializable]
public partial record ReadyRequest(bool IsReady) : INetworkMessage<ReadyRequest>;

[NetworkSerializable]
public partial record StartMatchRequest(byte Reserved) : INetworkMessage<StartMatchRequest>;

[NetworkSerializable]
public partial record ReturnToLobbyRequest(byte Reserved) : INetworkMessage<ReturnToLobbyRequest>;

[NetworkSerializable]
public partial record struct LobbyMember(byte MawId, string Label, bool IsBot, bool IsHost, bool IsReady)
    : INetworkMessage<LobbyMember>;
