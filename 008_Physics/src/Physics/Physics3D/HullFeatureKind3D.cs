namespace Lornera.Engine.Physics.Physics3D;

/// <summary>Kind tag of a contact feature token (<c>token &gt;&gt; 10</c>); the low ten bits hold the
/// feature's index. Rounded shapes (sphere, capsule) tag their surface with the face value.</summary>
internal enum HullFeatureKind3D
{
    Vertex = 1,
    Edge = 2,
    Face = 3,
    Surface = 3,
}
