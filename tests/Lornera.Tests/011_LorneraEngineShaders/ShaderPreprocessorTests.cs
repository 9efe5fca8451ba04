/*
 * Checks the shader preprocessor's handling of #ifdef, #else and #endif, how #include pulls chunks
 * in the processor's language from a ShaderChunkRegistry, and the built-in PBR sources produced
 * with and without skinning. It also checks errors for a missing chunk and for unbalanced
 * branches.
 */
using System.Collections.Generic;
using Lornera.Engine.Shaders;

namespace Lornera.Tests.Shaders;

public class ShaderPreprocessorTests
{
    [Fact]
    public void BuiltinPbrVariantsResolveTheSkinnedDefine()
    {
        // The standard variant keeps no conditional directives and no bone buffer, and keeps the
        // @location(6) m3 input.
        Assert.DoesNotContain("#ifdef", BuiltinShaders.StandardPbrWgsl);
        Assert.DoesNotContain("uBones", BuiltinShaders.StandardPbrWgsl);
        Assert.Contains("@location(6) m3", BuiltinShaders.StandardPbrWgsl);
        // The skinned variant declares the bone storage buffer and weight input in place of m3.
        Assert.Contains("var<storage, read> uBones", BuiltinShaders.SkinnedPbrWgsl);
        Assert.Contains("@location(4) inWeights", BuiltinShaders.SkinnedPbrWgsl);
        Assert.DoesNotContain("@location(6) m3", BuiltinShaders.SkinnedPbrWgsl);
    }

    [Fact]
    public void IncludePullsTheChunkOfTheProcessorsLanguage()
    {
        var registry = new ShaderChunkRegistry();
        string sprite = new ShaderPreprocessor(registry, ShaderLanguage.Wgsl).Process(BuiltinShaders.SpriteWgsl, new HashSet<string>());
        Assert.DoesNotContain("#include", sprite);
        Assert.Contains("var<uniform> uCamera : Camera;", sprite);

        string glsl = new ShaderPreprocessor(registry, ShaderLanguage.Glsl).Process("#version 300 es\n#include \"camera\"\n", new HashSet<string>());
        // The include line is replaced by the GLSL camera chunk, while the version line is kept.
        Assert.Equal("#version 300 es\n\nuniform mat4 uViewProj;\n\n\n", glsl);
    }

    [Fact]
    public void NestedBranchesAndMalformedSources()
    {
        var pre = new ShaderPreprocessor(new ShaderChunkRegistry(), ShaderLanguage.Wgsl);
        const string src = "#ifdef A\n#ifdef B\nab\n#else\na\n#endif\n#else\nnone\n#endif";
        // With only A defined, the inner B branch takes its else, leaving "a".
        Assert.Equal("a\n", pre.Process(src, new HashSet<string> { "A" }));
        // With only B defined, the outer else is taken, so the inner B test is never reached.
        Assert.Equal("none\n", pre.Process(src, new HashSet<string> { "B" }));

        // An include that names an unregistered chunk throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => pre.Process("#include \"missing\"", new HashSet<string>()));
        // An #ifdef without a closing #endif, or an #endif with no opening #ifdef, throws
        // FormatException.
        Assert.Throws<FormatException>(() => pre.Process("#ifdef A\nx", new HashSet<string>()));
        Assert.Throws<FormatException>(() => pre.Process("#endif", new HashSet<string>()));
    }
}
