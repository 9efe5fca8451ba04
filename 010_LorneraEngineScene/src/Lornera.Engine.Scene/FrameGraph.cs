using System;
using System.Collections.Generic;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>
/// Context handed to each render pass: the shared <see cref="FrameRecorder"/> and the
/// surface size.
/// </summary>
public readonly struct PassContext
{
    public readonly FrameRecorder Recorder;
    public readonly int SurfaceWidth;
    public readonly int SurfaceHeight;

    public PassContext(FrameRecorder recorder, int width, int height)
    {
        Recorder = recorder;
        SurfaceWidth = width;
        SurfaceHeight = height;
    }
}

/// <summary>
/// Ordered render passes for a frame. Each pass records its own calls into the shared
/// recorder; this list only fixes the order in which they run.
/// </summary>
public sealed class FrameGraph
{
    private readonly List<(string Name, Action<PassContext> Record)> _passes = new();

    public void AddPass(string name, Action<PassContext> record)
    {
        // A null record is rejected when the pass is added, so Execute never checks. Names are not
        // validated, and duplicates are allowed.
        _passes.Add((name, record ?? throw new ArgumentNullException(nameof(record))));
    }

    public int PassCount => _passes.Count;

    public void Clear() => _passes.Clear();

    public void Execute(in PassContext ctx)
    {
        // Passes run in insertion order. Count is re-read on each iteration, so a pass added
        // during Execute runs in the same frame. An exception from one pass skips all later
        // passes.
        for (int i = 0; i < _passes.Count; i++) _passes[i].Record(ctx);
    }
}
