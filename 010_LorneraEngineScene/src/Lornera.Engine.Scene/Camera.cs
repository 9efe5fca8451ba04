using System;
using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>
/// One eye/target in a frame. <see cref="Viewport"/> is normalized [0..1] within the
/// surface.
/// </summary>
public readonly struct View
{
    public readonly Matrix4x4 ViewMatrix;
    public readonly Matrix4x4 ProjectionMatrix;
    public readonly Matrix4x4 ViewProjection;
    public readonly Rect Viewport;

    public View(Matrix4x4 view, Matrix4x4 projection, Rect viewport)
    {
        ViewMatrix = view;
        ProjectionMatrix = projection;
        // System.Numerics uses row vectors, so view * projection applies the view transform first
        // and the projection second.
        ViewProjection = view * projection;
        Viewport = viewport;
    }
}

/// <summary>
/// Multi-view observer. Standard rendering is a one-view case of the same contract:
/// <see cref="SetViews"/> carries 1..n views uniformly.
/// </summary>
public sealed class Camera
{
    /// <summary>
    /// Capacity starts at 2 and SetViews only ever grows it, so both UpdateStereo overloads can
    /// always write index 1 without a resize.
    /// </summary>
    private View[] _views = new View[2];
    private int _viewCount = 1;
    public ProjectionKind Projection { get; set; }
    public GraphNode Node { get; } = new GraphNode { Name = "Camera" };
    public float FieldOfViewRadians { get; set; } = MathF.PI / 3f;
    public float NearPlane { get; set; } = 0.1f;
    public float FarPlane { get; set; } = 1000f;
    public float OrthographicSize { get; set; } = 5f;
    public Color ClearColor { get; set; } = Color.CornflowerBlue;

    /// <summary>
    /// Only the first _viewCount entries are exposed; older entries past that count stay in the
    /// array but are hidden.
    /// </summary>
    public ReadOnlySpan<View> Views => _views.AsSpan(0, _viewCount);
    public int ViewCount => _viewCount;
    public bool IsStereo => _viewCount > 1;

    /// <summary>
    /// Built from the first view only; in stereo that is the left eye.
    /// </summary>
    public Frustum GetFrustum() => Frustum.FromViewProjection(_views[0].ViewProjection);

    public void UpdateMono(int surfaceWidth, int surfaceHeight)
    {
        // A zero or negative height falls back to aspect 1 instead of dividing by zero; 1920x1080
        // gives about 1.78.
        float aspect = surfaceHeight > 0 ? (float)surfaceWidth / surfaceHeight : 1f;
        // The view matrix is the inverse of the camera node's world transform.
        Matrix4x4.Invert(Node.WorldMatrix, out Matrix4x4 view);
        Matrix4x4 proj = Projection == ProjectionKind.Perspective
            ? Matrix4x4.CreatePerspectiveFieldOfView(FieldOfViewRadians, aspect, NearPlane, FarPlane)
            : Matrix4x4.CreateOrthographic(OrthographicSize * 2f * aspect, OrthographicSize * 2f, NearPlane, FarPlane);
        _views[0] = new View(view, proj, new Rect(0f, 0f, 1f, 1f));
        _viewCount = 1;
    }

    /// <summary>
    /// 2D/planar orthographic: pan (<paramref name="originX"/>/<paramref name="originY"/>,
    /// top-left screen origin) and multiplicative <paramref name="zoom"/> (>1 magnifies).
    /// The projection maps straight to pixel coordinates with Y down.
    /// </summary>
    public void UpdatePixelOrtho(int surfaceWidth, int surfaceHeight,
        float originX = 0f, float originY = 0f, float zoom = 1f)
    {
        Projection = ProjectionKind.Orthographic;
        // Dividing by zoom shrinks the visible area: zoom 2 on an 800-pixel-wide surface shows 400
        // units.
        float w = surfaceWidth / zoom;
        float h = surfaceHeight / zoom;
        Matrix4x4 proj = Matrix4x4.CreateOrthographicOffCenter(
            originX, originX + w, originY + h, originY, -1f, 1f);
        // Pan and zoom are already in the projection, so the view matrix stays identity.
        _views[0] = new View(Matrix4x4.Identity, proj, new Rect(0f, 0f, 1f, 1f));
        _viewCount = 1;
    }

    /// <summary>
    /// General multi-view set: 1..n observers with per-view viewports.
    /// </summary>
    public void SetViews(ReadOnlySpan<View> views)
    {
        if (views.Length == 0) throw new ArgumentException("At least one view is required.", nameof(views));
        // The array only grows, never shrinks, which keeps the capacity of 2 that stereo relies
        // on.
        if (_views.Length < views.Length) _views = new View[views.Length];
        // The views are copied in, so the caller's span is not kept.
        for (int i = 0; i < views.Length; i++) _views[i] = views[i];
        _viewCount = views.Length;
    }

    /// <summary>
    /// Two-view convenience: left eye to the left half of the surface (X∈[0..0.5)),
    /// right eye to the right half.
    /// </summary>
    public void UpdateStereo(in Matrix4x4 leftView, in Matrix4x4 leftProj, in Matrix4x4 rightView, in Matrix4x4 rightProj)
    {
        Projection = ProjectionKind.Perspective;
        _views[0] = new View(leftView, leftProj, new Rect(0f, 0f, 0.5f, 1f));
        _views[1] = new View(rightView, rightProj, new Rect(0.5f, 0f, 0.5f, 1f));
        _viewCount = 2;
    }

    /// <summary>
    /// Stereo convenience. <paramref name="interpupillaryDistance"/> is metres
    /// between eyes; the node transform is treated as head-space. Equivalent to supplying
    /// view/projection matrices yourself, this just derives them from the head node with a
    /// lateral eye offset.
    /// </summary>
    public void UpdateStereo(int surfaceWidth, int surfaceHeight, float interpupillaryDistance = 0.064f)
    {
        Projection = ProjectionKind.Perspective;
        // Integer division: an odd width drops one pixel, e.g. 1921 gives 960 per eye and an
        // aspect of about 0.89 at height 1080.
        int eyeW = surfaceWidth / 2;
        float aspect = surfaceHeight > 0 ? (float)eyeW / surfaceHeight : 1f;
        Matrix4x4 head = Node.WorldMatrix;
        float half = interpupillaryDistance * 0.5f;
        // With the translation first, the offset is in head space, so the eyes separate along the
        // head's local X axis; the default 0.064 gives plus and minus 0.032.
        Matrix4x4 leftEye = Matrix4x4.CreateTranslation(-half, 0f, 0f) * head;
        Matrix4x4 rightEye = Matrix4x4.CreateTranslation(half, 0f, 0f) * head;
        Matrix4x4.Invert(leftEye, out Matrix4x4 leftView);
        Matrix4x4.Invert(rightEye, out Matrix4x4 rightView);
        // Both eyes share one symmetric projection; only their view matrices differ.
        Matrix4x4 proj = Matrix4x4.CreatePerspectiveFieldOfView(FieldOfViewRadians, aspect, NearPlane, FarPlane);
        _views[0] = new View(leftView, proj, new Rect(0f, 0f, 0.5f, 1f));
        _views[1] = new View(rightView, proj, new Rect(0.5f, 0f, 0.5f, 1f));
        _viewCount = 2;
    }
}
