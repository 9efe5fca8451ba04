/*
 * Plain mutable struct of three floats; a default instance has Min, Max and Speed all zero.
 */
namespace Lornera.Engine.Framework;

public struct PulseSettings
{
    public float Min;
    public float Max;
    public float Speed;
}
