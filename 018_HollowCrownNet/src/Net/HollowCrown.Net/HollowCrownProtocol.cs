/*
 * Defines the protocol version and the size limits shared by both ends, plus pure checks that
 * return false rather than throw when a name, lobby code, lobby setup, error text or input list
 * breaks those limits. The checks share no state and can be called in any order.
 */
namespace HollowCrown.Net;

/// <summary>
/// Compatibility and validation constants shared by all HollowCrown packages. Bump <see cref="Version"/>
/// for any protocol shape or semantic change.
/// </summary>
public static class HollowCrownProtocol
{
    public const ushort Version = 1;
    public const int MinimumLobbyCodeLength = 4;
    public const int MaximumLobbyCodeLength = 12;
    public const int MaximumPlayerNameLength = 24;
    public const int MaximumLobbyMembers = 24;
    public const int MaximumErrorDetailLength = 160;

    public static bool IsValidPlayerName(string? value)
    {
        // Whitespace-only names fail here, as do null, empty or over-long ones.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumPlayerNameLength)
        {
            return false;
        }

        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsControl(value[index]))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsValidLobbyCode(string? value)
    {
        if (value is null || value.Length is < MinimumLobbyCodeLength or > MaximumLobbyCodeLength)
        {
            return false;
        }

        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            // Only uppercase ASCII letters, digits and hyphens pass, so "abcd" fails while "AB-12"
            // passes.
            if (character is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Bots must leave at least one seat free: with MaxPlayers 4, a BotCount of 3 passes and 4
    /// fails.
    /// </summary>
    public static bool IsValidCreateLobby(in CreateLobbyRequest request) =>
        request.MaxPlayers is >= 1 and <= MaximumLobbyMembers &&
        request.BotCount < request.MaxPlayers &&
        request.MatchMode is HollowCrown.Core.HollowCrownMatchMode.BuildAndWave or
            HollowCrown.Core.HollowCrownMatchMode.DeathmatchBuildAndWave;

    public static bool IsValidErrorDetail(string? value) =>
        value is not null && value.Length <= MaximumErrorDetailLength;

    public static bool IsValidHumanInputs(System.Collections.Generic.IReadOnlyList<AuthoritativeMawInput>? inputs)
    {
        if (inputs is null || inputs.Count > MaximumLobbyMembers)
        {
            return false;
        }

        uint seen = 0;
        for (var index = 0; index < inputs.Count; index++)
        {
            var entry = inputs[index];
            // Ids run from 1 to 24, which keeps the shift below within the 32-bit mask.
            if (entry.MawId is < 1 or > MaximumLobbyMembers || !entry.Input.IsValid)
            {
                return false;
            }

            // Shift binds looser than subtraction, so MawId 3 sets bit 4. A second entry with the
            // same id finds its bit already set and fails.
            var bit = 1u << entry.MawId - 1;
            if ((seen & bit) != 0)
            {
                return false;
            }

            seen |= bit;
        }

        return true;
    }
}
