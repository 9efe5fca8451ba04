/*
 * Loads static and skinned models through host-supplied resolver and reader delegates. It turns
 * authored keys and glTF dependency URIs into canonical slash-separated logical addresses, and
 * caps input bytes, resident bytes, path length and dependency counts along the way. A counter is
 * raised around every resolver or reader call, so public entry points refuse to run while a host
 * callback is active. A separate one-slot flag guards procedural GPU resource creation. Draw
 * submissions are tied to the renderer's active recording so owners can tell whether an
 * unsubmitted frame still references them. Skinned models are sampled each frame to pose bone
 * attachments and submit palette-skinned meshes with cached tint variants, and tile maps are
 * validated and compared bit-for-bit with a retained snapshot.
 */
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Lornera.Engine.Assets;
using Lornera.Engine.Audio;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Physics;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Framework
{
    public sealed partial class WorldRenderSystem : IDisposable
    {
        /// <summary>
        /// Read-only diagnostic: how many tinted-variant `StandardMaterial`s the cache currently holds.
        /// Lets the framework-profile test prove the cache is genuinely reusing variants — i.e. the
        /// per-frame material allocation is bounded — without needing to observe the GC itself.
        /// </summary>
        internal int TintVariantCacheEntryCount
        {
            // Reads the _tintVariants count. TintVariant clears that dictionary whenever it
            // reaches 1024 entries before inserting, so this value never exceeds 1024.
            get { return _tintVariants.Count; }
        }

        /// <summary>Read-only diagnostic: joint-index cache size, to prove IK stops re-hashing a model tree every frame.</summary>
        internal int JointIndexCacheEntryCount
        {
            // Reads the _jointIndex count. UpdateBoneAttachments clears that dictionary at 4096
            // entries before inserting, so this value never exceeds 4096.
            get { return _jointIndex.Count; }
        }

        /// <summary>
        /// Tries a cooked mesh first and falls back to parsing the raw asset. Retainable failures
        /// are stored in Error instead of being thrown. Any other exception propagates to the
        /// caller.
        /// </summary>
        private PreparedStaticModel PrepareStaticAsset(string asset)
        {
            var prepared = new PreparedStaticModel();
            var sourceAddresses = new List<string>();
            // The counter stays raised across the cooked decode and the raw parse. Any public call
            // made from a host delegate in this window throws through
            // ThrowIfAssetSourceOperationInProgress.
            EnterAssetSourceOperation();
            try
            {
                try
                {
                    // With no ResolveCookedMeshPath delegate, or a blank result, the cooked branch
                    // is skipped and the raw parse runs.
                    var cookedAddress = ResolveCookedMeshPath?.Invoke(asset);
                    if (!string.IsNullOrWhiteSpace(cookedAddress))
                    {
                        // A malformed cooked address throws InvalidDataException, which is
                        // retainable. It therefore becomes prepared.Error rather than falling back
                        // to the raw asset.
                        var logicalAddress = CanonicalLogicalAddress(cookedAddress);
                        // The address is recorded before the read, so it stays listed even when no
                        // cooked file exists.
                        AddSourceAddress(sourceAddresses, logicalAddress);
                        var cookedBytes = ReadOptionalAssetBytes(logicalAddress);
                        // Null bytes mean either no reader or no cooked file, and control falls
                        // through to the raw parse.
                        if (cookedBytes != null)
                        {
                            // The input size is checked before decoding so oversized files are
                            // rejected before the decoder allocates. The decoded result is then
                            // checked separately against the resident budget.
                            ValidateSourceModelInputSize(cookedBytes.LongLength,
                                $"Cooked model '{logicalAddress}'");
                            prepared.Cooked = CookedMeshHandler.Decode(cookedBytes, logicalAddress);
                            var cookedBytesForBudget = EstimateCookedModelResidentBytes(prepared.Cooked);
                            if (cookedBytesForBudget > MaxSourceModelResidentBytes)
                            {
                                // This throw is caught below as retainable, so the caller still
                                // receives a prepared model that carries only the error.
                                throw new InvalidDataException(
                                    $"Static model '{asset}' exceeds the {MaxSourceModelResidentBytes}-byte resident cache budget.");
                            }
                            return prepared;
                        }
                    }

                    // ParseAsset gets the same list so that every dependency it reads is recorded
                    // with this model.
                    prepared.Raw = ParseAsset(asset, sourceAddresses);
                    if (prepared.Raw == null)
                    {
                        prepared.Error = ModelLoadDiagnostic.Capture(
                            new FileNotFoundException($"Static model '{asset}' was not found."));
                    }
                    else
                    {
                        // The static path passes false to the estimate, while GetSkinned passes
                        // true for the same kind of raw model.
                        var rawBytes = EstimateRawModelResidentBytes(prepared.Raw, false);
                        if (rawBytes > MaxSourceModelResidentBytes)
                        {
                            throw new InvalidDataException(
                                $"Static model '{asset}' exceeds the {MaxSourceModelResidentBytes}-byte resident cache budget.");
                        }
                    }
                }
                catch (Exception error) when (IsRetainableModelLoadFailure(error))
                {
                    // Clearing both fields means a failed entry never keeps partly built data. For
                    // example, Cooked is already set when the cooked resident budget throws.
                    prepared.Raw = null;
                    prepared.Cooked = null;
                    prepared.Error = ModelLoadDiagnostic.Capture(error);
                }

                return prepared;
            }
            finally
            {
                // Assigned in finally so both return paths carry the collected addresses,
                // including the ones gathered before a caught failure.
                prepared.SourceAddresses = sourceAddresses;
                ExitAssetSourceOperation();
            }
        }
        /// <summary>
        /// Returns null when no reader delegate is set. The address is canonicalized again, which
        /// returns an already canonical string unchanged. The counter is a count, so nesting inside
        /// PrepareStaticAsset takes it from 1 to 2 and back to 1.
        /// </summary>
        private byte[] ReadOptionalAssetBytes(string address)
        {
            var reader = ReadAssetBytes;
            if (reader == null)
            {
                return null;
            }
            var logicalAddress = CanonicalLogicalAddress(address);
            EnterAssetSourceOperation();
            try
            {
                return reader(logicalAddress);
            }
            finally
            {
                ExitAssetSourceOperation();
            }
        }
        /// <summary>
        /// Returns the authored address unchanged when no resolver is set, with no canonicalization
        /// on that path.
        /// </summary>
        private string ResolveTerrainAsset(string authoredAddress)
        {
            var resolver = ResolveAssetPath;
            if (resolver == null)
            {
                return authoredAddress;
            }
            EnterAssetSourceOperation();
            try
            {
                return resolver(authoredAddress);
            }
            finally
            {
                ExitAssetSourceOperation();
            }
        }
        /// <summary>
        /// Reads and memoizes a required external glTF dependency after exact canonical
        /// identity and aggregate model-input-byte admission.
        /// </summary>
        private byte[] ReadRequiredDependencyBytes(
            string sourceAddress,
            string relativeUri,
            List<string> sourceAddresses,
            HashSet<string> uniqueSources,
            GltfResourceMemo resources)
        {
            // The dependency is canonicalized against the source's directory and recorded before
            // the memo lookup. The set lets repeated references appear in sourceAddresses only
            // once.
            var dependencyAddress = CanonicalLogicalDependency(sourceAddress, relativeUri);
            AddSourceAddress(sourceAddresses, uniqueSources, dependencyAddress);
            // A memo hit returns the stored array without charging TotalBytes again, so a file
            // referenced twice counts once toward the aggregate limit.
            if (resources.Bytes.TryGetValue(dependencyAddress, out var memoized))
            {
                return memoized;
            }
            // A missing reader yields null and is handled like a missing file.
            // FileNotFoundException is an IOException, so IsRetainableModelLoadFailure accepts it.
            var dependencyBytes = ReadAssetBytes?.Invoke(dependencyAddress);
            if (dependencyBytes == null)
            {
                throw new FileNotFoundException(
                    $"glTF dependency '{dependencyAddress}' referenced by '{sourceAddress}' was not found.");
            }
            var dependencyLength = dependencyBytes.Length;
            // Compared against the remaining budget instead of a sum. Example: with the limit L
            // and TotalBytes at L-10, an 11-byte file throws, while a 10-byte file passes and
            // brings the total to exactly L.
            if (dependencyLength > MaxSourceModelInputBytes - resources.TotalBytes)
            {
                throw new InvalidDataException(
                    $"glTF source '{sourceAddress}' and its dependencies exceed the {MaxSourceModelInputBytes}-byte aggregate input limit.");
            }
            resources.TotalBytes += dependencyLength;
            resources.Bytes.Add(dependencyAddress, dependencyBytes);
            return dependencyBytes;
        }

        private static void ValidateSourceModelInputSize(long bytes, string description)
        {
            // The negative check covers callers that pass a long length that did not come from an
            // array.
            if (bytes < 0 || bytes > MaxSourceModelInputBytes)
            {
                throw new InvalidDataException(
                    $"{description} exceeds the {MaxSourceModelInputBytes}-byte input limit.");
            }
        }
        /// <summary>
        /// Identifies a failure that results from invalid source bytes or malformed metadata
        /// rather than from renderer state, memory exhaustion, GPU loss, or cancellation.
        /// </summary>
        private static bool IsRetainableModelLoadFailure(Exception error)
        {
            // These types mark the asset data as the cause, so callers cache a failed entry. Any
            // other exception, such as ObjectDisposedException or InvalidOperationException, is
            // not matched and propagates.
            return error is InvalidDataException or IOException or FormatException
                or NotSupportedException or OverflowException or JsonException;
        }
        /// <summary>
        /// Deduplicates with a linear Contains. A known address returns before the cap check, so
        /// re-adding one never throws, and a new address is rejected once the list holds 4097
        /// entries.
        /// </summary>
        private static void AddSourceAddress(List<string> sourceAddresses, string address)
        {
            if (sourceAddresses.Contains(address))
            {
                return;
            }
            if (sourceAddresses.Count >= 4097)
            {
                throw new InvalidDataException(
                    "A model cannot retain more than 4096 external dependency addresses.");
            }
            sourceAddresses.Add(address);
        }
        /// <summary>
        /// Same cap as the list-only overload, but uses the hash set for constant-time duplicate
        /// detection on large dependency lists.
        /// </summary>
        private static void AddSourceAddress(
            List<string> sourceAddresses,
            HashSet<string> uniqueSources,
            string address)
        {
            if (!uniqueSources.Add(address))
            {
                return;
            }
            if (sourceAddresses.Count >= 4097)
            {
                // Undoes the set insert before throwing so the set and the list still hold the
                // same addresses.
                uniqueSources.Remove(address);
                throw new InvalidDataException(
                    "A model cannot retain more than 4096 external dependency addresses.");
            }
            sourceAddresses.Add(address);
        }
        private void EnterAssetSourceOperation()
        {
            // Interlocked keeps the increment atomic, and Volatile.Read in the check sees the
            // latest value.
            Interlocked.Increment(ref _assetSourceOperationCount);
        }
        private void ExitAssetSourceOperation()
        {
            Interlocked.Decrement(ref _assetSourceOperationCount);
        }
        private void ThrowIfAssetSourceOperationInProgress(string action)
        {
            // Any nonzero count blocks the action, including nested operations still in progress.
            if (Volatile.Read(ref _assetSourceOperationCount) != 0)
            {
                throw new InvalidOperationException(
                    $"WorldRenderSystem cannot {action} while an asset resolver or reader is active.");
            }
        }
        private void EnterProceduralResourceOperation(string resource)
        {
            // Disposal is checked first, so a disposed instance reports ObjectDisposedException
            // rather than a reentrancy error.
            ThrowIfDisposed();
            // Atomically moves the flag from 0 to 1. This is a single slot, not a count, so a
            // second entry throws even if it is nested on the same thread.
            if (Interlocked.CompareExchange(ref _proceduralResourceOperationCount, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    $"WorldRenderSystem cannot create {resource} reentrantly while another procedural GPU resource is being created.");
            }
        }
        private void ExitProceduralResourceOperation()
        {
            // Writes 0 unconditionally. Only the caller whose enter succeeded may call this, or
            // another operation's guard would be released.
            Volatile.Write(ref _proceduralResourceOperationCount, 0);
        }
        private void ThrowIfProceduralResourceOperationInProgress(string action)
        {
            if (Volatile.Read(ref _proceduralResourceOperationCount) != 0)
            {
                throw new InvalidOperationException(
                    $"WorldRenderSystem cannot {action} while a procedural GPU resource is being created.");
            }
        }
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("WorldRenderSystem");
            }
        }
        /// <summary>
        /// Requires an active recorder. It records the (recorder, recording id) pair and, when
        /// sourceOwner is set, the (owner, recorder, id) triple. Both caps are checked before
        /// either list is changed, so a throw leaves both lists untouched.
        /// </summary>
        private void TrackRenderRecordingUse(ClusteredForwardRenderer renderer, object sourceOwner)
        {
            var recorder = renderer.ActiveRecorder ??
                throw new InvalidOperationException("WorldRenderSystem resources can only be submitted while the renderer is recording a frame.");
            var recordingId = recorder.RecordingId;
            // Pruning runs first so the 256 and 4096 caps count only recordings that have not yet
            // been submitted.
            PruneRenderRecordingUses();
            PruneSourceRecordingUses();
            var containsRecording = false;
            for (var i = 0; i < _renderRecordingUses.Count; i++)
            {
                var use = _renderRecordingUses[i];
                if (ReferenceEquals(use.Recorder, recorder) && use.RecordingId == recordingId)
                {
                    containsRecording = true;
                    break;
                }
            }
            // A null owner counts as already present, so only the recording pair is tracked.
            var containsSourceUse = sourceOwner == null;
            if (sourceOwner != null)
            {
                for (var i = 0; i < _sourceRecordingUses.Count; i++)
                {
                    var use = _sourceRecordingUses[i];
                    if (ReferenceEquals(use.Owner, sourceOwner) &&
                        ReferenceEquals(use.Recorder, recorder) &&
                        use.RecordingId == recordingId)
                    {
                        containsSourceUse = true;
                        break;
                    }
                }
            }
            if (!containsRecording && _renderRecordingUses.Count >= 256)
            {
                throw new InvalidOperationException(
                    "WorldRenderSystem cannot retain more than 256 pending frame recordings.");
            }
            if (!containsSourceUse && _sourceRecordingUses.Count >= 4096)
            {
                throw new InvalidOperationException(
                    "WorldRenderSystem cannot retain more than 4096 pending source-resource uses.");
            }
            if (!containsRecording)
            {
                _renderRecordingUses.Add(new RenderRecordingUse(recorder, recordingId));
            }
            if (!containsSourceUse)
            {
                _sourceRecordingUses.Add(new SourceRecordingUse(sourceOwner, recorder, recordingId));
            }
        }
        private void PruneRenderRecordingUses()
        {
            for (var i = _renderRecordingUses.Count - 1; i >= 0; i--)
            {
                var use = _renderRecordingUses[i];
                // An entry is stale once its recorder has moved to a different recording id or
                // reports that recording as submitted. Iterating in reverse keeps RemoveAt from
                // skipping elements.
                if (use.Recorder.RecordingId != use.RecordingId ||
                    use.Recorder.WasSubmitted(use.RecordingId))
                {
                    _renderRecordingUses.RemoveAt(i);
                }
            }
        }
        private void PruneSourceRecordingUses()
        {
            for (var i = _sourceRecordingUses.Count - 1; i >= 0; i--)
            {
                var use = _sourceRecordingUses[i];
                // Uses the same staleness rule as PruneRenderRecordingUses, applied to the
                // per-owner uses.
                if (use.Recorder.RecordingId != use.RecordingId ||
                    use.Recorder.WasSubmitted(use.RecordingId))
                {
                    _sourceRecordingUses.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Does not prune first, so it reflects the uses as of the last TrackRenderRecordingUse
        /// call.
        /// </summary>
        private bool HasPendingSourceRecordingUse(object owner)
        {
            for (var i = 0; i < _sourceRecordingUses.Count; i++)
            {
                if (ReferenceEquals(_sourceRecordingUses[i].Owner, owner))
                {
                    return true;
                }
            }
            return false;
        }
        private void RemoveSourceRecordingUses(object owner)
        {
            // Iterates in reverse so removals do not shift unvisited indices.
            for (var i = _sourceRecordingUses.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(_sourceRecordingUses[i].Owner, owner))
                {
                    _sourceRecordingUses.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Resolves a validated relative glTF dependency, including . and ..
        /// segments and safely decoded percent triplets, against its non-root
        /// source directory. The result is a canonical slash logical VFS key.
        /// </summary>
        internal static string CanonicalLogicalDependency(string sourceAddress, string relativeUri)
        {
            // The budget check runs on the raw URI before any decoding allocates. A null URI
            // passes it and is then rejected by IsNullOrWhiteSpace.
            ValidateLogicalAddressBudget(relativeUri, "glTF dependency URI");
            if (string.IsNullOrWhiteSpace(relativeUri) ||
                relativeUri.IndexOfAny(new[] { '?', '#', '\0' }) >= 0 ||
                Path.IsPathRooted(relativeUri) ||
                Uri.TryCreate(relativeUri, UriKind.Absolute, out _))
            {
                throw new InvalidDataException(
                    $"glTF dependency URI '{relativeUri}' must be a relative logical path.");
            }
            // Example: source "models/hero.gltf" and URI "tex/skin%20a.png" give directory
            // "models" and the result "models/tex/skin a.png".
            var source = CanonicalLogicalAddress(sourceAddress);
            var separator = source.LastIndexOf('/');
            // A source with no slash has an empty directory, so the decoded URI stands alone.
            var directory = separator < 0 ? string.Empty : source[..separator];
            var decoded = Uri.UnescapeDataString(relativeUri);
            // The URI is checked again after one decode, because escapes such as %2F or %3F can
            // produce a leading slash or a query character.
            if (decoded.Length == 0 || decoded[0] is '/' or '\\' ||
                decoded.IndexOfAny(new[] { '?', '#', '\0' }) >= 0)
            {
                throw new InvalidDataException(
                    $"glTF dependency URI '{relativeUri}' is not a safe relative path.");
            }
            // Dot segments are resolved here. Example: "..%2F..%2Fx" against "models/hero.gltf"
            // becomes "models/../../x", which escapes the root and throws.
            return NormalizeDecodedLogicalAddress(
                string.IsNullOrEmpty(directory) ? decoded : directory + "/" + decoded,
                relativeUri);
        }
        private static string CanonicalLogicalAddress(string address)
        {
            ValidateLogicalAddressBudget(address, "Asset address");
            if (string.IsNullOrWhiteSpace(address) ||
                address.IndexOfAny(new[] { '?', '#', '\0' }) >= 0 ||
                Path.IsPathRooted(address))
            {
                throw new InvalidDataException($"Asset address '{address}' must be a relative logical path.");
            }
            // The fast path returns the same string instance. Canonical form never contains ':',
            // so skipping the absolute-URI test here cannot admit a scheme.
            if (IsAlreadyCanonicalLogicalAddress(address))
            {
                return address;
            }
            if (Uri.TryCreate(address, UriKind.Absolute, out _))
            {
                throw new InvalidDataException($"Asset address '{address}' must be a relative logical path.");
            }
            // Decodes exactly once. A double-encoded "%2541" decodes to "%41", and the '%' check
            // in the normalizer then rejects it.
            return NormalizeDecodedLogicalAddress(Uri.UnescapeDataString(address), address);
        }
        private static string NormalizeDecodedLogicalAddress(string decoded, string authoredAddress)
        {
            ValidateLogicalAddressBudget(decoded, "Decoded asset address");
            // Backslashes are converted after decoding, so an encoded %5C also acts as a
            // separator.
            decoded = decoded.Replace('\\', '/');
            // The '%' check after decoding stops a second layer of encoding from surviving into
            // the key.
            if (decoded.Length == 0 || decoded[0] == '/' ||
                decoded.IndexOfAny(new[] { '?', '#', '\0', '%' }) >= 0)
            {
                throw new InvalidDataException($"Asset address '{authoredAddress}' must be a relative logical path.");
            }
            List<string> segments = new();
            // Removing empty entries collapses "a//b" to "a/b".
            foreach (var segment in decoded.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == ".")
                {
                    continue;
                }
                if (segment == "..")
                {
                    // A ".." with nothing left to pop throws instead of clamping at the root.
                    // Example: "a/../../b" throws on its second "..".
                    if (segments.Count == 0)
                    {
                        throw new InvalidDataException($"Asset address '{authoredAddress}' escapes the logical VFS root.");
                    }
                    segments.RemoveAt(segments.Count - 1);
                    continue;
                }
                // A colon anywhere in a segment is rejected, which covers drive letters such as
                // "c:" and decoded schemes.
                if (segment.Contains(':'))
                {
                    throw new InvalidDataException($"Asset address '{authoredAddress}' contains an unsupported URI scheme.");
                }
                segments.Add(segment);
            }
            // Inputs such as "./" or "a/.." reduce to no segments and are rejected.
            if (segments.Count == 0)
            {
                throw new InvalidDataException("Asset address resolves to the VFS root.");
            }
            return string.Join('/', segments);
        }
        /// <summary>
        /// Enforces independent logical path-size and path-segment budgets before
        /// host resolvers can allocate percent-decoded or normalized paths.
        /// </summary>
        private static void ValidateLogicalAddressBudget(string address, string description)
        {
            // Null passes here, and each caller rejects null with its own whitespace check.
            if (address == null)
            {
                return;
            }
            if (address.Length > 4096)
            {
                throw new InvalidDataException(
                    $"{description} exceeds 4096 characters.");
            }
            var segments = 0;
            var inSegment = false;
            // Segments are counted as runs of characters other than separators. Example: "a//b\\c"
            // has 3, and "." counts as a segment.
            for (var index = 0; index < address.Length; index++)
            {
                var character = address[index];
                if (character == '/' || character == '\\')
                {
                    inSegment = false;
                    continue;
                }
                if (!inSegment)
                {
                    inSegment = true;
                    if (++segments > 256)
                    {
                        throw new InvalidDataException(
                            $"{description} exceeds 256 path segments.");
                    }
                }
            }
        }
        private static void ValidateAuthoredModelAsset(string asset)
        {
            // The budget check runs before the whitespace check, and both run before any cache
            // lookup uses the key.
            ValidateLogicalAddressBudget(asset, "Authored model key");
            if (string.IsNullOrWhiteSpace(asset))
            {
                throw new InvalidDataException("An authored model key cannot be null, empty, or whitespace.");
            }
        }
        /// <summary>
        /// Recognizes only bounded, normalized, percent-decoded slash addresses.
        /// This O(n) scan intentionally mirrors the VFS key exactly; any address
        /// that cannot be proven canonical takes the complete resolver path.
        /// </summary>
        private static bool IsAlreadyCanonicalLogicalAddress(string address)
        {
            // Precondition: the address is non-empty, because address[0] would otherwise throw.
            // Every caller has already rejected empty and whitespace input.
            if (address[0] == '/' || address[^1] == '/')
            {
                return false;
            }
            var segmentStart = 0;
            // The loop runs to Length inclusive so the final segment is checked after the last
            // character. Example: "models/hero.gltf" returns true, while "a/./b", "a//b" and
            // "a%20b" return false.
            for (var index = 0; index <= address.Length; index++)
            {
                if (index < address.Length)
                {
                    var character = address[index];
                    if (character is '%' or '\\' or ':')
                    {
                        return false;
                    }
                    if (character != '/')
                    {
                        continue;
                    }
                }
                var length = index - segmentStart;
                if (length == 0 ||
                    (length == 1 && address[segmentStart] == '.') ||
                    (length == 2 && address[segmentStart] == '.' && address[segmentStart + 1] == '.'))
                {
                    return false;
                }
                segmentStart = index + 1;
            }
            return true;
        }
        /// <summary>
        /// Re-poses every <see cref="BoneAttachmentComponent"/> so its entity sits on the named
        /// skeleton joint: the target skinned mesh is sampled globally for that joint, the
        /// local<-skeleton offset applied, and the entity's local transform overwritten (the
        /// attachment then rides its parent through the normal batch pass). Call once per frame
        /// before batching.
        /// </summary>
        public void UpdateBoneAttachments(World world)
        {
            // For each attachment, inactive or incomplete ones are skipped. The target model is
            // loaded on first use through GetSkinned, which can throw for non-retainable failures.
            ThrowIfDisposed();
            ThrowIfAssetSourceOperationInProgress("update bone attachments");
            foreach (var ba in world.Query<BoneAttachmentComponent>())
            {
                var ent = ba.Entity;
                if (!ba.ActiveInHierarchy || ba.Target == null || string.IsNullOrEmpty(ba.JointName)) continue;
                var sm = ba.Target;
                if (string.IsNullOrEmpty(sm.ModelAsset)) continue;
                var l = GetSkinned(sm.ModelAsset);
                if (l.Model == null || l.Pose == null) continue;
                // The key is (model asset, joint name), so the same joint name on different models
                // gets separate entries.
                var key = (sm.ModelAsset, ba.JointName);
                if (!_jointIndex.TryGetValue(key, out var j))
                {
                    // A missing joint is cached too, as a negative index, so later frames skip the
                    // lookup.
                    j = l.Model.Skeleton.FindJointByName(ba.JointName);
                    // The whole cache is cleared before an insert at 4096 entries, which keeps it
                    // bounded.
                    if (_jointIndex.Count >= 4096) _jointIndex.Clear();
                    _jointIndex[key] = j;
                }
                // Skips a joint that was not found or that falls outside the model's scratch
                // array.
                if (j < 0 || j >= l.Scratch.Length) continue;
                var clip = string.IsNullOrEmpty(sm.Clip) ? null : l.Model.FindClip(sm.Clip);
                // An empty or unmatched clip name falls back to the model's first clip. With no
                // clips, a null clip is sampled at time 0.
                if (clip == null) clip = l.Model.Clips.Count > 0 ? l.Model.Clips[0] : null;
                var normTime = clip != null ? clip.Normalize(sm.Time) : 0f;
                // l.Scratch is shared per model and overwritten on every call, so each attachment
                // samples the pose again before reading its joint.
                l.Model.SampleGlobals(clip, normTime, l.Pose, l.Scratch);
                var joint = l.Scratch[j];
                // System.Numerics multiplies row vectors left to right. Scale, rotation offset and
                // position offset are therefore applied in joint space before the joint's global
                // matrix.
                var local = Matrix4x4.CreateScale(ba.Scale) *
                            Matrix4x4.CreateFromQuaternion(ba.RotationOffset) *
                            Matrix4x4.CreateTranslation(ba.PositionOffset) * joint;
                // If Decompose fails, for example on a zero scale, the code keeps the translation,
                // uses identity rotation and applies the authored scale.
                if (Matrix4x4.Decompose(local, out var scale, out var rot, out var pos))
                    ent.Node.SetLocal(pos, rot, scale);
                else
                    ent.Node.SetLocal(local.Translation, System.Numerics.Quaternion.Identity, ba.Scale);
            }
        }

        private void SubmitSkinned(SkinnedMeshRendererComponent sm, Matrix4x4 world,
            ClusteredForwardRenderer renderer)
        {
            // A failed or unloaded model returns before the finite checks, so its draws are
            // silently skipped.
            var l = GetSkinned(sm.ModelAsset);
            if (l.Model == null || l.Pose == null) return;
            if (!IsFinite(world)) throw new ArgumentOutOfRangeException(nameof(world), "A skinned-model world transform must be finite.");
            if (!IsFinite(sm.Tint)) throw new ArgumentOutOfRangeException(nameof(sm.Tint), "A skinned-model tint must be finite.");

            var clip = string.IsNullOrEmpty(sm.Clip) ? null : l.Model.FindClip(sm.Clip);
            if (clip == null) clip = l.Model.Clips.Count > 0 ? l.Model.Clips[0] : null;
            var normTime = clip != null ? clip.Normalize(sm.Time) : 0f;
            // The world matrix is passed into palette sampling, so each palette matrix includes
            // the entity's world transform.
            l.Model.SamplePalette(clip, normTime, l.Pose, l.Palette, l.Scratch, ref world);
            for (var jointIndex = 0; jointIndex < l.Palette.Length; jointIndex++)
            {
                if (!IsFinite(l.Palette[jointIndex]))
                {
                    throw new ArgumentOutOfRangeException(nameof(world), "A skinned-model pose must produce finite palette matrices.");
                }
            }
            // Only RGB below 0.999 counts as tinted, and alpha is ignored. Example: (1, 1, 0.5) is
            // tinted, while (1, 1, 1, 0.5) uses the base materials.
            var tinted = sm.Tint.R < 0.999f || sm.Tint.G < 0.999f || sm.Tint.B < 0.999f;

            var fallback = GetMaterial(new Color(0.8f, 0.8f, 0.8f), 0f, 0.6f);
            for (var i = 0; i < l.Model.Meshes.Length; i++)
            {
                var matIndex = l.Model.MaterialIndices[i];
                // A material index outside the loaded materials uses the grey fallback material
                // instead of throwing.
                var baseMat = matIndex >= 0 && matIndex < l.Materials.Length ? l.Materials[matIndex] : fallback;
                var mat = tinted ? TintVariant(baseMat, sm.Tint) : baseMat;
                // Tracking runs before each submit. If a cap throws, that mesh is not submitted,
                // and a model with no meshes is never tracked.
                TrackRenderRecordingUse(renderer, l);
                renderer.SubmitSkinned(l.Model.Meshes[i], mat, l.Palette, ref world);
            }
        }

        /// <summary>
        /// Returns the interned tint variant of <paramref name="baseMat"/>: identical results to a
        /// fresh <see cref="StandardMaterial.CloneWithTint"/> — the variant <i>is</i> that clone,
        /// cached — but every frame of a resting tinted mesh re-uses one object instead of
        /// allocating a material (and its GPU-state tuple) per mesh.
        ///
        /// Correctness: <see cref="StandardMaterial"/> instances are never mutated after both
        /// <see cref="StandardMaterial.CloneWithTint"/> and <see cref="GetMaterial"/> construct
        /// them (the GPU-state cache key is baked at construction), so sharing is safe.
        /// </summary>
        private StandardMaterial TintVariant(StandardMaterial baseMat, Color tint)
        {
            // The key quantizes the tint to RGBA8. Tints that map to the same 8-bit values share
            // one variant, cloned with whichever tint arrived first.
            var key = (baseMat, tint.ToRgba8());
            if (_tintVariants.TryGetValue(key, out var cached)) return cached;
            var fresh = baseMat.CloneWithTint(tint);
            // A full cache is dropped wholesale — simple, and runaway-safe: an authored palette
            // of hundreds of distinct animated tints can never grow the cache (or the GpuMaterial
            // constants resident under its variants) without bound. The loss is one re-allocation
            // per evicted variant per 1024 distinct (material, tint) draws per frame.
            if (_tintVariants.Count >= 1024) _tintVariants.Clear();
            _tintVariants[key] = fresh;
            return fresh;
        }
        /// <summary>The clip names available on an authored model, for runtime clip selection (e.g. an entity flipping field/indoor). Empty when unloaded.</summary>
        public string[] GetClipNames(string asset)
        {
            // A first call loads the model. A failed load leaves Model null and returns an empty
            // array.
            ThrowIfDisposed();
            ThrowIfAssetSourceOperationInProgress("load animation clips");
            if (string.IsNullOrEmpty(asset)) return Array.Empty<string>();
            var l = GetSkinned(asset);
            if (l.Model != null) return l.Model.Clips.Select(c => c.Name).ToArray();
            return Array.Empty<string>();
        }
        /// <summary>Duration (seconds) of the named clip on a model, or 0 if not found. Used to scale animation-driven movement.</summary>
        public float GetClipDuration(string asset, string clipName)
        {
            ThrowIfDisposed();
            // Unknown asset or clip yields 0, but an unmatched name resolves to the first clip in
            // GetClip, so its duration is returned.
            return GetClip(asset, clipName)?.Duration ?? 0f;
        }
        public AnimationClip GetClip(string asset, string clipName)
        {
            ThrowIfDisposed();
            ThrowIfAssetSourceOperationInProgress("load an animation clip");
            if (string.IsNullOrEmpty(asset)) return null;
            var l = GetSkinned(asset);
            if (l.Model == null) return null;
            var c = string.IsNullOrEmpty(clipName) ? null : l.Model.FindClip(clipName);
            // An empty or unmatched name returns the first clip. Null is returned only when the
            // asset key is empty, the load failed, or the model has no clips.
            return c ?? (l.Model.Clips.Count > 0 ? l.Model.Clips[0] : null);
        }

        /// <summary>
        /// Returns the cached skinned model for an authored key, loading, uploading, and admitting
        /// it on first use. Retainable load failures are cached as failed entries.
        /// </summary>
        private LoadedSkinned GetSkinned(string asset)
        {
            // A cache hit refreshes the use stamp. A miss loads the model under the asset-source
            // counter. Entries are admitted only when completed is set, so rethrown failures leave
            // nothing cached and the next call retries.
            ThrowIfAssetSourceOperationInProgress("load a skinned model");
            ValidateAuthoredModelAsset(asset);
            if (_skinned.TryGetValue(asset, out var cached))
            {
                cached.LastUseStamp = NextSourceModelUseStamp();
                return cached;
            }
            EnterAssetSourceOperation();
            try
            {
                var loaded = new LoadedSkinned();
                var sourceAddresses = new List<string>();
                // Assigned before parsing so addresses recorded during a failed parse remain on
                // the failed entry.
                loaded.SourceAddresses = sourceAddresses;
                var completed = false;
                var uploadStarted = false;
                try
                {
                    var raw = ParseAsset(asset, sourceAddresses);
                    if (raw == null)
                    {
                        loaded.Error = ModelLoadDiagnostic.Capture(
                            new FileNotFoundException($"Skinned model '{asset}' was not found."));
                        loaded.Failed = true;
                    }
                    else
                    {
                        // True selects the skinned estimate. The budget is checked before any GPU
                        // upload, so an oversize model becomes a retainable failed entry.
                        loaded.ResidentBytes = EstimateRawModelResidentBytes(raw, true);
                        if (loaded.ResidentBytes > MaxSourceModelResidentBytes)
                        {
                            throw new InvalidDataException(
                                $"Skinned model '{asset}' exceeds the {MaxSourceModelResidentBytes}-byte resident cache budget.");
                        }
                        // Set before BuildSkinned. From here on, any exception, even a retainable
                        // type, goes to the second catch and is rethrown rather than cached.
                        uploadStarted = true;
                        var model = raw.BuildSkinned(_device);
                        if (model == null)
                        {
                            // Resident bytes are reset because no model was built. Only the
                            // address and diagnostic costs are added in finally.
                            loaded.ResidentBytes = 0;
                            loaded.Error = ModelLoadDiagnostic.Capture(new InvalidDataException(
                                $"Model '{asset}' does not contain a supported skin and skinned primitive."));
                            loaded.Failed = true;
                        }
                        else
                        {
                            loaded.Model = model;
                            // Texture and sampler storage is sized from the raw material count
                            // before the materials are created and their resources captured.
                            AllocateMaterialResourceStorage(raw.Materials.Count, out loaded.Textures, out loaded.Samplers);
                            loaded.Materials = raw.ToStandardMaterials(_device);
                            CaptureMaterialResources(loaded.Materials, loaded.Textures, loaded.Samplers);
                            loaded.Pose = model.CreatePose();
                            loaded.Palette = model.CreatePalette();
                            // One global matrix per joint. UpdateBoneAttachments indexes this
                            // array by joint.
                            loaded.Scratch = new Matrix4x4[model.JointCount];
                        }
                    }
                    completed = true;
                }
                catch (Exception error) when (!uploadStarted && IsRetainableModelLoadFailure(error))
                {
                    // Releases anything the entry holds before it is cached as a failed entry.
                    loaded.Dispose(_device);
                    loaded.Error = ModelLoadDiagnostic.Capture(error);
                    loaded.Failed = true;
                    completed = true;
                }
                catch (Exception error)
                {
                    try
                    {
                        loaded.Dispose(_device);
                    }
                    catch (Exception cleanupError)
                    {
                        // If cleanup also fails, the load error and the cleanup error are both
                        // kept in one AggregateException.
                        throw new AggregateException(
                            "Skinned model upload and resource cleanup both failed.", error, cleanupError);
                    }
                    // Rethrows the original exception with its stack trace preserved, and the
                    // entry is not admitted.
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
                finally
                {
                    if (completed)
                    {
                        // Checked arithmetic turns overflow into OverflowException. The admitted
                        // size adds the source addresses and any diagnostic to the model bytes.
                        loaded.ResidentBytes = checked(loaded.ResidentBytes +
                            EstimateSourceAddressResidentBytes(loaded.SourceAddresses) +
                            (loaded.Error?.ResidentBytes ?? 0L));
                        loaded.LastUseStamp = NextSourceModelUseStamp();
                        AdmitSkinnedModel(asset, loaded);
                    }
                }
                return loaded;
            }
            finally
            {
                ExitAssetSourceOperation();
            }
        }

        private static TileVisual VisualOf(in TilePaletteEntry entry)
        {
            // Copies only colour, solidity and height from the palette entry.
            return new TileVisual(entry.Color, entry.Solid, entry.Height);
        }

        /// <summary>
        /// Rejects non-finite or non-positive tile geometry, a non-finite world transform, and
        /// palette entries with non-finite colours or negative or non-finite heights.
        /// </summary>
        private static void ValidateTileMapInputs(TileMapComponent tileMap, in Matrix4x4 origin)
        {
            // Zero or negative sizes are rejected. A palette height of exactly 0 is allowed, and
            // an empty palette passes.
            if (!float.IsFinite(tileMap.TileSize) || tileMap.TileSize <= 0f)
                throw new ArgumentOutOfRangeException(nameof(tileMap.TileSize), tileMap.TileSize, "Tile size must be finite and positive.");
            if (!float.IsFinite(tileMap.WallHeight) || tileMap.WallHeight <= 0f)
                throw new ArgumentOutOfRangeException(nameof(tileMap.WallHeight), tileMap.WallHeight, "Wall height must be finite and positive.");
            if (!IsFinite(origin))
                throw new ArgumentOutOfRangeException(nameof(origin), "Tile-map world transform must be finite.");
            for (var i = 0; i < tileMap.Palette.Count; i++)
            {
                var entry = tileMap.Palette[i];
                if (!IsFinite(entry.Color) || !float.IsFinite(entry.Height) || entry.Height < 0f)
                {
                    throw new ArgumentOutOfRangeException(nameof(tileMap.Palette),
                        $"Tile palette entry {i} must have finite colour and non-negative finite height.");
                }
            }
        }

        /// <summary>
        /// Validates tile-map dimensions and layer storage, and reports whether the map is small
        /// enough to be snapshotted by the render cache.
        /// </summary>
        private static bool CanCacheTileMap(TileMapComponent tm, out int cellsPerLayer, out int totalCells)
        {
            // Out values are zeroed first. Invalid shape or storage throws, while a valid map that
            // is too large returns false with cellsPerLayer already set and totalCells left at 0.
            cellsPerLayer = 0;
            totalCells = 0;
            if (tm.Width <= 0 || tm.Height <= 0 || tm.LayerCount <= 0)
            {
                throw new InvalidOperationException("Tile-map rendering requires positive dimensions and at least one layer.");
            }
            // Multiplied in long, so int dimensions cannot overflow. Example: 65536 by 65536 gives
            // 4,294,967,296, which exceeds int.MaxValue and throws.
            var layerCells = checked((long)tm.Width * tm.Height);
            if (layerCells <= 0 || layerCells > int.MaxValue)
            {
                throw new InvalidOperationException("Tile-map dimensions exceed addressable layer storage.");
            }
            cellsPerLayer = (int)layerCells;
            for (var layer = 0; layer < tm.LayerCount; layer++)
            {
                var data = tm.GetLayer(layer).Data;
                // Layer arrays longer than one layer are accepted. Only the first cellsPerLayer
                // entries are read.
                if (data == null || data.Length < cellsPerLayer)
                {
                    throw new InvalidOperationException(
                        $"Tile-map layer {layer} storage must contain at least {cellsPerLayer} cells.");
                }
            }
            var cells = checked(layerCells * tm.LayerCount);
            // Example: 512 by 512 with 4 layers is exactly 1,048,576 cells and is cacheable. With
            // 5 layers it is 1,310,720 and returns false, as do more than 64 layers or more than
            // 256 palette entries.
            if (cells > int.MaxValue || tm.LayerCount > 64 || tm.Palette.Count > 256 || cells > 1048576)
            {
                return false;
            }
            totalCells = (int)cells;
            return true;
        }

        /// <summary>
        /// Recognizes a changed mutation revision, geometry origin, or any retained user
        /// layer/palette buffer byte before committing, while still catching direct mutation of
        /// mutable palette rows.
        /// </summary>
        private static bool TileSnapshotMatches(
            TileCacheEntry entry,
            TileMapComponent tileMap,
            in Matrix4x4 origin,
            int cellsPerLayer,
            int totalCells)
        {
            // Cheap scalar fields are compared first, then layer contents, then palette rows.
            // Float fields use bit equality, so any change in their bits, including between +0 and
            // -0, invalidates the snapshot.
            if (!entry.HasSnapshot ||
                entry.RenderRevision != tileMap.RenderRevision ||
                entry.Width != tileMap.Width ||
                entry.Height != tileMap.Height ||
                entry.LayerCount != tileMap.LayerCount ||
                entry.PaletteCount != tileMap.Palette.Count ||
                entry.CellCount != totalCells ||
                !SingleBitsEqual(entry.TileSize, tileMap.TileSize) ||
                !SingleBitsEqual(entry.WallHeight, tileMap.WallHeight) ||
                entry.DrawSolids != tileMap.DrawSolids ||
                !MatrixBitsEqual(entry.Origin, origin))
            {
                return false;
            }
            var offset = 0;
            for (var layerIndex = 0; layerIndex < tileMap.LayerCount; layerIndex++)
            {
                var layer = tileMap.GetLayer(layerIndex);
                if (entry.LayerVisibility[layerIndex] != layer.Visible) return false;
                // The snapshot stores layers back to back. Example: a 10 by 8 map has 80 cells per
                // layer, so layer 2 starts at offset 160.
                if (!layer.Data.AsSpan(0, cellsPerLayer).SequenceEqual(
                    entry.LayerData.AsSpan(offset, cellsPerLayer)))
                {
                    return false;
                }
                offset += cellsPerLayer;
            }
            // Palette rows are compared field by field, which catches edits to a row that did not
            // change RenderRevision.
            for (var i = 0; i < tileMap.Palette.Count; i++)
            {
                var source = tileMap.Palette[i];
                var cached = entry.Palette[i];
                if (cached.Id != source.Id || cached.Solid != source.Solid ||
                    !SingleBitsEqual(cached.Height, source.Height) ||
                    !ColorBitsEqual(cached.Color, source.Color))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Exact IEEE-754 value equality, preserving NaN and signed-zero distinctions.</summary>
        private static bool SingleBitsEqual(float left, float right)
        {
            // Compares raw bits, so 0f and -0f differ even though == treats them as equal. Two
            // NaNs match only when their bit patterns are identical.
            return BitConverter.SingleToInt32Bits(left) == BitConverter.SingleToInt32Bits(right);
        }

        /// <summary>Exact equality for all public color components using their exact float bits.</summary>
        private static bool ColorBitsEqual(in Color left, in Color right)
        {
            // All four channels, including alpha, must match bit for bit.
            return SingleBitsEqual(left.R, right.R) &&
                   SingleBitsEqual(left.G, right.G) &&
                   SingleBitsEqual(left.B, right.B) &&
                   SingleBitsEqual(left.A, right.A);
        }
    }
}
