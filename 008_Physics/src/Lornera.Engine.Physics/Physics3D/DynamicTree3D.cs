/*
 * Maintains a binary tree of padded 3D boxes so that overlap queries can skip whole subtrees whose
 * bounds miss the query box. Node slots live in one growable array, and unused slots form a free
 * list that is threaded through the Parent field. CreateProxy, MoveProxy and DestroyProxy work by
 * detaching and reattaching leaves through RemoveLeaf and InsertLeaf. After an insert, every
 * ancestor of the new leaf has its box and height refitted and is offered a local rotation,
 * working from the leaf up to the root. Query walks the tree with a fixed stack and moves to a
 * heap stack when the traversal runs deeper than that stack allows.
 */
using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>Dynamic AABB tree for 3D broadphase.</summary>
public sealed class DynamicTree3D
{
    /// <summary>
    /// Stands for "no node" in the Child, Parent and root links and ends the free list.
    /// </summary>
    private const int Null = -1;
    /// <summary>
    /// Leaves carry a user's fattened box and UserIndex. Internal nodes carry the union of their
    /// two children's boxes and UserIndex set to Null.
    /// </summary>
    private struct Node
    {
        public Aabb3D Aabb;
        public int Child1;
        public int Child2;
        public int Parent;
        /// <summary>
        /// A free slot has -1, a leaf has 0, and an internal node has one more than its taller
        /// child.
        /// </summary>
        public int Height;
        public int UserIndex;
        public bool IsLeaf => Child1 == Null;
    }
    private Node[] _nodes = new Node[16];
    private int _root = Null;
    private int _nodeCount;
    /// <summary>
    /// Head of the chain of free slots, which are linked through their Parent field rather than
    /// through a separate list.
    /// </summary>
    private int _freeList;
    /// <summary>
    /// Padding added to every tight box on insert, so a proxy whose tight box still fits inside its
    /// stored box does not need to be reinserted.
    /// </summary>
    public Fixed32 Margin = Fixed32.FromDouble(0.1);

    public DynamicTree3D()
    {
        // Chains slots 0→1→…→15 and ends the chain at Null, so the first allocations hand out
        // slots in index order.
        for (int i = 0; i < _nodes.Length - 1; i++)
        {
            _nodes[i].Parent = i + 1;
            _nodes[i].Height = -1;
        }
        _nodes[_nodes.Length - 1].Parent = Null;
        _nodes[_nodes.Length - 1].Height = -1;
        _freeList = 0;
    }

    private int AllocateNode()
    {
        if (_freeList == Null)
        {
            int oldCount = _nodes.Length;
            // Doubling keeps the existing node indices valid, so proxy ids that have already been
            // returned stay usable. Only the new upper half is chained into the free list, with
            // its head at oldCount.
            Array.Resize(ref _nodes, oldCount * 2);
            for (int i = oldCount; i < _nodes.Length - 1; i++)
            {
                _nodes[i].Parent = i + 1;
                _nodes[i].Height = -1;
            }
            _nodes[_nodes.Length - 1].Parent = Null;
            _nodes[_nodes.Length - 1].Height = -1;
            _freeList = oldCount;
        }
        int id = _freeList;
        _freeList = _nodes[id].Parent;
        // Resetting the links turns the slot into an unattached leaf, because IsLeaf tests Child1
        // against Null.
        _nodes[id].Parent = Null;
        _nodes[id].Child1 = Null;
        _nodes[id].Child2 = Null;
        _nodes[id].Height = 0;
        _nodeCount++;
        return id;
    }

    private void FreeNode(int id)
    {
        // Pushes the slot onto the front of the free list, so the next AllocateNode reuses this id
        // first.
        _nodes[id].Parent = _freeList;
        _nodes[id].Height = -1;
        _freeList = id;
        _nodeCount--;
    }

    /// <summary>
    /// The returned node index serves as the proxy id for MoveProxy, DestroyProxy and FatAabb.
    /// </summary>
    public int CreateProxy(in Aabb3D tight, int userIndex)
    {
        int id = AllocateNode();
        _nodes[id].Aabb = tight.Expanded(Margin);
        _nodes[id].UserIndex = userIndex;
        _nodes[id].Height = 0;
        InsertLeaf(id);
        return id;
    }

    /// <summary>
    /// Detaches the leaf before freeing it. RemoveLeaf also frees the leaf's old parent, so each
    /// destroy releases two slots unless the leaf was the root.
    /// </summary>
    public void DestroyProxy(int proxyId)
    {
        RemoveLeaf(proxyId);
        FreeNode(proxyId);
    }

    /// <summary>
    /// Returns false and leaves the tree unchanged while the new tight box stays inside the stored
    /// fat box. Otherwise it reinserts the leaf with a fresh margin, keeps the same id, and returns
    /// true.
    /// </summary>
    public bool MoveProxy(int proxyId, in Aabb3D tight)
    {
        if (_nodes[proxyId].Aabb.Contains(tight)) return false;
        RemoveLeaf(proxyId);
        _nodes[proxyId].Aabb = tight.Expanded(Margin);
        InsertLeaf(proxyId);
        return true;
    }

    public Aabb3D FatAabb(int proxyId) => _nodes[proxyId].Aabb;

    private void InsertLeaf(int leaf)
    {
        if (_root == Null) { _root = leaf; _nodes[leaf].Parent = Null; return; }

        Aabb3D leafAabb = _nodes[leaf].Aabb;
        int index = _root;
        // Greedy surface-area descent. Stopping here costs twice the area of the merged box.
        // Moving into a child costs that child's own growth plus deltaArea, which is what
        // enlarging this node adds.
        while (!_nodes[index].IsLeaf)
        {
            int child1 = _nodes[index].Child1;
            int child2 = _nodes[index].Child2;
            long area = _nodes[index].Aabb.SurfaceAreaRaw;
            Aabb3D combined = Aabb3D.Union(in _nodes[index].Aabb, in leafAabb);
            long combArea = combined.SurfaceAreaRaw;
            long stayCost = combArea * 2;
            long deltaArea = (combArea - area) * 2;
            long cost1 = DescendCost(child1, in leafAabb, deltaArea);
            long cost2 = DescendCost(child2, in leafAabb, deltaArea);
            // The loop stops only when staying is strictly cheaper than both children. Equal costs
            // go on into the child with the lower height, and Child1 wins when the heights are
            // also equal.
            if (stayCost < cost1 && stayCost < cost2) break;
            index = cost1 < cost2 ? child1 : cost2 < cost1 ? child2 : (_nodes[child1].Height <= _nodes[child2].Height ? child1 : child2);
        }

        int sibling = index;
        int oldParent = _nodes[sibling].Parent;
        // The chosen node becomes the sibling of the new leaf under a fresh parent, which takes
        // the sibling's old place or becomes the new root.
        int newParent = AllocateNode();
        _nodes[newParent].Parent = oldParent;
        _nodes[newParent].UserIndex = Null;
        _nodes[newParent].Aabb = Aabb3D.Union(in leafAabb, in _nodes[sibling].Aabb);
        _nodes[newParent].Height = _nodes[sibling].Height + 1;
        if (oldParent != Null)
        {
            if (_nodes[oldParent].Child1 == sibling) _nodes[oldParent].Child1 = newParent;
            else _nodes[oldParent].Child2 = newParent;
        }
        else _root = newParent;
        _nodes[newParent].Child1 = sibling;
        _nodes[newParent].Child2 = leaf;
        _nodes[sibling].Parent = newParent;
        _nodes[leaf].Parent = newParent;

        // Refits the height and box of every ancestor from the leaf up to the root, rotating each
        // one. The refit has to come before RotateNodes, which reads these values.
        index = _nodes[leaf].Parent;
        while (index != Null)
        {
            int l = _nodes[index].Child1;
            int r = _nodes[index].Child2;
            _nodes[index].Height = 1 + Math.Max(_nodes[l].Height, _nodes[r].Height);
            _nodes[index].Aabb = Aabb3D.Union(in _nodes[l].Aabb, in _nodes[r].Aabb);
            RotateNodes(index);
            index = _nodes[index].Parent;
        }
    }

    /// <summary>
    /// A leaf child would be paired off as a new sibling, so its full merged area counts. For an
    /// internal child only the growth of its box counts.
    /// </summary>
    private long DescendCost(int child, in Aabb3D leafAabb, long inheritanceCost)
    {
        Aabb3D combined = Aabb3D.Union(in leafAabb, in _nodes[child].Aabb);
        if (_nodes[child].IsLeaf) return combined.SurfaceAreaRaw + inheritanceCost;
        return combined.SurfaceAreaRaw - _nodes[child].Aabb.SurfaceAreaRaw + inheritanceCost;
    }

    /// <summary>
    /// A node with height below 2 has no grandchildren, so no rotation is possible.
    /// </summary>
    private void RotateNodes(int a)
    {
        if (_nodes[a].Height < 2) return;
        int b = _nodes[a].Child1;
        int c = _nodes[a].Child2;
        // Child b is a leaf. It may trade places with one of c's children. Choice 1 swaps b with
        // d, so c becomes (b, e). Choice 2 swaps b with e, so c becomes (d, b). Each choice is
        // scored by the area of c's new box against c's current area.
        if (_nodes[b].Height == 0)
        {
            int d = _nodes[c].Child1;
            int e = _nodes[c].Child2;
            long areaC = _nodes[c].Aabb.SurfaceAreaRaw;
            Aabb3D bUe = Aabb3D.Union(in _nodes[b].Aabb, in _nodes[e].Aabb);
            Aabb3D bUd = Aabb3D.Union(in _nodes[b].Aabb, in _nodes[d].Aabb);
            long cost1 = bUe.SurfaceAreaRaw, cost2 = bUd.SurfaceAreaRaw;
            int h1 = 1 + Math.Max(_nodes[d].Height, 1 + Math.Max(_nodes[b].Height, _nodes[e].Height));
            int h2 = 1 + Math.Max(_nodes[e].Height, 1 + Math.Max(_nodes[b].Height, _nodes[d].Height));
            // The current shape is the baseline. A rotation wins only when its cost is strictly
            // lower, or when its cost is equal and the resulting height of a is lower.
            int choice = 0; long bc = areaC; int bh = _nodes[a].Height;
            if (BetterRotation(cost1, h1, bc, bh)) { choice = 1; bc = cost1; bh = h1; }
            if (BetterRotation(cost2, h2, bc, bh)) choice = 2;
            if (choice == 0) return;
            if (choice == 1)
            {
                _nodes[a].Child1 = d; _nodes[c].Child1 = b; _nodes[b].Parent = c; _nodes[d].Parent = a;
                _nodes[c].Aabb = bUe;
                _nodes[c].Height = 1 + Math.Max(_nodes[b].Height, _nodes[e].Height);
                _nodes[a].Height = 1 + Math.Max(_nodes[c].Height, _nodes[d].Height);
            }
            else
            {
                _nodes[a].Child1 = e; _nodes[c].Child2 = b; _nodes[b].Parent = c; _nodes[e].Parent = a;
                _nodes[c].Aabb = bUd;
                _nodes[c].Height = 1 + Math.Max(_nodes[b].Height, _nodes[d].Height);
                _nodes[a].Height = 1 + Math.Max(_nodes[c].Height, _nodes[e].Height);
            }
            return;
        }
        // Mirror case in which c is the leaf and trades places with one of b's children.
        if (_nodes[c].Height == 0)
        {
            int d = _nodes[b].Child1;
            int e = _nodes[b].Child2;
            long areaB = _nodes[b].Aabb.SurfaceAreaRaw;
            Aabb3D cUe = Aabb3D.Union(in _nodes[c].Aabb, in _nodes[e].Aabb);
            Aabb3D cUd = Aabb3D.Union(in _nodes[c].Aabb, in _nodes[d].Aabb);
            long cost1 = cUe.SurfaceAreaRaw, cost2 = cUd.SurfaceAreaRaw;
            int h1 = 1 + Math.Max(_nodes[d].Height, 1 + Math.Max(_nodes[c].Height, _nodes[e].Height));
            int h2 = 1 + Math.Max(_nodes[e].Height, 1 + Math.Max(_nodes[c].Height, _nodes[d].Height));
            int choice = 0; long bc = areaB; int bh = _nodes[a].Height;
            if (BetterRotation(cost1, h1, bc, bh)) { choice = 1; bc = cost1; bh = h1; }
            if (BetterRotation(cost2, h2, bc, bh)) choice = 2;
            if (choice == 0) return;
            if (choice == 1)
            {
                _nodes[a].Child2 = d; _nodes[b].Child1 = c; _nodes[c].Parent = b; _nodes[d].Parent = a;
                _nodes[b].Aabb = cUe;
                _nodes[b].Height = 1 + Math.Max(_nodes[c].Height, _nodes[e].Height);
                _nodes[a].Height = 1 + Math.Max(_nodes[b].Height, _nodes[d].Height);
            }
            else
            {
                _nodes[a].Child2 = e; _nodes[b].Child2 = c; _nodes[c].Parent = b; _nodes[e].Parent = a;
                _nodes[b].Aabb = cUd;
                _nodes[b].Height = 1 + Math.Max(_nodes[c].Height, _nodes[d].Height);
                _nodes[a].Height = 1 + Math.Max(_nodes[b].Height, _nodes[e].Height);
            }
            return;
        }
        // Both children are internal. There are four candidates: b swaps with c1 or c2, or c swaps
        // with b1 or b2. The untouched child's current area is added, through SumCost, to the area
        // of the rebuilt child's union box.
        int b1 = _nodes[b].Child1;
        int b2 = _nodes[b].Child2;
        int c1 = _nodes[c].Child1;
        int c2 = _nodes[c].Child2;
        long areaB2 = _nodes[b].Aabb.SurfaceAreaRaw;
        long areaC2 = _nodes[c].Aabb.SurfaceAreaRaw;
        long baseCost = SumCost(areaB2, areaC2);
        int bestRotation = 0;
        int bestHeight = _nodes[a].Height;
        long bcost = baseCost;
        Aabb3D f = Aabb3D.Union(in _nodes[b].Aabb, in _nodes[c2].Aabb);
        long costBU_C2 = SumCost(areaB2, f.SurfaceAreaRaw);
        int heightBU_C2 = 1 + Math.Max(_nodes[c1].Height, 1 + Math.Max(_nodes[b].Height, _nodes[c2].Height));
        if (BetterRotation(costBU_C2, heightBU_C2, bcost, bestHeight)) { bestRotation = 1; bcost = costBU_C2; bestHeight = heightBU_C2; }
        Aabb3D g = Aabb3D.Union(in _nodes[b].Aabb, in _nodes[c1].Aabb);
        long costBU_C1 = SumCost(areaB2, g.SurfaceAreaRaw);
        int heightBU_C1 = 1 + Math.Max(_nodes[c2].Height, 1 + Math.Max(_nodes[b].Height, _nodes[c1].Height));
        if (BetterRotation(costBU_C1, heightBU_C1, bcost, bestHeight)) { bestRotation = 2; bcost = costBU_C1; bestHeight = heightBU_C1; }
        Aabb3D h = Aabb3D.Union(in _nodes[c].Aabb, in _nodes[b2].Aabb);
        long costCU_B2 = SumCost(areaC2, h.SurfaceAreaRaw);
        int heightCU_B2 = 1 + Math.Max(_nodes[b1].Height, 1 + Math.Max(_nodes[c].Height, _nodes[b2].Height));
        if (BetterRotation(costCU_B2, heightCU_B2, bcost, bestHeight)) { bestRotation = 3; bcost = costCU_B2; bestHeight = heightCU_B2; }
        Aabb3D i = Aabb3D.Union(in _nodes[c].Aabb, in _nodes[b1].Aabb);
        long costCU_B1 = SumCost(areaC2, i.SurfaceAreaRaw);
        int heightCU_B1 = 1 + Math.Max(_nodes[b2].Height, 1 + Math.Max(_nodes[c].Height, _nodes[b1].Height));
        if (BetterRotation(costCU_B1, heightCU_B1, bcost, bestHeight)) bestRotation = 4;
        // Case 1 leaves a with children (c1, c) and c with (b, c2). Cases 2 to 4 follow the same
        // pattern. When bestRotation is 0 the tree is left unchanged.
        switch (bestRotation)
        {
            case 1:
                _nodes[a].Child1 = c1; _nodes[c].Child1 = b; _nodes[b].Parent = c; _nodes[c1].Parent = a;
                _nodes[c].Aabb = f;
                _nodes[c].Height = 1 + Math.Max(_nodes[b].Height, _nodes[c2].Height);
                _nodes[a].Height = 1 + Math.Max(_nodes[c].Height, _nodes[c1].Height);
                break;
            case 2:
                _nodes[a].Child1 = c2; _nodes[c].Child2 = b; _nodes[b].Parent = c; _nodes[c2].Parent = a;
                _nodes[c].Aabb = g;
                _nodes[c].Height = 1 + Math.Max(_nodes[b].Height, _nodes[c1].Height);
                _nodes[a].Height = 1 + Math.Max(_nodes[c].Height, _nodes[c2].Height);
                break;
            case 3:
                _nodes[a].Child2 = b1; _nodes[b].Child1 = c; _nodes[c].Parent = b; _nodes[b1].Parent = a;
                _nodes[b].Aabb = h;
                _nodes[b].Height = 1 + Math.Max(_nodes[c].Height, _nodes[b2].Height);
                _nodes[a].Height = 1 + Math.Max(_nodes[b].Height, _nodes[b1].Height);
                break;
            case 4:
                _nodes[a].Child2 = b2; _nodes[b].Child2 = c; _nodes[c].Parent = b; _nodes[b2].Parent = a;
                _nodes[b].Aabb = i;
                _nodes[b].Height = 1 + Math.Max(_nodes[c].Height, _nodes[b1].Height);
                _nodes[a].Height = 1 + Math.Max(_nodes[b].Height, _nodes[b2].Height);
                break;
        }
    }

    /// <summary>
    /// Saturates instead of overflowing. For example, a = long.MaxValue − 1 and b = 5 fails the
    /// test, so the method returns long.MaxValue.
    /// </summary>
    private static long SumCost(long a, long b) => a < long.MaxValue - b ? a + b : long.MaxValue;

    /// <summary>
    /// For example, cost 10 with height 3 beats a best of 10 with height 4, but cost 11 with height
    /// 1 does not beat it.
    /// </summary>
    private static bool BetterRotation(long cost, int height, long bestCost, int bestHeight)
        => cost < bestCost || (cost == bestCost && height < bestHeight);

    /// <summary>
    /// The leaf's own slot is kept so the caller can reinsert it or free it. Only its parent is
    /// freed, and the sibling is promoted into the parent's place.
    /// </summary>
    private void RemoveLeaf(int leaf)
    {
        if (leaf == _root)
        {
            _root = Null;
            return;
        }
        int parent = _nodes[leaf].Parent;
        int grandParent = _nodes[parent].Parent;
        int sibling = _nodes[parent].Child1 == leaf ? _nodes[parent].Child2 : _nodes[parent].Child1;
        if (grandParent != Null)
        {
            if (_nodes[grandParent].Child1 == parent) _nodes[grandParent].Child1 = sibling;
            else _nodes[grandParent].Child2 = sibling;
            _nodes[sibling].Parent = grandParent;
            FreeNode(parent);
            // Ancestors are refitted but not rotated on removal. Rebalancing happens only on the
            // insert path.
            int index = grandParent;
            while (index != Null)
            {
                int ch1 = _nodes[index].Child1, ch2 = _nodes[index].Child2;
                _nodes[index].Aabb = Aabb3D.Union(in _nodes[ch1].Aabb, in _nodes[ch2].Aabb);
                _nodes[index].Height = 1 + Math.Max(_nodes[ch1].Height, _nodes[ch2].Height);
                index = _nodes[index].Parent;
            }
        }
        else
        {
            _root = sibling;
            _nodes[sibling].Parent = Null;
            FreeNode(parent);
        }
    }

    /// <summary>
    /// Appends the UserIndex of each leaf whose fat box overlaps the query box. The list is not
    /// cleared first, and results come out in depth-first order.
    /// </summary>
    public void Query(in Aabb3D aabb, List<int> results)
    {
        if (_root == Null) return;
        const int StackSize = 64;
        Span<int> stack = stackalloc int[StackSize];
        int stackCount = 0;
        stack[stackCount++] = _root;
        while (stackCount > 0)
        {
            int index = stack[--stackCount];
            if (index == Null) continue;
            if (!_nodes[index].Aabb.Overlaps(in aabb)) continue;
            if (_nodes[index].IsLeaf)
            {
                results.Add(_nodes[index].UserIndex);
                continue;
            }
            // When pushing two more entries would overflow the 64-slot stack, this node's whole
            // subtree is handed to GrowQuery. The stackalloc traversal then continues with the
            // nodes it already holds.
            if (stackCount + 2 > stack.Length) { GrowQuery(in aabb, results, index); continue; }
            stack[stackCount++] = _nodes[index].Child1;
            stack[stackCount++] = _nodes[index].Child2;
        }
    }

    /// <summary>
    /// Same traversal, using a heap-allocated stack with no depth limit, started at the node that
    /// did not fit.
    /// </summary>
    private void GrowQuery(in Aabb3D aabb, List<int> results, int start)
    {
        Stack<int> stack = new Stack<int>();
        stack.Push(start);
        while (stack.Count > 0)
        {
            int index = stack.Pop();
            if (index == Null) continue;
            if (!_nodes[index].Aabb.Overlaps(in aabb)) continue;
            if (_nodes[index].IsLeaf) results.Add(_nodes[index].UserIndex);
            else { stack.Push(_nodes[index].Child1); stack.Push(_nodes[index].Child2); }
        }
    }

    public int Height => _root == Null ? 0 : _nodes[_root].Height;
    /// <summary>
    /// Each internal node joins exactly two children, so a tree with n leaves uses 2n − 1 nodes.
    /// For example, 5 nodes give (5 + 1) / 2 = 3 proxies.
    /// </summary>
    public int ProxyCount => _root == Null ? 0 : (_nodeCount + 1) / 2;
}
