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
            else if (command.IsImage) DrawImage(batch, command);
            else DrawRect(batch, command);
        }
        batch.End();
        ctx.Recorder.EndRenderPass();
    }

    private void DrawRect(SpriteBatcher batch, in HudCommand command)
        => DrawQuad(batch, command, _white, new UiRect(command.X, command.Y, command.W, command.H), 0f, 0f, 1f, 1f);

    /// <summary>The image's texture from the sprite cache, fitted centred when it keeps its aspect, in nine slices (borders in source pixels times BorderScale; none when zero).</summary>
    private void DrawImage(SpriteBatcher batch, in HudCommand command)
    {
        var (texture, width, height) = WorldRender.GetSpriteTexture(command.ImageAsset!);
        var rect = new UiRect(command.X, command.Y, command.W, command.H);
        if (command.PreserveAspect)
        {
            float fit = MathF.Min(rect.Width / width, rect.Height / height);
            rect = new UiRect(rect.X + (rect.Width - width * fit) * 0.5f, rect.Y + (rect.Height - height * fit) * 0.5f, width * fit, height * fit);
        }
        float s = command.BorderScale;
        Span<float> xs = stackalloc float[] { rect.X, rect.X + command.BorderLeft * s, rect.Right - command.BorderRight * s, rect.Right };
        Span<float> ys = stackalloc float[] { rect.Y, rect.Y + command.BorderTop * s, rect.Bottom - command.BorderBottom * s, rect.Bottom };
        Span<float> us = stackalloc float[] { 0f, command.BorderLeft / width, 1f - command.BorderRight / width, 1f };
        Span<float> vs = stackalloc float[] { 0f, command.BorderTop / height, 1f - command.BorderBottom / height, 1f };
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                DrawQuad(batch, command, texture, new UiRect(xs[column], ys[row], xs[column + 1] - xs[column], ys[row + 1] - ys[row]),
                    us[column], vs[row], us[column + 1], vs[row + 1]);
    }

    /// <summary>The part of a texture between the UVs over <paramref name="rect"/>, tinted and cut to the command's clip (its UVs cut alike).</summary>
    private static void DrawQuad(SpriteBatcher batch, in HudCommand command, TextureId texture, UiRect rect, float u0, float v0, float u1, float v1)
    {
        var shown = command.HasClip ? rect.Intersect(new UiRect(command.ClipX, command.ClipY, command.ClipW, command.ClipH)) : rect;
        if (shown.Width <= 0f || shown.Height <= 0f) return;
        float du = (u1 - u0) / rect.Width, dv = (v1 - v0) / rect.Height;
        batch.Draw(texture, shown.X, shown.Y, shown.Width, shown.Height, u0 + (shown.X - rect.X) * du, v0 + (shown.Y - rect.Y) * dv,
            u0 + (shown.Right - rect.X) * du, v0 + (shown.Bottom - rect.Y) * dv, command.Color);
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
