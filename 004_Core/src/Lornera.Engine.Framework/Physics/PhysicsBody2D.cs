/*
 * Bridges an entity's authored 2D physics settings to a body in a fixed-point 2D physics world and
 * copies the simulated pose back to the entity each fixed tick. The authored properties are turned
 * into a body definition, or a definition given through Configure is used instead, then validated
 * and hashed, and the body is rebuilt only when that hash changes. The owning scene calls
 * EnsureBodyCreated for every bound, active body before it steps. Lifecycle callbacks track the
 * world the entity belongs to and destroy the body on disable, detach or world exit. The binding
 * state is also folded into a hash the scene checks on snapshot restore.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Physics;
using Lornera.Engine.Physics.Physics2D;

namespace Lornera.Engine.Framework;

/// <summary>Public author-facing component over a live deterministic 2D body.</summary>
public sealed class PhysicsBody2D : ScriptComponent
{
    /// <summary>
    /// Scene the body lives in: either the Configure scene or the world's shared scene, filled
    /// lazily by ResolveScene.
    /// </summary>
    private PhysicsScene2D? _scene;
    private PhysicsScene2D? _configuredScene;
    /// <summary>
    /// Used in place of the authored properties whenever _manualConfiguration is set.
    /// </summary>
    private BodyDef2D _configuredDefinition;
    private World? _membershipWorld;
    private bool _manualConfiguration;
    /// <summary>
    /// Hash of the definition the live body was built from, reset to 0 by DestroyBody so the next
    /// EnsureBodyCreated builds a body again.
    /// </summary>
    private uint _liveAuthoringHash;

    public BodyType2D BodyType { get; set; } = BodyType2D.Dynamic;
    public ShapeType2D Shape { get; set; } = ShapeType2D.Circle;
    public float Radius { get; set; } = 0.5f;
    /// <summary>
    /// Default triangle, read only when Shape is ConvexPolygon; the list must hold 3 to 64 points
    /// by build time.
    /// </summary>
    public List<Vector3> Vertices { get; } = [new(-0.5f, -0.5f, 0), new(0.5f, -0.5f, 0), new(0, 0.5f, 0)];
    public Vector3 CapsuleA { get; set; } = new(0, -0.5f, 0);
    public Vector3 CapsuleB { get; set; } = new(0, 0.5f, 0);
    public float AngleDegrees { get; set; }
    public Vector3 InitialLinearVelocity { get; set; }
    public float InitialAngularVelocity { get; set; }
    public float Density { get; set; } = 1f;
    public PhysicsMaterialPreset MaterialPreset { get; set; } = PhysicsMaterialPreset.Default;
    public float Friction { get; set; } = 0.3f;
    public float Restitution { get; set; }
    public bool FixedRotation { get; set; }
    public bool Bullet { get; set; }
    /// <summary>
    /// Stored as int and reinterpreted bit for bit as uint in BuildDefinition, so -1 means all 32
    /// bits set.
    /// </summary>
    public int CategoryBits { get; set; } = unchecked((int)CollisionFilter.DefaultCategoryBits);
    public int MaskBits { get; set; } = unchecked((int)CollisionFilter.AllBits);
    public int GroupIndex { get; set; }
    public bool IsSensor { get; set; }
    public int UserData { get; set; }
    public BodyId2D Body { get; private set; } = BodyId2D.Invalid;
    public bool HasLiveBody => _scene is not null && _scene.World.IsValid(Body);

    public PhysicsScene2D? Scene => _scene;

    /// <summary>
    /// Creates the body on the next fixed-step scene update.
    /// </summary>
    public PhysicsBody2D Configure(PhysicsScene2D scene, in BodyDef2D definition)
    {
        // Any existing body is destroyed now; the new one is built from the stored definition when
        // the scene next calls EnsureBodyCreated, where a default Position is replaced by the
        // entity's X and Y.
        ArgumentNullException.ThrowIfNull(scene);
        DestroyBody();
        _configuredScene = scene;
        _scene = scene;
        _configuredDefinition = definition;
        _manualConfiguration = true;
        return this;
    }

    public override void OnStart()
    {
        var world = Entity.World ?? throw new InvalidOperationException("PhysicsBody2D must belong to a World before it starts.");
        // Binding makes the scene claim this world as owner, so a scene already owned by another
        // world throws here at start.
        var scene = ResolveScene(world);
        scene.Bind(world);
    }

    public override void OnFixedTick(in TickContext context)
    {
        var world = Entity.World;
        if (world is null)
        {
            return;
        }

        // Every bound body calls StepOnce, but the scene steps at most once per tick value, so
        // several bodies in one tick produce one step; that call also creates or rebuilds bodies
        // before stepping.
        var scene = ResolveScene(world);
        scene.StepOnce(world, context.Tick, context.FixedDelta);
        if (!scene.World.IsValid(Body))
        {
            return;
        }

        var position = scene.World.GetPosition(Body);
        var angle = scene.World.GetAngle(Body);
        // Only X and Y come from the simulation, Z is kept from the entity, and rotation is the
        // body angle in radians about the Z axis.
        Entity.Position = new Vector3(position.X.ToFloat(), position.Y.ToFloat(), Entity.Position.Z);
        Entity.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angle.ToFloat());
    }

    public override void OnDisable() => DestroyBody();

    public override void OnDetach() => DestroyBody();

    public override void OnWorldEnter(World world)
    {
        _membershipWorld = world;
        // A Configure scene wins; otherwise the world's shared scene is used.
        _scene = _configuredScene ?? PhysicsScene2D.ForWorld(world);
    }

    public override void OnWorldExit(World world)
    {
        // Exits from a world other than the recorded one are ignored.
        if (!ReferenceEquals(_membershipWorld, world))
        {
            return;
        }

        DestroyBody();
        _membershipWorld = null;
        // A scene given through Configure survives leaving the world, while the shared per-world
        // scene is dropped so a later entry resolves that world's scene.
        if (_configuredScene is null)
        {
            _scene = null;
        }
    }

    internal bool IsBoundTo(PhysicsScene2D scene, World owner) => ReferenceEquals(_membershipWorld, owner) && ReferenceEquals(ResolveScene(owner), scene);

    internal void EnsureBodyCreated()
    {
        // Inactive components, or ones never placed in a world, lose their body instead of getting
        // one.
        if (!ActiveInHierarchy || _membershipWorld is null)
        {
            DestroyBody();
            return;
        }

        var scene = ResolveScene(_membershipWorld);
        var definition = _manualConfiguration ? _configuredDefinition : BuildDefinition();
        // The hash is taken before the entity position is filled in below, so a body positioned
        // from the entity is not rebuilt when the entity later moves; only a change to the
        // definition triggers a rebuild.
        var authoringHash = HashConfiguredDefinition(definition);
        if (scene.World.IsValid(Body) && authoringHash == _liveAuthoringHash)
        {
            return;
        }
        // Authored definitions are built with a default Position, so they start at the entity's X
        // and Y; a manual definition placed exactly at the origin gets the same treatment.
        if (definition.Position == default)
        {
            var position = Entity.Position;
            definition.Position = new FixVec2(Fixed(position.X, "entity position X"), Fixed(position.Y, "entity position Y"));
        }

        // The replacement is created before the old body is destroyed, so if CreateBody throws,
        // the previous body and its hash stay as they were.
        var replacement = scene.World.CreateBody(ref definition);
        var previous = Body;
        if (scene.World.IsValid(previous))
        {
            scene.World.DestroyBody(previous);
        }
        Body = replacement;
        _liveAuthoringHash = authoringHash;
    }

    private PhysicsScene2D ResolveScene(World owner)
    {
        _membershipWorld ??= owner;
        // Fills both fields lazily on first use, so a scene is resolved even when OnWorldEnter was
        // not seen first.
        return _scene ??= _configuredScene ?? PhysicsScene2D.ForWorld(owner);
    }

    private void DestroyBody()
    {
        if (_scene is not null && _scene.World.IsValid(Body))
        {
            _scene.World.DestroyBody(Body);
        }

        Body = BodyId2D.Invalid;
        _liveAuthoringHash = 0;
    }

    /// <summary>
    /// Folds the entity identity, enable and activity flags, the live body handle, the hash it was
    /// built from and the hash of the current definition, so a restore is refused when authoring
    /// changed since the snapshot even before the body is rebuilt; invalid authored properties
    /// throw from BuildDefinition here too.
    /// </summary>
    internal void FoldRollbackBinding(ref Fnv1a32 hash)
    {
        Span<byte> identity = stackalloc byte[16];
        Entity.Id.TryWriteBytes(identity);
        foreach (var value in identity)
        {
            hash.FoldByte(value);
        }
        hash.Fold(Enabled);
        hash.Fold(ActiveInHierarchy);
        hash.Fold(Body.Index);
        hash.Fold(Body.Generation);
        hash.Fold(_liveAuthoringHash);
        var definition = _manualConfiguration ? _configuredDefinition : BuildDefinition();
        hash.Fold(HashConfiguredDefinition(definition));
    }

    private BodyDef2D BuildDefinition()
    {
        // Every check below throws InvalidOperationException naming the field, so an invalid
        // property never yields a partial definition.
        var density = RequirePositive(Fixed(Density, "Density"), "Density");

        var definition = Shape switch
        {
            ShapeType2D.Circle => BodyDef2D.Circle(default, RequirePositive(Fixed(Radius, "Radius"), "Radius"), BodyType),
            ShapeType2D.ConvexPolygon => BodyDef2D.ConvexPolygon(default, BuildVertices(), BodyType),
            ShapeType2D.Capsule => BodyDef2D.Capsule(default, Fixed2(CapsuleA, "CapsuleA"), Fixed2(CapsuleB, "CapsuleB"), RequirePositive(Fixed(Radius, "Radius"), "Radius"), BodyType),
            _ => throw new InvalidOperationException($"Unsupported 2D shape '{Shape}'."),
        };
        // Runs after the switch, so the capsule endpoints and radius are range-checked first.
        if (Shape == ShapeType2D.Capsule && CapsuleA == CapsuleB)
        {
            throw new InvalidOperationException("CapsuleA and CapsuleB must differ.");
        }
        // Any preset other than Custom ignores the Friction and Restitution properties.
        var (friction, restitution) = PhysicsMaterialPresets.Resolve(MaterialPreset, Friction, Restitution);
        ValidateMaterial(friction, restitution);
        // For example, 90 degrees becomes about 1.5708 radians; only the radian result is
        // range-checked.
        definition.Angle = Fixed(AngleDegrees * (MathF.PI / 180f), "AngleDegrees");
        definition.LinearVelocity = Fixed2(InitialLinearVelocity, "InitialLinearVelocity");
        definition.AngularVelocity = Fixed(InitialAngularVelocity, "InitialAngularVelocity");
        definition.Density = density;
        definition.Friction = Fixed(friction, "Friction");
        definition.Restitution = Fixed(restitution, "Restitution");
        definition.FixedRotation = FixedRotation;
        definition.Bullet = Bullet;
        definition.Filter = new CollisionFilter(unchecked((uint)CategoryBits), unchecked((uint)MaskBits), GroupIndex);
        definition.IsSensor = IsSensor;
        definition.UserData = UserData;
        return definition;
    }

    private FixVec2[] BuildVertices()
    {
        if (Vertices.Count is < 3 or > 64)
        {
            throw new InvalidOperationException("A 2D polygon requires 3..64 vertices.");
        }

        var result = new FixVec2[Vertices.Count];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = Fixed2(Vertices[i], $"Vertices[{i}]");
        }

        return result;
    }

    /// <summary>
    /// The vertex count is folded before the vertices so arrays of different lengths do not run
    /// together; null and empty arrays hash the same.
    /// </summary>
    private static uint HashConfiguredDefinition(in BodyDef2D definition)
    {
        var hash = Fnv1a32.Create();
        hash.Fold((int)definition.Type);
        hash.Fold((int)definition.Shape);
        hash.Fold(definition.Position);
        hash.Fold(definition.Angle);
        hash.Fold(definition.LinearVelocity);
        hash.Fold(definition.AngularVelocity);
        hash.Fold(definition.Radius);
        hash.Fold(definition.CapsuleA);
        hash.Fold(definition.CapsuleB);
        hash.Fold(definition.Density);
        hash.Fold(definition.Friction);
        hash.Fold(definition.Restitution);
        hash.Fold(definition.FixedRotation);
        hash.Fold(definition.Bullet);
        hash.Fold(definition.IsSensor);
        hash.Fold(definition.UserData);
        hash.Fold(definition.Filter.CategoryBits);
        hash.Fold(definition.Filter.MaskBits);
        hash.Fold(definition.Filter.GroupIndex);
        hash.Fold(definition.Layer);
        hash.Fold(definition.Vertices?.Length ?? 0);
        if (definition.Vertices is not null)
        {
            foreach (var vertex in definition.Vertices)
            {
                hash.Fold(vertex);
            }
        }
        return hash.Value;
    }

    private static FixVec2 Fixed2(Vector3 value, string name) => new(Fixed(value.X, $"{name}.X"), Fixed(value.Y, $"{name}.Y"));

    /// <summary>
    /// Rejects NaN, infinities and magnitudes above 32000 before conversion; for example 32000.5
    /// throws with the given field name.
    /// </summary>
    internal static Fixed32 Fixed(float value, string name)
    {
        const float maximum = 32000f;
        if (!float.IsFinite(value) || value is < -maximum or > maximum)
        {
            throw new InvalidOperationException($"{name} must be finite and inside the Fixed32 range.");
        }

        return Fixed32.FromFloat(value);
    }

    /// <summary>
    /// Checks the converted raw value, so a positive float that converts to raw 0 is rejected as
    /// well.
    /// </summary>
    internal static Fixed32 RequirePositive(Fixed32 value, string name)
    {
        if (value.Raw <= 0)
        {
            throw new InvalidOperationException($"{name} must be positive.");
        }

        return value;
    }

    /// <summary>
    /// All preset values fall inside these ranges, while custom values such as friction 20 or
    /// restitution 1.5 throw.
    /// </summary>
    internal static void ValidateMaterial(float friction, float restitution)
    {
        if (!float.IsFinite(friction) || friction is < 0f or > 16f)
        {
            throw new InvalidOperationException("Friction must be finite and in [0,16].");
        }

        if (!float.IsFinite(restitution) || restitution is < 0f or > 1f)
        {
            throw new InvalidOperationException("Restitution must be finite and in [0,1].");
        }
    }
}
