using Lornera.Engine.Core;

namespace HollowCrown.Core;

/// <summary>One Human participant's movement direction for a single tick; longer than one is clamped.</summary>
/// <param name="MawId">Stable one-based Maw identity the input drives.</param>
/// <param name="Direction">Requested movement direction in simulation X/Y.</param>
public readonly record struct MawInput(int MawId, FixVec2 Direction);
