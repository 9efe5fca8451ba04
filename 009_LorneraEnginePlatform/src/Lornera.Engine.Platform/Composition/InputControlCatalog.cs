/*
 * Maps named game actions onto the physical and virtual controls that each platform head offers.
 * InputControlCatalog lists which keys, pointer buttons, gamepad controls and virtual-button
 * support a PlatformKind provides. InputBinding ties one action to one source, ButtonAction and
 * AxisAction combine several bindings, and InputActionMap owns them by name and answers queries
 * against a shared InputState plus its own virtual-button table. The map can export or replace its
 * whole set through definition objects. Callers query actions during a frame and then call
 * EndFrame, so that virtual buttons get a previous-frame value for edge detection.
 */
using System;
using System.Collections.Generic;

namespace Lornera.Engine.Platform;

/// <summary>Hardware controls exposed by one output head's input adapter.</summary>
public sealed class InputControlCatalog
{
    /// <summary>
    /// Valid gamepad indices run from 0 to GamepadSlots - 1. FromGamepad and AxisAction.Bind cast
    /// the index to uint before comparing, so a negative index such as -1 wraps to a huge value and
    /// fails the same single check.
    /// </summary>
    public const int GamepadSlots = 4;

    public PlatformKind Head { get; }
    public IReadOnlyList<Key> Keys { get; }
    public IReadOnlyList<PointerButton> PointerButtons { get; }
    public bool SupportsVirtualButtons { get; }
    public IReadOnlyList<GamepadButton> GamepadButtons { get; }
    public IReadOnlyList<GamepadAxis> GamepadAxes { get; }

    private InputControlCatalog(PlatformKind head, IReadOnlyList<Key> keys, IReadOnlyList<PointerButton> pointer, bool virtualButtons, IReadOnlyList<GamepadButton> gamepadButtons, IReadOnlyList<GamepadAxis> gamepadAxes)
    {
        Head = head; Keys = keys; PointerButtons = pointer; SupportsVirtualButtons = virtualButtons;
        GamepadButtons = gamepadButtons; GamepadAxes = gamepadAxes;
    }

    /// <summary>Returns the precise controls exposed by each concrete platform instead of a shared bitmask.</summary>
    public static InputControlCatalog ForHead(PlatformKind head) => head switch
    {
        PlatformKind.Wasm or PlatformKind.Windows or PlatformKind.IOS
            => new(head, AllKeys, AllPointerButtons, true, AllGamepadButtons, AllGamepadAxes),
        PlatformKind.Console
            => new(head, Array.AsReadOnly(Array.Empty<Key>()), Array.AsReadOnly(Array.Empty<PointerButton>()), false, AllGamepadButtons, AllGamepadAxes),
        _ => new(head, Array.AsReadOnly(Array.Empty<Key>()), Array.AsReadOnly(Array.Empty<PointerButton>()), false, Array.AsReadOnly(Array.Empty<GamepadButton>()), Array.AsReadOnly(Array.Empty<GamepadAxis>()))
    };

    /// <summary>
    /// Keys exclude both sentinels, keeping only members strictly between Key.None and Key.Count,
    /// while pointer buttons keep every defined value and the gamepad lists stop below their Count
    /// member. These shared read-only lists back every catalog that ForHead builds with full
    /// support.
    /// </summary>
    private static readonly IReadOnlyList<Key> AllKeys = Array.AsReadOnly(EnumValues<Key>(Key.None, Key.Count));
    private static readonly IReadOnlyList<PointerButton> AllPointerButtons = Array.AsReadOnly(EnumValues<PointerButton>());
    private static readonly IReadOnlyList<GamepadButton> AllGamepadButtons = Array.AsReadOnly(EnumValues<GamepadButton>(endExclusive: GamepadButton.Count));
    private static readonly IReadOnlyList<GamepadAxis> AllGamepadAxes = Array.AsReadOnly(EnumValues<GamepadAxis>(endExclusive: GamepadAxis.Count));

    /// <summary>
    /// Both bounds are exclusive and compared as int values, and a null bound leaves that side
    /// open. Convert.ToInt32 requires every member value to fit in an int. Members that share a
    /// value are returned once each by the Contains check, which keeps the first one met.
    /// </summary>
    private static T[] EnumValues<T>(T? startExclusive = null, T? endExclusive = null) where T : struct
    {
        Array all = Enum.GetValues(typeof(T));
        List<T> values = new(all.Length); int? start = startExclusive == null ? null : Convert.ToInt32(startExclusive.Value), end = endExclusive == null ? null : Convert.ToInt32(endExclusive.Value);
        foreach (object raw in all) { int value=Convert.ToInt32(raw); if ((start is null || value>start.Value) && (end is null || value<end.Value) && !values.Contains((T)raw)) values.Add((T)raw); } // aliases repeat a value
        return values.ToArray();
    }
}

/// <summary>
/// Only the fields that match Source carry meaning; the factories fill the rest with fixed defaults
/// (Left, A, 0). Each query dispatches on Source, and any source other than a key, pointer button
/// or gamepad button is read from the map's virtual-button table.
/// </summary>
public readonly struct InputBinding
{
    public readonly BindingSource Source; public readonly Key Key; public readonly PointerButton Button;
    public readonly int VirtualId; public readonly GamepadButton GamepadButton; public readonly int GamepadIndex;
    private InputBinding(BindingSource s, Key k, PointerButton b, int v, GamepadButton g, int gamepadIndex)
    { Source = s; Key = k; Button = b; VirtualId = v; GamepadButton = g; GamepadIndex = gamepadIndex; }
    public static InputBinding FromKey(Key key) => new(BindingSource.Key, key, PointerButton.Left, 0, GamepadButton.A, 0);
    public static InputBinding FromButton(PointerButton b) => new(BindingSource.PointerButton, Key.None, b, 0, GamepadButton.A, 0);
    public static InputBinding FromVirtual(int id) => new(BindingSource.Virtual, Key.None, PointerButton.Left, id, GamepadButton.A, 0);
    public static InputBinding FromGamepad(GamepadButton button, int gamepadIndex = 0)
    { if((uint)gamepadIndex >= InputControlCatalog.GamepadSlots) throw new ArgumentOutOfRangeException(nameof(gamepadIndex)); return new(BindingSource.GamepadButton, Key.None, PointerButton.Left, 0, button, gamepadIndex); }

    internal bool IsDown(InputActionMap m) => Source switch
    { BindingSource.Key => m.Input.IsDown(Key), BindingSource.PointerButton => m.Input.IsDown(Button), BindingSource.GamepadButton => m.Input.Gamepad(GamepadIndex).IsDown(GamepadButton), _ => m.IsVirtualDown(VirtualId) };
    internal bool WasDown(InputActionMap m) => Source switch
    { BindingSource.Key => m.Input.WasDown(Key), BindingSource.PointerButton => m.Input.WasDown(Button), BindingSource.GamepadButton => m.Input.Gamepad(GamepadIndex).WasDown(GamepadButton), _ => m.VirtualWasDown(VirtualId) };
    /// <summary>
    /// For virtual ids, a press means down now and not down as of the last EndFrame, and a release
    /// is the reverse; other sources take their edges straight from InputState.
    /// </summary>
    internal bool WasPressed(InputActionMap m) => Source switch
    { BindingSource.Key => m.Input.WasPressed(Key), BindingSource.PointerButton => m.Input.WasPressed(Button), BindingSource.GamepadButton => m.Input.Gamepad(GamepadIndex).WasPressed(GamepadButton), _ => m.IsVirtualDown(VirtualId) && !m.VirtualWasDown(VirtualId) };
    internal bool WasReleased(InputActionMap m) => Source switch
    { BindingSource.Key => m.Input.WasReleased(Key), BindingSource.PointerButton => m.Input.WasReleased(Button), BindingSource.GamepadButton => m.Input.Gamepad(GamepadIndex).WasReleased(GamepadButton), _ => !m.IsVirtualDown(VirtualId) && m.VirtualWasDown(VirtualId) };
}

/// <summary>
/// Bind returns the action so that calls chain, and bindings are kept in insertion order. IsDown is
/// true if any binding is down, so an action with no bindings is never active.
/// </summary>
public sealed class ButtonAction
{
    public string Name { get; }
    private readonly List<InputBinding> _bindings = new();
    internal IReadOnlyList<InputBinding> Bindings => _bindings;
    public ButtonAction(string name) => Name = name;
    public ButtonAction Bind(InputBinding b) { _bindings.Add(b); return this; }
    public ButtonAction Bind(Key key) => Bind(InputBinding.FromKey(key));
    public ButtonAction Bind(PointerButton b) => Bind(InputBinding.FromButton(b));
    public ButtonAction Bind(GamepadButton b, int gamepadIndex=0) => Bind(InputBinding.FromGamepad(b, gamepadIndex));
    internal bool IsDown(InputActionMap m) { for (int i=0;i<_bindings.Count;i++) if (_bindings[i].IsDown(m)) return true; return false; }
    // Aggregate all bindings.
    internal bool WasPressed(InputActionMap m)
    {
        // The bindings are ORed into one aggregate button, which fires on its up-to-down edge. For
        // example, with Space held since the last frame and A newly pressed, down and downBefore
        // are both true, so nothing fires again. If nothing is down in either frame but some
        // binding reports both a press and a release, it still counts, so a press and release
        // reported together is not lost.
        bool down=false,downBefore=false,pressed=false,released=false;
        for (int i=0;i<_bindings.Count;i++){down|=_bindings[i].IsDown(m);downBefore|=_bindings[i].WasDown(m);pressed|=_bindings[i].WasPressed(m);released|=_bindings[i].WasReleased(m);}
        return down && !downBefore ? true : (!down && !downBefore) && pressed && released;
    }
    internal bool WasReleased(InputActionMap m)
    {
        // This fires only when the last held binding lets go. For example, with Space and A held,
        // releasing A leaves down true and returns false; releasing Space afterwards gives down
        // false and downBefore true, which returns true.
        bool down=false,downBefore=false,pressed=false,released=false;
        for (int i=0;i<_bindings.Count;i++){down|=_bindings[i].IsDown(m);downBefore|=_bindings[i].WasDown(m);pressed|=_bindings[i].WasPressed(m);released|=_bindings[i].WasReleased(m);}
        return !down && downBefore ? true : (!down && !downBefore) && pressed && released;
    }
}

/// <summary>
/// Combines digital positive and negative bindings with scaled analog gamepad axes into one value
/// in [-1, 1].
/// </summary>
public sealed class AxisAction
{
    internal readonly struct GamepadAxisBinding{public readonly GamepadAxis Axis;public readonly int GamepadIndex;public readonly float Scale,DeadZone;public GamepadAxisBinding(GamepadAxis axis,int index,float scale,float deadZone){Axis=axis;GamepadIndex=index;Scale=scale;DeadZone=deadZone;}}
    public string Name { get; }
    private readonly List<InputBinding> _positive = new(); private readonly List<InputBinding> _negative = new();
    private readonly List<GamepadAxisBinding> _gamepadAxes=new();
    internal IReadOnlyList<InputBinding> PositiveBindings => _positive;
    internal IReadOnlyList<InputBinding> NegativeBindings => _negative;
    internal IReadOnlyList<GamepadAxisBinding> GamepadAxes => _gamepadAxes;
    public AxisAction(string name) => Name = name;
    public AxisAction BindPositive(Key key) { _positive.Add(InputBinding.FromKey(key)); return this; }
    public AxisAction BindNegative(Key key) { _negative.Add(InputBinding.FromKey(key)); return this; }
    public AxisAction BindPositive(InputBinding b) { _positive.Add(b); return this; }
    public AxisAction BindNegative(InputBinding b) { _negative.Add(b); return this; }
    /// <summary>
    /// The scale must be finite and the dead zone must lie in [0, 1). ApplyDefinition routes stored
    /// analog bindings back through this method, so imported values pass the same checks.
    /// </summary>
    public AxisAction Bind(GamepadAxis axis, float scale=1f, int gamepadIndex=0, float deadZone=0.15f)
    {
        if((uint)gamepadIndex>=InputControlCatalog.GamepadSlots) throw new ArgumentOutOfRangeException(nameof(gamepadIndex));
        if(float.IsNaN(scale)||float.IsInfinity(scale)) throw new ArgumentOutOfRangeException(nameof(scale));
        if(float.IsNaN(deadZone)||deadZone<0||deadZone>=1) throw new ArgumentOutOfRangeException(nameof(deadZone));
        _gamepadAxes.Add(new(axis,gamepadIndex,scale,deadZone));return this;
    }
    /// <summary>
    /// Each digital side adds at most 1 because the loop breaks on the first held binding, so
    /// holding both sides yields 0. Each connected pad adds its axis reading times the scale, and
    /// the sum is clamped. For example, D held (+1) with LeftX reading -0.4 gives 0.6, while D plus
    /// a full right stick gives 2, which is clamped to 1.
    /// </summary>
    internal float Value(InputActionMap m)
    {
        float v=0f;
        for (int i=0;i<_positive.Count;i++) if (_positive[i].IsDown(m)) { v+=1f; break; }
        for (int i=0;i<_negative.Count;i++) if (_negative[i].IsDown(m)) { v-=1f; break; }
        for(int i=0;i<_gamepadAxes.Count;i++){GamepadAxisBinding b=_gamepadAxes[i];GamepadState g=m.Input.Gamepad(b.GamepadIndex);if(g.Connected)v+=g.Axis(b.Axis,b.DeadZone)*b.Scale;}
        return v < -1f ? -1f : (v > 1f ? 1f : v);
    }
}

/// <summary>Input semantics for one game state. Platform heads select the concrete physical controls.</summary>
public sealed class InputActionMap
{
    public InputState Input { get; }
    private Dictionary<string, ButtonAction> _buttons = new();
    /// <summary>
    /// Vectors store only axis names, resolved through GetAxis at query time, so a name with no
    /// matching axis simply reads 0.
    /// </summary>
    private Dictionary<string, (string x,string y,bool norm)> _vectors = new();
    private Dictionary<string, AxisAction> _axes = new();
    /// <summary>
    /// Virtual button state is keyed by id. _vPrevious is filled only by EndFrame copying
    /// _vCurrent, so it never holds an id that was never set.
    /// </summary>
    private readonly Dictionary<int,bool> _vCurrent = new();
    private readonly Dictionary<int,bool> _vPrevious = new();
    public InputActionMap(InputState input) => Input = input;
    /// <summary>
    /// Adding an existing name replaces the entry, and the earlier action object is no longer
    /// consulted.
    /// </summary>
    public ButtonAction AddButton(string name) { var a=new ButtonAction(name); _buttons[name]=a; return a; }
    public AxisAction AddAxis(string name) { var a=new AxisAction(name); _axes[name]=a; return a; }
    public void AddVector2(string name, string axisX, string axisY, bool normalize=false) => _vectors[name]=(axisX,axisY,normalize);

    /// <summary>Exports the complete semantic-to-device assignment for persistence or tools.</summary>
    public InputActionMapDefinition ExportDefinition()
    {
        List<ButtonActionDefinition> buttons = new(_buttons.Count);
        foreach (ButtonAction b in _buttons.Values) buttons.Add(new(b.Name,b.Bindings));
        List<AxisActionDefinition> axes = new(_axes.Count);
        foreach (AxisAction a in _axes.Values)
        {
            GamepadAxisBindingDefinition[] analog = new GamepadAxisBindingDefinition[a.GamepadAxes.Count];
            for (int i=0;i<analog.Length;i++)
            {
                AxisAction.GamepadAxisBinding b=a.GamepadAxes[i];
                // Analog bindings are converted one by one into definition objects; digital
                // bindings are passed as the actions' read-only binding views.
                analog[i]=new(b.Axis,b.GamepadIndex,b.Scale,b.DeadZone);
            }
            axes.Add(new(a.Name,a.PositiveBindings,a.NegativeBindings,analog));
        }
        List<Vector2ActionDefinition> vectors = new(_vectors.Count);
        foreach (KeyValuePair<string,(string axisX,string axisY,bool normalize)> v in _vectors)
            vectors.Add(new(v.Key,v.Value.axisX,v.Value.axisY,v.Value.normalize));
        return new InputActionMapDefinition(buttons,axes,vectors);
    }

    /// <summary>
    /// Replaces every mutable action atomically after validating the definition.
    /// </summary>
    public void ApplyDefinition(InputActionMapDefinition definition)
    {
        // The definition is validated and rebuilt into fresh dictionaries first, and the fields
        // are swapped only at the end. If validation, a duplicate-name Add or an analog Bind
        // throws, the current actions stay in place. Virtual-button state is never touched here.
        InputActionDefinitionValidator.Validate(definition);
        Dictionary<string,ButtonAction> buttons=new(definition.Buttons.Count,StringComparer.Ordinal);
        foreach (ButtonActionDefinition d in definition.Buttons)
        {
            ButtonAction action=new(d.Name);
            foreach (InputBinding b in d.Bindings) action.Bind(b);
            buttons.Add(d.Name,action);
        }
        Dictionary<string,AxisAction> axes=new(definition.Axes.Count,StringComparer.Ordinal);
        foreach (AxisActionDefinition d in definition.Axes)
        {
            AxisAction action=new(d.Name);
            foreach(InputBinding b in d.Positive) action.BindPositive(b);
            foreach(InputBinding b in d.Negative) action.BindNegative(b);
            foreach(GamepadAxisBindingDefinition b in d.Analog) action.Bind(b.Axis,b.Scale,b.GamepadIndex,b.DeadZone);
            axes.Add(d.Name,action);
        }
        Dictionary<string,(string,string,bool)> vectors=new(definition.Vectors.Count,StringComparer.Ordinal);
        foreach(Vector2ActionDefinition v in definition.Vectors) vectors.Add(v.Name,(v.AxisX,v.AxisY,v.Normalize));
        _buttons=buttons; _axes=axes; _vectors=vectors;
    }
    /// <summary>
    /// A virtual button stays down until it is set false again, since nothing clears _vCurrent.
    /// </summary>
    public void SetVirtual(int virtualId, bool down) => _vCurrent[virtualId]=down;
    internal bool IsVirtualDown(int id)=>_vCurrent.TryGetValue(id,out bool b)&&b;
    internal bool VirtualWasDown(int id)=>_vPrevious.TryGetValue(id,out bool b)&&b;
    public bool IsActive(string action)=>_buttons.TryGetValue(action,out var a)&&a.IsDown(this);
    public bool WasPerformed(string action)=>_buttons.TryGetValue(action,out var a)&&a.WasPressed(this);
    public bool WasReleased(string action)=>_buttons.TryGetValue(action,out var a)&&a.WasReleased(this);
    /// <summary>
    /// An unknown axis name reads 0, just as unknown button names read false.
    /// </summary>
    public float GetAxis(string axis)=>_axes.TryGetValue(axis,out var a)?a.Value(this):0f;
    public System.Numerics.Vector2 GetVector2(string vector)
    {
        if(!_vectors.TryGetValue(vector,out var v))return System.Numerics.Vector2.Zero;
        var value=new System.Numerics.Vector2(GetAxis(v.x),GetAxis(v.y));
        // Normalizing applies only above unit length, which preserves partial stick tilt. For
        // example, (1, 1) has squared length 2 and becomes about (0.707, 0.707), while (0.5, 0.5)
        // is returned unchanged.
        return v.norm&&value.LengthSquared()>1?System.Numerics.Vector2.Normalize(value):value;
    }
    public void EndFrame()
    {
        // This must run once per frame after queries. Without it, VirtualWasDown stays false, so a
        // held virtual button reports WasPerformed every frame. Only virtual state is rolled over
        // here.
        foreach(KeyValuePair<int,bool> v in _vCurrent) _vPrevious[v.Key]=v.Value;
    }

    public static InputActionMap CreateDefault(InputState input)
    {
        var m = new InputActionMap(input);
        // Horizontal movement merges D/A, the arrow keys, the d-pad and the left stick. The
        // vertical stick is scaled by -1 to flip the sign of its raw reading relative to the Up
        // and W positive bindings.
        m.AddAxis("MoveX").BindPositive(Key.D).BindNegative(Key.A).BindPositive(InputBinding.FromKey(Key.Right)).BindNegative(InputBinding.FromKey(Key.Left)).BindPositive(InputBinding.FromGamepad(GamepadButton.DPadRight)).BindNegative(InputBinding.FromGamepad(GamepadButton.DPadLeft)).Bind(GamepadAxis.LeftX,deadZone:0.15f);
        m.AddAxis("MoveY").BindPositive(Key.W).BindNegative(Key.S).BindPositive(InputBinding.FromKey(Key.Up)).BindNegative(InputBinding.FromKey(Key.Down)).BindPositive(InputBinding.FromGamepad(GamepadButton.DPadUp)).BindNegative(InputBinding.FromGamepad(GamepadButton.DPadDown)).Bind(GamepadAxis.LeftY,-1f,deadZone:0.15f);
        // Normalizing Move keeps diagonal key input from exceeding unit length.
        m.AddVector2("Move","MoveX","MoveY",true);
        m.AddButton("Jump").Bind(Key.Space).Bind(GamepadButton.A);
        m.AddButton("Fire").Bind(PointerButton.Left).Bind(GamepadButton.RightShoulder);
        return m;
    }
}
