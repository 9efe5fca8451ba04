namespace Lornera.Engine.Physics.Physics3D;

using Lornera.Engine.Core;

internal readonly struct BoxHullTopology3D
{
    private const uint VertexToken = 1024u;
    private const uint EdgeToken = 2048u;
    private const uint FaceToken = 3072u;

    private readonly byte[] _vertexFeatures;
    private readonly byte[] _edgeFeatures;
    private readonly byte[] _faceFeatures;

    public HullTopology3D Topology { get; }

    private BoxHullTopology3D(
        HullTopology3D topology,
        byte[] vertexFeatures,
        byte[] edgeFeatures,
        byte[] faceFeatures)
    {
        Topology = topology;
        _vertexFeatures = vertexFeatures;
        _edgeFeatures = edgeFeatures;
        _faceFeatures = faceFeatures;
    }

    private readonly struct RemappedPoint
    {
        public readonly ManifoldPoint3D Point;
        public readonly Fixed32 Penetration;

        public RemappedPoint(ManifoldPoint3D point, Fixed32 penetration)
        {
            Point = point;
            Penetration = penetration;
        }
    }

    private bool TryRemapToken(uint token, out uint remapped)
    {
        int localIndex = (int)(token & 1023u);

        switch (token >> 10)
        {
            case 1:
                if ((uint)localIndex < _vertexFeatures.Length)
                {
                    remapped = VertexToken | _vertexFeatures[localIndex];
                    return true;
                }

                break;
            case 2:
                if ((uint)localIndex < _edgeFeatures.Length)
                {
                    remapped = EdgeToken | _edgeFeatures[localIndex];
                    return true;
                }

                break;
            case 3:
                if ((uint)localIndex < _faceFeatures.Length)
                {
                    remapped = FaceToken | _faceFeatures[localIndex];
                    return true;
                }

                break;
        }

        remapped = 0;
        return false;
    }

    private static bool TryBoxVertexIndex(FixVec3 vertex, FixVec3 half, out int index)
    {
        index = 0;

        if (!TrySign(vertex.X.Raw, half.X.Raw, out int signX)
            || !TrySign(vertex.Y.Raw, half.Y.Raw, out int signY)
            || !TrySign(vertex.Z.Raw, half.Z.Raw, out int signZ))
        {
            return false;
        }

        index = (signX > 0 ? 1 : 0) | (signY > 0 ? 2 : 0) | (signZ > 0 ? 4 : 0);
        return true;
    }

    private static bool TryBoxEdgeIndex(FixVec3 start, FixVec3 end, FixVec3 half, out int index)
    {
        index = -1;

        if (!TryBoxVertexIndex(start, half, out int startIndex)
            || !TryBoxVertexIndex(end, half, out int endIndex))
        {
            return false;
        }

        int difference = startIndex ^ endIndex;
        int axis = difference switch
        {
            1 => 0,
            2 => 1,
            4 => 2,
            _ => -1
        };

        if (axis < 0)
        {
            return false;
        }

        int otherBits = axis switch
        {
            0 => ((startIndex >> 1) & 1) | (((startIndex >> 2) & 1) << 1),
            1 => (startIndex & 1) | (((startIndex >> 2) & 1) << 1),
            _ => (startIndex & 1) | (((startIndex >> 1) & 1) << 1)
        };

        index = axis * 4 + otherBits;
        return true;
    }

    private static bool TryBoxFaceIndex(ConvexPlane3D plane, out int index)
    {
        index = -1;
        int nonzeroCount = (plane.UnitX != 0 ? 1 : 0)
            + (plane.UnitY != 0 ? 1 : 0)
            + (plane.UnitZ != 0 ? 1 : 0);

        if (nonzeroCount != 1)
        {
            return false;
        }

        int axis;
        int unitSign;

        if (plane.UnitX != 0)
        {
            axis = 0;
            unitSign = plane.UnitX;
        }
        else if (plane.UnitY != 0)
        {
            axis = 1;
            unitSign = plane.UnitY;
        }
        else
        {
            axis = 2;
            unitSign = plane.UnitZ;
        }

        if (unitSign != Fixed32.One.Raw && unitSign != -Fixed32.One.Raw)
        {
            return false;
        }

        index = axis * 2 + (unitSign > 0 ? 1 : 0);
        return true;
    }

    private static bool TrySign(int coordinate, int half, out int sign)
    {
        if (coordinate == half)
        {
            sign = 1;
            return true;
        }

        if (coordinate == -half)
        {
            sign = -1;
            return true;
        }

        sign = 0;
        return false;
    }

    private static bool TrySigned(int magnitude, int sign, out int value)
    {
        long signed = sign < 0 ? -(long)magnitude : magnitude;

        if (signed < int.MinValue || signed > int.MaxValue)
        {
            value = 0;
            return false;
        }

        value = (int)signed;
        return true;
    }

    private static FixVec3 RawVector(int x, int y, int z)
    {
        return new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
    }
}
