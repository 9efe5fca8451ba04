/*
 * Holds a light as four 16-byte lanes that are written verbatim into GPU light records. Spot
 * parameters are folded into existing lanes rather than stored separately. The outer cosine is the
 * length of the direction lane, and the inner cosine is the type lane minus 2. The property
 * getters decode those lanes, and the setters re-encode them. Factories and setters validate their
 * inputs, and Validate runs again before packing and in the CPU shader. Pack emits the 48 bytes in
 * field order as little-endian floats.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;

namespace Lornera.Engine.Scene;

/// <summary>
/// Std140-compatible 48-byte GPU light. Directional and spot directions are
/// normalized before packing. A spot light packs its normalized direction
/// multiplied by the outer cosine in the same vec3 slot; the shader recovers
/// the outer angle from that slot's length and keeps the type in its W
/// lane.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = PackedSize)]
public struct GpuLight
{
    /// <summary>Shader-compatible packed light size.</summary>
    public const int PackedSize = 48;
    /// <summary>
    /// The type lane holds 0 for directional, 1 for point, and this base plus the inner cosine for
    /// spot. An inner cosine of 0.95 is stored as 2.95.
    /// </summary>
    private const float SpotTypeBase = 2f;
    /// <summary>
    /// Floor for point and spot ranges. It keeps the distance-over-range divisions in shading well
    /// away from zero.
    /// </summary>
    private const float MinimumRange = 0.0001f;

    public Vector3 Position;
    public float Range;
    public Vector3 Color;
    public float Intensity;
    /// <summary>
    /// Unit direction for directional lights, zero for point lights, and unit direction times the
    /// outer cosine for spot lights.
    /// </summary>
    private Vector3 _packedDirection;
    /// <summary>
    /// Carries the light type and, for spot lights, the inner cosine, which keeps the record at 48
    /// bytes.
    /// </summary>
    private float _packedType;

    /// <summary>Normalized direction for directional/spot lights. Point lights return zero.</summary>
    public Vector3 Direction
    {
        readonly get
        {
            if (_packedDirection == Vector3.Zero)
                return Vector3.Zero;
            // Normalizing removes the spot outer-cosine scale, so callers get a unit vector.
            return NormalizeDirection(_packedDirection);
        }
        set
        {
            if (Type == LightType.Point)
            {
                _packedDirection = Vector3.Zero;
                return;
            }
            Vector3 normalized = NormalizeDirection(value);
            float cos = Type == LightType.Spot ? SpotOuterCos : 1f;
            // When the current outer cosine is unusable, for example 0 after a switch from point,
            // the direction is stored at unit length.
            _packedDirection = normalized * (cos is > 0f and < 1f ? cos : 1f);
        }
    }

    public LightType Type
    {
        // Thresholds at 0.5 and 1.5 separate the encodings. Any spot value lies in (2, 3], because
        // the inner cosine is in (0, 1].
        readonly get => _packedType < 0.5f
            ? LightType.Directional
            : _packedType < 1.5f
                ? LightType.Point
                : LightType.Spot;
        set
        {
            switch (value)
            {
                case LightType.Directional:
                    _packedType = 0f;
                    // Switching to directional renormalizes the direction, so a former spot's
                    // outer-cosine scale is dropped.
                    if (_packedDirection != Vector3.Zero)
                        _packedDirection = NormalizeDirection(_packedDirection);
                    break;
                case LightType.Point:
                    _packedType = 1f;
                    _packedDirection = Vector3.Zero;
                    break;
                case LightType.Spot:
                    // A light that is already a spot keeps its inner cosine. A new spot starts at
                    // 3, which means an inner cosine of 1.
                    if (Type != LightType.Spot)
                        _packedType = 3f;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value,
                        "Unsupported light type.");
            }
        }
    }

    /// <summary>Validated inner cosine for spot lights; zero for other types.</summary>
    public float SpotInnerCos
    {
        readonly get => Type == LightType.Spot ? _packedType - SpotTypeBase : 0f;
        set
        {
            if (!float.IsFinite(value) || value <= 0f || value > 1f)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "The spot inner cosine must be finite and in (0, 1].");
            // Writing an inner cosine also turns the light into a spot, whatever its previous
            // type.
            _packedType = SpotTypeBase + value;
        }
    }

    /// <summary>Validated outer cosine for spot lights; zero for other types.</summary>
    public float SpotOuterCos
    {
        // Reads the outer cosine back from the length of the scaled direction.
        readonly get => Type == LightType.Spot ? _packedDirection.Length() : 0f;
        set
        {
            if (!float.IsFinite(value) || value <= 0f || value >= 1f)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "The spot outer cosine must be finite and in (0, 1).");
            // Keep the existing packed direction and scale it by the outer
            // cone cosine; a light without a direction is rejected by the
            // normalization.
            _packedDirection = NormalizeDirection(_packedDirection) * value;
            if (Type != LightType.Spot)
                _packedType = 3f;
        }
    }

    public static GpuLight Directional(Vector3 direction, Vector3 color, float intensity = 1f)
        => new()
        {
            _packedDirection = NormalizeDirection(direction),
            _packedType = 0f,
            Color = color,
            Intensity = intensity,
            Range = 0f,
        };

    public static GpuLight Point(Vector3 position, float range, Vector3 color,
        float intensity = 1f)
    {
        ValidateRange(range);
        return new GpuLight
        {
            Position = position,
            Range = range,
            Color = color,
            Intensity = intensity,
            _packedType = 1f,
        };
    }

    public static GpuLight Spot(Vector3 position, Vector3 direction, float range,
        float spotAngleRadians, Vector3 color, float intensity = 1f)
        => Spot(position, direction, range, spotAngleRadians * 0.8f,
            spotAngleRadians, color, intensity);

    public static GpuLight Spot(Vector3 position, Vector3 direction, float range,
        float innerAngleRadians, float outerAngleRadians, Vector3 color,
        float intensity = 1f)
    {
        ValidateRange(range);
        ValidateSpotAngles(innerAngleRadians, outerAngleRadians);
        float inner = MathF.Cos(innerAngleRadians);
        float outer = MathF.Cos(outerAngleRadians);
        // The angles are checked before taking cosines. Because cosine falls over [0, PI/2), a
        // larger outer angle yields a smaller outer cosine. That keeps 0 < outer < inner <= 1, and
        // the cosine check catches any float rounding that breaks this.
        ValidateSpotCosines(inner, outer);
        return new GpuLight
        {
            Position = position,
            Range = range,
            Color = color,
            Intensity = intensity,
            _packedDirection = NormalizeDirection(direction) * outer,
            _packedType = SpotTypeBase + inner,
        };
    }

    /// <summary>Validates all lighting fields before upload or shading.</summary>
    public readonly void Validate()
    {
        if (!IsFinite(Position))
            throw new ArgumentException("Light position must contain only finite values.", nameof(Position));
        if (!IsFinite(Color))
            throw new ArgumentException("Light color must contain only finite values.", nameof(Color));
        if (!float.IsFinite(Intensity))
            throw new ArgumentOutOfRangeException(nameof(Intensity), Intensity,
                "Light intensity must be finite.");
        switch (Type)
        {
            case LightType.Directional:
                // The directional case only checks that the direction normalizes. Position is
                // still checked above, though the shader ignores it.
                _ = NormalizeDirection(Direction);
                break;
            case LightType.Point:
                ValidateRange(Range);
                break;
            case LightType.Spot:
                ValidateRange(Range);
                _ = NormalizeDirection(Direction);
                // The spot cosines are decoded from the packed lanes, so this catches lanes
                // corrupted through the setters.
                ValidateSpotCosines(SpotInnerCos, SpotOuterCos);
                break;
            default:
                throw new InvalidOperationException($"Unsupported light type value {(int)Type}.");
        }
    }

    internal readonly Vector3 NormalizedDirection() => NormalizeDirection(_packedDirection);

    public readonly void Pack(Span<byte> dst)
    {
        // Validate throws on bad data before any byte of the destination is written.
        Validate();
        Vector3 packedDirection;
        float packedType;
        switch (Type)
        {
            case LightType.Directional:
                packedDirection = NormalizeDirection(_packedDirection);
                packedType = 0f;
                break;
            case LightType.Point:
                ValidateRange(Range);
                packedDirection = Vector3.Zero;
                packedType = 1f;
                break;
            case LightType.Spot:
                ValidateRange(Range);
                ValidateSpotCosines(SpotInnerCos, SpotOuterCos);
                packedDirection = _packedDirection;
                // Spot lanes are copied raw, because their scale and offset carry the cone
                // cosines.
                packedType = _packedType;
                break;
            default:
                throw new InvalidOperationException($"Unsupported light type value {(int)Type}.");
        }
        // The layout is position plus range, then color plus intensity, then direction plus type,
        // at 4-byte float offsets.
        WriteF(dst, 0, Position.X); WriteF(dst, 4, Position.Y); WriteF(dst, 8, Position.Z);
        WriteF(dst, 12, Range);
        WriteF(dst, 16, Color.X); WriteF(dst, 20, Color.Y); WriteF(dst, 24, Color.Z);
        WriteF(dst, 28, Intensity);
        WriteF(dst, 32, packedDirection.X);
        WriteF(dst, 36, packedDirection.Y);
        WriteF(dst, 40, packedDirection.Z);
        WriteF(dst, 44, packedType);
    }

    private static Vector3 NormalizeDirection(Vector3 direction)
    {
        if (!IsFinite(direction))
            throw new ArgumentException("Light direction must contain only finite values.",
                nameof(direction));

        // Normalize by the largest absolute coordinate before squaring, so
        // finite but huge inputs do not overflow during normalization.
        float maxComponent = MathF.Max(MathF.Abs(direction.X),
            MathF.Max(MathF.Abs(direction.Y), MathF.Abs(direction.Z)));
        if (maxComponent <= 0f)
            throw new ArgumentException("Light direction must be non-zero.", nameof(direction));

        // Dividing by the largest component first avoids overflow. For example, (0, 3e20, 4e20)
        // scales to (0, 0.75, 1), has length 1.25, and normalizes to (0, 0.6, 0.8).
        Vector3 scaled = direction / maxComponent;
        float length = scaled.Length();
        if (!float.IsFinite(length) || length <= 0f)
            throw new ArgumentException("Light direction could not be normalized.",
                nameof(direction));
        return scaled / length;
    }

    private static void ValidateRange(float range)
    {
        // NaN fails the IsFinite test, so it is rejected together with infinities and too-small
        // ranges.
        if (!float.IsFinite(range) || range < MinimumRange)
            throw new ArgumentOutOfRangeException(nameof(range), range,
                $"Point and spot ranges must be finite and at least {MinimumRange}.");
    }

    private static void ValidateSpotAngles(float innerAngleRadians, float outerAngleRadians)
    {
        if (!float.IsFinite(innerAngleRadians) || innerAngleRadians < 0f)
            throw new ArgumentOutOfRangeException(nameof(innerAngleRadians), innerAngleRadians,
                "The spot inner half-angle must be finite and non-negative.");
        // Outer angles at or above PI/2 would give cosines of 0 or below, which
        // ValidateSpotCosines also rejects.
        if (!float.IsFinite(outerAngleRadians) ||
            outerAngleRadians <= innerAngleRadians ||
            outerAngleRadians >= MathF.PI / 2f)
            throw new ArgumentOutOfRangeException(nameof(outerAngleRadians), outerAngleRadians,
                "The spot outer half-angle must be finite, greater than the inner angle, " +
                "and less than PI/2.");
    }

    private static void ValidateSpotCosines(float innerCos, float outerCos)
    {
        // This throws InvalidOperationException because it also checks values decoded from stored
        // lanes, not only arguments.
        if (!float.IsFinite(innerCos) || !float.IsFinite(outerCos) ||
            outerCos <= 0f || innerCos <= outerCos || innerCos > 1f)
            throw new InvalidOperationException(
                "Spot cone cosines must be finite and satisfy 0 < outer < inner <= 1.");
    }

    private static bool IsFinite(Vector3 value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    /// <summary>
    /// The float bits go through Int32 so the bytes are little-endian regardless of the host's byte
    /// order.
    /// </summary>
    private static void WriteF(Span<byte> dst, int off, float v)
        => BinaryPrimitives.WriteInt32LittleEndian(dst[off..], BitConverter.SingleToInt32Bits(v));
}
