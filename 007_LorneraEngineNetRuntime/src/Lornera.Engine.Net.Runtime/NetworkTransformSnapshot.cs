/*
 * Defines a world-space pose and its quantised wire snapshot. Write emits the eleven snapshot
 * fields in declaration order and Read consumes them in that same order, so the two must always
 * change together or every field after the change shifts.
 */
using System.Numerics;
using Lornera.Engine.Net.Serialization;

namespace Lornera.Engine.Net.Runtime;

[Flags]
public enum NetworkTransformSnapshotFlags : byte
{
    None = 0,
    Teleport = 1,
    /// <summary>
    /// KnownMask covers every defined flag bit, which today is only Teleport, so any other set bit
    /// marks a flags byte as unrecognised.
    /// </summary>
    KnownMask = Teleport,
}

/// <summary>A position and orientation in world space.</summary>
public readonly record struct NetworkTransformPose(Vector3 Position, Quaternion Rotation)
{
    public static NetworkTransformPose Identity => new(Vector3.Zero, Quaternion.Identity);
}

/// <summary>
/// One quantised pose on the wire (see <see cref="NetworkTransformBehaviour.WireLayoutToken"/>): tick, sequence and
/// teleport epoch, millimetre position and snorm16 rotation, flags. Validation happens on decode.
/// </summary>
public readonly record struct NetworkTransformSnapshot(
    uint Tick,
    uint Sequence,
    uint TeleportEpoch,
    int PositionX,
    int PositionY,
    int PositionZ,
    short RotationX,
    short RotationY,
    short RotationZ,
    short RotationW,
    NetworkTransformSnapshotFlags Flags)
{
    public void Write(Writer writer)
    {
        writer.WriteUInt32(Tick);
        writer.WriteUInt32(Sequence);
        writer.WriteUInt32(TeleportEpoch);
        writer.WriteInt32(PositionX);
        writer.WriteInt32(PositionY);
        writer.WriteInt32(PositionZ);
        // Casting short to ushort keeps the 16-bit pattern unchanged, and Read casts it back, so
        // -1 travels as 0xFFFF and returns as -1.
        writer.WriteUInt16((ushort)RotationX);
        writer.WriteUInt16((ushort)RotationY);
        writer.WriteUInt16((ushort)RotationZ);
        writer.WriteUInt16((ushort)RotationW);
        writer.WriteByte((byte)Flags);
    }

    /// <summary>
    /// The flags byte is cast without masking, so unknown bits reach Flags unchanged and must be
    /// checked against KnownMask by the caller.
    /// </summary>
    public static NetworkTransformSnapshot Read(Reader reader) => new(
        reader.ReadUInt32(),
        reader.ReadUInt32(),
        reader.ReadUInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        (short)reader.ReadUInt16(),
        (short)reader.ReadUInt16(),
        (short)reader.ReadUInt16(),
        (short)reader.ReadUInt16(),
        (NetworkTransformSnapshotFlags)reader.ReadByte());
}
