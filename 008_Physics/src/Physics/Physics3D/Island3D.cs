/*
 * Kinds of OBB contact axis: a face of A, a face of B, or an edge.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal enum ObbContactAxisKind3D : byte
{
    FaceA,
    FaceB,
    Edge,
}
