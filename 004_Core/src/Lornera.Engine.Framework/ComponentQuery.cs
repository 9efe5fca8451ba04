/*
 * Enumerates every component of type T in a world without allocating an iterator. The world hands
 * back a list of component lists for typeof(T), and the struct enumerator walks them in order,
 * list by list and index by index. For lists [[a, b], [], [c]], it yields a, b, c: the empty list
 * is passed over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

public readonly struct ComponentQuery<T> : IEnumerable<T> where T : Component
{
    private readonly World _world;

    internal ComponentQuery(World world) => _world = world;

    public Enumerator GetEnumerator() => new(_world);

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public struct Enumerator : IEnumerator<T>
    {
        private readonly World _world;
        /// <summary>
        /// Fetched from the world on the first MoveNext, not in the constructor, and kept across
        /// Reset.
        /// </summary>
        private List<List<Component>>? _lists;
        private int _listIndex;
        /// <summary>
        /// A value of -1 means the enumerator is positioned before the first element of the list at
        /// _listIndex.
        /// </summary>
        private int _componentIndex;
        private T _current;

        internal Enumerator(World world)
        {
            _world = world;
            _lists = null;
            _listIndex = 0;
            _componentIndex = -1;
            _current = default!;
        }

        public T Current => _current;
        object IEnumerator.Current => _current;

        public bool MoveNext()
        {
            var lists = _lists ??= _world.ListsFor(typeof(T));
            while (_listIndex < lists.Count)
            {
                var list = lists[_listIndex];
                int nextIndex = _componentIndex + 1;
                if (nextIndex < list.Count)
                {
                    _componentIndex = nextIndex;
                    // The cast expects every entry in a list returned for typeof(T) to be a T.
                    _current = (T)list[nextIndex];
                    return true;
                }
                _listIndex++;
                _componentIndex = -1;
            }

            _current = default!;
            return false;
        }

        public void Reset()
        {
            // The cached lists stay as they are, so the next MoveNext walks them again from the
            // first list.
            _listIndex = 0;
            _componentIndex = -1;
            _current = default!;
        }

        public readonly void Dispose()
        {
        }
    }
}
