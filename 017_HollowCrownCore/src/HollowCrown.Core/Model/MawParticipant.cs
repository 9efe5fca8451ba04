using System;

namespace HollowCrown.Core;

/// <summary>One roster entry: a labelled Human or Bot seat.</summary>
public readonly struct MawParticipant
{
    /// <summary>Creates a roster entry.</summary>
    /// <exception cref="ArgumentException">The label is blank or longer than 24 characters.</exception>
    public MawParticipant(string label, bool isBot)
    {
        if (string.IsNullOrWhiteSpace(label) || label.Length > HollowCrownSimulation.MaximumParticipantLabelLength)
            throw new ArgumentException($"A participant label must be non-empty and at most {HollowCrownSimulation.MaximumParticipantLabelLength} characters.", nameof(label));

        Label = label;
        IsBot = isBot;
    }

    /// <summary>Display label; null only for a default entry, which a roster rejects.</summary>
    public string? Label { get; }

    /// <summary>True when the simulation steers this seat.</summary>
    public bool IsBot { get; }
}
