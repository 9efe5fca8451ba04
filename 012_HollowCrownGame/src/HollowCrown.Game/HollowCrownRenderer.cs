/*
 * Turns a HollowCrownSimulation snapshot into a frame in two passes: a scene pass through the
 * clustered renderer, then a HUD pass that loads the scene image and draws text and quads over it
 * in pixel coordinates. Render first copies each new tick into the per-Maw interpolation cache,
 * then places the camera. PlaceCamera stores the view-projection and viewport size that
 * DirectionFromPointer and Project reuse until the next frame. Props are instanced per
 * mesh-and-material bucket, all registered at construction; Maws, the fire ring and bursts are
 * submitted directly. RenderLobby is a separate single-pass path on a letterboxed 1280x720 canvas.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;
using HollowCrown.Core;

namespace HollowCrown.Game;

/// <summary>
/// Draws Hollow Crown through the engine: the Aldermere ground, props built from <see cref="HollowCrownArt"/>
/// primitives, every Maw's void and rim, the King's Purge fire ring and short event bursts with the
/// <see cref="ClusteredForwardRenderer"/>; then the HUD, help, results and the online lobby as
/// <see cref="DebugFont"/> text and flat quads. Simulation X/Y meters map to world X/Z, so screen-up is
/// simulation -Y.
/// </summary>
public sealed class HollowCrownRenderer : IDisposable
{
    /// <summary>
    /// Size of the lobby's virtual canvas; RenderLobby scales it uniformly to fit the window.
    /// </summary>
    const float VirtualWidth = 1280f, VirtualHeight = 720f;
    /// <summary>
    /// Shared HUD palette; Panel carries 0.72 alpha so the scene stays visible behind the text
    /// bars.
    /// </summary>
    static readonly Color Ink = new(0.96f, 0.92f, 0.80f), Dim = new(0.66f, 0.62f, 0.54f), GoldInk = new(1f, 0.74f, 0.22f),
        Danger = new(1f, 0.32f, 0.20f), Panel = new(0.03f, 0.02f, 0.05f, 0.72f), Good = new(0.45f, 0.92f, 0.52f);

    readonly IGraphicsDevice _device;
    readonly HollowCrownArt _art;
    readonly ClusteredForwardRenderer _scene;
    readonly SpriteBatcher _hud;
    /// <summary>
    /// PlaceCamera moves this camera every frame; its ClearColor matches the scene's FogColor, so
    /// distant ground fades into the background.
    /// </summary>
    readonly Camera _camera = new() { FieldOfViewRadians = MathF.PI / 4f, NearPlane = 0.3f, FarPlane = 600f, ClearColor = new Color(0.36f, 0.44f, 0.52f) };
    readonly TextureId _white;
    /// <summary>
    /// Per prop kind, indexed by the kind's integer value, the parts to draw; each part names a
    /// bucket and its transform within the prop's unit footprint.
    /// </summary>
    readonly PropPart[][] _propModels;
    /// <summary>
    /// Distinct mesh/material pairs used by the prop models; index i here matches list i in
    /// _bucketMatrices.
    /// </summary>
    readonly List<(Mesh Mesh, StandardMaterial Material)> _buckets = new();
    /// <summary>
    /// Instance transforms gathered for each bucket during one frame; cleared at the start of
    /// Render, filled by QueueProps, then submitted as one instanced draw per non-empty bucket.
    /// </summary>
    readonly List<List<Matrix4x4>> _bucketMatrices = new();
    /// <summary>
    /// Per Maw id, the position and mouth radius at the previous and current observed tick, which
    /// TryMaw blends; ObserveTick overwrites entries and only ResetPresentation removes them.
    /// </summary>
    readonly Dictionary<int, (Vector2 Previous, Vector2 Current, float PreviousRadius, float Radius)> _maws = new();
    /// <summary>
    /// Live event effects; each ages by frame time in QueueBursts and is removed once Age reaches
    /// Life.
    /// </summary>
    readonly List<Burst> _bursts = new();
    /// <summary>
    /// Reused instance list for the fire-ring layers and stakes, so building the ring does not need
    /// a new list each frame.
    /// </summary>
    readonly List<Matrix4x4> _scratch = new();
    readonly StandardMaterial _underground;
    /// <summary>
    /// Simulation tick last copied into _maws; -1 means none, so the first tick seen snaps every
    /// Maw instead of interpolating.
    /// </summary>
    long _observedTick = -1;
    /// <summary>
    /// While _cameraPlaced is false, the next PlaceCamera jumps straight to its target instead of
    /// easing toward it.
    /// </summary>
    bool _cameraPlaced, _touchActive;
    Vector3 _cameraTarget;
    float _cameraHeight, _time;
    Vector2 _touchOrigin, _touchCurrent;
    /// <summary>
    /// Identity until the first PlaceCamera; DirectionFromPointer and Project read this together
    /// with the last viewport size, so both reflect the most recently rendered frame.
    /// </summary>
    Matrix4x4 _viewProjection = Matrix4x4.Identity;
    /// <summary>
    /// Start at 1 so the pixel-to-device conversion in DirectionFromPointer never divides by zero
    /// before a frame is drawn.
    /// </summary>
    int _lastWidth = 1, _lastHeight = 1;
    bool _disposed;

    /// <summary>
    /// One piece of a prop: the instancing bucket it goes to and its transform relative to the
    /// prop's footprint.
    /// </summary>
    readonly record struct PropPart(int Bucket, Matrix4x4 Local);
    /// <summary>
    /// A class rather than a struct, so QueueBursts can advance Age in place through the list
    /// element it reads.
    /// </summary>
    sealed class Burst { public Vector3 Position; public float Age, Life, Size; public StandardMaterial Material = null!; }

    public HollowCrownRenderer(IGraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _art = new HollowCrownArt(device);
        _scene = new ClusteredForwardRenderer(device)
        {
            SkyColor = new Vector3(0.55f, 0.62f, 0.72f), GroundColor = new Vector3(0.24f, 0.22f, 0.16f), AmbientIntensity = 0.55f,
            FogColor = new Vector3(0.36f, 0.44f, 0.52f), FogDensity = 0.004f,
        };
        // A strong warm key light from above and a weak cool fill light from the opposite side.
        _scene.SetLights([GpuLight.Directional(new Vector3(-0.45f, -1f, -0.35f), new Vector3(1f, 0.88f, 0.70f), 3.2f),
            GpuLight.Directional(new Vector3(0.5f, -0.6f, 0.6f), new Vector3(0.45f, 0.55f, 0.85f), 0.6f)]);
        _scene.Camera = _camera;
        _hud = new SpriteBatcher(device);
        // A 1x1 opaque white texture that every HUD rectangle and font glyph samples, so the tint
        // colour alone decides what appears.
        _white = device.CreateTexture(new TextureDesc(1, 1, TextureFormat.Rgba8Unorm, initialData: new byte[] { 255, 255, 255, 255 }, label: "hc.hud.white"));
        _underground = new StandardMaterial { Name = "Aldermere outskirts", BaseColor = new Color(0.20f, 0.15f, 0.09f), Roughness = 1f };
        // Must run after _art is assigned, because the models reference its meshes and materials
        // and register their buckets while they are built.
        _propModels = BuildPropModels();
    }

    /// <summary>Draw calls recorded by the most recent frame (scene and HUD).</summary>
    public int DrawCalls { get; private set; }
    /// <summary>Mesh instances and HUD quads submitted by the most recent frame.</summary>
    public int Instances { get; private set; }

    /// <summary>Forget interpolation, camera smoothing and effects (a new or restarted match).</summary>
    public void ResetPresentation()
    {
        _maws.Clear();
        _bursts.Clear();
        // With _maws cleared and the tick reset, the next ObserveTick snaps every Maw, and the
        // next PlaceCamera jumps to its target instead of panning from the old match.
        _observedTick = -1;
        _cameraPlaced = false;
    }

    /// <summary>
    /// Stores the on-screen stick in HUD pixels; DrawMatchHud draws it only while it is active.
    /// </summary>
    public void SetTouchIndicator(bool active, Vector2 origin, Vector2 current)
    {
        _touchActive = active;
        _touchOrigin = origin;
        _touchCurrent = current;
    }

    /// <summary>Show a short burst for a simulation event (a Maw swallowed, a level gained, a Maw burned).</summary>
    internal void AddBurst(in SimulationEvent e, bool local)
    {
        // Each event kind picks a material, a final size and a lifetime in seconds; a swallow
        // takes the rim colour from RimFor for the event's actor.
        var (material, size, life) = e.Kind switch
        {
            SimulationEventKind.MawConsumed => (_art.RimFor(e.ActorId, local), 3.5f, 0.9f),
            SimulationEventKind.LevelChanged => (_art.Gold, 2.5f, 0.7f),
            SimulationEventKind.MawConsumedByFire => (_art.PurgeFireCore, 3f, 1.1f),
            _ => (null, 0f, 0f),
        };
        // Kinds without an effect map to a null material and add nothing.
        if (material is null) return;
        // Raised 0.1 above the ground; Age starts at zero.
        _bursts.Add(new Burst { Position = World(e.Position, 0.1f), Life = life, Size = size, Material = material });
    }

    /// <summary>Draw one match frame followed by its HUD; <paramref name="alpha"/> interpolates between the last two ticks.</summary>
    /// <param name="forceChargingPresentation">Show the King's Purge charging countdown through the whole opening grace period, not only its last 20 seconds.</param>
    /// <param name="statusText">Title line (the online room); null for the local match.</param>
    /// <param name="reasonText">Line under the results or the spectator banner; null shows the local match's restart hint.</param>
    public void Render(FrameRecorder recorder, HollowCrownSimulation simulation, double alpha, int width, int height, double frameSeconds,
        bool showHelp, int localMawId = 1, bool forceChargingPresentation = false, string? statusText = null, string? reasonText = null)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(simulation);
        // Clamped to at least 1 so the aspect ratio, the HUD projection and later divisions stay
        // finite on a minimised window.
        width = Math.Max(1, width); height = Math.Max(1, height);
        // An alpha outside 0..1 would extrapolate past the newest tick, and a negative frame time
        // would run animations backwards.
        float a = (float)Math.Clamp(alpha, 0, 1), dt = (float)Math.Max(0, frameSeconds);
        _time += dt;
        // Must come before the camera and every Queue method, because they all read the
        // interpolation cache.
        ObserveTick(simulation);
        simulation.TryGetMaw(localMawId, out var local);
        // Known only when the returned state carries the requested id; every later local-Maw
        // branch, the HUD included, tests this flag rather than the result of TryGetMaw.
        bool localKnown = local.Id == localMawId;

        PlaceCamera(simulation, local, localKnown, a, dt, width, height);
        _scene.BeginFrame(recorder, width, height);
        // The bucket lists persist across frames to reuse their storage; clearing them here drops
        // last frame's prop transforms.
        foreach (var list in _bucketMatrices) list.Clear();
        // A dark plane 480 units across, set 0.03 below y = 0, so the ground mesh draws over it
        // wherever both are present.
        _scene.Submit(_art.Plane, _underground, Matrix4x4.CreateScale(480f, 1f, 480f) * Matrix4x4.CreateTranslation(0, -0.03f, 0));
        _scene.Submit(_art.Ground, _art.Grass, Matrix4x4.Identity);
        QueueProps(simulation, a);
        // One instanced submission per bucket; empty buckets are skipped, so prop kinds that are
        // absent cost no draw.
        for (int b = 0; b < _buckets.Count; b++)
            if (_bucketMatrices[b].Count > 0) _scene.Submit(_buckets[b].Mesh, _buckets[b].Material, CollectionsMarshal.AsSpan(_bucketMatrices[b]));
        QueueMaws(simulation, localMawId, a);
        QueueFireRing(simulation.SafeZone, a);
        QueueBursts(dt);
        _scene.EndFrame();
        // The scene counters are read before the HUD pass so the final totals can add the HUD's
        // own counts.
        int drawCalls = _scene.DrawCalls, instances = _scene.Instances;

        // Pixel-space projection with y growing downward: (0,0) is the top-left corner and
        // (width,height) the bottom-right.
        BeginHud(recorder, Matrix4x4.CreateOrthographicOffCenter(0, width, height, 0, -1, 1));
        DrawMatchHud(simulation, local, localKnown, localMawId, width, height, showHelp, forceChargingPresentation, statusText, reasonText, a);
        EndHud(recorder);
        DrawCalls = drawCalls + _hud.DrawCalls;
        Instances = instances + _hud.SpriteCount;
    }

    public void RenderLobby(FrameRecorder recorder, HollowCrownLobbyViewModel model, int width, int height, double frameSeconds)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(model);
        width = Math.Max(1, width); height = Math.Max(1, height);
        _time += (float)Math.Max(0, frameSeconds);
        // Uniform scale that fits the 1280x720 canvas inside the window: the axis with less room
        // sets the scale and the other gets centred bars. At 1920x1200 the scale is min(1.5,
        // 1.667) = 1.5, left is 0 and top is (1200 - 1080) / 2 = 60.
        float scale = MathF.Max(0.01f, MathF.Min(width / VirtualWidth, height / VirtualHeight));
        float left = (width - VirtualWidth * scale) * 0.5f, top = (height - VirtualHeight * scale) * 0.5f;
        // Row-vector order: canvas points are scaled, then shifted into the centred box, then
        // mapped from pixels to clip space.
        var canvas = Matrix4x4.CreateScale(scale, scale, 1f) * Matrix4x4.CreateTranslation(left, top, 0)
            * Matrix4x4.CreateOrthographicOffCenter(0, width, height, 0, -1, 1);

        // The lobby draws no scene, so this pass clears the backbuffer itself instead of loading
        // an earlier image.
        recorder.BeginRenderPass(new RenderPassDesc(ColorAttachment.ClearBackbuffer(new Color(0.035f, 0.025f, 0.05f))));
        _hud.Begin(recorder, canvas);
        Rect(0, 0, VirtualWidth, VirtualHeight, new Color(0.07f, 0.05f, 0.09f));
        Rect(0, 0, VirtualWidth, 6, GoldInk);
        Text("HOLLOW CROWN", 108, 80, 12, GoldInk);
        Text("MAW ROYALE  -  ONLINE MUSTER", 108, 160, 4, Dim);
        switch (model.Phase)
        {
            case HollowCrownLobbyPhase.Entry:
                Text("YOUR NAME", 108, 232, 3, Dim);
                Field(108, 255, model.PlayerName, model.FocusedField == HollowCrownLobbyField.PlayerName);
                Text("ROOM CODE  (LEAVE EMPTY TO RAISE A NEW ROOM)", 108, 331, 3, Dim);
                Field(108, 354, model.RoomCode, model.FocusedField == HollowCrownLobbyField.RoomCode);
                Button(108, 459, 296, 64, "CREATE ROOM", model.CanCreateRoom, false);
                Button(436, 459, 296, 64, "JOIN ROOM", model.CanJoinRoom, false);
                Text("TAB FIELD   ENTER CONTINUE   ESC QUIT", 108, 650, 3, Dim);
                break;
            case HollowCrownLobbyPhase.Connecting:
                Text(model.StatusMessage, 108, 300, 5, Ink);
                Text("ESC CANCEL", 108, 650, 3, Dim);
                break;
            default:
                Text("ROOM " + model.RoomCode, 108, 232, 8, Ink);
                Text($"{model.ModeLabel}  -  {model.MapLabel}  -  {model.Members.Length}/{model.MaximumPlayers} MAWS", 108, 290, 3, Dim);
                // At most 12 rows, 30 units apart starting at y 330, so the last row sits at 660
                // inside the 720-unit canvas; any further members are not drawn.
                for (int i = 0; i < model.Members.Length && i < 12; i++)
                {
                    var m = model.Members[i];
                    float y = 330 + i * 30;
                    if (m.IsLocal) Rect(100, y - 6, 640, 28, new Color(0.5f, 0.12f, 0.88f, 0.28f));
                    Text(m.Label, 108, y, 3, m.IsLocal ? GoldInk : Ink);
                    string tags = (m.IsHost ? "OWNER " : "") + (m.IsBot ? "BOT " : "") + (m.IsReady ? "READY" : "WAITING");
                    // Right-aligned so every tag line ends at x 732, inside the highlight that
                    // runs from 100 to 740.
                    Text(tags, 732 - DebugFont.Width(tags, 3), y, 3, m.IsReady ? Good : Dim);
                }
                Text(model.StatusMessage, 894, 255, 3, Ink);
                Button(894, 403, 282, 58, model.IsReady ? "READY  -  R" : "NOT READY  -  R", model.CanChangeReady, model.IsReady);
                Button(894, 482, 282, 64, model.IsOwner ? "START MATCH" : "OWNER STARTS", model.CanStartMatch, false);
                Text("ESC LEAVE ROOM", 894, 650, 3, Dim);
                break;
        }
        // The status line appears here only in the Entry phase; in other phases the empty string
        // makes Text draw nothing, as it also does for an empty error message.
        Text(model.Phase == HollowCrownLobbyPhase.Entry ? model.StatusMessage : string.Empty, 108, 560, 3, Dim);
        Text(model.ErrorMessage, 108, 596, 3, Danger);
        _hud.End();
        recorder.EndRenderPass();
        // Overwrites the match counters, because this path has no scene pass.
        DrawCalls = _hud.DrawCalls;
        Instances = _hud.SpriteCount;
    }

    /// <summary>Unit steering direction from <paramref name="maw"/> toward the ground point under the pointer, through the last camera.</summary>
    public FixVec2 DirectionFromPointer(Vector2 screenPos, MawState maw)
    {
        // Converts pixels to normalised device coordinates, flipping y because screen y grows
        // downward; on a 1280x720 window the point (960, 180) becomes (0.5, 0.5).
        float nx = screenPos.X / _lastWidth * 2f - 1f, ny = 1f - screenPos.Y / _lastHeight * 2f;
        // A matrix that cannot be inverted gives no ray, so no direction.
        if (!Matrix4x4.Invert(_viewProjection, out var inverse)) return FixVec2.Zero;
        // Unprojects the same screen point at depth 0 and depth 1 and divides by W, giving two
        // world points on the pointer's ray.
        var near = Vector4.Transform(new Vector4(nx, ny, 0f, 1f), inverse);
        var far = Vector4.Transform(new Vector4(nx, ny, 1f, 1f), inverse);
        Vector3 p0 = new Vector3(near.X, near.Y, near.Z) / near.W, p1 = new Vector3(far.X, far.Y, far.Z) / far.W;
        Vector3 ray = p1 - p0;
        // A ray with no vertical component never meets the ground. Before any frame is drawn, the
        // identity matrix produces exactly this case, because the two points differ only in z.
        if (MathF.Abs(ray.Y) < 1e-6f) return FixVec2.Zero;
        // Intersects the ray with the plane y = 0; the parameter -p0.Y / ray.Y is the point where
        // the height reaches zero.
        Vector3 ground = p0 + ray * (-p0.Y / ray.Y);
        // Maps world X/Z back to simulation X/Y, measured from the Maw's position at the current
        // tick rather than its interpolated one.
        var delta = new Vector2(ground.X - maw.Position.X.ToFloat(), ground.Z - maw.Position.Y.ToFloat());
        // A pointer inside the dead zone gives no steering; the zone grows with the mouth, so a
        // radius of 4 gives max(0.35, 1.0) = 1.0.
        float deadZone = MathF.Max(0.35f, HollowCrownBalance.GetMouthRadius(maw.Mass).ToFloat() * 0.25f);
        if (delta.Length() < deadZone) return FixVec2.Zero;
        delta = Vector2.Normalize(delta);
        return new FixVec2(Fixed32.FromFloat(delta.X), Fixed32.FromFloat(delta.Y));
    }

    public void Dispose()
    {
        // This guard makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _hud.Dispose();
        _scene.Dispose();
        _art.Dispose();
        _device.DestroyTexture(_white);
    }

    void ObserveTick(HollowCrownSimulation simulation)
    {
        long tick = simulation.TickIndex;
        // Repeated frames of the same tick leave the cache as it is, so only alpha moves things
        // between ticks.
        if (tick == _observedTick) return;
        // Only a tick exactly one after the last observed one interpolates; a jump such as 41 to
        // 44, or a restart, snaps every Maw to its new state.
        bool step = tick == _observedTick + 1;
        foreach (ref readonly var maw in simulation.Maws)
        {
            var position = new Vector2(maw.Position.X.ToFloat(), maw.Position.Y.ToFloat());
            float radius = HollowCrownBalance.GetMouthRadius(maw.Mass).ToFloat();
            // On a step, the old Current becomes Previous: a Maw at (3,4) on tick 41 and at (3,5)
            // on tick 42 is stored as ((3,4),(3,5)). New or snapped Maws store the same value
            // twice.
            _maws[maw.Id] = step && _maws.TryGetValue(maw.Id, out var old) ? (old.Current, position, old.Radius, radius) : (position, position, radius, radius);
        }
        _observedTick = tick;
    }

    /// <summary>
    /// Returns false for ids never observed; otherwise blends position and radius, so radius 2 then
    /// 3 at alpha 0.25 gives 2.25.
    /// </summary>
    bool TryMaw(int id, float alpha, out Vector2 position, out float radius)
    {
        if (!_maws.TryGetValue(id, out var m)) { position = default; radius = 0; return false; }
        position = Vector2.Lerp(m.Previous, m.Current, alpha);
        radius = m.PreviousRadius + (m.Radius - m.PreviousRadius) * alpha;
        return true;
    }

    void PlaceCamera(HollowCrownSimulation simulation, in MawState local, bool localKnown, float alpha, float dt, int width, int height)
    {
        int followId = FollowId(simulation, local, localKnown);
        // If the followed Maw was never observed, TryMaw leaves the focus at the origin and the
        // radius at 0.
        TryMaw(followId, alpha, out var focus, out var radius);
        var desired = new Vector3(focus.X, 0, focus.Y);
        // Height grows with mouth radius, using at least 0.5: radius 0 gives 15.5 and radius 2
        // gives 26.
        float desiredHeight = 12f + MathF.Max(0.5f, radius) * 7f;
        // On the first frame after construction or a reset, the camera jumps to its target so the
        // view does not sweep in from an old position.
        if (!_cameraPlaced) { _cameraTarget = desired; _cameraHeight = desiredHeight; _cameraPlaced = true; }
        // Exponential smoothing that does not depend on frame rate: at dt = 1/60 the camera closes
        // about 11% of the distance to its target and about 4% of the height difference each
        // frame.
        float follow = 1f - MathF.Exp(-dt * 7f), zoom = 1f - MathF.Exp(-dt * 2.5f);
        _cameraTarget = Vector3.Lerp(_cameraTarget, desired, follow);
        _cameraHeight += (desiredHeight - _cameraHeight) * zoom;
        // The eye sits above the target and toward +Z by 0.62 of its height, so it looks down
        // toward -Z at roughly 58 degrees below horizontal.
        var eye = _cameraTarget + new Vector3(0, _cameraHeight, _cameraHeight * 0.62f);
        // The inverse of the look-at view matrix is the camera's world transform; its rotation
        // becomes the camera node's orientation.
        Matrix4x4.Invert(Matrix4x4.CreateLookAt(eye, _cameraTarget, Vector3.UnitY), out var world);
        _camera.Node.SetLocal(eye, Quaternion.CreateFromRotationMatrix(world), Vector3.One);
        _camera.UpdateMono(width, height);
        // Saved together with the viewport size for pointer picking and label projection until the
        // next frame.
        _viewProjection = _camera.Views[0].ViewProjection;
        _lastWidth = width; _lastHeight = height;
    }

    /// <summary>The local Maw; once it is gone, the Maw that swallowed it, the winner, or the heaviest still alive.</summary>
    static int FollowId(HollowCrownSimulation simulation, in MawState local, bool localKnown)
    {
        if (localKnown && local.Alive) return local.Id;
        // A finished match with a winner follows the winner before the local Maw's swallower is
        // considered.
        if (simulation.Status == MatchStatus.Complete && simulation.WinnerMawId > 0) return simulation.WinnerMawId;
        if (localKnown && simulation.TryGetMaw(local.ConsumedByMawId, out var eater) && eater.Alive) return eater.Id;
        // Falls back to the heaviest living Maw; a tie keeps the first in simulation order, and if
        // none is alive the local id is returned, or PlayerMawId when the local Maw is unknown.
        int best = localKnown ? local.Id : HollowCrownSimulation.PlayerMawId, bestMass = -1;
        foreach (ref readonly var maw in simulation.Maws)
            if (maw.Alive && maw.Mass > bestMass) { best = maw.Id; bestMass = maw.Mass; }
        return best;
    }

    void QueueProps(HollowCrownSimulation simulation, float alpha)
    {
        foreach (ref readonly var prop in simulation.Props)
        {
            if (prop.Lifecycle == PropLifecycle.Consumed) continue;
            float fall = 0;
            if (prop.Lifecycle == PropLifecycle.Falling)
            {
                float before = prop.PreviousFallingProgress.ToFloat(), now = prop.FallingProgress.ToFloat();
                // Falling progress is blended between ticks and clamped to 0..1; any other
                // lifecycle leaves fall at 0, so the prop stands upright.
                fall = Math.Clamp(before + (now - before) * alpha, 0, 1);
            }
            var position = Vector2.Lerp(new Vector2(prop.PreviousPosition.X.ToFloat(), prop.PreviousPosition.Y.ToFloat()),
                new Vector2(prop.Position.X.ToFloat(), prop.Position.Y.ToFloat()), alpha);
            // Models are built in units of footprint radius, so scaling by it gives the prop's
            // world size.
            float footprint = HollowCrownPropCatalog.Get(prop.Kind).FootprintRadius.ToFloat();
            // A fixed yaw per prop id: the product wraps as unsigned 32-bit, then mod 6283 / 1000
            // gives 0 to 6.282 radians, so id 1 gives 204 / 1000 = 0.204. Falling adds up to 5
            // radians of spin.
            float yaw = (uint)prop.Id * 2654435761u % 6283u / 1000f + fall * 5f;
            // Shrinks to 45% of its size as it falls; with footprint 2 and fall 0.5 the size is
            // 1.45 and the prop sits 3.2 below the ground.
            float size = footprint * (1f - 0.55f * fall);
            // Applies scale, then a tip about X, then yaw, then placement; because the tip comes
            // before the yaw, each prop tips along its own local axis.
            var placement = Matrix4x4.CreateScale(size) * Matrix4x4.CreateRotationX(fall * 0.9f) * Matrix4x4.CreateRotationY(yaw)
                * Matrix4x4.CreateTranslation(position.X, -fall * footprint * 3.2f, position.Y);
            // Part transform first, then placement, so each part moves with its prop; the result
            // goes into the part's bucket for the instanced submit in Render.
            foreach (var part in _propModels[(int)prop.Kind])
                _bucketMatrices[part.Bucket].Add(part.Local * placement);
        }
    }

    void QueueMaws(HollowCrownSimulation simulation, int localMawId, float alpha)
    {
        foreach (ref readonly var maw in simulation.Maws)
        {
            // Dead Maws and ids missing from the cache draw nothing.
            if (!maw.Alive || !TryMaw(maw.Id, alpha, out var p, out float r)) continue;
            bool local = maw.Id == localMawId;
            // The void is a disc of diameter 2r just above the ground; the rim sits at 0.03 and
            // the blessing ring at 0.05, so the three layers keep distinct heights.
            _scene.Submit(_art.Cylinder, _art.Hole, Matrix4x4.CreateScale(r * 2f, 0.02f, r * 2f) * Matrix4x4.CreateTranslation(p.X, 0.012f, p.Y));
            _scene.Submit(_art.Torus, _art.RimFor(maw.Id, local), Matrix4x4.CreateScale(r, 0.45f, r) * Matrix4x4.CreateTranslation(p.X, 0.03f, p.Y));
            if (maw.BlessingTicks > 0)
            {
                // Pulses between 1.07 and 1.17 times the rim radius, about twice a second.
                float pulse = 1.12f + 0.05f * MathF.Sin(_time * 12f);
                _scene.Submit(_art.Torus, _art.Gold, Matrix4x4.CreateScale(r * pulse, 0.3f, r * pulse) * Matrix4x4.CreateTranslation(p.X, 0.05f, p.Y));
            }
        }
    }

    void QueueFireRing(in SafeZoneState zone, float alpha)
    {
        if (!zone.IsActive) return;
        // Radius and centre are blended between ticks in the same way as the Maws.
        float radius = zone.PreviousRadius.ToFloat() + (zone.Radius.ToFloat() - zone.PreviousRadius.ToFloat()) * alpha;
        var center = Vector2.Lerp(new Vector2(zone.PreviousCenter.X.ToFloat(), zone.PreviousCenter.Y.ToFloat()),
            new Vector2(zone.Center.X.ToFloat(), zone.Center.Y.ToFloat()), alpha);
        // A ring this small, or fully closed, draws nothing.
        if (radius <= 0.05f) return;
        // About one segment per 1.6 units of circumference, kept within 12..360: radius 40 gives
        // 157, radius 1 gives 12 and radius 100 gives 360.
        int count = Math.Clamp((int)(MathF.Tau * radius / 1.6f), 12, 360);
        // Arc length of one segment, used to size the ash strips; at radius 40 with 157 segments
        // it is about 1.60.
        float segment = MathF.Tau * radius / count;
        (StandardMaterial Material, Mesh Mesh, Func<int, float, Matrix4x4> Local)[] layers =
        [
            (_art.PurgeAsh, _art.Plane, (i, a) => Matrix4x4.CreateScale(segment * 1.05f, 1f, 3.2f) * Matrix4x4.CreateTranslation(0, 0.006f, 1.6f)),
            (_art.PurgeFire, _art.Cone, (i, a) => Matrix4x4.CreateScale(0.9f, 1.5f + 0.5f * MathF.Sin(_time * 9f + i * 1.7f), 0.9f) * Matrix4x4.CreateTranslation(0, 0.8f, 0.3f)),
            (_art.PurgeFireCore, _art.Cone, (i, a) => Matrix4x4.CreateScale(0.45f, 0.8f + 0.3f * MathF.Sin(_time * 13f + i), 0.45f) * Matrix4x4.CreateTranslation(0, 0.42f, 0.3f)),
        ];
        // Each layer is one instanced submission: ash strips 5% wider than a segment so neighbours
        // overlap, a flickering flame cone, and a smaller, faster core; the per-index phase keeps
        // the flames out of step.
        foreach (var (material, mesh, local) in layers)
        {
            _scratch.Clear();
            for (int i = 0; i < count; i++)
            {
                float angle = i * MathF.Tau / count;
                var onRing = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                // Local +Z points outward, away from the safe circle.
                _scratch.Add(local(i, angle) * Matrix4x4.CreateRotationY(MathF.PI / 2f - angle) * Matrix4x4.CreateTranslation(onRing.X, 0, onRing.Y));
            }
            _scene.Submit(mesh, material, CollectionsMarshal.AsSpan(_scratch));
        }
        _scratch.Clear();
        // A stake every third segment, set half a step between flames and 1.2 units outside the
        // ring, leaning 0.3 radians.
        for (int i = 0; i < count; i += 3)
        {
            float angle = (i + 0.5f) * MathF.Tau / count;
            var onRing = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (radius + 1.2f);
            _scratch.Add(Matrix4x4.CreateScale(0.16f, 1.6f, 0.16f) * Matrix4x4.CreateRotationZ(0.3f) * Matrix4x4.CreateRotationY(-angle) * Matrix4x4.CreateTranslation(onRing.X, 0.6f, onRing.Y));
        }
        _scene.Submit(_art.Cylinder, _art.PurgeStake, CollectionsMarshal.AsSpan(_scratch));
    }

    void QueueBursts(float dt)
    {
        // Walks backwards so RemoveAt never shifts an unvisited burst into the current index.
        for (int i = _bursts.Count - 1; i >= 0; i--)
        {
            var burst = _bursts[i];
            burst.Age += dt;
            // Bursts age only while frames render, because this is the only place Age advances.
            if (burst.Age >= burst.Life) { _bursts.RemoveAt(i); continue; }
            // Normalised age t grows the scale from 0.3 to 1.3 times Size, thins the burst to zero
            // thickness and lifts it 1.5 units; a burst of Size 3.5 at t 0.5 has scale 2.8,
            // thickness 0.2 and lift 0.75.
            float t = burst.Age / burst.Life, s = burst.Size * (0.3f + t);
            _scene.Submit(_art.Torus, burst.Material, Matrix4x4.CreateScale(s, 0.4f * (1 - t), s) * Matrix4x4.CreateTranslation(burst.Position + new Vector3(0, t * 1.5f, 0)));
        }
    }

    void DrawMatchHud(HollowCrownSimulation simulation, in MawState local, bool localKnown, int localMawId, int width, int height, bool showHelp,
        bool forceCharging, string? statusText, string? reasonText, float alpha)
    {
        // Text scale follows window height in whole steps, never below 2: a height of 720 gives 3,
        // and 1080 gives 4 because 4.5 rounds to even.
        float s = MathF.Max(2f, MathF.Round(height / 240f));
        // One text line is eight scale units tall, and every HUD row is laid out in multiples of
        // it.
        float line = s * 8f;
        bool online = statusText is not null;

        foreach (ref readonly var maw in simulation.Maws)
        {
            if (!maw.Alive || !TryMaw(maw.Id, alpha, out var p, out float r)) continue;
            // The anchor sits just past the hole toward -Z, which is screen-up; points behind the
            // camera return null and are skipped.
            var screen = Project(new Vector3(p.X, 0.6f, p.Y - r * 1.15f), width, height);
            if (screen is not { } at) continue;
            string label = maw.Id == localMawId ? "YOU" : maw.Label ?? ("MAW " + maw.Id);
            // Name tags use one scale step less than the HUD, never below 1, centred horizontally
            // on the anchor.
            float ls = MathF.Max(1f, s - 1f);
            Text(label, at.X - DebugFont.Width(label, ls) * 0.5f, at.Y - ls * 5f, ls, maw.Id == localMawId ? GoldInk : Ink);
        }

        // The top bar, 3.2 lines tall, sits behind the mass, level, title, clock and alive count.
        Rect(0, 0, width, line * 3.2f, Panel);
        if (localKnown)
        {
            int level = local.Level;
            Text($"MASS {local.Mass}", s * 4, s * 4, s * 1.5f, Ink);
            Text($"LEVEL {level}/{HollowCrownBalance.MaxLevel}", s * 4, s * 4 + line * 1.5f, s, GoldInk);
            // At the top level there is no next threshold, so no bar is drawn.
            if (level < HollowCrownBalance.MaxLevel)
            {
                int from = HollowCrownBalance.GetLevel(level).MinimumMass, to = HollowCrownBalance.GetLevel(level + 1).MinimumMass;
                // The fraction of the way from this level's minimum mass to the next; thresholds
                // of 100 and 250 with mass 160 give 0.4. The Max(1, ...) guards against equal
                // thresholds.
                float fill = Math.Clamp((local.Mass - from) / (float)Math.Max(1, to - from), 0, 1);
                Rect(s * 4, s * 4 + line * 2.4f, s * 60, s * 2, new Color(1, 1, 1, 0.15f));
                Rect(s * 4, s * 4 + line * 2.4f, s * 60 * fill, s * 2, GoldInk);
            }
        }
        string title = statusText ?? "MAW ROYALE  -  ALDERMERE";
        Text(title, (width - DebugFont.Width(title, s)) * 0.5f, s * 4, s, Dim);
        // Time left until the finish tick, never negative.
        long left = Math.Max(0, HollowCrownSafeZone.FinishTick - simulation.TickIndex);
        string clock = Clock(left);
        Text(clock, (width - DebugFont.Width(clock, s * 1.5f)) * 0.5f, s * 4 + line, s * 1.5f, Ink);
        string alive = $"ALIVE {simulation.AliveMawCount}/{simulation.ParticipantCount}";
        Text(alive, width - s * 4 - DebugFont.Width(alive, s), s * 4, s, Ink);

        var ranking = Ranking(simulation);
        // Up to five leaders, right-aligned under the top bar; dead Maws are dimmed.
        for (int i = 0; i < ranking.Count && i < 5; i++)
        {
            var m = ranking[i];
            string row = $"{i + 1}. {(m.Id == localMawId ? "YOU" : m.Label ?? "MAW " + m.Id)}  {m.Mass}";
            Text(row, width - s * 4 - DebugFont.Width(row, s), line * 3.6f + i * line, s, m.Id == localMawId ? GoldInk : m.Alive ? Ink : Dim);
        }

        var zone = simulation.SafeZone;
        // The dormant countdown shows only in its last 20 seconds unless forceCharging is set;
        // phases not listed map to no text.
        string? zoneText = zone.Phase switch
        {
            SafeZonePhase.Dormant when forceCharging || zone.TicksRemaining <= 20 * HollowCrownBalance.TickRate => "THE KING'S PURGE KINDLES  " + Clock(zone.TicksRemaining),
            SafeZonePhase.Shrinking => "THE PURGE CLOSES IN  " + Clock(zone.TicksRemaining),
            SafeZonePhase.Holding => "THE PURGE HOLDS  " + Clock(zone.TicksRemaining),
            _ => null,
        };
        if (zoneText is not null && simulation.Status == MatchStatus.Active)
        {
            Text(zoneText, (width - DebugFont.Width(zoneText, s)) * 0.5f, line * 3.6f, s, zone.Phase == SafeZonePhase.Shrinking ? Danger : GoldInk);
            if (zone.Phase == SafeZonePhase.Dormant)
            {
                // The share of the dormant wait already elapsed, counted from tick 0: at tick 600
                // with 200 ticks left the bar is 0.75 full.
                float charge = simulation.TickIndex / (float)Math.Max(1, simulation.TickIndex + zone.TicksRemaining);
                Rect((width - s * 80) * 0.5f, line * 4.6f, s * 80, s, new Color(1, 1, 1, 0.15f));
                Rect((width - s * 80) * 0.5f, line * 4.6f, s * 80 * Math.Clamp(charge, 0, 1), s, Danger);
            }
        }
        if (localKnown && local.Alive && local.IsOutsideSafeZone && simulation.Status == MatchStatus.Active)
            Centered("YOU ARE BURNING  -  RETURN INSIDE THE FIRE RING", height * 0.72f, s * 1.2f, Danger, width);

        if (simulation.Status == MatchStatus.Complete)
        {
            // The panel height grows with up to eight ranking rows, plus room for the banner, a
            // gap and the reason line.
            Rect(0, height * 0.3f, width, line * (4.5f + Math.Min(ranking.Count, 8)), Panel);
            int winner = simulation.WinnerMawId;
            // A winner id that TryGetMaw cannot find falls through to the no-winner banner.
            string banner = winner == localMawId ? "YOU CLAIM THE HOLLOW CROWN"
                : simulation.TryGetMaw(winner, out var w) ? (w.Label ?? "MAW " + winner) + " CLAIMS THE HOLLOW CROWN" : "NO ONE CLAIMS THE CROWN";
            Centered(banner, height * 0.3f + line * 0.6f, s * 2, GoldInk, width);
            for (int i = 0; i < ranking.Count && i < 8; i++)
            {
                var m = ranking[i];
                string row = $"{i + 1}. {(m.Id == localMawId ? "YOU" : m.Label ?? "MAW " + m.Id)}   MASS {m.Mass}   SCORE {m.Score}";
                Centered(row, height * 0.3f + line * (2.6f + i), s, m.Id == localMawId ? GoldInk : Ink, width);
            }
            // Placed one line past the last shown row, 3 + min(count, 8) lines below the top of
            // the panel.
            Centered(reasonText ?? "PRESS R FOR ANOTHER MATCH", height * 0.3f + line * (3f + Math.Min(ranking.Count, 8)), s, Dim, width);
        }
        else if (localKnown && !local.Alive)
        {
            // Any positive swallower id means another Maw ate it; otherwise the Purge message is
            // shown.
            Centered(local.ConsumedByMawId > 0 ? "YOUR MAW WAS SWALLOWED" : "YOUR MAW BURNED IN THE PURGE", height * 0.3f, s * 2, Danger, width);
            Centered(reasonText ?? "SPECTATING  -  PRESS R TO RESTART", height * 0.3f + line * 2.2f, s, Ink, width);
        }

        if (showHelp)
        {
            // The two help lists differ only in their last line; the online list has no R restart.
            string[] help = online
                ? ["WASD / ARROWS / STICK / MOUSE / TOUCH  STEER", "SWALLOW WHAT FITS YOUR MOUTH TO GROW", "EAT MAWS 15% LIGHTER THAN YOU", "STAY INSIDE THE KING'S PURGE", "H HELP   ESC LEAVE"]
                : ["WASD / ARROWS / STICK / MOUSE / TOUCH  STEER", "SWALLOW WHAT FITS YOUR MOUTH TO GROW", "EAT MAWS 15% LIGHTER THAN YOU", "STAY INSIDE THE KING'S PURGE", "R RESTART   H HELP   ESC QUIT"];
            // Anchored to the bottom edge; the panel width is taken from the width of the first
            // line.
            float top = height - s * 4 - line * help.Length;
            Rect(0, top - s * 3, DebugFont.Width(help[0], s) + s * 10, line * help.Length + s * 6, Panel);
            for (int i = 0; i < help.Length; i++) Text(help[i], s * 4, top + i * line, s, i == help.Length - 1 ? GoldInk : Ink);
        }

        if (_touchActive)
        {
            // 24 dots on a 54-pixel circle around the touch origin mark the stick's range.
            for (int i = 0; i < 24; i++)
            {
                float angle = i * MathF.Tau / 24;
                var dot = _touchOrigin + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 54f;
                Rect(dot.X - 2, dot.Y - 2, 4, 4, new Color(1, 1, 1, 0.5f));
            }
            var knob = _touchCurrent - _touchOrigin;
            // The knob is clamped to that circle, so a drag 100 pixels to the right still draws it
            // 54 pixels right.
            if (knob.LengthSquared() > 54f * 54f) knob = Vector2.Normalize(knob) * 54f;
            Rect(_touchOrigin.X + knob.X - 14, _touchOrigin.Y + knob.Y - 14, 28, 28, new Color(0.5f, 0.12f, 0.88f, 0.8f));
        }
    }

    /// <summary>Maws in final order: mass, then the earliest last kill, then the lowest id.</summary>
    static List<MawState> Ranking(HollowCrownSimulation simulation)
    {
        // Sorts a copy, so the simulation's own order is untouched.
        var list = new List<MawState>(simulation.Maws.ToArray());
        // Heavier Maws come first; at equal mass the earlier last kill wins, and a negative
        // LastKillTick counts as long.MaxValue, so it sorts after every non-negative one. The id
        // breaks any remaining tie.
        list.Sort((x, y) => x.Mass != y.Mass ? y.Mass.CompareTo(x.Mass)
            : x.LastKillTick != y.LastKillTick ? (x.LastKillTick < 0 ? long.MaxValue : x.LastKillTick).CompareTo(y.LastKillTick < 0 ? long.MaxValue : y.LastKillTick)
            : x.Id.CompareTo(y.Id));
        return list;
    }

    static string Clock(long ticks)
    {
        // Rounds up to whole seconds, so a single tick left still reads 0:01 and only zero reads
        // 0:00; the result prints as m:ss.
        long seconds = (ticks + HollowCrownBalance.TickRate - 1) / HollowCrownBalance.TickRate;
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    Vector2? Project(Vector3 world, int width, int height)
    {
        var clip = Vector4.Transform(new Vector4(world, 1f), _viewProjection);
        // Points at or behind the camera have W near or below zero and cannot be placed on screen.
        if (clip.W <= 0.01f) return null;
        // The reverse of the mapping in DirectionFromPointer: device coordinates -1..1 to pixels,
        // with y flipped.
        return new Vector2((clip.X / clip.W + 1f) * 0.5f * width, (1f - clip.Y / clip.W) * 0.5f * height);
    }

    /// <summary>
    /// Simulation X/Y become world X/Z at the given height.
    /// </summary>
    static Vector3 World(FixVec2 position, float y) => new(position.X.ToFloat(), y, position.Y.ToFloat());

    void BeginHud(FrameRecorder recorder, in Matrix4x4 projection)
    {
        // LoadOp.Load keeps the scene image rendered earlier in the frame, so the HUD draws on top
        // of it.
        recorder.BeginRenderPass(new RenderPassDesc(new ColorAttachment(TextureId.None, LoadOp.Load, default)));
        _hud.Begin(recorder, projection);
    }

    void EndHud(FrameRecorder recorder)
    {
        _hud.End();
        recorder.EndRenderPass();
    }

    /// <summary>
    /// Uses the whole white texture, so the quad shows only the tint colour.
    /// </summary>
    void Rect(float x, float y, float w, float h, Color color) => _hud.Draw(_white, x, y, w, h, 0, 0, 1, 1, color);

    void Text(string text, float x, float y, float scale, Color color)
    {
        // Null or empty text draws nothing, which callers rely on for optional messages.
        if (string.IsNullOrEmpty(text)) return;
        // The shadow draws first, offset half a scale unit down and right, in black at 70% of the
        // text's alpha; both passes snap to whole pixels.
        DebugFont.Draw(_hud, _white, text, MathF.Round(x + scale * 0.5f), MathF.Round(y + scale * 0.5f), scale, new Color(0, 0, 0, 0.7f * color.A));
        DebugFont.Draw(_hud, _white, text, MathF.Round(x), MathF.Round(y), scale, color);
    }

    void Centered(string text, float y, float scale, Color color, int width) => Text(text, (width - DebugFont.Width(text, scale)) * 0.5f, y, scale, color);

    void Field(float x, float y, string value, bool focused)
    {
        Rect(x, y, 624, 72, focused ? GoldInk : Dim);
        Rect(x + 3, y + 3, 618, 66, new Color(0.02f, 0.015f, 0.03f));
        // The caret blinks once a second: it shows during the first half of each second of _time.
        bool caret = focused && (int)(_time * 2f) % 2 == 0;
        Text(value + (caret ? "_" : ""), x + 20, y + 24, 5, Ink);
    }

    void Button(float x, float y, float w, float h, string label, bool enabled, bool lit)
    {
        // Border colour is green when lit, gold when enabled and grey otherwise; the inner
        // rectangle leaves a 3-unit border.
        Rect(x, y, w, h, enabled ? (lit ? Good : GoldInk) : new Color(0.25f, 0.22f, 0.2f));
        Rect(x + 3, y + 3, w - 6, h - 6, enabled ? new Color(0.16f, 0.08f, 0.22f) : new Color(0.08f, 0.07f, 0.08f));
        // Centres the scale-4 label, allowing 20 units of height for it.
        Text(label, x + (w - DebugFont.Width(label, 4)) * 0.5f, y + (h - 20) * 0.5f, 4, enabled ? Ink : Dim);
    }

    int Bucket(Mesh mesh, StandardMaterial material)
    {
        // Linear search by mesh and material pair; a pair seen before reuses its bucket, so every
        // part that shares it draws in one instanced batch.
        int index = _buckets.IndexOf((mesh, material));
        if (index >= 0) return index;
        _buckets.Add((mesh, material));
        // Keeps each matrix list at the same index as its bucket.
        _bucketMatrices.Add(new List<Matrix4x4>());
        return _buckets.Count - 1;
    }

    /// <summary>Greybox models of the 20 prop kinds, in units of the kind's footprint radius (it stands on y = 0 and fits a unit circle).</summary>
    PropPart[][] BuildPropModels()
    {
        var a = _art;
        // Applies scale, then rotation about X, then about Z, then translation; each call
        // registers its bucket as a side effect.
        PropPart P(Mesh mesh, StandardMaterial material, float x, float y, float z, float sx, float sy, float sz, float rx = 0, float rz = 0) =>
            new(Bucket(mesh, material), Matrix4x4.CreateScale(sx, sy, sz) * Matrix4x4.CreateRotationX(rx) * Matrix4x4.CreateRotationZ(rz) * Matrix4x4.CreateTranslation(x, y, z));
        // Four copies mirrored to (±x, y, ±z), used for legs or wheels.
        PropPart[] Legs(StandardMaterial material, float x, float y, float z, float width, float length, float rx = 0) =>
            [P(a.Cylinder, material, x, y, z, width, length, width, rx), P(a.Cylinder, material, -x, y, z, width, length, width, rx),
             P(a.Cylinder, material, x, y, -z, width, length, width, rx), P(a.Cylinder, material, -x, y, -z, width, length, width, rx)];
        // A quarter turn, used to lay cylinders and tori on their sides.
        const float Q = MathF.PI / 2f;
        // QueueProps indexes this array by prop kind and enumerates the entry without a null
        // check.
        var models = new PropPart[20][];
        models[(int)PropKind.Apple] = [P(a.Sphere, a.Apple, 0, 0.85f, 0, 1.8f, 1.7f, 1.8f), P(a.Cylinder, a.WoodDark, 0, 1.8f, 0, 0.12f, 0.4f, 0.12f), P(a.Sphere, a.Leaf, 0.25f, 1.9f, 0, 0.5f, 0.1f, 0.3f)];
        models[(int)PropKind.Mug] = [P(a.Cylinder, a.Wood, 0, 0.9f, 0, 1.5f, 1.8f, 1.5f), P(a.Cylinder, a.Iron, 0, 1.5f, 0, 1.56f, 0.2f, 1.56f), P(a.Torus, a.Wood, 0.85f, 0.9f, 0, 0.45f, 0.45f, 0.45f, rx: Q)];
        models[(int)PropKind.Bucket] = [P(a.Cylinder, a.Wood, 0, 0.7f, 0, 1.7f, 1.4f, 1.7f), P(a.Torus, a.Iron, 0, 1.35f, 0, 0.95f, 0.6f, 0.95f), P(a.Torus, a.Iron, 0, 1.4f, 0, 0.9f, 0.9f, 0.9f, rx: Q)];
        models[(int)PropKind.Chicken] = [P(a.Sphere, a.Wool, 0, 0.9f, 0, 1.4f, 1.2f, 1.7f), P(a.Sphere, a.Wool, 0, 1.7f, 0.7f, 0.7f, 0.7f, 0.7f), P(a.Sphere, a.Apple, 0, 2.1f, 0.7f, 0.2f, 0.3f, 0.3f),
            P(a.Cone, a.Gold, 0, 1.65f, 1.15f, 0.25f, 0.4f, 0.25f, rx: Q), P(a.Cylinder, a.Gold, 0.3f, 0.3f, 0, 0.12f, 0.6f, 0.12f), P(a.Cylinder, a.Gold, -0.3f, 0.3f, 0, 0.12f, 0.6f, 0.12f)];
        models[(int)PropKind.HayBundle] = [P(a.Cylinder, a.Hay, 0, 0.75f, 0, 1.5f, 1.9f, 1.5f, rz: Q), P(a.Cylinder, a.WoodDark, 0.5f, 0.75f, 0, 1.56f, 0.15f, 1.56f, rz: Q), P(a.Cylinder, a.WoodDark, -0.5f, 0.75f, 0, 1.56f, 0.15f, 1.56f, rz: Q)];
        models[(int)PropKind.Barrel] = [P(a.Cylinder, a.Wood, 0, 1.1f, 0, 1.8f, 2.2f, 1.8f), P(a.Torus, a.Iron, 0, 0.35f, 0, 0.98f, 0.5f, 0.98f), P(a.Torus, a.Iron, 0, 1.85f, 0, 0.98f, 0.5f, 0.98f), P(a.Cylinder, a.WoodDark, 0, 2.2f, 0, 1.6f, 0.06f, 1.6f)];
        models[(int)PropKind.FenceSegment] = [P(a.Cube, a.WoodDark, 0.85f, 0.8f, 0, 0.25f, 1.6f, 0.25f), P(a.Cube, a.WoodDark, -0.85f, 0.8f, 0, 0.25f, 1.6f, 0.25f), P(a.Cube, a.Wood, 0, 0.55f, 0, 2f, 0.18f, 0.12f), P(a.Cube, a.Wood, 0, 1.2f, 0, 2f, 0.18f, 0.12f)];
        // The .. spread splices the four parts from Legs into the part list.
        models[(int)PropKind.Sheep] = [P(a.Sphere, a.Wool, 0, 1.0f, 0, 1.3f, 1.1f, 1.9f), P(a.Sphere, a.WoodDark, 0, 1.35f, 1.0f, 0.55f, 0.6f, 0.65f), .. Legs(a.WoodDark, 0.35f, 0.35f, 0.5f, 0.18f, 0.7f)];
        models[(int)PropKind.Peasant] = [P(a.Capsule, a.ClothCream, 0, 1.0f, 0, 0.9f, 0.6f, 0.9f), P(a.Sphere, a.Skin, 0, 1.9f, 0, 0.6f, 0.6f, 0.6f), P(a.Cone, a.Hay, 0, 2.3f, 0, 0.9f, 0.4f, 0.9f)];
        models[(int)PropKind.Guard] = [P(a.Capsule, a.ClothBlue, 0, 1.0f, 0, 0.9f, 0.6f, 0.9f), P(a.Sphere, a.Skin, 0, 1.9f, 0, 0.6f, 0.6f, 0.6f), P(a.Sphere, a.Iron, 0, 2.05f, 0, 0.65f, 0.45f, 0.65f),
            P(a.Cylinder, a.WoodDark, 0.6f, 1.4f, 0, 0.08f, 2.8f, 0.08f), P(a.Cone, a.Iron, 0.6f, 2.95f, 0, 0.16f, 0.35f, 0.16f)];
        models[(int)PropKind.MarketStall] = [P(a.Cube, a.Wood, 0, 0.4f, 0, 1.6f, 0.8f, 0.9f), P(a.Cube, a.ClothRed, 0, 1.85f, 0, 1.8f, 0.08f, 1.2f, rx: -0.18f), .. Legs(a.WoodDark, 0.75f, 0.9f, 0.4f, 0.1f, 1.8f),
            P(a.Sphere, a.Apple, -0.4f, 0.9f, 0, 0.25f, 0.25f, 0.25f), P(a.Sphere, a.Apple, 0, 0.9f, 0.1f, 0.25f, 0.25f, 0.25f), P(a.Cylinder, a.Hay, 0.45f, 0.9f, 0, 0.3f, 0.2f, 0.3f)];
        models[(int)PropKind.Cart] = [P(a.Cube, a.Wood, 0, 0.7f, 0, 1.4f, 0.5f, 0.9f), P(a.Cylinder, a.WoodDark, 0, 0.4f, 0.5f, 0.8f, 0.12f, 0.8f, rx: Q), P(a.Cylinder, a.WoodDark, 0, 0.4f, -0.5f, 0.8f, 0.12f, 0.8f, rx: Q),
            P(a.Cube, a.WoodDark, 1.1f, 0.6f, 0.3f, 0.9f, 0.08f, 0.08f), P(a.Cube, a.WoodDark, 1.1f, 0.6f, -0.3f, 0.9f, 0.08f, 0.08f)];
        models[(int)PropKind.Horse] = [P(a.Capsule, a.Wood, 0, 1.2f, 0, 0.55f, 0.6f, 0.55f, rz: Q), P(a.Cube, a.Wood, 0.7f, 1.6f, 0, 0.3f, 0.7f, 0.3f, rz: -0.5f), P(a.Cube, a.Wood, 0.95f, 1.95f, 0, 0.5f, 0.25f, 0.25f),
            P(a.Cube, a.WoodDark, 0.62f, 1.78f, 0, 0.1f, 0.5f, 0.12f, rz: -0.5f), .. Legs(a.WoodDark, 0.45f, 0.5f, 0.2f, 0.15f, 1f)];
        models[(int)PropKind.Tent] = [P(a.Cone, a.ClothCream, 0, 0.9f, 0, 2f, 1.8f, 2f), P(a.Cylinder, a.WoodDark, 0, 1.1f, 0, 0.06f, 2.2f, 0.06f), P(a.Cube, a.ClothRed, 0.15f, 2.1f, 0, 0.3f, 0.18f, 0.02f)];
        models[(int)PropKind.Well] = [P(a.Cylinder, a.Stone, 0, 0.35f, 0, 1.6f, 0.7f, 1.6f), P(a.Cylinder, a.Hole, 0, 0.71f, 0, 1.3f, 0.02f, 1.3f), P(a.Cube, a.WoodDark, 0.7f, 1.0f, 0, 0.12f, 1.3f, 0.12f),
            P(a.Cube, a.WoodDark, -0.7f, 1.0f, 0, 0.12f, 1.3f, 0.12f), P(a.Cone, a.Thatch, 0, 1.9f, 0, 2f, 0.6f, 2f), P(a.Cylinder, a.Wood, 0, 1.1f, 0, 0.3f, 0.3f, 0.3f)];
        models[(int)PropKind.Cottage] = [P(a.Cube, a.ClothCream, 0, 0.55f, 0, 1.6f, 1.1f, 1.2f), P(a.Cube, a.Thatch, 0, 1.38f, 0.33f, 1.8f, 0.1f, 0.9f, rx: 0.6f), P(a.Cube, a.Thatch, 0, 1.38f, -0.33f, 1.8f, 0.1f, 0.9f, rx: -0.6f),
            P(a.Cube, a.WoodDark, 0, 0.3f, 0.61f, 0.3f, 0.6f, 0.02f), P(a.Cube, a.StoneDark, 0.5f, 1.6f, 0, 0.2f, 0.6f, 0.2f)];
        // Six rungs, each 0.4 higher and 0.1 further back than the last, following the leaning
        // rails.
        models[(int)PropKind.SiegeLadder] = [P(a.Cube, a.WoodDark, 0, 0.1f, 0, 1.2f, 0.2f, 1.4f), P(a.Cube, a.Wood, 0.4f, 1.3f, 0, 0.1f, 2.6f, 0.1f, rx: -0.25f), P(a.Cube, a.Wood, -0.4f, 1.3f, 0, 0.1f, 2.6f, 0.1f, rx: -0.25f),
            .. Enumerable.Range(0, 6).Select(i => P(a.Cube, a.WoodDark, 0, 0.35f + i * 0.4f, -0.09f - i * 0.1f, 0.8f, 0.07f, 0.07f))];
        // Legs reused as wheels: wide, thin cylinders turned a quarter turn about X.
        models[(int)PropKind.Wagon] = [P(a.Cube, a.Wood, 0, 0.75f, 0, 1.8f, 0.5f, 1.0f), P(a.Cylinder, a.ClothCream, 0, 1.05f, 0, 1.0f, 1.7f, 1.0f, rz: Q),
            .. Legs(a.WoodDark, 0.6f, 0.35f, 0.55f, 0.7f, 0.1f, Q)];
        models[(int)PropKind.Longhouse] = [P(a.Cube, a.Wood, 0, 0.5f, 0, 2f, 1f, 1f), P(a.Cube, a.Thatch, 0, 1.2f, 0.27f, 2.1f, 0.1f, 0.75f, rx: 0.7f), P(a.Cube, a.Thatch, 0, 1.2f, -0.27f, 2.1f, 0.1f, 0.75f, rx: -0.7f),
            P(a.Cube, a.WoodDark, 1.01f, 0.35f, 0, 0.02f, 0.7f, 0.3f), P(a.Cylinder, a.WoodDark, 0.95f, 1.55f, 0, 0.08f, 0.5f, 0.08f)];
        models[(int)PropKind.Cathedral] = [P(a.Cube, a.Stone, 0, 0.6f, 0.25f, 1.1f, 1.2f, 1.5f), P(a.Cube, a.StoneDark, 0, 1.4f, 0.45f, 1.2f, 0.1f, 0.8f, rx: 0.75f), P(a.Cube, a.StoneDark, 0, 1.4f, 0.05f, 1.2f, 0.1f, 0.8f, rx: -0.75f),
            P(a.Cube, a.Stone, 0, 1.2f, -0.75f, 0.7f, 2.4f, 0.7f), P(a.Cone, a.StoneDark, 0, 2.95f, -0.75f, 0.8f, 1.1f, 0.8f), P(a.Sphere, a.Gold, 0, 3.6f, -0.75f, 0.2f, 0.2f, 0.2f),
            P(a.Cube, a.ClothBlue, 0.56f, 0.75f, 0.25f, 0.02f, 0.5f, 0.25f), P(a.Cube, a.ClothBlue, -0.56f, 0.75f, 0.25f, 0.02f, 0.5f, 0.25f)];
        return models;
    }
}
