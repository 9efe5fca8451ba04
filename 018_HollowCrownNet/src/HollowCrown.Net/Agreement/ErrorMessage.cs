#nullable enable
using Lornera.Engine.Net.Abstractions;
using Lornera.Engine.Net.Serialization;

namespace HollowCrown.Net;

/// <summary>Error codes the server reports to clients.</summary>
public enum HollowCrownErrorCode : byte
{
    Unknown = 0,
    /// <summary>The name the game client reports its own local failures under.</summary>
    None = Unknown,
    ProtocolMismatch = 1,
    InvalidHello = 2,
    InvalidLobbyCode = 3,
    LobbyNotFound = 4,
    LobbyFull = 5,
    AlreadyInLobby = 6,
    NotInLobby = 7,
    NotHost = 8,
    InvalidLobbyState = 9,
    InvalidInput = 10,
    ServerFull = 11,
}

/// <summary>Lifecycle phase of a lobby.</summary>
public enum LobbyPhase : byte
{
    Waiting = 0,
    /// <summary>The name the game client reads for <see cref="Waiting"/>.</summary>
    Lobby = Waiting,
    Countdown = 1,
    InMatch = 2,
    Results = 3,
}

/// <summary>A typed error the server can hand a client.</summary>
[NetworkSerializable]
public partial record ErrorMessage(
    HollowCrownErrorCode Code,
    string Detail,
    bool Fatal) : INetworkMessage<ErrorMessage>
{
    /// <summary>
    /// Fields are written in the order Code, Detail, Fatal. Deserialize reads them back in that
    /// same order.
    /// </summary>
    public void Serialize(Writer writer)
    {
        writer.WriteByte((byte)Code);
        writer.WriteString(Detail);
        writer.WriteBool(Fatal);
    }

    public static ErrorMessage Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.ErrorMessage");

        var code = reader.ReadByte();
        var detail = reader.ReadString();
        var fatal = reader.ReadBool();

        // The cast accepts any byte, so codes with no declared member come through as raw values.
        return new ErrorMessage((HollowCrownErrorCode)code, detail, fatal);
    }
}
