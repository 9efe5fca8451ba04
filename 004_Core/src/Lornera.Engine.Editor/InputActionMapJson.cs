/*
 * Converts input-action map definitions to and from a fixed JSON shape with schemaVersion,
 * buttons, axes and vectors. Serialization validates the definition first, sorts actions by
 * ordinal name and bindings by a composite string key so that list order does not affect the
 * bytes, and rejects output over the byte cap. Deserialization bounds the document size and
 * nesting depth, then walks the tree strictly: each object must have exactly its listed properties
 * with no duplicates, arrays are capped, enum values must match their exact names, and numbers
 * must fit their types. The assembled definition passes through the same validator before it is
 * returned. Failures surface as InvalidOperationException carrying a path-like context such as
 * "axes[2].analog[0]".
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Editor;

public static class InputActionMapJson
{
    /// <summary>
    /// 256 KiB, or 262144 bytes. It is checked on Serialize output, on file length, on raw byte
    /// arrays and on the UTF-8 length of an element's raw text.
    /// </summary>
    public const int MaxDocumentBytes = 256 * 1024;
    /// <summary>
    /// Passed as JsonDocumentOptions.MaxDepth, so deeper nesting fails the parse with a
    /// JsonException, which Deserialize rewraps.
    /// </summary>
    public const int MaxJsonDepth = 16;
    /// <summary>
    /// Caps each of the top-level buttons, axes and vectors arrays separately.
    /// </summary>
    const int MaximumItems = 256;
    /// <summary>
    /// Caps every per-action array: bindings, positive, negative and analog.
    /// </summary>
    const int MaximumBindingsPerAction = 64;
    /// <summary>
    /// With validation on, the writer throws if a property or value is written where the JSON
    /// structure does not allow it, instead of emitting malformed output.
    /// </summary>
    static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        SkipValidation = false
    };

    public static byte[] Serialize(InputActionMapDefinition definition)
    {
        // Validation runs before any writing, so a definition the validator rejects yields no
        // bytes.
        InputActionDefinitionValidator.Validate(definition);
        using var stream = new MemoryStream();
        // The writer is disposed in this inner block so that its buffered output is flushed into
        // the stream before stream.Length is checked below.
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", InputActionMapDefinition.CurrentSchemaVersion);
            writer.WriteStartArray("buttons");
            // Ordinal name order makes the output independent of list order and of the current
            // culture.
            foreach (var action in definition.Buttons.OrderBy(value => value.Name, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", action.Name);
                writer.WriteStartArray("bindings");
                // Bindings are ordered by the string from BindingSortKey, compared ordinally.
                foreach (var binding in action.Bindings.OrderBy(BindingSortKey, StringComparer.Ordinal))
                    WriteBinding(writer, binding);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("axes");
            foreach (var action in definition.Axes.OrderBy(value => value.Name, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", action.Name);
                WriteBindings(writer, "positive", action.Positive);
                WriteBindings(writer, "negative", action.Negative);
                writer.WriteStartArray("analog");
                // Analog entries are ordered by gamepad index, then by the axis enum's numeric
                // value.
                foreach (var binding in action.Analog.OrderBy(value => value.GamepadIndex).ThenBy(value => value.Axis))
                {
                    writer.WriteStartObject();
                    // The axis is written as its enum name, which is the only form ReadEnum
                    // accepts back.
                    writer.WriteString("axis", binding.Axis.ToString());
                    writer.WriteNumber("gamepad", binding.GamepadIndex);
                    writer.WriteNumber("scale", binding.Scale);
                    writer.WriteNumber("deadZone", binding.DeadZone);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("vectors");
            foreach (var action in definition.Vectors.OrderBy(value => value.Name, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", action.Name);
                writer.WriteString("x", action.AxisX);
                writer.WriteString("y", action.AxisY);
                writer.WriteBoolean("normalize", action.Normalize);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // Size is checked after writing, so oversized output is never returned, since Deserialize
        // would refuse it anyway.
        if (stream.Length > MaxDocumentBytes)
            throw new InvalidOperationException($"input-action JSON exceeds {MaxDocumentBytes} bytes");
        return stream.ToArray();
    }

    public static string SerializeText(InputActionMapDefinition definition)
        => Encoding.UTF8.GetString(Serialize(definition));

    /// <summary>
    /// The existence and length checks use file metadata, so an oversized file is rejected without
    /// being read. Deserialize then checks the actual byte count again.
    /// </summary>
    public static InputActionMapDefinition DeserializeFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("input-action configuration not found", path);
        if (info.Length > MaxDocumentBytes)
            throw new InvalidOperationException($"input-action JSON exceeds {MaxDocumentBytes} bytes");
        return Deserialize(File.ReadAllBytes(path));
    }

    public static InputActionMapDefinition Deserialize(byte[] utf8)
    {
        if (utf8 is null)
            throw new ArgumentNullException(nameof(utf8));
        if (utf8.Length > MaxDocumentBytes)
            throw new InvalidOperationException($"input-action JSON exceeds {MaxDocumentBytes} bytes");
        try
        {
            // Parsing is strict: trailing commas and comments are rejected, and depth is capped.
            using var document = JsonDocument.Parse(utf8, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = MaxJsonDepth
            });
            return DeserializeCore(document.RootElement);
        }
        catch (JsonException error)
        {
            // JSON parse errors are rewrapped as InvalidOperationException, the type every other
            // check in this class throws.
            throw new InvalidOperationException("invalid input-action JSON: " + error.Message, error);
        }
    }

    /// <summary>
    /// Size is measured on the element's raw JSON text re-encoded as UTF-8. No depth option applies
    /// here, so depth is whatever the caller's document allowed when it was parsed.
    /// </summary>
    public static InputActionMapDefinition Deserialize(JsonElement root)
    {
        var text = root.GetRawText();
        if (Encoding.UTF8.GetByteCount(text) > MaxDocumentBytes)
            throw new InvalidOperationException($"input-action JSON exceeds {MaxDocumentBytes} bytes");
        return DeserializeCore(root);
    }

    static InputActionMapDefinition DeserializeCore(JsonElement root)
    {
        // ValidateObject guarantees that all four properties exist, so the GetProperty calls
        // inside ReadInt and ReadArray below find them.
        ValidateObject(root, "root", "schemaVersion", "buttons", "axes", "vectors");
        var version = ReadInt(root, "schemaVersion", "root");
        // An exact match is required, so both older and newer schema versions are rejected.
        if (version != InputActionMapDefinition.CurrentSchemaVersion)
            throw new InvalidOperationException($"unsupported input-action schemaVersion {version}; expected {InputActionMapDefinition.CurrentSchemaVersion}");

        var buttonItems = ReadArray(root, "buttons", "root");
        // The length is bounded before it is used as the list's initial capacity.
        BoundArray(buttonItems, MaximumItems, "buttons");
        var buttons = new List<ButtonActionDefinition>(buttonItems.GetArrayLength());
        var index = 0;
        foreach (var entry in buttonItems.EnumerateArray())
        {
            // The post-increment makes the first context "buttons[0]".
            var context = $"buttons[{index++}]";
            ValidateObject(entry, context, "name", "bindings");
            var name = ReadName(entry, "name", context);
            var bindingItems = ReadArray(entry, "bindings", context);
            BoundArray(bindingItems, MaximumBindingsPerAction, context + ".bindings");
            buttons.Add(new ButtonActionDefinition(name, ReadBindings(bindingItems, context + ".bindings")));
        }

        var axisItems = ReadArray(root, "axes", "root");
        BoundArray(axisItems, MaximumItems, "axes");
        var axes = new List<AxisActionDefinition>(axisItems.GetArrayLength());
        index = 0;
        foreach (var entry in axisItems.EnumerateArray())
        {
            var context = $"axes[{index++}]";
            // All three arrays are read first, so a wrong type on any of them fails before any
            // length check runs.
            ValidateObject(entry, context, "name", "positive", "negative", "analog");
            var name = ReadName(entry, "name", context);
            var positiveItems = ReadArray(entry, "positive", context);
            var negativeItems = ReadArray(entry, "negative", context);
            var analogItems = ReadArray(entry, "analog", context);
            BoundArray(positiveItems, MaximumBindingsPerAction, context + ".positive");
            BoundArray(negativeItems, MaximumBindingsPerAction, context + ".negative");
            BoundArray(analogItems, MaximumBindingsPerAction, context + ".analog");
            var analogBindings = new List<GamepadAxisBindingDefinition>(analogItems.GetArrayLength());
            var analogIndex = 0;
            foreach (var analogEntry in analogItems.EnumerateArray())
            {
                var analogContext = $"{context}.analog[{analogIndex++}]";
                ValidateObject(analogEntry, analogContext, "axis", "gamepad", "scale", "deadZone");
                // Arguments are evaluated left to right, so the first invalid field in this order
                // is the one reported. Passing Unknown as endExclusive rejects Unknown and every
                // value numerically above it.
                analogBindings.Add(new GamepadAxisBindingDefinition(
                    ReadEnum<GamepadAxis>(analogEntry, "axis", analogContext, endExclusive: GamepadAxis.Unknown),
                    ReadInt(analogEntry, "gamepad", analogContext),
                    ReadFloat(analogEntry, "scale", analogContext),
                    ReadFloat(analogEntry, "deadZone", analogContext)));
            }
            axes.Add(new AxisActionDefinition(
                name,
                ReadBindings(positiveItems, context + ".positive"),
                ReadBindings(negativeItems, context + ".negative"),
                analogBindings));
        }

        var vectorItems = ReadArray(root, "vectors", "root");
        BoundArray(vectorItems, MaximumItems, "vectors");
        var vectors = new List<Vector2ActionDefinition>(vectorItems.GetArrayLength());
        index = 0;
        foreach (var entry in vectorItems.EnumerateArray())
        {
            var context = $"vectors[{index++}]";
            ValidateObject(entry, context, "name", "x", "y", "normalize");
            vectors.Add(new Vector2ActionDefinition(
                ReadName(entry, "name", context),
                ReadName(entry, "x", context),
                ReadName(entry, "y", context),
                ReadBool(entry, "normalize", context)));
        }

        var definition = new InputActionMapDefinition(buttons, axes, vectors, version);
        // The same validator that Serialize runs first, applied here after the structural checks,
        // so a returned definition is one Serialize will accept.
        InputActionDefinitionValidator.Validate(definition);
        return definition;
    }

    /// <summary>
    /// Each element's "source" is read first, and it decides which property set the element may
    /// have.
    /// </summary>
    static List<InputBinding> ReadBindings(JsonElement array, string context)
    {
        var results = new List<InputBinding>(array.GetArrayLength());
        var index = 0;
        foreach (var entry in array.EnumerateArray())
        {
            var entryContext = $"{context}[{index++}]";
            if (entry.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException(entryContext + " must be an object");
            // Duplicates are rejected before "source" is read, so it never matters which duplicate
            // GetProperty would pick.
            EnsureNoDuplicateProperties(entry, entryContext);
            var source = ReadEnum<BindingSource>(entry, "source", entryContext);
            switch (source)
            {
                case BindingSource.Key:
                    // Once the source is known, the allowed properties are fixed. For example, a
                    // Key binding that also carries "gamepad" is rejected as an unknown property.
                    ValidateObject(entry, entryContext, "source", "key");
                    // None and Unknown are refused, along with any key numerically above Unknown.
                    results.Add(InputBinding.FromKey(ReadEnum<Key>(entry, "key", entryContext, endExclusive: Key.Unknown, excluded: Key.None)));
                    break;
                case BindingSource.PointerButton:
                    ValidateObject(entry, entryContext, "source", "button");
                    // No bounds are given here, so any exactly named PointerButton member is
                    // accepted.
                    results.Add(InputBinding.FromButton(ReadEnum<PointerButton>(entry, "button", entryContext)));
                    break;
                case BindingSource.Virtual:
                    ValidateObject(entry, entryContext, "source", "id");
                    // Any 32-bit integer is accepted as a virtual id at this stage.
                    results.Add(InputBinding.FromVirtual(ReadInt(entry, "id", entryContext)));
                    break;
                case BindingSource.Gamepad:
                    ValidateObject(entry, entryContext, "source", "button", "gamepad");
                    results.Add(InputBinding.FromGamepad(
                        ReadEnum<GamepadButton>(entry, "button", entryContext, endExclusive: GamepadButton.Unknown),
                        ReadInt(entry, "gamepad", entryContext)));
                    break;
                // Reached by a source name that parses as a BindingSource member but has no case
                // above.
                default:
                    throw new InvalidOperationException(entryContext + ".source is unsupported");
            }
        }
        return results;
    }

    /// <summary>
    /// Uses the same ordinal BindingSortKey order as button bindings, so positive and negative
    /// lists are also written deterministically.
    /// </summary>
    static void WriteBindings(
        Utf8JsonWriter writer,
        string property,
        IReadOnlyList<InputBinding> bindings)
    {
        writer.WriteStartArray(property);
        foreach (var binding in bindings.OrderBy(BindingSortKey, StringComparer.Ordinal))
            WriteBinding(writer, binding);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Property names match what ReadBindings expects for each source. A source without a case here
    /// writes only "source", which ReadBindings rejects on input.
    /// </summary>
    static void WriteBinding(Utf8JsonWriter writer, InputBinding binding)
    {
        writer.WriteStartObject();
        writer.WriteString("source", binding.Source.ToString());
        switch (binding.Source)
        {
            case BindingSource.Key:
                writer.WriteString("key", binding.Key.ToString());
                break;
            case BindingSource.PointerButton:
                writer.WriteString("button", binding.Button.ToString());
                break;
            case BindingSource.Virtual:
                writer.WriteNumber("id", binding.VirtualId);
                break;
            case BindingSource.Gamepad:
                writer.WriteString("button", binding.GamepadButton.ToString());
                writer.WriteNumber("gamepad", binding.GamepadIndex);
                break;
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// The leading digit groups bindings in the order Key, PointerButton, Virtual, Gamepad.
    /// Zero-padding makes ordinal string order follow numeric order for non-negative values that
    /// fit the width: key 7 gives "0:0007", which sorts before key 42 at "0:0042", and gamepad 1
    /// button 3 gives "3:01:0003".
    /// </summary>
    static string BindingSortKey(InputBinding binding)
        => binding.Source switch
        {
            BindingSource.Key => "0:" + ((int)binding.Key).ToString("D4", CultureInfo.InvariantCulture),
            BindingSource.PointerButton => "1:" + ((int)binding.Button).ToString("D4", CultureInfo.InvariantCulture),
            BindingSource.Virtual => "2:" + binding.VirtualId.ToString("D8", CultureInfo.InvariantCulture),
            BindingSource.Gamepad => "3:"
                + binding.GamepadIndex.ToString("D2", CultureInfo.InvariantCulture)
                + ":" + ((int)binding.GamepadButton).ToString("D4", CultureInfo.InvariantCulture),
            _ => "9"
        };

    /// <summary>
    /// Enforces an exact property set. An unknown property is reported first, at the first offender
    /// in document order. A missing one is reported after that, following the order of the required
    /// list.
    /// </summary>
    static void ValidateObject(JsonElement value, string context, params string[] required)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException(context + " must be an object");
        EnsureNoDuplicateProperties(value, context);
        var actual = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!required.Contains(property.Name, StringComparer.Ordinal))
                throw new InvalidOperationException(context + " contains unknown property '" + property.Name + "'");
            actual.Add(property.Name);
        }
        foreach (var name in required)
        {
            if (!actual.Contains(name))
                throw new InvalidOperationException(context + " is missing required property '" + name + "'");
        }
    }

    /// <summary>
    /// EnumerateObject yields every property, including repeated names, which a name lookup alone
    /// would not reveal.
    /// </summary>
    static void EnsureNoDuplicateProperties(JsonElement value, string context)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!seen.Add(property.Name))
                throw new InvalidOperationException(context + " contains duplicate property '" + property.Name + "'");
    }

    /// <summary>
    /// Callers run ValidateObject on the owner first, so the property is known to exist and only
    /// its kind needs checking.
    /// </summary>
    static JsonElement ReadArray(JsonElement owner, string property, string context)
    {
        var value = owner.GetProperty(property);
        if (value.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException(context + "." + property + " must be an array");
        return value;
    }

    /// <summary>
    /// Called before the array's length is used as a list capacity or enumerated.
    /// </summary>
    static void BoundArray(JsonElement value, int maximum, string context)
    {
        if (value.GetArrayLength() > maximum)
            throw new InvalidOperationException($"{context} exceeds the limit of {maximum}");
    }

    /// <summary>
    /// What counts as a valid name is decided by InputActionDefinitionValidator.IsValidName, the
    /// same rule the validator applies.
    /// </summary>
    static string ReadName(JsonElement owner, string property, string context)
    {
        var value = ReadString(owner, property, context);
        if (!InputActionDefinitionValidator.IsValidName(value))
            throw new InvalidOperationException(context + "." + property + " is not a valid input-action name");
        return value;
    }

    static string ReadString(JsonElement owner, string property, string context)
    {
        var value = owner.GetProperty(property);
        if (value.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException(context + "." + property + " must be a string");
        // GetString returns null only for a JSON null, which the kind check has already excluded,
        // so the fallback is never reached.
        return value.GetString() ?? string.Empty;
    }

    static int ReadInt(JsonElement owner, string property, string context)
    {
        var value = owner.GetProperty(property);
        // TryGetInt32 fails for fractional values such as 1.5 and for out-of-range values such as
        // 3000000000.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
            throw new InvalidOperationException(context + "." + property + " must be a 32-bit integer");
        return result;
    }

    static float ReadFloat(JsonElement owner, string property, string context)
    {
        var value = owner.GetProperty(property);
        // Literals too large for a float are rejected either by TryGetSingle itself or by the
        // infinity check.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetSingle(out var result)
            || float.IsNaN(result) || float.IsInfinity(result))
        {
            throw new InvalidOperationException(context + "." + property + " must be a finite number");
        }
        return result;
    }

    static bool ReadBool(JsonElement owner, string property, string context)
    {
        var value = owner.GetProperty(property);
        // Only the true and false literals are accepted. A string such as "true" fails.
        if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new InvalidOperationException(context + "." + property + " must be a boolean");
        return value.GetBoolean();
    }

    /// <summary>
    /// The text must round-trip through ToString exactly. Enum.TryParse, with case-insensitivity
    /// off, also accepts numeric strings: "3" would parse, but its ToString gives a member name, so
    /// the comparison rejects it.
    /// </summary>
    static T ReadEnum<T>(
        JsonElement owner,
        string property,
        string context,
        T? endExclusive = null,
        T? excluded = null)
        where T : struct, Enum
    {
        var text = ReadString(owner, property, context);
        if (!Enum.TryParse(text, false, out T value) || !string.Equals(text, value.ToString(), StringComparison.Ordinal))
            throw new InvalidOperationException($"{context}.{property} has unknown {typeof(T).Name} value '{text}'");
        // Bounds are compared as ints, so enum values are converted to their numeric form here.
        var numeric = Convert.ToInt32(value);
        // Every value at or above endExclusive is refused, which treats that member as a sentinel
        // and closes off anything declared numerically after it.
        if (endExclusive.HasValue && numeric >= Convert.ToInt32(endExclusive.Value))
            throw new InvalidOperationException($"{context}.{property} cannot use sentinel '{text}'");
        // Refuses exactly one value, such as Key.None for key bindings.
        if (excluded.HasValue && numeric == Convert.ToInt32(excluded.Value))
            throw new InvalidOperationException($"{context}.{property} cannot use '{text}'");
        return value;
    }
}
