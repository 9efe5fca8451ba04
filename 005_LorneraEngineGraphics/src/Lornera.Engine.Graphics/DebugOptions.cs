namespace Lornera.Engine.Graphics;

/// <summary><see cref="IGraphicsDevice"/> decorator placement for diagnostics and validation.</summary>
public static class GraphicsDeviceValidation
{
    /// <summary>
    /// Adds no decorator; it only rejects null and returns the same device.
    /// </summary>
    public static IGraphicsDevice DebugDefault(IGraphicsDevice device) { ArgumentNullException.ThrowIfNull(device); return device; }
}

public sealed class GraphicsValidationException(string message) : Exception(message);
