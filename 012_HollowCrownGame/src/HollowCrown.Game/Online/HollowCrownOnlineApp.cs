/*
 * Runs the online front end of the game: a text entry screen for player name and room code, a
 * lobby room view, and the match view driven by a networked client. Whether `_client` is null
 * decides the screen: null means the entry form, otherwise the client's state picks between lobby,
 * countdown and match or results drawing. Key presses and pointer clicks are read once per
 * rendered frame, while steering is sampled each fixed tick and passed to `client.Pump` together
 * with the tick length. A failed or closed connection, Escape, or a stop always goes through
 * `DisposeClient`, which unhooks the event handlers that `StartOnlineSession` attached before the
 * client is released.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using System.Text;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Platform;
using HollowCrown.Core;
using HollowCrown.Net;

namespace HollowCrown.Game;

public sealed partial class HollowCrownOnlineApp : Application
{
    public const string DefaultServerUrl = "wss://hollowcrown.example/ws";

    /// <summary>
    /// Held in the normalized absolute form returned by `ValidateServerUrl`, so later `Uri` parsing
    /// for display cannot fail on it.
    /// </summary>
    private readonly string _serverUrl;
    private HollowCrownOnlineClient? _client;
    private HollowCrownRenderer? _renderer;
    private HollowCrownAudio? _audio;
    private string _playerName;
    private string _roomCode = string.Empty;
    private string _entryError = string.Empty;
    /// <summary>
    /// Selects which text box receives typed text; `None` while a client exists, so typing is
    /// ignored outside the entry form.
    /// </summary>
    private HollowCrownLobbyField _focusedField = HollowCrownLobbyField.PlayerName;
    /// <summary>
    /// `_matchWasActive` is set when a match starts and cleared when the client is seen back in the
    /// lobby, so the reset and horn on return happen once per match.
    /// </summary>
    private bool _showHelp = true, _matchWasActive;
    /// <summary>
    /// True after the pointer moved or was clicked during a match; keyboard, stick or a new touch
    /// clear it so the pointer stops steering.
    /// </summary>
    private bool _mouseSteering;
    /// <summary>
    /// Id of the touch that owns the virtual stick, or -1 when no touch is tracked.
    /// </summary>
    private int _touchId = -1;
    private Vector2 _touchOrigin, _touchCurrent;
    private FixVec2 _touchDirection;

    public HollowCrownOnlineApp(string serverUrl = DefaultServerUrl, string playerName = "PLAYER")
        : base(30)
    {
        // Throws here for a malformed or non-websocket address, so a bad URL fails at construction
        // instead of at connect time.
        _serverUrl = ValidateServerUrl(serverUrl);
        // A blank name becomes "PLAYER"; anything longer than 24 UTF-16 units is cut without
        // splitting a surrogate pair.
        _playerName = ClampEditablePlayerName(playerName);
    }

    public HollowCrownOnlineClient? Client => _client;
    public HollowCrownSimulation? Simulation => _client?.Simulation;
    public string ServerUrl => _serverUrl;
    public int LastDrawCalls => _renderer?.DrawCalls ?? 0;
    public int LastInstances => _renderer?.Instances ?? 0;

    protected override void OnStart()
    {
        // The renderer needs the device, and `OnRender` draws nothing until `_renderer` exists.
        var device = Device ?? throw new InvalidOperationException("The Hollow Crown online player requires a graphics device.");
        _renderer = new HollowCrownRenderer(device);
        _audio = new HollowCrownAudio(Audio);
        _audio.PlayHorn();
    }

    protected override void OnFixedUpdate(in TickContext context)
    {
        var client = _client;
        if (client is null)
            return;
        // Outside a match the zero vector is sent, so lobby and countdown ticks still pump the
        // connection without moving anything.
        var local = client.State == HollowCrownOnlineState.InMatch
            ? ReadLocalDirection(context.Input, client)
            : FixVec2.Zero;
        client.Pump(context.DeltaSeconds, local);
        // Runs after pumping so a disconnect or a return to the lobby seen in this tick is handled
        // before the next frame.
        ObserveClientState(client);
    }

    protected override void OnRender(in RenderContext context)
    {
        if (context.Recorder is null || _renderer is null)
            return;

        if (context.Input is { } input)
        {
            var state = _client?.State ?? HollowCrownOnlineState.Idle;
            // Results count as match state so the final board stays on screen until the owner
            // returns everyone to the lobby.
            if (state is HollowCrownOnlineState.InMatch or HollowCrownOnlineState.Results)
                HandleMatchFrameInput(input);
            else
                HandleLobbyFrameInput(input, context.SurfaceWidth, context.SurfaceHeight);
            // Escape on the entry form calls `Stop()`, and nothing more is drawn once the app is
            // no longer running.
            if (!IsRunning) return;
        }

        var client = _client;
        var simulation = client?.Simulation;
        if (client is not null && simulation is not null &&
            client.State is HollowCrownOnlineState.InMatch or HollowCrownOnlineState.Results)
        {
            // The touch stick ring is drawn only while a touch is tracked, from its start point to
            // its current point.
            _renderer.SetTouchIndicator(_touchId >= 0, _touchOrigin, _touchCurrent);
            // Results show a prompt that depends on ownership, because only the owner's R or Enter
            // calls `ReturnToLobby`; during a match this text shows the local player is
            // spectating.
            var reason = client.State == HollowCrownOnlineState.Results
                ? client.IsOwner ? "PRESS R TO RETURN THE MUSTER" : "WAITING FOR THE OWNER TO CALL A REMATCH"
                : "SPECTATING UNTIL THE CROWN IS CLAIMED";
            _renderer.Render(context.Recorder, simulation, context.Alpha,
                context.SurfaceWidth, context.SurfaceHeight, context.FrameSeconds,
                _showHelp, client.LocalMawId, forceChargingPresentation: true,
                statusText: "ROOM " + client.LobbyCode + "  -  ONLINE", reasonText: reason);
        }
        else
        {
            _renderer.SetTouchIndicator(false, default, default);
            _renderer.RenderLobby(context.Recorder, CreateLobbyView(),
                context.SurfaceWidth, context.SurfaceHeight, context.FrameSeconds);
        }
    }

    private HollowCrownLobbyViewModel CreateLobbyView()
    {
        var client = _client;
        if (client is null)
        {
            // Trimmed here only to gate the buttons; the stored text keeps its spaces until
            // `StartOnlineSession` trims and upper-cases it.
            var valid = HollowCrownProtocol.IsValidPlayerName(_playerName.Trim());
            return new HollowCrownLobbyViewModel
            {
                Phase = HollowCrownLobbyPhase.Entry,
                FocusedField = _focusedField,
                PlayerName = _playerName,
                RoomCode = _roomCode,
                StatusMessage = "SERVER  " + DisplayServerAuthority(_serverUrl),
                ErrorMessage = _entryError,
                CanCreateRoom = valid,
                CanJoinRoom = valid && HollowCrownProtocol.IsValidLobbyCode(_roomCode)
            };
        }

        var lobby = client.Lobby;
        // Stays empty until the client has received lobby data, so the room view can draw before
        // the member list arrives.
        var members = ImmutableArray<HollowCrownLobbyMemberView>.Empty;
        var lobbyMembers = lobby?.Members;
        if (lobbyMembers is not null)
        {
            // Sized to the member count up front, because `MoveToImmutable` needs the builder's
            // count to equal its capacity.
            var builder = ImmutableArray.CreateBuilder<HollowCrownLobbyMemberView>(lobbyMembers.Count);
            for (var i = 0; i < lobbyMembers.Count; i++)
            {
                var member = lobbyMembers[i];
                // A member is flagged as the local player when its maw id matches the lobby's
                // local id.
                builder.Add(new HollowCrownLobbyMemberView(member.MawId, member.Label,
                    member.IsReady, member.IsHost, member.MawId == lobby!.LocalMawId, member.IsBot));
            }
            members = builder.MoveToImmutable();
        }
        // States with no lobby phase of their own, such as idle or connecting, show as Connecting.
        var phase = client.State switch
        {
            HollowCrownOnlineState.Lobby => HollowCrownLobbyPhase.Room,
            HollowCrownOnlineState.Countdown => HollowCrownLobbyPhase.StartingMatch,
            _ => HollowCrownLobbyPhase.Connecting
        };
        return new HollowCrownLobbyViewModel
        {
            Phase = phase,
            FocusedField = HollowCrownLobbyField.None,
            PlayerName = _playerName,
            RoomCode = client.LobbyCode,
            StatusMessage = client.StatusMessage,
            ErrorMessage = client.ErrorMessage,
            ModeLabel = "MAW ROYALE",
            MapLabel = "ALDERMERE",
            MaximumPlayers = lobby?.MaxPlayers ?? 8,
            Members = members,
            CanCreateRoom = false,
            CanJoinRoom = false,
            CanChangeReady = client.State == HollowCrownOnlineState.Lobby,
            IsReady = client.IsReady,
            IsOwner = client.IsOwner,
            CanStartMatch = client.CanStartMatch
        };
    }

    private void HandleLobbyFrameInput(IInputView input, int width, int height)
    {
        if (input.WasPressed(Key.Escape))
        {
            // With no client, Escape quits the app; with a client it drops the session and returns
            // to the empty entry form.
            if (_client is null) Stop();
            else ReturnToEntry(string.Empty);
            return;
        }
        var client = _client;
        if (client is not null)
        {
            if (client.State == HollowCrownOnlineState.Lobby)
            {
                if (input.WasPressed(Key.R))
                    client.SetReady(!client.IsReady);
                if (input.WasPressed(Key.Enter) || input.WasPressed(Key.S))
                {
                    if (client.CanStartMatch) client.StartMatch();
                }
            }
            // Clicks are mapped into the 1280x720 layout canvas, then tested against the
            // rectangles of the ready and start buttons in canvas units.
            if (input.WasPressed(PointerButton.Primary) &&
                TryToLobbyCanvas(input.PointerPosition, width, height, out var room))
            {
                if (client.State == HollowCrownOnlineState.Lobby && Contains(room, 894, 403, 282, 58))
                    client.SetReady(!client.IsReady);
                else if (client.State == HollowCrownOnlineState.Lobby && client.CanStartMatch &&
                    Contains(room, 894, 482, 282, 64))
                    client.StartMatch();
            }
            // While connected, the entry form's keys and text input are skipped so typing cannot
            // edit the name or code.
            return;
        }

        if (input.WasPressed(Key.Tab))
            _focusedField = _focusedField == HollowCrownLobbyField.PlayerName
                ? HollowCrownLobbyField.RoomCode : HollowCrownLobbyField.PlayerName;
        if (input.WasPressed(PointerButton.Primary) &&
            TryToLobbyCanvas(input.PointerPosition, width, height, out var canvas))
        {
            // Hit boxes in canvas units: name field, room code field, create button (false means
            // create) and join button (true means join).
            if (Contains(canvas, 108, 255, 624, 72)) _focusedField = HollowCrownLobbyField.PlayerName;
            else if (Contains(canvas, 108, 354, 624, 72)) _focusedField = HollowCrownLobbyField.RoomCode;
            else if (Contains(canvas, 108, 459, 296, 64)) StartOnlineSession(false);
            else if (Contains(canvas, 436, 459, 296, 64)) StartOnlineSession(true);
        }
        // Enter on the name field moves focus to the code; on the code field it joins when a code
        // is typed and creates a room when the code is blank.
        if (input.WasPressed(Key.Enter))
        {
            if (_focusedField == HollowCrownLobbyField.PlayerName) _focusedField = HollowCrownLobbyField.RoomCode;
            else StartOnlineSession(!string.IsNullOrWhiteSpace(_roomCode));
        }
        if (input.WasPressed(Key.Backspace)) RemoveLastTextElement();
        // Delete clears the whole focused field, while Backspace removes one character.
        if (input.WasPressed(Key.Delete))
        {
            if (_focusedField == HollowCrownLobbyField.PlayerName) _playerName = string.Empty;
            else if (_focusedField == HollowCrownLobbyField.RoomCode) _roomCode = string.Empty;
            _entryError = string.Empty;
        }
        AppendTextInput(input.TextInput);
    }

    private void HandleMatchFrameInput(IInputView input)
    {
        if (input.WasPressed(Key.Escape))
        {
            ReturnToEntry("YOU LEFT THE ONLINE MUSTER.");
            return;
        }
        // H toggles the help overlay that is passed to the renderer on every match frame.
        if (input.WasPressed(Key.H)) _showHelp = !_showHelp;
        var client = _client;
        if (client is not null && client.State == HollowCrownOnlineState.Results && client.IsOwner &&
            (input.WasPressed(Key.R) || input.WasPressed(Key.Enter)))
            client.ReturnToLobby();
        // Any pointer movement over a squared length of 0.01 pixels, or a click, hands steering to
        // the pointer until another input takes over.
        if (input.PointerDelta.LengthSquared() > 0.01f || input.WasPressed(PointerButton.Primary))
            _mouseSteering = true;
        UpdateTouch(input);
    }

    private void StartOnlineSession(bool joinRoom)
    {
        // Ignored while a session exists, so a repeated click or Enter cannot open a second
        // connection.
        if (_client is not null) return;
        var name = _playerName.Trim().ToUpperInvariant();
        var code = _roomCode.Trim().ToUpperInvariant();
        // The name is checked after trimming and upper-casing, so the text that passes the check
        // is the exact text sent to the server.
        if (!HollowCrownProtocol.IsValidPlayerName(name))
        {
            _entryError = "PLAYER NAME MUST BE 1-24 PRINTABLE CHARACTERS.";
            _focusedField = HollowCrownLobbyField.PlayerName;
            return;
        }
        if (joinRoom && !HollowCrownProtocol.IsValidLobbyCode(code))
        {
            _entryError = "ENTER A VALID 4-12 CHARACTER ROOM CODE.";
            _focusedField = HollowCrownLobbyField.RoomCode;
            return;
        }
        try
        {
            // The room code is passed only when joining; null asks the client to create a room.
            var client = new HollowCrownOnlineClient(_serverUrl, name, joinRoom ? code : null);
            client.MatchStarted += OnMatchStarted;
            client.AuthoritativeTickApplied += ProcessSimulationEvents;
            // `_client` is set before `Connect`, so the catch's `DisposeClient` also unhooks the
            // handlers if connecting throws.
            _client = client;
            _playerName = name;
            if (joinRoom) _roomCode = code;
            _entryError = string.Empty;
            _focusedField = HollowCrownLobbyField.None;
            client.Connect();
        }
        catch (Exception error)
        {
            // The exception message becomes the entry form error, shortened to one line of at most
            // 160 characters.
            _entryError = CompactUiError(error.Message);
            DisposeClient();
        }
    }

    private void ObserveClientState(HollowCrownOnlineClient client)
    {
        // Failure and disconnect both end the session; an empty error message is replaced with a
        // generic closing notice.
        if (client.State is HollowCrownOnlineState.Failed or HollowCrownOnlineState.Disconnected)
        {
            var reason = string.IsNullOrWhiteSpace(client.ErrorMessage)
                ? "THE SERVER CONNECTION CLOSED." : client.ErrorMessage;
            ReturnToEntry(reason);
            return;
        }
        // Back in the lobby after a match: old match visuals and any held steering are cleared so
        // the next match starts clean.
        if (_matchWasActive && client.State == HollowCrownOnlineState.Lobby)
        {
            _matchWasActive = false;
            _renderer?.ResetPresentation();
            ClearSteeringState();
            _audio?.PlayHorn();
        }
    }

    /// <summary>
    /// Runs when the client reports a new match; clears presentation and steering left from before
    /// and sounds the horn.
    /// </summary>
    private void OnMatchStarted(HollowCrownSimulation _)
    {
        _matchWasActive = true;
        _renderer?.ResetPresentation();
        ClearSteeringState();
        _audio?.PlayHorn();
    }

    private FixVec2 ReadLocalDirection(IInputView? input, HollowCrownOnlineClient client)
    {
        var simulation = client.Simulation;
        // No steering is sent without input, a simulation, a living local maw, or once the match
        // has reached victory.
        if (input is null || simulation is null ||
            !simulation.TryGetMaw(client.LocalMawId, out var maw) || !maw.Alive ||
            simulation.Status == MatchStatus.Victory) return FixVec2.Zero;

        // Keyboard has top priority: opposite keys cancel, and a diagonal such as A plus W gives
        // (-1, -1), which `Normalized` scales to unit length so diagonals are not faster.
        var horizontal = 0;
        var vertical = 0;
        if (input.IsDown(Key.A) || input.IsDown(Key.Left)) horizontal--;
        if (input.IsDown(Key.D) || input.IsDown(Key.Right)) horizontal++;
        if (input.IsDown(Key.W) || input.IsDown(Key.Up)) vertical--;
        if (input.IsDown(Key.S) || input.IsDown(Key.Down)) vertical++;
        if (horizontal != 0 || vertical != 0)
        {
            _mouseSteering = false;
            return FixVec2.FromInt(horizontal, vertical).Normalized();
        }
        var gamepad = input.Gamepad(0);
        if (gamepad.Connected)
        {
            // The 0.15 passed to `Axis` is a dead zone; the stick is then used only when its
            // length exceeds 0.05 (0.0025 squared).
            var stick = new Vector2(gamepad.Axis(GamepadAxis.LeftX, 0.15f), gamepad.Axis(GamepadAxis.LeftY, 0.15f));
            if (stick.LengthSquared() > 0.0025f)
            {
                _mouseSteering = false;
                // Longer stick vectors are cut to unit length, and shorter ones keep their size
                // for partial speed.
                if (stick.LengthSquared() > 1f) stick = Vector2.Normalize(stick);
                return new FixVec2(Fixed32.FromFloat(stick.X), Fixed32.FromFloat(stick.Y));
            }
        }
        // A tracked touch comes before the pointer; the pointer is used last, and only after it
        // has moved or clicked.
        if (_touchId >= 0) return _touchDirection;
        return _mouseSteering && _renderer is not null
            ? _renderer.DirectionFromPointer(input.PointerPosition, maw)
            : FixVec2.Zero;
    }

    private void UpdateTouch(IInputView input)
    {
        var began = input.Touch.BeganTouches;
        // Only the first new touch is taken, and only when no touch is tracked, so extra fingers
        // cannot take over the stick.
        if (_touchId < 0 && began.Count > 0)
        {
            _touchId = began[0].Id;
            _touchOrigin = began[0].Position;
            _touchCurrent = _touchOrigin;
            _touchDirection = FixVec2.Zero;
            _mouseSteering = false;
        }
        var active = false;
        var active_values = input.Touch.ActiveTouches;
        for (var i = 0; i < active_values.Count; i++)
        {
            if (active_values[i].Id != _touchId) continue;
            active = true;
            _touchCurrent = active_values[i].Position;
            var delta = _touchCurrent - _touchOrigin;
            // The stick radius is 54 pixels: a drag of (108, 0) is cut to (54, 0) and gives (1,
            // 0), while (27, 0) gives (0.5, 0).
            if (delta.LengthSquared() > 54f * 54f) delta = Vector2.Normalize(delta) * 54f;
            var stick = delta / 54f;
            _touchDirection = new FixVec2(Fixed32.FromFloat(stick.X), Fixed32.FromFloat(stick.Y));
            break;
        }
        // The touch is released only when it appears among ended touches and not among active
        // ones; a touch that is neither keeps its last direction.
        if (_touchId < 0 || active) return;
        var ended = input.Touch.EndedTouches;
        for (var i = 0; i < ended.Count; i++)
            if (ended[i].Id == _touchId) { _touchId = -1; _touchDirection = FixVec2.Zero; return; }
    }

    private void AppendTextInput(IReadOnlyList<uint> codepoints)
    {
        if (_focusedField == HollowCrownLobbyField.None || codepoints.Count == 0) return;
        for (var i = 0; i < codepoints.Count; i++)
        {
            var value = codepoints[i];
            // Code points beyond the Unicode range, surrogate values that `Rune.TryCreate`
            // rejects, and control characters are dropped.
            if (value > 0x10FFFF || !Rune.TryCreate((int)value, out var rune) || Rune.IsControl(rune)) continue;
            if (_focusedField == HollowCrownLobbyField.RoomCode)
            {
                // Room codes take only ASCII letters, digits and '-', upper-cased, to at most 12
                // characters; other input is dropped without an error.
                if (rune.Value > 127 || _roomCode.Length >= 12) continue;
                var character = char.ToUpperInvariant((char)rune.Value);
                if ((character is >= 'A' and <= 'Z') || (character is >= '0' and <= '9') || character == '-')
                    _roomCode += character;
            }
            else
            {
                var glyph = rune.ToString();
                // The 24 limit counts UTF-16 units, so a rune that needs two units is skipped when
                // only one unit is left.
                if (_playerName.Length + glyph.Length <= 24)
                    _playerName += glyph;
            }
        }
        // Any typing clears the old error message, even when every character was rejected.
        _entryError = string.Empty;
    }

    private void RemoveLastTextElement()
    {
        if (_focusedField == HollowCrownLobbyField.RoomCode)
        {
            if (_roomCode.Length > 0) _roomCode = _roomCode[..^1];
        }
        else if (_focusedField == HollowCrownLobbyField.PlayerName && _playerName.Length > 0)
        {
            var length = _playerName.Length - 1;
            // When the last two units form a surrogate pair, both are removed so half a character
            // is never left behind.
            if (length > 0 && char.IsLowSurrogate(_playerName[length]) && char.IsHighSurrogate(_playerName[length - 1]))
                length--;
            _playerName = _playerName[..length];
        }
        _entryError = string.Empty;
    }

    private void ReturnToEntry(string message)
    {
        // The client is released first, so later frames see a null client and show the entry form.
        DisposeClient();
        _entryError = CompactUiError(message);
        _focusedField = HollowCrownLobbyField.PlayerName;
        _matchWasActive = false;
        _renderer?.ResetPresentation();
        ClearSteeringState();
    }

    private void DisposeClient()
    {
        // The field is cleared before unhooking and disposing, so nothing reaches this client
        // through `_client` while it shuts down.
        var client = _client;
        if (client is null) return;
        _client = null;
        client.MatchStarted -= OnMatchStarted;
        client.AuthoritativeTickApplied -= ProcessSimulationEvents;
        client.Dispose();
    }

    private void ClearSteeringState()
    {
        _touchId = -1;
        _touchOrigin = default;
        _touchCurrent = default;
        _touchDirection = FixVec2.Zero;
        _mouseSteering = false;
        _renderer?.SetTouchIndicator(false, default, default);
    }

    private static bool TryToLobbyCanvas(Vector2 pointer, int width, int height, out Vector2 virtualPointer)
    {
        const float virtualWidth = 1280f, virtualHeight = 720f;
        // Uniform scale that fits the 1280x720 canvas in the surface; zero sizes count as 1, and
        // the scale never drops below 0.01.
        var scale = MathF.Max(0.01f, MathF.Min(Math.Max(1, width) / virtualWidth, Math.Max(1, height) / virtualHeight));
        // The canvas is centered with bars on the longer axis: at 1920x1200 the scale is 1.5, left
        // is 0 and top is 60, so pointer (960, 600) maps to (640, 360).
        var left = (width - virtualWidth * scale) * 0.5f;
        var top = (height - virtualHeight * scale) * 0.5f;
        virtualPointer = new Vector2((pointer.X - left) / scale, (pointer.Y - top) / scale);
        // Pointers in the bars fall outside 0..1280 by 0..720 and are reported as misses.
        return virtualPointer.X is >= 0 and <= virtualWidth && virtualPointer.Y is >= 0 and <= virtualHeight;
    }

    /// <summary>
    /// Edges are inclusive on all four sides.
    /// </summary>
    private static bool Contains(Vector2 point, float x, float y, float width, float height) =>
        point.X >= x && point.X <= x + width && point.Y >= y && point.Y <= y + height;

    private static string DisplayServerAuthority(string serverUrl)
    {
        var uri = new Uri(serverUrl);
        // The port is shown only when it is not the scheme's default.
        var authority = uri.IsDefaultPort ? uri.Host : uri.Authority;
        return authority.ToUpperInvariant();
    }

    private static string ValidateServerUrl(string serverUrl)
    {
        // Only absolute ws or wss addresses with a non-blank host pass; the normalized
        // `AbsoluteUri` is what gets stored.
        if (Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) &&
            uri.Scheme is "ws" or "wss" && !string.IsNullOrWhiteSpace(uri.Host))
            return uri.AbsoluteUri;
        throw new ArgumentException("The server URL must be an absolute ws:// or wss:// address.", nameof(serverUrl));
    }

    private static string ClampEditablePlayerName(string playerName)
    {
        var name = string.IsNullOrWhiteSpace(playerName) ? "PLAYER" : playerName.Trim();
        if (name.Length > 24)
        {
            var length = 24;
            // When a surrogate pair sits across the 24-unit cut, the cut moves back one unit so
            // the pair is dropped whole.
            if (length < name.Length && length > 0 && char.IsHighSurrogate(name[length - 1]) && char.IsLowSurrogate(name[length]))
                length--;
            name = name[..length];
        }
        return name;
    }

    private static string CompactUiError(string error)
    {
        if (string.IsNullOrWhiteSpace(error)) return string.Empty;
        // Line breaks become spaces so the message stays on one line, and the result is cut to 160
        // characters.
        var clean = error.Trim().Replace('\r', ' ').Replace('\n', ' ');
        return clean.Length <= 160 ? clean : clean[..160];
    }

    protected override void OnStop()
    {
        // The client is disposed before the renderer it was drawn with is released.
        DisposeClient();
        _renderer?.Dispose();
        _renderer = null;
    }
}
