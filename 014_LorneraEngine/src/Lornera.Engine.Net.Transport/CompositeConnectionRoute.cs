/*
 * Immutable pair of a transport index and that transport's connection id, which only code in this
 * assembly can create.
 */
namespace Lornera.Engine.Net.Transport
{
    public readonly struct CompositeConnectionRoute
    {
        /// <summary>
        /// Stores both values as given, with no range checks.
        /// </summary>
        internal CompositeConnectionRoute(int transportIndex, int transportConnectionId)
        {
            TransportIndex = transportIndex;
            TransportConnectionId = transportConnectionId;
        }

        public int TransportIndex { get; }

        public int TransportConnectionId { get; }
    }
}
