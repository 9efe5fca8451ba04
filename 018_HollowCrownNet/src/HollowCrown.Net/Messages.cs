using System.Collections.Generic;
using System.IO;
using Lornera.Engine.Core;
using Lornera.Engine.Net.Abstractions;
using Lornera.Engine.Net.Serialization;
using HollowCrown.Core;

namespace HollowCrown.Net;

/// <summary>One participant in a lobby snapshot.</summary>
/// <param name="MawId">The assigned Maw identifier.</param>
/// <param name="Label">Display label of the participant.</param>
/// <param name="IsBot">Whether the Maw is controlled by a bot.</param>
[NetworkSerializable]
public partial record struct MatchParticipant(byte MawId, string Label, bool IsBot);

/// <summary>Authoritative public lobby snapshot. All values are data; no objects are exchanged.</summary>
[NetworkSerializable]
public partial record LobbyState(
    string LobbyCode,
    LobbyPhase Phase,
    byte MaxPlayers,
    byte LocalMawId,
    IReadOnlyList<LobbyMember> Members);

/// <summary>Data sent by the host to start the identical simulation on every client.</summary>
/// <param name="Seed">Deterministic match seed.</param>
/// <param name="StartTick">The tick at which the match starts.</param>
/// <param name="MatchMode">The mode of the match.</param>
/// <param name="LocalMawId">The recipient's identity inside the broadcast participant roster.</param>
/// <param name="Participants">The participant roster.</param>
[NetworkSerializable]
public partial record MatchStart(
    uint Seed,
    long StartTick,
    HollowCrownMatchMode MatchMode,
    byte LocalMawId,
    IReadOnlyList<MatchParticipant> Participants);

/// <summary>One two-byte Maw-input representation: direction and magnitude.</summary>
/// <param name="Angle">0..255 maps over the full circle.</param>
/// <param name="Magnitude">Stick magnitude 0..15.</param>
[NetworkSerializable]
public partial record struct QuantizedMawInput(byte Angle, byte Magnitude)
{
    public const byte MaximumMagnitude = 15;
    public bool IsValid => Magnitude <= MaximumMagnitude;

    /// <summary>Quantizes a direction vector with round-half-up, no floating-point simulation use.</summary>
    public static QuantizedMawInput FromDirection(FixVec2 direction)
    {
        FixVec2 clamped = FixVec2.ClampMagnitude(direction, Fixed32.One);
        Fixed32 length = clamped.Length;
        // Adding half of One before the truncating division rounds half up; a length of 0.5 gives
        // 7.5 + 0.5 = 8.
        int magnitude = (length.Raw * MaximumMagnitude + Fixed32.One.Raw / 2) / Fixed32.One.Raw;
        // Lengths below one thirtieth of One round to zero and lose their angle, giving the
        // default input.
        if (magnitude <= 0) return default;
        // Caps the result in case clamping leaves the length slightly above One.
        if (magnitude > MaximumMagnitude) magnitude = MaximumMagnitude;
        long raw = Fixed32.Atan2(clamped.Y, clamped.X).Raw;
        // Shifts Atan2's negative half into 0..TwoPi so the scaling below stays non-negative.
        if (raw < 0) raw += Fixed32.TwoPi.Raw;
        // Masking wraps a rounded result of 256, which comes from angles just below a full turn,
        // back to 0 so the byte stays in range.
        int angle = (int)((raw * 256 + Fixed32.TwoPi.Raw / 2) / Fixed32.TwoPi.Raw) & 0xFF;
        return new((byte)angle, (byte)magnitude);
    }

    public FixVec2 ToDirection()
    {
        // Rejects received magnitudes that do not fit in four bits.
        if (!IsValid) throw new InvalidDataException($"Input magnitude {Magnitude} exceeds the 4-bit maximum.");
        if (Magnitude == 0) return FixVec2.Zero;
        int angleRaw = (int)((long)Angle * Fixed32.TwoPi.Raw / 256);
        // Rounds to the nearest raw unit; 15 maps exactly to One.
        int length = (int)(((long)Magnitude * Fixed32.One.Raw + MaximumMagnitude / 2) / MaximumMagnitude);
        Fixed32 angle = Fixed32.FromRaw(angleRaw);
        Fixed32 len = Fixed32.FromRaw(length);
        return new FixVec2(Fixed32.Cos(angle) * len, Fixed32.Sin(angle) * len);
    }
}

/// <summary>Per-tick input request.</summary>
[NetworkSerializable]
public partial record InputRequest(uint Tick, uint Sequence, QuantizedMawInput Input);
