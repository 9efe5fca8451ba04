/*
 * Carries a GPU diagnostic snapshot inside an InvalidOperationException subtype, so handlers for
 * that base type also catch device loss, while Diagnostics keeps the full snapshot.
 */
using System;

namespace Lornera.Engine.Graphics
{
    /// <summary>
    /// Thrown when a GPU backend reports that the device can no longer be used.
    /// </summary>
    public sealed class GraphicsDeviceLostException : InvalidOperationException
    {
        public GraphicsDeviceLostException(in GpuDiagnosticSnapshot diagnostics)
            : base(FormatMessage(in diagnostics))
        {
            Diagnostics = diagnostics;
        }

        public GpuDiagnosticSnapshot Diagnostics { get; }

        /// <summary>
        /// Blank or whitespace-only fields fall back to fixed text; an empty reason and message
        /// give "GPU device lost (unknown): No backend message was supplied."
        /// </summary>
        private static string FormatMessage(in GpuDiagnosticSnapshot diagnostics)
        {
            string reason = string.IsNullOrWhiteSpace(diagnostics.DeviceLostReason)
                ? "unknown"
                : diagnostics.DeviceLostReason;
            string message = string.IsNullOrWhiteSpace(diagnostics.DeviceLostMessage)
                ? "No backend message was supplied."
                : diagnostics.DeviceLostMessage;
            return "GPU device lost (" + reason + "): " + message;
        }
    }
}
