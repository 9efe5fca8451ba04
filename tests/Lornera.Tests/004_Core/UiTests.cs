/*
 * Tests the UI framework driven through Application frames on a NullGraphicsDevice. MenuApp builds
 * a canvas with a centred button and a text label. The test checks the resolved layout and the HUD
 * draw commands. It then clicks the button by mouse and by keyboard focus, and checks that a press
 * off the button is ignored and that pointer input is taken from gameplay. BadgeApp checks that an
 * image draws its texture asset, loaded through ReadAssetBytes. ListApp checks that a drag scrolls
 * a scroll view with no fling once the pointer was held still.
 */
using System.Numerics;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;
using Lornera.Tests.Assets;

namespace Lornera.Tests.Framework;

public class UiTests
{
    /// <summary>
    /// Builds Canvas → Play button → Label, and collects every UiClickEvent published on the world.
    /// </summary>
    private sealed class MenuApp : Application
    {
        public UiButtonComponent? Play;
        public readonly List<UiClickEvent> Clicks = new();

        protected override void OnStart()
        {
            var canvas = World.CreateEntity("Canvas");
            canvas.Add<UiCanvasComponent>();
            var button = World.CreateEntity("Play");
            button.SetParent(canvas);
            var rect = button.Add<UiRectTransformComponent>();
            rect.AnchorMin = rect.AnchorMax = new Vector2(0.5f, 0.5f);    // centred 200×60
            (rect.OffsetLeft, rect.OffsetTop, rect.OffsetRight, rect.OffsetBottom) = (-100, -30, 100, 30);
            Play = button.Add<UiButtonComponent>();
            var label = World.CreateEntity("Label");
            label.SetParent(button);
            label.Add<UiRectTransformComponent>();
            label.Add<UiTextComponent>().Text = "PLAY";
            World.Events.Subscribe<UiClickEvent>(Clicks.Add);
        }
    }

    /// <summary>
    /// A canvas with a single image whose texture comes from an asset path.
    /// </summary>
    private sealed class BadgeApp : Application
    {
        protected override void OnStart()
        {
            var canvas = World.CreateEntity("Canvas");
            canvas.Add<UiCanvasComponent>();
            var badge = World.CreateEntity("Badge");
            badge.SetParent(canvas);
            badge.Add<UiRectTransformComponent>();
            badge.Add<UiImageComponent>().TextureAsset = "ui/badge.png";
        }
    }

    /// <summary>
    /// A scroll view whose content, 2000 units tall, leaves room to scroll.
    /// </summary>
    private sealed class ListApp : Application
    {
        public UiScrollViewComponent? List;

        protected override void OnStart()
        {
            var canvas = World.CreateEntity("Canvas");
            canvas.Add<UiCanvasComponent>();
            var list = World.CreateEntity("List");
            list.SetParent(canvas);
            list.Add<UiRectTransformComponent>();
            List = list.Add<UiScrollViewComponent>();
            List.ContentHeight = 2000;
        }
    }

    [Fact]
    public void ADragHeldStillBeforeReleaseDoesNotFling()
    {
        var app = new ListApp { Device = new NullGraphicsDevice(800, 600) };
        app.Frame(1 / 30.0);
        app.Input.SetPointer(new Vector2(400, 300));
        app.Input.SetButton(PointerButton.Left, true);
        // The pointer drags up 100 units, from 300 to 200, and is then held still at 200 for two
        // frames before release.
        foreach (var y in new[] { 300, 250, 200, 200, 200 })
        {
            app.Input.SetPointer(new Vector2(400, y));
            app.Frame(1 / 30.0);
        }
        app.Input.SetButton(PointerButton.Left, false);
        app.Frame(1 / 30.0);
        app.Frame(1 / 30.0);

        // The scroll equals the 100 units dragged, with no added velocity after release.
        Assert.Equal(100, app.List!.ScrollY);
    }

    [Fact]
    public void ImageDrawsItsAssetsTextureOnTheHud()
    {
        var device = new NullGraphicsDevice(800, 600);
        var app = new BadgeApp { Device = device };
        app.Start();
        var render = app.WorldRender!;
        // Only this asset path yields bytes: a 2×1 PNG.
        render.ReadAssetBytes = a => a == "ui/badge.png" ? TestAssets.Png(2, 1, new byte[8]) : null!;
        app.Frame(1 / 30.0);
        var (texture, width, _) = render.GetSpriteTexture("ui/badge.png");               // cached by the draw
        Assert.Equal(2, width);                                                          // the PNG, not the placeholder
        Assert.Contains(Enumerable.Range(1, 1000), id =>                                 // bound for the HUD's draw
            device.TryGetBindGroupDesc(new BindGroupId(id), out var group) && group.Entries.Any(e => e.Texture == texture));
    }

    [Fact]
    public void CanvasLaysOutRoutesPointerAndKeyboardClicksAButtonAndDrawsTheHud()
    {
        var device = new NullGraphicsDevice(800, 600);
        var app = new MenuApp { Device = device };
        app.Frame(1 / 30.0);
        var play = app.Play!;
        // On the 800×600 canvas the centre is (400, 300), and the offsets of -100 and -30 give a
        // rect at x 300, y 270 that is 200 wide and 60 high.
        Assert.Equal(new UiRect(300, 270, 200, 60), play.Entity!.Get<UiRectTransformComponent>()!.ResolvedRect);
        var hud = app.World.Hud.Commands;
        Assert.Contains(hud, c => !c.IsText && c.X == 300 && c.Y == 270 && c.W == 200);   // button background
        Assert.Contains(hud, c => c.IsText && c.Text == "PLAY");
        Assert.Equal(1, device.Stats.Passes);                                           // the HUD pass alone

        // (400, 300) is the button's centre, so the press lands on it.
        app.Input.SetPointer(new Vector2(400, 300));
        app.Input.SetButton(PointerButton.Left, true);
        app.Frame(1 / 30.0);
        Assert.True(play.IsPressed);
        Assert.False(app.Input.WasPressed(PointerButton.Left));                          // the UI took it from gameplay
        app.Input.SetButton(PointerButton.Left, false);
        app.Frame(1 / 30.0);
        // The release completes a click that comes from the mouse.
        Assert.Equal(UiClickSource.Mouse, Assert.Single(app.Clicks).Source);

        app.Input.SetPointer(new Vector2(10, 10));                                       // off the button: no click
        app.Input.SetButton(PointerButton.Left, true);
        app.Frame(1 / 30.0);
        app.Input.SetButton(PointerButton.Left, false);
        app.Frame(1 / 30.0);
        Assert.Single(app.Clicks);

        app.Input.SetKey(Key.Tab, true);                                                 // focus, then Enter
        app.Frame(1 / 30.0);
        // Tab is released before Enter is pressed.
        app.Input.SetKey(Key.Tab, false);
        Assert.True(play.IsFocused);
        app.Input.SetKey(Key.Enter, true);
        app.Frame(1 / 30.0);
        Assert.Equal(UiClickSource.Keyboard, app.Clicks[^1].Source);
        // The Enter press adds the second click, this one from the keyboard.
        Assert.Equal(2, app.Clicks.Count);
    }
}
