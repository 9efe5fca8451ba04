/*
 * Holds an immutable set of device feature flags and limits, filled once through the constructor
 * or one of three presets; nothing here queries a device. The two texture-compression flags are
 * optional trailing constructor arguments that default to false, so callers that omit them report
 * no compression.
 */
namespace Lornera.Engine.Graphics
{
    /// <summary>
    /// Effective capability snapshot of the active device/runtime. Backends expose
    /// what their venue can legally provide.
    /// </summary>
    public readonly struct GpuCapabilities
    {
        public readonly bool SupportsCompute;
        public readonly bool SupportsStorageBuffers;
        public readonly bool SupportsInstancing;
        public readonly bool SupportsDepthTexture;
        /// <summary>
        /// The device was created with the native texture-compression feature families.
        /// This is a device fact, not a claim about every <see cref="TextureFormat"/> yet.
        /// </summary>
        public readonly bool SupportsBcTextureCompression;
        public readonly bool SupportsAstcTextureCompression;
        /// <summary>
        /// These limits are stored as given with no range checks, so zero or negative values pass
        /// through unchanged.
        /// </summary>
        public readonly int MaxTextureSize;
        public readonly int MaxBindGroups;
        public readonly int MaxVertexBuffers;
        public readonly TextureFormat PreferredSurfaceFormat;

        public GpuCapabilities(bool supportsCompute, bool supportsStorageBuffers, bool supportsInstancing,
                               bool supportsDepthTexture, int maxTextureSize, int maxBindGroups,
                               int maxVertexBuffers, TextureFormat preferredSurfaceFormat,
                               bool supportsBcTextureCompression = false,
                               bool supportsAstcTextureCompression = false)
        {
            SupportsCompute = supportsCompute;
            SupportsStorageBuffers = supportsStorageBuffers;
            SupportsInstancing = supportsInstancing;
            SupportsDepthTexture = supportsDepthTexture;
            // Assignment order differs from parameter order: the compression flags come last in
            // the parameter list but sit beside the other booleans here.
            SupportsBcTextureCompression = supportsBcTextureCompression;
            SupportsAstcTextureCompression = supportsAstcTextureCompression;
            MaxTextureSize = maxTextureSize;
            MaxBindGroups = maxBindGroups;
            MaxVertexBuffers = maxVertexBuffers;
            PreferredSurfaceFormat = preferredSurfaceFormat;
        }

        /// <summary>
        /// Preset with compute, storage buffers, instancing and depth textures enabled, 8192 max
        /// texture size, 4 bind groups and 8 vertex buffers; the surface format defaults to
        /// Bgra8Unorm and compression to off.
        /// </summary>
        public static GpuCapabilities FullWebGpu(
            TextureFormat surface = TextureFormat.Bgra8Unorm,
            bool bcTextureCompression = false,
            bool astcTextureCompression = false) =>
            new GpuCapabilities(true, true, true, true, 8192, 4, 8, surface,
                                bcTextureCompression, astcTextureCompression);

        /// <summary>
        /// Preset without compute or storage buffers, halving the texture limit to 4096, using an
        /// Rgba8Unorm surface and no compression.
        /// </summary>
        public static GpuCapabilities WebGl2() =>
            new GpuCapabilities(false, false, true, true, 4096, 4, 8, TextureFormat.Rgba8Unorm,
                                false, false);

        /// <summary>
        /// Preset enabling every flag, including both compression families, with the largest limits
        /// of the three presets: 16384 texture size, 8 bind groups, 16 vertex buffers.
        /// </summary>
        public static GpuCapabilities Null() =>
            new GpuCapabilities(true, true, true, true, 16384, 8, 16, TextureFormat.Rgba8Unorm,
                                true, true);
    }
}
