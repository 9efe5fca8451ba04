namespace Lornera.Engine.Framework;

/// <summary>A serializable reference to an entity by its stable id.</summary>
public readonly record struct EntityRef(Guid Id)
{
    /// <summary>
    /// The default value; Resolve forwards its Id to World.Find like any other id.
    /// </summary>
    public static readonly EntityRef None = default;

    /// <summary>The referenced live entity in <paramref name="world"/>, or null.</summary>
    public Entity? Resolve(World? world) => world?.Find(Id);
}
