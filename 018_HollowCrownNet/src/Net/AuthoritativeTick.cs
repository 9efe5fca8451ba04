/*
 * Encodes and decodes a server tick as a packed tick number, a length-prefixed list of per-player
 * inputs and a packed state hash, always in that order. Both directions apply the same size
 * limits, so a list the writer accepts can also be read back.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using Lornera.Engine.Net.Abstractions;
using Lornera.Engine.Net.Serialization;

namespace HollowCrown.Net;

/// <summary>
/// Authoritative tick broadcast from the server. Carries the inputs of the
/// human players for <see cref="Tick"/> plus a state hash.
/// </summary>
[NetworkSerializable]
public partial record AuthoritativeTick(
    long Tick,
    IReadOnlyList<AuthoritativeMawInput> HumanInputs,
    uint StateHash) : INetworkMessage<AuthoritativeTick>
{
    public void Serialize(Writer writer)
    {
        writer.WritePackedInt64(Tick);
        // A null list is written as a zero length prefix, and Deserialize turns that zero back
        // into null.
        if (HumanInputs == null)
        {
            writer.WritePackedUInt32(0u);
        }
        else
        {
            var count = HumanInputs.Count;
            if (count < 0 || count > 1048576)
            {
                throw new InvalidDataException($"Lornera writer: collection length {count} exceeds the supported range 0..1048576.");
            }

            // Simulates a list that starts at capacity min(count, 1) and doubles, adding up every
            // capacity it passes through; for count 5 this gives 1+2+4+8 = 15 slots.
            var capacity = Math.Min(count, 1);
            ulong reserved = (uint)capacity;
            while (capacity < count)
            {
                capacity *= 2;
                reserved += (uint)capacity;
            }

            // Each slot is charged 32 bytes, so the 16 MiB cap allows at most 524288 reserved
            // slots. A count of 262144 reserves 524287 slots and passes, while 262145 reserves
            // 1048575 and throws, well below the 1048576 length limit.
            var storageBytes = reserved * 32ul;
            if (storageBytes > 16777216ul)
            {
                throw new InvalidDataException($"Lornera writer: collection managed storage {storageBytes} byte(s) exceeds the supported maximum of 16777216.");
            }

            // The length is shifted up by one so that an empty list (1) stays distinct from null
            // (0).
            writer.WritePackedUInt32((uint)(count + 1));
            foreach (var item in HumanInputs)
            {
                item.Serialize(writer);
            }
        }
        writer.WritePackedUInt32(StateHash);
    }

    public static AuthoritativeTick Deserialize(Reader reader)
    {
        using var scope = reader.EnterObject("global::HollowCrown.Net.AuthoritativeTick");

        var tick = reader.ReadPackedInt64();
        var encodedLength = reader.ReadPackedUInt32();
        IReadOnlyList<AuthoritativeMawInput>? humanInputs = null;
        // A zero prefix leaves humanInputs null, so callers of Deserialize must be ready for a
        // null HumanInputs.
        if (encodedLength != 0u)
        {
            var length = encodedLength - 1u;
            if (length > 1048576u)
            {
                throw new InvalidDataException($"Lornera reader: collection length {length} exceeds the supported maximum of 1048576.");
            }
            // Rejects a count larger than the bytes left in the payload before any list is
            // allocated.
            if (length > (uint)reader.Remaining)
            {
                throw new InvalidDataException($"Lornera reader: collection length {length} exceeds the remaining payload of {reader.Remaining} byte(s).");
            }

            var count = (int)length;
            var initialCapacity = Math.Min(count, 1);
            var capacity = initialCapacity;
            ulong reserved = (uint)capacity;
            // Repeats the writer's doubling estimate, so the reader accepts exactly the list sizes
            // the writer lets through.
            while (capacity < count)
            {
                capacity *= 2;
                reserved += (uint)capacity;
            }

            var storageBytes = reserved * 32ul;
            if (storageBytes > 16777216ul)
            {
                throw new InvalidDataException($"Lornera reader: collection managed storage {storageBytes} byte(s) exceeds the supported maximum of 16777216.");
            }

            // The list starts at capacity 0 or 1 and grows as items are added.
            var list = new List<AuthoritativeMawInput>(initialCapacity);
            for (var i = 0; i < count; i++)
            {
                list.Add(AuthoritativeMawInput.Deserialize(reader));
            }
            humanInputs = list;
        }
        var stateHash = reader.ReadPackedUInt32();

        // The null-forgiving operator only silences the nullable warning; humanInputs can still be
        // null here.
        return new AuthoritativeTick(tick, humanInputs!, stateHash);
    }
}
