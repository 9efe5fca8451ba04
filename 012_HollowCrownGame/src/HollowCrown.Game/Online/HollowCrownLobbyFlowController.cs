/*
 * Declares two byte-sized enums listing lobby phases and lobby fields.
 */
namespace HollowCrown.Game;

public enum HollowCrownLobbyPhase : byte
{
    Entry,
    Connecting,
    Room,
    StartingMatch,
}

public enum HollowCrownLobbyField : byte
{
    None,
    PlayerName,
    RoomCode,
}
