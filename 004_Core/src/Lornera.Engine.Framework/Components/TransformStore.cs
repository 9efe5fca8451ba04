/*
 * Keeps transforms in parallel dense arrays where slots 0 to Count-1 are always live, and hands
 * out handles that carry a stable id plus a generation. Two index maps link ids to dense slots in
 * both directions, so removal can swap the last slot into the hole while every other handle keeps
 * working. Freed ids go onto a stack for reuse, and their generation is bumped first.
 * ComputeWorldMatrices walks the dense arrays in slot order and clears the dirty flags that Add
 * and the setters raise.
 */
using System.Numerics;

namespace Lornera.Engine.Framework;

/// <summary>
/// Data-oriented transform storage: contiguous arrays (position/rotation/scale/dirty),
/// handle indirection with free-list reuse, SoA layout for SIMD/span iteration, and a
/// flat matrix-computation pass. Entities hold lightweight handles; the renderer iterates
/// dense arrays.
/// </summary>
public sealed class TransformStore
{
    /// <summary>
    /// Id 0 is what a default handle holds. Generation lets a handle kept after Remove be told
    /// apart from a new handle that reuses the same id.
    /// </summary>
    public readonly struct Handle : IEquatable<Handle>
    {
        internal readonly int Id;        // stable id (0 = none)
        internal readonly int Generation; // detect stale handles after reuse
        internal Handle(int id, int generation) { Id = id; Generation = generation; }
        public bool IsValid => Id != 0;
        public bool Equals(Handle other) => Id == other.Id && Generation == other.Generation;
        public override bool Equals(object? o) => o is Handle h && Equals(h);
        public override int GetHashCode() => Id * 397 ^ Generation;
    }

    // Contiguous SoA arrays
    private Vector3[]    _position;
    private Quaternion[] _rotation;
    private Vector3[]    _scale;
    private bool[]       _dirty;
    private int[]        _denseToId;    // dense index -> stable id
    /// <summary>
    /// Sized capacity + 1 along with _generation because ids start at 1, so index 0 is never used.
    /// </summary>
    private int[]        _idToDense;    // stable id -> dense index (or -1)
    private int[]        _generation;   // per-id generation counter
    private int          _count;
    private int          _nextId = 1;
    private readonly Stack<int> _freeIds = new();

    public TransformStore(int capacity = 16)
    {
        // Raised to at least 1 so that Grow's doubling can make the arrays larger.
        capacity = capacity < 1 ? 1 : capacity;
        _position  = new Vector3[capacity];
        _rotation  = new Quaternion[capacity];
        _scale     = new Vector3[capacity];
        _dirty     = new bool[capacity];
        _denseToId = new int[capacity];
        _idToDense = new int[capacity + 1];
        _generation = new int[capacity + 1];
    }

    public int Count => _count;

    public Handle Add(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        if (_count == _position.Length) Grow();
        // A reused id already had its generation bumped by Remove. For example, id 3 removed at
        // generation 0 comes back as Handle(3, 1), so the old Handle(3, 0) fails IsValid.
        int id = _freeIds.Count > 0 ? _freeIds.Pop() : _nextId++;
        EnsureIdCapacity(id);
        // New entries are always appended at the end, which keeps the live range contiguous.
        int dense = _count++;
        _position[dense] = position;
        _rotation[dense] = rotation;
        _scale[dense]    = scale;
        _dirty[dense]    = true;
        _denseToId[dense] = id;
        _idToDense[id]    = dense;
        return new Handle(id, _generation[id]);
    }

    public bool Remove(Handle h)
    {
        if (!IsValid(h)) return false;
        int idx = _idToDense[h.Id];
        // Swap-remove, for example with 5 entries and dense slot 1 removed: last = 4, slot 4's
        // data moves into slot 1, and its id is remapped to 1. Dense order is therefore not
        // stable.
        int last = --_count;
        if (idx != last)
        {
            _position[idx]  = _position[last];
            _rotation[idx]  = _rotation[last];
            _scale[idx]     = _scale[last];
            _dirty[idx]     = _dirty[last];
            int moved = _denseToId[last];
            _denseToId[idx] = moved;
            _idToDense[moved] = idx;
        }
        // -1 marks the id as free until Add reissues it.
        _idToDense[h.Id] = -1;
        _generation[h.Id]++;
        _freeIds.Push(h.Id);
        return true;
    }

    public bool IsValid(Handle h) =>
        h.Id > 0 && h.Id < _idToDense.Length && _idToDense[h.Id] >= 0 && _generation[h.Id] == h.Generation;

    /// <summary>
    /// Reads go through the id-to-dense map, so a handle still finds its data after other removals
    /// have moved it.
    /// </summary>
    public Vector3    GetPosition(Handle h) => _position[_idToDense[h.Id]];
    public Quaternion GetRotation(Handle h) => _rotation[_idToDense[h.Id]];
    public Vector3    GetScale(Handle h)    => _scale[_idToDense[h.Id]];

    public void SetPosition(Handle h, Vector3 p)   { int i = _idToDense[h.Id]; _position[i] = p; _dirty[i] = true; }
    public void SetRotation(Handle h, Quaternion r) { int i = _idToDense[h.Id]; _rotation[i] = r; _dirty[i] = true; }
    public void SetScale(Handle h, Vector3 sc)       { int i = _idToDense[h.Id]; _scale[i] = sc; _dirty[i] = true; }

    // Matrix computation over dense arrays (no per-object allocations)
    public int ComputeWorldMatrices(Matrix4x4[] dst)
    {
        // dst must hold at least Count matrices, and they are written in dense-slot order, not
        // handle order. Scale, then rotation, then translation is the System.Numerics row-vector
        // order.
        for (int i = 0; i < _count; i++)
        {
            dst[i] = Matrix4x4.CreateScale(_scale[i])
                   * Matrix4x4.CreateFromQuaternion(_rotation[i])
                   * Matrix4x4.CreateTranslation(_position[i]);
            _dirty[i] = false;
        }
        return _count;
    }

    public bool IsDirty(Handle h) => _dirty[_idToDense[h.Id]];

    private void Grow()
    {
        // Only the dense arrays grow here. The id-indexed arrays grow in EnsureIdCapacity.
        int newCap = _position.Length * 2;
        Array.Resize(ref _position, newCap);
        Array.Resize(ref _rotation, newCap);
        Array.Resize(ref _scale, newCap);
        Array.Resize(ref _dirty, newCap);
        Array.Resize(ref _denseToId, newCap);
    }

    private void EnsureIdCapacity(int id)
    {
        if (id < _idToDense.Length) return;
        int newCap = _idToDense.Length;
        while (newCap <= id) newCap *= 2;
        Array.Resize(ref _idToDense, newCap);
        Array.Resize(ref _generation, newCap);
    }
}
