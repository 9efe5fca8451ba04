using System.Numerics;

namespace Lornera.Engine.Framework;

/// <summary>World event published when a UI button is activated.</summary>
public readonly record struct UiClickEvent(
    Entity Entity,
    UiButtonComponent Button,
    UiClickSource Source,
    int PointerId,
    Vector2 Position);
