/*
 * Plays audio and cinematic content through a headless Application with the default mixer. One
 * test plays a looping spatial tone beside a song player and checks left-right panning in the
 * rendered buffer. The other plays a two-second sequence that moves a camera and starts an actor's
 * clip. It also fires an audio cue and raises an end event. Assets come from an in-memory
 * dictionary installed as the static reader and cleared in finally, so a failing assertion does
 * not leave it set.
 */
using System.Numerics;
using System.Text;
using Lornera.Engine.Audio;
using Lornera.Engine.Audio.Music;
using Lornera.Engine.Framework;
using Lornera.Engine.Scene;

namespace Lornera.Tests.Framework;

// Both jobs install the static asset reader (SequenceRuntime.ReadAssetBytes) and play through the static
// AudioSystem.Active that every Application with audio replaces: run alone, not beside other test classes.
[CollectionDefinition(nameof(PlaybackTests), DisableParallelization = true)]
public class PlaybackTestsCollection { }

[Collection(nameof(PlaybackTests))]
public class PlaybackTests
{
    private sealed class PlaybackApp : Application
    {
        /// <summary>
        /// Runs from OnStart, so entities are created in the app's own World before the first frame
        /// updates them.
        /// </summary>
        public Action<World>? Build;
        protected override void OnStart() => Build?.Invoke(World);
    }

    /// <summary>
    /// A constant-level clip, long enough that the looping source is still sounding when the mixer
    /// is rendered.
    /// </summary>
    private static byte[] Tone(float level) => WavDecoder.EncodePcm16(Enumerable.Repeat(level, 4800).ToArray(), 1, 48000);

    [Fact]
    public void SpatialSourceAndMusicPlayerPlayThroughTheMixer()
    {
        var assets = new Dictionary<string, byte[]>
        {
            ["tone.wav"] = Tone(0.5f),
            ["theme.cqsong"] = Encoding.UTF8.GetBytes(SongSerializer.Serialize(new Song { Name = "Theme" })),
        };
        // GetValueOrDefault yields null for names not in the dictionary, which is how the missing
        // song is produced later.
        SequenceRuntime.ReadAssetBytes = a => assets.GetValueOrDefault(a);
        try
        {
            AudioSourceComponent? source = null;
            MusicPlayerComponent? music = null;
            var app = new PlaybackApp
            {
                Build = world =>
                {
                    world.CreateEntity("Ears").Add<AudioListenerComponent>();        // at the origin, facing -Z
                    var bell = world.CreateEntity("Bell");
                    bell.Position = new Vector3(4, 0, 0);                               // to the listener's right
                    source = bell.Add<AudioSourceComponent>();
                    source.ClipAsset = "tone.wav";
                    source.Loop = source.PlayOnStart = true;
                    music = world.CreateEntity("Jukebox").Add<MusicPlayerComponent>();
                    music.SongAsset = "theme.cqsong";
                },
            };
            // The test casts the default audio device to MixerAudioDevice to read voice and music
            // state and render samples directly.
            app.UseDefaultAudio();
            var mixer = (MixerAudioDevice)app.Audio;
            // One frame starts the app, so the PlayOnStart source and the music player are both
            // playing afterwards.
            app.Frame(1 / 30.0);

            Assert.True(source!.IsPlaying);
            Assert.True(music!.IsPlaying);
            Assert.True(mixer.MusicState.Playing);
            // Interleaved stereo: 512 frames, each a left and a right sample.
            var buffer = new float[2 * 512];
            mixer.Render(buffer, 512);
            float left = 0, right = 0;
            for (int i = 0; i < 512; i++) { left += MathF.Abs(buffer[2 * i]); right += MathF.Abs(buffer[2 * i + 1]); }
            // The bell at x = 4 is to the right of a listener at the origin facing -Z, so the
            // summed right amplitude must exceed the left by at least half again.
            Assert.True(right > left * 1.5f, $"left {left}, right {right}");

            music.Stop();
            Assert.False(mixer.MusicState.Playing);
            assets.Remove("theme.cqsong");                                              // a missing song does not play
            // With the song removed the reader returns null, and Play reports false.
            Assert.False(new MusicPlayerComponent { SongAsset = "theme.cqsong" }.Play());
        }
        finally { SequenceRuntime.ReadAssetBytes = null; }
    }

    [Fact]
    public void CinematicSequencePosesTheCameraDrivesTheActorAndCrossesCuesAndEvents()
    {
        var assets = new Dictionary<string, byte[]> { ["boom.wav"] = Tone(0.25f) };
        SequenceRuntime.ReadAssetBytes = a => assets.GetValueOrDefault(a);
        var events = new List<string>();
        // Events are collected through a static hook, reset in finally together with the reader.
        CinematicSequenceComponent.OnSequenceEvent = events.Add;
        try
        {
            Entity? camera = null;
            SkinnedMeshRendererComponent? actor = null;
            var app = new PlaybackApp
            {
                Build = world =>
                {
                    camera = world.CreateEntity("Camera");
                    camera.Add<CameraComponent>();
                    var hero = world.CreateEntity("Hero");
                    actor = hero.Add<SkinnedMeshRendererComponent>();
                    // The JSON is added inside Build because the geometry track targets the hero's
                    // Id, which exists only once the entity is created. With $$, {{hero.Id}}
                    // interpolates and single braces stay literal JSON.
                    assets["intro.cqseq"] = Encoding.UTF8.GetBytes($$"""
                        {"duration":2,"tracks":[
                          {"kind":"camera","keys":[{"time":0,"position":[0,0,0],"fov":40},{"time":1,"position":[8,0,0],"fov":80}]},
                          {"kind":"geometry","target":"{{hero.Id}}","clip":"Walk","start":0.1},
                          {"kind":"audio","cues":[{"time":0.2,"asset":"boom.wav","volume":1}]},
                          {"kind":"event","events":[{"time":1,"name":"end"}]}]}
                        """);
                    var cinematic = world.CreateEntity("Director").Add<CinematicSequenceComponent>();
                    cinematic.SequenceAsset = "intro.cqseq";
                    cinematic.CameraTarget = new EntityRef(camera.Id);
                },
            };
            app.UseDefaultAudio();
            var mixer = (MixerAudioDevice)app.Audio;

            app.Frame(0.5);                                                             // a quarter of the way
            // The asserts imply 0.25 s of sequence time. The camera is at 0.25*8 = 2 and the fov
            // at 40 + 0.25*(80-40) = 50. The Walk clip is 0.25-0.1 = 0.15 s in, and the 0.2 s cue
            // has been crossed.
            Assert.Equal(new Vector3(2, 0, 0), camera!.Position);
            Assert.Equal(50f, camera.Get<CameraComponent>()!.FieldOfViewDegrees);
            Assert.Equal("Walk", actor!.Clip);
            Assert.Equal(0.15f, actor.Time, 4);
            Assert.Equal(1, mixer.ActiveVoiceCount);                                   // the cue at 0.2 was crossed
            Assert.Empty(events);

            app.Frame(2.0);                                                             // past the end: event once, stopped
            var director = app.World.FindByName("Director")!.Get<CinematicSequenceComponent>()!;
            // The event at t = 1 is raised once, even though this frame jumps past both it and the
            // 2 s duration.
            Assert.Equal(new[] { "end" }, events);
            Assert.False(director.IsPlaying);
        }
        finally
        {
            SequenceRuntime.ReadAssetBytes = null;
            CinematicSequenceComponent.OnSequenceEvent = null;
        }
    }
}
