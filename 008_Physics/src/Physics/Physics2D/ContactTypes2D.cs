using System.Runtime.CompilerServices;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics;

/// <summary>
/// Lifecycle of a contact between two bodies. <see cref="Begin"/> fires when a pair
/// overlaps that did not the previous step; <see cref="End"/> fires when a pair that
/// overlapped no longer does.
/// </summary>
public enum ContactPhase : byte
{
    Begin,
    /// <summary>
    /// Only a pair that overlapped on the previous step produces this.
    /// </summary>
    End,
}
