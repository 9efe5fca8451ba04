/*
 * Walks every builtin component registration, checking four things. Each creates an instance of
 * its own type, and every editable leaf field takes a new in-range value. Each list field takes an
 * added element. The edited component round-trips through its JSON serializer. A second test
 * checks inspector metadata: preset-driven visibility, ranges, tooltips, search, and attributes
 * read from a small annotated class.
 */
using System.Numerics;
using System.Text.Json;
using Lornera.Engine.Core;
using Lornera.Engine.Editor;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;

namespace Lornera.Tests.Editor;

public class InspectorRegistryTests
{
    // A value the field does not hold yet, inside its declared range.
    static object? Edited(EditableField f, object? current) => f.Kind switch
    {
        FieldKind.Float => f.Max > f.Min ? ((float)current! == f.Min ? f.Max : f.Min) : (float)current! + 0.5f,
        FieldKind.Int => f.Max > f.Min ? ((int)current! == (int)f.Min ? (int)f.Max : (int)f.Min) : (int)current! + 1,
        FieldKind.Bool => !(bool)current!,
        FieldKind.Vec3 => (Vector3)current! + new Vector3(0.5f, 0.25f, -0.5f),
        FieldKind.Color => new Color(0.25f, 0.5f, 0.75f, 0.5f),
        FieldKind.String or FieldKind.AssetRef => "edited/" + current,
        FieldKind.Enum => Enum.GetValues(f.EnumType!).Cast<object>().First(v => !v.Equals(current)),
        FieldKind.EntityRef => new EntityRef(Guid.NewGuid()),
        FieldKind.TextureId => new TextureId(7),
        _ => throw new InvalidOperationException(f.Kind.ToString()),
    };

    /// <summary>
    /// Flattens struct fields one level into their members and drops list fields, which the test
    /// exercises separately through Add, SetAt and GetAt.
    /// </summary>
    static IEnumerable<EditableField> Leaves(IEnumerable<EditableField> fields)
        => fields.SelectMany(f => f.Kind == FieldKind.Struct ? f.Struct!.Fields : f.Kind == FieldKind.List ? [] : [f]);

    [Fact]
    public void EveryBuiltinComponentRegistersAndEditsThroughItsFields()
    {
        var registry = BuiltinComponents.CreateDefaultRegistry();
        var serializers = registry.ToSerializerRegistry();

        // Each registered type is distinct, and each has a matching serializer entry.
        Assert.Equal(registry.All.Count, registry.All.Select(i => i.Type).Distinct().Count());
        Assert.Equal(registry.All.Count, serializers.Count);
        foreach (var info in registry.All)
        {
            var component = info.Create();
            Assert.IsType(info.Type, component);
            foreach (var field in Leaves(info.Fields))
            {
                // The new value differs from the current one, so a setter that kept the old value
                // would fail the equality check.
                var value = Edited(field, field.Get(component));
                field.Set(component, value);
                Assert.True(Equals(value, field.Get(component)), $"{info.TypeId}.{field.Name}");
            }
            foreach (var list in info.Fields.Where(f => f.Kind == FieldKind.List).Select(f => f.List!))
            {
                // Adds one element, then overwrites index 0 and reads it back, checking both the
                // add and the indexed access.
                list.Add(component);
                list.SetAt(component, 0, new Vector3(1, 2, 3));
                Assert.Equal(new Vector3(1, 2, 3), list.GetAt(component, 0));
            }

            // the edited component saves and loads back through the serializer registry
            Assert.True(serializers.TryGetById(info.TypeId, out var entry));
            using var stream = new MemoryStream();
            // The entry writes properties only, so the test wraps them in its own object.
            // Disposing the writer flushes it into the stream before ToArray.
            using (var writer = new Utf8JsonWriter(stream)) { writer.WriteStartObject(); entry!.Write(component, writer); writer.WriteEndObject(); }
            var loaded = entry.Create();
            entry.Read(loaded, JsonDocument.Parse(stream.ToArray()).RootElement);
            // TextureId fields are left out of the after-load comparison; only the other leaves
            // must survive the JSON round trip.
            foreach (var field in Leaves(info.Fields).Where(f => f.Kind != FieldKind.TextureId))
                Assert.True(Equals(field.Get(component), field.Get(loaded)), $"{info.TypeId}.{field.Name} after load");
        }
        Assert.Equal(45, registry.All.Count);
    }

    [Fact]
    public void FieldsCarryInspectorMetadataAndVisibility()
    {
        var registry = BuiltinComponents.CreateDefaultRegistry();
        Assert.True(registry.TryGetById("PhysicsBody2D", out var body));
        var friction = body.Fields.Single(f => f.Name == "Friction");
        var component = (PhysicsBody2D)body.Create();

        component.MaterialPreset = PhysicsMaterialPreset.Ice;
        // Friction is hidden under a named preset such as Ice and shown only for Custom, where its
        // range is 0 to 16.
        Assert.False(friction.IsVisible(component));
        component.MaterialPreset = PhysicsMaterialPreset.Custom;
        Assert.True(friction.IsVisible(component));
        Assert.Equal((0f, 16f), (friction.Min, friction.Max));
        Assert.True(registry.TryGetById("MeshRenderer", out var mesh));
        Assert.Equal("Albedo texture asset (assign by path)", mesh.Fields.Single(f => f.Name == "BaseColorTexture").Tooltip);
        Assert.Contains(registry.Search("light"), i => i.TypeId == "PointLight2D");

        // Read collects tooltip, category, read-only and hidden flags from one field's attributes;
        // HideInInspector alone sets Hidden.
        var meta = InspectorMetadata.Read(typeof(Annotated).GetField(nameof(Annotated.Speed))!);
        Assert.Equal(("Metres per second", "Motion", true, false), (meta.Tooltip, meta.Category, meta.ReadOnly, meta.Hidden));
        Assert.True(InspectorMetadata.Read(typeof(Annotated).GetField(nameof(Annotated.Secret))!).Hidden);
    }

    sealed class Annotated
    {
        [Tooltip("Metres per second"), Category("Motion"), ReadOnly] public float Speed;
        [HideInInspector] public int Secret;
    }
}
