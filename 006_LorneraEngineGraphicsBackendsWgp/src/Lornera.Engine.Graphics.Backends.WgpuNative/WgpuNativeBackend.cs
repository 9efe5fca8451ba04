using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Graphics.Backends.WgpuNative;

public enum WgpuNativePresentMode
{
    Fifo        = W.PresentMode_Fifo,
    FifoRelaxed = W.PresentMode_FifoRelaxed,
    Immediate   = W.PresentMode_Immediate,
    Mailbox     = W.PresentMode_Mailbox,
}
