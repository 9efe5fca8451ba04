using System.Numerics;

namespace Lornera.Engine.Assets.Bvh;

/// <summary>
/// Skeleton node parsed from a BVH (Biovision Hierarchy) motion-capture file.
/// </summary>
internal sealed class BvhJoint
{
    public string Name = "";
    public Vector3 Offset;
    public BvhChannel[] Channels = Array.Empty<BvhChannel>();
    /// <summary>Index of first channel in the parsed channel list (per frame sample order).</summary>
    public int ChannelStart;
    public int Parent;
}
