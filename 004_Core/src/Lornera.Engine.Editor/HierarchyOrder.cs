/*
 * Returns the entities directly under a parent node, or the roots for null, with non-negative
 * sibling indices first in ascending order and all others after them.
 */
using System.Numerics;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Editor;

public static class HierarchyOrder
{
    public static IEnumerable<Entity> Children(World world, GraphNode? parent)
        => world.Entities.Where(e => ReferenceEquals(e.Node.Parent, parent))
            .OrderBy(e => e.SiblingIndex >= 0 ? (0, e.SiblingIndex) : (1, 0));
}
