namespace HollowCrown.Core;

/// <summary>Explicit lifecycle of one Hollow Crown match.</summary>
public enum MatchStatus : byte
{
    /// <summary>Ticks still advance the match.</summary>
    Active = 0,

    /// <summary>The match has ended and <see cref="HollowCrownSimulation.WinnerMawId"/> is fixed.</summary>
    Complete = 1,

    /// <summary>Name the online client uses for <see cref="Complete"/>.</summary>
    Ended = Complete,

    /// <summary>Name the local app uses for <see cref="Complete"/>.</summary>
    Finished = Complete,

    /// <summary>Name the online app uses for <see cref="Complete"/>.</summary>
    Victory = Complete,
}
