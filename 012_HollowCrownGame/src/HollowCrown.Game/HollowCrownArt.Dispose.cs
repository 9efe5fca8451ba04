/*
 * Releases the art's eight primitive meshes, grass texture and grass sampler; the flag makes every
 * Dispose call after the first do nothing.
 */
namespace HollowCrown.Game;

internal sealed partial class HollowCrownArt
{
    bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Cube.Dispose(); Cylinder.Dispose(); Sphere.Dispose(); Cone.Dispose(); Capsule.Dispose(); Plane.Dispose(); Torus.Dispose(); Ground.Dispose();
        _device.DestroyTexture(_grassTexture);
        _device.DestroySampler(_grassSampler);
    }
}
