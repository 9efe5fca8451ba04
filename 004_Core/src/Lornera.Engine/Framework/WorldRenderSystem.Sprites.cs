/*
 * Draws the world's 2D sprites. Each SubmitSprites call first reads the first active ambient light
 * and every active point light into a list, then collects the visible sprites and sorts them into
 * draw order. For each sprite it resolves a sheet and a texture through per-asset caches, advances
 * the sprite's animation and takes the frame's UV rectangle and size. It then queues one lit,
 * tinted quad into the batch. The caches persist across calls, so a missing asset is read only
 * once; ReleaseSpriteResources empties them and destroys every texture except the shared white
 * placeholder.
 */
using System.Numerics;
using Lornera.Engine.Assets;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Animation;
using Lornera.Engine.Scene.Render2D;

namespace Lornera.Engine.Framework;

// 2D path of the world render system: sprite renderers lit by the 2D ambient and point lights.
public sealed partial class WorldRenderSystem
{
    /// <summary>
    /// Keyed by asset path; an asset that failed to load maps to the white placeholder with size
    /// 1×1.
    /// </summary>
    readonly Dictionary<string, (TextureId Texture, int Width, int Height)> _spriteTextures = new(StringComparer.Ordinal);
    /// <summary>
    /// A null value records a sheet that is missing or could not be parsed, so it is not read
    /// again.
    /// </summary>
    readonly Dictionary<string, SpriteSheet?> _spriteSheets = new(StringComparer.Ordinal);
    /// <summary>
    /// Stores the sheet instance and animation name each animator was built for, so a change to
    /// either rebuilds it.
    /// </summary>
    readonly Dictionary<SpriteRendererComponent, (SpriteSheet Sheet, string Animation, SpriteAnimator Animator)> _spriteAnimators = [];
    /// <summary>
    /// Scratch lists are reused and refilled at the start of every SubmitSprites call; Light2DAt
    /// reads the light list filled by the current call.
    /// </summary>
    readonly List<PointLight2D> _lights2D = new();
    readonly List<SpriteRendererComponent> _spriteOrder = new();
    /// <summary>
    /// Created lazily the first time any asset falls back; the default value is not valid.
    /// </summary>
    TextureId _whiteTexture;

    /// <summary>
    /// Queues every active sprite renderer into <paramref name="batch"/> (opened on a world-space
    /// view, Y up), ordered by sorting layer, order in layer and then by height, tinted by the
    /// world's 2D light at the sprite; playing sheet animations advance by <paramref name="dt"/>.
    /// </summary>
    public void SubmitSprites(World world, SpriteBatcher batch, float dt, double timeSeconds)
    {
        ThrowIfDisposed();
        ThrowIfAssetSourceOperationInProgress("submit sprites");
        var ambient = new Color(1f, 1f, 1f);
        float ambientIntensity = 1f;
        // Only the first active ambient counts; with none, white at intensity 1 leaves the tints
        // unchanged.
        foreach (var a in world.Query<Ambient2DComponent>())
            if (a.ActiveInHierarchy) { ambient = a.Color; ambientIntensity = a.Intensity; break; }
        _lights2D.Clear();
        foreach (var l in world.Query<PointLight2DComponent>())
        {
            if (!l.ActiveInHierarchy) continue;
            // Z is dropped: lights and sprites meet in the XY plane.
            var p = l.Entity!.Node.WorldPosition;
            _lights2D.Add(new PointLight2D(new Vector2(p.X, p.Y), l.Radius, l.Color, l.Intensity,
                l.FalloffExponent, l.FlickerAmount, l.FlickerFrequency, l.FlickerPhase));
        }

        _spriteOrder.Clear();
        foreach (var s in world.Query<SpriteRendererComponent>())
            if (s.ActiveInHierarchy && s.Visible) _spriteOrder.Add(s);
        // Example with equal layer and order: A at y 5 and B at y 2 compare as B before A in
        // reverse, so A draws first and B overlaps it.
        _spriteOrder.Sort(static (a, b) =>
        {
            int c = a.SortingLayer.CompareTo(b.SortingLayer);
            if (c != 0) return c;
            c = a.OrderInLayer.CompareTo(b.OrderInLayer);
            // Lower sprites stand in front: draw the higher ones first.
            return c != 0 ? c : (b.Entity!.Node.WorldPosition.Y + b.YSortOffset).CompareTo(a.Entity!.Node.WorldPosition.Y + a.YSortOffset);
        });

        foreach (var sprite in _spriteOrder)
        {
            var sheet = string.IsNullOrEmpty(sprite.SpriteSheetAsset) ? null : GetSpriteSheet(sprite.SpriteSheetAsset);
            // An explicit TextureAsset wins; the sheet's image is used only when TextureAsset is
            // empty.
            string textureAsset = sprite.TextureAsset.Length == 0 && sheet is not null ? sheet.Image : sprite.TextureAsset;
            var (texture, textureWidth, textureHeight) = GetSpriteTexture(textureAsset);
            // Advancing before the frame is read lets this draw show the updated frame.
            if (sheet is not null) AdvanceSpriteAnimation(sprite, sheet, dt);

            // Without a usable sheet the whole texture is drawn at its pixel size, which is 1×1
            // for the placeholder.
            float u0 = 0f, v0 = 0f, u1 = 1f, v1 = 1f, sourceW = textureWidth, sourceH = textureHeight, pivotX = sprite.PivotX, pivotY = sprite.PivotY;
            if (sheet is not null && sheet.FrameCount > 0)
            {
                // Out-of-range frames still draw: Frame 9 on a 4-frame sheet draws frame 3.
                int frame = Math.Clamp(sprite.Frame, 0, sheet.FrameCount - 1);
                (u0, v0, u1, v1) = sheet.Uv(frame);
                sourceW = sheet.Frames[frame].W;
                sourceH = sheet.Frames[frame].H;
                // The sheet pivot is in pixels and becomes a fraction of the frame: (16, 32) on a
                // 32×32 frame gives (0.5, 1).
                if (sprite.UseSheetPivot && sheet.Pivot is { } pivot && sourceW > 0 && sourceH > 0)
                    (pivotX, pivotY) = (pivot.X / sourceW, pivot.Y / sourceH);
            }
            // A size of zero or less falls back to the source pixels.
            float width = sprite.Width > 0f ? sprite.Width : sourceW;
            float height = sprite.Height > 0f ? sprite.Height : sourceH;
            // Swapping UVs mirrors the image in place without moving the quad.
            if (sprite.FlipX) (u0, u1) = (u1, u0);
            if (sprite.FlipY) (v0, v1) = (v1, v0);

            var position = sprite.Entity!.Node.WorldPosition;
            var light = Light2DAt(new Vector2(position.X, position.Y), ambient, ambientIntensity, timeSeconds);
            // Light scales RGB only, and it is not clamped here, so overlapping lights can push a
            // channel above the sprite's tint.
            var tint = new Color(sprite.Tint.R * light.X, sprite.Tint.G * light.Y, sprite.Tint.B * light.Z, sprite.Tint.A);
            // World space is Y up: the quad's top edge sits above the pivot and its height runs downward.
            float left = position.X - pivotX * width, top = position.Y + pivotY * height;
            batch.Draw(texture, left, top, width, -height, u0, v0, u1, v1, tint);
        }
    }

    /// <summary>Ambient plus every point light's falloff (1 - d/r)^exponent at <paramref name="point"/>.</summary>
    private Vector3 Light2DAt(Vector2 point, Color ambient, float ambientIntensity, double timeSeconds)
    {
        // Ambient is the base level at every point, even outside all lights.
        var sum = new Vector3(ambient.R, ambient.G, ambient.B) * ambientIntensity;
        foreach (var light in _lights2D)
        {
            float distance = Vector2.Distance(point, light.Position);
            // Points at or beyond the radius get nothing. Example: distance 2, radius 4 and
            // exponent 2 give (0.5)² = 0.25.
            if (distance >= light.Radius) continue;
            float falloff = MathF.Pow(1f - distance / light.Radius, light.FalloffExponent);
            sum += new Vector3(light.Color.R, light.Color.G, light.Color.B) * (light.Intensity * light.FlickerAt(timeSeconds) * falloff);
        }
        return sum;
    }

    private void AdvanceSpriteAnimation(SpriteRendererComponent sprite, SpriteSheet sheet, float dt)
    {
        // A stopped sprite or an empty animation name keeps whatever Frame already holds.
        if (!sprite.Playing || sprite.Animation.Length == 0) return;
        // A different sheet instance or a changed animation name restarts the clip from a new
        // animator.
        if (!_spriteAnimators.TryGetValue(sprite, out var state) || !ReferenceEquals(state.Sheet, sheet) || state.Animation != sprite.Animation)
        {
            // Names match case-insensitively and the first match wins; with no match nothing is
            // stored and the frame is left alone.
            var clip = sheet.ToAnimations().FirstOrDefault(a => string.Equals(a.Name, sprite.Animation, StringComparison.OrdinalIgnoreCase));
            if (clip is null) return;
            var animator = new SpriteAnimator();
            animator.Play(clip);
            _spriteAnimators[sprite] = state = (sheet, sprite.Animation, animator);
        }
        // Speed is applied every update, so a change takes effect on the next frame.
        state.Animator.Speed = sprite.AnimationSpeed;
        state.Animator.Update(dt);
        sprite.Frame = state.Animator.CurrentFrame;
    }

    private SpriteSheet? GetSpriteSheet(string asset)
    {
        // Cached nulls return here too, so failed sheets are not retried.
        if (_spriteSheets.TryGetValue(asset, out var sheet)) return sheet;
        try
        {
            var bytes = ReadOptionalAssetBytes(asset);
            sheet = bytes is null ? null : SpriteSheet.Parse(RuntimeAssetText.Decode(bytes));
        }
        catch (Exception error) when (IsRetainableModelLoadFailure(error)) { sheet = null; }
        _spriteSheets[asset] = sheet;
        return sheet;
    }

    /// <summary>
    /// The uploaded image of a sprite; a blank white 1×1 placeholder when it is missing or unreadable,
    /// kept for the asset like a loaded image so it is not read again every frame.
    /// </summary>
    internal (TextureId Texture, int Width, int Height) GetSpriteTexture(string asset)
    {
        // An empty asset name skips the cache and always gets the placeholder.
        if (asset.Length != 0 && _spriteTextures.TryGetValue(asset, out var cached)) return cached;
        if (asset.Length != 0)
        {
            try
            {
                var bytes = ReadOptionalAssetBytes(asset);
                if (bytes is not null)
                {
                    var image = ImageTextureHandler.DecodeRgba(bytes, asset);
                    // Images upload as sRGB; the placeholder uses plain Unorm, since white is the
                    // same in both.
                    var texture = _device.CreateTexture(new TextureDesc(image.Width, image.Height, TextureFormat.Rgba8UnormSrgb, 1, false, image.Rgba, asset));
                    return _spriteTextures[asset] = (texture, image.Width, image.Height);
                }
            }
            catch (Exception error) when (IsRetainableModelLoadFailure(error)) { }
        }
        if (!_whiteTexture.IsValid)
            _whiteTexture = _device.CreateTexture(new TextureDesc(1, 1, TextureFormat.Rgba8Unorm, 1, false, new byte[] { 255, 255, 255, 255 }, "sprite.white"));
        // A failed asset caches the placeholder so it is not reread; the empty name is never
        // cached.
        if (asset.Length != 0) _spriteTextures[asset] = (_whiteTexture, 1, 1);
        return (_whiteTexture, 1, 1);
    }

    /// <summary>Destroys the uploaded sprite images and forgets the parsed sheets.</summary>
    private void ReleaseSpriteResources(List<Exception> failures)
    {
        foreach (var (texture, _, _) in _spriteTextures.Values)
        {
            if (texture == _whiteTexture) continue;                 // the shared placeholder lives until Dispose
            try { _device.DestroyTexture(texture); }
            catch (Exception ex) { failures.Add(ex); }
        }
        _spriteTextures.Clear();
        _spriteSheets.Clear();
        // Animators are cleared with the sheets they refer to.
        _spriteAnimators.Clear();
    }
}
