/*
 * Turns BVH text into a Skeleton and an AnimationClip in two passes. First, a whitespace token
 * stream is read recursively through the HIERARCHY block. Each joint records its offset, its
 * channel list and the slot of its first value within a frame row. Every MOTION sample is then
 * read into one flat array. The second pass builds bind poses from the offsets and, for each
 * joint, samples its slice of every row into translation and rotation tracks. Joints are listed
 * parent-first, so a joint's list index is both its skeleton index and its animation channel
 * target.
 */
using System.Globalization;
using System.Numerics;
using Lornera.Engine.Scene.Animation;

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
    /// <summary>
    /// Index of the parent in the joint list, or -1 for a ROOT; a joint is appended before its
    /// children are parsed, so a parent's index is always smaller than its child's.
    /// </summary>
    public int Parent;
}

/// <summary>A BVH motion channel, in the order a joint's CHANNELS line lists them.</summary>
internal enum BvhChannel
{
    /// <summary>
    /// Declaration order matters: Parse tells position from rotation channels with &lt;= Zposition
    /// and &gt;= Xrotation, so the three position members must stay first. The member names match
    /// the BVH channel keywords, which are parsed case-insensitively.
    /// </summary>
    Xposition,
    Yposition,
    Zposition,
    Xrotation,
    Yrotation,
    Zrotation,
}

/// <summary>
/// Parses a BVH (Biovision Hierarchy) motion-capture file into a <see cref="Skeleton"/> (joint
/// offsets as the bind pose) and an <see cref="AnimationClip"/> with one keyframe per MOTION frame.
/// Rotations are in degrees, composed in the order each joint lists its channels; position
/// channels replace the joint's offset components. End Sites carry no channels and are skipped.
/// </summary>
public static class BvhParser
{
    /// <summary>
    /// Returns a skeleton whose inverse binds are already computed, and a clip named clipName whose
    /// keyframe f sits at f times the frame time, e.g. frame 3 at 1/30 s per frame lands at 0.1 s.
    /// </summary>
    public static (Skeleton Skeleton, AnimationClip Clip) Parse(string text, string clipName = "")
    {
        ArgumentNullException.ThrowIfNull(text);
        var tokens = new Tokens(text);
        tokens.Expect("HIERARCHY");
        var joints = new List<BvhJoint>();
        int channelCount = 0;
        string keyword = tokens.Next();
        // The first block must be a ROOT; further ROOT blocks may follow, and each starts another
        // tree whose top joint has parent -1.
        if (keyword != "ROOT") throw tokens.Error("expected ROOT");
        ParseJoint(tokens, joints, -1, ref channelCount);
        while ((keyword = tokens.Next()) == "ROOT")
            ParseJoint(tokens, joints, -1, ref channelCount);
        if (keyword != "MOTION") throw tokens.Error("expected MOTION");

        tokens.Expect("Frames:");
        int frames = tokens.NextInt();
        // "Frame Time:" splits on whitespace into two tokens, hence Expect("Frame") and then
        // Expect("Time:"), while "Frames:" stays one token.
        tokens.Expect("Frame");
        tokens.Expect("Time:");
        float frameTime = tokens.NextFloat();
        // The negated comparison rejects zero and negative frame times; a frame count of zero is
        // allowed and yields empty tracks.
        if (frames < 0 || !(frameTime > 0f)) throw tokens.Error("frame count or frame time is invalid");
        // Samples are stored row by row, one row of channelCount values per frame; checked makes
        // an overflowing product throw instead of wrapping.
        var samples = new float[checked(frames * channelCount)];
        for (int i = 0; i < samples.Length; i++) samples[i] = tokens.NextFloat();
        // Too few values already fail inside NextFloat at end of file; too many fail here.
        if (tokens.HasMore) throw tokens.Error("unexpected data after the last frame");

        var skeletonJoints = new Joint[joints.Count];
        for (int j = 0; j < joints.Count; j++)
        {
            skeletonJoints[j] = new Joint
            {
                Name = joints[j].Name,
                Parent = joints[j].Parent,
                LocalBind = new JointPose { Translation = joints[j].Offset, Rotation = Quaternion.Identity, Scale = Vector3.One },
            };
        }
        var skeleton = new Skeleton(skeletonJoints);
        skeleton.RecomputeInverseBinds();

        var clip = new AnimationClip(clipName);
        var times = new float[frames];
        for (int f = 0; f < frames; f++) times[f] = f * frameTime;
        for (int j = 0; j < joints.Count; j++)
        {
            BvhJoint joint = joints[j];
            bool hasPosition = false, hasRotation = false;
            foreach (BvhChannel channel in joint.Channels)
            {
                // A track is created only for the kinds of channel the joint declares; a joint
                // with no CHANNELS line gets no animation channel at all.
                hasPosition |= channel <= BvhChannel.Zposition;
                hasRotation |= channel >= BvhChannel.Xrotation;
            }
            var positions = hasPosition ? new Vector3[frames] : null;
            var rotations = hasRotation ? new Quaternion[frames] : null;
            for (int f = 0; f < frames; f++)
            {
                // Position axes the joint does not list keep their offset value, e.g. a joint with
                // only Yposition keeps its X and Z offsets every frame.
                Vector3 position = joint.Offset;
                Quaternion rotation = Quaternion.Identity;
                for (int c = 0; c < joint.Channels.Length; c++)
                {
                    // With 9 channels per frame, a joint whose channels start at 6 reads the
                    // second channel of frame 2 from index 2*9 + 6 + 1 = 25.
                    float value = samples[f * channelCount + joint.ChannelStart + c];
                    float radians = value * (MathF.PI / 180f);
                    switch (joint.Channels[c])
                    {
                        case BvhChannel.Xposition: position.X = value; break;
                        case BvhChannel.Yposition: position.Y = value; break;
                        case BvhChannel.Zposition: position.Z = value; break;
                        // Each rotation is multiplied onto the running quaternion in the order the
                        // CHANNELS line lists them, so "Zrotation Xrotation Yrotation" and
                        // "Xrotation Yrotation Zrotation" give different results.
                        case BvhChannel.Xrotation: rotation *= Quaternion.CreateFromAxisAngle(Vector3.UnitX, radians); break;
                        case BvhChannel.Yrotation: rotation *= Quaternion.CreateFromAxisAngle(Vector3.UnitY, radians); break;
                        case BvhChannel.Zrotation: rotation *= Quaternion.CreateFromAxisAngle(Vector3.UnitZ, radians); break;
                    }
                }
                if (positions is not null) positions[f] = position;
                // Normalizing removes the length drift left by the successive multiplications.
                if (rotations is not null) rotations[f] = Quaternion.Normalize(rotation);
            }
            if (positions is not null) clip.AddChannel(new AnimationChannel(j, new Vector3Track(times, positions), AnimationPath.Translation));
            if (rotations is not null) clip.AddChannel(new AnimationChannel(j, new QuaternionTrack(times, rotations)));
        }
        return (skeleton, clip);
    }

    /// <summary>
    /// Parses one joint block that follows a ROOT or JOINT keyword and recurses into child joints.
    /// channelCount is the running total of channels over all joints parsed so far.
    /// </summary>
    private static void ParseJoint(Tokens tokens, List<BvhJoint> joints, int parent, ref int channelCount)
    {
        var joint = new BvhJoint { Name = tokens.Next(), Parent = parent, ChannelStart = channelCount };
        int index = joints.Count;
        joints.Add(joint);
        tokens.Expect("{");
        string keyword;
        while ((keyword = tokens.Next()) != "}")
        {
            switch (keyword)
            {
                case "OFFSET":
                    joint.Offset = new Vector3(tokens.NextFloat(), tokens.NextFloat(), tokens.NextFloat());
                    break;
                case "CHANNELS":
                    int count = tokens.NextInt();
                    if (count is < 0 or > 6) throw tokens.Error($"joint '{joint.Name}' declares {count} channels");
                    joint.Channels = new BvhChannel[count];
                    for (int c = 0; c < count; c++)
                    {
                        string name = tokens.Next();
                        // Enum.TryParse also accepts numeric strings such as "7", so IsDefined is
                        // needed to reject anything outside the six named members.
                        if (!Enum.TryParse(name, ignoreCase: true, out joint.Channels[c]) || !Enum.IsDefined(joint.Channels[c]))
                            throw tokens.Error($"unknown channel '{name}'");
                    }
                    // ChannelStart is taken when the CHANNELS line is read, so it follows the
                    // order in which values appear in each motion row, even if child joints came
                    // earlier in the block.
                    joint.ChannelStart = channelCount;
                    channelCount += count;
                    break;
                case "JOINT":
                    ParseJoint(tokens, joints, index, ref channelCount);
                    break;
                // An End Site's offset is read only to consume its tokens and is then discarded;
                // no joint is created for it.
                case "End":
                    tokens.Expect("Site");
                    tokens.Expect("{");
                    tokens.Expect("OFFSET");
                    tokens.NextFloat(); tokens.NextFloat(); tokens.NextFloat();
                    tokens.Expect("}");
                    break;
                default:
                    throw tokens.Error($"unexpected '{keyword}' in joint '{joint.Name}'");
            }
        }
    }

    /// <summary>
    /// A cursor over whitespace-separated tokens; every read advances by one token, and errors
    /// report the cursor position.
    /// </summary>
    private sealed class Tokens
    {
        private readonly string[] _tokens;
        private int _next;

        /// <summary>
        /// Splitting on space, tab, CR and LF with empty entries removed makes indentation and line
        /// layout irrelevant.
        /// </summary>
        public Tokens(string text) =>
            _tokens = text.Split((char[])[' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        public bool HasMore => _next < _tokens.Length;

        public string Next() => _next < _tokens.Length ? _tokens[_next++] : throw Error("unexpected end of file");

        public void Expect(string token)
        {
            if (Next() != token) throw Error($"expected '{token}'");
        }

        public int NextInt() =>
            int.TryParse(Next(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : throw Error("expected an integer");

        /// <summary>
        /// The invariant culture fixes "." as the decimal separator whatever the locale; NaN and
        /// infinities are rejected.
        /// </summary>
        public float NextFloat() =>
            float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && float.IsFinite(value)
                ? value : throw Error("expected a finite number");

        /// <summary>
        /// Returns the exception instead of throwing it so that callers can write throw
        /// tokens.Error(...); _next is already past the offending token.
        /// </summary>
        public InvalidDataException Error(string message) => new($"Invalid BVH at token {_next}: {message}.");
    }
}
