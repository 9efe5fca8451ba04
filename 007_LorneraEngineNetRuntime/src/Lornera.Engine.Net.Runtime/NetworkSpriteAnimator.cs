namespace Lornera.Engine.Net.Runtime;

[Flags]
public enum NetworkSpriteAnimatorFlags : byte
{
    None = 0,
    HasClip = 1,
    Playing = 2,
    FlipX = 4,
    FlipY = 8,
}
