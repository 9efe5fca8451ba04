using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>
/// Clips the entity's UI children to its rectangle and scrolls them by wheel, drag with
/// inertia, or scrollbars. Offsets and content size are in reference pixels.
/// </summary>
public sealed class UiScrollViewComponent : Component
{
    public bool UseTheme { get; set; } = true;
    public float ScrollX { get; set; }
    public float ScrollY { get; set; }
    public float ContentWidth { get; set; }
    public float ContentHeight { get; set; }
    public bool Horizontal { get; set; }
    public bool Vertical { get; set; } = true;
    /// <summary>Reference pixels scrolled per wheel notch.</summary>
    public float WheelSpeed { get; set; } = 40f;
    public bool DragScroll { get; set; } = true;
    /// <summary>Pointer travel before a press turns into a drag.</summary>
    public float DragThreshold { get; set; } = 8f;
    public bool Inertia { get; set; } = true;
    public float Deceleration { get; set; } = 2400f;
    public float MaxVelocity { get; set; } = 8000f;
    public bool ShowHorizontalScrollbar { get; set; } = true;
    public bool ShowVerticalScrollbar { get; set; } = true;
    public float ScrollbarThickness { get; set; } = 8f;
    public float ScrollbarMinThumbSize { get; set; } = 16f;
    /// <summary>Clicking the track pages by one viewport.</summary>
    public bool ScrollbarTrackPaging { get; set; } = true;
    public bool ShowScrollbarArrows { get; set; }
    public float ScrollbarArrowStep { get; set; } = 40f;
    public Color ScrollbarTrackColor { get; set; } = new(0.10f, 0.11f, 0.13f, 0.6f);
    public Color ScrollbarThumbColor { get; set; } = new(0.45f, 0.48f, 0.55f, 0.9f);

    /// <summary>Current inertial velocity in reference pixels per second.</summary>
    public Vector2 Velocity { get; set; }

    /// <summary>Advances on every attach/enable/disable/detach so stale drag captures drop.</summary>
    internal long LifecycleGeneration { get; private set; }

    public override void OnAttach() => LifecycleGeneration++;
    public override void OnEnable() => LifecycleGeneration++;
    public override void OnDisable()
    {
        LifecycleGeneration++;
        Velocity = Vector2.Zero;
    }
    public override void OnDetach()
    {
        LifecycleGeneration++;
        Velocity = Vector2.Zero;
    }
}
