using System;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

/// <summary>
/// The application's render path for a world: the scene seen by its active camera (meshes, terrain,
/// particles through the clustered renderer, then sprites), and the world HUD drawn over the frame.
/// Everything is created on first need, so a world without a camera or HUD costs nothing.
/// </summary>
internal sealed class WorldFrameRenderer : IDisposable
{
    private readonly IGraphicsDevice _device;
    private ClusteredForwardRenderer? _scene;
    private SpriteBatcher? _sprites;
    private SpriteBatcher? _hud;
    private TextureId _white;
    private Camera? _camera;
    private double _time;

    public WorldFrameRenderer(IGraphicsDevice device)
    {
        _device = device;
        WorldRender = new WorldRenderSystem(device);
    }

    public IGraphicsDevice Device => _device;
    public WorldRenderSystem WorldRender { get; }

    /// <summary>Draws <paramref name="world"/> through its highest-priority active camera; nothing when it has none.</summary>
    public void RenderWorld(World world, in RenderContext ctx)
    {
        var camera = SceneCameraResolver.ResolveMainCamera(world, _camera);
        if (camera is null) return;
        _camera = camera;
        float dt = (float)ctx.FrameSeconds;
        _time += ctx.FrameSeconds;
        camera.UpdateMono(Math.Max(1, ctx.SurfaceWidth), Math.Max(1, ctx.SurfaceHeight));

        var scene = _scene ??= new ClusteredForwardRenderer(_device);
        WorldRender.UpdateBoneAttachments(world);
        WorldRender.DrainPreloads(world);
        WorldRender.UpdateParticles(world, dt);
        scene.Camera = camera;
        WorldRender.ApplyLights(world, scene);
        WorldRender.ApplyRenderSettings(world, scene);
        scene.BeginFrame(ctx.Recorder, ctx.SurfaceWidth, ctx.SurfaceHeight);
        try
        {
            WorldRender.SubmitMeshes(world, scene, camera.GetFrustum());
            WorldRender.SubmitParticlesTo(world, scene);
        }
        finally { scene.EndFrame(); }

        var sprites = _sprites ??= new SpriteBatcher(_device);
        ctx.Recorder.BeginRenderPass(new RenderPassDesc(new ColorAttachment(TextureId.None, LoadOp.Load, default)));
        sprites.Begin(ctx.Recorder, camera.Views[0].ViewProjection);
        WorldRender.SubmitSprites(world, sprites, dt, _time);
        sprites.End();
        ctx.Recorder.EndRenderPass();
    }

    /// <summary>Draws the HUD commands in surface pixels (Y down) over whatever the frame holds.</summary>
    public void DrawHud(Hud2D hud, in RenderContext ctx)
    {
        if (hud.Commands.Count == 0) return;
        var batch = _hud ??= new SpriteBatcher(_device);
        if (!_white.IsValid)
            _white = _device.CreateTexture(new TextureDesc(1, 1, TextureFormat.Rgba8Unorm, 1, false, new byte[] { 255, 255, 255, 255 }, "hud.white"));
        ctx.Recorder.BeginRenderPass(new RenderPassDesc(new ColorAttachment(TextureId.None, LoadOp.Load, default)));
        batch.Begin(ctx.Recorder, Matrix4x4.CreateOrthographicOffCenter(0f, Math.Max(1, ctx.SurfaceWidth), Math.Max(1, ctx.SurfaceHeight), 0f, -1f, 1f));
        foreach (var command in hud.Commands)
        {
            if (command.IsText) DrawText(batch, command);
            // An image's asset has no texture here: it is drawn as its tinted rectangle, a blank placeholder.
            else DrawRect(batch, command);
        }
        batch.End();
        ctx.Recorder.EndRenderPass();
    }

    private void DrawRect(SpriteBatcher batch, in HudCommand command)
    {
        var rect = new UiRect(command.X, command.Y, command.W, command.H);
        if (command.HasClip) rect = rect.Intersect(new UiRect(command.ClipX, command.ClipY, command.ClipW, command.ClipH));
        if (rect.Width > 0f && rect.Height > 0f) batch.Draw(_white, rect.X, rect.Y, rect.Width, rect.Height, 0f, 0f, 1f, 1f, command.Color);
    }

    /// <summary>Lines of the debug font, aligned in the command's rectangle (or at its point for a plain label).</summary>
    private void DrawText(SpriteBatcher batch, in HudCommand command)
    {
        if (string.IsNullOrEmpty(command.Text)) return;
        float scale = Math.Max(1f, command.PixelHeight) / DebugFont.GlyphHeight;
        float lineHeight = (DebugFont.GlyphHeight + 2) * scale;
        var lines = command.Text.Split('\n');
        int count = command.MaxLines > 0 ? Math.Min(command.MaxLines, lines.Length) : lines.Length;
        float y = command.Y;
        if (command.H > 0f)
            y += command.VerticalAlign switch
            {
                TextVerticalAlignment.Center => (command.H - count * lineHeight) * 0.5f,
                TextVerticalAlignment.Bottom => command.H - count * lineHeight,
                _ => 0f,
            };
        for (int i = 0; i < count; i++, y += lineHeight)
        {
            float width = DebugFont.Width(lines[i], scale);
            float x = command.Align switch
            {
                HudAlign.Center => command.W > 0f ? command.X + (command.W - width) * 0.5f : command.X - width * 0.5f,
                HudAlign.Right => command.W > 0f ? command.X + command.W - width : command.X - width,
                _ => command.X,
            };
            if (command.HasClip && (y < command.ClipY || y + lineHeight > command.ClipY + command.ClipH)) continue;
            DebugFont.Draw(batch, _white, lines[i], x, y, scale, command.Color);
        }
    }

    public void Dispose()
    {
        WorldRender.Dispose();
        _scene?.Dispose();
        _sprites?.Dispose();
        _hud?.Dispose();
        if (_white.IsValid) _device.DestroyTexture(_white);
    }
}
