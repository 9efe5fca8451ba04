/*
 * Physics material presets in one byte; Custom is zero, so a default field reads as Custom.
 */
namespace Lornera.Engine.Framework;

public enum PhysicsMaterialPreset : byte
{
    Custom,
    Default,
    Ice,
    Rubber,
    Wood,
    Bouncy,
}
