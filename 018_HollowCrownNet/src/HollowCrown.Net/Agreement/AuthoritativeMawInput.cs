/*
 * Packs a byte slot id, a sequence number and a quantized input into one wire message and reads it
 * back. Serialize writes MawId as a single byte, then Sequence as a packed uint, then the input's
 * own encoding. Deserialize reads the same three fields in that same order, so any change to one
 * method must be made in the other.
 */
#nullable enable
using Lornera.Engine.Net.Abstractions;
using Lornera.Engine.Net.Serialization;

namespace HollowCrown.Net;

/// <summary>
/// A player's quantized input paired with the lobby-local slot it drives.
/// The server produces these for every tick it broadcasts.
/// </summary>
[NetworkSerializable]
public partial record struct AuthoritativeMawInput : INetworkMessage<AuthoritativeMawInput>
{
    public AuthoritativeMawInput(byte MawId, uint Sequence, QuantizedMawInput Input)
    {
        this.MawId = MawId;
        this.Sequence = Sequence;
        this.Input = Input;
    }

    public byte MawId { get; set; }

    public uint Sequence { get; set; }

    public QuantizedMawInput Input { get; set; }

    public void Serialize(Writer writer)
    {
        writer.WriteByte(MawId);
        writer.WritePackedUInt32(Sequence);
        Input.Serialize(writer);
    }

    public static AuthoritativeMawInput Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.AuthoritativeMawInput");

        var mawId = reader.ReadByte();
        var sequence = reader.ReadPackedUInt32();
        var input = QuantizedMawInput.Deserialize(reader);

        return new AuthoritativeMawInput(mawId, sequence, input);
    }

    /// <summary>
    /// Lets callers unpack the struct positionally, for example var (id, seq, input) = message.
    /// </summary>
    public readonly void Deconstruct(out byte MawId, out uint Sequence, out QuantizedMawInput Input)
    {
        MawId = this.MawId;
        Sequence = this.Sequence;
        Input = this.Input;
    }
}
