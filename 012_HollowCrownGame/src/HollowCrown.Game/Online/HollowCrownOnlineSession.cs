/*
 * Imports networking namespaces and declares a byte-sized enum of eleven online session states,
 * numbered in order from Idle at zero to Disposed.
 */
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport.WebSocket.Client;
using HollowCrown.Net;

namespace HollowCrown.Game;

public enum HollowCrownOnlineState : byte
{
    Idle,
    Connecting,
    AwaitingHello,
    JoiningLobby,
    Lobby,
    Countdown,
    InMatch,
    Results,
    Failed,
    Disconnected,
    Disposed,
}
