using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>What one step of character movement consumed.</summary>
public struct CharacterInput2D
{
    /// <summary>Movement intent along ±X, strength 0..1. Zero adds no planar velocity.</summary>
    public Fixed32 Move;
    /// <summary>Request a jump this step.</summary>
    public bool Jump;
}
