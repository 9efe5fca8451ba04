using System;
using System.Collections.Generic;
using System.Text;

namespace Lornera.Engine.Shaders;

/// <summary>
/// Resolves the engine's shader directives before a source reaches the backend:
/// <c>#include "chunk"</c> (from the <see cref="ShaderChunkRegistry"/>, for this language) and
/// <c>#ifdef NAME</c> / <c>#else</c> / <c>#endif</c> (against the given defines, nestable).
/// Any other line, including other directives such as GLSL's <c>#version</c>, passes through.
/// </summary>
public sealed class ShaderPreprocessor {
    private readonly ShaderChunkRegistry _chunks;
    private readonly ShaderLanguage _language;

    public ShaderPreprocessor(ShaderChunkRegistry chunks, ShaderLanguage language) {
        _chunks = chunks ?? throw new ArgumentNullException(nameof(chunks));
        _language = language;
    }

    public string Process(string source, HashSet<string> defines) {
        var output = new StringBuilder(source.Length);
        Append(source, defines, output, new Stack<string>());
        return output.ToString();
    }

    private void Append(string source, HashSet<string> defines, StringBuilder output, Stack<string> including) {
        // One entry per open #ifdef: whether its current branch is emitted.
        var active = new Stack<bool>();
        bool emitting = true;
        foreach (string line in source.Split('\n')) {
            string directive = line.Trim();
            if (directive.StartsWith("#ifdef", StringComparison.Ordinal)) {
                active.Push(emitting);
                emitting = emitting && defines.Contains(directive.Substring(6).Trim());
            } else if (directive == "#else") {
                if (active.Count == 0) throw new FormatException("#else without #ifdef.");
                emitting = active.Peek() && !emitting;
            } else if (directive == "#endif") {
                if (active.Count == 0) throw new FormatException("#endif without #ifdef.");
                emitting = active.Pop();
            } else if (!emitting) {
                continue;
            } else if (directive.StartsWith("#include", StringComparison.Ordinal)) {
                string name = directive.Substring(8).Trim().Trim('"');
                if (!_chunks.TryGet(name, _language, out string chunk))
                    throw new KeyNotFoundException($"No {_language} shader chunk \"{name}\".");
                if (including.Contains(name)) throw new FormatException($"Shader chunk \"{name}\" includes itself.");
                including.Push(name);
                Append(chunk, defines, output, including);
                including.Pop();
            } else {
                output.Append(line).Append('\n');
            }
        }
        if (active.Count != 0) throw new FormatException("#ifdef without #endif.");
    }
}
