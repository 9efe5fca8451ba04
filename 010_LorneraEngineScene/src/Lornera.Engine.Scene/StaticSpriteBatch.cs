using System;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>A renderer-specific retained sprite geometry.</summary>
internal sealed class StaticSpriteBatch : IDisposable
{
    /// <summary>
    /// The batcher that created this geometry; ValidateOwner compares against it and Dispose
    /// unregisters from it.
    /// </summary>
    private readonly SpriteBatcher _owner;
    private readonly IGraphicsDevice _device;
    private bool _disposed;

    /// <summary>Gets the render texture.</summary>
    internal TextureId Texture { get; }

    /// <summary>Gets the retained vertex buffer.</summary>
    internal BufferId Buffer { get; }

    /// <summary>Gets the number of sprites in the batch.</summary>
    internal int SpriteCount { get; }

    /// <summary>Initializes a static sprite batch.</summary>
    internal StaticSpriteBatch(
        SpriteBatcher owner,
        IGraphicsDevice device,
        TextureId texture,
        BufferId buffer,
        int spriteCount)
    {
        _owner = owner;
        _device = device;

        Texture = texture;
        Buffer = buffer;
        SpriteCount = spriteCount;
    }

    /// <summary>Validates that this geometry was created by a batcher.</summary>
    internal void ValidateOwner(SpriteBatcher owner)
    {
        // A disposed batch is rejected before the owner check, so reusing it fails with
        // ObjectDisposedException even when passed back to its own batcher.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_owner != owner)
        {
            throw new InvalidOperationException(
                "Static sprite geometry belongs to a different SpriteBatcher.");
        }
    }

    /// <summary>Destroys retained GPU resources and unregisters this geometry.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before any release work so a second Dispose returns early instead of destroying the
        // buffer twice.
        _disposed = true;

        // An invalid buffer is skipped, but the batch is still unregistered from its owner.
        if (Buffer.IsValid)
        {
            _device.DestroyBuffer(Buffer);
        }

        _owner.ReleaseStaticBatch(this);
    }
}
