/*
 * Hosts the game loop. Frame turns real elapsed time into fixed simulation ticks through GameClock
 * and FixedStepAccumulator, then updates and renders the World once. Input is routed into the
 * world before ticking and its frame is ended after rendering, and Render detects whether World
 * was replaced in between. Lifecycle and pause events reset the accumulator, and focus loss
 * releases input. The save store and speech services start as in-memory and null defaults that
 * platform code can install over and roll back; audio starts as a null device.
 */
using System;
using Lornera.Engine.Audio;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

public abstract class Application
{
    private readonly GameClock _clock;
    private readonly FixedStepAccumulator _accumulator;
    private ISaveStore _saveStore;
    private ITextToSpeech _speech;
    private readonly MemorySaveStore _defaultSaveStore = new();
    private readonly NullTextToSpeech _defaultSpeech = new();
    public InputState Input { get; } = new InputState();
    public PlatformCapabilities Capabilities { get; set; } = PlatformCapabilities.Conservative;
    public AppLifecycle Lifecycle { get; } = new AppLifecycle();
    public SystemScheduler Systems { get; } = new SystemScheduler();
    private IAudioDevice _audio = new NullAudioDevice();
    private WorldFrameRenderer? _frameRenderer;

    protected Application(int tickRate = 30)
    {
        _clock = new GameClock(tickRate);
        _accumulator = new FixedStepAccumulator(_clock);
        _saveStore = _defaultSaveStore;
        _speech = _defaultSpeech;
        Actions = InputActionMap.CreateDefault(Input);
        // Resetting on lifecycle and pause changes keeps time that passed while suspended or
        // paused from being replayed as a burst of catch-up ticks.
        Lifecycle.StateChanged += (_, _) => _accumulator.Reset();
        // Losing focus releases held input, so keys do not stay pressed when the window misses
        // their release.
        Lifecycle.FocusChanged += focused => { if (!focused) Input.ReleaseAll(); };
        _clock.PauseChanged += _ => _accumulator.Reset();
        World = new World();
    }

    public GameClock Clock => _clock;
    public World World { get; protected set; }
    public IGraphicsDevice? Device { get; set; }
    /// <summary>The world-to-renderer bridge of the current <see cref="Device"/> (its asset readers are set here); null without a device.</summary>
    public WorldRenderSystem? WorldRender => Device is null ? null : FrameRendererFor(Device).WorldRender;
    public InputActionMap Actions { get; }
    public IGameSurface? Surface { get; set; }
    public ISaveStore SaveStore
    {
        get => _saveStore;
        set => _saveStore = value ?? throw new ArgumentNullException(nameof(value));
    }

    public bool TryInstallPlatformSaveStore(ISaveStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Installs only over the built-in default, so a store the game set explicitly is not
        // replaced by this method.
        if (!ReferenceEquals(_saveStore, _defaultSaveStore)) return false;
        _saveStore = store;
        return true;
    }

    public bool TryRollbackPlatformSaveStore(ISaveStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Rolls back only if the given store is still the installed one, which leaves any later
        // replacement alone.
        if (!ReferenceEquals(_saveStore, store)) return false;
        _saveStore = _defaultSaveStore;
        return true;
    }

    public ITextToSpeech Speech
    {
        get => _speech;
        set => _speech = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Follows the same install and rollback rules as the save store.
    /// </summary>
    public bool TryInstallPlatformSpeech(ITextToSpeech speech)
    {
        ArgumentNullException.ThrowIfNull(speech);
        if (!ReferenceEquals(_speech, _defaultSpeech)) return false;
        _speech = speech;
        return true;
    }

    public bool TryRollbackPlatformSpeech(ITextToSpeech speech)
    {
        ArgumentNullException.ThrowIfNull(speech);
        if (!ReferenceEquals(_speech, speech)) return false;
        _speech = _defaultSpeech;
        return true;
    }

    public IAudioDevice Audio
    {
        get => _audio;
        set
        {
            // Null becomes a silent device. The choice is also stored in the global
            // AudioSystem.Active, which audio components read.
            _audio = value ?? new NullAudioDevice();
            AudioSystem.Active = _audio;
        }
    }

    /// <summary>Swap the silent default device for the engine's mixer device.
    /// @p outputRate is the output sample rate.</summary>
    public void UseDefaultAudio(int outputRate = 48_000) => Audio = new MixerAudioDevice(outputRate);

    public bool IsRunning { get; private set; }

    protected virtual void OnStart() { }
    protected virtual void OnFixedUpdate(in TickContext ctx) { }
    protected virtual void OnRender(in RenderContext ctx) { }
    protected virtual void OnStop() { }

    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;
        // If OnStart throws, IsRunning is cleared so the next Start or Frame tries again.
        try { OnStart(); }
        catch { IsRunning = false; throw; }
    }

    public void Frame(double realSeconds)
    {
        if (!IsRunning) Start();
        // While the lifecycle forbids ticking, input still ends its frame so per-frame state does
        // not carry over.
        if (!Lifecycle.ShouldTick) { EndInputFrame(); return; }
        if (double.IsNaN(realSeconds) || double.IsInfinity(realSeconds))
            throw new ArgumentOutOfRangeException(nameof(realSeconds), "Frame time must be finite.");
        // Negative elapsed time is treated as zero.
        if (realSeconds < 0) realSeconds = 0;
        // The world is captured here so Render can tell whether a tick replaced World after input
        // was routed.
        World preparedWorld = PrepareFrameInput(realSeconds);

        if (_clock.Paused)
        {
            _accumulator.Reset();
            // While paused, only a requested single step runs, and rendering gets zero alpha and
            // zero elapsed time.
            if (_clock.TryConsumeSingleStep()) RunFixedTick();
            if (Lifecycle.ShouldTick)
                Render(0, 0, preparedWorld);
            EndInputFrame();
            return;
        }

        double scaled = realSeconds * _clock.TimeScale;
        if (double.IsNaN(scaled) || double.IsInfinity(scaled))
            throw new ArgumentOutOfRangeException(nameof(realSeconds), "Scaled frame time must be finite.");
        int safeTicks = _accumulator.Accumulate(scaled);
        // Lifecycle and pause are rechecked each iteration, so a tick that suspends the app or
        // pauses the clock stops the remaining ticks.
        for (int i = 0; i < safeTicks && Lifecycle.ShouldTick && !_clock.Paused; i++)
            RunFixedTick();

        // Lifecycle is checked again because a tick may have suspended the app.
        if (Lifecycle.ShouldTick)
            Render(_clock.Paused ? 0 : _accumulator.Alpha,
                _clock.Paused ? 0 : scaled,
                preparedWorld);
        EndInputFrame();
    }

    public void StepFixed(int ticks)
    {
        if (!IsRunning) Start();
        // Input is prepared once for all steps with zero frame time. StepFixed neither renders nor
        // ends the input frame.
        if (ticks > 0) PrepareFrameInput(0);
        for (int i = 0; i < ticks; i++)
            RunFixedTick();
    }

    private void RunFixedTick()
    {
        World world = World;
        // The context takes the tick count before AdvanceTick, so each tick sees the number of
        // ticks completed before it.
        var ctx = TickContext.CreateSeeded(
            _clock.TickCount, _clock.FixedDeltaSeconds, _clock.FixedDelta, world.MatchSeed, Input);
        world.FixedTick(in ctx);
        Systems.Update(_clock.FixedDelta);
        OnFixedUpdate(in ctx);
        _clock.AdvanceTick();
    }

    private World PrepareFrameInput(double frameSeconds)
    {
        World world = World;
        int width = Device?.SurfaceWidth ?? 0;
        int height = Device?.SurfaceHeight ?? 0;
        var ctx = new RenderContext(null, Device, 0, frameSeconds, width, height, Input);
        world.PrepareFrameInput(in ctx);
        return world;
    }

    private void Render(double alpha, double frameSeconds, World inputRoutedWorld)
    {
        World world = World;
        // If a tick replaced World after input was routed, the new world gets a full Update
        // instead of UpdateAfterInputRouting.
        bool hasPreparedInput = ReferenceEquals(world, inputRoutedWorld);
        // Without a device, the world still updates and late-updates with a zero-sized surface.
        if (Device == null)
        {
            var headlessCtx = new RenderContext(null, null, alpha, frameSeconds, 0, 0, Input);
            if (hasPreparedInput) world.UpdateAfterInputRouting(in headlessCtx);
            else world.Update(in headlessCtx);
            world.LateUpdate(in headlessCtx);
            return;
        }

        FrameRecorder recorder = Device.BeginFrame();
        var ctx = new RenderContext(recorder, Device, alpha, frameSeconds,
            Device.SurfaceWidth, Device.SurfaceHeight, Input);
        if (hasPreparedInput) world.UpdateAfterInputRouting(in ctx);
        else world.Update(in ctx);
        world.LateUpdate(in ctx);
        // The world is drawn first, then the OnRender hook, then the HUD on top, before the frame
        // is submitted.
        WorldFrameRenderer frameRenderer = FrameRendererFor(Device);
        frameRenderer.RenderWorld(world, in ctx);
        OnRender(in ctx);
        frameRenderer.DrawHud(world.Hud, in ctx);
        Device.SubmitFrame(recorder);
    }

    private WorldFrameRenderer FrameRendererFor(IGraphicsDevice device)
    {
        // One renderer is cached per device. Switching devices disposes the old renderer before
        // creating a new one.
        if (ReferenceEquals(_frameRenderer?.Device, device)) return _frameRenderer!;
        _frameRenderer?.Dispose();
        return _frameRenderer = new WorldFrameRenderer(device);
    }

    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        OnStop();
    }

    protected void EndInputFrame()
    {
        Input.EndFrame();
        Actions.EndFrame();
    }
}
