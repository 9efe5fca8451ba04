/*
 * Immutable input-action definitions: a root map holds lists of button, axis and two-dimensional
 * vector actions, plus a schema version. Each constructor copies the sequences it is given into
 * read-only arrays, so later changes to the caller's collections do not reach the definition. A
 * null sequence becomes an empty list. Vector actions refer to axis actions by name, not by
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lornera.Engine.Platform;

/// <summary>Immutable definition persisted as the document root.</summary>
public sealed class InputActionMapDefinition
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Stores whatever value the constructor receives; nothing here compares it with
    /// CurrentSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; }
    public IReadOnlyList<ButtonActionDefinition> Buttons { get; }
    public IReadOnlyList<AxisActionDefinition> Axes { get; }
    public IReadOnlyList<Vector2ActionDefinition> Vectors { get; }

    public InputActionMapDefinition(
        IEnumerable<ButtonActionDefinition>? buttons = null,
        IEnumerable<AxisActionDefinition>? axes = null,
        IEnumerable<Vector2ActionDefinition>? vectors = null,
        int schemaVersion = CurrentSchemaVersion)
    {
        SchemaVersion = schemaVersion;
        Buttons = Copy(buttons);
        Axes = Copy(axes);
        Vectors = Copy(vectors);
    }

    /// <summary>
    /// ToArray enumerates the source once, and the AsReadOnly wrapper rejects writes through the
    /// returned list.
    /// </summary>
    private static IReadOnlyList<T> Copy<T>(IEnumerable<T>? values)
        => Array.AsReadOnly(values == null ? Array.Empty<T>() : values.ToArray());
}

public sealed class ButtonActionDefinition
{
    public string Name { get; }
    public IReadOnlyList<InputBinding> Bindings { get; }

    public ButtonActionDefinition(string name, IEnumerable<InputBinding> bindings)
    {
        Name = name;
        Bindings = Array.AsReadOnly(bindings == null ? Array.Empty<InputBinding>() : bindings.ToArray());
    }
}

public sealed class AxisActionDefinition
{
    public string Name { get; }
    public IReadOnlyList<InputBinding> Positive { get; }
    public IReadOnlyList<InputBinding> Negative { get; }
    /// <summary>
    /// Gamepad axis bindings, each carrying its own pad slot, scale and dead zone.
    /// </summary>
    public IReadOnlyList<GamepadAxisBindingDefinition> Analog { get; }

    public AxisActionDefinition(
        string name,
        IEnumerable<InputBinding>? positive = null,
        IEnumerable<InputBinding>? negative = null,
        IEnumerable<GamepadAxisBindingDefinition>? analog = null)
    {
        Name = name;
        Positive = Array.AsReadOnly(positive == null ? Array.Empty<InputBinding>() : positive.ToArray());
        Negative = Array.AsReadOnly(negative == null ? Array.Empty<InputBinding>() : negative.ToArray());
        Analog = Array.AsReadOnly(analog == null ? Array.Empty<GamepadAxisBindingDefinition>() : analog.ToArray());
    }
}

/// <summary>
/// As a struct, its default value has Scale 0 and DeadZone 0, not the constructor defaults of 1 and
/// 0.15.
/// </summary>
public readonly struct GamepadAxisBindingDefinition
{
    public GamepadAxis Axis { get; }
    public int GamepadIndex { get; }
    public float Scale { get; }
    public float DeadZone { get; }

    public GamepadAxisBindingDefinition(
        GamepadAxis axis,
        int gamepadIndex = 0,
        float scale = 1f,
        float deadZone = 0.15f)
    {
        Axis = axis;
        GamepadIndex = gamepadIndex;
        Scale = scale;
        DeadZone = deadZone;
    }
}

public sealed class Vector2ActionDefinition
{
    public string Name { get; }
    /// <summary>
    /// AxisX and AxisY hold axis-action names, and nothing here checks that those names exist in
    /// the map.
    /// </summary>
    public string AxisX { get; }
    public string AxisY { get; }
    public bool Normalize { get; }

    public Vector2ActionDefinition(string name, string axisX, string axisY, bool normalize = false)
    {
        Name = name;
        AxisX = axisX;
        AxisY = axisY;
        Normalize = normalize;
    }
}
