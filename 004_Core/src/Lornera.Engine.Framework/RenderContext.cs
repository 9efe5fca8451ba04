using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

public readonly struct RenderContext
{
    public readonly FrameRecorder Recorder;
    public readonly IGraphicsDevice Device;   // for GPU-texture deltas, etc.
    public readonly double Alpha;        // fixed-step interpolation factor [0,1)
    public readonly double FrameSeconds; // elapsed since last frame (for prediction/decay)
    public readonly int SurfaceWidth;    // backbuffer width this frame (drag-resize within a screen)
    public readonly int SurfaceHeight;
    public readonly IInputView? Input;   // the controller plane — gameplay reads input HERE.
    private readonly InputState? _rawInput;

    internal InputState? RawInput => _rawInput;

    /// <summary>
    /// When input is omitted, both Input and RawInput are null.
    /// </summary>
    public RenderContext(FrameRecorder recorder, IGraphicsDevice device, double alpha, double frameSeconds, int width, int height, IInputView? input = null)
    {
        Recorder = recorder;
        Device = device;
        Alpha = alpha;
        FrameSeconds = frameSeconds;
        SurfaceWidth = width;
        SurfaceHeight = height;
        Input = input;
        // RawInput is set only when the view is an InputState; any other IInputView leaves it
        // null.
        _rawInput = input as InputState;
    }
}
