using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>What one step of character movement consumed in 3D.</summary>
public struct CharacterInput3D
{
    /// <summary>Movement intent along ±X, strength 0..1. Zero adds no planar velocity.</summary>
    public Fixed32 MoveX;
    /// <summary>Movement intent along ±Z, strength 0..1. Zero adds no planar velocity.</summary>
    public Fixed32 MoveZ;
    /// <summary>Request a jump this step.</summary>
    public bool Jump;
}
