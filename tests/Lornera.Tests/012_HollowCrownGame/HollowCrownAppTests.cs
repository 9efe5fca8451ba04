/*
 * Runs HollowCrownApp headlessly through DesktopHost.RunFrames on a NullGraphicsDevice at a fixed
 * 1/30-second tick. Input state is set between frames and the simulation is read back afterwards.
 * Start runs one frame before a test inspects the app, Press holds a key for one frame then
 * releases it for one, and DriveTo steers with the arrow keys toward a point. RecordingAudio logs
 * the address of every clip played, so tests can assert which sounds the match produced and in
 * what order.
 */
using System.Numerics;
using HollowCrown.Core;
using HollowCrown.Game;
using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;
using Lornera.Engine.Platform.Desktop;

namespace Lornera.Tests.HollowCrownGame;

public class HollowCrownAppTests
{
    const double Tick = 1.0 / 30.0;

    /// <summary>
    /// Clip ids are 1-based positions in the list of loaded addresses. Play records the address,
    /// spatial play goes through Play, and every other member does nothing.
    /// </summary>
    sealed class RecordingAudio : IAudioDevice
    {
        readonly List<string> _clips = new();
        public List<string> Played { get; } = new();
        public AudioClip LoadClip(string address, ReadOnlySpan<byte> data) { _clips.Add(address); return new AudioClip(_clips.Count); }
        /// <summary>
        /// Id 1 maps to the first loaded address, index 0.
        /// </summary>
        public AudioVoice Play(AudioClip clip, float volume = 1f, bool loop = false) { Played.Add(_clips[clip.Id - 1]); return new AudioVoice(Played.Count); }
        public AudioVoice PlaySpatial(AudioClip clip, Vector3 position, float volume = 1f, bool loop = false) => Play(clip, volume, loop);
        public void Stop(AudioVoice voice) { }
        public void SetVoiceVolume(AudioVoice voice, float volume) { }
        public void SetVoicePitch(AudioVoice voice, float pitch) { }
        public void SetVoicePosition(AudioVoice voice, Vector3 position) { }
        public void SetListener(Vector3 position, Vector3 forward) { }
        public void SetMasterVolume(float volume) { }
    }

    static HollowCrownApp Start(IGraphicsDevice device, IAudioDevice? audio = null)
    {
        var app = new HollowCrownApp();
        if (audio is not null) app.Audio = audio;
        // One frame lets the app start up and draw before the test reads any state.
        DesktopHost.RunFrames(app, 1, Tick, device);
        return app;
    }

    static void Frames(HollowCrownApp app, IGraphicsDevice device, int frames) => DesktopHost.RunFrames(app, frames, Tick, device);

    static void Press(HollowCrownApp app, IGraphicsDevice device, Key key)
    {
        app.Input.SetKey(key, true);
        Frames(app, device, 1);
        app.Input.SetKey(key, false);
        Frames(app, device, 1);
    }

    /// <summary>
    /// Converts the player's fixed-point position to floats.
    /// </summary>
    static Vector2 PlayerPosition(HollowCrownApp app) =>
        new(app.Simulation.Player.Position.X.ToFloat(), app.Simulation.Player.Position.Y.ToFloat());

    /// <summary>Hold the arrow keys toward <paramref name="target"/> until the player is there.</summary>
    static void DriveTo(HollowCrownApp app, IGraphicsDevice device, Vector2 target)
    {
        // Stops within 0.2 units of the target or after 90 frames (3 seconds at 30 frames per
        // second).
        for (int frame = 0; frame < 90 && Vector2.Distance(PlayerPosition(app), target) > 0.2f; frame++)
        {
            var error = target - PlayerPosition(app);
            // An axis key is held only while that axis's error exceeds 0.15, which is tighter than
            // the 0.2 stop radius. Up moves toward smaller simulation Y.
            app.Input.SetKey(Key.Left, error.X < -0.15f);
            app.Input.SetKey(Key.Right, error.X > 0.15f);
            app.Input.SetKey(Key.Up, error.Y < -0.15f);
            app.Input.SetKey(Key.Down, error.Y > 0.15f);
            Frames(app, device, 1);
        }
        // All four arrow keys are released so none stays held into the next step.
        foreach (var key in new[] { Key.Left, Key.Right, Key.Up, Key.Down }) app.Input.SetKey(key, false);
    }

    [Fact]
    public void Keyboard_gamepad_mouse_and_touch_steer_the_player()
    {
        var device = new NullGraphicsDevice(640, 360);
        var app = Start(device);
        Assert.True(app.LastDrawCalls > 0);

        var before = PlayerPosition(app);
        app.Input.SetKey(Key.A, true);
        Frames(app, device, 10);
        app.Input.SetKey(Key.A, false);
        // Ten frames of A must move the player more than half a unit toward -X.
        Assert.True(PlayerPosition(app).X < before.X - 0.5f);

        before = PlayerPosition(app);
        var pad = app.Input.Gamepad(0);
        pad.Connected = true;
        // Full left-stick Y deflection steers toward +Y.
        pad.SetAxis(GamepadAxis.LeftY, 1f);
        Frames(app, device, 10);
        pad.Connected = false;
        Assert.True(PlayerPosition(app).Y > before.Y + 0.5f);

        // The pointer well above the player on screen steers toward simulation -Y.
        before = PlayerPosition(app);
        // x 320 is the horizontal centre of the 640-wide surface, so steering is almost purely
        // vertical and X drift stays within half a unit.
        app.Input.SetPointer(new Vector2(320, 40));
        Frames(app, device, 10);
        Assert.True(PlayerPosition(app).Y < before.Y - 0.5f);
        Assert.InRange(PlayerPosition(app).X - before.X, -0.5f, 0.5f);

        before = PlayerPosition(app);
        app.Input.SetTouch(7, new Vector2(300, 300), true);
        Frames(app, device, 1);
        // The touch begins at (300, 300) and is dragged 40 pixels right, which steers toward +X.
        app.Input.SetTouch(7, new Vector2(340, 300), true);
        Frames(app, device, 10);
        app.Input.SetTouch(7, new Vector2(340, 300), false);
        Assert.True(PlayerPosition(app).X > before.X + 0.5f);
    }

    [Fact]
    public void R_restarts_the_match_H_toggles_help_and_Esc_quits()
    {
        var device = new NullGraphicsDevice(640, 360);
        var app = Start(device);
        var spawn = PlayerPosition(app);
        app.Input.SetKey(Key.D, true);
        Frames(app, device, 20);
        app.Input.SetKey(Key.D, false);
        Assert.True(app.Simulation.TickIndex >= 20);

        Press(app, device, Key.R);
        // After restarting, the tick index counts only the press and release frames, and the
        // player is back near spawn.
        Assert.True(app.Simulation.TickIndex <= 2);
        Assert.True(Vector2.Distance(spawn, PlayerPosition(app)) < 0.5f);

        int withHelp = app.LastInstances;
        Press(app, device, Key.H);
        // Toggling help off drops more than 200 drawn instances, and a second press brings them
        // back.
        Assert.True(app.LastInstances < withHelp - 200);
        Press(app, device, Key.H);
        Assert.True(app.LastInstances > withHelp - 200);

        Assert.True(app.IsRunning);
        app.Input.SetKey(Key.Escape, true);
        Frames(app, device, 1);
        Assert.False(app.IsRunning);
    }

    [Fact]
    public void A_local_match_swallows_grows_burns_and_crowns_a_winner_with_its_sounds()
    {
        var device = new NullGraphicsDevice(320, 180);
        var audio = new RecordingAudio();
        var app = Start(device, audio);
        // The horn plays once at the start of the match.
        Assert.Equal(["hc.horn.wav"], audio.Played);

        // The starter props lie in two rows inward of the player's spawn at (42, 0).
        foreach (var waypoint in new Vector2[] { new(40.2f, -4.2f), new(40.2f, 4.2f), new(39.1f, 4.2f), new(39.1f, -4.2f) })
            DriveTo(app, device, waypoint);
        var sim = app.Simulation;
        Assert.True(sim.Player.Mass > HollowCrownBalance.InitialMass);
        Assert.Contains(audio.Played, c => c is "hc.nibble.wav" or "hc.gulp.wav");
        Assert.Contains("hc.level.wav", audio.Played);

        // StepFixed advances the simulation straight to the finish tick, and one more frame shows
        // the result and plays its sounds.
        app.StepFixed((int)(HollowCrownSafeZone.FinishTick - sim.TickIndex));
        Frames(app, device, 1);
        Assert.Equal(MatchStatus.Complete, sim.Status);
        Assert.True(sim.WinnerMawId > 0);
        Assert.True(sim.AliveMawCount < sim.ParticipantCount);
        foreach (var maw in sim.Maws)
            if (maw.IsBot && maw.Alive) Assert.True(maw.Mass > HollowCrownBalance.InitialMass);
        Assert.Contains("hc.fire-warning.wav", audio.Played);
        Assert.Contains("hc.kill.wav", audio.Played);
        // The horn that started the match also plays last, at its end.
        Assert.Equal("hc.horn.wav", audio.Played[^1]);
        Assert.True(app.LastDrawCalls > 0);
    }
}
