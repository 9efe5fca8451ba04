/*
 * Keeps an ordered list of observer conditions and treats an object as visible to a connection
 * only when every condition agrees. An empty list therefore makes everything visible. Version
 * rises on each Add and on each Clear that removes something.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Lornera.Engine.Net.Runtime
{
    public sealed class ObserverManager
    {
        private readonly List<ObserverCondition> _conditions = [];

        public IReadOnlyList<ObserverCondition> Conditions => _conditions;
        public bool HasConditions => _conditions.Count > 0;
        internal uint Version { get; private set; }

        public ObserverManager Add(ObserverCondition condition)
        {
            ArgumentNullException.ThrowIfNull(condition);
            _conditions.Add(condition);
            Version++;
            return this;
        }

        public void Clear()
        {
            // Returning early keeps Version unchanged when there was nothing to remove.
            if (_conditions.Count == 0) return;
            _conditions.Clear();
            Version++;
        }

        public bool IsVisible(NetworkObject obj, NetworkConnection connection) {
            for (int i = 0; i < _conditions.Count; i++)
                if (!_conditions[i].IsVisible(obj, connection))
                    return false;
            return true;
        }
    }
}
