using System;
using System.Collections.Generic;

namespace Lornera.Engine.Scene;

/// <summary>Resolves a runtime tile id from a looping animation timeline.</summary>
public sealed class TileAnimation
{
    private readonly TileAnimationFrame[] _frames;
    private readonly double[] _frameEnds;

    /// <summary>Gets the runtime tile id targeted by this animation.</summary>
    public int TileId { get; }

    /// <summary>Gets the ordered animation frames.</summary>
    public IReadOnlyList<TileAnimationFrame> Frames => _frames;

    /// <summary>Gets the complete loop duration in seconds.</summary>
    public double DurationSeconds { get; }

    /// <summary>Initializes a looping tile animation.</summary>
    public TileAnimation(int tileId, ReadOnlySpan<TileAnimationFrame> frames)
    {
        if (tileId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tileId));
        }

        if (frames.IsEmpty)
        {
            throw new ArgumentException(
                "A tile animation requires at least one frame.",
                nameof(frames));
        }

        // Caps the frame count so the scan in Resolve stays bounded.
        if (frames.Length > 64 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(frames));
        }

        TileId = tileId;
        _frames = frames.ToArray();
        _frameEnds = new double[_frames.Length];

        double duration = 0;

        for (int i = 0; i < _frames.Length; i++)
        {
            // Each entry holds the running end time of its frame. For example, durations 0.1 and
            // 0.2 give ends of 0.1 and 0.3.
            duration += _frames[i].DurationSeconds;

            // This checks the running sum, so an infinite or NaN frame duration is rejected here,
            // as is a sum that overflows.
            if (!double.IsFinite(duration))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(frames),
                    "Animation duration overflowed.");
            }

            _frameEnds[i] = duration;
        }

        DurationSeconds = duration;
    }

    /// <summary>Resolves the active tile at a monotonic time in seconds.</summary>
    public int Resolve(double timeSeconds)
    {
        if (!double.IsFinite(timeSeconds) || timeSeconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeSeconds));
        }

        // Wraps time into one loop. With a duration of 0.3, a time of 0.65 becomes 0.05 and
        // resolves to the first frame.
        var loopTime = timeSeconds % DurationSeconds;

        for (int i = 0; i < _frameEnds.Length; i++)
        {
            // The comparison is strict, so a frame ending exactly at loopTime is passed over and
            // zero-length frames are never chosen.
            if (loopTime < _frameEnds[i])
            {
                return _frames[i].TileId;
            }
        }

        // Reached when no frame end exceeds loopTime, for example when the total duration is zero
        // and the modulo yields NaN.
        return _frames[^1].TileId;
    }
}
