using System.Collections.Generic;

namespace Lornera.Engine.Shaders;

/// <summary>
/// Named source snippets that shaders pull in with <c>#include "name"</c>, one per language.
/// A new registry already holds the engine's built-in chunks ("camera").
/// </summary>
public sealed class ShaderChunkRegistry {
    private readonly Dictionary<(string Name, ShaderLanguage Language), string> _chunks = new();

    public ShaderChunkRegistry() {
        Register("camera", ShaderLanguage.Wgsl, BuiltinShaders.WgslCameraChunk);
        Register("camera", ShaderLanguage.Glsl, BuiltinShaders.GlslCameraChunk);
    }

    /// <summary>Adds or replaces the chunk <paramref name="name"/> for <paramref name="language"/>.</summary>
    public void Register(string name, ShaderLanguage language, string source) => _chunks[(name, language)] = source;

    public bool TryGet(string name, ShaderLanguage language, out string source) =>
        _chunks.TryGetValue((name, language), out source!);
}
