/*
 * Keeps an entity in step with a body in a fixed-point 3D physics scene that belongs to the
 * entity's world. The scene and membership world are filled in lazily from whichever callback
 * first sees the world, and they are cleared only by an exit from that same world. Each fixed tick
 * asks the scene to step and then copies the body's fixed-point pose back into the entity's float
 * transform. EnsureBodyCreated builds a body definition from the authored properties and rebuilds
 * the body only when that definition's hash changes. Disable, detach and world exit all destroy
 * the body.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Physics;
using Lornera.Engine.Physics.Physics3D;

namespace Lornera.Engine.Framework;

/// <summary>Public author-facing component over a live deterministic 3D body.</summary>
public sealed class PhysicsBody3D : ScriptComponent
{
    private PhysicsScene3D? _scene;
    private World? _membershipWorld;
    /// <summary>
    /// Hash of the definition the live body was built from. It is reset to 0 whenever the body is
    /// destroyed.
    /// </summary>
    private uint _liveAuthoringHash;

    public BodyType3D BodyType { get; set; } = BodyType3D.Dynamic;
    public ShapeType3D Shape { get; set; } = ShapeType3D.Sphere;
    public float Radius { get; set; } = 0.5f;
    public Vector3 HalfExtents { get; set; } = new(0.5f);
    public float HalfHeight { get; set; } = 0.5f;
    public List<Vector3> HullVertices { get; } =
        [new(-0.5f, 0, -0.5f), new(0.5f, 0, -0.5f), new(0, 0, 0.5f), new(0, 0.5f, 0)];
    public Vector3 InitialLinearVelocity { get; set; }
    public Vector3 InitialAngularVelocity { get; set; }
    public float Density { get; set; } = 1f;
    public PhysicsMaterialPreset MaterialPreset { get; set; } = PhysicsMaterialPreset.Default;
    public float Friction { get; set; } = 0.3f;
    public float Restitution { get; set; }
    public bool FixedRotation { get; set; }
    public bool Bullet { get; set; }
    /// <summary>
    /// Stored as int but cast unchecked to uint in BuildDefinition, so -1 becomes a mask with all
    /// 32 bits set.
    /// </summary>
    public int CategoryBits { get; set; } = unchecked((int)CollisionFilter.DefaultCategoryBits);
    public int MaskBits { get; set; } = unchecked((int)CollisionFilter.AllBits);
    public int GroupIndex { get; set; }
    public bool IsSensor { get; set; }
    public int UserData { get; set; }
    public BodyId3D Body { get; private set; } = BodyId3D.Invalid;

    public PhysicsScene3D? Scene => _scene;

    public override void OnStart()
    {
        // A component that starts without a world throws rather than running unbound.
        var world = Entity!.World ?? throw new InvalidOperationException("PhysicsBody3D must belong to a World before it starts.");
        ResolveScene(world).Bind(world);
    }

    public override void OnFixedTick(in TickContext context)
    {
        var world = Entity!.World;
        if (world is null)
        {
            return;
        }

        var scene = ResolveScene(world);
        // The scene steps before the pose is read, so the entity receives the post-step position.
        scene.StepOnce(world, context.Tick, context.FixedDelta);
        // With no valid body (not yet created, or destroyed), the entity keeps its authored
        // transform.
        if (!scene.World.IsValid(Body))
        {
            return;
        }

        var position = scene.World.GetPosition(Body);
        var orientation = scene.World.GetOrientation(Body);
        Entity.Position = new Vector3(position.X.ToFloat(), position.Y.ToFloat(), position.Z.ToFloat());
        // The quaternion is normalized after the fixed-to-float conversion, which can leave it
        // slightly off unit length.
        Entity.Rotation = Quaternion.Normalize(new Quaternion(orientation.X.ToFloat(), orientation.Y.ToFloat(), orientation.Z.ToFloat(), orientation.W.ToFloat()));
    }

    public override void OnDisable() => DestroyBody();

    public override void OnDetach() => DestroyBody();

    public override void OnWorldEnter(World world)
    {
        _membershipWorld = world;
        _scene = PhysicsScene3D.ForWorld(world);
    }

    public override void OnWorldExit(World world)
    {
        // An exit from a world other than the one joined is ignored, so the body and scene
        // survive.
        if (!ReferenceEquals(_membershipWorld, world))
        {
            return;
        }

        DestroyBody();
        _membershipWorld = null;
        _scene = null;
    }

    /// <summary>
    /// Because &amp;&amp; short-circuits, ResolveScene runs only when membership already matches,
    /// so this check never assigns the membership world.
    /// </summary>
    internal bool IsBoundTo(PhysicsScene3D scene, World owner) => ReferenceEquals(_membershipWorld, owner) && ReferenceEquals(ResolveScene(owner), scene);

    internal void EnsureBodyCreated()
    {
        if (!ActiveInHierarchy || _membershipWorld is null)
        {
            DestroyBody();
            return;
        }

        var scene = ResolveScene(_membershipWorld);
        var definition = BuildDefinition();
        var authoringHash = HashDefinition(definition);
        // The hash is taken before the position is set, so moving the entity alone does not
        // recreate the body. Only a change to the authored settings does.
        if (scene.World.IsValid(Body) && authoringHash == _liveAuthoringHash)
        {
            return;
        }

        var position = Entity!.Position;
        definition.Position = new FixVec3(PhysicsBody2D.Fixed(position.X, "entity position X"),
            PhysicsBody2D.Fixed(position.Y, "entity position Y"), PhysicsBody2D.Fixed(position.Z, "entity position Z"));
        // The replacement is created before the old body is destroyed. If CreateBody throws, the
        // previous body and hash are left in place.
        var replacement = scene.World.CreateBody(in definition);
        var previous = Body;
        if (scene.World.IsValid(previous))
        {
            scene.World.DestroyBody(previous);
        }
        var rotation = Entity.Rotation;
        // Only a non-identity rotation is pushed. For identity, the body keeps whatever
        // orientation CreateBody gave it.
        if (rotation != Quaternion.Identity)
        {
            scene.World.SetOrientation(replacement, new FixQuat(Fixed32.FromFloat(rotation.X), Fixed32.FromFloat(rotation.Y),
                Fixed32.FromFloat(rotation.Z), Fixed32.FromFloat(rotation.W)));
        }
        Body = replacement;
        _liveAuthoringHash = authoringHash;
    }

    private PhysicsScene3D ResolveScene(World owner)
    {
        // The first world seen is kept. Later calls with another world still return the scene of
        // the first one.
        _membershipWorld ??= owner;
        return _scene ??= PhysicsScene3D.ForWorld(owner);
    }

    private void DestroyBody()
    {
        if (_scene is not null && _scene.World.IsValid(Body))
        {
            _scene.World.DestroyBody(Body);
        }

        Body = BodyId3D.Invalid;
        _liveAuthoringHash = 0;
    }

    /// <summary>
    /// Folds the entity id, the activity flags, the body handle, the live hash and a freshly built
    /// definition hash. Authoring edits that have not yet been applied therefore also change the
    /// result.
    /// </summary>
    internal void FoldRollbackBinding(ref Fnv1a32 hash)
    {
        Span<byte> identity = stackalloc byte[16];
        // A Guid always writes exactly 16 bytes here.
        Entity!.Id.TryWriteBytes(identity);
        foreach (var value in identity)
        {
            hash.FoldByte(value);
        }
        hash.Fold(Enabled);
        hash.Fold(ActiveInHierarchy);
        hash.Fold(Body.Index);
        hash.Fold(Body.Generation);
        hash.Fold(_liveAuthoringHash);
        hash.Fold(HashDefinition(BuildDefinition()));
    }

    /// <summary>
    /// Shapes are built at the default position, and EnsureBodyCreated supplies the real one.
    /// Conversion or validation failures throw with the property name, for example "HalfExtents.Y".
    /// </summary>
    private BodyDef3D BuildDefinition()
    {
        var definition = Shape switch
        {
            ShapeType3D.Sphere => BodyDef3D.Sphere(default, Positive(Radius, "Radius"), BodyType),
            ShapeType3D.Box => BodyDef3D.BoxShape(default, new FixVec3(Positive(HalfExtents.X, "HalfExtents.X"),
                Positive(HalfExtents.Y, "HalfExtents.Y"), Positive(HalfExtents.Z, "HalfExtents.Z")), BodyType),
            ShapeType3D.Convex => BodyDef3D.Convex(BuildHull(), default, BodyType),
            ShapeType3D.Capsule => BodyDef3D.Capsule(default, Positive(Radius, "Radius"), Positive(HalfHeight, "HalfHeight"), BodyType),
            _ => throw new InvalidOperationException($"Unsupported 3D shape '{Shape}'."),
        };
        // The preset may replace the component's own Friction and Restitution values before they
        // are validated.
        var (friction, restitution) = PhysicsMaterialPresets.Resolve(MaterialPreset, Friction, Restitution);
        PhysicsBody2D.ValidateMaterial(friction, restitution);
        definition.LinearVelocity = Fixed3(InitialLinearVelocity, "InitialLinearVelocity");
        definition.AngularVelocity = Fixed3(InitialAngularVelocity, "InitialAngularVelocity");
        definition.Density = Positive(Density, "Density");
        definition.Friction = PhysicsBody2D.Fixed(friction, "Friction");
        definition.Restitution = PhysicsBody2D.Fixed(restitution, "Restitution");
        definition.FixedRotation = FixedRotation;
        definition.Bullet = Bullet;
        definition.Filter = new CollisionFilter(unchecked((uint)CategoryBits), unchecked((uint)MaskBits), GroupIndex);
        definition.IsSensor = IsSensor;
        definition.UserData = UserData;
        return definition;
    }

    private FixVec3[] BuildHull()
    {
        // The default list has 4 vertices, so it passes. Adding a 65th vertex makes every build
        // throw, including the rollback hash.
        if (HullVertices.Count is < 4 or > 64)
        {
            throw new InvalidOperationException("A 3D convex hull requires 4..64 vertices.");
        }

        var result = new FixVec3[HullVertices.Count];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = Fixed3(HullVertices[i], $"HullVertices[{i}]");
        }

        return result;
    }

    /// <summary>
    /// Covers everything the definition carries except position and orientation. Hull vertices are
    /// folded in list order, so reordering them also triggers a rebuild.
    /// </summary>
    private static uint HashDefinition(in BodyDef3D definition)
    {
        var hash = Fnv1a32.Create();
        hash.Fold((int)definition.Type);
        hash.Fold((int)definition.Shape);
        Fold(ref hash, definition.LinearVelocity);
        Fold(ref hash, definition.AngularVelocity);
        hash.Fold(definition.Radius);
        Fold(ref hash, definition.HalfExtents);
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
        hash.Fold(definition.HullVertices?.Length ?? 0);
        if (definition.HullVertices is not null)
        {
            foreach (var vertex in definition.HullVertices)
            {
                Fold(ref hash, vertex);
            }
        }
        return hash.Value;
    }

    private static void Fold(ref Fnv1a32 hash, FixVec3 value)
    {
        hash.Fold(value.X);
        hash.Fold(value.Y);
        hash.Fold(value.Z);
    }

    private static Fixed32 Positive(float value, string name) => PhysicsBody2D.RequirePositive(PhysicsBody2D.Fixed(value, name), name);

    /// <summary>
    /// Each axis is converted separately with its own label, for example "InitialLinearVelocity.Z",
    /// in any error.
    /// </summary>
    private static FixVec3 Fixed3(Vector3 value, string name) =>
        new(PhysicsBody2D.Fixed(value.X, $"{name}.X"), PhysicsBody2D.Fixed(value.Y, $"{name}.Y"), PhysicsBody2D.Fixed(value.Z, $"{name}.Z"));
}
