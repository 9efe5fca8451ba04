/*
 * Checks the BVH motion-capture parser on a small two-joint walk: its hierarchy becomes a skeleton
 * and its motion block becomes an animation clip that can be sampled into a pose. A second test
 * feeds it broken variants of the same text and expects each to be refused as bad data.
 */
using System.Numerics;
using Lornera.Engine.Assets.Bvh;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Tests.Assets;

public class BvhTests
{
    private const string Walk = """
        HIERARCHY
        ROOT Hips
        {
          OFFSET 0 0 0
          CHANNELS 6 Xposition Yposition Zposition Zrotation Xrotation Yrotation
          JOINT Spine
          {
            OFFSET 0 10 0
            CHANNELS 3 Zrotation Xrotation Yrotation
            End Site
            {
              OFFSET 0 5 0
            }
          }
        }
        MOTION
        Frames: 2
        Frame Time: 0.5
        0 90 0 0 0 0 0 0 0
        2 90 0 0 0 0 90 0 0
        """;

    [Fact]
    public void BvhParsesIntoSkeletonAndClip()
    {
        var (skeleton, clip) = BvhParser.Parse(Walk, "walk");
        Assert.Equal(2, skeleton.JointCount);
        Assert.Equal(("Spine", 0, new Vector3(0, 10, 0)), (skeleton.Joints[1].Name, skeleton.Joints[1].Parent, skeleton.Joints[1].LocalBind.Translation));
        // Two frames at 0.5 seconds each give a clip 0.5 seconds long, measured from the first
        // frame to the last.
        Assert.Equal(("walk", 0.5f, 3), (clip.Name, clip.Duration, clip.Channels.Count));

        Pose pose = skeleton.CreateBindPose();
        // At t = 0.5 the clip lands on the second frame. Its first three values, 2 90 0, become
        // the Hips translation, and the 90 after Hips' three rotations goes to Spine's first
        // channel, Zrotation.
        clip.Sample(0.5f, pose);
        Assert.Equal(new Vector3(2, 90, 0), pose.Joints[0].Translation);
        Vector3 arm = Vector3.Transform(Vector3.UnitX, pose.Joints[1].Rotation);
        Assert.True(Vector3.Distance(arm, Vector3.UnitY) < 1e-5f, $"Spine Z rotation of 90 degrees turns +X to +Y, got {arm}");
    }

    [Fact]
    public void BvhRejectsMalformedFiles()
    {
        // Each variant breaks one thing: a missing MOTION block, an unknown channel name, a last
        // frame cut short, and a stray extra value after the final frame.
        Assert.Throws<InvalidDataException>(() => BvhParser.Parse(Walk.Replace("MOTION", "")));
        Assert.Throws<InvalidDataException>(() => BvhParser.Parse(Walk.Replace("Zrotation Xrotation Yrotation\n", "Wrotation Xrotation Yrotation\n")));
        Assert.Throws<InvalidDataException>(() => BvhParser.Parse(Walk[..^2]));
        Assert.Throws<InvalidDataException>(() => BvhParser.Parse(Walk + " 7"));
    }
}
