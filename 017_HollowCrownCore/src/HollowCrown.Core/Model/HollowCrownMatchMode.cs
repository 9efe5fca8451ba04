namespace HollowCrown.Core;

/// <summary>Immutable rules a match runs under.</summary>
public enum HollowCrownMatchMode : byte
{
    /// <summary>Maw Royale: the King's Purge fire zone closes and the last Maw standing, or the heaviest at the timeout, wins.</summary>
    MawRoyale = 1,

    /// <summary>Online eight-seat room; the lobby names the same Maw Royale rules.</summary>
    Eight = MawRoyale,

    /// <summary>Online twenty-seat room; the lobby names the same Maw Royale rules.</summary>
    Twenty = MawRoyale,

    /// <summary>Name the network protocol accepts for the same Maw Royale rules.</summary>
    BuildAndWave = MawRoyale,

    /// <summary>Name the network protocol accepts for the same Maw Royale rules.</summary>
    DeathmatchBuildAndWave = MawRoyale,
}
