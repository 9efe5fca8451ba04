/*
 * Holds read-only snapshots for the lobby screens. Each seat is a member view fixed at
 * construction, and the view model is filled through init-only properties. The Can flags tell the
 * screen which actions to offer.
 */
using System.Collections.Immutable;

namespace HollowCrown.Game;

/// <summary>One seat of the online room as the lobby screen lists it.</summary>
public sealed class HollowCrownLobbyMemberView
{
    /// <summary>
    /// Every value is set once here and none can change afterwards, so showing a changed seat needs
    /// a new instance.
    /// </summary>
    public HollowCrownLobbyMemberView(int mawId, string label, bool isReady, bool isHost, bool isLocal, bool isBot)
    {
        MawId = mawId;
        Label = label;
        IsReady = isReady;
        IsHost = isHost;
        IsLocal = isLocal;
        IsBot = isBot;
    }

    public int MawId { get; }
    public string Label { get; }
    public bool IsReady { get; }
    public bool IsHost { get; }
    public bool IsLocal { get; }
    public bool IsBot { get; }
}

/// <summary>Everything the online entry and room screens draw for one frame.</summary>
public sealed class HollowCrownLobbyViewModel
{
    public HollowCrownLobbyPhase Phase { get; init; }
    public HollowCrownLobbyField FocusedField { get; init; }
    public string PlayerName { get; init; } = string.Empty;
    public string RoomCode { get; init; } = string.Empty;
    public string StatusMessage { get; init; } = string.Empty;
    public string ErrorMessage { get; init; } = string.Empty;
    public string ModeLabel { get; init; } = string.Empty;
    public string MapLabel { get; init; } = string.Empty;
    public int MaximumPlayers { get; init; }
    /// <summary>
    /// This defaults to the empty array rather than a default ImmutableArray. A model built without
    /// setting Members therefore enumerates as no members instead of throwing.
    /// </summary>
    public ImmutableArray<HollowCrownLobbyMemberView> Members { get; init; } = ImmutableArray<HollowCrownLobbyMemberView>.Empty;
    public bool CanCreateRoom { get; init; }
    public bool CanJoinRoom { get; init; }
    public bool CanChangeReady { get; init; }
    public bool IsReady { get; init; }
    public bool IsOwner { get; init; }
    public bool CanStartMatch { get; init; }
}
