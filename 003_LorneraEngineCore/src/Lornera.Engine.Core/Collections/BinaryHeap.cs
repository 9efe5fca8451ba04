using System.Collections.Generic;

namespace Lornera.Engine.Core.Collections;

/// <summary>Min-heap: <see cref="Pop"/> returns the smallest item under the comparer (default ordering when null).</summary>
public sealed class BinaryHeap<T>
{
    private readonly PriorityQueue<T, T> _queue;

    public BinaryHeap(IComparer<T>? comparer, int capacity) => _queue = new PriorityQueue<T, T>(capacity, comparer);

    public bool IsEmpty => _queue.Count == 0;

    public void Push(T item) => _queue.Enqueue(item, item);

    public T Pop() => _queue.Dequeue();

    public void Clear() => _queue.Clear();
}
