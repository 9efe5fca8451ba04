using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Graphics.Backends.WgpuNative;

public enum WgpuNativePresentMode
{
    /// <summary>WGPUPresentMode_Undefined: no preference; the surface falls back to Fifo.</summary>
    Auto        = 0,
    /// <summary>
    /// Members equal the native values, so casting to int passes them straight through.
    /// </summary>
    Fifo        = W.PresentMode_Fifo,
    FifoRelaxed = W.PresentMode_FifoRelaxed,
    Immediate   = W.PresentMode_Immediate,
    Mailbox     = W.PresentMode_Mailbox,
}
