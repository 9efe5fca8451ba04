namespace HollowCrown.Core;

/// <summary>Consumption lifecycle of one spawned prop.</summary>
public enum PropLifecycle : byte
{
    /// <summary>Standing in the world, free to be pulled in.</summary>
    Available = 0,

    /// <summary>Falling into a Maw over a few ticks.</summary>
    Falling = 1,

    /// <summary>Swallowed; the entry stays in place.</summary>
    Consumed = 2,
}
