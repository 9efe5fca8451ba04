/*
 * Checks an input action map definition in a fixed order and stops at the first rule it breaks.
 * The order is schema version, then buttons, axes with their analog bindings, and finally vectors.
 * Each action kind keeps its own ordinal name set, so a button and an axis may share a name.
 * Vectors come last because they are checked against the complete set of axis names.
 */
using System;
using System.Collections.Generic;

namespace Lornera.Engine.Platform;

/// <summary>
/// The rules an <see cref="InputActionMapDefinition"/> must meet before an <see cref="InputActionMap"/> applies it
/// or a tool persists it: the current schema, valid and unique action names, vectors built from defined axes,
/// and bindings that name a real control on a real gamepad slot.
/// </summary>
public static class InputActionDefinitionValidator
{
    public const int MaxNameLength = 64;

    /// <summary>Throws <see cref="InvalidOperationException"/> naming the first rule the definition breaks.</summary>
    public static void Validate(InputActionMapDefinition definition)
    {
        // A null definition throws ArgumentNullException rather than the InvalidOperationException
        // used for broken rules.
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        // Only an exact version match passes, so both older and newer definitions are rejected.
        if (definition.SchemaVersion != InputActionMapDefinition.CurrentSchemaVersion)
            throw new InvalidOperationException(
                $"unsupported input-action schemaVersion {definition.SchemaVersion}; expected {InputActionMapDefinition.CurrentSchemaVersion}");

        // Ordinal comparison is case-sensitive, so "Jump" and "jump" count as two different
        // buttons.
        var buttons = new HashSet<string>(StringComparer.Ordinal);
        foreach (ButtonActionDefinition button in definition.Buttons)
        {
            RequireNewName(buttons, button.Name, "button");
            ValidateBindings(button.Bindings, button.Name);
        }

        var axes = new HashSet<string>(StringComparer.Ordinal);
        foreach (AxisActionDefinition axis in definition.Axes)
        {
            RequireNewName(axes, axis.Name, "axis");
            ValidateBindings(axis.Positive, axis.Name);
            ValidateBindings(axis.Negative, axis.Name);
            foreach (GamepadAxisBindingDefinition analog in axis.Analog)
            {
                // The unsigned cast rejects negative enum values as well as values at or above
                // Count.
                if ((uint)analog.Axis >= (uint)GamepadAxis.Count)
                    throw new InvalidOperationException($"axis '{axis.Name}' binds unknown gamepad axis {(int)analog.Axis}");
                RequireSlot(analog.GamepadIndex, axis.Name);
                // Only NaN and infinities fail here, so a zero or negative scale is accepted.
                if (!float.IsFinite(analog.Scale))
                    throw new InvalidOperationException($"axis '{axis.Name}' has a non-finite scale");
                // The check is written as a negated range so that a NaN dead zone, which fails
                // every comparison, is rejected.
                if (!(analog.DeadZone >= 0f && analog.DeadZone < 1f))
                    throw new InvalidOperationException($"axis '{axis.Name}' has a dead zone outside [0, 1)");
            }
        }

        var vectors = new HashSet<string>(StringComparer.Ordinal);
        foreach (Vector2ActionDefinition vector in definition.Vectors)
        {
            RequireNewName(vectors, vector.Name, "vector");
            // Every axis has been collected by now, so a vector may name axes listed after it, and
            // AxisX may equal AxisY.
            if (!axes.Contains(vector.AxisX) || !axes.Contains(vector.AxisY))
                throw new InvalidOperationException($"vector '{vector.Name}' refers to an undefined axis");
        }
    }

    /// <summary>An action name: 1–64 characters, an ASCII letter first, then ASCII letters, digits, '_', '.' or '-'.</summary>
    public static bool IsValidName(string? name)
    {
        // A name of exactly 64 characters passes. A 65-character name, or one starting with a
        // digit such as "1up", fails.
        if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength || !char.IsAsciiLetter(name[0])) return false;
        foreach (char c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('_' or '.' or '-')) return false;
        return true;
    }

    private static void RequireNewName(HashSet<string> seen, string name, string kind)
    {
        // Validity is checked before Add, so an invalid name is never recorded as seen.
        if (!IsValidName(name)) throw new InvalidOperationException($"'{name}' is not a valid input-action {kind} name");
        if (!seen.Add(name)) throw new InvalidOperationException($"duplicate input-action {kind} '{name}'");
    }

    private static void ValidateBindings(IReadOnlyList<InputBinding> bindings, string action)
    {
        foreach (InputBinding binding in bindings)
        {
            // A key must lie strictly between None and Count. Virtual bindings always pass. A
            // source value outside the known ones falls to the default arm and fails.
            bool valid = binding.Source switch
            {
                BindingSource.Key => binding.Key > Key.None && binding.Key < Key.Count,
                BindingSource.PointerButton => binding.Button is PointerButton.Left or PointerButton.Right or PointerButton.Middle,
                BindingSource.Virtual => true,
                BindingSource.GamepadButton => (uint)binding.GamepadButton < (uint)GamepadButton.Count,
                _ => false,
            };
            if (!valid) throw new InvalidOperationException($"action '{action}' has an invalid {binding.Source} binding");
        }
    }

    private static void RequireSlot(int index, string action)
    {
        // The unsigned cast makes a negative slot fail the same bound as a slot that is too large.
        if ((uint)index >= InputControlCatalog.GamepadSlots)
            throw new InvalidOperationException($"action '{action}' binds gamepad slot {index}, outside 0..{InputControlCatalog.GamepadSlots - 1}");
    }
}
