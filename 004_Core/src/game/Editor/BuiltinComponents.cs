/*
 * Fills an EditorComponentRegistry with an editable description of each built-in component type.
 * Each type gets one Register call with a key and a display label, followed by a fluent chain that
 * lists its fields in order. Most fields are a name plus a getter and a setter lambda, so the
 * registry reads and writes component state only through these delegates and never touches the
 * component's members by name. Optional min, max and speed arguments go with numeric fields, Tip
 * adds help text to the field chained just before it, and ShowIf gives a predicate on the
 * component for that field. TileMapSerializer.Override runs on the same registry partway through,
 * right after the TileMap entry.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;
using Lornera.Engine.Physics.Physics2D;
using Lornera.Engine.Physics.Physics3D;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Render3D;

namespace Lornera.Engine.Editor;

// Editable descriptions of the engine's built-in components.
public static partial class BuiltinComponents
{
    /// <summary>
    /// Runs every registration in sequence on the registry passed in, then returns; it keeps no
    /// state of its own. The order of the chained calls is the order each type's fields are handed
    /// to the registry. Fields that stand for the same concept share a name across types, such as
    /// Visible, UseTheme, Color or PlayOnStart. A new built-in component needs its own Register
    /// call here before the editor can describe it.
    /// </summary>
    public static void Register(EditorComponentRegistry r)
    {
        // The mesh renderer mixes field kinds. MeshAsset is a string flagged asset: true,
        // BaseColorTexture goes through the dedicated Texture kind, and Shape is an enum. Metallic
        // and Roughness are limited to 0..1. Emissive is a Vec3 with no min or max, which leaves
        // room for the values above 1 that its tip mentions.
        r.Register<MeshRendererComponent>("MeshRenderer", "Mesh Renderer")
            .Enum<PrimitiveShape>("Shape", c => c.Shape, (c, v) => c.Shape = v)
            .Str("MeshAsset", c => c.MeshAsset, (c, v) => c.MeshAsset = v, asset: true)
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Texture("BaseColorTexture", c => c.BaseColorTexture, (c, v) => c.BaseColorTexture = v)
                .Tip("Albedo texture asset (assign by path)")
            .Float("Metallic", c => c.Metallic, (c, v) => c.Metallic = v, min: 0f, max: 1f, speed: 0.05f)
            .Float("Roughness", c => c.Roughness, (c, v) => c.Roughness = v, min: 0f, max: 1f, speed: 0.05f)
            .Vec3("Emissive", c => c.Emissive, (c, v) => c.Emissive = v, speed: 0.05f)
                .Tip("Self-illumination (can exceed 1 for HDR glow)")
            .Bool("Additive", c => c.Additive, (c, v) => c.Additive = v)
            .Bool("Transparent", c => c.Transparent, (c, v) => c.Transparent = v)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Both asset strings on the sprite renderer are flagged asset: true, while Animation is a
        // plain string. Width and Height accept 0, and their tips say 0 falls back to the authored
        // size, so that lower bound is a meaningful setting and not just a floor. PivotX and
        // PivotY stay within 0..1, and Frame is capped at 65535. SortingLayer, OrderInLayer and
        // YSortOffset carry no range.
        r.Register<SpriteRendererComponent>("SpriteRenderer", "Sprite Renderer")
            .Str("TextureAsset", c => c.TextureAsset, (c, v) => c.TextureAsset = v, asset: true)
                .Tip("Atlas PNG/JPEG/CTEX, or a .sheet.json shorthand that derives its image")
            .Str("SpriteSheetAsset", c => c.SpriteSheetAsset, (c, v) => c.SpriteSheetAsset = v, asset: true)
                .Tip("Optional Pixel/Aseprite .sheet.json with tags, durations, trim and pivot")
            .Str("Animation", c => c.Animation, (c, v) => c.Animation = v)
            .Float("AnimationSpeed", c => c.AnimationSpeed, (c, v) => c.AnimationSpeed = v, min: 0f, max: 16f, speed: 0.05f)
            .Bool("Playing", c => c.Playing, (c, v) => c.Playing = v)
            .Int("Frame", c => c.Frame, (c, v) => c.Frame = v, min: 0f, max: 65535f)
            .Float("Width", c => c.Width, (c, v) => c.Width = v, min: 0f, max: 16384f, speed: 0.05f)
                .Tip("0 uses the authored source-frame/texture width")
            .Float("Height", c => c.Height, (c, v) => c.Height = v, min: 0f, max: 16384f, speed: 0.05f)
                .Tip("0 uses the authored source-frame/texture height")
            .Float("PivotX", c => c.PivotX, (c, v) => c.PivotX = v, min: 0f, max: 1f, speed: 0.05f)
            .Float("PivotY", c => c.PivotY, (c, v) => c.PivotY = v, min: 0f, max: 1f, speed: 0.05f)
            .Bool("UseSheetPivot", c => c.UseSheetPivot, (c, v) => c.UseSheetPivot = v)
            .Bool("FlipX", c => c.FlipX, (c, v) => c.FlipX = v)
            .Bool("FlipY", c => c.FlipY, (c, v) => c.FlipY = v)
            .Color("Tint", c => c.Tint, (c, v) => c.Tint = v)
            .Int("SortingLayer", c => c.SortingLayer, (c, v) => c.SortingLayer = v)
            .Int("OrderInLayer", c => c.OrderInLayer, (c, v) => c.OrderInLayer = v)
            .Float("YSortOffset", c => c.YSortOffset, (c, v) => c.YSortOffset = v, speed: 0.05f)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Holds only a colour and an intensity bounded to 0..16, registered with the same speed of
        // 0.05 used by most floats in this file.
        r.Register<Ambient2DComponent>("Ambient2D", "Ambient 2D")
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Float("Intensity", c => c.Intensity, (c, v) => c.Intensity = v, min: 0f, max: 16f, speed: 0.05f);

        // Radius has a lower bound of 0.001 and FalloffExponent one of 0.01, so neither can be
        // dragged down to zero. FlickerAmount runs 0..1. FlickerPhase runs −10000..10000, the only
        // range in this block that goes below zero.
        r.Register<PointLight2DComponent>("PointLight2D", "Point Light 2D")
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Float("Radius", c => c.Radius, (c, v) => c.Radius = v, min: 0.001f, max: 100000f, speed: 0.05f)
            .Float("Intensity", c => c.Intensity, (c, v) => c.Intensity = v, min: 0f, max: 64f, speed: 0.05f)
            .Float("FalloffExponent", c => c.FalloffExponent, (c, v) => c.FalloffExponent = v, min: 0.01f, max: 16f, speed: 0.05f)
            .Float("FlickerAmount", c => c.FlickerAmount, (c, v) => c.FlickerAmount = v, min: 0f, max: 1f, speed: 0.05f)
            .Float("FlickerFrequency", c => c.FlickerFrequency, (c, v) => c.FlickerFrequency = v, min: 0f, max: 100f, speed: 0.05f)
            .Float("FlickerPhase", c => c.FlickerPhase, (c, v) => c.FlickerPhase = v, min: -10000f, max: 10000f, speed: 0.05f);

        // ReferenceWidth and ReferenceHeight start at 1 rather than 0, so a reference size of zero
        // cannot be entered here. Both reference fields appear whatever ScaleMode is set to,
        // because no ShowIf is attached.
        r.Register<UiCanvasComponent>("UiCanvas", "UI Canvas")
            .Enum<UiScaleMode>("ScaleMode", c => c.ScaleMode, (c, v) => c.ScaleMode = v)
            .Float("ReferenceWidth", c => c.ReferenceWidth, (c, v) => c.ReferenceWidth = v, min: 1f, max: 16384f, speed: 0.05f)
            .Float("ReferenceHeight", c => c.ReferenceHeight, (c, v) => c.ReferenceHeight = v, min: 1f, max: 16384f, speed: 0.05f)
            .Int("SortingOrder", c => c.SortingOrder, (c, v) => c.SortingOrder = v)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v)
            .Bool("ReceiveInput", c => c.ReceiveInput, (c, v) => c.ReceiveInput = v)
            .Bool("Modal", c => c.Modal, (c, v) => c.Modal = v)
            .Float("TouchSlop", c => c.TouchSlop, (c, v) => c.TouchSlop = v, min: 0f, max: 128f, speed: 0.05f);

        // AnchorMin and AnchorMax are Vector2 values, each split into two float fields. Each
        // setter builds a whole new Vector2 and reads the other axis back from the component, so
        // editing one axis keeps the other. For example, with AnchorMin at (0.2, 0.8), setting
        // AnchorMinX to 0.5 stores (0.5, 0.8). The four offsets have no range and use a speed of
        // 1, twenty times the 0.05 used elsewhere.
        r.Register<UiRectTransformComponent>("UiRectTransform", "UI Rect Transform")
            .Float("AnchorMinX", c => c.AnchorMin.X, (c, v) => c.AnchorMin = new Vector2(v, c.AnchorMin.Y), min: 0f, max: 1f, speed: 0.05f)
            .Float("AnchorMinY", c => c.AnchorMin.Y, (c, v) => c.AnchorMin = new Vector2(c.AnchorMin.X, v), min: 0f, max: 1f, speed: 0.05f)
            .Float("AnchorMaxX", c => c.AnchorMax.X, (c, v) => c.AnchorMax = new Vector2(v, c.AnchorMax.Y), min: 0f, max: 1f, speed: 0.05f)
            .Float("AnchorMaxY", c => c.AnchorMax.Y, (c, v) => c.AnchorMax = new Vector2(c.AnchorMax.X, v), min: 0f, max: 1f, speed: 0.05f)
            .Float("OffsetLeft", c => c.OffsetLeft, (c, v) => c.OffsetLeft = v, speed: 1f)
            .Float("OffsetTop", c => c.OffsetTop, (c, v) => c.OffsetTop = v, speed: 1f)
            .Float("OffsetRight", c => c.OffsetRight, (c, v) => c.OffsetRight = v, speed: 1f)
            .Float("OffsetBottom", c => c.OffsetBottom, (c, v) => c.OffsetBottom = v, speed: 1f);

        // The ShowIf predicates split on Mode. Columns appears only when Mode is Grid, while Wrap,
        // CrossAlignment and LineAlignment appear only when it is not, so for any Mode exactly one
        // of those two groups is shown. Padding, spacing and child sizes share the range 0..16384.
        // Per the tips, a ChildWidth or ChildHeight of 0 means share or fill rather than zero
        // size. Columns is bounded 1..256 with plain int literals.
        r.Register<UiLayoutGroupComponent>("UiLayoutGroup", "UI Layout Group")
            .Enum<UiLayoutMode>("Mode", c => c.Mode, (c, v) => c.Mode = v)
            .Float("PaddingLeft", c => c.PaddingLeft, (c, v) => c.PaddingLeft = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("PaddingTop", c => c.PaddingTop, (c, v) => c.PaddingTop = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("PaddingRight", c => c.PaddingRight, (c, v) => c.PaddingRight = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("PaddingBottom", c => c.PaddingBottom, (c, v) => c.PaddingBottom = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("SpacingX", c => c.SpacingX, (c, v) => c.SpacingX = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("SpacingY", c => c.SpacingY, (c, v) => c.SpacingY = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("ChildWidth", c => c.ChildWidth, (c, v) => c.ChildWidth = v, min: 0f, max: 16384f, speed: 0.05f)
                .Tip("0 shares/fills the available horizontal space")
            .Float("ChildHeight", c => c.ChildHeight, (c, v) => c.ChildHeight = v, min: 0f, max: 16384f, speed: 0.05f)
                .Tip("0 shares/fills the available vertical space")
            .Int("Columns", c => c.Columns, (c, v) => c.Columns = v, min: 1, max: 256)
                .ShowIf(c => c.Mode == UiLayoutMode.Grid)
            .Bool("Wrap", c => c.Wrap, (c, v) => c.Wrap = v)
                .ShowIf(c => c.Mode != UiLayoutMode.Grid)
            .Enum<UiLayoutCrossAlignment>("CrossAlignment", c => c.CrossAlignment, (c, v) => c.CrossAlignment = v)
                .ShowIf(c => c.Mode != UiLayoutMode.Grid)
            .Enum<UiLayoutLineAlignment>("LineAlignment", c => c.LineAlignment, (c, v) => c.LineAlignment = v)
                .ShowIf(c => c.Mode != UiLayoutMode.Grid)
            .Bool("AutoContentWidth", c => c.AutoContentWidth, (c, v) => c.AutoContentWidth = v)
            .Bool("AutoContentHeight", c => c.AutoContentHeight, (c, v) => c.AutoContentHeight = v);

        // Min and preferred sizes use the same 0..16384 range as the layout group's sizes. The
        // flexible weights are capped at 1024 instead. None of these fields has a ShowIf, so the
        // size fields stay visible even when IgnoreLayout or the intrinsic-size flags are on.
        r.Register<UiLayoutElementComponent>("UiLayoutElement", "UI Layout Element")
            .Bool("IgnoreLayout", c => c.IgnoreLayout, (c, v) => c.IgnoreLayout = v)
            .Bool("UseIntrinsicWidth", c => c.UseIntrinsicWidth, (c, v) => c.UseIntrinsicWidth = v)
            .Bool("UseIntrinsicHeight", c => c.UseIntrinsicHeight, (c, v) => c.UseIntrinsicHeight = v)
            .Float("MinWidth", c => c.MinWidth, (c, v) => c.MinWidth = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("MinHeight", c => c.MinHeight, (c, v) => c.MinHeight = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("PreferredWidth", c => c.PreferredWidth, (c, v) => c.PreferredWidth = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("PreferredHeight", c => c.PreferredHeight, (c, v) => c.PreferredHeight = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("FlexibleWidth", c => c.FlexibleWidth, (c, v) => c.FlexibleWidth = v, min: 0f, max: 1024f, speed: 0.05f)
            .Float("FlexibleHeight", c => c.FlexibleHeight, (c, v) => c.FlexibleHeight = v, min: 0f, max: 1024f, speed: 0.05f);

        // Several maxima are written as shifts and convert to float values. 1 << 12 is 4096 for
        // WheelSpeed, 1 << 8 is 256 for DragThreshold, and 1 << 24 is 16777216 for Deceleration
        // and MaxVelocity; that last value is exactly representable as a float. ScrollX and
        // ScrollY are the only fields here that allow negative values, within ±16384.
        r.Register<UiScrollViewComponent>("UiScrollView", "UI Scroll View")
            .Bool("UseTheme", c => c.UseTheme, (c, v) => c.UseTheme = v)
            .Float("ScrollX", c => c.ScrollX, (c, v) => c.ScrollX = v, min: -16384f, max: 16384f, speed: 0.05f)
            .Float("ScrollY", c => c.ScrollY, (c, v) => c.ScrollY = v, min: -16384f, max: 16384f, speed: 0.05f)
            .Float("ContentWidth", c => c.ContentWidth, (c, v) => c.ContentWidth = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("ContentHeight", c => c.ContentHeight, (c, v) => c.ContentHeight = v, min: 0f, max: 16384f, speed: 0.05f)
            .Bool("Horizontal", c => c.Horizontal, (c, v) => c.Horizontal = v)
            .Bool("Vertical", c => c.Vertical, (c, v) => c.Vertical = v)
            .Float("WheelSpeed", c => c.WheelSpeed, (c, v) => c.WheelSpeed = v, min: 0f, max: 1 << 12, speed: 0.05f)
            .Bool("DragScroll", c => c.DragScroll, (c, v) => c.DragScroll = v)
            .Float("DragThreshold", c => c.DragThreshold, (c, v) => c.DragThreshold = v, min: 0f, max: 1 << 8, speed: 0.05f)
            .Bool("Inertia", c => c.Inertia, (c, v) => c.Inertia = v)
            .Float("Deceleration", c => c.Deceleration, (c, v) => c.Deceleration = v, min: 0f, max: 1 << 24, speed: 0.05f)
            .Float("MaxVelocity", c => c.MaxVelocity, (c, v) => c.MaxVelocity = v, min: 0f, max: 1 << 24, speed: 0.05f)
            .Bool("ShowHorizontalScrollbar", c => c.ShowHorizontalScrollbar, (c, v) => c.ShowHorizontalScrollbar = v)
            .Bool("ShowVerticalScrollbar", c => c.ShowVerticalScrollbar, (c, v) => c.ShowVerticalScrollbar = v)
            .Float("ScrollbarThickness", c => c.ScrollbarThickness, (c, v) => c.ScrollbarThickness = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("ScrollbarMinThumbSize", c => c.ScrollbarMinThumbSize, (c, v) => c.ScrollbarMinThumbSize = v, min: 0f, max: 16384f, speed: 0.05f)
            .Bool("ScrollbarTrackPaging", c => c.ScrollbarTrackPaging, (c, v) => c.ScrollbarTrackPaging = v)
            .Bool("ShowScrollbarArrows", c => c.ShowScrollbarArrows, (c, v) => c.ShowScrollbarArrows = v)
            .Float("ScrollbarArrowStep", c => c.ScrollbarArrowStep, (c, v) => c.ScrollbarArrowStep = v, min: 0f, max: 4096f, speed: 0.05f)
            .Color("ScrollbarTrackColor", c => c.ScrollbarTrackColor, (c, v) => c.ScrollbarTrackColor = v)
            .Color("ScrollbarThumbColor", c => c.ScrollbarThumbColor, (c, v) => c.ScrollbarThumbColor = v);

        // Exposes a single toggle, ClipChildren.
        r.Register<UiMaskComponent>("UiMask", "UI Mask")
            .Bool("ClipChildren", c => c.ClipChildren, (c, v) => c.ClipChildren = v);

        // Holds only colours. Its field names line up with per-widget colours registered elsewhere
        // in this method, such as ScrollbarTrackColor on the scroll view and the five button state
        // colours on UiButton, which carry their own UseTheme toggles.
        r.Register<UiThemeComponent>("UiTheme", "UI Theme")
            .Color("PanelColor", c => c.PanelColor, (c, v) => c.PanelColor = v)
            .Color("ImageTint", c => c.ImageTint, (c, v) => c.ImageTint = v)
            .Color("TextColor", c => c.TextColor, (c, v) => c.TextColor = v)
            .Color("ButtonNormalColor", c => c.ButtonNormalColor, (c, v) => c.ButtonNormalColor = v)
            .Color("ButtonHoverColor", c => c.ButtonHoverColor, (c, v) => c.ButtonHoverColor = v)
            .Color("ButtonPressedColor", c => c.ButtonPressedColor, (c, v) => c.ButtonPressedColor = v)
            .Color("ButtonFocusedColor", c => c.ButtonFocusedColor, (c, v) => c.ButtonFocusedColor = v)
            .Color("ButtonDisabledColor", c => c.ButtonDisabledColor, (c, v) => c.ButtonDisabledColor = v)
            .Color("ScrollbarTrackColor", c => c.ScrollbarTrackColor, (c, v) => c.ScrollbarTrackColor = v)
            .Color("ScrollbarThumbColor", c => c.ScrollbarThumbColor, (c, v) => c.ScrollbarThumbColor = v);

        // Role and LiveRegion are enums. Label, Hint and Value are plain strings without asset:
        // true, so they are treated as free text rather than asset paths.
        r.Register<UiAccessibilityComponent>("UiAccessibility", "UI Accessibility")
            .Enum<UiAccessibilityRole>("Role", c => c.Role, (c, v) => c.Role = v)
            .Str("Label", c => c.Label, (c, v) => c.Label = v)
            .Str("Hint", c => c.Hint, (c, v) => c.Hint = v)
            .Str("Value", c => c.Value, (c, v) => c.Value = v)
            .Bool("Hidden", c => c.Hidden, (c, v) => c.Hidden = v)
            .Enum<UiAccessibilityLiveRegion>("LiveRegion", c => c.LiveRegion, (c, v) => c.LiveRegion = v);

        // Registers UseTheme, a Color and Visible, with no ShowIf linking the colour to UseTheme.
        r.Register<UiPanelComponent>("UiPanel", "UI Panel")
            .Bool("UseTheme", c => c.UseTheme, (c, v) => c.UseTheme = v)
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // TextureAsset here is registered without asset: true, unlike the sprite renderer's field
        // of the same name. The four Border values share the 0..16384 range.
        r.Register<UiImageComponent>("UiImage", "UI Image")
            .Bool("UseTheme", c => c.UseTheme, (c, v) => c.UseTheme = v)
            .Str("TextureAsset", c => c.TextureAsset, (c, v) => c.TextureAsset = v)
            .Color("Tint", c => c.Tint, (c, v) => c.Tint = v)
            .Bool("PreserveAspect", c => c.PreserveAspect, (c, v) => c.PreserveAspect = v)
            .Float("BorderLeft", c => c.BorderLeft, (c, v) => c.BorderLeft = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("BorderTop", c => c.BorderTop, (c, v) => c.BorderTop = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("BorderRight", c => c.BorderRight, (c, v) => c.BorderRight = v, min: 0f, max: 16384f, speed: 0.05f)
            .Float("BorderBottom", c => c.BorderBottom, (c, v) => c.BorderBottom = v, min: 0f, max: 16384f, speed: 0.05f)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Text alignment, vertical alignment, wrap and overflow are each their own enum field.
        // MaxLines accepts 0 as its lower bound. PixelHeight is capped at 1024.
        r.Register<UiTextComponent>("UiText", "UI Text")
            .Bool("UseTheme", c => c.UseTheme, (c, v) => c.UseTheme = v)
            .Str("Text", c => c.Text, (c, v) => c.Text = v)
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Float("PixelHeight", c => c.PixelHeight, (c, v) => c.PixelHeight = v, min: 0f, max: 1024f, speed: 0.05f)
            .Enum<HudAlign>("Alignment", c => c.Alignment, (c, v) => c.Alignment = v)
            .Enum<TextVerticalAlignment>("VerticalAlignment", c => c.VerticalAlignment, (c, v) => c.VerticalAlignment = v)
            .Enum<TextWrapMode>("Wrap", c => c.Wrap, (c, v) => c.Wrap = v)
            .Enum<TextOverflowMode>("Overflow", c => c.Overflow, (c, v) => c.Overflow = v)
            .Int("MaxLines", c => c.MaxLines, (c, v) => c.MaxLines = v, min: 0f, max: 4096f)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Registers one colour for each of five button states next to the UseTheme, Interactable,
        // Focusable, Visible and DrawBackground toggles. Every field stays visible whatever the
        // toggles are set to.
        r.Register<UiButtonComponent>("UiButton", "UI Button")
            .Bool("UseTheme", c => c.UseTheme, (c, v) => c.UseTheme = v)
            .Bool("Interactable", c => c.Interactable, (c, v) => c.Interactable = v)
            .Bool("Focusable", c => c.Focusable, (c, v) => c.Focusable = v)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v)
            .Bool("DrawBackground", c => c.DrawBackground, (c, v) => c.DrawBackground = v)
            .Color("NormalColor", c => c.NormalColor, (c, v) => c.NormalColor = v)
            .Color("HoverColor", c => c.HoverColor, (c, v) => c.HoverColor = v)
            .Color("PressedColor", c => c.PressedColor, (c, v) => c.PressedColor = v)
            .Color("FocusedColor", c => c.FocusedColor, (c, v) => c.FocusedColor = v)
            .Color("DisabledColor", c => c.DisabledColor, (c, v) => c.DisabledColor = v);

        // The field list follows Shape. Radius appears for Circle, the Vertices list for Box or
        // ConvexHull, and CapsuleA and CapsuleB for Capsule. Vertices is a List field with only a
        // getter: the registry edits the returned list in place, and each added element starts as
        // Vector3.Zero. Friction and Restitution appear only when MaterialPreset is Custom. The
        // filter fields CategoryBits, MaskBits and GroupIndex, along with UserData, are plain ints
        // with no range.
        r.Register<PhysicsBody2D>("PhysicsBody2D", "Physics Body 2D")
            .Enum<BodyType2D>("BodyType", c => c.BodyType, (c, v) => c.BodyType = v)
            .Enum<ShapeType2D>("Shape", c => c.Shape, (c, v) => c.Shape = v)
            .Float("Radius", c => c.Radius, (c, v) => c.Radius = v, min: 0.001f, max: 128f, speed: 0.05f)
                .ShowIf(c => c.Shape == ShapeType2D.Circle)
            .List("Vertices", c => c.Vertices, FieldKind.Vec3, () => Vector3.Zero)
                .ShowIf(c => c.Shape is ShapeType2D.Box or ShapeType2D.ConvexHull)
            .Vec3("CapsuleA", c => c.CapsuleA, (c, v) => c.CapsuleA = v, speed: 0.05f)
                .ShowIf(c => c.Shape == ShapeType2D.Capsule)
            .Vec3("CapsuleB", c => c.CapsuleB, (c, v) => c.CapsuleB = v, speed: 0.05f)
                .ShowIf(c => c.Shape == ShapeType2D.Capsule)
            .Float("AngleDegrees", c => c.AngleDegrees, (c, v) => c.AngleDegrees = v, min: -360f, max: 360f, speed: 0.05f)
            .Vec3("InitialLinearVelocity", c => c.InitialLinearVelocity, (c, v) => c.InitialLinearVelocity = v, speed: 0.05f)
            .Float("InitialAngularVelocity", c => c.InitialAngularVelocity, (c, v) => c.InitialAngularVelocity = v, min: -1024f, max: 1024f, speed: 0.05f)
            .Float("Density", c => c.Density, (c, v) => c.Density = v, min: 0.001f, max: 1000f, speed: 0.05f)
            .Enum<PhysicsMaterialPreset>("MaterialPreset", c => c.MaterialPreset, (c, v) => c.MaterialPreset = v)
            .Float("Friction", c => c.Friction, (c, v) => c.Friction = v, min: 0f, max: 16f, speed: 0.05f)
                .ShowIf(c => c.MaterialPreset == PhysicsMaterialPreset.Custom)
            .Float("Restitution", c => c.Restitution, (c, v) => c.Restitution = v, min: 0f, max: 1f, speed: 0.05f)
                .ShowIf(c => c.MaterialPreset == PhysicsMaterialPreset.Custom)
            .Bool("FixedRotation", c => c.FixedRotation, (c, v) => c.FixedRotation = v)
            .Bool("Bullet", c => c.Bullet, (c, v) => c.Bullet = v)
            .Int("CategoryBits", c => c.CategoryBits, (c, v) => c.CategoryBits = v)
            .Int("MaskBits", c => c.MaskBits, (c, v) => c.MaskBits = v)
            .Int("GroupIndex", c => c.GroupIndex, (c, v) => c.GroupIndex = v)
            .Bool("IsSensor", c => c.IsSensor, (c, v) => c.IsSensor = v)
            .Int("UserData", c => c.UserData, (c, v) => c.UserData = v);

        // The 3D body follows the same pattern on ShapeType3D. Sphere and Capsule both show
        // Radius, Box shows HalfExtents, Capsule also shows HalfHeight, and Convex shows the
        // HullVertices list, whose new entries start as Vector3.Zero. Unlike the 2D body,
        // InitialAngularVelocity here is a Vec3, and there is no AngleDegrees field. The material
        // and filter fields match the 2D registration one for one.
        r.Register<PhysicsBody3D>("PhysicsBody3D", "Physics Body 3D")
            .Enum<BodyType3D>("BodyType", c => c.BodyType, (c, v) => c.BodyType = v)
            .Enum<ShapeType3D>("Shape", c => c.Shape, (c, v) => c.Shape = v)
            .Float("Radius", c => c.Radius, (c, v) => c.Radius = v, min: 0.001f, max: 128f, speed: 0.05f)
                .ShowIf(c => c.Shape is ShapeType3D.Sphere or ShapeType3D.Capsule)
            .Vec3("HalfExtents", c => c.HalfExtents, (c, v) => c.HalfExtents = v, speed: 0.05f)
                .ShowIf(c => c.Shape == ShapeType3D.Box)
            .Float("HalfHeight", c => c.HalfHeight, (c, v) => c.HalfHeight = v, min: 0.001f, max: 128f, speed: 0.05f)
                .ShowIf(c => c.Shape == ShapeType3D.Capsule)
            .List("HullVertices", c => c.HullVertices, FieldKind.Vec3, () => Vector3.Zero)
                .ShowIf(c => c.Shape == ShapeType3D.Convex)
            .Vec3("InitialLinearVelocity", c => c.InitialLinearVelocity, (c, v) => c.InitialLinearVelocity = v, speed: 0.05f)
            .Vec3("InitialAngularVelocity", c => c.InitialAngularVelocity, (c, v) => c.InitialAngularVelocity = v, speed: 0.05f)
            .Float("Density", c => c.Density, (c, v) => c.Density = v, min: 0.001f, max: 1000f, speed: 0.05f)
            .Enum<PhysicsMaterialPreset>("MaterialPreset", c => c.MaterialPreset, (c, v) => c.MaterialPreset = v)
            .Float("Friction", c => c.Friction, (c, v) => c.Friction = v, min: 0f, max: 16f, speed: 0.05f)
                .ShowIf(c => c.MaterialPreset == PhysicsMaterialPreset.Custom)
            .Float("Restitution", c => c.Restitution, (c, v) => c.Restitution = v, min: 0f, max: 1f, speed: 0.05f)
                .ShowIf(c => c.MaterialPreset == PhysicsMaterialPreset.Custom)
            .Bool("FixedRotation", c => c.FixedRotation, (c, v) => c.FixedRotation = v)
            .Bool("Bullet", c => c.Bullet, (c, v) => c.Bullet = v)
            .Int("CategoryBits", c => c.CategoryBits, (c, v) => c.CategoryBits = v)
            .Int("MaskBits", c => c.MaskBits, (c, v) => c.MaskBits = v)
            .Int("GroupIndex", c => c.GroupIndex, (c, v) => c.GroupIndex = v)
            .Bool("IsSensor", c => c.IsSensor, (c, v) => c.IsSensor = v)
            .Int("UserData", c => c.UserData, (c, v) => c.UserData = v);

        // Registers Type, Color, Intensity (0..20) and Range (0..100), with no ShowIf tied to
        // Type, so Range is offered for every light type.
        r.Register<LightComponent>("Light", "Light")
            .Enum<LightType>("Type", c => c.Type, (c, v) => c.Type = v)
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Float("Intensity", c => c.Intensity, (c, v) => c.Intensity = v, min: 0f, max: 20f, speed: 0.05f)
            .Float("Range", c => c.Range, (c, v) => c.Range = v, min: 0f, max: 100f, speed: 0.05f);

        // FieldOfViewDegrees and OrthographicSize are both listed without a ShowIf on Projection,
        // so each is visible whichever projection is chosen. Priority is an unbounded int.
        r.Register<CameraComponent>("Camera", "Camera")
            .Enum<ProjectionKind>("Projection", c => c.Projection, (c, v) => c.Projection = v)
            .Float("FieldOfViewDegrees", c => c.FieldOfViewDegrees, (c, v) => c.FieldOfViewDegrees = v, min: 10f, max: 170f, speed: 0.05f)
            .Float("OrthographicSize", c => c.OrthographicSize, (c, v) => c.OrthographicSize = v, min: 0.01f, max: 10000f, speed: 0.05f)
            .Float("NearPlane", c => c.NearPlane, (c, v) => c.NearPlane = v, min: 0.01f, max: 10f, speed: 0.05f)
            .Float("FarPlane", c => c.FarPlane, (c, v) => c.FarPlane = v, min: 1f, max: 5000f, speed: 0.05f)
            .Int("Priority", c => c.Priority, (c, v) => c.Priority = v);

        // Most post-processing strengths here have 0 as their lower bound, and several tips name 0
        // as off. The features with a Bool toggle (Bloom, Ssao, DepthOfField, Taa, Sky, Fog) keep
        // their tuning fields visible even while the toggle is off, since no ShowIf is attached.
        // Some lower bounds stay above zero: Exposure at 0.05, SsaoRadius at 0.1, DofFocusRange at
        // 0.5, GodRaysDecay at 0.5 and ReflectionProbeResolution at 16. TaaHistoryWeight stops at
        // 0.97 rather than 1. ReflectionProbeResolution is registered as a Float even though it
        // describes a face size.
        r.Register<RenderSettingsComponent>("RenderSettings", "Render Settings")
            .Float("Exposure", c => c.Exposure, (c, v) => c.Exposure = v, min: 0.05f, max: 4f, speed: 0.05f)
            .Enum<TonemapMode>("Tonemap", c => c.Tonemap, (c, v) => c.Tonemap = v)
            .Bool("Fxaa", c => c.Fxaa, (c, v) => c.Fxaa = v).Tip("FXAA edge anti-aliasing")
            .Bool("Bloom", c => c.Bloom, (c, v) => c.Bloom = v)
            .Float("BloomThreshold", c => c.BloomThreshold, (c, v) => c.BloomThreshold = v, min: 0f, max: 4f, speed: 0.05f)
            .Float("BloomIntensity", c => c.BloomIntensity, (c, v) => c.BloomIntensity = v, min: 0f, max: 3f, speed: 0.05f)
            .Bool("Ssao", c => c.Ssao, (c, v) => c.Ssao = v)
            .Float("SsaoRadius", c => c.SsaoRadius, (c, v) => c.SsaoRadius = v, min: 0.1f, max: 5f, speed: 0.05f)
            .Float("SsaoIntensity", c => c.SsaoIntensity, (c, v) => c.SsaoIntensity = v, min: 0f, max: 4f, speed: 0.05f)
            .Float("AmbientIntensity", c => c.AmbientIntensity, (c, v) => c.AmbientIntensity = v, min: 0f, max: 3f, speed: 0.05f)
            .Float("Reflections", c => c.Reflections, (c, v) => c.Reflections = v, min: 0f, max: 2f, speed: 0.05f)
                .Tip("IBL glossy reflection strength")
            .Float("ScreenSpaceReflections", c => c.ScreenSpaceReflections, (c, v) => c.ScreenSpaceReflections = v, min: 0f, max: 2f, speed: 0.05f)
                .Tip("SSR: reflect scene geometry on floors (0=off)")
            .Float("ScreenSpaceReflectionsGloss", c => c.ScreenSpaceReflectionsGloss, (c, v) => c.ScreenSpaceReflectionsGloss = v, min: 0f, max: 1f, speed: 0.05f)
                .Tip("SSR reflection blur (0=mirror, 1=soft/glossy)")
            .Bool("DepthOfField", c => c.DepthOfField, (c, v) => c.DepthOfField = v)
                .Tip("Cinematic bokeh blur away from the focus plane")
            .Float("DofFocusDistance", c => c.DofFocusDistance, (c, v) => c.DofFocusDistance = v, min: 0.1f, max: 200f, speed: 0.05f)
                .Tip("World distance to the in-focus plane")
            .Float("DofFocusRange", c => c.DofFocusRange, (c, v) => c.DofFocusRange = v, min: 0.5f, max: 200f, speed: 0.05f)
                .Tip("Distance over which sharpness falls to full blur")
            .Float("DofMaxBlur", c => c.DofMaxBlur, (c, v) => c.DofMaxBlur = v, min: 0f, max: 24f, speed: 0.05f)
                .Tip("Max bokeh radius (px)")
            .Float("Contrast", c => c.Contrast, (c, v) => c.Contrast = v, min: 0f, max: 2f, speed: 0.05f)
                .Tip("Display contrast about mid-grey (1=neutral)")
            .Float("Saturation", c => c.Saturation, (c, v) => c.Saturation = v, min: 0f, max: 2f, speed: 0.05f)
                .Tip("Colour saturation (1=neutral, 0=greyscale)")
            .Float("Temperature", c => c.Temperature, (c, v) => c.Temperature = v, min: -1f, max: 1f, speed: 0.05f)
                .Tip("White balance: −cool … +warm")
            .Float("Tint", c => c.Tint, (c, v) => c.Tint = v, min: -1f, max: 1f, speed: 0.05f)
                .Tip("White balance: −green … +magenta")
            .Float("Vignette", c => c.Vignette, (c, v) => c.Vignette = v, min: 0f, max: 1f, speed: 0.05f)
                .Tip("Radial edge darkening (0=off)")
            .Float("ChromaticAberration", c => c.ChromaticAberration, (c, v) => c.ChromaticAberration = v, min: 0f, max: 8f, speed: 0.05f)
                .Tip("Radial RGB split, px at frame edge (0=off)")
            .Float("FilmGrain", c => c.FilmGrain, (c, v) => c.FilmGrain = v, min: 0f, max: 0.5f, speed: 0.05f)
                .Tip("Animated grain dither amplitude (0=off)")
            .Float("GodRays", c => c.GodRays, (c, v) => c.GodRays = v, min: 0f, max: 2f, speed: 0.05f)
                .Tip("Crepuscular sun shafts strength (0=off; needs a directional light)")
            .Float("GodRaysDensity", c => c.GodRaysDensity, (c, v) => c.GodRaysDensity = v, min: 0f, max: 2f, speed: 0.05f)
                .Tip("Shaft reach toward the sun")
            .Float("GodRaysDecay", c => c.GodRaysDecay, (c, v) => c.GodRaysDecay = v, min: 0.5f, max: 1f, speed: 0.05f)
                .Tip("Per-step falloff (higher=longer shafts)")
            .Float("GodRaysWeight", c => c.GodRaysWeight, (c, v) => c.GodRaysWeight = v, min: 0f, max: 2f, speed: 0.05f)
                .Tip("Per-sample in-scatter weight")
            .Float("GodRaysThreshold", c => c.GodRaysThreshold, (c, v) => c.GodRaysThreshold = v, min: 0f, max: 1f, speed: 0.05f)
                .Tip("Sky/sun brightness cutoff (lower=more streams; raise if shafts bleed through geometry)")
            .Bool("Taa", c => c.Taa, (c, v) => c.Taa = v)
                .Tip("Temporal anti-aliasing (jittered accumulation; pairs with or replaces MSAA)")
            .Float("TaaHistoryWeight", c => c.TaaHistoryWeight, (c, v) => c.TaaHistoryWeight = v, min: 0f, max: 0.97f, speed: 0.05f)
                .Tip("History blend (higher=smoother/stabler, more motion blur)")
            .Float("ReflectionProbe", c => c.ReflectionProbe, (c, v) => c.ReflectionProbe = v, min: 0f, max: 2f, speed: 0.05f)
                .Tip("Cubemap reflection of off-screen scene geometry (0=off; baked once)")
            .Float("ReflectionProbeResolution", c => c.ReflectionProbeResolution, (c, v) => c.ReflectionProbeResolution = v, min: 16f, max: 512f, speed: 0.05f)
                .Tip("Probe cubemap face resolution")
            .Bool("Sky", c => c.Sky, (c, v) => c.Sky = v)
            .Color("SkyTop", c => c.SkyTop, (c, v) => c.SkyTop = v)
            .Color("SkyHorizon", c => c.SkyHorizon, (c, v) => c.SkyHorizon = v)
            .Color("SkyGround", c => c.SkyGround, (c, v) => c.SkyGround = v)
            .Bool("Fog", c => c.Fog, (c, v) => c.Fog = v)
            .Color("FogColor", c => c.FogColor, (c, v) => c.FogColor = v)
            .Float("FogDensity", c => c.FogDensity, (c, v) => c.FogDensity = v, min: 0f, max: 0.2f, speed: 0.05f)
            .Bool("Shadows", c => c.Shadows, (c, v) => c.Shadows = v);

        // MaxParticles starts at 1 and reaches 100000, while Burst may be 0. Per the tips, an
        // EmissionRate of 0 means burst-only and Duration applies only when Looping is off, yet
        // neither field is hidden by a ShowIf. Lifetime, start speed and start size are each split
        // into separate Min and Max fields with identical ranges. ShapeRadius, ConeAngle and
        // BoxExtents are all listed regardless of Shape.
        r.Register<ParticleEmitterComponent>("ParticleEmitter", "Particle Emitter")
            .Bool("Playing", c => c.Playing, (c, v) => c.Playing = v)
            .Int("MaxParticles", c => c.MaxParticles, (c, v) => c.MaxParticles = v, min: 1f, max: 100000f)
            .Float("EmissionRate", c => c.EmissionRate, (c, v) => c.EmissionRate = v, min: 0f, max: 2000f, speed: 0.05f)
                .Tip("Particles per second (0 = burst-only)")
            .Bool("Looping", c => c.Looping, (c, v) => c.Looping = v)
            .Float("Duration", c => c.Duration, (c, v) => c.Duration = v, min: 0f, max: 60f, speed: 0.05f)
                .Tip("Emission time when not looping")
            .Int("Burst", c => c.Burst, (c, v) => c.Burst = v, min: 0f, max: 100000f)
                .Tip("Particles spawned once on start (explosions)")
            .Float("LifetimeMin", c => c.LifetimeMin, (c, v) => c.LifetimeMin = v, min: 0.01f, max: 60f, speed: 0.05f)
            .Float("LifetimeMax", c => c.LifetimeMax, (c, v) => c.LifetimeMax = v, min: 0.01f, max: 60f, speed: 0.05f)
            .Enum<ParticleEmitShape>("Shape", c => c.Shape, (c, v) => c.Shape = v)
            .Float("ShapeRadius", c => c.ShapeRadius, (c, v) => c.ShapeRadius = v, min: 0f, max: 20f, speed: 0.05f)
            .Float("ConeAngle", c => c.ConeAngle, (c, v) => c.ConeAngle = v, min: 0f, max: 180f, speed: 0.05f)
                .Tip("Cone shape half-angle (degrees)")
            .Vec3("BoxExtents", c => c.BoxExtents, (c, v) => c.BoxExtents = v, speed: 0.05f)
            .Vec3("Direction", c => c.Direction, (c, v) => c.Direction = v, speed: 0.05f)
                .Tip("Base launch direction (local)")
            .Float("SpeedMin", c => c.SpeedMin, (c, v) => c.SpeedMin = v, min: 0f, max: 100f, speed: 0.05f)
            .Float("SpeedMax", c => c.SpeedMax, (c, v) => c.SpeedMax = v, min: 0f, max: 100f, speed: 0.05f)
            .Float("Spread", c => c.Spread, (c, v) => c.Spread = v, min: 0f, max: 180f, speed: 0.05f)
                .Tip("Launch-direction jitter (degrees)")
            .Vec3("Gravity", c => c.Gravity, (c, v) => c.Gravity = v, speed: 0.05f)
                .Tip("Constant acceleration (up = buoyancy, down = gravity)")
            .Float("Drag", c => c.Drag, (c, v) => c.Drag = v, min: 0f, max: 5f, speed: 0.05f)
            .Float("StartSizeMin", c => c.StartSizeMin, (c, v) => c.StartSizeMin = v, min: 0f, max: 20f, speed: 0.05f)
            .Float("StartSizeMax", c => c.StartSizeMax, (c, v) => c.StartSizeMax = v, min: 0f, max: 20f, speed: 0.05f)
            .Float("EndSizeMultiplier", c => c.EndSizeMultiplier, (c, v) => c.EndSizeMultiplier = v, min: 0f, max: 10f, speed: 0.05f)
                .Tip("Size at death ÷ start (<1 shrinks like fire, >1 grows like smoke)")
            .Color("StartColor", c => c.StartColor, (c, v) => c.StartColor = v)
            .Color("EndColor", c => c.EndColor, (c, v) => c.EndColor = v)
            .Float("Intensity", c => c.Intensity, (c, v) => c.Intensity = v, min: 0f, max: 16f, speed: 0.05f)
                .Tip("HDR colour multiplier (≥1 pushes into bloom)")
            .Float("AngularVelocity", c => c.AngularVelocity, (c, v) => c.AngularVelocity = v, min: -12f, max: 12f, speed: 0.05f)
                .Tip("Billboard spin (rad/s)")
            .Enum<ParticleBlendMode>("Blend", c => c.Blend, (c, v) => c.Blend = v)
                .Tip("Additive = glow (fire/sparks/magic), AlphaBlend = smoke/dust");

        // ModelAsset is flagged as an asset, while Clip is a plain string. Time has a speed but no
        // min or max.
        r.Register<SkinnedMeshRendererComponent>("SkinnedMeshRenderer", "Skinned Mesh Renderer")
            .Str("ModelAsset", c => c.ModelAsset, (c, v) => c.ModelAsset = v, asset: true)
            .Str("Clip", c => c.Clip, (c, v) => c.Clip = v)
            .Float("Time", c => c.Time, (c, v) => c.Time = v, speed: 0.05f)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Width and Height do not assign a property. Their setters call Resize, passing the new
        // value for one dimension and reading the current value of the other back from the
        // component. For example, on a 32 × 16 map, setting Width to 40 calls Resize(40, 16). Both
        // dimensions are bounded 1..1024 with plain int literals.
        r.Register<TileMapComponent>("TileMap", "Tile Map")
            .Int("Width", c => c.Width, (c, v) => c.Resize(v, c.Height), min: 1, max: 1024)
            .Int("Height", c => c.Height, (c, v) => c.Resize(c.Width, v), min: 1, max: 1024)
            .Float("TileSize", c => c.TileSize, (c, v) => c.TileSize = v, min: 0.1f, max: 16f, speed: 0.05f)
            .Float("WallHeight", c => c.WallHeight, (c, v) => c.WallHeight = v, min: 0.1f, max: 16f, speed: 0.05f)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Runs on the same registry right after TileMap has been registered above. Any change it
        // makes to that entry therefore finds the entry already present, and moving the call above
        // the TileMap block would change that order.
        TileMapSerializer.Override(r);

        // Carries only a Color field.
        r.Register<FolderComponent>("Folder", "Folder")
            .Color("Color", c => c.Color, (c, v) => c.Color = v);

        // Axis is a Vec3 with no range, and SpeedDegrees is bounded to ±720.
        r.Register<SpinComponent>("Spin", "Spin (script)")
            .Vec3("Axis", c => c.Axis, (c, v) => c.Axis = v, speed: 0.05f)
            .Float("SpeedDegrees", c => c.SpeedDegrees, (c, v) => c.SpeedDegrees = v, min: -720f, max: 720f, speed: 0.05f);

        // Registers Amplitude and Frequency, both bounded to 0..10.
        r.Register<BobComponent>("Bob", "Bob (script)")
            .Float("Amplitude", c => c.Amplitude, (c, v) => c.Amplitude = v, min: 0f, max: 10f, speed: 0.05f)
            .Float("Frequency", c => c.Frequency, (c, v) => c.Frequency = v, min: 0f, max: 10f, speed: 0.05f);

        // Registers a single unbounded Vec3, Velocity.
        r.Register<MoveComponent>("Move", "Move (script)")
            .Vec3("Velocity", c => c.Velocity, (c, v) => c.Velocity = v, speed: 0.05f);

        // Center is an unbounded Vec3, and SpeedDegrees uses the same ±720 range as Spin.
        r.Register<OrbitComponent>("Orbit", "Orbit (script)")
            .Vec3("Center", c => c.Center, (c, v) => c.Center = v, speed: 0.05f)
            .Float("SpeedDegrees", c => c.SpeedDegrees, (c, v) => c.SpeedDegrees = v, min: -720f, max: 720f, speed: 0.05f);

        // Settings is a struct, so it is described with the Struct kind and a nested builder. The
        // nested setters take the struct by ref and change the copy they are given; the outer
        // setter then writes that whole value back through c.Settings = v. Min, Max and Speed are
        // registered without any min, max or speed arguments.
        r.Register<PulseComponent>("Pulse", "Pulse (script)")
            .Struct("Settings", c => c.Settings, (c, v) => c.Settings = v,
                nested => nested
                    .Float("Min", p => p.Min, (ref p, v) => p.Min = v)
                    .Float("Max", p => p.Max, (ref p, v) => p.Max = v)
                    .Float("Speed", p => p.Speed, (ref p, v) => p.Speed = v));

        // SongAsset is flagged as an asset, and Volume is capped at 2 rather than 1. Bake is a
        // plain toggle whose tip describes pre-rendering.
        r.Register<MusicPlayerComponent>("MusicPlayer", "Music Player")
            .Str("SongAsset", c => c.SongAsset, (c, v) => c.SongAsset = v, asset: true)
                .Tip("A .cqsong music asset")
            .Float("Volume", c => c.Volume, (c, v) => c.Volume = v, min: 0f, max: 2f, speed: 0.05f)
            .Bool("Loop", c => c.Loop, (c, v) => c.Loop = v)
            .Bool("PlayOnStart", c => c.PlayOnStart, (c, v) => c.PlayOnStart = v)
            .Bool("Bake", c => c.Bake, (c, v) => c.Bake = v)
                .Tip("Pre-render to a clip instead of live synthesis");

        // Pitch is limited to 0.25..4, and per its tip 1 is neutral. DopplerLevel runs 0..5, where
        // 0 disables source Doppler. Volume is capped at 2, the same as the music player's.
        r.Register<AudioSourceComponent>("AudioSource", "Audio Source")
            .Str("ClipAsset", c => c.ClipAsset, (c, v) => c.ClipAsset = v, asset: true)
                .Tip("A .wav / .ogg / .cadp sound clip")
            .Float("Volume", c => c.Volume, (c, v) => c.Volume = v, min: 0f, max: 2f, speed: 0.05f)
            .Float("Pitch", c => c.Pitch, (c, v) => c.Pitch = v, min: 0.25f, max: 4f, speed: 0.05f)
               .Tip("Playback-rate multiplier; 1 is neutral")
            .Float("DopplerLevel", c => c.DopplerLevel, (c, v) => c.DopplerLevel = v, min: 0f, max: 5f, speed: 0.05f)
               .Tip("0 disables source Doppler; 1 is physically scaled")
            .Bool("Loop", c => c.Loop, (c, v) => c.Loop = v)
            .Bool("Spatial", c => c.Spatial, (c, v) => c.Spatial = v)
                .Tip("3D-position the voice at this entity")
            .Bool("PlayOnStart", c => c.PlayOnStart, (c, v) => c.PlayOnStart = v);

        // DopplerFactor is limited to 0..1, and per the tip 0 turns Doppler off.
        r.Register<AudioListenerComponent>("AudioListener", "Audio Listener")
            .Float("DopplerFactor", c => c.DopplerFactor, (c, v) => c.DopplerFactor = v, min: 0f, max: 1f, speed: 0.05f)
                .Tip("Global Doppler scale; 0 disables Doppler");

        // Capacity runs 0..256, and the tip gives 0 the meaning of unbounded rather than empty.
        r.Register<InventoryComponent>("Inventory", "Inventory")
            .Int("Capacity", c => c.Capacity, (c, v) => c.Capacity = v, min: 0f, max: 256f)
                .Tip("Max distinct stacks (0 = unbounded)");
        // Registered with no fields, so this component gets an editor entry but nothing to edit
        // here.
        r.Register<CurrencyComponent>("Currency", "Currency");
        // Max and Current share the range 0..10000 but are independent fields, so this
        // registration does not tie Current to Max.
        r.Register<ResourceComponent>("Resource", "Resource")
            .Float("Max", c => c.Max, (c, v) => c.Max = v, min: 0f, max: 10000f, speed: 0.05f)
            .Float("Current", c => c.Current, (c, v) => c.Current = v, min: 0f, max: 10000f, speed: 0.05f)
            .Float("RegenPerSecond", c => c.RegenPerSecond, (c, v) => c.RegenPerSecond = v, min: 0f, max: 1000f, speed: 0.05f);
        // Level starts at 1. BaseXp runs 1 to 1e6, that is 1,000,000. Growth is a float bounded to
        // 0..10000.
        r.Register<ProgressionComponent>("Progression", "Progression")
            .Int("Level", c => c.Level, (c, v) => c.Level = v, min: 1f, max: 999f)
            .Int("BaseXp", c => c.BaseXp, (c, v) => c.BaseXp = v, min: 1f, max: 1e6f)
                .Tip("XP for level 1→2")
            .Float("Growth", c => c.Growth, (c, v) => c.Growth = v, min: 0f, max: 10000f, speed: 0.05f)
                .Tip("Quadratic XP curve growth");
        // Like Currency, Quest is registered with a key and label but no fields.
        r.Register<QuestComponent>("Quest", "Quest");

        // MouthOpenIndex is an int bounded to 0..64, and AmplitudeGain a float bounded to 0..10.
        r.Register<MorphWeightDriver>("MorphWeightDriver", "Morph Weight Driver")
            .Bool("VisemeFromAudio", c => c.VisemeFromAudio, (c, v) => c.VisemeFromAudio = v)
                .Tip("Drive the mouth from a speaking clip's amplitude")
            .Int("MouthOpenIndex", c => c.MouthOpenIndex, (c, v) => c.MouthOpenIndex = v, min: 0f, max: 64f)
                .Tip("Morph-target index used as the 'mouth open' viseme")
            .Float("AmplitudeGain", c => c.AmplitudeGain, (c, v) => c.AmplitudeGain = v, min: 0f, max: 10f, speed: 0.05f);

        // DialogueAsset is flagged as an asset. SubtitleY is a fraction limited to 0..1.
        r.Register<DialoguePlayerComponent>("DialoguePlayer", "Dialogue Player")
            .Str("DialogueAsset", c => c.DialogueAsset, (c, v) => c.DialogueAsset = v, asset: true)
                .Tip("A .cqdialogue conversation asset")
            .Bool("PlayOnStart", c => c.PlayOnStart, (c, v) => c.PlayOnStart = v)
            .Float("SubtitleY", c => c.SubtitleY, (c, v) => c.SubtitleY = v, min: 0f, max: 1f, speed: 0.05f)
                .Tip("Subtitle baseline (fraction of view height)");

        // CameraTarget uses the EntityRef kind, so the field holds a reference to another entity
        // rather than a string or number. Speed runs 0..4.
        r.Register<CinematicSequenceComponent>("CinematicSequence", "Cinematic Sequence")
            .Str("SequenceAsset", c => c.SequenceAsset, (c, v) => c.SequenceAsset = v, asset: true)
                .Tip("A .cqseq cinematic asset")
            .Bool("PlayOnStart", c => c.PlayOnStart, (c, v) => c.PlayOnStart = v)
            .Bool("Loop", c => c.Loop, (c, v) => c.Loop = v)
            .Float("Speed", c => c.Speed, (c, v) => c.Speed = v, min: 0f, max: 4f, speed: 0.05f)
            .EntityRef("CameraTarget", c => c.CameraTarget, (c, v) => c.CameraTarget = v)
                .Tip("Camera entity the Camera track drives");

        // Resolution is capped at 255 with the tip "16-bit-index capped". If each side holds
        // Resolution points, the cap gives 255 × 255 = 65,025 points, within the 65,536 values a
        // 16-bit index can address. Seed and Octaves are ints, with Octaves bounded to 1..8.
        r.Register<TerrainComponent>("Terrain", "Terrain")
            .Float("Size", c => c.Size, (c, v) => c.Size = v, min: 8f, max: 4096f, speed: 0.05f)
            .Int("Resolution", c => c.Resolution, (c, v) => c.Resolution = v, min: 2f, max: 255f)
                .Tip("Grid res per side (16-bit-index capped)")
            .Float("HeightScale", c => c.HeightScale, (c, v) => c.HeightScale = v, min: 0f, max: 512f, speed: 0.05f)
            .Int("Seed", c => c.Seed, (c, v) => c.Seed = v, min: 0f, max: 100000f)
            .Int("Octaves", c => c.Octaves, (c, v) => c.Octaves = v, min: 1f, max: 8f)
            .Str("HeightmapAsset", c => c.HeightmapAsset, (c, v) => c.HeightmapAsset = v, asset: true)
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Float("Roughness", c => c.Roughness, (c, v) => c.Roughness = v, min: 0f, max: 1f, speed: 0.05f)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Density is an int bounded to 0..50000, Area is bounded to 1..1024, and Seed uses the
        // same 0..100000 range as the terrain's.
        r.Register<GrassComponent>("Grass", "Grass")
            .Float("Area", c => c.Area, (c, v) => c.Area = v, min: 1f, max: 1024f, speed: 0.05f)
            .Int("Density", c => c.Density, (c, v) => c.Density = v, min: 0f, max: 50000f)
            .Float("BladeHeight", c => c.BladeHeight, (c, v) => c.BladeHeight = v, min: 0.1f, max: 8f, speed: 0.05f)
            .Int("Seed", c => c.Seed, (c, v) => c.Seed = v, min: 0f, max: 100000f)
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Size uses the same 8..4096 range as the terrain's Size.
        r.Register<WaterComponent>("Water", "Water")
            .Float("Size", c => c.Size, (c, v) => c.Size = v, min: 8f, max: 4096f, speed: 0.05f)
            .Float("WaveAmplitude", c => c.WaveAmplitude, (c, v) => c.WaveAmplitude = v, min: 0f, max: 4f, speed: 0.05f)
            .Float("WaveSpeed", c => c.WaveSpeed, (c, v) => c.WaveSpeed = v, min: 0f, max: 8f, speed: 0.05f)
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // This is the last registration. WindDirection is an unbounded Vec3, and SkyCubemap
        // carries its tip on the same line.
        r.Register<EnvironmentComponent>("Environment", "Environment")
            .Vec3("WindDirection", c => c.WindDirection, (c, v) => c.WindDirection = v, speed: 0.05f)
            .Float("WindStrength", c => c.WindStrength, (c, v) => c.WindStrength = v, min: 0f, max: 10f, speed: 0.05f)
            .Bool("SkyCubemap", c => c.SkyCubemap, (c, v) => c.SkyCubemap = v).Tip("Capture a sky cubemap for reflections");
    }
}
