/*
 * Carries the per-tick values handed to fixed-step gameplay: tick number, delta as double and
 * Fixed32, input view and a match seed. The public constructor leaves MatchSeed at 0, so seeded
 * contexts come from CreateSeeded.
 */
using Lornera.Engine.Core;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

public readonly struct TickContext
{
    public readonly long Tick;
    public readonly double DeltaSeconds;
    public readonly Fixed32 FixedDelta;
    public readonly uint MatchSeed;
    public readonly IInputView? Input;   // the controller plane — how gameplay reads "localplayer input"

    public TickContext(long tick, double deltaSeconds, Fixed32 fixedDelta, IInputView? input = null)
        : this(tick, deltaSeconds, fixedDelta, input, 0)
    {
    }

    private TickContext(long tick, double deltaSeconds, Fixed32 fixedDelta, IInputView? input, uint matchSeed)
    {
        Tick = tick;
        DeltaSeconds = deltaSeconds;
        FixedDelta = fixedDelta;
        MatchSeed = matchSeed;
        Input = input;
    }

    public static TickContext CreateSeeded(long tick, double deltaSeconds, Fixed32 fixedDelta, uint matchSeed, IInputView? input = null)
        => new(tick, deltaSeconds, fixedDelta, input, matchSeed);

    /// <summary>
    /// The stream is derived from the match seed, the tick and both stream ids. The same four
    /// values give the same random sequence.
    /// </summary>
    public DetRandom Random(uint ownerStreamId, uint substreamId = 0)
        => DetRandom.CreateSeeded(MatchSeed, Tick, ownerStreamId, substreamId);

    /// <summary>
    /// Returns this same value when the seed already matches. Otherwise it returns a copy with only
    /// the seed changed.
    /// </summary>
    internal TickContext WithMatchSeed(uint matchSeed)
        => MatchSeed == matchSeed ? this : CreateSeeded(Tick, DeltaSeconds, FixedDelta, matchSeed, Input);
}
