/*
 * Checks that a glTF asset is well formed and gathers its external files before full parsing.
 * GlbContainer walks the binary container: a 12-byte header, a required JSON chunk and an optional
 * BIN chunk. It returns their offsets as a GlbLayout and can later check that the buffer
 * declarations match the BIN chunk. GltfAssetHandler.LoadAsync reads the asset, parses its JSON,
 * and reads each relative buffer and image URI once through the asset source, with per-file and
 * total size limits. It then gives GltfLoader.Parse a resolver that can answer only from those
 * prefetched bytes.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Lornera.Engine.Assets.Gltf;

internal static class GlbContainer
{
    private const uint Magic = 0x46546C67;
    private const uint JsonChunk = 0x4E4F534A;
    private const uint BinaryChunk = 0x004E4942;
    private const int MaxContainerBytes = 256 * 1024 * 1024;
    private const int MaxJsonChunkBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Largest BIN payload that fits in the container after the 12-byte header and two 8-byte chunk
    /// headers: 268435456 - 28 = 268435428 bytes.
    /// </summary>
    private const int MaxBinaryChunkBytes = MaxContainerBytes - 12 - 8 - 8;
    private const int MaxBufferCount = 4096;

    /// <summary>
    /// Returns null for input that does not start with the container tag, unless requireGlb is set;
    /// tagged input always goes through the full Parse checks.
    /// </summary>
    public static GlbLayout? Inspect(ReadOnlySpan<byte> data, bool requireGlb)
    {
        // The length test comes first so that reading four bytes never runs past a span shorter
        // than four bytes.
        if (data.Length < 4 || BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
        {
            if (requireGlb)
            {
                throw new InvalidDataException("GLB magic must be the four bytes 'glTF'.");
            }
            return null;
        }
        return Parse(data);
    }

    /// <summary>
    /// Returns the byte length of the uri-less buffer 0 that is backed by the BIN chunk, or 0 when
    /// the container has no BIN chunk, after checking every buffer entry against the layout.
    /// </summary>
    public static int ValidateBufferContract(
        JsonElement root,
        GlbLayout layout,
        ReadOnlySpan<byte> data)
    {
        try
        {
            var hasBuffers = root.TryGetProperty("buffers", out var buffers);
            if (hasBuffers && buffers.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("glTF buffers must be an array.");
            }
            // A missing buffers property counts as zero entries, so the loop never indexes the
            // default element.
            var count = hasBuffers ? buffers.GetArrayLength() : 0;
            if (count > MaxBufferCount)
            {
                throw new InvalidDataException(
                    $"glTF buffer count exceeds {MaxBufferCount}.");
            }

            // byteLength must be positive, so 0 here afterwards means no buffer lacked a uri.
            var implicitBufferLength = 0;
            for (var index = 0; index < count; index++)
            {
                var buffer = buffers[index];
                if (buffer.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException(
                        $"glTF buffer {index} must be an object.");
                }
                // A byteLength that is missing, not an Int32, or zero or less is rejected; a
                // fractional or too-large number fails TryGetInt32.
                if (!buffer.TryGetProperty("byteLength", out var byteLengthElement) ||
                    !byteLengthElement.TryGetInt32(out var byteLength) ||
                    byteLength <= 0)
                {
                    throw new InvalidDataException(
                        $"glTF buffer {index} has an invalid byteLength.");
                }
                if (byteLength > MaxBinaryChunkBytes)
                {
                    throw new InvalidDataException(
                        $"glTF buffer {index} byteLength exceeds " +
                        $"{MaxBinaryChunkBytes} bytes.");
                }
                var hasUri = buffer.TryGetProperty("uri", out _);
                if (hasUri && buffer.GetProperty("uri").ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException(
                        $"glTF buffer {index} uri must be a string.");
                }
                // Only buffer 0 may omit uri, and only when a BIN chunk exists; that buffer's data
                // is the BIN payload.
                if (!hasUri)
                {
                    if (index != 0)
                    {
                        throw new InvalidDataException(
                            "Only GLB buffer 0 may omit uri and refer to the BIN chunk.");
                    }
                    if (!layout.HasBinaryChunk)
                    {
                        throw new InvalidDataException(
                            "GLB buffer 0 omits uri, but the container has no BIN chunk.");
                    }
                    implicitBufferLength = byteLength;
                }
            }

            if (!layout.HasBinaryChunk)
            {
                return 0;
            }
            // The reverse rule: a BIN chunk with no uri-less buffer 0 to claim it is rejected.
            if (count == 0 || implicitBufferLength == 0)
            {
                throw new InvalidDataException(
                    "A GLB BIN chunk requires buffer 0 without a uri.");
            }
            // Casting to uint makes a negative difference huge, so one test covers both too much
            // and too little data. BIN 100 with byteLength 98 gives padding 2, which passes;
            // byteLength 101 gives -1, which becomes 4294967295 and fails.
            var padding = layout.BinaryChunkLength - implicitBufferLength;
            if ((uint)padding > 3)
            {
                throw new InvalidDataException(
                    "GLB BIN chunk length must equal buffer 0 byteLength " +
                    "plus at most three padding bytes.");
            }
            // BinaryOffset is the start of the payload, after the chunk header, so the padding is
            // the last 0 to 3 bytes of the payload.
            var paddingData = data.Slice(
                layout.BinaryOffset + implicitBufferLength,
                padding);
            foreach (var value in paddingData)
            {
                if (value != 0)
                {
                    throw new InvalidDataException(
                        "GLB BIN padding bytes must be zero.");
                }
            }
            return implicitBufferLength;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentOutOfRangeException)
        {
            // Indexer, property and slice failures from malformed input are reported as data
            // errors with the cause attached.
            throw new InvalidDataException("Malformed GLB buffer declaration.", exception);
        }
    }

    /// <summary>
    /// Checks the whole container strictly and in order. It reads the header, then the JSON chunk
    /// and its contents, then an optional BIN chunk, and requires the input to end exactly where
    /// the last chunk ends.
    /// </summary>
    private static GlbLayout Parse(ReadOnlySpan<byte> data)
    {
        // The size cap is checked first, so every later offset stays well inside int range.
        if (data.Length > MaxContainerBytes)
        {
            throw new InvalidDataException(
                $"GLB container exceeds {MaxContainerBytes} bytes.");
        }
        if (data.Length < 12)
        {
            throw new InvalidDataException("GLB header is truncated.");
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
        {
            throw new InvalidDataException("GLB magic must be the four bytes 'glTF'.");
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(data[4..]) != 2)
        {
            throw new InvalidDataException("Only GLB version 2 is supported.");
        }
        // The declared total length must equal the span length, so truncated input or extra
        // trailing bytes both fail here.
        if (BinaryPrimitives.ReadUInt32LittleEndian(data[8..]) != data.Length)
        {
            throw new InvalidDataException(
                "GLB declared length must exactly match the input length.");
        }

        var position = 12;
        // Chunk headers begin right after the 12-byte file header.
        var (jsonLength, jsonType) = ReadChunkHeader(data, position, "JSON");
        if (jsonType != JsonChunk)
        {
            throw new InvalidDataException("The first GLB chunk must be JSON.");
        }
        if (jsonLength == 0)
        {
            throw new InvalidDataException("GLB JSON chunk must not be empty.");
        }
        if (jsonLength > MaxJsonChunkBytes)
        {
            throw new InvalidDataException(
                $"GLB JSON chunk exceeds {MaxJsonChunkBytes} bytes.");
        }
        // Chunk lengths must keep 4-byte alignment; for example, a length of 10 has low bits 2 and
        // is rejected.
        if ((jsonLength & 3) != 0)
        {
            throw new InvalidDataException(
                "GLB JSON chunk length must be a multiple of four.");
        }
        var jsonOffset = position + 8;
        // Bounds are checked before slicing, so ValidateJsonChunk only sees bytes that are really
        // inside the input.
        var nextPosition = CheckedChunkEnd(data, jsonOffset, jsonLength, "JSON");
        ValidateJsonChunk(data.Slice(jsonOffset, (int)jsonLength));
        position = nextPosition;

        // -1 and 0 are what the layout gets when no BIN chunk follows the JSON.
        var binaryOffset = -1;
        var binaryLength = 0;
        // Any bytes left after JSON must form a chunk, and the only chunk allowed there is BIN; a
        // second JSON chunk gets its own message.
        if (position < data.Length)
        {
            var (length, type) = ReadChunkHeader(data, position, "BIN");
            if (type != BinaryChunk)
            {
                if (type == JsonChunk)
                {
                    throw new InvalidDataException(
                        "GLB must contain exactly one JSON chunk.");
                }
                throw new InvalidDataException("The only chunk allowed after JSON is BIN.");
            }
            if (length > MaxBinaryChunkBytes)
            {
                throw new InvalidDataException(
                    $"GLB BIN chunk exceeds {MaxBinaryChunkBytes} bytes.");
            }
            if ((length & 3) != 0)
            {
                throw new InvalidDataException(
                    "GLB BIN chunk length must be a multiple of four.");
            }
            binaryOffset = position + 8;
            position = CheckedChunkEnd(data, binaryOffset, length, "BIN");
            binaryLength = (int)length;
        }
        // Only reachable after a BIN chunk, since without one position already equals the length.
        if (position != data.Length)
        {
            throw new InvalidDataException(
                "GLB contains a duplicate, unknown, or trailing chunk after BIN.");
        }
        return new GlbLayout(jsonOffset, (int)jsonLength, binaryOffset, binaryLength);
    }

    /// <summary>
    /// Returns the chunk length and the type tag, which come in that order in the 8-byte chunk
    /// header; expectedChunk is used only in the message.
    /// </summary>
    private static (uint Length, uint Type) ReadChunkHeader(
        ReadOnlySpan<byte> data,
        int position,
        string expectedChunk)
    {
        // Written as a subtraction so that position + 8 cannot overflow.
        if (position > data.Length - 8)
        {
            throw new InvalidDataException($"GLB {expectedChunk} chunk header is truncated.");
        }
        return (
            BinaryPrimitives.ReadUInt32LittleEndian(data[position..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[(position + 4)..]));
    }

    private static int CheckedChunkEnd(
        ReadOnlySpan<byte> data,
        int payloadOffset,
        uint chunkLength,
        string chunkName)
    {
        // The sum is taken in long because a uint length near 4 GiB would overflow int. Since the
        // result is at most data.Length, the cast back is in range.
        var end = (long)payloadOffset + chunkLength;
        if (end > data.Length)
        {
            throw new InvalidDataException($"GLB {chunkName} chunk is truncated.");
        }
        return (int)end;
    }

    /// <summary>
    /// Parses the JSON chunk down to the end of its root value with a depth cap of 64, then
    /// requires that only space bytes follow.
    /// </summary>
    private static void ValidateJsonChunk(ReadOnlySpan<byte> json)
    {
        try
        {
            var reader = new Utf8JsonReader(json, new JsonReaderOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64,
            });
            // The root must be an object; an array or scalar root is rejected here.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                throw new InvalidDataException("GLB JSON chunk root must be an object.");
            }
            // Depth is tracked by hand so that reading stops right at the root's closing brace.
            // The reader would otherwise treat padding after the value as a second value.
            var depth = 1;
            while (depth != 0 && reader.Read())
            {
                if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                {
                    depth++;
                }
                else if (reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray)
                {
                    depth--;
                }
            }
            if (depth != 0)
            {
                throw new InvalidDataException("GLB JSON chunk is truncated.");
            }
            // BytesConsumed points just past the closing brace. Every byte after it must be an
            // ASCII space, so tabs or newlines in the padding are rejected.
            for (var index = checked((int)reader.BytesConsumed); index < json.Length; index++)
            {
                if (json[index] != (byte)' ')
                {
                    throw new InvalidDataException(
                        "Bytes after the GLB JSON value must be space padding.");
                }
            }
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("GLB JSON chunk is malformed.", exception);
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException("GLB JSON chunk is too large.", exception);
        }
    }
}

public sealed class GltfAssetHandler : IAssetHandler<GltfModel>
{
    private const int MaxJsonSize = 16 * 1024 * 1024;
    private const int MaxBufferCount = 4096;
    private const int MaxImageCount = 16384;
    private const int MaxLogicalAddressCharacters = 4096;
    /// <summary>
    /// Matches the largest BIN payload of a maximal container, so an external buffer may be as
    /// large as an embedded one.
    /// </summary>
    private const int MaxBindingBytesPerBuffer = 256 * 1024 * 1024 - 28;
    private const int MaxImageBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Budget for the sum of all distinct external files read by one load; buffers and images share
    /// it.
    /// </summary>
    private const long MaximumPrefetchBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Reads the asset bytes, checks the document, prefetches external files, then parses. The
    /// JsonDocument is disposed before GltfLoader.Parse runs, so the final parse sees only the raw
    /// bytes and the prefetch map.
    /// </summary>
    public async ValueTask<GltfModel> LoadAsync(
        AssetRef reference,
        AssetContext ctx,
        CancellationToken ct = default)
    {
        var bytes = await ctx.Source.ReadBytesAsync(reference.Address, ct).ConfigureAwait(false);
        var prefetched = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var canonicalResources = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var prefetchedBytes = 0L;
        // The extension test is case-insensitive, so ".GLB" also counts as binary.
        var isGlb = reference.Address.EndsWith(".glb", StringComparison.OrdinalIgnoreCase);
        var glb = GltfLoader.ValidateDocumentForPrefetch(bytes, isGlb);
        // A non-null layout means the JSON is a slice of the container; null means the whole file
        // is treated as JSON text.
        ReadOnlyMemory<byte> json = glb is { } layout
            ? bytes.AsMemory(layout.JsonOffset, layout.JsonLength)
            : bytes;
        // For a .gltf file this caps the whole file; for GLB it caps the JSON chunk.
        if (json.Length > MaxJsonSize)
        {
            throw new InvalidDataException(
                $"glTF JSON exceeds {MaxJsonSize} bytes.");
        }
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64,
            });
            // Buffers are prefetched before images, so buffers draw on the shared size budget
            // first.
            await PrefetchAsync(doc.RootElement, "buffers").ConfigureAwait(false);
            await PrefetchAsync(doc.RootElement, "images").ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("glTF JSON is malformed.", exception);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or
            ArgumentOutOfRangeException or
            KeyNotFoundException or
            FormatException or
            OverflowException)
        {
            throw new InvalidDataException("glTF document is malformed.", exception);
        }

        // The resolver answers only from prefetched, keyed by the exact URI string as authored. A
        // URI that was not fetched, such as an empty or data: one, makes this lambda throw if it
        // is called.
        return GltfLoader.Parse(
            bytes,
            uri => prefetched.TryGetValue(uri, out var data)
                ? data
                : throw new InvalidDataException("Unresolved glTF resource: " + uri));

        // Local function that shares prefetched, canonicalResources and prefetchedBytes with
        // LoadAsync. It validates one resource array and reads each relative URI that has not been
        // seen yet.
        async ValueTask PrefetchAsync(JsonElement root, string property)
        {
            if (!root.TryGetProperty(property, out var resources))
            {
                return;
            }
            if (resources.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException($"glTF {property} must be an array.");
            }
            // Any property other than "buffers" takes the image limits.
            var maximumResources = property == "buffers"
                ? MaxBufferCount
                : MaxImageCount;
            if (resources.GetArrayLength() > maximumResources)
            {
                throw new InvalidDataException(
                    $"glTF {property} exceeds {maximumResources} entries.");
            }
            foreach (var resource in resources.EnumerateArray())
            {
                if (resource.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException(
                        $"glTF {property} entries must be objects.");
                }
                if (resource.TryGetProperty("uri", out var uriElement))
                {
                    if (uriElement.ValueKind != JsonValueKind.String)
                    {
                        throw new InvalidDataException(
                            $"glTF {property} uri must be a string.");
                    }
                    // Empty URIs and data: URIs are never fetched from the source here.
                    var uri = uriElement.GetString() ?? string.Empty;
                    // The ContainsKey test skips URIs already fetched under the same authored
                    // spelling, so repeats cost no read and no budget.
                    if (uri.Length > 0 && !uri.StartsWith("data:", StringComparison.Ordinal) && !prefetched.ContainsKey(uri))
                    {
                        if (uri.Length > MaxLogicalAddressCharacters)
                        {
                            throw new InvalidDataException(
                                $"glTF {property} uri exceeds " +
                                $"{MaxLogicalAddressCharacters} characters.");
                        }
                        // Different spellings of one file, such as "a/../b.bin" and "b.bin",
                        // reduce to the same canonical address and share one cached read.
                        var logicalAddress = CanonicalLogicalDependency(
                            reference.Address,
                            uri);
                        bool newlyRead;
                        byte[] data;
                        // A cache hit reuses the bytes without touching the budget, but the size
                        // and byteLength checks below still run for this entry.
                        if (canonicalResources.TryGetValue(
                            logicalAddress,
                            out var cachedResource))
                        {
                            newlyRead = false;
                            data = cachedResource;
                        }
                        else
                        {
                            newlyRead = true;
                            data = await ctx.Source.ReadBytesAsync(
                                logicalAddress,
                                ct).ConfigureAwait(false);
                        }
                        var maximumResourceSize = property == "buffers"
                            ? MaxBindingBytesPerBuffer
                            : MaxImageBytes;
                        // The size limit depends on the property being read now, so a file first
                        // cached as an image is re-checked against buffer limits when a buffer
                        // also refers to it.
                        if (data.Length == 0 || data.Length > maximumResourceSize)
                        {
                            throw new InvalidDataException(
                                $"glTF external {property} resource must contain " +
                                $"1..{maximumResourceSize} bytes.");
                        }
                        if (property == "buffers")
                        {
                            // A missing or non-integer byteLength throws here, and the outer catch
                            // reports that as a malformed document. The file may be longer than
                            // declared but never shorter.
                            var declaredLength = resource.GetProperty("byteLength").GetInt32();
                            if (data.Length < declaredLength)
                            {
                                throw new InvalidDataException(
                                    $"glTF external buffer has {data.Length} bytes but declares {declaredLength}.");
                            }
                        }
                        if (newlyRead)
                        {
                            // The budget is checked by subtraction so the sum cannot overflow.
                            // With 200 MiB already read, 56 MiB is left, so a 60 MiB file is
                            // rejected.
                            if ((long)data.Length > MaximumPrefetchBytes - prefetchedBytes)
                            {
                                throw new InvalidDataException(
                                    $"glTF external resources exceed " +
                                    $"{MaximumPrefetchBytes} aggregate bytes.");
                            }
                            prefetchedBytes += data.Length;
                            canonicalResources.Add(logicalAddress, data);
                        }
                        // The bytes are stored under the authored URI because that is the key the
                        // resolver looks up.
                        prefetched[uri] = data;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves a relative URI against the folder of the source address. For example,
    /// "models/car/body.gltf" with "../tex/paint%20red.png" gives "models/tex/paint red.png".
    /// </summary>
    private static string CanonicalLogicalDependency(
        string sourceAddress,
        string relativeUri)
    {
        ValidateLogicalAddressBudget(relativeUri, "glTF dependency URI");
        // The raw URI must have no surrounding whitespace, query, fragment, NUL, root or scheme.
        if (string.IsNullOrWhiteSpace(relativeUri) ||
            !string.Equals(relativeUri, relativeUri.Trim(), StringComparison.Ordinal) ||
            relativeUri.IndexOfAny(['?', '#', '\0']) >= 0 ||
            Path.IsPathRooted(relativeUri) ||
            Uri.TryCreate(relativeUri, UriKind.Absolute, out _))
        {
            throw new InvalidDataException(
                $"glTF dependency URI '{relativeUri}' must be a relative logical path.");
        }
        var source = CanonicalLogicalAddress(sourceAddress);
        var terminal = source.LastIndexOf('/');
        // An address without a slash sits at the logical root, so the URI is used on its own.
        var directory = terminal >= 0 ? source[..terminal] : string.Empty;
        // Percent-decoding happens only once. The decoded text is checked again because escapes
        // can hide a leading slash, a scheme or a '?'.
        var decoded = Uri.UnescapeDataString(relativeUri);
        if (decoded.Length == 0 || decoded[0] is '/' or '\\' ||
            decoded.IndexOfAny(['?', '#', '\0']) >= 0 ||
            Path.IsPathRooted(decoded) ||
            Uri.TryCreate(decoded, UriKind.Absolute, out _))
        {
            throw new InvalidDataException(
                $"glTF dependency URI '{relativeUri}' is not a safe relative path.");
        }
        var combined = string.IsNullOrEmpty(directory)
            ? decoded
            : directory + "/" + decoded;
        // The combined path is normalized and re-checked for length, since the folder plus the URI
        // can exceed the budget even when each part fits.
        return NormalizeDecodedLogicalAddress(combined, relativeUri);
    }

    /// <summary>
    /// Applies the same relative-path rules to the asset's own address, then decodes and normalizes
    /// it so the folder used for resolution is canonical.
    /// </summary>
    private static string CanonicalLogicalAddress(string address)
    {
        ValidateLogicalAddressBudget(address, "Asset address");
        if (string.IsNullOrWhiteSpace(address) ||
            !string.Equals(address, address.Trim(), StringComparison.Ordinal) ||
            address.IndexOfAny(['?', '#', '\0']) >= 0 ||
            Path.IsPathRooted(address) ||
            Uri.TryCreate(address, UriKind.Absolute, out _))
        {
            throw new InvalidDataException(
                $"Asset address '{address}' must be a relative logical path.");
        }
        return NormalizeDecodedLogicalAddress(Uri.UnescapeDataString(address), address);
    }

    /// <summary>
    /// Turns a decoded path into slash-separated segments. It resolves "." and "..", drops empty
    /// segments, and rejects anything that could leave the logical root.
    /// </summary>
    private static string NormalizeDecodedLogicalAddress(
        string decoded,
        string authoredAddress)
    {
        ValidateLogicalAddressBudget(decoded, "Decoded asset address");
        // Backslashes become slashes first, so the leading-slash test and the split below treat
        // both separators alike.
        decoded = decoded.Replace('\\', '/');
        // A '%' left after decoding is rejected. A double-encoded "%2541" decodes once to "%41"
        // and fails here instead of being decoded a second time.
        if (decoded.Length == 0 || decoded[0] == '/' ||
            decoded.IndexOfAny(['?', '#', '\0', '%']) >= 0)
        {
            throw new InvalidDataException(
                $"Asset address '{authoredAddress}' must be a relative logical path.");
        }

        var parts = new List<string>();
        // Empty segments are dropped, so "a//b" becomes "a/b".
        foreach (var part in decoded.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".")
            {
                continue;
            }
            // ".." pops the previous segment; at an empty stack it would leave the root, so that
            // throws.
            if (part == "..")
            {
                if (parts.Count == 0)
                {
                    throw new InvalidDataException(
                        $"Asset address '{authoredAddress}' escapes the logical asset root.");
                }
                parts.RemoveAt(parts.Count - 1);
                continue;
            }
            // A colon in a segment could look like a drive or scheme prefix, so it is rejected.
            if (part.Contains(':'))
            {
                throw new InvalidDataException(
                    $"Asset address '{authoredAddress}' contains an unsupported URI scheme.");
            }
            parts.Add(part);
        }
        // Paths that cancel out completely, such as "a/..", would name the root itself.
        if (parts.Count == 0)
        {
            throw new InvalidDataException(
                $"Asset address resolves to the logical asset root.");
        }
        return string.Join('/', parts);
    }

    /// <summary>
    /// Null counts as over budget, so callers get an InvalidDataException rather than a
    /// null-reference failure.
    /// </summary>
    private static void ValidateLogicalAddressBudget(string value, string description)
    {
        if (value is null || value.Length > MaxLogicalAddressCharacters)
        {
            throw new InvalidDataException(
                $"{description} exceeds {MaxLogicalAddressCharacters} characters.");
        }
    }
}
