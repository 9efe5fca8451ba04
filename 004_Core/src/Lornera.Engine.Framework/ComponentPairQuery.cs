/*
 * Pairs each T1 component in a world with a T2 component on the same entity. It walks the world's
 * T1 query and asks each T1's entity for a T2, yielding only the entities that have both. The
 * enumerator is a struct that wraps the T1 query's enumerator.
 */
using System.Collections;
using System.Collections.Generic;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

public readonly struct ComponentPairQuery<T1, T2> : IEnumerable<(T1 First, T2 Second)>
    where T1 : Component
    where T2 : Component
{
    private readonly World _world;

    internal ComponentPairQuery(World world) => _world = world;

    /// <summary>
    /// Each call starts a fresh T1 enumeration from the world. Returning the struct type lets
    /// foreach use it without boxing.
    /// </summary>
    public Enumerator GetEnumerator() => new(_world.Query<T1>().GetEnumerator());

    IEnumerator<(T1 First, T2 Second)> IEnumerable<(T1 First, T2 Second)>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public struct Enumerator : IEnumerator<(T1 First, T2 Second)>
    {
        private ComponentQuery<T1>.Enumerator _first;
        private (T1 First, T2 Second) _current;

        internal Enumerator(ComponentQuery<T1>.Enumerator first)
        {
            _first = first;
            _current = default!;
        }

        public (T1 First, T2 Second) Current => _current;
        object IEnumerator.Current => _current;

        public bool MoveNext()
        {
            // An entity whose T2 lookup returns null is skipped, not yielded. The loop keeps
            // pulling T1 components until a match is found or the T1 query runs out.
            while (_first.MoveNext())
            {
                T1 first = _first.Current;
                if (first.Entity.Get<T2>() is { } second)
                {
                    _current = (first, second);
                    return true;
                }
            }

            _current = default!;
            return false;
        }

        public void Reset()
        {
            _first.Reset();
            _current = default!;
        }

        /// <summary>
        /// Disposal is passed through to the wrapped T1 enumerator.
        /// </summary>
        public readonly void Dispose() => _first.Dispose();
    }
}
