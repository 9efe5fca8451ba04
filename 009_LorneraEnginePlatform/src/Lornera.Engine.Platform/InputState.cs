using System;
using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Platform;

/// <summary>A touch point (mobile).</summary>
public readonly struct TouchPoint
{
    /// <summary>Finger identifier (device-wide).</summary>
    public readonly int Id;

    /// <summary>Position.</summary>
    public readonly Vector2 Position;

    /// <summary>Constructor.</summary>
    public TouchPoint(int id, Vector2 position)
    {
        Id = id;
        Position = position;
    }
}

/// <summary>
/// Single input snapshot passed to the game each frame. Contains held,
/// just-pressed and just-released states, with per-frame consumption.
/// </summary>
public sealed class InputState : IInputView, IKeyboardInput, IPointerInput
{
    /// <summary>
    /// Upper bound on the pointer delta and scroll accumulators. 16,777,216 is
    /// exactly 2^24, the largest integer a float32 can still represent
    /// contiguously. Non-finite values (NaN, +/-Infinity) are rejected before
    /// any accumulation happens.
    /// </summary>
    public const float MaxPointerDelta = 16777216f;

    /// <summary>
    /// Every Key value used must be below KeyCount. SetKey and the key queries index directly and
    /// throw for larger values; only Consume(Key) checks the bound.
    /// </summary>
    private const int KeyCount = 117;
    private const int PointerButtonCount = 3;

    /// <summary>
    /// Ignores scroll consumption, unlike ScrollDelta.
    /// </summary>
    internal float RawScrollDelta => _scrollDelta;

    private readonly bool[] _keysCurrent = new bool[KeyCount];
    private readonly bool[] _keysPrevious = new bool[KeyCount];
    private readonly bool[] _consumedKeys = new bool[KeyCount];
    private readonly bool[] _buttonsCurrent = new bool[PointerButtonCount];
    private readonly bool[] _buttonsPrevious = new bool[PointerButtonCount];
    /// <summary>
    /// Latch edges between two EndFrame calls. A press and release within one frame still reports
    /// both WasPressed and WasReleased, although current and previous both read up.
    /// </summary>
    private readonly bool[] _buttonsPressed = new bool[PointerButtonCount];
    private readonly bool[] _buttonsReleased = new bool[PointerButtonCount];
    private readonly List<TouchPoint> _touches = new();
    private readonly List<TouchPoint> _visibleTouches = new();
    private readonly List<TouchPoint> _touchScratch = new();
    private readonly ReadOnlyListView<TouchPoint> _visibleTouchesView;
    private readonly List<uint> _textInput = new();
    private readonly ReadOnlyListView<uint> _textInputView;
    /// <summary>
    /// Four fixed slots that are never replaced, so references handed out stay valid.
    /// </summary>
    private readonly GamepadState[] _gamepads =
    {
        new GamepadState(), new GamepadState(), new GamepadState(), new GamepadState()
    };
    private readonly GamepadInputViews _gamepadViews;
    /// <summary>
    /// One bit per pointer button, so at most eight buttons fit.
    /// </summary>
    private byte _consumedPointerButtons;
    private bool _scrollConsumed;
    private Vector2 _pointerDelta;
    private float _scrollDelta;

    /// <summary>Constructor.</summary>
    public InputState()
    {
        _visibleTouchesView = new ReadOnlyListView<TouchPoint>(_visibleTouches);
        _textInputView = new ReadOnlyListView<uint>(_textInput);
        _gamepadViews = new GamepadInputViews(_gamepads);
    }

    /// <summary>All four public gamepad slots owned by this input snapshot.</summary>
    public IReadOnlyList<GamepadState> Gamepads => _gamepads;

    /// <summary>Gamepad at the given slot; out-of-range slots fall back to the first.</summary>
    public GamepadState Gamepad(int index = 0)
        => _gamepads[(uint)index < (uint)_gamepads.Length ? index : 0];

    /// <summary>
    /// Unlike Gamepad(int), this list throws for an index outside 0..3.
    /// </summary>
    IReadOnlyList<IGamepadInput> IInputView.Gamepads => _gamepadViews;

    IGamepadInput IInputView.Gamepad(int index) => Gamepad(index);

    /// <summary>Pointer position in window pixels.</summary>
    public Vector2 PointerPosition { get; set; }

    /// <summary>Pointer movement since the last frame.</summary>
    public Vector2 PointerDelta => _consumedPointerButtons is 0
        ? _pointerDelta
        : Vector2.Zero;

    /// <summary>Scroll wheel movement (normalized lines; positive = up).</summary>
    public float ScrollDelta
    {
        get => _scrollConsumed ? 0f : _scrollDelta;
        set => _scrollDelta = value;
    }

    /// <summary>Active touch points (mobile).</summary>
    public IReadOnlyList<TouchPoint> Touches
    {
        get
        {
            // Rebuilt on every read into the same list behind one shared view. A list obtained
            // earlier changes when Touches is read again.
            _visibleTouches.Clear();
            for (int i = 0; i < _touches.Count; i++)
            {
                if (!Touch.IsConsumed(_touches[i].Id))
                {
                    _visibleTouches.Add(_touches[i]);
                }
            }

            return _visibleTouchesView;
        }
    }


    /// <summary>Touch lifecycle state.</summary>
    public TouchInput Touch { get; } = new TouchInput();

    ITouchInput IInputView.Touch => Touch;

    /// <summary>UTF-32 text input committed this frame.</summary>
    public IReadOnlyList<uint> TextInput => _textInputView;

    /// <summary>Update key.</summary>
    public void SetKey(Key key, bool down)
    {
        // Key.Unknown is dropped; every other value indexes the arrays directly.
        if (key != Key.Unknown)
        {
            _keysCurrent[(int)key] = down;
        }
    }

    /// <summary>Update button.</summary>
    public void SetButton(PointerButton b, bool down)
    {
        int index = (int)b;
        bool previous = _buttonsCurrent[index];
        // Only real transitions latch, so repeated down or up reports for an unchanged button add
        // no edge.
        if (down)
        {
            if (!previous)
            {
                _buttonsPressed[index] = true;
            }
        }
        else if (previous)
        {
            _buttonsReleased[index] = true;
        }

        _buttonsCurrent[index] = down;
    }

    /// <summary>
    /// Accumulates scroll, saturating at <see cref="MaxPointerDelta"/>;
    /// non-finite deltas are ignored.
    /// </summary>
    public void AddScroll(float delta)
    {
        if (float.IsNaN(delta) || float.IsInfinity(delta))
        {
            return;
        }

        // The sum is taken in double so it cannot overflow, then clamped to ±2^24, e.g. 16777000 +
        // 1000 gives 16777216.
        double sum = (double)_scrollDelta + delta;
        _scrollDelta = (float)Math.Max(-MaxPointerDelta, Math.Min(MaxPointerDelta, sum));
    }

    /// <summary>
    /// Adds committed text for this frame's text-input target.
    /// </summary>
    public void AddTextInput(uint codepoint) => _textInput.Add(codepoint);

    /// <summary>Update pointer position (adds the movement relative to the previous position to the delta).</summary>
    public void SetPointer(Vector2 position)
    {
        // The delta is measured from the stored position, so the first call after construction
        // counts the whole distance from (0,0). Writing PointerPosition directly adds no delta.
        AddPointerDelta(position - PointerPosition);
        PointerPosition = position;
    }

    /// <summary>
    /// Adds a pointer-delta contribution without touching
    /// <see cref="PointerPosition"/>. Saturates at <see cref="MaxPointerDelta"/>,
    /// accumulating in double and clamping on the way back down; a non-finite
    /// contribution is ignored.
    /// </summary>
    public void AddPointerDelta(Vector2 delta)
    {
        // If either component is non-finite, the whole contribution is dropped, including the
        // finite one.
        if (float.IsNaN(delta.X) || float.IsInfinity(delta.X)
            || float.IsNaN(delta.Y) || float.IsInfinity(delta.Y))
        {
            return;
        }

        double x = Math.Max(-MaxPointerDelta, Math.Min(MaxPointerDelta, (double)_pointerDelta.X + delta.X));
        double y = Math.Max(-MaxPointerDelta, Math.Min(MaxPointerDelta, (double)_pointerDelta.Y + delta.Y));
        _pointerDelta = new Vector2((float)x, (float)y);
    }

    /// <summary>Raw pointer delta, ignoring consumption.</summary>
    internal Vector2 RawPointerDelta => _pointerDelta;

    internal bool WasDown(Key key) => _keysPrevious[(int)key];
    internal bool RawIsDown(Key key) => _keysCurrent[(int)key];
    internal bool RawWasPressed(Key key) => _keysCurrent[(int)key] && !_keysPrevious[(int)key];
    internal bool RawWasReleased(Key key) => !_keysCurrent[(int)key] && _keysPrevious[(int)key];
    public bool IsDown(PointerButton b) => !IsPointerConsumed(b) && _buttonsCurrent[(int)b];
    public bool WasPressed(PointerButton b) => !IsPointerConsumed(b) && RawWasPressed(b);
    public bool WasReleased(PointerButton b) => !IsPointerConsumed(b) && RawWasReleased(b);
    /// <summary>
    /// Unlike the key version, this respects consumption.
    /// </summary>
    internal bool WasDown(PointerButton b) => !IsPointerConsumed(b) && _buttonsPrevious[(int)b];

    /// <summary>
    /// Active touches, ignoring consumption.
    /// </summary>
    internal IReadOnlyList<TouchPoint> RawTouches => _touches;

    internal bool RawIsDown(PointerButton b) => _buttonsCurrent[(int)b];

    internal bool RawWasPressed(PointerButton b)
    {
        int index = (int)b;
        // A latched edge or a current/previous difference both count as pressed.
        return _buttonsPressed[index] || (_buttonsCurrent[index] && !_buttonsPrevious[index]);
    }

    internal bool RawWasReleased(PointerButton b)
    {
        int index = (int)b;
        return _buttonsReleased[index] || (!_buttonsCurrent[index] && _buttonsPrevious[index]);
    }

    internal void BeginRoutingFrame()
    {
        Array.Clear(_consumedKeys, 0, _consumedKeys.Length);
        _consumedPointerButtons = 0;
        _scrollConsumed = false;
        for (int i = 0; i < _gamepads.Length; i++) _gamepads[i].BeginRoutingFrame();
        Touch.BeginRoutingFrame();
    }

    /// <summary>
    /// Consumption lasts until the next BeginRoutingFrame; EndFrame does not clear it.
    /// </summary>
    internal void Consume(PointerButton button)
        => _consumedPointerButtons |= (byte)(1 << (int)button);

    internal void Consume(Key key)
    {
        // Out-of-range keys are ignored here instead of throwing.
        if ((uint)key < (uint)KeyCount) _consumedKeys[(int)key] = true;
    }

    internal void ConsumeTouch(int id) => Touch.Consume(id);

    internal void ConsumeScroll() => _scrollConsumed = true;

    private bool IsPointerConsumed(PointerButton button)
        => (_consumedPointerButtons & (1 << (int)button)) is not 0;

    /// <summary>Begins, moves or ends a touch point (mobile).</summary>
    public void SetTouch(int id, Vector2 position, bool active)
    {
        // Non-finite positions drop the whole update; an end with a bad position is also dropped,
        // so the touch stays active.
        if (float.IsNaN(position.X) || float.IsInfinity(position.X)
            || float.IsNaN(position.Y) || float.IsInfinity(position.Y))
        {
            return;
        }

        int index = -1;
        for (int i = 0; i < _touches.Count; i++)
        {
            if (_touches[i].Id == id)
            {
                index = i;
                break;
            }
        }

        // End is reported even for an id not in the active list.
        if (!active)
        {
            if (index >= 0)
            {
                _touches.RemoveAt(index);
            }

            Touch.End(id, position);
            return;
        }

        var point = new TouchPoint(id, position);
        if (index >= 0)
        {
            _touches[index] = point;
            Touch.Move(id, position);
        }
        else
        {
            _touches.Add(point);
            Touch.Begin(id, position);
        }
    }


    /// <summary>Cancels a touch because of an external control/focus loss.</summary>
    public void CancelTouch(int id, Vector2 position)
    {
        if (float.IsNaN(position.X) || float.IsInfinity(position.X)
            || float.IsNaN(position.Y) || float.IsInfinity(position.Y))
        {
            return;
        }
        for (int i = 0; i < _touches.Count; i++) if (_touches[i].Id == id) { _touches.RemoveAt(i); break; }
        // Cancel is reported even when no active touch had this id.
        Touch.Cancel(id, position);
    }
    /// <summary>
    /// Replaces the active touches. Non-finite points are skipped; a later point
    /// with the same id replaces an earlier one. Touches missing from the new set
    /// end, existing ones move and new ones begin.
    /// </summary>
    public void SetTouches(IEnumerable<TouchPoint> touches)
    {
        // The input is deduplicated first, with the later point winning, so each id gets exactly
        // one event below.
        if (touches is null) throw new ArgumentNullException(nameof(touches));
        _touchScratch.Clear();
        foreach (var point in touches)
        {
            var position = point.Position;
            if (float.IsNaN(position.X) || float.IsInfinity(position.X)
                || float.IsNaN(position.Y) || float.IsInfinity(position.Y))
            {
                continue;
            }
            int existing = -1;
            for (int i = 0; i < _touchScratch.Count; i++)
            {
                if (_touchScratch[i].Id == point.Id) { existing = i; break; }
            }
            if (existing >= 0) _touchScratch[existing] = point;
            else _touchScratch.Add(point);
        }

        // Ends are raised before moves and begins, using each touch's last known position.
        for (int i = _touches.Count - 1; i >= 0; i--)
        {
            int id = _touches[i].Id;
            bool stillActive = false;
            for (int j = 0; j < _touchScratch.Count; j++)
                if (_touchScratch[j].Id == id) { stillActive = true; break; }
            if (!stillActive) Touch.End(id, _touches[i].Position);
        }
        for (int i = 0; i < _touchScratch.Count; i++)
        {
            var point = _touchScratch[i];
            bool existing = false;
            for (int j = 0; j < _touches.Count; j++)
                if (_touches[j].Id == point.Id) { existing = true; break; }
            if (existing) Touch.Move(point.Id, point.Position);
            else Touch.Begin(point.Id, point.Position);
        }
        // The active list is replaced only after the events, because the loops above need the old
        // membership to tell moves from begins.
        _touches.Clear();
        _touches.AddRange(_touchScratch);
        _touchScratch.Clear();
    }

    /// <summary>Clears active touches and cancels them.</summary>
    public void ClearTouches()
    {
        _touches.Clear();
        _touchScratch.Clear();
        Touch.CancelAll();
    }

    /// <summary>
    /// Releases every held key and pointer button, disconnects the gamepads, and
    /// clears per-frame pointer/scroll/touch/text data, so that input held while
    /// another window had focus does not stay held.
    /// </summary>
    public void ReleaseAll()
    {
        // Keys are cleared directly, so keys held in the previous frame report released until
        // EndFrame. Pointer buttons go through SetButton, which latches their release edges.
        Array.Clear(_keysCurrent, 0, _keysCurrent.Length);
        for (int i = 0; i < _buttonsCurrent.Length; i++)
        {
            SetButton((PointerButton)i, false);
        }

        for (int i = 0; i < _gamepads.Length; i++)
        {
            _gamepads[i].Connected = false;
        }

        ClearTouches();
        _pointerDelta = Vector2.Zero;
        // Goes through the setter, which skips the clamp; scroll and pointer consumption flags are
        // left as they are.
        ScrollDelta = 0f;
        _textInput.Clear();
    }

    /// <summary>Is the key held.</summary>
    public bool IsDown(Key key) => !_consumedKeys[(int)key] && _keysCurrent[(int)key];

    /// <summary>Was pressed this frame.</summary>
    public bool WasPressed(Key key) => !_consumedKeys[(int)key] && RawWasPressed(key);

    /// <summary>Was released this frame.</summary>
    public bool WasReleased(Key key) => !_consumedKeys[(int)key] && RawWasReleased(key);


    /// <summary>Call at the end of a frame (after polling events).</summary>
    public void EndFrame()
    {
        // Current state becomes previous before the latches and per-frame accumulators reset.
        // Consumption is cleared only by BeginRoutingFrame.
        Array.Copy(_keysCurrent, _keysPrevious, _keysCurrent.Length);
        Array.Copy(_buttonsCurrent, _buttonsPrevious, _buttonsCurrent.Length);
        Array.Clear(_buttonsPressed, 0, _buttonsPressed.Length);
        Array.Clear(_buttonsReleased, 0, _buttonsReleased.Length);
        foreach (GamepadState g in _gamepads)
        {
            g.EndFrame();
        }

        Touch.EndFrame();
        _pointerDelta = Vector2.Zero;
        ScrollDelta = 0f;
        _textInput.Clear();
    }

    /// <summary>
    /// Exposes the same four GamepadState objects as IGamepadInput without copying them.
    /// </summary>
    private sealed class GamepadInputViews : IReadOnlyList<IGamepadInput>
    {
        private readonly GamepadState[] _items;

        public GamepadInputViews(GamepadState[] items)
        {
            _items = items;
        }

        public int Count => _items.Length;
        public IGamepadInput this[int index] => _items[index];
        public IEnumerator<IGamepadInput> GetEnumerator()
        {
            for (int i = 0; i < _items.Length; i++) yield return _items[i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}

/// <summary>
/// A live wrapper: it reflects later changes to the list and gives callers no mutable list to cast
/// back to.
/// </summary>
internal sealed class ReadOnlyListView<T> : IReadOnlyList<T>
{
    private readonly IReadOnlyList<T> _items;

    public ReadOnlyListView(IReadOnlyList<T> items)
    {
        _items = items;
    }

    public int Count => _items.Count;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < _items.Count; i++) yield return _items[i];
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();
}
