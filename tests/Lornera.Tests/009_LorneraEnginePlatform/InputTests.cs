/*
 * Tests the input layer. Raw key, pointer, gamepad and touch state lives in an InputState, and
 * action maps read it through named button, axis and vector actions. Press and release edges last
 * until EndFrame, so each test sets state, asserts, and then calls EndFrame to check that only the
 * held state survives. Other tests export action definitions and apply them again, check that
 * invalid ones are rejected, and count the controls in a platform catalog.
 */
using System.Numerics;
using Lornera.Engine.Platform;

namespace Lornera.Tests.Platform;

public class InputTests
{
    [Fact]
    public void DefaultActionMapReadsKeysPointerAndGamepad()
    {
        var input = new InputState();
        var map = InputActionMap.CreateDefault(input);
        input.SetKey(Key.D, true);
        input.SetKey(Key.W, true);
        // D pushes MoveX to +1; Left pulls it to -1, as the copied map shows later.
        Assert.Equal(1f, map.GetAxis("MoveX"));
        // D and W together would give (1, 1), but the vector is scaled down to length 1.
        Assert.Equal(1f, map.GetVector2("Move").Length(), 4);   // normalized diagonal

        input.SetButton(PointerButton.Primary, true);
        Assert.True(map.WasPerformed("Fire"));
        // The Primary button set here reads back as Left through the IInputView interface.
        Assert.True(((IInputView)input).WasPressed(PointerButton.Left));
        input.EndFrame();
        Assert.False(map.WasPerformed("Fire"));
        // EndFrame clears the press edge while the button stays held, so Fire is still active.
        Assert.True(map.IsActive("Fire"));

        input.SetKey(Key.D, false);
        input.SetKey(Key.W, false);
        // The button mask sets the A bit by shifting 1 by the button's index. The left stick's X
        // value of -0.1 lies inside the dead zone, and its Y value of 1 drives MoveY.
        input.Gamepad(0).SetSnapshot(true, 1u << (int)GamepadButton.A, -0.1f, 1f, 0f, 0f, 0f, 0f);
        Assert.Equal(0f, map.GetAxis("MoveX"));                  // inside the dead zone
        Assert.Equal(-1f, map.GetAxis("MoveY"));                 // stick down is negative Y
        Assert.True(map.WasPerformed("Jump"));
    }

    [Fact]
    public void ButtonActionAggregatesBindingsSoAHandoverIsNoNewPress()
    {
        var input = new InputState();
        var map = InputActionMap.CreateDefault(input);
        input.SetKey(Key.Space, true);
        input.EndFrame();
        input.SetKey(Key.Space, false);
        input.Gamepad(0).SetSnapshot(true, 1u << (int)GamepadButton.A, 0, 0, 0, 0, 0, 0);
        // Space is released in the same frame that gamepad A becomes held. The action's combined
        // state stays down, so it shows neither a new press nor a release.
        Assert.False(map.WasPerformed("Jump"));
        Assert.False(map.WasReleased("Jump"));
        Assert.True(map.IsActive("Jump"));

        map.SetVirtual(7, true);
        // Virtual input 7 was set before any action bound it, and binding it afterwards still
        // reports the press.
        map.AddButton("Use").Bind(InputBinding.FromVirtual(7));
        Assert.True(map.WasPerformed("Use"));
        map.EndFrame();
        // Virtual inputs belong to the map, so it is map.EndFrame and not input.EndFrame that
        // clears their edge.
        Assert.False(map.WasPerformed("Use"));
    }

    [Fact]
    public void DefinitionsRoundTripAndInvalidOnesAreRejected()
    {
        var input = new InputState();
        var source = InputActionMap.CreateDefault(input);
        var copy = new InputActionMap(input);
        // Exporting the default map and applying it to an empty map copies every binding,
        // including Left on MoveX.
        copy.ApplyDefinition(source.ExportDefinition());
        input.SetKey(Key.Left, true);
        Assert.Equal(-1f, copy.GetAxis("MoveX"));

        Assert.Throws<InvalidOperationException>(() => copy.ApplyDefinition(new InputActionMapDefinition(
            vectors: new[] { new Vector2ActionDefinition("Look", "LookX", "LookY") })));
        Assert.Throws<InvalidOperationException>(() => copy.ApplyDefinition(new InputActionMapDefinition(
            new[] { new ButtonActionDefinition("Jump", new[] { InputBinding.FromKey(Key.None) }) })));
        Assert.Throws<InvalidOperationException>(() => copy.ApplyDefinition(new InputActionMapDefinition(
            new[] { new ButtonActionDefinition("Jump", []), new ButtonActionDefinition("Jump", []) })));
        Assert.Throws<InvalidOperationException>(() => copy.ApplyDefinition(new InputActionMapDefinition(
            axes: new[] { new AxisActionDefinition("X", analog: new[] { new GamepadAxisBindingDefinition(GamepadAxis.LeftX, deadZone: 1f) }) })));
        Assert.Throws<InvalidOperationException>(() => copy.ApplyDefinition(new InputActionMapDefinition(schemaVersion: 2)));
        // A name that starts with a digit or contains a space fails validation.
        Assert.False(InputActionDefinitionValidator.IsValidName("1st"));
        Assert.False(InputActionDefinitionValidator.IsValidName("move x"));
        Assert.Equal(-1f, copy.GetAxis("MoveX"));               // a rejected definition leaves the map as it was
    }

    [Fact]
    public void TouchPhasesFollowTheContactLifecycle()
    {
        var input = new InputState();
        input.SetTouch(1, new Vector2(10, 10), true);
        // A contact seen for the first time is in Began for this frame only.
        Assert.Equal(TouchPhase.Began, input.Touch.BeganTouches[0].Phase);
        input.EndFrame();
        Assert.Empty(input.Touch.BeganTouches);
        // After EndFrame the contact is no longer listed as new, and it stays Stationary until its
        // position changes.
        Assert.Equal(TouchPhase.Stationary, input.Touch.ActiveTouches[0].Phase);

        input.SetTouch(1, new Vector2(14, 13), true);
        Assert.Equal(TouchPhase.Moved, input.Touch.ActiveTouches[0].Phase);
        Assert.True(input.Touch.TryGetDrag(out Vector2 drag));
        // The contact moved from (10, 10) to (14, 13), so the drag is (4, 3).
        Assert.Equal(new Vector2(4, 3), drag);

        input.SetTouch(2, new Vector2(0, 0), true);
        input.CancelTouch(2, new Vector2(1, 1));
        input.SetTouch(1, new Vector2(20, 20), false);
        Assert.Equal(0, input.Touch.Count);
        // Contact 2 began and was cancelled in one frame, and contact 1 was lifted. Both leave the
        // active set and are listed in the order they ended.
        Assert.Equal(new[] { TouchPhase.Cancelled, TouchPhase.Ended }, input.Touch.EndedTouches.Select(t => t.Phase));
        input.EndFrame();
        Assert.Empty(input.Touch.EndedTouches);
    }

    [Fact]
    public void ReleaseAllDropsHeldInputAndCatalogListsEachControlOnce()
    {
        var input = new InputState();
        input.SetKey(Key.A, true);
        input.Gamepad(1).Connected = true;
        input.ReleaseAll();
        Assert.False(input.IsDown(Key.A));
        // ReleaseAll clears held keys and also marks connected gamepads as disconnected.
        Assert.False(input.Gamepad(1).Connected);

        var catalog = InputControlCatalog.ForHead(PlatformKind.Windows);
        // The Windows catalog lists each control once: 116 keys, 3 pointer buttons and 15 gamepad
        // buttons.
        Assert.Equal(116, catalog.Keys.Count);
        Assert.Equal(3, catalog.PointerButtons.Count);
        Assert.Equal(15, catalog.GamepadButtons.Count);
    }
}
