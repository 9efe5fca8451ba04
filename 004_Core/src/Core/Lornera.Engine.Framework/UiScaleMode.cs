/*
 * Four UI scaling modes stored in one byte, with ConstantPixel as the zero default.
 */
namespace Lornera.Engine.Framework;

public enum UiScaleMode : byte
{
    ConstantPixel,
    ScaleWithScreen,
    MatchWidth,
    MatchHeight,
}
