/*
 * Converts the handshake, lobby, match-start and input messages to and from the Lornera wire
 * format. Each record's Deserialize reads fields in exactly the order its Serialize writes them,
 * so adding, removing or reordering a field must change both methods together, or every later
 * field is misread. Deserialize opens an object scope named by the record's full type name and
 * disposes it when the method returns. Nested values (LobbyMember, MatchParticipant,
 * QuantizedMawInput) are written inline through their own Serialize, lists go through
 * MessageLists, and enums travel as one byte that is cast back on read.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using HollowCrown.Core;
using Lornera.Engine.Net.Serialization;

namespace HollowCrown.Net;

// Wire form of the [NetworkSerializable] records, in the layout of the generated code beside them
// (AuthoritativeTick, ErrorMessage, AuthoritativeMawInput): fields in declaration order, enums as
// bytes, uint/int/long packed, lists as a packed count + 1 (0 = null) followed by the items.

public partial record HelloRequest
{
    public void Serialize(Writer writer)
    {
        // ProtocolVersion is written as a fixed UInt16 rather than packed, and Deserialize reads
        // it back with ReadUInt16 before the name.
        writer.WriteUInt16(ProtocolVersion);
        writer.WriteString(PlayerName);
    }

    public static HelloRequest Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.HelloRequest");

        var protocolVersion = reader.ReadUInt16();
        var playerName = reader.ReadString();

        // The null-forgiving operator only silences the nullable warning; it does not turn a null
        // from ReadString into an exception.
        return new HelloRequest(protocolVersion, playerName!);
    }
}

public partial record HelloAccepted
{
    public void Serialize(Writer writer)
    {
        // The packed writer here must stay paired with ReadPackedInt32 below; a plain Int32 on
        // either side would shift the stream.
        writer.WritePackedInt32(ClientId);
    }

    public static HelloAccepted Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.HelloAccepted");

        var clientId = reader.ReadPackedInt32();

        return new HelloAccepted(clientId);
    }
}

public partial record CreateLobbyRequest
{
    public void Serialize(Writer writer)
    {
        writer.WriteByte(MaxPlayers);
        writer.WriteByte(BotCount);
        // MatchMode goes out as its byte value, and Deserialize casts that byte straight back to
        // HollowCrownMatchMode.
        writer.WriteByte((byte)MatchMode);
    }

    public static CreateLobbyRequest Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.CreateLobbyRequest");

        var maxPlayers = reader.ReadByte();
        var botCount = reader.ReadByte();
        var matchMode = reader.ReadByte();

        return new CreateLobbyRequest(maxPlayers, botCount, (HollowCrownMatchMode)matchMode);
    }
}

public partial record JoinLobbyRequest
{
    public void Serialize(Writer writer)
    {
        writer.WriteString(LobbyCode);
    }

    public static JoinLobbyRequest Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.JoinLobbyRequest");

        var lobbyCode = reader.ReadString();

        return new JoinLobbyRequest(lobbyCode!);
    }
}

public partial record ReadyRequest
{
    public void Serialize(Writer writer)
    {
        writer.WriteBool(IsReady);
    }

    public static ReadyRequest Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.ReadyRequest");

        var isReady = reader.ReadBool();

        return new ReadyRequest(isReady);
    }
}

public partial record StartMatchRequest
{
    public void Serialize(Writer writer)
    {
        // The message carries only the Reserved byte, which Deserialize reads back unchanged.
        writer.WriteByte(Reserved);
    }

    public static StartMatchRequest Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.StartMatchRequest");

        var reserved = reader.ReadByte();

        return new StartMatchRequest(reserved);
    }
}

public partial record ReturnToLobbyRequest
{
    public void Serialize(Writer writer)
    {
        writer.WriteByte(Reserved);
    }

    public static ReturnToLobbyRequest Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.ReturnToLobbyRequest");

        var reserved = reader.ReadByte();

        return new ReturnToLobbyRequest(reserved);
    }
}

public partial record struct LobbyMember
{
    /// <summary>
    /// The readonly modifier promises that serializing never mutates the struct, so the method can
    /// be called on readonly instances without a defensive copy.
    /// </summary>
    public readonly void Serialize(Writer writer)
    {
        writer.WriteByte(MawId);
        writer.WriteString(Label);
        writer.WriteBool(IsBot);
        writer.WriteBool(IsHost);
        writer.WriteBool(IsReady);
    }

    public static LobbyMember Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.LobbyMember");

        var mawId = reader.ReadByte();
        var label = reader.ReadString();
        var isBot = reader.ReadBool();
        var isHost = reader.ReadBool();
        var isReady = reader.ReadBool();

        return new LobbyMember(mawId, label!, isBot, isHost, isReady);
    }
}

public partial record struct MatchParticipant
{
    public readonly void Serialize(Writer writer)
    {
        writer.WriteByte(MawId);
        writer.WriteString(Label);
        writer.WriteBool(IsBot);
    }

    public static MatchParticipant Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.MatchParticipant");

        var mawId = reader.ReadByte();
        var label = reader.ReadString();
        var isBot = reader.ReadBool();

        return new MatchParticipant(mawId, label!, isBot);
    }
}

public partial record LobbyState : INetworkMessage<LobbyState>
{
    public void Serialize(Writer writer)
    {
        writer.WriteString(LobbyCode);
        writer.WriteByte((byte)Phase);
        writer.WriteByte(MaxPlayers);
        writer.WriteByte(LocalMawId);
        // Members uses the count-plus-one list encoding; the static lambda captures nothing, so no
        // closure is allocated per call.
        MessageLists.Write(writer, Members, static (w, item) => item.Serialize(w));
    }

    public static LobbyState Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.LobbyState");

        var lobbyCode = reader.ReadString();
        var phase = reader.ReadByte();
        var maxPlayers = reader.ReadByte();
        var localMawId = reader.ReadByte();
        // A null list on the wire (encoded count 0) comes back as null, and the constructor below
        // receives it through the null-forgiving operator.
        var members = MessageLists.Read(reader, LobbyMember.Deserialize);

        return new LobbyState(lobbyCode!, (LobbyPhase)phase, maxPlayers, localMawId, members!);
    }
}

public partial record MatchStart : INetworkMessage<MatchStart>
{
    public void Serialize(Writer writer)
    {
        // Seed is packed as uint32 and StartTick as int64, matching the ReadPackedUInt32 and
        // ReadPackedInt64 calls in Deserialize.
        writer.WritePackedUInt32(Seed);
        writer.WritePackedInt64(StartTick);
        writer.WriteByte((byte)MatchMode);
        writer.WriteByte(LocalMawId);
        MessageLists.Write(writer, Participants, static (w, item) => item.Serialize(w));
    }

    public static MatchStart Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.MatchStart");

        var seed = reader.ReadPackedUInt32();
        var startTick = reader.ReadPackedInt64();
        var matchMode = reader.ReadByte();
        var localMawId = reader.ReadByte();
        var participants = MessageLists.Read(reader, MatchParticipant.Deserialize);

        return new MatchStart(seed, startTick, (HollowCrownMatchMode)matchMode, localMawId, participants!);
    }
}

public partial record struct QuantizedMawInput
{
    public readonly void Serialize(Writer writer)
    {
        // Angle and Magnitude are one byte each, so a quantized input always occupies two bytes.
        writer.WriteByte(Angle);
        writer.WriteByte(Magnitude);
    }

    public static QuantizedMawInput Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.QuantizedMawInput");

        var angle = reader.ReadByte();
        var magnitude = reader.ReadByte();

        return new QuantizedMawInput(angle, magnitude);
    }
}

public partial record InputRequest : INetworkMessage<InputRequest>
{
    public void Serialize(Writer writer)
    {
        writer.WritePackedUInt32(Tick);
        writer.WritePackedUInt32(Sequence);
        // Input is written inline with no length or null prefix; Deserialize reads it with
        // QuantizedMawInput.Deserialize at the same position.
        Input.Serialize(writer);
    }

    public static InputRequest Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.InputRequest");

        var tick = reader.ReadPackedUInt32();
        var sequence = reader.ReadPackedUInt32();
        var input = QuantizedMawInput.Deserialize(reader);

        return new InputRequest(tick, sequence, input);
    }
}

/// <summary>The list encoding of the generated records: packed count + 1, 0 for null.</summary>
internal static class MessageLists
{
    /// <summary>
    /// Caps list length at 2^20 items on both the write and the read side, so count + 1 always fits
    /// in a uint and length fits in an int.
    /// </summary>
    private const int MaximumLength = 1048576;

    public static void Write<T>(Writer writer, IReadOnlyList<T>? items, Action<Writer, T> write)
    {
        if (items == null)
        {
            // Null is encoded as 0, a value that no real list can produce because real counts are
            // shifted up by one.
            writer.WritePackedUInt32(0u);
            return;
        }

        var count = items.Count;
        if (count > MaximumLength)
        {
            throw new InvalidDataException($"Lornera writer: collection length {count} exceeds the supported range 0..{MaximumLength}.");
        }

        // Shifting by one keeps an empty list (written as 1) distinct from null (written as 0);
        // for example, three items are written as 4.
        writer.WritePackedUInt32((uint)(count + 1));
        foreach (var item in items)
        {
            write(writer, item);
        }
    }

    /// <summary>
    /// Reverses Write: 0 yields null; otherwise one is subtracted to get the item count, which is
    /// then checked before anything is allocated.
    /// </summary>
    public static IReadOnlyList<T>? Read<T>(Reader reader, Func<Reader, T> read)
    {
        var encodedLength = reader.ReadPackedUInt32();
        if (encodedLength == 0u)
        {
            return null;
        }

        var length = encodedLength - 1u;
        if (length > MaximumLength)
        {
            throw new InvalidDataException($"Lornera reader: collection length {length} exceeds the supported maximum of {MaximumLength}.");
        }
        // Treats each item as taking at least one byte, so a corrupted count cannot make the List
        // preallocate far more capacity than the remaining payload could fill; for example, a
        // count of 500 with 20 bytes left throws.
        if (length > (uint)reader.Remaining)
        {
            throw new InvalidDataException($"Lornera reader: collection length {length} exceeds the remaining payload of {reader.Remaining} byte(s).");
        }

        // The cast fits because length has already been checked against MaximumLength, and the
        // capacity equals the exact item count.
        var list = new List<T>((int)length);
        for (var i = 0; i < length; i++)
        {
            list.Add(read(reader));
        }
        return list;
    }
}
