namespace Lornera.Engine.Shaders;

/// <summary>The shading language a source (and the chunks it includes) is written in.</summary>
public enum ShaderLanguage {
    Wgsl,
    Glsl,
}
