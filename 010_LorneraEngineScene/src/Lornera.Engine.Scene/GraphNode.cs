using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Scene;

/// <summary>
/// Scene-graph node. A transform-only spatial container — a root and a folder are
/// the same thing — used by <see cref="Camera"/>, <see cref="Light"/> and other scene
/// objects so they can live in one parent/child tree. A node may be parentless and drive
/// its world transform directly; setting <see cref="LocalPosition"/> /
/// <see cref="LocalRotation"/> / <see cref="LocalScale"/> explicitly owns the transform.
///
/// The world transform composes the full local TRS with the parent's world matrix; it is
/// cached behind a dirty flag, and invalidation propagates downward through the subtree.
/// An optional mutation guard, checked on this node and all its ancestors, may reject
/// changes.
/// </summary>
public sealed class GraphNode
{
    /// <summary>
    /// The guard rejects a change by throwing; it runs before every mutation on this node and on
    /// each ancestor.
    /// </summary>
    private readonly System.Action? _mutationGuard;
    /// <summary>
    /// Starting clean is consistent because the default TRS (zero, identity, one) matches the
    /// identity matrices below.
    /// </summary>
    private bool _localDirty = false;
    private bool _worldDirty = false;
    private GraphNode? _parent;
    private readonly IReadOnlyList<GraphNode> _childrenView;

    /// <summary>
    /// A read-only wrapper over the live list: callers see changes but cannot add or remove
    /// children through it.
    /// </summary>
    public GraphNode() => _childrenView = _children.AsReadOnly();

    public GraphNode(System.Action mutationGuard)
    {
        _mutationGuard = mutationGuard ?? throw new System.ArgumentNullException(nameof(mutationGuard));
        _childrenView = _children.AsReadOnly();
    }

    private readonly List<GraphNode> _children = new();

    // Local TRS — explicit transform-ownership setters.
    private Vector3 _localPosition = Vector3.Zero;
    private Quaternion _localRotation = Quaternion.Identity;
    private Vector3 _localScale = Vector3.One;

    private Matrix4x4 _localMatrix = Matrix4x4.Identity;
    private Matrix4x4 _worldMatrix = Matrix4x4.Identity;

    private string _name = "Node";

    /// <summary>
    /// Node name. Defaults to <c>"Node"</c>; null is rejected.
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            System.ArgumentNullException.ThrowIfNull(value);
            ThrowIfMutationProhibited();
            _name = value;
        }
    }

    /// <summary>Parent node, or <c>null</c> for a root.</summary>
    public GraphNode? Parent => _parent;

    /// <summary>Child nodes in insertion order.</summary>
    public IReadOnlyList<GraphNode> Children => _childrenView;

    public Vector3 LocalPosition
    {
        get => _localPosition;
        set { ThrowIfMutationProhibited(); _localPosition = value; MarkDirty(); }
    }

    public Quaternion LocalRotation
    {
        get => _localRotation;
        set { ThrowIfMutationProhibited(); _localRotation = value; MarkDirty(); }
    }

    public Vector3 LocalScale
    {
        get => _localScale;
        set { ThrowIfMutationProhibited(); _localScale = value; MarkDirty(); }
    }

    public void SetLocal(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        ThrowIfMutationProhibited();
        _localPosition = position;
        _localRotation = rotation;
        _localScale = scale;
        MarkDirty();
    }

    /// <summary>Local TRS matrix (lazy; rebuilt only when a local field changed).</summary>
    public Matrix4x4 LocalMatrix
    {
        get
        {
            if (_localDirty)
            {
                _localMatrix = Lornera.Engine.Core.TransformUtil.Trs(_localPosition, _localRotation, _localScale);
                _localDirty = false;
            }
            return _localMatrix;
        }
    }

    /// <summary>
    /// World matrix. Cached until invalidated; recomputed on demand by recursively composing
    /// the parent's world matrix with this node's local matrix. Invalidation propagates
    /// downward through the subtree on any transform change — including a re-parent.
    /// </summary>
    public Matrix4x4 WorldMatrix
    {
        get
        {
            if (_worldDirty)
            {
                // Row-vector order: local first, then the parent's world. The recursion goes as
                // deep as the tree and cleans each ancestor before this node.
                _worldMatrix = _parent == null ? LocalMatrix : LocalMatrix * _parent.WorldMatrix;
                _worldDirty = false;
            }
            return _worldMatrix;
        }
    }

    /// <summary>Convenience: world translation.</summary>
    public Vector3 WorldPosition => WorldMatrix.Translation;

    /// <summary>Append <paramref name="child"/> as the last child (it becomes a child of this node).</summary>
    public void AddChild(GraphNode child) => InsertChild(_children.Count, child);

    /// <summary>Insert <paramref name="child"/> at <paramref name="index"/> (0..Children.Count).</summary>
    public void InsertChild(int index, GraphNode child)
    {
        System.ArgumentNullException.ThrowIfNull(child);
        ThrowIfMutationProhibited();
        child.ThrowIfMutationProhibited();
        // The old parent's guard is checked as well, because that parent loses a child.
        child._parent?.ThrowIfMutationProhibited();
        if (ReferenceEquals(child, this))
            throw new System.InvalidOperationException("A node cannot parent itself.");
        // Walks from this node up to the root; meeting the child there means the insert would
        // create a cycle.
        for (GraphNode? node = this; node != null; node = node._parent)
        {
            if (ReferenceEquals(node, child))
                throw new System.InvalidOperationException("A node cannot be parented beneath one of its descendants.");
        }
        // The uint cast rejects negative values and values past Count in one comparison; index ==
        // Count appends.
        if ((uint)index > (uint)_children.Count) throw new System.ArgumentOutOfRangeException(nameof(index));
        if (ReferenceEquals(child._parent, this))
        {
            int currentIndex = _children.IndexOf(child);
            if (currentIndex >= 0)
            {
                _children.RemoveAt(currentIndex);
                // Removing first shifts later indices down by one. Moving A from [A,B,C] to index
                // 2 becomes index 1 and gives [B,A,C].
                if (currentIndex < index) index--;
            }
        }
        else
        {
            // The child is taken straight out of the old parent's list rather than through
            // RemoveChild, so no extra guard or dirty pass runs.
            child._parent?._children.Remove(child);
        }
        child._parent = this;
        _children.Insert(index, child);
        // The child's world matrix, and those of its whole subtree, now depend on the new parent.
        child.MarkWorldDirty();
    }

    /// <summary>Detach <paramref name="child"/> from this node (no-op if it is not a child).</summary>
    public void RemoveChild(GraphNode child)
    {
        System.ArgumentNullException.ThrowIfNull(child);
        ThrowIfMutationProhibited();
        child.ThrowIfMutationProhibited();
        // If the node is not a child, Remove returns false and nothing changes.
        if (_children.Remove(child))
        {
            child._parent = null;
            child.MarkWorldDirty();
        }
    }

    /// <summary>Re-parent this node under <paramref name="parent"/> (<c>null</c> to make it a root).</summary>
    public void SetParent(GraphNode? parent)
    {
        ThrowIfMutationProhibited();
        parent?.ThrowIfMutationProhibited();
        // A null parent detaches this node; a node that is already a root stays unchanged.
        if (parent == null) { _parent?.RemoveChild(this); return; }
        parent.AddChild(this);
    }

    private void ThrowIfMutationProhibited()
    {
        // Each ancestor's guard is checked, so a guard on one node locks its entire subtree.
        for (GraphNode? node = this; node != null; node = node._parent)
            node._mutationGuard?.Invoke();
    }

    private void MarkDirty()
    {
        // Only this node's local matrix needs rebuilding; descendants keep their local matrices
        // and only need a new world matrix.
        _localDirty = true;
        MarkWorldDirty();
    }

    private void MarkWorldDirty()
    {
        // A dirty node's descendants are always dirty too, because reading WorldMatrix cleans
        // ancestors before the node. So the walk can stop early on repeated edits.
        if (_worldDirty) return;
        _worldDirty = true;
        for (int i = 0; i < _children.Count; i++) _children[i].MarkWorldDirty();
    }
}
