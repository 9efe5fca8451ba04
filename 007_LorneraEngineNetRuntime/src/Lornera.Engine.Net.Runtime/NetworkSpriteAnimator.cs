namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// Each member owns one bit, so any combination fits in the single byte.
/// </summary>
[Flags]
public enum NetworkSpriteAnimatorFlags : byte
{
    None = 0,
    HasClip = 1,
    Playing = 2,
    FlipX = 4,
    FlipY = 8,
}

/// <summary>The replicated sprite animation state: clip, frame, restart epoch and playback/flip flags.</summary>
public readonly record struct NetworkSpriteAnimatorState(
    ushort ClipId,
    ushort FrameIndex,
    uint Epoch,
    NetworkSpriteAnimatorFlags Flags)
{
    /// <summary>No clip, in the first epoch (epoch zero is reserved).</summary>
    public static NetworkSpriteAnimatorState None() => new(0, 0, 1, NetworkSpriteAnimatorFlags.None);

    /// <summary>
    /// Reads only the flag bit, so ClipId is not consulted.
    /// </summary>
    public bool HasClip => (Flags & NetworkSpriteAnimatorFlags.HasClip) != 0;
}
