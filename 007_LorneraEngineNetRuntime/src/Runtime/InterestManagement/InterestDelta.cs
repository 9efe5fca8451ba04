using System.Collections.Generic;

namespace Lornera.Engine.Net.Runtime
{
    /// <summary>Entities that became visible to / hidden from one client since its last update.</summary>
    public sealed class InterestDelta
    {
        /// <summary>Entities that just entered the client's visible range.</summary>
        public readonly List<int> Entered = new();

        /// <summary>Entities that just left the client's visible range.</summary>
        public readonly List<int> Left = new();

        /// <summary>
        /// Called at the start of every Update, so the lists must be read before the next update.
        /// </summary>
        internal void Reset()
        {
            Entered.Clear();
            Left.Clear();
        }
    }
}
