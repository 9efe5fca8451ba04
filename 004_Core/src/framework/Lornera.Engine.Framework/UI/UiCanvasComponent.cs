using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>
/// Root of a retained UI tree. Descendant entities with UI components are laid out against
/// the surface, drawn into the world HUD and receive routed input.
/// </summary>
public sealed class UiCanvasComponent : Component
{
    public UiScaleMode ScaleMode { get; set; } = UiScaleMode.ConstantPixel;
    /// <summary>Reference resolution the scale modes compare the surface against.</summary>
    public float ReferenceWidth { get; set; } = 1920f;
    public float ReferenceHeight { get; set; } = 1080f;
    /// <summary>Higher orders draw later and take input first.</summary>
    public int SortingOrder { get; set; }
    public bool Visible { get; set; } = true;
    public bool ReceiveInput { get; set; } = true;
    /// <summary>A modal canvas blocks input to every canvas below it.</summary>
    public bool Modal { get; set; }
    /// <summary>Extra touch hit margin in reference pixels.</summary>
    public float TouchSlop { get; set; } = 8f;

    /// <summary>Scale resolved by the last UI build.</summary>
    public float ResolvedScale { get; internal set; }
    /// <summary>Surface rectangle resolved by the last UI build.</summary>
    public UiRect ResolvedRect { get; internal set; }

    /// <summary>World-assigned tie-breaker for equal sorting orders.</summary>
    internal long RegistrationOrder { get; set; }

    /// <summary>Advances on every attach/enable/disable/detach so stale input captures drop.</summary>
    internal long LifecycleGeneration { get; private set; }

    public override void OnAttach() => LifecycleGeneration++;
    public override void OnEnable() => LifecycleGeneration++;
    public override void OnDisable() => LifecycleGeneration++;
    public override void OnDetach() => LifecycleGeneration++;
}
