/*
 * Runs the playable client around one HollowCrownSimulation. OnStart builds the renderer and
 * audio. OnFixedUpdate turns held input into one direction per tick, then advances the simulation.
 * OnRender reads one-shot keys and touch, then draws. A restart asked for in OnRender is only
 * stored in a flag and carried out at the start of the next fixed update, so the match resets
 * between ticks. Steering uses the keyboard first, then the gamepad, then an active touch, then
 * the mouse pointer.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;
using HollowCrown.Core;

namespace HollowCrown.Game;

/// <summary>The native local client (G0). Its simulation is the same deterministic engine a headless server uses.</summary>
public sealed partial class HollowCrownApp : Application
{
    public const uint DefaultSeed = 2714968102;
    public const int DefaultBotCount = 7;
    readonly uint _seed;
    readonly int _botCount;
    readonly HollowCrownSimulation _simulation;

    HollowCrownRenderer? _renderer;
    HollowCrownAudio? _audio;

    /// <summary>
    /// _mouseSteering turns on when the pointer moves or is clicked. It turns off whenever the
    /// keyboard, gamepad or a new touch steers, so a resting mouse never overrides them.
    /// </summary>
    bool _showHelp = true, _mouseSteering, _restartRequested;
    /// <summary>
    /// A value of -1 means no finger is tracked; otherwise this holds the id of the steering
    /// finger.
    /// </summary>
    int _touchId = -1;
    Vector2 _touchOrigin, _touchCurrent;
    FixVec2 _touchDirection;

    public HollowCrownApp(uint seed = DefaultSeed, int botCount = DefaultBotCount) : base(30)
    {
        // Bot counts from 0 to 23 inclusive are accepted; any other value throws before the
        // simulation is built.
        if (botCount < 0 || botCount > 23) throw new ArgumentOutOfRangeException(nameof(botCount));
        _seed = seed;
        _botCount = botCount;
        _simulation = new HollowCrownSimulation(seed, botCount);
    }

    public HollowCrownSimulation Simulation => _simulation;
    /// <summary>
    /// Draw calls issued in the most recent frame.
    /// Zero before any frame has rendered.
    /// </summary>
    public int LastDrawCalls => _renderer?.DrawCalls ?? 0;
    /// <summary>Instances submitted in the most recent frame. Zero before any frame has rendered.</summary>
    public int LastInstances => _renderer?.Instances ?? 0;

    protected override void OnStart()
    {
        var device = Device ?? throw new InvalidOperationException("Hollow Crown G0 requires a graphics device. Use HollowCrown.Core for a headless server.");
        _renderer = new HollowCrownRenderer(device);
        _audio = new HollowCrownAudio(Audio);
        _audio.PlayHorn();
    }

    protected override void OnFixedUpdate(in TickContext context)
    {
        // The flag is consumed here, so the simulation reset, presentation reset and horn happen
        // once, before the new match's first tick.
        if (_restartRequested)
        {
            _restartRequested = false;
            _simulation.Reset(_seed, _botCount);
            _renderer?.ResetPresentation();
            _audio?.PlayHorn();
        }
        var direction = ReadPlayerDirection(context.Input);
        _simulation.Tick(direction);
        ProcessSimulationEvents();
    }

    protected override void OnRender(in RenderContext context)
    {
        if (context.Recorder is null || _renderer is null) return;
        IInputView? input = context.Input;
        if (input is not null)
        {
            if (input.WasPressed(Key.Escape)) { Stop(); return; }
            if (input.WasPressed(Key.R)) _restartRequested = true;
            if (input.WasPressed(Key.H)) _showHelp = !_showHelp;
            // A squared length above 0.01 means the pointer moved more than 0.1 since the last
            // frame.
            if (input.PointerDelta.LengthSquared() > 0.01f || input.WasPressed(PointerButton.Left)) _mouseSteering = true;
            UpdateTouch(input);
        }
        _renderer.SetTouchIndicator(_touchId >= 0, _touchOrigin, _touchCurrent);
        _renderer.Render(context.Recorder, _simulation, context.Alpha, context.SurfaceWidth, context.SurfaceHeight, context.FrameSeconds, _showHelp);
    }

    FixVec2 ReadPlayerDirection(IInputView? input)
    {
        if (input is null || !_simulation.Player.Alive || _simulation.Status == MatchStatus.Finished)
            return FixVec2.Zero;
        int dx = 0, dy = 0;
        if (input.IsDown(Key.A) || input.IsDown(Key.Left)) dx--;
        if (input.IsDown(Key.D) || input.IsDown(Key.Right)) dx++;
        // The up keys give a negative dy. Opposite keys cancel each other. A diagonal such as
        // (1,-1) is normalized to about (0.707,-0.707), so it is not faster than a straight move.
        if (input.IsDown(Key.W) || input.IsDown(Key.Up)) dy--;
        if (input.IsDown(Key.S) || input.IsDown(Key.Down)) dy++;
        if (dx != 0 || dy != 0) { _mouseSteering = false; return FixVec2.FromInt(dx, dy).Normalized(); }

        IGamepadInput gamepad = input.Gamepad(0);
        if (gamepad.Connected)
        {
            float x = gamepad.Axis(GamepadAxis.LeftX, 0.15f), y = gamepad.Axis(GamepadAxis.LeftY, 0.15f);
            var v = new Vector2(x, y);
            // Stick vectors no longer than 0.05 are ignored. A vector longer than 1, such as
            // (0.8,0.8) at about 1.13, is scaled back to unit length.
            if (v.LengthSquared() > 0.0025f) { _mouseSteering = false; if (v.LengthSquared() > 1) v = Vector2.Normalize(v); return new FixVec2(Fixed32.FromFloat(v.X), Fixed32.FromFloat(v.Y)); }
        }
        if (_touchId >= 0) return _touchDirection;
        return _mouseSteering && _renderer is not null ? _renderer.DirectionFromPointer(input.PointerPosition, _simulation.Player) : FixVec2.Zero;
    }

    void UpdateTouch(IInputView input)
    {
        var began = input.Touch.BeganTouches;
        // Only the first new touch is taken, and only while no finger is tracked; later fingers
        // are ignored until that one ends.
        if (_touchId < 0 && began.Count > 0)
        {
            _touchId = began[0].Id;
            _touchOrigin = began[0].Position;
            _touchCurrent = _touchOrigin;
            _touchDirection = FixVec2.Zero;
            _mouseSteering = false;
        }
        bool found = false;
        var active = input.Touch.ActiveTouches;
        for (int i = 0; i < active.Count; i++)
            if (active[i].Id == _touchId)
            {
                found = true;
                _touchCurrent = active[i].Position;
                Vector2 delta = _touchCurrent - _touchOrigin;
                // The drag is clamped to a radius of 54 and divided by 54, so strength grows with
                // distance. A 27-unit drag to the right gives (0.5,0), and a 108-unit drag gives
                // (1,0).
                if (delta.LengthSquared() > 54 * 54) delta = Vector2.Normalize(delta) * 54;
                Vector2 normal = delta / 54;
                _touchDirection = new FixVec2(Fixed32.FromFloat(normal.X), Fixed32.FromFloat(normal.Y));
                break;
            }
        // If the tracked finger is not active, its id is released only when it appears among the
        // ended touches; until then the last direction stays in use.
        if (_touchId < 0 || found) return;
        var ended = input.Touch.EndedTouches;
        for (int i = 0; i < ended.Count; i++)
            if (ended[i].Id == _touchId) { _touchId = -1; _touchDirection = FixVec2.Zero; break; }
    }

    protected override void OnStop()
    {
        _renderer?.Dispose();
        _renderer = null;
    }
}
