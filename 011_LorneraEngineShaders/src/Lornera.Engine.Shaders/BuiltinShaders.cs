/*
 * Holds the engine's shader programs as C# strings: WGSL and GLSL ES 3.00 pairs for a clip-space
 * triangle, camera-transformed sprites and signed-distance text, and a Lambert-lit instanced mesh;
 * a metallic-roughness PBR shader preprocessed into standard and skinned variants; shadow-depth
 * shaders; the full-screen passes of an HDR post chain; instanced particles; and
 * multisampled-depth copies of four screen-space passes. Nothing runs per frame: the consts are
 * compile-time text, and the static readonly strings are derived once at type initialization. The
 * strings share contracts rather than state, namely vs_main/fs_main entry points, vertex locations
 * and bind-group numbers, so a layout change must be mirrored in every sibling that uses it.
 */
namespace Lornera.Engine.Shaders;

/// <summary>
/// Static holder with no instance state: each member is a const string, a const int, or a static
/// readonly string computed once from those consts. The full-screen passes bind no vertex buffer.
/// Each vs_main builds one oversized triangle from vertex_index: vid 0, 1 and 2 give uv (0,0),
/// (2,0) and (0,2), and clip xy (−1,1), (3,1) and (−1,−3). That covers the screen with uv running
/// from 0 at the top-left to 1 at the bottom-right. Their depthAt helpers clamp the pixel to [0,
/// size − 1], so uv 1.0 on a 1920-wide target reads column 1919, not 1920.
/// </summary>
public static class BuiltinShaders {
    /// <summary>
    /// Each GLSL source here is one string holding the vertex stage, then this exact line, then the
    /// fragment stage. Each half opens with its own #version 300 es line, because GLSL ES requires
    /// the version directive before any other code in a shader. The marker is plain text inside
    /// TriangleGlsl, Mesh3DGlsl, SpriteGlsl and SignedDistanceFontGlsl. Changing this value without
    /// editing those strings leaves the constant and the sources out of step.
    /// </summary>
    public const string GlslFragmentMarker = "// ---FRAGMENT---";

    /// <summary>
    /// Minimal colored triangle with no camera and no bindings. The vertex stage widens the
    /// location-0 vec2 to (x, y, 0, 1), so positions are taken directly as clip-space coordinates;
    /// for example, (0, 0.5) lands halfway up the viewport at depth 0. The location-1 color is
    /// interpolated across the triangle and written with alpha fixed at 1. Attribute locations 0
    /// and 1 and their types match TriangleGlsl.
    /// </summary>
    public const string TriangleWgsl = """

struct VsOut {
  @builtin(position) position : vec4<f32>,
  @location(0) color : vec3<f32>,
};

@vertex
fn vs_main(@location(0) inPos : vec2<f32>, @location(1) inColor : vec3<f32>) -> VsOut {
  var o : VsOut;
  o.position = vec4<f32>(inPos, 0.0, 1.0);
  o.color = inColor;
  return o;
}

@fragment
fn fs_main(in : VsOut) -> @location(0) vec4<f32> {
  return vec4<f32>(in.color, 1.0);
}

""";

    /// <summary>
    /// GLSL ES 3.00 twin of TriangleWgsl. The vertex half writes gl_Position from the clip-space
    /// position and hands the color to the fragment half through vColor. The out and in
    /// declarations of vColor must keep the same name and type in both halves for the stages to
    /// link. The fragment half needs its precision highp float line because GLSL ES fragment
    /// shaders have no default float precision; without it the float declarations there are
    /// invalid.
    /// </summary>
    public const string TriangleGlsl = "#version 300 es\n" +
"layout(location = 0) in vec2 inPos;\n" +
"layout(location = 1) in vec3 inColor;\n" +
"out vec3 vColor;\n" +
"void main() {\n" +
"  vColor = inColor;\n" +
"  gl_Position = vec4(inPos, 0.0, 1.0);\n" +
"}\n" +
"// ---FRAGMENT---\n" +
"#version 300 es\n" +
"precision highp float;\n" +
"in vec3 vColor;\n" +
"out vec4 fragColor;\n" +
"void main() {\n" +
"  fragColor = vec4(vColor, 1.0);\n" +
"}\n";

    /// <summary>
    /// Camera declaration for WGSL sources that carry #include "camera": a uniform at group 0
    /// binding 0 holding one viewProj matrix. SpriteWgsl and SignedDistanceFontWgsl reference
    /// uCamera without declaring it, so they compile only after this text is spliced in. Their
    /// texture and sampler take bindings 1 and 2 of the same group, leaving binding 0 for this
    /// uniform. Adding fields here changes the uniform's size and layout for every shader that
    /// includes it.
    /// </summary>
    public const string WgslCameraChunk = """

struct Camera { viewProj : mat4x4<f32> };
@group(0) @binding(0) var<uniform> uCamera : Camera;

""";
    /// <summary>
    /// GLSL form of the camera declaration: a loose uniform mat4 named uViewProj rather than a
    /// uniform block, so it is set through a uniform location instead of a buffer binding. The GLSL
    /// sources in this class write their camera declaration inline. Mesh3DGlsl uses this same loose
    /// uniform, while SpriteGlsl and SignedDistanceFontGlsl use a std140 block called Camera. The
    /// two styles upload the matrix differently even though the shader code reads uViewProj the
    /// same way.
    /// </summary>
    public const string GlslCameraChunk = """

uniform mat4 uViewProj;

""";

    /// <summary>
    /// Textured, tinted 2D quads placed through the camera. vs_main widens the location-0 position
    /// to (x, y, 0, 1), multiplies it by the included viewProj, and forwards the UV and a
    /// per-vertex RGBA color. fs_main multiplies the sampled texel by that color component by
    /// component, so the color both tints and fades: a texel (1, 1, 1, 0.5) with color (1, 0, 0, 1)
    /// outputs (1, 0, 0, 0.5). The texture at binding 1 and the sampler at binding 2 sit in group 0
    /// with the camera, so all three resources live in one bind group.
    /// </summary>
    public const string SpriteWgsl = """

#include "camera"

struct VsOut {
  @builtin(position) position : vec4<f32>,
  @location(0) uv : vec2<f32>,
  @location(1) color : vec4<f32>,
};

@group(0) @binding(1) var uTex : texture_2d<f32>;
@group(0) @binding(2) var uSampler : sampler;

@vertex
fn vs_main(@location(0) inPos : vec2<f32>,
           @location(1) inUv : vec2<f32>,
           @location(2) inColor : vec4<f32>) -> VsOut {
  var o : VsOut;
  o.position = uCamera.viewProj * vec4<f32>(inPos, 0.0, 1.0);
  o.uv = inUv;
  o.color = inColor;
  return o;
}

@fragment
fn fs_main(in : VsOut) -> @location(0) vec4<f32> {
  return textureSample(uTex, uSampler, in.uv) * in.color;
}

""";

    /// <summary>
    /// Signed-distance text using the same vertex stage and bindings as SpriteWgsl, so the same
    /// quad data drives both. The fragment stage reads distance from the texel's alpha with the
    /// glyph edge at 0.5, and it ramps over ±edgeWidth, where edgeWidth is the screen-space rate of
    /// change fwidth(distance). With fwidth 0.02 the ramp is 0.48 to 0.52: distance 0.5 gives alpha
    /// 0.5, 0.53 gives 1, and 0.47 gives 0. The 1/255 floor keeps the ramp from collapsing to zero
    /// width when derivatives vanish. Only alpha is reshaped; the vertex RGB passes through.
    /// </summary>
    public const string SignedDistanceFontWgsl = """

#include "camera"

struct VsOut {
  @builtin(position) position : vec4<f32>,
  @location(0) uv : vec2<f32>,
  @location(1) color : vec4<f32>,
};

@group(0) @binding(1) var uTex : texture_2d<f32>;
@group(0) @binding(2) var uSampler : sampler;

@vertex
fn vs_main(@location(0) inPos : vec2<f32>,
           @location(1) inUv : vec2<f32>,
           @location(2) inColor : vec4<f32>) -> VsOut {
  var o : VsOut;
  o.position = uCamera.viewProj * vec4<f32>(inPos, 0.0, 1.0);
  o.uv = inUv;
  o.color = inColor;
  return o;
}

@fragment
fn fs_main(in : VsOut) -> @location(0) vec4<f32> {
  let distance = textureSample(uTex, uSampler, in.uv).a;
  let edgeWidth = max(fwidth(distance), 1.0 / 255.0);
  let alpha = smoothstep(0.5 - edgeWidth, 0.5 + edgeWidth, distance);
  return vec4<f32>(in.color.rgb, in.color.a * alpha);
}

""";

    /// <summary>
    /// Instanced 3D mesh with fixed Lambert shading. The per-instance model matrix arrives as four
    /// vec4 attributes at locations 3 to 6. A mat4x4 built from four vectors takes them as columns,
    /// so m3 carries the translation. The normal is multiplied by the model with w = 0, which drops
    /// translation, and is normalized per fragment. Lighting is 0.18 + 0.82 × max(dot(n, lightDir),
    /// 0): a normal facing the fixed light gives 1.0, one facing away gives the 0.18 floor, and
    /// alpha is always 1. The Camera struct is declared inline here rather than pulled in by
    /// #include.
    /// </summary>
    public const string Mesh3DWgsl = """

struct Camera { viewProj : mat4x4<f32> };
@group(0) @binding(0) var<uniform> uCamera : Camera;

struct VsOut {
  @builtin(position) position : vec4<f32>,
  @location(0) normal : vec3<f32>,
  @location(1) uv : vec2<f32>,
};

@vertex
fn vs_main(@location(0) inPos : vec3<f32>,
           @location(1) inNormal : vec3<f32>,
           @location(2) inUv : vec2<f32>,
           @location(3) m0 : vec4<f32>,
           @location(4) m1 : vec4<f32>,
           @location(5) m2 : vec4<f32>,
           @location(6) m3 : vec4<f32>) -> VsOut {
  let model = mat4x4<f32>(m0, m1, m2, m3);
  var o : VsOut;
  o.position = uCamera.viewProj * model * vec4<f32>(inPos, 1.0);
  o.normal = (model * vec4<f32>(inNormal, 0.0)).xyz;
  o.uv = inUv;
  return o;
}

@fragment
fn fs_main(in : VsOut) -> @location(0) vec4<f32> {
  let lightDir = normalize(vec3<f32>(0.4, 0.9, 0.3));
  let n = normalize(in.normal);
  let diffuse = max(dot(n, lightDir), 0.0);
  let lit = vec3<f32>(0.18) + vec3<f32>(0.82) * diffuse;
  return vec4<f32>(lit, 1.0);
}

""";

    /// <summary>
    /// GLSL ES 3.00 twin of Mesh3DWgsl, with the same seven attribute locations. The instance
    /// matrix is rebuilt as mat4(m0, m1, m2, m3), which GLSL also fills column by column, and the
    /// fragment half uses the same fixed light direction and 0.18 + 0.82 × diffuse shading. The
    /// view-projection comes from a loose uniform uViewProj, as in GlslCameraChunk. The fragment
    /// half renormalizes vNormal because interpolation shortens unit vectors: halfway between
    /// (1,0,0) and (0,1,0) the length is about 0.707.
    /// </summary>
    public const string Mesh3DGlsl = "#version 300 es\n" +
"uniform mat4 uViewProj;\n" +
"layout(location = 0) in vec3 inPos;\n" +
"layout(location = 1) in vec3 inNormal;\n" +
"layout(location = 2) in vec2 inUv;\n" +
"layout(location = 3) in vec4 m0;\n" +
"layout(location = 4) in vec4 m1;\n" +
"layout(location = 5) in vec4 m2;\n" +
"layout(location = 6) in vec4 m3;\n" +
"out vec3 vNormal;\n" +
"out vec2 vUv;\n" +
"void main() {\n" +
"  mat4 model = mat4(m0, m1, m2, m3);\n" +
"  vNormal = (model * vec4(inNormal, 0.0)).xyz;\n" +
"  vUv = inUv;\n" +
"  gl_Position = uViewProj * model * vec4(inPos, 1.0);\n" +
"}\n" +
"// ---FRAGMENT---\n" +
"#version 300 es\n" +
"precision highp float;\n" +
"in vec3 vNormal;\n" +
"in vec2 vUv;\n" +
"out vec4 fragColor;\n" +
"void main() {\n" +
"  vec3 lightDir = normalize(vec3(0.4, 0.9, 0.3));\n" +
"  float diffuse = max(dot(normalize(vNormal), lightDir), 0.0);\n" +
"  vec3 lit = vec3(0.18) + vec3(0.82) * diffuse;\n" +
"  fragColor = vec4(lit, 1.0);\n" +
"}\n";

    /// <summary>
    /// Capacity of the forward light list. It equals the array&lt;Light, 256&gt; length in the
    /// Lights uniform of PbrSourceWgsl, which states that count as a WGSL literal, so the two must
    /// change together. With 48-byte lights (three vec4s) plus the 16-byte count vector, the
    /// uniform is 16 + 256 × 48 = 12304 bytes. Fragments outside the cluster grid loop over count.x
    /// lights straight from items, so the uploaded count must not exceed this number. Spot lights
    /// pack their cone into dirCone. For example, innerCos 0.95 and outerCos 0.9 become w = 2.95
    /// and a direction scaled to length 0.9, giving smoothstep(0.9, 0.95, coneCos).
    /// </summary>
    public const int MaxForwardLights = 256;

    /// <summary>
    /// Expands PbrSourceWgsl through the shader preprocessor, with the given define names collected
    /// into a set, so repeats collapse and order does not matter. PbrSourceWgsl guards its bone
    /// storage binding and its two vs_main versions with #ifdef SKINNED / #else / #endif, so the
    /// define set alone separates the variants. Each call builds its own ShaderPreprocessor over a
    /// new ShaderChunkRegistry. The PBR source has no #include line and declares its Camera and
    /// Material structs itself.
    /// </summary>
    private static string PbrVariant(params string[] defines) => new ShaderPreprocessor(new ShaderChunkRegistry(), ShaderLanguage.Wgsl).Process(PbrSourceWgsl, new System.Collections.Generic.HashSet<string>(defines));
    /// <summary>
    /// Non-skinned PBR program, produced once during type initialization. An exception thrown by
    /// the preprocessor here would surface as a TypeInitializationException when the class's static
    /// fields are first read. PbrSourceWgsl can be declared further down because it is a const
    /// folded in at compile time; a static readonly source would still be null when this
    /// initializer ran. In the fragment stage, the cluster buffer holds clusterCount counts
    /// followed by dims.w light indices per cluster. With a 16×9×24 grid and 64 slots, cluster 10's
    /// third light index sits at word 3456 + 10 × 64 + 2 = 4098.
    /// </summary>
    public static readonly string StandardPbrWgsl = PbrVariant();
    /// <summary>
    /// Skinned PBR program. The SKINNED branch declares a read-only bone matrix array at group 2
    /// binding 0. It replaces the instance-matrix inputs at locations 3 to 6 with joint indices at
    /// location 3 and weights at location 4, both stored as vec4&lt;f32&gt;, with the indices
    /// truncated to i32. The skin matrix is the weighted sum of four bone matrices, e.g. weights
    /// (0.75, 0.25, 0, 0) give 0.75 × the first bone plus 0.25 × the second. World position, clip
    /// position and the normal transform all use that sum. Cascade selection matches the standard
    /// variant: splits (10, 30, 80) with two active cascades clamp a view distance of 50 from index
    /// 2 down to 1.
    /// </summary>
    public static readonly string SkinnedPbrWgsl = PbrVariant("SKINNED");

    // WGSL PBR (metallic-roughness, GGX/Smith/Schlick-Fresnel, derivative-based normal mapping, cascaded
    // shadows, analytic split-sum IBL from the procedural sky/ground ambient) with clustered Forward+ lights and
    // GPU-instanced per-instance model matrices. The SKINNED variant reads joint matrices from group(2) instead.
    public const string PbrSourceWgsl = """

struct Camera {
  viewProj : mat4x4<f32>,
  camPos : vec4<f32>,                       // xyz eye, w = shadow on/off flag (1 = sample cascades)
  camFwd : vec4<f32>,                       // xyz camera forward (cascade selection by view depth), w = cascade count
  cascadeSplits : vec4<f32>,                // per-cascade far view-distances (x..w, increasing)
  lightViewProj : array<mat4x4<f32>, 4>,    // one light view-projection per cascade (CSM)
};
// dirCone.w: directional=0, point=1, spot=2+innerCos. For spots, length(dirCone.xyz)=outerCos;
// normalizing dirCone.xyz recovers the light-to-surface cone direction. This keeps each light at 48 bytes.
struct Light { posRange : vec4<f32>, colorIntensity : vec4<f32>, dirCone : vec4<f32> };
struct Lights { count : vec4<u32>, items : array<Light, 256> };
struct Clusters { words : array<u32> };
struct ClusterParams {
  cullView : mat4x4<f32>,
  cullProjection : mat4x4<f32>,
  dimensions : vec4<u32>,  // xyz grid dimensions, w max lights per cluster
  depthRange : vec4<f32>,  // near, far, reserved, reserved
};
struct Material {
  baseColor : vec4<f32>,
  emissiveMetal : vec4<f32>,    // emissive.rgb + metallic.a
  roughCutoffFlags : vec4<f32>, // roughness, alphaCutoff, bitcast<f32>(flags), pad
  tint : vec4<f32>              // team-colour multiplier on sampled base color + alpha
};

struct Env {
  skyColor : vec4<f32>,     // xyz zenith/sky ambient (linear), w = diffuse ambient intensity
  groundColor : vec4<f32>,  // xyz ground/horizon ambient (linear), w = glossy sky-reflection intensity
  fog : vec4<f32>,          // xyz fog colour (linear), w = density per world unit
  params : vec4<f32>,       // x = exposure (pre-tonemap), yzw reserved
};

@group(0) @binding(0) var<uniform> uCamera : Camera;
@group(0) @binding(1) var<uniform> uLights : Lights;
@group(0) @binding(2) var uShadowMap : texture_depth_2d;
@group(0) @binding(3) var uShadowSampler : sampler_comparison;
@group(0) @binding(4) var<uniform> uEnv : Env;
@group(0) @binding(5) var uProbe : texture_cube<f32>;   // reflection-probe cubemap (scene captured from a point)
@group(0) @binding(6) var uProbeSampler : sampler;
@group(0) @binding(7) var<storage, read> uClusters : Clusters;
@group(0) @binding(8) var<uniform> uClusterParams : ClusterParams;
@group(1) @binding(0) var<uniform> uMaterial : Material;
@group(1) @binding(1) var uBaseColor : texture_2d<f32>;
@group(1) @binding(2) var uMetalRough : texture_2d<f32>;
@group(1) @binding(3) var uNormalMap : texture_2d<f32>;
@group(1) @binding(4) var uEmissive : texture_2d<f32>;
@group(1) @binding(5) var uSampler : sampler;
#ifdef SKINNED
@group(2) @binding(0) var<storage, read> uBones : array<mat4x4<f32>>;
#endif

struct VsOut {
  @builtin(position) clip : vec4<f32>,
  @location(0) worldPos : vec3<f32>,
  @location(1) normal : vec3<f32>,
  @location(2) uv : vec2<f32>,
};

// Affine inverse-transpose without a per-instance normal-matrix upload. The three cross products are the
// cofactor columns; multiplying by determinant sign removes the otherwise global flip for mirrored transforms.
// A degenerate transform has no mathematical normal matrix, so retain a finite linear fallback for that edge.
fn transformAffineNormal(model : mat4x4<f32>, normal : vec3<f32>) -> vec3<f32> {
  let c0 = model[0].xyz;
  let c1 = model[1].xyz;
  let c2 = model[2].xyz;
  let cof0 = cross(c1, c2);
  let cof1 = cross(c2, c0);
  let cof2 = cross(c0, c1);
  let determinant = dot(c0, cof0);
  let transformed = mat3x3<f32>(cof0, cof1, cof2) * normal * select(-1.0, 1.0, determinant >= 0.0);
  let transformedLength2 = dot(transformed, transformed);
  // Normalize per vertex: for blended skin matrices |determinant| varies across a primitive and must not bias the
  // interpolated direction. Every fallback is explicitly non-zero so the fragment's normalize remains finite.
  if (transformedLength2 > 1e-20) { return transformed * inverseSqrt(transformedLength2); }
  let linear = (model * vec4<f32>(normal, 0.0)).xyz;
  let linearLength2 = dot(linear, linear);
  if (linearLength2 > 1e-20) { return linear * inverseSqrt(linearLength2); }
  let localLength2 = dot(normal, normal);
  if (localLength2 > 1e-20) { return normal * inverseSqrt(localLength2); }
  return vec3<f32>(0.0, 1.0, 0.0);
}

@vertex
#ifdef SKINNED
fn vs_main(@location(0) inPos : vec3<f32>,
           @location(1) inNormal : vec3<f32>,
           @location(2) inUv : vec2<f32>,
           @location(3) inJoints : vec4<f32>,
           @location(4) inWeights : vec4<f32>) -> VsOut {
  let j0 = i32(inJoints.x); let j1 = i32(inJoints.y); let j2 = i32(inJoints.z); let j3 = i32(inJoints.w);
  let skin = uBones[j0] * inWeights.x + uBones[j1] * inWeights.y + uBones[j2] * inWeights.z + uBones[j3] * inWeights.w;
  let world = skin * vec4<f32>(inPos, 1.0);
  var o : VsOut;
  o.clip = uCamera.viewProj * world;
  o.worldPos = world.xyz;
  o.normal = transformAffineNormal(skin, inNormal);
  o.uv = inUv;
  return o;
}
#else
fn vs_main(@location(0) inPos : vec3<f32>,
           @location(1) inNormal : vec3<f32>,
           @location(2) inUv : vec2<f32>,
           @location(3) m0 : vec4<f32>,
           @location(4) m1 : vec4<f32>,
           @location(5) m2 : vec4<f32>,
           @location(6) m3 : vec4<f32>) -> VsOut {
  let model = mat4x4<f32>(m0, m1, m2, m3);
  let world = model * vec4<f32>(inPos, 1.0);
  var o : VsOut;
  o.clip = uCamera.viewProj * world;
  o.worldPos = world.xyz;
  o.normal = transformAffineNormal(model, inNormal);
  o.uv = inUv;
  return o;
}
#endif

const PI : f32 = 3.14159265359;

fn distributionGGX(n : vec3<f32>, h : vec3<f32>, rough : f32) -> f32 {
  let a = rough * rough;
  let a2 = a * a;
  let ndh = max(dot(n, h), 0.0);
  let d = (ndh * ndh) * (a2 - 1.0) + 1.0;
  return a2 / (PI * d * d);
}

fn geometrySchlick(ndv : f32, rough : f32) -> f32 {
  let r = rough + 1.0;
  let k = (r * r) / 8.0;
  return ndv / (ndv * (1.0 - k) + k);
}

fn fresnelSchlick(cosT : f32, f0 : vec3<f32>) -> vec3<f32> {
  return f0 + (vec3<f32>(1.0) - f0) * pow(clamp(1.0 - cosT, 0.0, 1.0), 5.0);
}

// Roughness-aware Fresnel for ambient/IBL: rough surfaces keep more grazing reflectance without the sharp
// mirror spike, so diffuse vs specular energy stays balanced across the roughness range.
fn fresnelSchlickRoughness(cosT : f32, f0 : vec3<f32>, rough : f32) -> vec3<f32> {
  let fr = max(vec3<f32>(1.0 - rough), f0);
  return f0 + (fr - f0) * pow(clamp(1.0 - cosT, 0.0, 1.0), 5.0);
}

// Karis' analytic environment BRDF (the split-sum 'scale, bias' for IBL specular) — avoids a precomputed LUT
// texture. Returns (scale on F0, bias) so specular = prefilteredEnv * (F0 * scale + bias).
fn envBRDFApprox(rough : f32, ndv : f32) -> vec2<f32> {
  let c0 = vec4<f32>(-1.0, -0.0275, -0.572, 0.022);
  let c1 = vec4<f32>(1.0, 0.0425, 1.04, -0.04);
  let r = rough * c0 + c1;
  let a004 = min(r.x * r.x, exp2(-9.28 * ndv)) * r.x + r.y;
  return vec2<f32>(-1.04, 1.04) * a004 + r.zw;
}

// The procedural environment (the engine's 2-stop ambient sky/ground) sampled along a direction — the analytic
// stand-in for a captured environment cubemap. dir.y maps ground (down) -> sky (up).
fn sampleEnv(dir : vec3<f32>) -> vec3<f32> {
  return mix(uEnv.groundColor.rgb, uEnv.skyColor.rgb, clamp(dir.y * 0.5 + 0.5, 0.0, 1.0));
}

// Pick the cascade for a fragment by its view-space distance (planar depth along the camera forward). Cascades
// are ordered near→far; cascadeSplits hold each cascade's far distance. Clamped to the active cascade count.
fn selectCascade(viewDist : f32) -> u32 {
  let n = u32(uCamera.camFwd.w);
  var ci : u32 = 0u;
  if (viewDist >= uCamera.cascadeSplits.x) { ci = 1u; }
  if (viewDist >= uCamera.cascadeSplits.y) { ci = 2u; }
  if (viewDist >= uCamera.cascadeSplits.z) { ci = 3u; }
  let last = select(n - 1u, 0u, n == 0u);
  return min(ci, last);
}

// Cascaded directional shadow factor (1 = lit, 0 = shadowed) via 3x3 PCF. The N cascades share one 2x2 atlas
// (each a 2048 tile of the 4096 depth atlas); the fragment picks its cascade by view depth, projects into that
// cascade's light space, then samples the matching atlas tile. Returns 1 for fragments outside the cascade's
// frustum (so distant/unshadowed regions stay fully lit). Mirrors the depth-atlas layout in ShadowCascadeAtlas.
fn shadowFactor(worldPos : vec3<f32>) -> f32 {
  let viewDist = dot(worldPos - uCamera.camPos.xyz, uCamera.camFwd.xyz);
  let ci = selectCascade(viewDist);
  let lc = uCamera.lightViewProj[ci] * vec4<f32>(worldPos, 1.0);
  // Every invocation reaches the comparison samples. An early return based on the projected coordinate would put
  // textureSampleCompare (which uses implicit derivatives) in non-uniform control flow on strict WebGPU validators.
  // Keep coordinates finite for the unconditional outside-frustum samples, then select the fully-lit result below.
  let invalidW = abs(lc.w) < 1e-8;
  let safeW = select(lc.w, 1.0, invalidW);
  let p = lc.xyz / safeW;
  let uv = vec2<f32>(p.x * 0.5 + 0.5, 0.5 - p.y * 0.5);   // light-clip -> tile-local uv (top-left origin)
  let outsideCascade = invalidW || uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0 || p.z > 1.0 || p.z < 0.0;
  let refDepth = p.z - (0.0015 + 0.0012 * f32(ci));       // depth bias, larger for coarser far cascades
  let texel = 1.0 / 2048.0;                               // tile-local texel (2048 per cascade tile)
  let tile = vec2<f32>(f32(ci % 2u), f32(ci / 2u)) * 0.5; // 2x2 atlas tile origin in atlas uv
  var sum = 0.0;
  for (var dy = -1; dy <= 1; dy = dy + 1) {
    for (var dx = -1; dx <= 1; dx = dx + 1) {
      let local = clamp(uv + vec2<f32>(f32(dx), f32(dy)) * texel, vec2<f32>(0.0), vec2<f32>(1.0));
      let atlasUv = local * 0.5 + tile;                  // tile-local -> atlas uv (no bleed: local clamped to tile)
      sum = sum + textureSampleCompare(uShadowMap, uShadowSampler, atlasUv, refDepth);
    }
  }
  return select(sum / 9.0, 1.0, outsideCascade);
}

const INVALID_CLUSTER : u32 = 0xffffffffu;

// Exact WGSL counterpart of ClusteredLightGrid.ClusterIndexForViewPoint. The CPU bins against the primary
// cull view once; every rendered eye uses that same transform so indices and lookup stay in one coordinate space.
fn clusterForWorldPoint(worldPos : vec3<f32>) -> u32 {
  let viewPos = (uClusterParams.cullView * vec4<f32>(worldPos, 1.0)).xyz;
  let near = uClusterParams.depthRange.x;
  let far = uClusterParams.depthRange.y;
  let d = -viewPos.z;
  if (d < near || d > far || near <= 0.0 || far <= near) { return INVALID_CLUSTER; }

  let clip = uClusterParams.cullProjection * vec4<f32>(viewPos, 1.0);
  if (clip.w <= 0.0) { return INVALID_CLUSTER; }
  let uv = (clip.xy / clip.w) * 0.5 + vec2<f32>(0.5);
  if (uv.x < 0.0 || uv.x >= 1.0 || uv.y < 0.0 || uv.y >= 1.0) { return INVALID_CLUSTER; }

  let dims = uClusterParams.dimensions.xyz;
  let x = min(dims.x - 1u, u32(uv.x * f32(dims.x)));
  let y = min(dims.y - 1u, u32(uv.y * f32(dims.y)));
  let depthT = log(d / near) / log(far / near);
  let z = min(dims.z - 1u, u32(clamp(depthT, 0.0, 1.0) * f32(dims.z)));
  return (z * dims.y + y) * dims.x + x;
}

@fragment
fn fs_main(in : VsOut) -> @location(0) vec4<f32> {
  let flags = bitcast<u32>(uMaterial.roughCutoffFlags.z);
  let mr = textureSample(uMetalRough, uSampler, in.uv);          // glTF: G = roughness, B = metallic (white when absent)
  // Implicit-derivative samples must execute in uniform control flow. Sample the optional maps before their
  // data-dependent feature/degenerate-UV branches; inactive maps are bound to the renderer's neutral textures.
  let normalTexel = textureSample(uNormalMap, uSampler, in.uv).rgb * 2.0 - vec3<f32>(1.0);
  let emissiveTexel = textureSample(uEmissive, uSampler, in.uv).rgb;
  let metallic = uMaterial.emissiveMetal.a * mr.b;
  let roughness = uMaterial.roughCutoffFlags.x * mr.g;
  let texel = textureSample(uBaseColor, uSampler, in.uv);
  if ((flags & 8u) != 0u && texel.a < uMaterial.roughCutoffFlags.y) { discard; } // AlphaMask (glTF MASK): hard cutout below cutoff
  var albedo = uMaterial.baseColor.rgb * uMaterial.tint.rgb * texel.rgb;

  var n = normalize(in.normal);
  if ((flags & 4u) != 0u) {                                       // HasNormalTexture: tangent frame from screen-space derivatives
    let dp1 = dpdx(in.worldPos); let dp2 = dpdy(in.worldPos);
    let duv1 = dpdx(in.uv); let duv2 = dpdy(in.uv);
    let det = duv1.x * duv2.y - duv2.x * duv1.y;
    if (abs(det) > 1e-8) {
      let rcp = 1.0 / det;
      let rawTangent = (dp1 * duv2.y - dp2 * duv1.y) * rcp;
      let rawBitangent = (dp2 * duv1.x - dp1 * duv2.x) * rcp;
      let projectedTangent = rawTangent - n * dot(n, rawTangent);
      let tangentLength2 = dot(projectedTangent, projectedTangent);
      if (tangentLength2 > 1e-20) {
        let tang = projectedTangent * inverseSqrt(tangentLength2);
        // Derivative reconstruction carries both mirrored-model and mirrored-UV orientation. Preserve its sign
        // instead of assuming cross(n,tangent) is always the authored +Y normal-map direction.
        let handedness = select(-1.0, 1.0, dot(cross(n, tang), rawBitangent) >= 0.0);
        let bitang = cross(n, tang) * handedness;
        n = normalize(tang * normalTexel.x + bitang * normalTexel.y + n * normalTexel.z);
      }
    }
  }
  let v = normalize(uCamera.camPos.xyz - in.worldPos);
  let ndv = max(dot(n, v), 0.0001);
  let f0 = mix(vec3<f32>(0.04), albedo, metallic);

  // Shadows are gated by camPos.w (1 = on). Computed once in uniform control flow (textureSampleCompare
  // needs that) so it can be applied to the shadow-casting directional lights inside the light loop.
  var shadow = 1.0;
  if (uCamera.camPos.w > 0.5) { shadow = shadowFactor(in.worldPos); }

  var lo = vec3<f32>(0.0);
  let cluster = clusterForWorldPoint(in.worldPos);
  let dims = uClusterParams.dimensions;
  let clusterCount = dims.x * dims.y * dims.z;
  var count = uLights.count.x;
  var tableBase : u32 = 0u;
  if (cluster != INVALID_CLUSTER) {
    count = min(uClusters.words[cluster], dims.w);
    tableBase = clusterCount + cluster * dims.w;
  }
  for (var i : u32 = 0u; i < count; i = i + 1u) {
    var lightIndex = i;
    if (cluster != INVALID_CLUSTER) { lightIndex = uClusters.words[tableBase + i]; }
    let light = uLights.items[lightIndex];
    var l : vec3<f32>;
    var atten : f32 = 1.0;
    var vis : f32 = 1.0;
    if (light.dirCone.w < 0.5) {
      l = normalize(-light.dirCone.xyz);              // directional (the shadow caster)
      vis = shadow;
    } else {
      let toL = light.posRange.xyz - in.worldPos;     // point or spot
      let dist = length(toL);
      l = toL / max(dist, 0.0001);
      let rng = max(light.posRange.w, 0.0001);
      atten = clamp(1.0 - (dist / rng), 0.0, 1.0);
      atten = atten * atten;
      if (light.dirCone.w > 1.5) {
        let outerCos = length(light.dirCone.xyz);
        let innerCos = light.dirCone.w - 2.0;
        let coneCos = dot(normalize(light.dirCone.xyz), -l);
        atten = atten * smoothstep(outerCos, innerCos, coneCos);
      }
    }
    let h = normalize(v + l);
    let ndl = max(dot(n, l), 0.0);
    let radiance = light.colorIntensity.rgb * light.colorIntensity.a * atten * vis;

    let ndf = distributionGGX(n, h, roughness);
    let g = geometrySchlick(ndv, roughness) * geometrySchlick(ndl, roughness);
    let f = fresnelSchlick(max(dot(h, v), 0.0), f0);
    let spec = (ndf * g * f) / (4.0 * ndv * ndl + 0.0001);
    let kd = (vec3<f32>(1.0) - f) * (1.0 - metallic);
    lo = lo + (kd * albedo / PI + spec) * radiance * ndl;
  }

  // Analytic split-sum IBL from the procedural environment (the 2-stop sky/ground ambient). DIFFUSE: hemispheric
  // irradiance along the normal, with the Fresnel-reflected fraction removed so it doesn't double-count the
  // specular energy. SPECULAR: the environment sampled along the reflection, prefiltered by roughness (rough ->
  // the hemisphere-average sky, smooth -> a sharp directional reflection), weighted by the analytic environment
  // BRDF (split-sum). skyColor.w scales diffuse ambient; groundColor.w scales the glossy reflection.
  let kS = fresnelSchlickRoughness(ndv, f0, roughness);
  let kD = (vec3<f32>(1.0) - kS) * (1.0 - metallic);
  let irradiance = sampleEnv(n) * uEnv.skyColor.w;
  let ambDiffuse = kD * albedo * irradiance;

  let rdir = reflect(-v, n);
  let envAvg = (uEnv.skyColor.rgb + uEnv.groundColor.rgb) * 0.5;        // fully-rough = average over the hemisphere
  var prefiltered = mix(sampleEnv(rdir), envAvg, roughness);           // roughness prefilter (blur toward average)
  // Reflection probe: blend a cubemap of the scene (captured from a point) over the procedural-sky reflection, so
  // smooth surfaces reflect actual off-screen geometry. Sampled only when a probe is active (uEnv.params.z > 0).
  if (uEnv.params.z > 0.0) {
    let probeCol = mix(textureSample(uProbe, uProbeSampler, rdir).rgb, envAvg, roughness);
    prefiltered = mix(prefiltered, probeCol, uEnv.params.z);
  }
  let env = envBRDFApprox(roughness, ndv);
  let ambSpec = prefiltered * (f0 * env.x + vec3<f32>(env.y)) * uEnv.groundColor.w;
  let ambient = ambDiffuse + ambSpec;
  let emissive = uMaterial.emissiveMetal.rgb * emissiveTexel;
  var color = ambient + lo + emissive;
  // Viewport shading-mode override (Env.params.y): 0 Lit (full PBR above), 1 Solid (flat ambient on albedo),
  // 2 Unlit (raw albedo), 3 Wireframe (flat bright on the GPU forward path; the software rasterizer strokes
  // true edges). Default Lit leaves the result unchanged. Fog/tonemap below still apply for depth cues.
  let shadeMode = u32(uEnv.params.y + 0.5);
  if (shadeMode == 1u) { color = albedo * ambDiffuse; }
  else if (shadeMode == 2u) { color = albedo; }
  else if (shadeMode == 3u) { color = vec3<f32>(0.85); }
  let fogAmt = clamp(1.0 - exp(-length(uCamera.camPos.xyz - in.worldPos) * uEnv.fog.w), 0.0, 1.0);
  color = mix(color, uEnv.fog.rgb, fogAmt);        // exponential distance fog (atmospheric depth)
  // Linear HDR out — exposure + ACES tonemap + gamma run in the HDR composite pass (HdrPostProcessor).
  return vec4<f32>(color, uMaterial.baseColor.a * uMaterial.tint.a * texel.a);
}

""";

    // One pass per shadow cascade renders its light-space depth into that cascade's tile of the shared 2x2 atlas.
    public const string ShadowDepthWgsl = "\n" +
"struct ShadowCam { lightViewProj : mat4x4<f32> };\n" +
"@group(0) @binding(0) var<uniform> uShadow : ShadowCam;\n" +
"\n" +
"@vertex\n" +
"fn vs_main(@location(0) inPos : vec3<f32>,\n" +
"           @location(3) m0 : vec4<f32>,\n" +
"           @location(4) m1 : vec4<f32>,\n" +
"           @location(5) m2 : vec4<f32>,\n" +
"           @location(6) m3 : vec4<f32>) -> @builtin(position) vec4<f32> {\n" +
"  let model = mat4x4<f32>(m0, m1, m2, m3);\n" +
"  return uShadow.lightViewProj * model * vec4<f32>(inPos, 1.0);\n" +
"}\n";

    // Alpha-tested shadow-depth (mask only). A shadow pass only writes depth, and depth writes are binary, so a
    // translucent object would otherwise cast a fully-opaque silhouette. This mask variant samples the material
    // base-color ALPHA and discards below the cutoff, so the fence/foliage/decal casts a shape that matches what
    // is drawn.
    public const string ShadowMaskDepthWgsl = "\n" +
"struct ShadowCam { lightViewProj : mat4x4<f32> };\n" +
"struct Material {\n" +
"  baseColor : vec4<f32>,\n" +
"  emissiveMetal : vec4<f32>,\n" +
"  roughCutoffFlags : vec4<f32>,\n" +
"  tint : vec4<f32>\n" +
"};\n" +
"@group(0) @binding(0) var<uniform> uShadow : ShadowCam;\n" +
"@group(1) @binding(0) var<uniform> uMaterial : Material;\n" +
"@group(1) @binding(1) var uBaseColor : texture_2d<f32>;\n" +
"@group(1) @binding(5) var uSampler : sampler;\n" +
"\n" +
"struct VsOut { @builtin(position) clip : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@location(0) inPos : vec3<f32>, @location(2) inUv : vec2<f32>,\n" +
"           @location(3) m0 : vec4<f32>, @location(4) m1 : vec4<f32>,\n" +
"           @location(5) m2 : vec4<f32>, @location(6) m3 : vec4<f32>) -> VsOut {\n" +
"  let model = mat4x4<f32>(m0, m1, m2, m3);\n" +
"  var o : VsOut;\n" +
"  o.clip = uShadow.lightViewProj * model * vec4<f32>(inPos, 1.0);\n" +
"  o.uv = inUv;\n" +
"  return o;\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) {\n" +
"  let alpha = uMaterial.baseColor.a * uMaterial.tint.a * textureSample(uBaseColor, uSampler, in.uv).a;\n" +
"  if (alpha < uMaterial.roughCutoffFlags.y) { discard; }\n" +
"}\n";

    /// <summary>
    /// Depth-only shadow pass for skinned meshes. It reads the same joint (location 3) and weight
    /// (location 4) inputs and the same group 2 binding 0 bone array as SkinnedPbrWgsl, so the
    /// shadow follows the blended pose. Only a vertex stage is declared, and it returns just a clip
    /// position, leaving depth as the sole output. Like the other shadow passes, each cascade draws
    /// into its own tile of the 2x2 atlas. The PBR lookup places cascade ci at atlas uv origin (ci
    /// % 2, ci / 2) × 0.5, so cascade 3 covers (0.5, 0.5) to (1, 1).
    /// </summary>
    public const string SkinnedShadowDepthWgsl = "\n" +
"struct ShadowCam { lightViewProj : mat4x4<f32> };\n" +
"@group(0) @binding(0) var<uniform> uShadow : ShadowCam;\n" +
"@group(2) @binding(0) var<storage, read> uBones : array<mat4x4<f32>>;\n" +
"@vertex\n" +
"fn vs_main(@location(0) inPos : vec3<f32>,\n" +
"           @location(3) joints : vec4<f32>, @location(4) weights : vec4<f32>) -> @builtin(position) vec4<f32> {\n" +
"  let skin = uBones[u32(joints.x)] * weights.x + uBones[u32(joints.y)] * weights.y\n" +
"           + uBones[u32(joints.z)] * weights.z + uBones[u32(joints.w)] * weights.w;\n" +
"  return uShadow.lightViewProj * skin * vec4<f32>(inPos, 1.0);\n" +
"}\n";

    /// <summary>
    /// Alpha-masked shadow depth for skinned meshes: the skinned vertex stage of
    /// SkinnedShadowDepthWgsl plus the cutout fragment of ShadowMaskDepthWgsl. Its Material struct
    /// repeats the PBR layout of four vec4s, and it uses the same group 1 binding numbers: 0 for
    /// the uniform, 1 for the base color and 5 for the sampler. The tested alpha is baseColor.a ×
    /// tint.a × texel alpha, and the discard applies whenever that falls below the cutoff. For
    /// example, 1 × 0.5 × 0.8 = 0.4 against a cutoff of 0.5 removes the fragment from the shadow.
    /// The fragment writes no color.
    /// </summary>
    public const string SkinnedShadowMaskDepthWgsl = "\n" +
"struct ShadowCam { lightViewProj : mat4x4<f32> };\n" +
"struct Material {\n" +
"  baseColor : vec4<f32>,\n" +
"  emissiveMetal : vec4<f32>,\n" +
"  roughCutoffFlags : vec4<f32>,\n" +
"  tint : vec4<f32>\n" +
"};\n" +
"@group(0) @binding(0) var<uniform> uShadow : ShadowCam;\n" +
"@group(1) @binding(0) var<uniform> uMaterial : Material;\n" +
"@group(1) @binding(1) var uBaseColor : texture_2d<f32>;\n" +
"@group(1) @binding(5) var uSampler : sampler;\n" +
"@group(2) @binding(0) var<storage, read> uBones : array<mat4x4<f32>>;\n" +
"struct VsOut { @builtin(position) clip : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@location(0) inPos : vec3<f32>, @location(2) inUv : vec2<f32>,\n" +
"           @location(3) joints : vec4<f32>, @location(4) weights : vec4<f32>) -> VsOut {\n" +
"  let skin = uBones[u32(joints.x)] * weights.x + uBones[u32(joints.y)] * weights.y\n" +
"           + uBones[u32(joints.z)] * weights.z + uBones[u32(joints.w)] * weights.w;\n" +
"  var o : VsOut;\n" +
"  o.clip = uShadow.lightViewProj * skin * vec4<f32>(inPos, 1.0);\n" +
"  o.uv = inUv;\n" +
"  return o;\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) {\n" +
"  let alpha = uMaterial.baseColor.a * uMaterial.tint.a * textureSample(uBaseColor, uSampler, in.uv).a;\n" +
"  if (alpha < uMaterial.roughCutoffFlags.y) { discard; }\n" +
"}\n";

    // ---- HDR + post-processing ------------------------------------------------------------------
    // Real offscreen-HDR pipeline: skybox -> geometry (half-res SSAO prepass) -> half-res bright extract -> separable
    // bloom blur -> final HDR composite (bloom + AO + exposure + Reinhard/ACES tonemap + gamma).
    public const string HdrSkyWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 1.0, 1.0);   // z = 1 → far plane (behind all geometry)\n" +
"  return o;\n" +
"}\n" +
"struct Sky {\n" +
"  invViewProj : mat4x4<f32>,\n" +
"  camPos : vec4<f32>,\n" +
"  top : vec4<f32>,        // rgb sky zenith (linear)\n" +
"  horizon : vec4<f32>,    // rgb horizon band (linear)\n" +
"  ground : vec4<f32>,     // rgb below-horizon (linear)\n" +
"};\n" +
"@group(0) @binding(0) var<uniform> uSky : Sky;\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let ndc = vec4<f32>(in.uv.x * 2.0 - 1.0, 1.0 - in.uv.y * 2.0, 1.0, 1.0);\n" +
"  let wp = uSky.invViewProj * ndc;\n" +
"  let dir = normalize(wp.xyz / wp.w - uSky.camPos.xyz);\n" +
"  let t = dir.y;\n" +
"  var col : vec3<f32>;\n" +
"  if (t >= 0.0) {\n" +
"    col = mix(uSky.horizon.rgb, uSky.top.rgb, pow(clamp(t, 0.0, 1.0), 0.45));\n" +
"  } else {\n" +
"    col = mix(uSky.horizon.rgb, uSky.ground.rgb, clamp(-t * 1.5, 0.0, 1.0));\n" +
"  }\n" +
"  return vec4<f32>(col, 1.0);\n" +
"}\n";

    // Bloom bright-pass: 4-tap box downsample + soft-knee luma threshold (HDR linear, >1 for emissives).
    public const string HdrBrightWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct P { params : vec4<f32> };   // x=threshold, y=unused, zw=source texel size\n" +
"@group(0) @binding(0) var uTex : texture_2d<f32>;\n" +
"@group(0) @binding(1) var uSamp : sampler;\n" +
"@group(0) @binding(2) var<uniform> uP : P;\n" +
"fn luma(c : vec3<f32>) -> f32 { return dot(c, vec3<f32>(0.2126, 0.7152, 0.0722)); }\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let ts = uP.params.zw;\n" +
"  var c = textureSample(uTex, uSamp, in.uv + ts * vec2<f32>(-0.5, -0.5)).rgb;\n" +
"  c += textureSample(uTex, uSamp, in.uv + ts * vec2<f32>( 0.5, -0.5)).rgb;\n" +
"  c += textureSample(uTex, uSamp, in.uv + ts * vec2<f32>(-0.5,  0.5)).rgb;\n" +
"  c += textureSample(uTex, uSamp, in.uv + ts * vec2<f32>( 0.5,  0.5)).rgb;\n" +
"  c = c * 0.25;\n" +
"  let l = luma(c);\n" +
"  let contribution = max(l - uP.params.x, 0.0) / max(l, 0.0001);   // fraction of colour above threshold\n" +
"  return vec4<f32>(c * contribution, 1.0);\n" +
"}\n";

    // SSAO prepass (view-space hemisphere, depth reconstructed to view space).
    public const string HdrSsaoWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct P {\n" +
"  invViewProj : mat4x4<f32>,\n" +
"  params : vec4<f32>,   // x=radius(world) y=bias z=intensity w=power\n" +
"  screen : vec4<f32>,   // xy = full-res depth size (px), zw = 1/size\n" +
"};\n" +
"@group(0) @binding(0) var uDepth : texture_depth_2d;\n" +
"@group(0) @binding(1) var<uniform> uP : P;\n" +
"fn depthAt(uv : vec2<f32>) -> f32 {\n" +
"  let mx = vec2<i32>(uP.screen.xy) - vec2<i32>(1, 1);\n" +
"  let px = clamp(vec2<i32>(uv * uP.screen.xy), vec2<i32>(0, 0), mx);\n" +
"  return textureLoad(uDepth, px, 0);\n" +
"}\n" +
"fn reconstruct(uv : vec2<f32>, d : f32) -> vec3<f32> {\n" +
"  let ndc = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, d, 1.0);\n" +
"  let wp = uP.invViewProj * ndc;\n" +
"  return wp.xyz / wp.w;\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let centerD = depthAt(in.uv);\n" +
"  let P0 = reconstruct(in.uv, centerD);\n" +
"  // Derivatives stay in uniform control flow. The AO target is half resolution, so convert its world-space\n" +
"  // derivatives back to one FULL-resolution depth pixel before turning the requested world radius into pixels.\n" +
"  let dPdx = dpdx(P0);\n" +
"  let dPdy = dpdy(P0);\n" +
"  let uvDerivative = vec2<f32>(max(abs(dpdx(in.uv.x)), uP.screen.z), max(abs(dpdy(in.uv.y)), uP.screen.w));\n" +
"  let worldPerPixelX = dPdx * uP.screen.z / uvDerivative.x;\n" +
"  let worldPerPixelY = dPdy * uP.screen.w / uvDerivative.y;\n" +
"  let N = normalize(cross(dPdx, dPdy));\n" +
"  if (centerD >= 0.9999) { return vec4<f32>(1.0); }   // background / no geometry → no occlusion\n" +
"  let radius = uP.params.x;\n" +
"  let bias = uP.params.y;\n" +
"  var occ = 0.0;\n" +
"  for (var i = 0; i < 12; i = i + 1) {\n" +
"    let ang = f32(i) * 0.5235988;                  // 30° steps\n" +
"    let direction = vec2<f32>(cos(ang), sin(ang));\n" +
"    let ring = (1.0 + f32(i % 3)) / 3.25;          // three interleaved rings, all strictly inside radius\n" +
"    let directionalWorldPerPixel = max(length(worldPerPixelX * direction.x + worldPerPixelY * direction.y), 0.00001);\n" +
"    let pixelRadius = radius / directionalWorldPerPixel;\n" +
"    let off = direction * (pixelRadius * ring) * uP.screen.zw;\n" +
"    let su = clamp(in.uv + off, uP.screen.zw * 0.5, vec2<f32>(1.0) - uP.screen.zw * 0.5);\n" +
"    let S = reconstruct(su, depthAt(su));\n" +
"    let v = S - P0;\n" +
"    let dist = length(v);\n" +
"    if (dist > 0.0001 && dist < radius) {\n" +
"      occ = occ + max(dot(N, v / dist) - bias, 0.0) * (1.0 - dist / radius);\n" +
"    }\n" +
"  }\n" +
"  var ao = clamp(1.0 - (occ / 12.0) * uP.params.z, 0.0, 1.0);\n" +
"  ao = pow(ao, uP.params.w);\n" +
"  return vec4<f32>(ao, ao, ao, 1.0);\n" +
"}\n";

    // Screen-space reflections. Reconstructs the view-space surface and its face normal from depth, ray-marches the
    // reflection direction in view space with a binary-search refine, and returns the scene colour at the hit,
    // weighted by orientation, Fresnel, screen-edge and distance fades. Added to the scene pre-tonemap in the composite.
    public const string HdrSsrWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct S {\n" +
"  proj : mat4x4<f32>,      // view -> clip   (engine row-major uploaded into a column-major mat -> proj*v == v*Proj_engine)\n" +
"  invProj : mat4x4<f32>,   // clip -> view\n" +
"  params : vec4<f32>,      // x=intensity y=maxDistance(world) z=stepCount w=thickness(world)\n" +
"  params2 : vec4<f32>,     // x=orientationGate(min dot(N,up)) y=edgeFadeStart z=gloss(reflection blur) w=unused\n" +
"  screen : vec4<f32>,      // xy = full-res depth size (px), zw = 1/size\n" +
"  upView : vec4<f32>,      // world up (0,1,0) transformed into view space\n" +
"};\n" +
"@group(0) @binding(0) var uDepth : texture_depth_2d;\n" +
"@group(0) @binding(1) var uScene : texture_2d<f32>;\n" +
"@group(0) @binding(2) var uSamp : sampler;\n" +
"@group(0) @binding(3) var<uniform> uS : S;\n" +
"fn depthAt(uv : vec2<f32>) -> f32 {\n" +
"  let mx = vec2<i32>(uS.screen.xy) - vec2<i32>(1, 1);\n" +
"  let px = clamp(vec2<i32>(uv * uS.screen.xy), vec2<i32>(0, 0), mx);\n" +
"  return textureLoad(uDepth, px, 0);\n" +
"}\n" +
"fn viewPosAt(uv : vec2<f32>, d : f32) -> vec3<f32> {\n" +
"  let ndc = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, d, 1.0);\n" +
"  let v = uS.invProj * ndc;\n" +
"  return v.xyz / v.w;\n" +
"}\n" +
"fn project(viewP : vec3<f32>) -> vec3<f32> {        // -> (uv.x, uv.y, w)\n" +
"  let clip = uS.proj * vec4<f32>(viewP, 1.0);\n" +
"  let ndc = clip.xyz / clip.w;\n" +
"  return vec3<f32>(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5, clip.w);\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let intensity = uS.params.x;\n" +
"  let centerD = depthAt(in.uv);\n" +
"  if (intensity <= 0.0 || centerD >= 0.9999) { return vec4<f32>(0.0); }   // off, or background (no geometry)\n" +
"\n" +
"  let P = viewPosAt(in.uv, centerD);\n" +
"  // Face normal from the reconstructed view position (derivatives stay in uniform control flow).\n" +
"  var N = normalize(cross(dpdx(P), dpdy(P)));\n" +
"  let V = normalize(P);                              // camera(origin) -> surface, in view space\n" +
"  if (dot(N, V) > 0.0) { N = -N; }                   // make the normal face the camera\n" +
"\n" +
"  let gate = smoothstep(uS.params2.x, 1.0, dot(N, uS.upView.xyz));   // up-facing (floor) surfaces only\n" +
"  if (gate <= 0.0) { return vec4<f32>(0.0); }\n" +
"\n" +
"  let R = reflect(V, N);                             // reflection ray (view space)\n" +
"  let maxDist = uS.params.y;\n" +
"  let steps = i32(uS.params.z);\n" +
"  let thickness = uS.params.w;\n" +
"  let stepLen = maxDist / f32(steps);\n" +
"\n" +
"  var prevT = 0.0;\n" +
"  var prevDiff = -1.0;                               // <0 = ray in front of the scene surface\n" +
"  var hitUv = vec2<f32>(0.0);\n" +
"  var hit = false;\n" +
"  var t = stepLen;\n" +
"  for (var i = 0; i < steps; i = i + 1) {\n" +
"    let Q = P + R * t;\n" +
"    let pr = project(Q);\n" +
"    if (pr.z <= 0.0) { break; }                      // behind the camera\n" +
"    let suv = pr.xy;\n" +
"    if (suv.x < 0.0 || suv.x > 1.0 || suv.y < 0.0 || suv.y > 1.0) { break; }   // marched off screen\n" +
"    let sd = depthAt(suv);\n" +
"    if (sd >= 0.9999) { prevT = t; prevDiff = -1.0; t = t + stepLen; continue; }   // sky behind: not a hit\n" +
"    let sceneZ = viewPosAt(suv, sd).z;\n" +
"    let diff = sceneZ - Q.z;                          // >0 once the ray passes BEHIND the surface (view z<0 fwd)\n" +
"    if (diff > 0.0 && diff < thickness) {\n" +
"      // crossing from front to behind -> binary-search refine between prevT and t for a tight hit uv\n" +
"      var a = prevT; var b = t;\n" +
"      for (var k = 0; k < 5; k = k + 1) {\n" +
"        let m = (a + b) * 0.5;\n" +
"        let Qm = P + R * m;\n" +
"        let pm = project(Qm);\n" +
"        let dm = viewPosAt(pm.xy, depthAt(pm.xy)).z - Qm.z;\n" +
"        if (dm > 0.0) { b = m; } else { a = m; }\n" +
"      }\n" +
"      hitUv = project(P + R * b).xy;\n" +
"      hit = true;\n" +
"      break;\n" +
"    }\n" +
"    prevT = t; prevDiff = diff; t = t + stepLen;\n" +
"  }\n" +
"  if (!hit) { return vec4<f32>(0.0); }\n" +
"\n" +
"  let cosV = max(dot(N, -V), 0.0);\n" +
"  let fres = mix(0.25, 1.0, pow(1.0 - cosV, 5.0));   // grazing angles reflect more; keep a base so floors read\n" +
"  // fade out near the screen edge (no data off-screen) and with march distance\n" +
"  let edge = (1.0 - smoothstep(uS.params2.y, 1.0, abs(hitUv.x * 2.0 - 1.0)))\n" +
"           * (1.0 - smoothstep(uS.params2.y, 1.0, abs(hitUv.y * 2.0 - 1.0)));\n" +
"  let distFade = clamp(1.0 - length(viewPosAt(hitUv, depthAt(hitUv)) - P) / maxDist, 0.0, 1.0);\n" +
"  let w = gate * fres * edge * distFade * intensity;\n" +
"  // Glossy reflections: blur the reflected colour with a small cross of taps whose radius grows with gloss and the\n" +
"  // reflection's march distance (farther hits = a wider reflection cone). gloss = 0 → a single sharp mirror tap.\n" +
"  let gloss = uS.params2.z;\n" +
"  var refl : vec3<f32>;\n" +
"  if (gloss <= 0.001) {\n" +
"    refl = textureSampleLevel(uScene, uSamp, hitUv, 0.0).rgb;\n" +
"  } else {\n" +
"    let r = gloss * (0.006 + 0.02 * (1.0 - distFade));\n" +
"    refl = textureSampleLevel(uScene, uSamp, hitUv, 0.0).rgb * 0.4;\n" +
"    refl = refl + textureSampleLevel(uScene, uSamp, hitUv + vec2<f32>(r, 0.0), 0.0).rgb * 0.15;\n" +
"    refl = refl + textureSampleLevel(uScene, uSamp, hitUv - vec2<f32>(r, 0.0), 0.0).rgb * 0.15;\n" +
"    refl = refl + textureSampleLevel(uScene, uSamp, hitUv + vec2<f32>(0.0, r), 0.0).rgb * 0.15;\n" +
"    refl = refl + textureSampleLevel(uScene, uSamp, hitUv - vec2<f32>(0.0, r), 0.0).rgb * 0.15;\n" +
"  }\n" +
"  return vec4<f32>(refl * w, 1.0);\n" +
"}\n";

    // Depth of field. For each pixel it reconstructs the view-space depth and computes the circle of confusion:
    //   coc = clamp( |z_view + focusDistance| / focusRange , 0, 1 ),  z_view negative in front of the camera
    // (zero at the focus plane, ramping to 1 by `focusRange` away on either side). It then gathers a 24-tap
    // golden-angle spiral disk whose radius = coc * maxBlur, weighting each tap by its OWN coc so sharp foreground
    // doesn't smear onto the blur. Pixels whose blur radius is under half a pixel pass the scene through untouched.
    public const string HdrDofWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct F {\n" +
"  invProj : mat4x4<f32>,   // clip -> view (engine row-major into column-major mat: invProj*v == v*InvProj_engine)\n" +
"  params : vec4<f32>,      // x=focusDistance(world,+) y=focusRange(world) z=maxBlur(px) w=unused\n" +
"  screen : vec4<f32>,      // xy = full-res size (px), zw = 1/size\n" +
"};\n" +
"@group(0) @binding(0) var uDepth : texture_depth_2d;\n" +
"@group(0) @binding(1) var uScene : texture_2d<f32>;\n" +
"@group(0) @binding(2) var uSamp : sampler;\n" +
"@group(0) @binding(3) var<uniform> uF : F;\n" +
"fn depthAt(uv : vec2<f32>) -> f32 {\n" +
"  let mx = vec2<i32>(uF.screen.xy) - vec2<i32>(1, 1);\n" +
"  let px = clamp(vec2<i32>(uv * uF.screen.xy), vec2<i32>(0, 0), mx);\n" +
"  return textureLoad(uDepth, px, 0);\n" +
"}\n" +
"fn viewZ(uv : vec2<f32>) -> f32 {            // view-space z (negative in front of the camera)\n" +
"  let d = depthAt(uv);\n" +
"  let ndc = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, d, 1.0);\n" +
"  let v = uF.invProj * ndc;\n" +
"  return v.z / v.w;\n" +
"}\n" +
"fn coc(uv : vec2<f32>) -> f32 {              // 0 at the focus plane, ->1 by focusRange away (near OR far)\n" +
"  let z = viewZ(uv);\n" +
"  return clamp(abs(z + uF.params.x) / max(0.001, uF.params.y), 0.0, 1.0);   // focus plane at z = -focusDistance\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let center = textureSampleLevel(uScene, uSamp, in.uv, 0.0).rgb;\n" +
"  let maxBlur = uF.params.z;\n" +
"  let cCoC = coc(in.uv);\n" +
"  let radius = cCoC * maxBlur;\n" +
"  if (radius < 0.5) { return vec4<f32>(center, 1.0); }   // in focus (or DoF off) -> sharp passthrough\n" +
"\n" +
"  // 24-tap golden-angle spiral disk gather; weight each tap by its own CoC so sharp foreground doesn't smear in.\n" +
"  var acc = center * cCoC;\n" +
"  var wsum = cCoC;\n" +
"  let golden = 2.39996323;\n" +
"  for (var i = 0; i < 24; i = i + 1) {\n" +
"    let fi = f32(i) + 0.5;\n" +
"    let r = sqrt(fi / 24.0) * radius;\n" +
"    let a = fi * golden;\n" +
"    let off = vec2<f32>(cos(a), sin(a)) * r * uF.screen.zw;\n" +
"    let suv = clamp(in.uv + off, vec2<f32>(0.0), vec2<f32>(1.0));\n" +
"    let w = coc(suv);\n" +
"    acc = acc + textureSampleLevel(uScene, uSamp, suv, 0.0).rgb * w;\n" +
"    wsum = wsum + w;\n" +
"  }\n" +
"  let blurred = acc / max(wsum, 0.0001);\n" +
"  return vec4<f32>(mix(center, blurred, cCoC), 1.0);     // ease in by the centre CoC (no hard focus edge)\n" +
"}\n";

    // Temporal AA over the HDR target (pre-tonemap). Reprojects each pixel into the previous frame via its depth
    // (the camera's view·proj delta — static geometry reprojects exactly), clamps the history with a 3×3
    // neighbourhood min/max (kills ghosting/disocclusion), and blends by the history weight.
    public const string HdrTaaWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct T {\n" +
"  invViewProj  : mat4x4<f32>,   // current frame, UNJITTERED: clip -> world\n" +
"  prevViewProj : mat4x4<f32>,   // previous frame, UNJITTERED: world -> clip\n" +
"  params : vec4<f32>,           // x=history weight (0..0.97; 0 = passthrough) y=valid (1 if a history frame exists) z,w unused\n" +
"  screen : vec4<f32>,           // xy = size (px), zw = 1/size\n" +
"};\n" +
"@group(0) @binding(0) var uDepth : texture_depth_2d;\n" +
"@group(0) @binding(1) var uCurr : texture_2d<f32>;   // current frame (jittered) colour\n" +
"@group(0) @binding(2) var uHist : texture_2d<f32>;   // previous resolved colour\n" +
"@group(0) @binding(3) var uSamp : sampler;\n" +
"@group(0) @binding(4) var<uniform> uT : T;\n" +
"fn depthAt(uv : vec2<f32>) -> f32 {\n" +
"  let mx = vec2<i32>(uT.screen.xy) - vec2<i32>(1, 1);\n" +
"  let px = clamp(vec2<i32>(uv * uT.screen.xy), vec2<i32>(0, 0), mx);\n" +
"  return textureLoad(uDepth, px, 0);\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let curr = textureSampleLevel(uCurr, uSamp, in.uv, 0.0).rgb;\n" +
"  if (uT.params.x <= 0.0 || uT.params.y < 0.5) { return vec4<f32>(curr, 1.0); }   // off, or no history yet\n" +
"\n" +
"  // Reproject this pixel into the previous frame via depth (camera-motion vectors; static geometry is exact).\n" +
"  let d = depthAt(in.uv);\n" +
"  let ndc = vec4<f32>(in.uv.x * 2.0 - 1.0, 1.0 - in.uv.y * 2.0, d, 1.0);\n" +
"  let wp = uT.invViewProj * ndc;                       // clip -> world (row-major engine → col-major: M*v == v·M_engine)\n" +
"  let world = wp.xyz / wp.w;\n" +
"  let pc = uT.prevViewProj * vec4<f32>(world, 1.0);     // world -> previous clip\n" +
"  if (pc.w <= 0.0) { return vec4<f32>(curr, 1.0); }\n" +
"  let pndc = pc.xyz / pc.w;\n" +
"  let prevUv = vec2<f32>(pndc.x * 0.5 + 0.5, 0.5 - pndc.y * 0.5);\n" +
"  if (prevUv.x < 0.0 || prevUv.x > 1.0 || prevUv.y < 0.0 || prevUv.y > 1.0) { return vec4<f32>(curr, 1.0); }\n" +
"\n" +
"  // Neighbourhood colour box (3×3 of the current frame); clamp history into it to reject ghosts/disocclusion.\n" +
"  let texel = uT.screen.zw;\n" +
"  var cmin = curr; var cmax = curr;\n" +
"  for (var y : i32 = -1; y <= 1; y = y + 1) {\n" +
"    for (var x : i32 = -1; x <= 1; x = x + 1) {\n" +
"      let s = textureSampleLevel(uCurr, uSamp, in.uv + vec2<f32>(f32(x), f32(y)) * texel, 0.0).rgb;\n" +
"      cmin = min(cmin, s); cmax = max(cmax, s);\n" +
"    }\n" +
"  }\n" +
"  let hist = textureSampleLevel(uHist, uSamp, prevUv, 0.0).rgb;\n" +
"  let histClamped = clamp(hist, cmin, cmax);\n" +
"  return vec4<f32>(mix(curr, histClamped, uT.params.x), 1.0);\n" +
"}\n";

    // Separable 9-tap Gaussian blur (uniform step in x or y).
    public const string HdrBlurWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct P { params : vec4<f32> };   // xy = uv step (texel × direction × spread)\n" +
"@group(0) @binding(0) var uTex : texture_2d<f32>;\n" +
"@group(0) @binding(1) var uSamp : sampler;\n" +
"@group(0) @binding(2) var<uniform> uP : P;\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let o = uP.params.xy;\n" +
"  var c = textureSample(uTex, uSamp, in.uv).rgb * 0.227027;\n" +
"  c += textureSample(uTex, uSamp, in.uv + o * 1.0).rgb * 0.1945946;\n" +
"  c += textureSample(uTex, uSamp, in.uv - o * 1.0).rgb * 0.1945946;\n" +
"  c += textureSample(uTex, uSamp, in.uv + o * 2.0).rgb * 0.1216216;\n" +
"  c += textureSample(uTex, uSamp, in.uv - o * 2.0).rgb * 0.1216216;\n" +
"  c += textureSample(uTex, uSamp, in.uv + o * 3.0).rgb * 0.0540540;\n" +
"  c += textureSample(uTex, uSamp, in.uv - o * 3.0).rgb * 0.0540540;\n" +
"  c += textureSample(uTex, uSamp, in.uv + o * 4.0).rgb * 0.0162162;\n" +
"  c += textureSample(uTex, uSamp, in.uv - o * 4.0).rgb * 0.0162162;\n" +
"  return vec4<f32>(c, 1.0);\n" +
"}\n";

    // God rays (crepuscular sun shafts): 48-tap screen-space radial blur from each pixel toward the sun's screen
    // position. Each tap keeps only the BRIGHT part of the scene (dark foreground geometry adds nothing; the bright
    // sky / out-of-aperture region does) and is attenuated by progressive decay, so shafts ray outward from the sun
    // and stop abruptly where geometry occludes it. Half-res LINEAR target, added ADDITIVELY pre-tonemap on top of
    // the composite (like SSR).
    public const string HdrGodRaysWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct G {\n" +
"  sun    : vec4<f32>,   // xy = sun screen uv, z = intensity, w = onScreen (1) / behind camera (0)\n" +
"  params : vec4<f32>,   // x = density, y = decay, z = weight, w = occlusion threshold\n" +
"  color  : vec4<f32>,   // rgb = light colour, a = unused\n" +
"};\n" +
"@group(0) @binding(0) var uScene : texture_2d<f32>;\n" +
"@group(0) @binding(1) var uSamp : sampler;\n" +
"@group(0) @binding(2) var<uniform> uG : G;\n" +
"const STEPS : i32 = 48;\n" +
"fn occlusion(uv : vec2<f32>, thr : f32) -> vec3<f32> {\n" +
"  let c = textureSampleLevel(uScene, uSamp, uv, 0.0).rgb;\n" +
"  let l = dot(c, vec3<f32>(0.2126, 0.7152, 0.0722));\n" +
"  return c * smoothstep(thr, thr + 0.35, l);   // keep only bright background (sky/sun); dark geometry → 0\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  if (uG.sun.z <= 0.0 || uG.sun.w < 0.5) { return vec4<f32>(0.0, 0.0, 0.0, 1.0); }   // off, or sun behind camera\n" +
"  let density = uG.params.x; let decay = uG.params.y; let weight = uG.params.z; let thr = uG.params.w;\n" +
"  let delta = (uG.sun.xy - in.uv) * (density / f32(STEPS));   // step from this pixel toward the sun\n" +
"  var coord = in.uv;\n" +
"  var illum = 1.0;        // decay accumulator\n" +
"  var col = vec3<f32>(0.0);\n" +
"  for (var i : i32 = 0; i < STEPS; i = i + 1) {\n" +
"    coord = coord + delta;\n" +
"    col = col + occlusion(coord, thr) * illum * weight;\n" +
"    illum = illum * decay;\n" +
"  }\n" +
"  // Radial falloff: shafts fade as the sun leaves the frame, so an off-screen-but-in-front sun doesn't band the edge.\n" +
"  let edge = max(abs(uG.sun.x - 0.5), abs(uG.sun.y - 0.5));\n" +
"  let fade = 1.0 - smoothstep(0.5, 1.1, edge);\n" +
"  // 'weight' already normalises the per-step accumulation (GPU Gems style); intensity rides on top as exposure.\n" +
"  return vec4<f32>(col * uG.sun.z * fade * uG.color.rgb, 1.0);\n" +
"}\n";

    // Composite: HDR scene + (SSAO in the x-channel of the half-res AO target) + bloom -> exposure -> tonemap -> gamma.
    public const string HdrCompositeWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct P {\n" +
"  params : vec4<f32>,   // x=exposure, y=bloom intensity, z=ssao strength, w=tonemap op (0 ACES,1 Reinhard,2 Filmic,3 None)\n" +
"  grade  : vec4<f32>,   // x=contrast (1=neutral), y=saturation (1=neutral), z=temperature (-cool..+warm), w=tint (-green..+magenta)\n" +
"  lens   : vec4<f32>,   // x=vignette strength (0=off)\n" +
"};\n" +
"@group(0) @binding(0) var uScene : texture_2d<f32>;\n" +
"@group(0) @binding(1) var uBloom : texture_2d<f32>;\n" +
"@group(0) @binding(2) var uAo : texture_2d<f32>;\n" +
"@group(0) @binding(3) var uSamp : sampler;\n" +
"@group(0) @binding(4) var<uniform> uP : P;\n" +
"@group(0) @binding(5) var uSsr : texture_2d<f32>;   // half-res screen-space reflections (pre-weighted, 0 when off)\n" +
"@group(0) @binding(6) var uGod : texture_2d<f32>;   // half-res god-ray in-scatter (pre-weighted, 0 when off)\n" +
"fn lumv(c : vec3<f32>) -> f32 { return dot(c, vec3<f32>(0.2126, 0.7152, 0.0722)); }\n" +
"// Tonemap an HDR colour to a DISPLAY-referred (gamma-encoded) [0,1] colour, so grading/vignette below are uniform\n" +
"// across every operator (the Hejl path bakes its own gamma; the others get the explicit gamma here).\n" +
"fn tonemap(c : vec3<f32>, op : f32) -> vec3<f32> {\n" +
"  if (op < 1.5) {\n" +
"    var lin : vec3<f32>;\n" +
"    if (op < 0.5) {\n" +
"      let acA = 2.51; let acB = 0.03; let acC = 2.43; let acD = 0.59; let acE = 0.14;   // ACES filmic\n" +
"      lin = clamp((c * (acA * c + acB)) / (c * (acC * c + acD) + acE), vec3<f32>(0.0), vec3<f32>(1.0));\n" +
"    } else {\n" +
"      lin = c / (c + vec3<f32>(1.0));      // Reinhard\n" +
"    }\n" +
"    return pow(lin, vec3<f32>(1.0 / 2.2));\n" +
"  } else if (op < 2.5) {\n" +
"    let x = max(vec3<f32>(0.0), c - vec3<f32>(0.004));                  // Hejl-Burgess filmic (bakes its own gamma)\n" +
"    return (x * (6.2 * x + 0.5)) / (x * (6.2 * x + 1.7) + 0.06);\n" +
"  }\n" +
"  return pow(clamp(c, vec3<f32>(0.0), vec3<f32>(1.0)), vec3<f32>(1.0 / 2.2));   // None (clamp + gamma)\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let scene = textureSample(uScene, uSamp, in.uv).rgb;\n" +
"  let bloom = textureSample(uBloom, uSamp, in.uv).rgb;\n" +
"  let ssr = textureSample(uSsr, uSamp, in.uv).rgb;                      // scene-geometry reflections (added light)\n" +
"  let god = textureSample(uGod, uSamp, in.uv).rgb;                      // crepuscular sun shafts (added light)\n" +
"  let ao = mix(1.0, textureSample(uAo, uSamp, in.uv).r, uP.params.z);   // SSAO darkens lit scene, not the glow\n" +
"  let color = (scene * ao + ssr + god + bloom * uP.params.y) * uP.params.x;   // AO·scene + reflections + shafts + bloom, then exposure\n" +
"  var disp = tonemap(color, uP.params.w);                              // → display-referred [0,1]\n" +
"\n" +
"  // ---- colour grade (display space) ----\n" +
"  let temp = uP.grade.z; let tint = uP.grade.w;\n" +
"  disp = disp * vec3<f32>(1.0 + temp * 0.12, 1.0 - tint * 0.12, 1.0 - temp * 0.12);   // white balance: warm↔cool, green↔magenta\n" +
"  disp = max(disp, vec3<f32>(0.0));\n" +
"  disp = (disp - vec3<f32>(0.5)) * uP.grade.x + vec3<f32>(0.5);                        // contrast about mid-grey\n" +
"  disp = mix(vec3<f32>(lumv(disp)), disp, uP.grade.y);                                 // saturation\n" +
"  disp = clamp(disp, vec3<f32>(0.0), vec3<f32>(1.0));\n" +
"\n" +
"  // ---- vignette (radial darkening toward the frame edge) ----\n" +
"  let d = distance(in.uv, vec2<f32>(0.5));\n" +
"  disp = disp * (1.0 - uP.lens.x * smoothstep(0.30, 0.80, d));\n" +
"\n" +
"  return vec4<f32>(disp, 1.0);\n" +
"}\n";

    // FXAA 3.11-style spatial AA, runs on the tonemapped LDR result (gamma applied) so luma-contrast edge
    // detection is colour-space consistent, plus optional chromatic aberration and film grain.
    public const string HdrFxaaWgsl = "\n" +
"struct VsOut { @builtin(position) pos : vec4<f32>, @location(0) uv : vec2<f32> };\n" +
"@vertex\n" +
"fn vs_main(@builtin(vertex_index) vid : u32) -> VsOut {\n" +
"  var o : VsOut;\n" +
"  let uv = vec2<f32>(f32((vid << 1u) & 2u), f32(vid & 2u));\n" +
"  o.uv = uv;\n" +
"  o.pos = vec4<f32>(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);\n" +
"  return o;\n" +
"}\n" +
"struct F {\n" +
"  params : vec4<f32>,   // x=1/width, y=1/height, z=fxaa enabled, w=_\n" +
"  lens   : vec4<f32>,   // x=chromatic aberration (px at frame edge), y=film grain amplitude, z=grain seed (animated), w=_\n" +
"};\n" +
"@group(0) @binding(0) var uTex : texture_2d<f32>;\n" +
"@group(0) @binding(1) var uSamp : sampler;\n" +
"@group(0) @binding(2) var<uniform> uF : F;\n" +
"fn luma(c : vec3<f32>) -> f32 { return dot(c, vec3<f32>(0.299, 0.587, 0.114)); }\n" +
"// Sample the source with a per-channel radial split (chromatic aberration): R fetched outward, B inward, G centred.\n" +
"// off is the channel offset in UV (0 → all three reads collapse to the same texel, i.e. CA off). Explicit LOD so it\n" +
"// stays valid in any control flow.\n" +
"fn samp(uv : vec2<f32>, off : vec2<f32>) -> vec3<f32> {\n" +
"  let c = textureSampleLevel(uTex, uSamp, uv, 0.0).rgb;\n" +
"  if (off.x == 0.0 && off.y == 0.0) { return c; }              // CA off (off≡0 when caPx=0) → one fetch, no split\n" +
"  let r = textureSampleLevel(uTex, uSamp, uv + off, 0.0).r;\n" +
"  let b = textureSampleLevel(uTex, uSamp, uv - off, 0.0).b;\n" +
"  return vec3<f32>(r, c.g, b);\n" +
"}\n" +
"// Hash-based per-pixel value noise (Hoskins) for the film grain dither.\n" +
"fn hash21(p : vec2<f32>) -> f32 {\n" +
"  var p3 = fract(vec3<f32>(p.x, p.y, p.x) * 0.1031);\n" +
"  p3 = p3 + dot(p3, p3.yzx + vec3<f32>(33.33));\n" +
"  return fract((p3.x + p3.y) * p3.z);\n" +
"}\n" +
"@fragment\n" +
"fn fs_main(in : VsOut) -> @location(0) vec4<f32> {\n" +
"  let rcp = uF.params.xy;\n" +
"  let off = (in.uv - vec2<f32>(0.5)) * 2.0 * uF.lens.x * rcp;   // radial CA offset, ~lens.x px at the frame edge\n" +
"  let centerRgb = samp(in.uv, off);\n" +
"  var col = centerRgb;\n" +
"  if (uF.params.z >= 0.5) {                                     // FXAA enabled\n" +
"    let mC = luma(centerRgb);\n" +
"    let mN = luma(samp(in.uv + vec2<f32>(0.0, -rcp.y), off));\n" +
"    let mS = luma(samp(in.uv + vec2<f32>(0.0,  rcp.y), off));\n" +
"    let mW = luma(samp(in.uv + vec2<f32>(-rcp.x, 0.0), off));\n" +
"    let mE = luma(samp(in.uv + vec2<f32>( rcp.x, 0.0), off));\n" +
"    let mn = min(mC, min(min(mN, mS), min(mW, mE)));\n" +
"    let mx = max(mC, max(max(mN, mS), max(mW, mE)));\n" +
"    if ((mx - mn) >= max(0.0312, mx * 0.125)) {                 // enough local contrast → an edge to soften\n" +
"      let mNW = luma(samp(in.uv + vec2<f32>(-rcp.x, -rcp.y), off));\n" +
"      let mNE = luma(samp(in.uv + vec2<f32>( rcp.x, -rcp.y), off));\n" +
"      let mSW = luma(samp(in.uv + vec2<f32>(-rcp.x,  rcp.y), off));\n" +
"      let mSE = luma(samp(in.uv + vec2<f32>( rcp.x,  rcp.y), off));\n" +
"      var dir : vec2<f32>;\n" +
"      dir.x = -((mNW + mNE) - (mSW + mSE));\n" +
"      dir.y =  ((mNW + mSW) - (mNE + mSE));\n" +
"      let dirReduce = max((mNW + mNE + mSW + mSE) * 0.25 * 0.125, 0.0078125);\n" +
"      let rcpDir = 1.0 / (min(abs(dir.x), abs(dir.y)) + dirReduce);\n" +
"      dir = clamp(dir * rcpDir, vec2<f32>(-8.0), vec2<f32>(8.0)) * rcp;\n" +
"      let rgbA = 0.5 * (samp(in.uv + dir * (1.0 / 3.0 - 0.5), off) + samp(in.uv + dir * (2.0 / 3.0 - 0.5), off));\n" +
"      let rgbB = rgbA * 0.5 + 0.25 * (samp(in.uv + dir * -0.5, off) + samp(in.uv + dir * 0.5, off));\n" +
"      let lumaB = luma(rgbB);\n" +
"      if (lumaB < mn || lumaB > mx) { col = rgbA; } else { col = rgbB; }\n" +
"    }\n" +
"  }\n" +
"  // film grain: a zero-mean per-pixel dither, animated by the frame seed (lens.z). lens.y = 0 → no grain.\n" +
"  let n = hash21(in.pos.xy + vec2<f32>(uF.lens.z, uF.lens.z * 1.371));\n" +
"  col = col + (n - 0.5) * uF.lens.y;\n" +
"  return vec4<f32>(clamp(col, vec3<f32>(0.0), vec3<f32>(1.0)), 1.0);\n" +
"}\n";

    // ---- 2D sprite/text + 3D particle -------------------------------------------------------------
    public const string SpriteGlsl = "#version 300 es\n" +
"layout(std140) uniform Camera { mat4 uViewProj; };\n" +
"layout(location = 0) in vec2 inPos;\n" +
"layout(location = 1) in vec2 inUv;\n" +
"layout(location = 2) in vec4 inColor;\n" +
"out vec2 vUv;\n" +
"out vec4 vColor;\n" +
"void main() {\n" +
"  vUv = inUv;\n" +
"  vColor = inColor;\n" +
"  gl_Position = uViewProj * vec4(inPos, 0.0, 1.0);\n" +
"}\n" +
"// ---FRAGMENT---\n" +
"#version 300 es\n" +
"precision highp float;\n" +
"uniform sampler2D uTex;\n" +
"in vec2 vUv;\n" +
"in vec4 vColor;\n" +
"out vec4 fragColor;\n" +
"void main() {\n" +
"  fragColor = texture(uTex, vUv) * vColor;\n" +
"}\n";

    /// <summary>
    /// GLSL ES 3.00 twin of SignedDistanceFontWgsl. Its vertex half is identical to SpriteGlsl,
    /// reading the camera matrix from a std140 uniform block named Camera. Its fragment half
    /// repeats the WGSL edge math: distance from the alpha channel, a 0.5 threshold, and a ramp of
    /// fwidth(distance) floored at 1/255. fwidth is a built-in fragment function in GLSL ES 3.00,
    /// so no extension directive is needed. Only alpha is reshaped: vColor (0.2, 0.2, 0.2, 0.8) on
    /// a texel well inside the glyph outputs (0.2, 0.2, 0.2, 0.8).
    /// </summary>
    public const string SignedDistanceFontGlsl = "#version 300 es\n" +
"layout(std140) uniform Camera { mat4 uViewProj; };\n" +
"layout(location = 0) in vec2 inPos;\n" +
"layout(location = 1) in vec2 inUv;\n" +
"layout(location = 2) in vec4 inColor;\n" +
"out vec2 vUv;\n" +
"out vec4 vColor;\n" +
"void main() {\n" +
"  vUv = inUv;\n" +
"  vColor = inColor;\n" +
"  gl_Position = uViewProj * vec4(inPos, 0.0, 1.0);\n" +
"}\n" +
"// ---FRAGMENT---\n" +
"#version 300 es\n" +
"precision highp float;\n" +
"uniform sampler2D uTex;\n" +
"in vec2 vUv;\n" +
"in vec4 vColor;\n" +
"out vec4 fragColor;\n" +
"void main() {\n" +
"  float distance = texture(uTex, vUv).a;\n" +
"  float edgeWidth = max(fwidth(distance), 1.0 / 255.0);\n" +
"  float alpha = smoothstep(0.5 - edgeWidth, 0.5 + edgeWidth, distance);\n" +
"  fragColor = vec4(vColor.rgb, vColor.a * alpha);\n" +
"}\n";

    // Camera-aligned instanced billboards (pos+size, RGBA, params(angle,_,_,_)) with a soft radial falloff.
    public const string ParticleWgsl = """

struct VsOut {
  @builtin(position) pos : vec4<f32>,
  @location(0) uv : vec2<f32>,
  @location(1) color : vec4<f32>,
};
struct Cam {
  viewProj : mat4x4<f32>,
  right : vec4<f32>,    // camera world right (xyz)
  up : vec4<f32>,       // camera world up (xyz)
};
@group(0) @binding(0) var<uniform> uCam : Cam;

@vertex
fn vs_main(
  @builtin(vertex_index) vid : u32,
  @location(0) posSize : vec4<f32>,
  @location(1) color : vec4<f32>,
  @location(2) params : vec4<f32>,
) -> VsOut {
  var corners = array<vec2<f32>, 6>(
    vec2<f32>(-1.0, -1.0), vec2<f32>( 1.0, -1.0), vec2<f32>( 1.0,  1.0),
    vec2<f32>(-1.0, -1.0), vec2<f32>( 1.0,  1.0), vec2<f32>(-1.0,  1.0));
  let c = corners[vid];
  let s = sin(params.x);
  let cs = cos(params.x);
  let r = vec2<f32>(c.x * cs - c.y * s, c.x * s + c.y * cs);
  let half = posSize.w * 0.5;
  let world = posSize.xyz + (uCam.right.xyz * r.x + uCam.up.xyz * r.y) * half;
  var o : VsOut;
  o.pos = uCam.viewProj * vec4<f32>(world, 1.0);
  o.uv = c * 0.5 + vec2<f32>(0.5, 0.5);
  o.color = color;
  return o;
}

@fragment
fn fs_main(in : VsOut) -> @location(0) vec4<f32> {
  let d = length(in.uv - vec2<f32>(0.5, 0.5)) * 2.0;     // 0 centre → 1 edge
  let a = clamp(1.0 - d, 0.0, 1.0);
  let soft = a * a * (3.0 - 2.0 * a);                     // smooth radial falloff
  return vec4<f32>(in.color.rgb, in.color.a * soft);
}

""";

    // ---- MSAA variants of the depth-reading screen-space passes ----------------------------------
    // Identical to the single-sample passes except that uDepth is bound as a multisampled depth texture.
    public static readonly string HdrSsaoMsWgsl = HdrSsaoWgsl.Replace("var uDepth : texture_depth_2d;", "var uDepth : texture_depth_multisampled_2d;");
    /// <summary>
    /// Multisampled copy of the SSR pass. string.Replace matches the declaration text ordinally and
    /// returns the source unchanged when the text is absent. Editing the uDepth line in HdrSsrWgsl
    /// without updating this pattern would therefore yield a single-sample shader. After the swap,
    /// the textureLoad(uDepth, px, 0) call in depthAt reads sample index 0 instead of mip level 0.
    /// Every depth read in the pass goes through depthAt: the centre pixel, the march steps, the
    /// five binary-search refinements and the distance fade.
    /// </summary>
    public static readonly string HdrSsrMsWgsl = HdrSsrWgsl.Replace("var uDepth : texture_depth_2d;", "var uDepth : texture_depth_multisampled_2d;");
    /// <summary>
    /// Multisampled copy of the depth-of-field pass, made the same way. Its depth comes only
    /// through depthAt inside viewZ, so the centre CoC and each of the 24 tap CoCs use sample 0 of
    /// their pixel, while colour still comes from uScene. For example, with focusDistance 10 and
    /// focusRange 5, a point at view z −17 gives |−17 + 10| / 5 = 1.4, clamped to a full CoC of 1.
    /// </summary>
    public static readonly string HdrDofMsWgsl = HdrDofWgsl.Replace("var uDepth : texture_depth_2d;", "var uDepth : texture_depth_multisampled_2d;");
    /// <summary>
    /// Multisampled copy of the temporal AA pass. Its single depth read, at the current pixel,
    /// drives reprojection. Sample 0's depth is unprojected through invViewProj to world space and
    /// then projected with prevViewProj. A result with w ≤ 0, or with uv outside [0, 1], falls back
    /// to the current colour. History is then clamped into the 3×3 current-frame min/max box, so a
    /// history value of 0.9 against a neighbourhood spanning 0.2 to 0.6 is pulled down to 0.6
    /// before the blend.
    /// </summary>
    public static readonly string HdrTaaMsWgsl = HdrTaaWgsl.Replace("var uDepth : texture_depth_2d;", "var uDepth : texture_depth_multisampled_2d;");
}
