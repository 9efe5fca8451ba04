/*
 * Two hooks an implementer supplies, one for spawning and one for despawning.
 */
namespace Lornera.Engine.Framework;

public interface IPoolable
{
    void OnSpawn();

    void OnDespawn();
}
