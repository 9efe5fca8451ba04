/*
 * Exposes the settings of the built-in renderer, lighting and UI components as pairs of instance
 * methods, one getter and one setter per setting, each taking the component as its first argument.
 * Every getter reads one member of the component and every setter writes the given value straight
 * back, so the methods keep no state of their own and can be called in any order. The anchor
 * setters differ in shape: they rebuild a whole Vector2 so that a single axis can change. A few
 * boolean predicates work out from a layout group's Mode and Wrap whether its Columns, Wrap and
 * alignment entries are reported as shown, and one shared Instance serves all callers.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Editor;

public static partial class BuiltinComponents
{
    private sealed partial class Accessors
    {
        /// <summary>
        /// The single shared object through which callers reach these methods; the class keeps no
        /// other fields, so every call through it acts only on the component passed in.
        /// </summary>
        public static readonly BuiltinComponents.Accessors Instance = new BuiltinComponents.Accessors();

        /// <summary>
        /// The constructor does nothing, so an extra instance built with it behaves exactly like
        /// Instance.
        /// </summary>
        public Accessors()
        {
        }

        /// <summary>
        /// Mesh renderer pairs start here; each method reads or writes exactly one member and adds
        /// no check, so a null component throws NullReferenceException on the member access and the
        /// value given is stored unchanged.
        /// </summary>
        internal PrimitiveShape GetMeshShape(MeshRendererComponent c) => c.Shape;

        internal void SetMeshShape(MeshRendererComponent c, PrimitiveShape v) => c.Shape = v;

        /// <summary>
        /// The asset string is handed back and stored as is; an empty or null string is not
        /// filtered here and reaches the component unchanged.
        /// </summary>
        internal string GetMeshAsset(MeshRendererComponent c) => c.MeshAsset;

        internal void SetMeshAsset(MeshRendererComponent c, string v) => c.MeshAsset = v;

        internal Color GetMeshColor(MeshRendererComponent c) => c.Color;

        internal void SetMeshColor(MeshRendererComponent c, Color v) => c.Color = v;

        /// <summary>
        /// BaseColorTexture is a TextureId kept apart from the MeshAsset string; setting one does
        /// not touch the other.
        /// </summary>
        internal TextureId GetMeshBaseColorTexture(MeshRendererComponent c) => c.BaseColorTexture;

        internal void SetMeshBaseColorTexture(MeshRendererComponent c, TextureId v) => c.BaseColorTexture = v;

        /// <summary>
        /// Metallic and Roughness are written without clamping; a value such as 1.5 or -0.2 reaches
        /// the component unchanged.
        /// </summary>
        internal float GetMeshMetallic(MeshRendererComponent c) => c.Metallic;

        internal void SetMeshMetallic(MeshRendererComponent c, float v) => c.Metallic = v;

        internal float GetMeshRoughness(MeshRendererComponent c) => c.Roughness;

        internal void SetMeshRoughness(MeshRendererComponent c, float v) => c.Roughness = v;

        /// <summary>
        /// Emissive is a System.Numerics.Vector3, a struct, so the getter returns a copy; changing
        /// its X afterwards does not alter the component until the modified vector is passed back
        /// through SetMeshEmissive.
        /// </summary>
        internal Vector3 GetMeshEmissive(MeshRendererComponent c) => c.Emissive;

        internal void SetMeshEmissive(MeshRendererComponent c, Vector3 v) => c.Emissive = v;

        /// <summary>
        /// Additive, Transparent and Visible are three independent flags; each setter writes only
        /// its own, so setting Transparent leaves Additive as it was.
        /// </summary>
        internal bool GetMeshAdditive(MeshRendererComponent c) => c.Additive;

        internal void SetMeshAdditive(MeshRendererComponent c, bool v) => c.Additive = v;

        internal bool GetMeshTransparent(MeshRendererComponent c) => c.Transparent;

        internal void SetMeshTransparent(MeshRendererComponent c, bool v) => c.Transparent = v;

        internal bool GetMeshVisible(MeshRendererComponent c) => c.Visible;

        internal void SetMeshVisible(MeshRendererComponent c, bool v) => c.Visible = v;

        /// <summary>
        /// Sprite renderer pairs start here; TextureAsset and SpriteSheetAsset are two separate
        /// strings and each setter changes only its own, leaving the other in place.
        /// </summary>
        internal string GetSpriteTextureAsset(SpriteRendererComponent c) => c.TextureAsset;

        internal void SetSpriteTextureAsset(SpriteRendererComponent c, string v) => c.TextureAsset = v;

        internal string GetSpriteSheetAsset(SpriteRendererComponent c) => c.SpriteSheetAsset;

        internal void SetSpriteSheetAsset(SpriteRendererComponent c, string v) => c.SpriteSheetAsset = v;

        /// <summary>
        /// Animation, AnimationSpeed, Playing and Frame are each set independently; choosing a new
        /// Animation here does not reset Frame or Playing.
        /// </summary>
        internal string GetSpriteAnimation(SpriteRendererComponent c) => c.Animation;

        internal void SetSpriteAnimation(SpriteRendererComponent c, string v) => c.Animation = v;

        internal float GetSpriteAnimationSpeed(SpriteRendererComponent c) => c.AnimationSpeed;

        internal void SetSpriteAnimationSpeed(SpriteRendererComponent c, float v) => c.AnimationSpeed = v;

        internal bool GetSpritePlaying(SpriteRendererComponent c) => c.Playing;

        internal void SetSpritePlaying(SpriteRendererComponent c, bool v) => c.Playing = v;

        /// <summary>
        /// The frame index is stored as given; nothing here bounds it against the animation's
        /// length, so a negative number or one past the end reaches the component unchanged.
        /// </summary>
        internal int GetSpriteFrame(SpriteRendererComponent c) => c.Frame;

        internal void SetSpriteFrame(SpriteRendererComponent c, int v) => c.Frame = v;

        internal float GetSpriteWidth(SpriteRendererComponent c) => c.Width;

        internal void SetSpriteWidth(SpriteRendererComponent c, float v) => c.Width = v;

        internal float GetSpriteHeight(SpriteRendererComponent c) => c.Height;

        internal void SetSpriteHeight(SpriteRendererComponent c, float v) => c.Height = v;

        /// <summary>
        /// PivotX and PivotY are separate floats beside the UseSheetPivot flag; setting a pivot
        /// does not change UseSheetPivot, and turning the flag on does not erase the stored pivot
        /// values.
        /// </summary>
        internal float GetSpritePivotX(SpriteRendererComponent c) => c.PivotX;

        internal void SetSpritePivotX(SpriteRendererComponent c, float v) => c.PivotX = v;

        internal float GetSpritePivotY(SpriteRendererComponent c) => c.PivotY;

        internal void SetSpritePivotY(SpriteRendererComponent c, float v) => c.PivotY = v;

        internal bool GetSpriteUseSheetPivot(SpriteRendererComponent c) => c.UseSheetPivot;

        internal void SetSpriteUseSheetPivot(SpriteRendererComponent c, bool v) => c.UseSheetPivot = v;

        /// <summary>
        /// FlipX and FlipY are independent, so flipping on both axes takes two calls.
        /// </summary>
        internal bool GetSpriteFlipX(SpriteRendererComponent c) => c.FlipX;

        internal void SetSpriteFlipX(SpriteRendererComponent c, bool v) => c.FlipX = v;

        internal bool GetSpriteFlipY(SpriteRendererComponent c) => c.FlipY;

        internal void SetSpriteFlipY(SpriteRendererComponent c, bool v) => c.FlipY = v;

        internal Color GetSpriteTint(SpriteRendererComponent c) => c.Tint;

        internal void SetSpriteTint(SpriteRendererComponent c, Color v) => c.Tint = v;

        /// <summary>
        /// SortingLayer and OrderInLayer are plain ints written without range checks, and
        /// YSortOffset is a separate float; none of these setters touches the other two.
        /// </summary>
        internal int GetSpriteSortingLayer(SpriteRendererComponent c) => c.SortingLayer;

        internal void SetSpriteSortingLayer(SpriteRendererComponent c, int v) => c.SortingLayer = v;

        internal int GetSpriteOrderInLayer(SpriteRendererComponent c) => c.OrderInLayer;

        internal void SetSpriteOrderInLayer(SpriteRendererComponent c, int v) => c.OrderInLayer = v;

        internal float GetSpriteYSortOffset(SpriteRendererComponent c) => c.YSortOffset;

        internal void SetSpriteYSortOffset(SpriteRendererComponent c, float v) => c.YSortOffset = v;

        internal bool GetSpriteVisible(SpriteRendererComponent c) => c.Visible;

        internal void SetSpriteVisible(SpriteRendererComponent c, bool v) => c.Visible = v;

        /// <summary>
        /// Ambient pairs: Color and Intensity are separate members, so changing the intensity
        /// leaves the stored colour as it was.
        /// </summary>
        internal Color GetAmbientColor(Ambient2DComponent c) => c.Color;

        internal void SetAmbientColor(Ambient2DComponent c, Color v) => c.Color = v;

        internal float GetAmbientIntensity(Ambient2DComponent c) => c.Intensity;

        internal void SetAmbientIntensity(Ambient2DComponent c, float v) => c.Intensity = v;

        /// <summary>
        /// Point light pairs; Radius, Intensity and FalloffExponent reach the component unchanged,
        /// including zero or negative values.
        /// </summary>
        internal Color GetLightColor(PointLight2DComponent c) => c.Color;

        internal void SetLightColor(PointLight2DComponent c, Color v) => c.Color = v;

        internal float GetLightRadius(PointLight2DComponent c) => c.Radius;

        internal void SetLightRadius(PointLight2DComponent c, float v) => c.Radius = v;

        internal float GetLightIntensity(PointLight2DComponent c) => c.Intensity;

        internal void SetLightIntensity(PointLight2DComponent c, float v) => c.Intensity = v;

        internal float GetLightFalloffExponent(PointLight2DComponent c) => c.FalloffExponent;

        internal void SetLightFalloffExponent(PointLight2DComponent c, float v) => c.FalloffExponent = v;

        /// <summary>
        /// Flicker amount, frequency and phase are separate floats; setting FlickerAmount to zero
        /// does not clear the frequency or phase.
        /// </summary>
        internal float GetLightFlickerAmount(PointLight2DComponent c) => c.FlickerAmount;

        internal void SetLightFlickerAmount(PointLight2DComponent c, float v) => c.FlickerAmount = v;

        internal float GetLightFlickerFrequency(PointLight2DComponent c) => c.FlickerFrequency;

        internal void SetLightFlickerFrequency(PointLight2DComponent c, float v) => c.FlickerFrequency = v;

        internal float GetLightFlickerPhase(PointLight2DComponent c) => c.FlickerPhase;

        internal void SetLightFlickerPhase(PointLight2DComponent c, float v) => c.FlickerPhase = v;

        /// <summary>
        /// UI canvas pairs; ScaleMode is an enum passed through as is, so a value cast from an int
        /// outside the named members would also be stored.
        /// </summary>
        internal UiScaleMode GetCanvasScaleMode(UiCanvasComponent c) => c.ScaleMode;

        internal void SetCanvasScaleMode(UiCanvasComponent c, UiScaleMode v) => c.ScaleMode = v;

        /// <summary>
        /// ReferenceWidth and ReferenceHeight are set one at a time; changing both takes two calls,
        /// and between them the canvas holds the new width with the old height.
        /// </summary>
        internal float GetCanvasReferenceWidth(UiCanvasComponent c) => c.ReferenceWidth;

        internal void SetCanvasReferenceWidth(UiCanvasComponent c, float v) => c.ReferenceWidth = v;

        internal float GetCanvasReferenceHeight(UiCanvasComponent c) => c.ReferenceHeight;

        internal void SetCanvasReferenceHeight(UiCanvasComponent c, float v) => c.ReferenceHeight = v;

        internal int GetCanvasSortingOrder(UiCanvasComponent c) => c.SortingOrder;

        internal void SetCanvasSortingOrder(UiCanvasComponent c, int v) => c.SortingOrder = v;

        internal bool GetCanvasVisible(UiCanvasComponent c) => c.Visible;

        internal void SetCanvasVisible(UiCanvasComponent c, bool v) => c.Visible = v;

        /// <summary>
        /// Visible, ReceiveInput and Modal are independent flags; hiding the canvas through
        /// SetCanvasVisible does not change ReceiveInput or Modal.
        /// </summary>
        internal bool GetCanvasReceiveInput(UiCanvasComponent c) => c.ReceiveInput;

        internal void SetCanvasReceiveInput(UiCanvasComponent c, bool v) => c.ReceiveInput = v;

        internal bool GetCanvasModal(UiCanvasComponent c) => c.Modal;

        internal void SetCanvasModal(UiCanvasComponent c, bool v) => c.Modal = v;

        /// <summary>
        /// TouchSlop is a float written without a lower bound.
        /// </summary>
        internal float GetCanvasTouchSlop(UiCanvasComponent c) => c.TouchSlop;

        internal void SetCanvasTouchSlop(UiCanvasComponent c, float v) => c.TouchSlop = v;

        /// <summary>
        /// Rect transform pairs split each anchor Vector2 into two float entries, one per axis, so
        /// each axis can be read and written on its own.
        /// </summary>
        internal float GetRectAnchorMinX(UiRectTransformComponent c) => c.AnchorMin.X;

        /// <summary>
        /// Vector2 is a struct, so the setter builds a new vector from v and the current Y and
        /// assigns it whole; for AnchorMin (0.2, 0.8), calling this with 0.5 leaves (0.5, 0.8).
        /// </summary>
        internal void SetRectAnchorMinX(UiRectTransformComponent c, float v) => c.AnchorMin = new Vector2(v, c.AnchorMin.Y);

        internal float GetRectAnchorMinY(UiRectTransformComponent c) => c.AnchorMin.Y;

        /// <summary>
        /// Mirror of the X setter: the current X is read and kept, so with AnchorMin (0.5, 0.8) and
        /// v = 0.1 the result is (0.5, 0.1).
        /// </summary>
        internal void SetRectAnchorMinY(UiRectTransformComponent c, float v) => c.AnchorMin = new Vector2(c.AnchorMin.X, v);

        internal float GetRectAnchorMaxX(UiRectTransformComponent c) => c.AnchorMax.X;

        /// <summary>
        /// Same rebuild for AnchorMax; no check keeps AnchorMax at or above AnchorMin, so setting X
        /// to 0.1 while AnchorMin.X is 0.5 is stored as given.
        /// </summary>
        internal void SetRectAnchorMaxX(UiRectTransformComponent c, float v) => c.AnchorMax = new Vector2(v, c.AnchorMax.Y);

        internal float GetRectAnchorMaxY(UiRectTransformComponent c) => c.AnchorMax.Y;

        /// <summary>
        /// Keeps the current AnchorMax.X and replaces only Y; between two per-axis calls the anchor
        /// holds the new value on one axis and the old value on the other.
        /// </summary>
        internal void SetRectAnchorMaxY(UiRectTransformComponent c, float v) => c.AnchorMax = new Vector2(c.AnchorMax.X, v);

        /// <summary>
        /// The four offsets are plain floats, each written on its own with no link to the anchors.
        /// </summary>
        internal float GetRectOffsetLeft(UiRectTransformComponent c) => c.OffsetLeft;

        internal void SetRectOffsetLeft(UiRectTransformComponent c, float v) => c.OffsetLeft = v;

        internal float GetRectOffsetTop(UiRectTransformComponent c) => c.OffsetTop;

        internal void SetRectOffsetTop(UiRectTransformComponent c, float v) => c.OffsetTop = v;

        internal float GetRectOffsetRight(UiRectTransformComponent c) => c.OffsetRight;

        internal void SetRectOffsetRight(UiRectTransformComponent c, float v) => c.OffsetRight = v;

        internal float GetRectOffsetBottom(UiRectTransformComponent c) => c.OffsetBottom;

        internal void SetRectOffsetBottom(UiRectTransformComponent c, float v) => c.OffsetBottom = v;

        /// <summary>
        /// Layout group pairs; Mode is read again by the visibility predicates further down, so
        /// changing it through SetLayoutMode changes which of Columns, Wrap and the alignments
        /// those predicates report as shown.
        /// </summary>
        internal UiLayoutMode GetLayoutMode(UiLayoutGroupComponent c) => c.Mode;

        internal void SetLayoutMode(UiLayoutGroupComponent c, UiLayoutMode v) => c.Mode = v;

        /// <summary>
        /// The four paddings and the two spacings are independent floats stored without clamping.
        /// </summary>
        internal float GetLayoutPaddingLeft(UiLayoutGroupComponent c) => c.PaddingLeft;

        internal void SetLayoutPaddingLeft(UiLayoutGroupComponent c, float v) => c.PaddingLeft = v;

        internal float GetLayoutPaddingTop(UiLayoutGroupComponent c) => c.PaddingTop;

        internal void SetLayoutPaddingTop(UiLayoutGroupComponent c, float v) => c.PaddingTop = v;

        internal float GetLayoutPaddingRight(UiLayoutGroupComponent c) => c.PaddingRight;

        internal void SetLayoutPaddingRight(UiLayoutGroupComponent c, float v) => c.PaddingRight = v;

        internal float GetLayoutPaddingBottom(UiLayoutGroupComponent c) => c.PaddingBottom;

        internal void SetLayoutPaddingBottom(UiLayoutGroupComponent c, float v) => c.PaddingBottom = v;

        internal float GetLayoutSpacingX(UiLayoutGroupComponent c) => c.SpacingX;

        internal void SetLayoutSpacingX(UiLayoutGroupComponent c, float v) => c.SpacingX = v;

        internal float GetLayoutSpacingY(UiLayoutGroupComponent c) => c.SpacingY;

        internal void SetLayoutSpacingY(UiLayoutGroupComponent c, float v) => c.SpacingY = v;

        /// <summary>
        /// ChildWidth and ChildHeight are stored as given, whatever Mode holds.
        /// </summary>
        internal float GetLayoutChildWidth(UiLayoutGroupComponent c) => c.ChildWidth;

        internal void SetLayoutChildWidth(UiLayoutGroupComponent c, float v) => c.ChildWidth = v;

        internal float GetLayoutChildHeight(UiLayoutGroupComponent c) => c.ChildHeight;

        internal void SetLayoutChildHeight(UiLayoutGroupComponent c, float v) => c.ChildHeight = v;

        /// <summary>
        /// Columns is an int stored without a minimum; zero or a negative count reaches the
        /// component unchanged.
        /// </summary>
        internal int GetLayoutColumns(UiLayoutGroupComponent c) => c.Columns;

        internal void SetLayoutColumns(UiLayoutGroupComponent c, int v) => c.Columns = v;

        /// <summary>
        /// True only while Mode is Grid, the exact complement of IsLayoutWrapVisible, so for any
        /// Mode exactly one of Columns and Wrap is reported as shown.
        /// </summary>
        internal bool IsLayoutColumnsVisible(UiLayoutGroupComponent c) => c.Mode == UiLayoutMode.Grid;

        internal bool GetLayoutWrap(UiLayoutGroupComponent c) => c.Wrap;

        internal void SetLayoutWrap(UiLayoutGroupComponent c, bool v) => c.Wrap = v;

        /// <summary>
        /// True for every Mode except Grid; SetLayoutMode does not clear Wrap, so after leaving
        /// Grid GetLayoutWrap returns the value it held before.
        /// </summary>
        internal bool IsLayoutWrapVisible(UiLayoutGroupComponent c) => c.Mode != UiLayoutMode.Grid;

        internal UiLayoutCrossAlignment GetLayoutCrossAlignment(UiLayoutGroupComponent c) => c.CrossAlignment;

        internal void SetLayoutCrossAlignment(UiLayoutGroupComponent c, UiLayoutCrossAlignment v) => c.CrossAlignment = v;

        /// <summary>
        /// Uses the same test as IsLayoutWrapVisible, so cross alignment and Wrap are always
        /// reported as shown or hidden together.
        /// </summary>
        internal bool IsLayoutCrossAlignmentVisible(UiLayoutGroupComponent c) => c.Mode != UiLayoutMode.Grid;

        internal UiLayoutLineAlignment GetLayoutLineAlignment(UiLayoutGroupComponent c) => c.LineAlignment;

        internal void SetLayoutLineAlignment(UiLayoutGroupComponent c, UiLayoutLineAlignment v) => c.LineAlignment = v;

        /// <summary>
        /// Needs both conditions: with a non-Grid Mode and Wrap false it returns false, and with
        /// Mode Grid it returns false without reading Wrap, since the first test already fails.
        /// </summary>
        internal bool IsLayoutLineAlignmentVisible(UiLayoutGroupComponent c) => c.Mode != UiLayoutMode.Grid && c.Wrap;

        /// <summary>
        /// AutoContentWidth and AutoContentHeight have no visibility predicate and are read and
        /// written in every Mode.
        /// </summary>
        internal bool GetLayoutAutoContentWidth(UiLayoutGroupComponent c) => c.AutoContentWidth;

        internal void SetLayoutAutoContentWidth(UiLayoutGroupComponent c, bool v) => c.AutoContentWidth = v;

        internal bool GetLayoutAutoContentHeight(UiLayoutGroupComponent c) => c.AutoContentHeight;

        internal void SetLayoutAutoContentHeight(UiLayoutGroupComponent c, bool v) => c.AutoContentHeight = v;

        /// <summary>
        /// Layout element pairs; IgnoreLayout and the two intrinsic-size flags are independent, and
        /// setting IgnoreLayout does not alter the stored sizes below.
        /// </summary>
        internal bool GetElementIgnoreLayout(UiLayoutElementComponent c) => c.IgnoreLayout;

        internal void SetElementIgnoreLayout(UiLayoutElementComponent c, bool v) => c.IgnoreLayout = v;

        internal bool GetElementUseIntrinsicWidth(UiLayoutElementComponent c) => c.UseIntrinsicWidth;

        internal void SetElementUseIntrinsicWidth(UiLayoutElementComponent c, bool v) => c.UseIntrinsicWidth = v;

        internal bool GetElementUseIntrinsicHeight(UiLayoutElementComponent c) => c.UseIntrinsicHeight;

        internal void SetElementUseIntrinsicHeight(UiLayoutElementComponent c, bool v) => c.UseIntrinsicHeight = v;

        /// <summary>
        /// Min, preferred and flexible sizes are six separate floats; nothing here keeps MinWidth
        /// at or below PreferredWidth, so any combination is stored as given.
        /// </summary>
        internal float GetElementMinWidth(UiLayoutElementComponent c) => c.MinWidth;

        internal void SetElementMinWidth(UiLayoutElementComponent c, float v) => c.MinWidth = v;

        internal float GetElementMinHeight(UiLayoutElementComponent c) => c.MinHeight;

        internal void SetElementMinHeight(UiLayoutElementComponent c, float v) => c.MinHeight = v;

        internal float GetElementPreferredWidth(UiLayoutElementComponent c) => c.PreferredWidth;

        internal void SetElementPreferredWidth(UiLayoutElementComponent c, float v) => c.PreferredWidth = v;

        internal float GetElementPreferredHeight(UiLayoutElementComponent c) => c.PreferredHeight;

        internal void SetElementPreferredHeight(UiLayoutElementComponent c, float v) => c.PreferredHeight = v;

        internal float GetElementFlexibleWidth(UiLayoutElementComponent c) => c.FlexibleWidth;

        internal void SetElementFlexibleWidth(UiLayoutElementComponent c, float v) => c.FlexibleWidth = v;

        internal float GetElementFlexibleHeight(UiLayoutElementComponent c) => c.FlexibleHeight;

        internal void SetElementFlexibleHeight(UiLayoutElementComponent c, float v) => c.FlexibleHeight = v;

        /// <summary>
        /// Scroll view pairs; UseTheme is a flag of its own, and the scroll view's track and thumb
        /// colours below are still read and written whatever it holds.
        /// </summary>
        internal bool GetScrollUseTheme(UiScrollViewComponent c) => c.UseTheme;

        internal void SetScrollUseTheme(UiScrollViewComponent c, bool v) => c.UseTheme = v;

        /// <summary>
        /// ScrollX and ScrollY are written directly with no clamp to ContentWidth or ContentHeight,
        /// so a position beyond the content is stored as given.
        /// </summary>
        internal float GetScrollX(UiScrollViewComponent c) => c.ScrollX;

        internal void SetScrollX(UiScrollViewComponent c, float v) => c.ScrollX = v;

        internal float GetScrollY(UiScrollViewComponent c) => c.ScrollY;

        internal void SetScrollY(UiScrollViewComponent c, float v) => c.ScrollY = v;

        /// <summary>
        /// Changing ContentWidth or ContentHeight here does not adjust the current ScrollX or
        /// ScrollY.
        /// </summary>
        internal float GetScrollContentWidth(UiScrollViewComponent c) => c.ContentWidth;

        internal void SetScrollContentWidth(UiScrollViewComponent c, float v) => c.ContentWidth = v;

        internal float GetScrollContentHeight(UiScrollViewComponent c) => c.ContentHeight;

        internal void SetScrollContentHeight(UiScrollViewComponent c, float v) => c.ContentHeight = v;

        /// <summary>
        /// Horizontal and Vertical are separate flags, each set on its own.
        /// </summary>
        internal bool GetScrollHorizontal(UiScrollViewComponent c) => c.Horizontal;

        internal void SetScrollHorizontal(UiScrollViewComponent c, bool v) => c.Horizontal = v;

        internal bool GetScrollVertical(UiScrollViewComponent c) => c.Vertical;

        internal void SetScrollVertical(UiScrollViewComponent c, bool v) => c.Vertical = v;

        /// <summary>
        /// WheelSpeed, DragThreshold, Deceleration and MaxVelocity have no clamp in these setters;
        /// a zero or negative value reaches the component unchanged.
        /// </summary>
        internal float GetScrollWheelSpeed(UiScrollViewComponent c) => c.WheelSpeed;

        internal void SetScrollWheelSpeed(UiScrollViewComponent c, float v) => c.WheelSpeed = v;

        /// <summary>
        /// DragScroll and Inertia are independent of the numbers beside them; turning either off
        /// keeps the stored threshold, deceleration and velocity.
        /// </summary>
        internal bool GetScrollDragScroll(UiScrollViewComponent c) => c.DragScroll;

        internal void SetScrollDragScroll(UiScrollViewComponent c, bool v) => c.DragScroll = v;

        internal float GetScrollDragThreshold(UiScrollViewComponent c) => c.DragThreshold;

        internal void SetScrollDragThreshold(UiScrollViewComponent c, float v) => c.DragThreshold = v;

        internal bool GetScrollInertia(UiScrollViewComponent c) => c.Inertia;

        internal void SetScrollInertia(UiScrollViewComponent c, bool v) => c.Inertia = v;

        internal float GetScrollDeceleration(UiScrollViewComponent c) => c.Deceleration;

        internal void SetScrollDeceleration(UiScrollViewComponent c, float v) => c.Deceleration = v;

        internal float GetScrollMaxVelocity(UiScrollViewComponent c) => c.MaxVelocity;

        internal void SetScrollMaxVelocity(UiScrollViewComponent c, float v) => c.MaxVelocity = v;

        /// <summary>
        /// The two show-scrollbar flags are set per axis, apart from the Horizontal and Vertical
        /// flags above.
        /// </summary>
        internal bool GetScrollShowHorizontalScrollbar(UiScrollViewComponent c) => c.ShowHorizontalScrollbar;

        internal void SetScrollShowHorizontalScrollbar(UiScrollViewComponent c, bool v) => c.ShowHorizontalScrollbar = v;

        internal bool GetScrollShowVerticalScrollbar(UiScrollViewComponent c) => c.ShowVerticalScrollbar;

        internal void SetScrollShowVerticalScrollbar(UiScrollViewComponent c, bool v) => c.ShowVerticalScrollbar = v;

        /// <summary>
        /// ScrollbarThickness and ScrollbarMinThumbSize are floats stored without a lower bound.
        /// </summary>
        internal float GetScrollbarThickness(UiScrollViewComponent c) => c.ScrollbarThickness;

        internal void SetScrollbarThickness(UiScrollViewComponent c, float v) => c.ScrollbarThickness = v;

        internal float GetScrollbarMinThumbSize(UiScrollViewComponent c) => c.ScrollbarMinThumbSize;

        internal void SetScrollbarMinThumbSize(UiScrollViewComponent c, float v) => c.ScrollbarMinThumbSize = v;

        /// <summary>
        /// TrackPaging, ShowScrollbarArrows and ScrollbarArrowStep are stored independently;
        /// turning the arrows off leaves the step value in place.
        /// </summary>
        internal bool GetScrollbarTrackPaging(UiScrollViewComponent c) => c.ScrollbarTrackPaging;

        internal void SetScrollbarTrackPaging(UiScrollViewComponent c, bool v) => c.ScrollbarTrackPaging = v;

        internal bool GetScrollShowScrollbarArrows(UiScrollViewComponent c) => c.ShowScrollbarArrows;

        internal void SetScrollShowScrollbarArrows(UiScrollViewComponent c, bool v) => c.ShowScrollbarArrows = v;

        internal float GetScrollbarArrowStep(UiScrollViewComponent c) => c.ScrollbarArrowStep;

        internal void SetScrollbarArrowStep(UiScrollViewComponent c, float v) => c.ScrollbarArrowStep = v;

        /// <summary>
        /// The scroll view's own track and thumb colours are separate members from the theme
        /// colours of the same names further down; these pairs read and write only the scroll
        /// view's.
        /// </summary>
        internal Color GetScrollbarTrackColor(UiScrollViewComponent c) => c.ScrollbarTrackColor;

        internal void SetScrollbarTrackColor(UiScrollViewComponent c, Color v) => c.ScrollbarTrackColor = v;

        internal Color GetScrollbarThumbColor(UiScrollViewComponent c) => c.ScrollbarThumbColor;

        internal void SetScrollbarThumbColor(UiScrollViewComponent c, Color v) => c.ScrollbarThumbColor = v;

        /// <summary>
        /// The mask has a single setting, ClipChildren, exposed as one flag pair.
        /// </summary>
        internal bool GetMaskClipChildren(UiMaskComponent c) => c.ClipChildren;

        internal void SetMaskClipChildren(UiMaskComponent c, bool v) => c.ClipChildren = v;

        /// <summary>
        /// Theme pairs; each colour is its own member, so setting one leaves the others unchanged.
        /// </summary>
        internal Color GetThemePanelColor(UiThemeComponent c) => c.PanelColor;

        internal void SetThemePanelColor(UiThemeComponent c, Color v) => c.PanelColor = v;

        internal Color GetThemeImageTint(UiThemeComponent c) => c.ImageTint;

        internal void SetThemeImageTint(UiThemeComponent c, Color v) => c.ImageTint = v;

        internal Color GetThemeTextColor(UiThemeComponent c) => c.TextColor;

        internal void SetThemeTextColor(UiThemeComponent c, Color v) => c.TextColor = v;

        /// <summary>
        /// The five button colours, normal, hover, pressed, focused and disabled, are set one per
        /// call, and none is derived from another here.
        /// </summary>
        internal Color GetThemeButtonNormalColor(UiThemeComponent c) => c.ButtonNormalColor;

        internal void SetThemeButtonNormalColor(UiThemeComponent c, Color v) => c.ButtonNormalColor = v;

        internal Color GetThemeButtonHoverColor(UiThemeComponent c) => c.ButtonHoverColor;

        internal void SetThemeButtonHoverColor(UiThemeComponent c, Color v) => c.ButtonHoverColor = v;

        internal Color GetThemeButtonPressedColor(UiThemeComponent c) => c.ButtonPressedColor;

        internal void SetThemeButtonPressedColor(UiThemeComponent c, Color v) => c.ButtonPressedColor = v;

        internal Color GetThemeButtonFocusedColor(UiThemeComponent c) => c.ButtonFocusedColor;

        internal void SetThemeButtonFocusedColor(UiThemeComponent c, Color v) => c.ButtonFocusedColor = v;

        internal Color GetThemeButtonDisabledColor(UiThemeComponent c) => c.ButtonDisabledColor;

        internal void SetThemeButtonDisabledColor(UiThemeComponent c, Color v) => c.ButtonDisabledColor = v;

        /// <summary>
        /// These scrollbar colours live on UiThemeComponent and are distinct from the
        /// ScrollbarTrackColor and ScrollbarThumbColor kept on the scroll view.
        /// </summary>
        internal Color GetThemeScrollbarTrackColor(UiThemeComponent c) => c.ScrollbarTrackColor;

        internal void SetThemeScrollbarTrackColor(UiThemeComponent c, Color v) => c.ScrollbarTrackColor = v;

        internal Color GetThemeScrollbarThumbColor(UiThemeComponent c) => c.ScrollbarThumbColor;

        internal void SetThemeScrollbarThumbColor(UiThemeComponent c, Color v) => c.ScrollbarThumbColor = v;

        /// <summary>
        /// Accessibility pairs; Role is an enum passed through unchanged.
        /// </summary>
        internal UiAccessibilityRole GetAccessibilityRole(UiAccessibilityComponent c) => c.Role;

        internal void SetAccessibilityRole(UiAccessibilityComponent c, UiAccessibilityRole v) => c.Role = v;

        /// <summary>
        /// Label and Hint are strings stored as given, with no trimming; null or empty values are
        /// passed on as they are.
        /// </summary>
        internal string GetAccessibilityLabel(UiAccessibilityComponent c) => c.Label;

        internal void SetAccessibilityLabel(UiAccessibilityComponent c, string v) => c.Label = v;

        internal string GetAccessibilityHint(UiAccessibilityComponent c) => c.Hint;

        internal void SetAccessibilityHint(UiAccessibilityComponent c, string v) => c.Hint = v;

        /// <summary>
        /// Reads the Value string straight from the component, with the same pass-through as Label
        /// and Hint.
        /// </summary>
        internal string GetAccessibilityValue(UiAccessibilityComponent c) => c.Value;
    }
}
