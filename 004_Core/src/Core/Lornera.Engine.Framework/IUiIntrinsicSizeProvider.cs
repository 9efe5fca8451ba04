/*
 * Measures text at a pixel height and images by texture asset, each reporting success through its
 * return value and the size through an out Vector2.
 */
using System.Numerics;

namespace Lornera.Engine.Framework;

public interface IUiIntrinsicSizeProvider
{
    bool TryMeasureText(string text, float pixelHeight, out Vector2 size);

    bool TryMeasureImage(string textureAsset, out Vector2 size);
}
