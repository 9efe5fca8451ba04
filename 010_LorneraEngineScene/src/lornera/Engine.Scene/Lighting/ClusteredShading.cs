/*
 * Shades one view-space point on the CPU from the lights a ClusteredLightGrid assigned to its
 * cluster. The grid's indices point into the list given to AssignLights, so the same list must be
 * passed here. Each light adds Lambert diffuse on top of ambient times albedo.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Numerics;

namespace Lornera.Engine.Scene;

/// <summary>
/// CPU reference shader for validating clustered lights in the same view
/// space as <see cref="ClusteredLightGrid.AssignLights"/>. The projection
/// passed to <see cref="ClusteredLightGrid.BuildClusters(in System.Numerics.Matrix4x4,float,float)"/>
/// must match the view space of the lights and points given to this helper.
/// </summary>
public static class ClusteredShading
{
    public static Vector3 Shade(ClusteredLightGrid grid, IReadOnlyList<GpuLight> viewSpaceLights,
        Vector3 viewPos, Vector3 normal, Vector3 albedo, Vector3 ambient = default)
    {
        Vector3 result = ambient * albedo;
        int cluster = grid.ClusterIndexForViewPoint(viewPos);
        // Points outside the built frustum, or queried before BuildClusters, get -1 and keep only
        // the ambient term.
        if (cluster < 0) return result;

        // A near-zero normal stays as it is, so every nDotL is zero and only ambient remains.
        Vector3 n = normal.LengthSquared() > 1e-12f ? Vector3.Normalize(normal) : normal;
        var indices = grid.LightsFor(cluster);
        for (int j = 0; j < indices.Length; j++)
        {
            var light = viewSpaceLights[indices[j]];
            light.Validate();
            Vector3 l;
            float attenuation;
            if (light.Type == LightType.Directional)
            {
                l = -light.NormalizedDirection();
                attenuation = 1f;
            }
            else
            {
                Vector3 delta = light.Position - viewPos;
                float distance = delta.Length();
                if (distance > light.Range)
                    continue;
                l = delta / System.MathF.Max(distance, 0.0001f);
                float distanceFade = 1f - distance / light.Range;
                // Quadratic falloff that reaches zero at the range: range 10 at distance 5 gives a
                // fade of 0.5 and an attenuation of 0.25.
                attenuation = distanceFade * distanceFade;
                if (light.Type == LightType.Spot)
                {
                    float cone = Vector3.Dot(light.NormalizedDirection(), -l);
                    float angular = System.Math.Clamp(
                        (cone - light.SpotOuterCos) /
                        (light.SpotInnerCos - light.SpotOuterCos),
                        0f, 1f);
                    // Smoothstep across the cone edge: inner 0.9, outer 0.8 and cone 0.85 give
                    // angular 0.5, which halves the attenuation.
                    attenuation *= angular * angular * (3f - 2f * angular);
                }
            }
            float nDotL = System.MathF.Max(0f, Vector3.Dot(n, l));
            result += albedo * light.Color * (light.Intensity * nDotL * attenuation);
        }
        return result;
    }
}
