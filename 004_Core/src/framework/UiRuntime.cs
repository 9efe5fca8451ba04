/*
 * Rebuilds a flat, back-to-front list of UI nodes from the world's active canvases on every
 * routing or draw pass. It then uses that list to route wheel, scrollbar, drag-scroll, mouse,
 * touch, keyboard and gamepad input into button and scroll-view components, to publish click
 * events on the world's event bus, and to emit HUD draw commands. Layout runs on an explicit
 * stack: layout groups assign child slots and scroll views offset their children. Captures and
 * focus outlive a rebuild, so they store generation counters and are revalidated against the fresh
 * node list each frame. An active modal canvas restricts input and accessibility to itself.
 */
using Lornera.Engine.Core;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Framework;

/// <summary>
/// The per-frame lists (canvases, nodes, scroll regions, accessibility snapshot, layout scratch
/// buffers) are cleared and refilled on each build. The capture, focus and latch fields persist
/// across frames and must be rechecked before use.
/// </summary>
internal sealed class UiRuntime
{
    /// <summary>
    /// Upper bound for every coordinate, length, content size and scale. Values are clamped to it,
    /// and positions also to its negative, so authored extremes or overflowing sums never reach the
    /// HUD as infinities.
    /// </summary>
    private const float CoordinateLimit = 1.6777216E7f;
    private readonly World _world;
    /// <summary>
    /// Active, visible canvases sorted ascending by SortingOrder, then RegistrationOrder. Later
    /// canvases draw over earlier ones and are searched first when the modal canvas is picked.
    /// </summary>
    private readonly List<UiCanvasComponent> _canvases = new(4);
    /// <summary>
    /// Nodes in draw order: each canvas root, then its subtree in depth-first pre-order, with
    /// canvases back to front. Hit testing and capture lookup therefore scan from the end to find
    /// the topmost node first.
    /// </summary>
    private readonly List<UiNode> _nodes = new(32);
    private readonly List<UiAccessibilityNode> _accessibilityNodes = new(16);
    /// <summary>
    /// Entities already emitted into the current snapshot. Ancestors precede descendants in _nodes,
    /// so a child's nearest emitted ancestor is always found here.
    /// </summary>
    private readonly HashSet<Entity> _accessibilityEntities = new();
    /// <summary>
    /// Work stack that replaces recursion in BuildCanvas. Children are pushed last-to-first so they
    /// pop in their hierarchy order.
    /// </summary>
    private readonly List<LayoutEntry> _layoutStack = new(32);
    /// <summary>
    /// Scratch buffers shared by PushChildren and ResolveFlexibleLayout. Each PushChildren call
    /// must read its slots before returning, because the next call for another parent overwrites
    /// them.
    /// </summary>
    private readonly List<Entity> _layoutChildren = new(16);
    private readonly List<UiRect> _layoutSlots = new(16);
    private readonly List<LayoutMetric> _layoutMetrics = new(16);
    private readonly List<LayoutLine> _layoutLines = new(8);
    /// <summary>
    /// Scroll views found during the current build, in build order. Searches run from the end, so
    /// the innermost or topmost region under a point wins.
    /// </summary>
    private readonly List<ScrollRegion> _scrollRegions = new(8);
    /// <summary>
    /// Touch button captures keyed by touch id. Removal swaps with the last entry, so list order
    /// carries no meaning.
    /// </summary>
    private readonly List<TouchCapture> _touchCaptures = new(4);
    private readonly List<ScrollDragCapture> _touchScrollCaptures = new(4);
    private readonly List<ScrollbarCapture> _touchScrollbarCaptures = new(4);
    /// <summary>
    /// Scroll views moved this frame by arrows, paging, thumb drag or content drag. The list is
    /// cleared at the start of RouteInput, and IsScrollCaptured checks it so inertia does not fight
    /// direct input.
    /// </summary>
    private readonly List<UiScrollViewComponent> _draggedScrolls = new(4);
    /// <summary>
    /// One latch per gamepad slot for the analog-stick focus hysteresis. Slots at index 4 or above
    /// never produce analog focus moves.
    /// </summary>
    private readonly FocusDirection?[] _analogDirectionLatches = new FocusDirection?[4];
    /// <summary>
    /// Button held by the left mouse button since its press. _mouseCaptureCanceled records that the
    /// pointer left that button, which suppresses the click on release.
    /// </summary>
    private CaptureTarget? _mouseCapture;
    private bool _mouseCaptureCanceled;
    /// <summary>
    /// The pending or active content drag started by the mouse, and the active scrollbar thumb,
    /// arrow or track press. At most one of each exists at a time.
    /// </summary>
    private ScrollDragCapture? _mouseScrollCapture;
    private ScrollbarCapture? _mouseScrollbarCapture;
    /// <summary>
    /// Focused button with the generations seen when focus was set. It is revalidated with
    /// TryFindCapture before keyboard and gamepad routing use it.
    /// </summary>
    private CaptureTarget? _focus;
    /// <summary>
    /// Topmost input-receiving modal canvas from the latest build, or null. While it is set, only
    /// this canvas is input-eligible or present in the accessibility snapshot.
    /// </summary>
    private UiCanvasComponent? _activeModalCanvas;

    public UiRuntime(World world)
    {
        _world = world;
    }

    /// <summary>
    /// Snapshot from the most recent Draw. It is empty before the first Draw, and RouteInput does
    /// not update it.
    /// </summary>
    public IReadOnlyList<UiAccessibilityNode> AccessibilityNodes => _accessibilityNodes;

    /// <summary>
    /// Activates a button picked from the accessibility snapshot by entity id. The button must
    /// still be activatable in the current node list. Focus moves to it only when it is focusable.
    /// The click is published at the centre of its rect with pointer id -1: a rect at (10, 20)
    /// sized 100 by 40 reports (60, 40).
    /// </summary>
    public bool TryActivateAccessibility(Guid entityId)
    {
        if (!TryFindAccessibilityButton(entityId, false, out UiNode node))
        {
            return false;
        }

        if (node.Button!.Focusable)
        {
            SetFocus(node);
        }

        Vector2 center = new(node.Rect.X + node.Rect.Width * 0.5f, node.Rect.Y + node.Rect.Height * 0.5f);
        PublishClick(node.Button, UiClickSource.Accessibility, -1, center);
        return true;
    }

    /// <summary>
    /// Like TryActivateAccessibility but only moves focus; both the snapshot entry and the live
    /// node must be focusable, and no click is published.
    /// </summary>
    public bool TryFocusAccessibility(Guid entityId)
    {
        if (!TryFindAccessibilityButton(entityId, true, out UiNode node))
        {
            return false;
        }

        SetFocus(node);
        return true;
    }

    /// <summary>
    /// Two-stage lookup. First the snapshot entry must be an enabled, activatable Button, and
    /// focusable when requested. Then the live node for that entity is taken from _nodes. The
    /// snapshot can be older than _nodes, since RouteInput rebuilds nodes without refreshing it, so
    /// eligibility is checked again on the live node.
    /// </summary>
    private bool TryFindAccessibilityButton(Guid entityId, bool requireFocusable, out UiNode result)
    {
        result = default;
        Entity? target = null;
        for (int index = 0; index < _accessibilityNodes.Count; index++)
        {
            UiAccessibilityNode node = _accessibilityNodes[index];
            if (node.Entity.Id == entityId &&
                node.Role == UiAccessibilityRole.Button &&
                node.CanActivate &&
                !node.Disabled &&
                (!requireFocusable || node.Focusable))
            {
                target = node.Entity;
                break;
            }
        }

        // Hidden is read again from the live hierarchy, since it may have been set after the
        // snapshot was taken.
        if (target is null || IsAccessibilityHidden(target))
        {
            return false;
        }

        // Scanning from the end picks the topmost node when one entity has several; nodes outside
        // an active modal canvas are passed over.
        for (int index = _nodes.Count - 1; index >= 0; index--)
        {
            UiNode node = _nodes[index];
            bool candidate = requireFocusable ? IsFocusableNode(node) : IsAccessibilityActivatableNode(node);
            if (node.Entity != target || !candidate ||
                _activeModalCanvas is not null && node.Canvas != _activeModalCanvas)
            {
                continue;
            }

            result = node;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs one input frame, and the step order sets priority: wheel, scrollbar press, content
    /// drag, plain mouse buttons, touches, focus keys, gamepads, modal blocking, then inertia. Each
    /// step that moves a scroll offset rebuilds the layout, so the next step hit-tests the moved
    /// content.
    /// </summary>
    public void RouteInput(in RenderContext context)
    {
        InputState? input = context.RawInput;
        // With no input state, all pointer and touch captures are dropped, so no button is left
        // pressed or hovered; focus is kept.
        if (input is null)
        {
            CancelAllCaptures();
            return;
        }
        input.BeginRoutingFrame();
        // Layout is rebuilt before routing so hit tests see this frame's surface size and
        // component values.
        Build(context.SurfaceWidth, context.SurfaceHeight);
        _draggedScrolls.Clear();
        // Hover and press flags are cleared first. Only the routing below sets them again, so a
        // button the pointer left returns to its normal look.
        ResetVisibleButtonState();
        if (RouteScroll(input))
        {
            Build(context.SurfaceWidth, context.SurfaceHeight);
        }
        // Scrollbar capture and content drag return true when they own the left button this frame,
        // and plain button routing is then skipped. A drag that has not passed its threshold
        // returns false, so the button under the pointer still receives the press.
        if (!RouteMouseScrollbar(input, context.SurfaceWidth, context.SurfaceHeight))
        {
            if (!RouteMouseScroll(input, context.SurfaceWidth, context.SurfaceHeight, context.FrameSeconds))
            {
                RouteMouse(input);
            }
        }
        // Touches are routed independently of the mouse every frame, even when a mouse scroll owns
        // the pointer.
        RouteTouches(input, context.SurfaceWidth, context.SurfaceHeight, context.FrameSeconds);
        RouteKeyboard(input);
        RouteGamepads(input);
        // Runs after every handler, so the UI routes first and a modal canvas then swallows what
        // remains.
        BlockModalBackdropInput(input);
        // The layout is rebuilt only when inertia moved a view, so node rects match the new
        // offsets.
        if (AdvanceInertia(context.FrameSeconds))
        {
            Build(context.SurfaceWidth, context.SurfaceHeight);
        }
    }

    /// <summary>
    /// Rebuilds layout and the accessibility snapshot, then emits commands node by node in _nodes
    /// order, so later nodes paint over earlier ones. Within one node the layers go panel, button
    /// background, image, text and scrollbar overlay.
    /// </summary>
    public void Draw(in RenderContext context, Hud2D hud)
    {
        Build(context.SurfaceWidth, context.SurfaceHeight);
        BuildAccessibilitySnapshot();
        for (int index = 0; index < _nodes.Count; index++)
        {
            UiNode node = _nodes[index];
            // Only the part inside the canvas rect is drawn; nodes with no visible area emit
            // nothing.
            UiRect visible = node.Rect.Intersect(node.Canvas.ResolvedRect);
            if (visible.Width <= 0f || visible.Height <= 0f)
            {
                continue;
            }
            // The optional clip is cut to the canvas rect too. When there is no clip, both lifted
            // comparisons on the null value are false, so unclipped nodes are not skipped here.
            UiRect? clip = node.ClipRect?.Intersect(node.Canvas.ResolvedRect);
            if (clip?.Width <= 0f || clip?.Height <= 0f)
            {
                continue;
            }

            if (node.Panel is { ActiveInHierarchy: true, Visible: true })
            {
                // The theme colour replaces the panel's own colour only when the panel opts in and
                // the inherited theme is still active.
                AddHud(hud, HudCommand.Rect(visible.X, visible.Y, visible.Width, visible.Height,
                    node.Panel.UseTheme && node.Theme?.ActiveInHierarchy == true ? node.Theme.PanelColor : node.Panel.Color), clip);
            }
            if (node.Button is { ActiveInHierarchy: true, Visible: true } button && button.DrawBackground)
            {
                UiThemeComponent? theme = button.UseTheme ? node.Theme : null;
                // State priority is disabled, pressed, hovered, focused, then normal, so a pressed
                // button that also has focus shows the pressed colour. Each theme colour falls
                // back to the button's own colour only when no theme applies.
                Color color = !button.Interactable
                    ? theme?.ButtonDisabledColor ?? button.DisabledColor
                    : button.IsPressed
                        ? theme?.ButtonPressedColor ?? button.PressedColor
                        : button.IsHovered
                            ? theme?.ButtonHoverColor ?? button.HoverColor
                            : button.IsFocused
                                ? theme?.ButtonFocusedColor ?? button.FocusedColor
                                : theme?.ButtonNormalColor ?? button.NormalColor;
                AddHud(hud, HudCommand.Rect(visible.X, visible.Y, visible.Width, visible.Height, color), clip);
            }
            // Blank texture names and names longer than 1024 characters are skipped. The name is
            // trimmed before drawing, and IntrinsicPreferred trims it the same way when measuring.
            if (node.Image is { ActiveInHierarchy: true, Visible: true } image &&
                !string.IsNullOrWhiteSpace(image.TextureAsset) &&
                image.TextureAsset.Length <= 1024)
            {
                // Nine-slice borders are forced into 0 to 16384, with non-finite values read as 0,
                // before being passed along with the canvas scale.
                float left = Math.Clamp(Finite(image.BorderLeft, 0f), 0f, 16384f);
                float top = Math.Clamp(Finite(image.BorderTop, 0f), 0f, 16384f);
                float right = Math.Clamp(Finite(image.BorderRight, 0f), 0f, 16384f);
                float bottom = Math.Clamp(Finite(image.BorderBottom, 0f), 0f, 16384f);
                AddHud(hud, HudCommand.Image(image.TextureAsset.Trim(), visible.X, visible.Y, visible.Width, visible.Height,
                    image.UseTheme && node.Theme?.ActiveInHierarchy == true ? node.Theme.ImageTint : image.Tint,
                    image.PreserveAspect, left, top, right, bottom, node.Canvas.ResolvedScale), clip);
            }
            if (node.Text is { ActiveInHierarchy: true, Visible: true } text)
            {
                string value = text.Text ?? string.Empty;
                if (value.Length > 0)
                {
                    // Text height is authored in canvas units, then scaled and capped by the
                    // visible height. PixelHeight 20 at scale 1.5 gives 30, which is cut to 24
                    // when only 24 pixels of the node are visible.
                    float pixelHeight = Finite(text.PixelHeight, 0f) * node.Canvas.ResolvedScale;
                    pixelHeight = Math.Clamp(pixelHeight, 0f, MathF.Min(CoordinateLimit, visible.Height));
                    // Out-of-range enum values fall back to defaults: no wrap, ellipsis overflow
                    // and top alignment.
                    TextWrapMode wrap = Enum.IsDefined(text.Wrap) ? text.Wrap : TextWrapMode.None;
                    TextOverflowMode overflow = Enum.IsDefined(text.Overflow) ? text.Overflow : TextOverflowMode.Ellipsis;
                    TextVerticalAlignment vertical = Enum.IsDefined(text.VerticalAlignment) ? text.VerticalAlignment : TextVerticalAlignment.Top;
                    // MaxLines is forced into 0 to 4096 before it reaches the HUD.
                    int maxLines = Math.Clamp(text.MaxLines, 0, 4096);
                    AddHud(hud, HudCommand.LabelInRect(value, visible.X, visible.Y, visible.Width, visible.Height,
                        pixelHeight, text.UseTheme && node.Theme?.ActiveInHierarchy == true ? node.Theme.TextColor : text.Color,
                        text.Alignment, vertical, wrap, overflow, maxLines), clip);
                }
            }
            // Overlay nodes carry only the scroll component. BuildCanvas places them after the
            // view's whole subtree, so scrollbars paint above the content.
            if (node.ScrollOverlay is { ActiveInHierarchy: true } scroll)
            {
                DrawScrollbars(hud, node.Canvas, scroll, node.Theme, visible, clip);
            }
        }
    }

    /// <summary>
    /// Rebuilds the accessibility tree from _nodes. It leaves out overlay nodes, nodes outside an
    /// active modal canvas, hidden subtrees, nodes with no visible area, and text nodes that only
    /// label their parent button. Each emitted node links to its nearest emitted ancestor, which
    /// works because ancestors come earlier in _nodes.
    /// </summary>
    private void BuildAccessibilitySnapshot()
    {
        _accessibilityNodes.Clear();
        _accessibilityEntities.Clear();
        for (int index = 0; index < _nodes.Count; index++)
        {
            UiNode node = _nodes[index];
            if (node.ScrollOverlay is not null ||
                (_activeModalCanvas is not null && node.Canvas != _activeModalCanvas) ||
                IsAccessibilityHidden(node.Entity))
            {
                continue;
            }

            UiRect visible = node.Rect.Intersect(node.Canvas.ResolvedRect);
            if (node.ClipRect is { } clip)
            {
                visible = visible.Intersect(clip);
            }
            // A qualifying button label is skipped because AutomaticLabel gives the same text to
            // the parent button, which would otherwise be announced twice.
            if (visible.Width <= 0f || visible.Height <= 0f || IsAutomaticButtonLabelNode(node))
            {
                continue;
            }

            UiAccessibilityComponent? authored = node.Accessibility;
            // Only the modal canvas's own root entity becomes the dialog root; its descendants
            // keep their own roles.
            bool activeModalRoot = _activeModalCanvas is not null && node.Canvas == _activeModalCanvas && node.Entity == _activeModalCanvas.Entity;
            UiAccessibilityRole role = ResolveAccessibilityRole(node, authored, activeModalRoot);
            // Auto means no role could be inferred, and such nodes are not exposed.
            if (role == UiAccessibilityRole.Auto)
            {
                continue;
            }

            // The authored label wins when present and bounded. Otherwise the label comes from the
            // node's text, a child's text or the entity name.
            string label = BoundedSemantic(authored?.Label) ?? AutomaticLabel(node);
            string hint = BoundedSemantic(authored?.Hint) ?? string.Empty;
            string value = BoundedSemantic(authored?.Value) ?? string.Empty;
            // Undefined live-region values read as Off.
            UiAccessibilityLiveRegion live = authored is not null && Enum.IsDefined(authored.LiveRegion)
                ? authored.LiveRegion
                : UiAccessibilityLiveRegion.Off;
            UiButtonComponent? button = node.Button;
            bool registeredButton = button is { ActiveInHierarchy: true, Visible: true };
            // Actionable requires a live, visible button that passes the same checks as hit
            // testing. A Button role without that is reported as disabled, including an authored
            // Button role on an entity with no button.
            bool actionable = role == UiAccessibilityRole.Button && registeredButton && IsAccessibilityActivatableNode(node);
            bool disabled = role == UiAccessibilityRole.Button && !actionable;
            Entity? parent = null;
            // Walks real ancestors and stops at the first one already emitted; if none was
            // emitted, the node is a root of the snapshot.
            for (Entity? cursor = node.Entity.Parent; cursor is not null; cursor = cursor.Parent)
            {
                if (_accessibilityEntities.Contains(cursor))
                {
                    parent = cursor;
                    break;
                }
            }
            // Focusable and focused are reported only for actionable buttons, so a disabled button
            // never claims focus.
            _accessibilityNodes.Add(new UiAccessibilityNode(node.Entity, role, label, hint, value, visible,
                actionable && button!.Focusable, actionable && button!.IsFocused, disabled, live, parent,
                activeModalRoot, actionable));
            _accessibilityEntities.Add(node.Entity);
        }
    }

    /// <summary>
    /// True when this node is the text that AutomaticLabel would use for its parent button. The
    /// node must show text and have no active accessibility component of its own. The parent must
    /// have a visible button but no visible text or authored label. The node must be the first
    /// child whose text is non-blank.
    /// </summary>
    private static bool IsAutomaticButtonLabelNode(UiNode node)
    {
        if (node.Text is null || !node.Text.ActiveInHierarchy || !node.Text.Visible ||
            node.Accessibility is not null && node.Accessibility.ActiveInHierarchy)
        {
            return false;
        }

        Entity? parent = node.Entity.Parent;
        if (parent?.Get<UiButtonComponent>() is not { ActiveInHierarchy: true, Visible: true } ||
            parent.Get<UiTextComponent>() is { ActiveInHierarchy: true, Visible: true } ||
            BoundedSemantic(parent.Get<UiAccessibilityComponent>()?.Label) is not null)
        {
            return false;
        }

        IReadOnlyList<Entity> siblings = parent.Children;
        for (int index = 0; index < siblings.Count; index++)
        {
            if (siblings[index].Get<UiTextComponent>() is { ActiveInHierarchy: true, Visible: true } labelText &&
                BoundedSemantic(labelText.Text) is not null)
            {
                // Only the first labelled sibling matches; a later text sibling stays in the
                // snapshot as its own Text node.
                return ReferenceEquals(siblings[index], node.Entity);
            }
        }
        return false;
    }

    /// <summary>
    /// Roles resolve in fixed priority: modal root as Dialog, live button as Button, then an
    /// authored, defined, non-Auto role, then text, image, scroll view and modal canvas. A node
    /// with only an active accessibility component becomes Group; anything else stays Auto and is
    /// dropped.
    /// </summary>
    private static UiAccessibilityRole ResolveAccessibilityRole(UiNode node, UiAccessibilityComponent? authored, bool activeModalRoot)
    {
        if (activeModalRoot)
        {
            return UiAccessibilityRole.Dialog;
        }
        // A registered button is essential activatable control state. Display
        // metadata may refine presentation only when its closed role is useful.
        if (node.Button is { ActiveInHierarchy: true, Visible: true })
        {
            return UiAccessibilityRole.Button;
        }
        if (authored is { ActiveInHierarchy: true } &&
            Enum.IsDefined(authored.Role) &&
            authored.Role != UiAccessibilityRole.Auto)
        {
            return authored.Role;
        }
        if (node.Text is { ActiveInHierarchy: true, Visible: true })
        {
            return UiAccessibilityRole.Text;
        }
        if (node.Image is { ActiveInHierarchy: true, Visible: true })
        {
            return UiAccessibilityRole.Image;
        }
        if (node.Entity.Get<UiScrollViewComponent>() is { ActiveInHierarchy: true })
        {
            return UiAccessibilityRole.ScrollView;
        }
        if (node.Entity.Get<UiCanvasComponent>() is { ActiveInHierarchy: true, Modal: true })
        {
            return UiAccessibilityRole.Dialog;
        }
        return authored is { ActiveInHierarchy: true } ? UiAccessibilityRole.Group : UiAccessibilityRole.Auto;
    }

    /// <summary>
    /// Label fallback order is own visible text, then the first visible child text, then the entity
    /// name, then empty. Each source is accepted only through BoundedSemantic.
    /// </summary>
    private static string AutomaticLabel(UiNode node)
    {
        if (node.Text is { ActiveInHierarchy: true, Visible: true } text &&
            BoundedSemantic(text.Text) is { } ownText)
        {
            return ownText;
        }
        IReadOnlyList<Entity> children = node.Entity.Children;
        for (int index = 0; index < children.Count; index++)
        {
            if (children[index].Get<UiTextComponent>() is { ActiveInHierarchy: true, Visible: true } childText &&
                BoundedSemantic(childText.Text) is { } childLabel)
            {
                return childLabel;
            }
        }
        return BoundedSemantic(node.Entity.Name) ?? string.Empty;
    }

    /// <summary>
    /// Returns null for null, whitespace-only or over-long strings, so callers can chain fallbacks
    /// with ??.
    /// </summary>
    private static string? BoundedSemantic(string? value) => string.IsNullOrWhiteSpace(value) || value.Length > 1024 ? null : value;

    /// <summary>
    /// Checks the entity itself and every ancestor; any active accessibility component marked
    /// Hidden hides the whole subtree.
    /// </summary>
    private static bool IsAccessibilityHidden(Entity entity)
    {
        for (Entity? cursor = entity; cursor is not null; cursor = cursor.Parent)
        {
            if (cursor.Get<UiAccessibilityComponent>() is { ActiveInHierarchy: true, Hidden: true })
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Sends a command to the clipped or the unclipped HUD path, depending on whether a clip
    /// exists.
    /// </summary>
    private static void AddHud(Hud2D hud, HudCommand command, UiRect? clip)
    {
        if (clip is { } value)
        {
            hud.AddClipped(command, in value);
        }
        else
        {
            hud.Add(command);
        }
    }
    /// <summary>
    /// Draws arrows first, then the track, then the thumb, so the thumb sits on the track. Arrows
    /// reuse the thumb colour. Track and thumb colours come from the theme only when the view opts
    /// in and the theme is active.
    /// </summary>
    private static void DrawScrollbars(Hud2D hud, UiCanvasComponent canvas, UiScrollViewComponent scroll, UiThemeComponent? theme, UiRect rect, UiRect? clip)
    {
        if (!TryGetScrollbarGeometry(canvas, scroll, rect, out var geometry))
        {
            return;
        }
        Color track = scroll.UseTheme && theme?.ActiveInHierarchy == true ? theme.ScrollbarTrackColor : scroll.ScrollbarTrackColor;
        Color thumb = scroll.UseTheme && theme?.ActiveInHierarchy == true ? theme.ScrollbarThumbColor : scroll.ScrollbarThumbColor;
        if (geometry.Vertical)
        {
            UiRect vertical = geometry.VerticalTrack;
            UiRect verticalThumb = geometry.VerticalThumb;
            if (scroll.ShowScrollbarArrows && geometry.VerticalDecrease.Height > 0f)
            {
                UiRect decrease = geometry.VerticalDecrease;
                UiRect increase = geometry.VerticalIncrease;
                AddHud(hud, HudCommand.Rect(decrease.X, decrease.Y, decrease.Width, decrease.Height, thumb), clip);
                AddHud(hud, HudCommand.Rect(increase.X, increase.Y, increase.Width, increase.Height, thumb), clip);
            }
            AddHud(hud, HudCommand.Rect(vertical.X, vertical.Y, vertical.Width, vertical.Height, track), clip);
            AddHud(hud, HudCommand.Rect(verticalThumb.X, verticalThumb.Y, verticalThumb.Width, verticalThumb.Height, thumb), clip);
        }
        if (geometry.Horizontal)
        {
            UiRect horizontal = geometry.HorizontalTrack;
            UiRect horizontalThumb = geometry.HorizontalThumb;
            if (scroll.ShowScrollbarArrows && geometry.HorizontalDecrease.Width > 0f)
            {
                UiRect decrease = geometry.HorizontalDecrease;
                UiRect increase = geometry.HorizontalIncrease;
                AddHud(hud, HudCommand.Rect(decrease.X, decrease.Y, decrease.Width, decrease.Height, thumb), clip);
                AddHud(hud, HudCommand.Rect(increase.X, increase.Y, increase.Width, increase.Height, thumb), clip);
            }
            AddHud(hud, HudCommand.Rect(horizontal.X, horizontal.Y, horizontal.Width, horizontal.Height, track), clip);
            AddHud(hud, HudCommand.Rect(horizontalThumb.X, horizontalThumb.Y, horizontalThumb.Width, horizontalThumb.Height, thumb), clip);
        }
    }
    /// <summary>
    /// Computes scrollbar rects in screen pixels, while viewport and content sizes are compared in
    /// content units (pixel size divided by scale). Example, vertical bar only: rect 300 by 200 at
    /// the origin, scale 1, content height 800, thickness 10, arrows on. That gives a 200-pixel
    /// track, arrows of 10 each, usable length 180, thumb 180 × 200 / 800 = 45 and maxY 600.
    /// ScrollY 300 puts the thumb 300 / 600 × 135 = 67.5 below the up arrow.
    /// </summary>
    private static bool TryGetScrollbarGeometry(UiCanvasComponent canvas, UiScrollViewComponent scroll, UiRect rect, out ScrollbarGeometry geometry)
    {
        float scale = canvas.ResolvedScale;
        // A zero or non-finite scale, or an empty rect, yields no scrollbars.
        if (scale <= 0f || !float.IsFinite(scale) || rect.Width <= 0f || rect.Height <= 0f)
        {
            geometry = default;
            return false;
        }
        float viewportWidth = rect.Width / scale;
        float viewportHeight = rect.Height / scale;
        float contentWidth = MathF.Max(0f, Finite(scroll.ContentWidth, 0f));
        float contentHeight = MathF.Max(0f, Finite(scroll.ContentHeight, 0f));
        // A bar is needed only when it is shown, its axis scrolls, and the content is larger than
        // the viewport on that axis.
        bool needsHorizontal = scroll.ShowHorizontalScrollbar && scroll.Horizontal && contentWidth > viewportWidth;
        bool needsVertical = scroll.ShowVerticalScrollbar && scroll.Vertical && contentHeight > viewportHeight;
        if (!needsHorizontal && !needsVertical)
        {
            geometry = default;
            return false;
        }
        // Thickness keeps its physical scale unit; a stale non-finite or
        // negative public field cannot move or resize the authoritative rail.
        float thickness = Math.Clamp(ScaledLength(scroll.ScrollbarThickness, scale), 1f, MathF.Max(1f, MathF.Min(rect.Width, rect.Height)));
        // The minimum thumb length is scaled the same way and later capped by the usable track
        // length.
        float minThumb = ScaledLength(scroll.ScrollbarMinThumbSize, scale);
        UiRect verticalTrack = default, verticalThumb = default, verticalDecrease = default, verticalIncrease = default;
        UiRect horizontalTrack = default, horizontalThumb = default, horizontalDecrease = default, horizontalIncrease = default;
        float maxX = MathF.Max(0f, contentWidth - viewportWidth);
        float maxY = MathF.Max(0f, contentHeight - viewportHeight);
        if (needsVertical)
        {
            // The vertical bar stops short of the bottom when a horizontal bar is also wanted,
            // leaving the bottom-right corner to neither bar.
            float trackHeight = MathF.Max(0f, rect.Height - (needsHorizontal ? thickness : 0f));
            // Arrows appear only when the track is longer than two thicknesses, and each arrow is
            // one thickness long. If no usable length remains, the bar is dropped, and the
            // horizontal pass sees that through needsVertical.
            float arrowHeight = scroll.ShowScrollbarArrows && trackHeight > thickness * 2f ? thickness : 0f;
            float usableHeight = MathF.Max(0f, trackHeight - arrowHeight * 2f);
            if (usableHeight <= 0f)
            {
                needsVertical = false;
            }
            else
            {
                verticalDecrease = new UiRect(rect.Right - thickness, rect.Y, thickness, arrowHeight);
                verticalIncrease = new UiRect(rect.Right - thickness, rect.Y + trackHeight - arrowHeight, thickness, arrowHeight);
                verticalTrack = new UiRect(rect.Right - thickness, rect.Y + arrowHeight, thickness, usableHeight);
                // Thumb length is proportional to the visible fraction of the content, clamped
                // between the minimum thumb size and the usable track length.
                float thumbHeight = Math.Clamp(usableHeight * viewportHeight / contentHeight, MathF.Min(minThumb, usableHeight), usableHeight);
                // The thumb offset maps ScrollY linearly from 0..maxY onto the free travel of the
                // track.
                float thumbY = maxY > 0f ? Math.Clamp(Finite(scroll.ScrollY, 0f), 0f, maxY) / maxY * (usableHeight - thumbHeight) : 0f;
                verticalThumb = new UiRect(verticalTrack.X, verticalTrack.Y + thumbY, thickness, thumbHeight);
            }
        }
        // Mirrors the vertical pass along the bottom edge, using the vertical decision after the
        // vertical room check.
        if (needsHorizontal)
        {
            float trackWidth = MathF.Max(0f, rect.Width - (needsVertical ? thickness : 0f));
            float arrowWidth = scroll.ShowScrollbarArrows && trackWidth > thickness * 2f ? thickness : 0f;
            float usableWidth = MathF.Max(0f, trackWidth - arrowWidth * 2f);
            if (usableWidth <= 0f)
            {
                needsHorizontal = false;
            }
            else
            {
                horizontalDecrease = new UiRect(rect.X, rect.Bottom - thickness, arrowWidth, thickness);
                horizontalIncrease = new UiRect(rect.X + trackWidth - arrowWidth, rect.Bottom - thickness, arrowWidth, thickness);
                horizontalTrack = new UiRect(rect.X + arrowWidth, rect.Bottom - thickness, usableWidth, thickness);
                float thumbWidth = Math.Clamp(usableWidth * viewportWidth / contentWidth, MathF.Min(minThumb, usableWidth), usableWidth);
                float thumbX = maxX > 0f ? Math.Clamp(Finite(scroll.ScrollX, 0f), 0f, maxX) / maxX * (usableWidth - thumbWidth) : 0f;
                horizontalThumb = new UiRect(horizontalTrack.X + thumbX, horizontalTrack.Y, thumbWidth, thickness);
            }
        }
        geometry = new ScrollbarGeometry(needsHorizontal, needsVertical, horizontalTrack, horizontalThumb,
            horizontalDecrease, horizontalIncrease, verticalTrack, verticalThumb, verticalDecrease, verticalIncrease, maxX, maxY);
        return needsHorizontal || needsVertical;
    }
    /// <summary>
    /// Clears the per-frame lists and rebuilds them from every world entity with an active, visible
    /// canvas. The modal canvas is picked before layout so this frame's input and accessibility
    /// filters can use it.
    /// </summary>
    private void Build(int surfaceWidth, int surfaceHeight)
    {
        _canvases.Clear();
        _nodes.Clear();
        _scrollRegions.Clear();
        _activeModalCanvas = null;

        IReadOnlyList<Entity> entities = _world.Entities;
        for (int index = 0; index < entities.Count; index++)
        {
            UiCanvasComponent? canvas = entities[index].Get<UiCanvasComponent>();
            if (canvas is { ActiveInHierarchy: true, Visible: true })
            {
                _canvases.Add(canvas);
            }
        }
        // Sorting happens before the modal search, so the topmost modal (the last in sorted order)
        // wins.
        StableSortCanvases();
        for (int index = _canvases.Count - 1; index >= 0; index--)
        {
            UiCanvasComponent canvas = _canvases[index];
            if (canvas.ReceiveInput && canvas.Modal)
            {
                _activeModalCanvas = canvas;
                break;
            }
        }

        float width = Math.Clamp(surfaceWidth, 0, CoordinateLimit);
        float height = Math.Clamp(surfaceHeight, 0, CoordinateLimit);
        UiRect surface = new(0f, 0f, width, height);
        // A surface with no area leaves canvases at scale 0 with an empty rect and adds no nodes
        // or scroll regions, so nothing can be hit or drawn.
        if (width <= 0f || height <= 0f)
        {
            for (int index = 0; index < _canvases.Count; index++)
            {
                _canvases[index].ResolvedScale = 0f;
                _canvases[index].ResolvedRect = surface;
            }
            return;
        }
        for (int index = 0; index < _canvases.Count; index++)
        {
            BuildCanvas(_canvases[index], surface);
        }
    }

    // Stable insertion keeps one logical canvas's routing and drawing layers together.
    private void StableSortCanvases()
    {
        // Insertion sort that shifts only on a strictly greater key, so canvases with equal
        // SortingOrder and RegistrationOrder keep their order from _world.Entities.
        for (int index = 1; index < _canvases.Count; index++)
        {
            UiCanvasComponent canvas = _canvases[index];
            int destination = index - 1;
            while (destination >= 0 && CompareCanvas(_canvases[destination], canvas) > 0)
            {
                _canvases[destination + 1] = _canvases[destination];
                destination--;
            }
            _canvases[destination + 1] = canvas;
        }
    }

    /// <summary>
    /// Orders by SortingOrder and breaks ties by RegistrationOrder; lower values come first and are
    /// drawn underneath.
    /// </summary>
    private static int CompareCanvas(UiCanvasComponent a, UiCanvasComponent b)
    {
        int order = a.SortingOrder.CompareTo(b.SortingOrder);
        return order != 0 ? order : a.RegistrationOrder.CompareTo(b.RegistrationOrder);
    }

    /// <summary>
    /// Lays out one canvas. The canvas entity always covers the whole surface and is added as the
    /// first node. Its descendants are then laid out by popping LayoutEntry items off _layoutStack
    /// until it is empty.
    /// </summary>
    private void BuildCanvas(UiCanvasComponent canvas, UiRect surface)
    {
        // Every canvas's ResolvedRect is the full surface, and hit testing, clipping and modal
        // blocking rely on that.
        float scale = ResolveScale(canvas, surface.Width, surface.Height);
        canvas.ResolvedScale = scale;
        canvas.ResolvedRect = surface;
        UiThemeComponent? inheritedTheme = ActiveTheme(canvas.Entity, null);
        AddNode(canvas, canvas.Entity, surface, null, null, inheritedTheme);

        _layoutStack.Clear();
        UiRect childParent = surface;
        UiRect? inheritedChildClip = null;
        // A clipping mask on the canvas entity clips its children to the surface.
        if (canvas.Entity.Get<UiMaskComponent>() is { ActiveInHierarchy: true, ClipChildren: true })
        {
            inheritedChildClip = surface;
        }
        // A scroll view on the canvas itself scrolls everything beneath it: the region covers the
        // whole surface, and children are laid out against a shifted parent rect.
        if (canvas.Entity.Get<UiScrollViewComponent>() is { ActiveInHierarchy: true } canvasScroll)
        {
            _scrollRegions.Add(new ScrollRegion(canvas, canvas.Entity, canvasScroll, surface, surface, surface.Width, surface.Height));
            inheritedChildClip = surface;
            float offsetX = Math.Clamp(Finite(canvasScroll.ScrollX, 0f), -CoordinateLimit, CoordinateLimit);
            float offsetY = Math.Clamp(Finite(canvasScroll.ScrollY, 0f), -CoordinateLimit, CoordinateLimit);
            // Offsets are in content units, so they are scaled before shifting: ScrollY 50 at
            // scale 2 moves the children's parent rect to y = -100. Double arithmetic and
            // saturation keep extreme offsets finite.
            childParent = new UiRect(SafeCoordinate((double)surface.X - (double)offsetX * scale),
                SafeCoordinate((double)surface.Y - (double)offsetY * scale), surface.Width, surface.Height);
            // The overlay entry is pushed before the children, so the stack pops it only after the
            // whole subtree, and the scrollbar node lands after all content nodes.
            _layoutStack.Add(new LayoutEntry(canvas.Entity, surface, scale, null, inheritedChildClip, canvasScroll, inheritedTheme));
        }
        PushChildren(canvas.Entity, childParent, scale, inheritedChildClip, inheritedTheme);

        while (_layoutStack.Count > 0)
        {
            int index = _layoutStack.Count - 1;
            LayoutEntry pending = _layoutStack[index];
            _layoutStack.RemoveAt(index);
            Entity entity = pending.Entity;
            // Overlay entries add a node only while the scroll component is still active and owned
            // by this entity; they never lay out children.
            if (pending.ScrollOverlay is { } scrollOverlay)
            {
                if (scrollOverlay.ActiveInHierarchy && scrollOverlay.Entity == entity)
                {
                    _nodes.Add(new UiNode(canvas, entity, pending.ParentRect, pending.ClipRect, null, null, null, null, null, pending.Theme, entity.Get<UiAccessibilityComponent>(), scrollOverlay));
                }
                continue;
            }
            // A disabled entity drops its whole subtree, since its children are never pushed.
            // Nested canvases are skipped because Build lays each canvas out on its own.
            if (!entity.EnabledInHierarchy || entity.Get<UiCanvasComponent>() is not null)
            {
                continue;
            }
            // A layout-group slot, when given, replaces anchor placement; otherwise the rect
            // transform resolves against the parent rect. An entity without a rect transform adds
            // no node and passes its parent rect unchanged to its children.
            UiRect rect = pending.ForcedRect ?? pending.ParentRect;
            UiThemeComponent? theme = ActiveTheme(entity, pending.Theme);
            if (entity.Get<UiRectTransformComponent>() is { } transform)
            {
                if (!transform.ActiveInHierarchy)
                {
                    continue;
                }
                if (pending.ForcedRect is null)
                {
                    rect = ResolveRect(transform, pending.ParentRect, pending.Scale);
                }
                // The resolved rect is written back onto the component, where other code can read
                // it.
                transform.ResolvedRect = rect;
                AddNode(canvas, entity, rect, pending.ClipRect, transform, theme);
            }

            UiRect parentForChildren = rect;
            UiRect? childClip = pending.ClipRect;
            // Masked children clip to this rect within the canvas, narrowed further by any clip
            // inherited from above.
            if (entity.Get<UiMaskComponent>() is { ActiveInHierarchy: true, ClipChildren: true })
            {
                UiRect clipped = rect.Intersect(canvas.ResolvedRect);
                childClip = pending.ClipRect?.Intersect(clipped) ?? clipped;
            }
            // A scroll view clips its children to its on-canvas viewport and records a scroll
            // region whose hit rect is that clip. ViewportWidth and ViewportHeight use the full
            // unclipped rect, which is what scroll limits are measured against.
            if (entity.Get<UiScrollViewComponent>() is { ActiveInHierarchy: true } scroll)
            {
                UiRect viewport = rect.Intersect(canvas.ResolvedRect);
                childClip = childClip?.Intersect(viewport) ?? viewport;
                _scrollRegions.Add(new ScrollRegion(canvas, entity, scroll, viewport, childClip.Value, rect.Width, rect.Height));
                float offsetX = Math.Clamp(Finite(scroll.ScrollX, 0f), -CoordinateLimit, CoordinateLimit);
                float offsetY = Math.Clamp(Finite(scroll.ScrollY, 0f), -CoordinateLimit, CoordinateLimit);
                parentForChildren = new UiRect(SafeCoordinate((double)rect.X - (double)offsetX * pending.Scale),
                    SafeCoordinate((double)rect.Y - (double)offsetY * pending.Scale), rect.Width, rect.Height);
                // Same ordering as the canvas case: the overlay pops after every descendant of
                // this view.
                _layoutStack.Add(new LayoutEntry(entity, rect, pending.Scale, null, childClip, scroll, theme));
            }
            PushChildren(entity, parentForChildren, pending.Scale, childClip, theme);
        }
    }

    /// <summary>
    /// Pushes the children of one entity. Without an active layout group, every child keeps the
    /// parent rect. With one, eligible children get slots from fixed cells or from the flexible
    /// solver. The solver is needed for wrapping, automatic content size, non-default alignment, or
    /// any child with an active layout element.
    /// </summary>
    private void PushChildren(Entity parent, UiRect parentRect, float scale, UiRect? inheritedClip, UiThemeComponent? inheritedTheme)
    {
        IReadOnlyList<Entity> children = parent.Children;
        UiLayoutGroupComponent? layout = parent.Get<UiLayoutGroupComponent>();
        if (layout is not { ActiveInHierarchy: true })
        {
            for (int index = children.Count - 1; index >= 0; index--)
            {
                _layoutStack.Add(new LayoutEntry(children[index], parentRect, scale, null, inheritedClip, null, inheritedTheme));
            }
            return;
        }
        // One packing buffer holds active eligible children before eager push reverses them.
        _layoutChildren.Clear();
        bool requiresFlexibleSolve = layout.Wrap || layout.AutoContentWidth || layout.AutoContentHeight ||
            layout.CrossAlignment != UiLayoutCrossAlignment.Auto || layout.LineAlignment != UiLayoutLineAlignment.Start;
        for (int index = 0; index < children.Count; index++)
        {
            if (IsLayoutChild(children[index]))
            {
                _layoutChildren.Add(children[index]);
                if (children[index].Get<UiLayoutElementComponent>() is { ActiveInHierarchy: true })
                {
                    requiresFlexibleSolve = true;
                }
            }
        }
        int count = _layoutChildren.Count;
        if (requiresFlexibleSolve)
        {
            // The solver fills _layoutSlots, which must be read in this call before another
            // PushChildren overwrites the buffer.
            ResolveFlexibleLayout(layout, parent, parentRect, scale);
        }
        // Slots are handed out from the last eligible child backwards while children are pushed in
        // reverse, so slot i goes to the i-th eligible child in hierarchy order. Ineligible
        // children are pushed with no slot and place themselves by their anchors.
        int slotIndex = count - 1;
        for (int childIndex = children.Count - 1; childIndex >= 0; childIndex--)
        {
            Entity child = children[childIndex];
            UiRect? slot = null;
            if (IsLayoutChild(child))
            {
                slot = requiresFlexibleSolve ? _layoutSlots[slotIndex] : ResolveLayoutSlot(layout, parentRect, scale, count, slotIndex);
                slotIndex--;
            }
            _layoutStack.Add(new LayoutEntry(child, parentRect, scale, slot, inheritedClip, null, inheritedTheme));
        }
    }

    /// <summary>
    /// A child takes part in layout when it is enabled, is not a canvas, has an active rect
    /// transform, and has not opted out through an active IgnoreLayout element.
    /// </summary>
    private static bool IsLayoutChild(Entity child) =>
        child.EnabledInHierarchy && child.Get<UiCanvasComponent>() is null &&
        child.Get<UiRectTransformComponent>() is { ActiveInHierarchy: true } &&
        child.Get<UiLayoutElementComponent>() is not ({ ActiveInHierarchy: true, IgnoreLayout: true });

    /// <summary>
    /// Flex-style solver for one parent; Grid mode reuses the fixed cells. Otherwise each child
    /// gets a main-axis basis, a cross size and a flex weight, and children are broken into lines
    /// when Wrap is set. Free cross space is shared among lines according to LineAlignment, and
    /// leftover main space grows flexible children. Finally, the scroll-view content size may be
    /// updated.
    /// </summary>
    private void ResolveFlexibleLayout(UiLayoutGroupComponent layout, Entity parentEntity, UiRect parent, float scale)
    {
        int count = _layoutChildren.Count;
        _layoutSlots.Clear();
        for (int index = 0; index < count; index++)
        {
            _layoutSlots.Add(default);
        }
        UiRect inner = LayoutInnerRect(layout, parent, scale);
        // An undefined mode reads as Horizontal, matching ResolveLayoutSlot.
        UiLayoutMode mode = Enum.IsDefined(layout.Mode) ? layout.Mode : UiLayoutMode.Horizontal;
        if (mode == UiLayoutMode.Grid)
        {
            for (int index = 0; index < count; index++)
            {
                _layoutSlots[index] = ResolveLayoutSlot(layout, parent, scale, count, index);
            }
            UpdateAutoContent(layout, parentEntity, parent, scale);
            return;
        }
        bool horizontal = mode == UiLayoutMode.Horizontal;
        // Main is the flow direction (width for Horizontal) and cross is the other axis; spacing
        // and explicit child sizes swap along with them.
        float mainExtent = horizontal ? inner.Width : inner.Height;
        float crossExtent = horizontal ? inner.Height : inner.Width;
        float mainSpacing = horizontal ? ScaledLength(layout.SpacingX, scale) : ScaledLength(layout.SpacingY, scale);
        float lineSpacing = horizontal ? ScaledLength(layout.SpacingY, scale) : ScaledLength(layout.SpacingX, scale);
        float explicitMain = horizontal ? ScaledLength(layout.ChildWidth, scale) : ScaledLength(layout.ChildHeight, scale);
        float explicitCross = horizontal ? ScaledLength(layout.ChildHeight, scale) : ScaledLength(layout.ChildWidth, scale);

        _layoutMetrics.Clear();
        for (int index = 0; index < count; index++)
        {
            Entity child = _layoutChildren[index];
            UiLayoutElementComponent? element = child.Get<UiLayoutElementComponent>();
            Vector2 intrinsic = IntrinsicPreferred(child, element);
            float minMain = horizontal ? ScaledElement(element?.MinWidth ?? 0f, scale) : ScaledElement(element?.MinHeight ?? 0f, scale);
            float preferredMain = horizontal
                ? ScaledElement(PreferredOrIntrinsic(element?.PreferredWidth ?? 0f, intrinsic.X), scale)
                : ScaledElement(PreferredOrIntrinsic(element?.PreferredHeight ?? 0f, intrinsic.Y), scale);
            float minCross = horizontal ? ScaledElement(element?.MinHeight ?? 0f, scale) : ScaledElement(element?.MinWidth ?? 0f, scale);
            float preferredCross = horizontal
                ? ScaledElement(PreferredOrIntrinsic(element?.PreferredHeight ?? 0f, intrinsic.Y), scale)
                : ScaledElement(PreferredOrIntrinsic(element?.PreferredWidth ?? 0f, intrinsic.X), scale);
            float transformMain = layout.Wrap ? TransformPreferred(child, horizontal, scale) : 0f;
            float transformCross = layout.Wrap ? TransformPreferred(child, !horizontal, scale) : 0f;
            // An explicit child size on the main axis overrides everything. Otherwise the basis is
            // the largest of the minimum, the preferred or intrinsic size, and, when wrapping, a
            // fixed rect-transform size.
            float basisMain = explicitMain > 0f ? explicitMain : MathF.Max(minMain, MathF.Max(preferredMain, transformMain));
            float basisCross = explicitCross > 0f ? explicitCross : MathF.Max(minCross, MathF.Max(preferredCross, transformCross));
            float flex = horizontal
                ? Math.Clamp(Finite(element?.FlexibleWidth ?? 0f, 0f), 0f, 1024f)
                : Math.Clamp(Finite(element?.FlexibleHeight ?? 0f, 0f), 0f, 1024f);
            // A child with no size and no flex weight gets weight 1, so it shares leftover space
            // instead of collapsing to zero.
            if (basisMain <= 0f && flex <= 0f)
            {
                flex = 1f;
            }
            _layoutMetrics.Add(new LayoutMetric { Main = basisMain, Cross = basisCross, Flex = flex });
        }

        _layoutLines.Clear();
        int lineStart = 0;
        float lineMain = 0f;
        float lineCross = 0f;
        float lineFlex = 0f;
        for (int index = 0; index < count; index++)
        {
            LayoutMetric metric = _layoutMetrics[index];
            // Greedy line breaking: a child starts a new line only when wrapping is on, it is not
            // already first on its line, and adding it would exceed the main extent. With width
            // 100, spacing 10 and three 40-wide children, the lines are [40, 40] with main 90,
            // then [40]. A child wider than the line still gets a line of its own.
            float candidateMain = lineMain + (index > lineStart ? mainSpacing : 0f) + metric.Main;
            if (layout.Wrap && index > lineStart && candidateMain > mainExtent)
            {
                _layoutLines.Add(new LayoutLine { Start = lineStart, Count = index - lineStart, Main = lineMain, Cross = lineCross, Flex = lineFlex });
                lineStart = index;
                lineMain = metric.Main;
                lineCross = metric.Cross;
                lineFlex = metric.Flex;
            }
            else
            {
                lineMain = candidateMain;
                lineCross = MathF.Max(lineCross, metric.Cross);
                lineFlex += metric.Flex;
            }
        }
        // The last open line is closed here; with no children there are no lines.
        if (count > 0)
        {
            _layoutLines.Add(new LayoutLine { Start = lineStart, Count = count - lineStart, Main = lineMain, Cross = lineCross, Flex = lineFlex });
        }

        UiLayoutCrossAlignment crossAlignment = Enum.IsDefined(layout.CrossAlignment) ? layout.CrossAlignment : UiLayoutCrossAlignment.Auto;
        UiLayoutLineAlignment lineAlignment = Enum.IsDefined(layout.LineAlignment) ? layout.LineAlignment : UiLayoutLineAlignment.Start;
        float totalBaseCross = 0f;
        for (int index = 0; index < _layoutLines.Count; index++)
        {
            // Without Wrap, the single line spans the full cross extent; with Wrap, each line is
            // as thick as its thickest child.
            totalBaseCross = SafeCoordinate((double)totalBaseCross + BaseLineCross(_layoutLines[index], crossExtent, layout.Wrap, scale));
        }
        if (_layoutLines.Count > 1)
        {
            totalBaseCross = SafeCoordinate(totalBaseCross + (double)lineSpacing * (_layoutLines.Count - 1));
        }
        // Free cross space is never negative, so overflowing lines are not compressed.
        float free = MathF.Max(0f, crossExtent - totalBaseCross);
        float start = 0f;
        float gap = lineSpacing;
        float stretch = 0f;
        // Distributes free cross space. With free 60, three lines and spacing 10: Center starts at
        // 30, End at 60, SpaceBetween uses gap 40, SpaceAround starts at 10 with gap 30, and
        // Stretch adds 20 to each line.
        switch (lineAlignment)
        {
            case UiLayoutLineAlignment.Center: start = free * 0.5f; break;
            case UiLayoutLineAlignment.End: start = free; break;
            case UiLayoutLineAlignment.SpaceBetween:
                if (_layoutLines.Count > 1)
                {
                    gap = SafeCoordinate((double)lineSpacing + free / (_layoutLines.Count - 1));
                }
                break;
            case UiLayoutLineAlignment.SpaceAround:
                if (_layoutLines.Count > 0)
                {
                    float outer = free / _layoutLines.Count;
                    start = outer * 0.5f;
                    gap = SafeCoordinate((double)lineSpacing + outer);
                }
                break;
            case UiLayoutLineAlignment.Stretch:
                if (_layoutLines.Count > 0)
                {
                    stretch = free / _layoutLines.Count;
                }
                break;
        }

        float crossCursor = SafeCoordinate((horizontal ? inner.Y : inner.X) + start);
        for (int lineIndex = 0; lineIndex < _layoutLines.Count; lineIndex++)
        {
            LayoutLine line = _layoutLines[lineIndex];
            float lineSize = SafeCoordinate((double)BaseLineCross(line, crossExtent, layout.Wrap, scale) + stretch);
            // Leftover main space is split by flex weight: width 300 with a 200-wide line and
            // weights 1 and 3 adds 25 and 75. When the line overflows, nothing shrinks.
            float extraMain = MathF.Max(0f, mainExtent - line.Main);
            float mainCursor = horizontal ? inner.X : inner.Y;
            for (int childIndex = 0; childIndex < line.Count; childIndex++)
            {
                int slot = line.Start + childIndex;
                LayoutMetric metric = _layoutMetrics[slot];
                float childMain = metric.Main + (line.Flex > 0f ? extraMain * metric.Flex / line.Flex : 0f);
                // A child fills the line's cross size when stretching or when it has no cross
                // size; otherwise it keeps its own size and is offset for Center or End.
                float childCross = crossAlignment == UiLayoutCrossAlignment.Stretch || metric.Cross <= 0f ? lineSize : metric.Cross;
                float offset = crossAlignment switch
                {
                    UiLayoutCrossAlignment.Center => MathF.Max(0f, lineSize - childCross) * 0.5f,
                    UiLayoutCrossAlignment.End => MathF.Max(0f, lineSize - childCross),
                    _ => 0f
                };
                float crossPosition = SafeCoordinate((double)crossCursor + offset);
                _layoutSlots[slot] = horizontal
                    ? new UiRect(mainCursor, crossPosition, childMain, childCross)
                    : new UiRect(crossPosition, mainCursor, childCross, childMain);
                // Advances past this child and one spacing; the spacing after the last child goes
                // unused.
                mainCursor = SafeCoordinate((double)mainCursor + (double)childMain + mainSpacing);
            }
            crossCursor = SafeCoordinate((double)crossCursor + (double)lineSize + gap);
        }
        // Auto content size reads the slots just produced.
        UpdateAutoContent(layout, parentEntity, parent, scale);
    }

    /// <summary>
    /// Fixed-cell layout for one child. Padding shrinks the parent to an inner rect that can reach
    /// zero size but never inverts. Cells share the inner extent equally unless a child size is
    /// given. The cell is then cut to the inner rect, so overflowing cells shrink or vanish.
    /// </summary>
    private UiRect ResolveLayoutSlot(UiLayoutGroupComponent layout, UiRect parent, float scale, int count, int index)
    {
        float left = ScaledLength(layout.PaddingLeft, scale);
        float top = ScaledLength(layout.PaddingTop, scale);
        float right = ScaledLength(layout.PaddingRight, scale);
        float bottom = ScaledLength(layout.PaddingBottom, scale);
        float innerX = MathF.Min(parent.Right, SafeCoordinate((double)parent.X + left));
        float innerY = MathF.Min(parent.Bottom, SafeCoordinate((double)parent.Y + top));
        float innerRight = MathF.Max(innerX, SafeCoordinate((double)parent.Right - right));
        float innerBottom = MathF.Max(innerY, SafeCoordinate((double)parent.Bottom - bottom));
        UiRect inner = new(innerX, innerY, innerRight - innerX, innerBottom - innerY);
        if (count <= 0 || index < 0 || inner.Width <= 0f || inner.Height <= 0f)
        {
            return new UiRect(inner.X, inner.Y, 0f, 0f);
        }
        UiLayoutMode mode = Enum.IsDefined(layout.Mode) ? layout.Mode : UiLayoutMode.Horizontal;
        float spacingX = ScaledLength(layout.SpacingX, scale);
        float spacingY = ScaledLength(layout.SpacingY, scale);
        float explicitWidth = ScaledLength(layout.ChildWidth, scale);
        float explicitHeight = ScaledLength(layout.ChildHeight, scale);
        // Grid columns are forced into 1..256 and never exceed the child count, and rows round up.
        // Five children in three columns give two rows, and index 4 lands in column 1, row 1.
        int columns = mode == UiLayoutMode.Grid ? Math.Clamp(layout.Columns, 1, 256) : 1;
        columns = Math.Min(columns, count);
        int rows = (count + columns - 1) / columns;
        int column;
        int row;
        float cellWidth;
        float cellHeight;
        switch (mode)
        {
            case UiLayoutMode.Vertical:
                column = 0;
                row = index;
                cellWidth = explicitWidth > 0f ? explicitWidth : inner.Width;
                cellHeight = explicitHeight > 0f ? explicitHeight : SharedLength(inner.Height, spacingY, count);
                break;
            case UiLayoutMode.Grid:
                column = index % columns;
                row = index / columns;
                cellWidth = explicitWidth > 0f ? explicitWidth : SharedLength(inner.Width, spacingX, columns);
                cellHeight = explicitHeight > 0f ? explicitHeight : SharedLength(inner.Height, spacingY, rows);
                break;
            default:
                column = index;
                row = 0;
                cellWidth = explicitWidth > 0f ? explicitWidth : SharedLength(inner.Width, spacingX, count);
                cellHeight = explicitHeight > 0f ? explicitHeight : inner.Height;
                break;
        }
        float slotX = SafeCoordinate(inner.X + (double)column * (cellWidth + spacingX));
        float slotY = SafeCoordinate(inner.Y + (double)row * (cellHeight + spacingY));
        UiRect slot = new(slotX, slotY, Math.Clamp(cellWidth, 0f, CoordinateLimit), Math.Clamp(cellHeight, 0f, CoordinateLimit));
        return slot.Intersect(inner);
    }

    /// <summary>
    /// Splits an extent into count equal cells with spacing between them: 300 with spacing 10 and 3
    /// cells gives (300 - 20) / 3 ≈ 93.33. A count of zero or a non-positive result gives 0.
    /// </summary>
    private static float SharedLength(float extent, float spacing, int count)
    {
        if (count <= 0)
        {
            return 0f;
        }
        // Subtraction and division are the cell-size boundary. Clamp only the
        // otherwise-finite floating result; never saturate the spacing sum.
        double length = (extent - (double)spacing * (count - 1)) / count;
        return length <= 0d ? 0f : length < CoordinateLimit ? (float)length : CoordinateLimit;
    }

    /// <summary>
    /// Turns an authored length into pixels. The value is forced finite and into 0..16384,
    /// multiplied by the scale in double, and saturated at CoordinateLimit.
    /// </summary>
    private static float ScaledLength(float authored, float scale)
    {
        authored = Math.Clamp(Finite(authored, 0f), 0f, 16384f);
        double length = (double)authored * scale;
        return length >= CoordinateLimit ? CoordinateLimit : (float)length;
    }

    /// <summary>
    /// Measured size, used only when a layout element opts in per axis and the world has an
    /// intrinsic-size provider. Text and image measurements are combined by taking the larger value
    /// on each axis, and an axis that did not opt in reports 0.
    /// </summary>
    private Vector2 IntrinsicPreferred(Entity child, UiLayoutElementComponent? element)
    {
        if (element is null || (!element.UseIntrinsicWidth && !element.UseIntrinsicHeight) ||
            _world.UiIntrinsicSizeProvider is not { } provider)
        {
            return Vector2.Zero;
        }
        Vector2 result = Vector2.Zero;
        if (child.Get<UiTextComponent>() is { ActiveInHierarchy: true, Visible: true } text &&
            provider.TryMeasureText(text.Text ?? string.Empty, text.PixelHeight, out Vector2 textSize))
        {
            result = MaxFiniteSize(result, textSize);
        }
        if (child.Get<UiImageComponent>() is { ActiveInHierarchy: true, Visible: true } image &&
            !string.IsNullOrWhiteSpace(image.TextureAsset) &&
            image.TextureAsset.Length <= 1024 &&
            provider.TryMeasureImage(image.TextureAsset.Trim(), out Vector2 imageSize))
        {
            result = MaxFiniteSize(result, imageSize);
        }
        return new Vector2(
            element.UseIntrinsicWidth ? result.X : 0f,
            element.UseIntrinsicHeight ? result.Y : 0f);
    }

    private static Vector2 MaxFiniteSize(Vector2 current, Vector2 candidate) => new(
        MathF.Max(current.X, Math.Clamp(Finite(candidate.X, 0f), 0f, 16384f)),
        MathF.Max(current.Y, Math.Clamp(Finite(candidate.Y, 0f), 0f, 16384f)));

    /// <summary>
    /// A positive, finite authored preferred size wins over the measured one.
    /// </summary>
    private static float PreferredOrIntrinsic(float preferred, float intrinsic) => Finite(preferred, 0f) > 0f ? preferred : intrinsic;

    /// <summary>
    /// Line thickness before stretching. A wrapped line with no child cross size falls back to 32
    /// units scaled, capped by the extent.
    /// </summary>
    private static float BaseLineCross(LayoutLine line, float crossExtent, bool wrap, float scale)
    {
        if (!wrap) return crossExtent;
        return line.Cross > 0f ? line.Cross : MathF.Min(crossExtent, 32f * scale);
    }

    /// <summary>
    /// When the parent is a scroll view and auto content is on, sets ContentWidth/Height in content
    /// units from the farthest slot edge plus trailing padding, never below the parent size. Parent
    /// x 0 and width 200, slots reaching 350, right padding 10 and scale 2 give max(200, 360) / 2 =
    /// 180. The parent rect here is the scrolled one, but the slots share its offset, so the
    /// subtraction cancels it.
    /// </summary>
    private void UpdateAutoContent(UiLayoutGroupComponent layout, Entity parentEntity, UiRect parent, float scale)
    {
        if (!layout.AutoContentWidth && !layout.AutoContentHeight ||
            parentEntity.Get<UiScrollViewComponent>() is not { } scrollView || !(scale > 0f))
        {
            return;
        }
        float maxRight = parent.X;
        float maxBottom = parent.Y;
        for (int index = 0; index < _layoutSlots.Count; index++)
        {
            maxRight = MathF.Max(maxRight, _layoutSlots[index].Right);
            maxBottom = MathF.Max(maxBottom, _layoutSlots[index].Bottom);
        }
        float paddingRight = ScaledLength(layout.PaddingRight, scale);
        float paddingBottom = ScaledLength(layout.PaddingBottom, scale);
        if (layout.AutoContentWidth)
        {
            scrollView.ContentWidth = Math.Clamp(MathF.Max(parent.Width, maxRight - parent.X + paddingRight) / scale, 0f, CoordinateLimit);
        }
        if (layout.AutoContentHeight)
        {
            scrollView.ContentHeight = Math.Clamp(MathF.Max(parent.Height, maxBottom - parent.Y + paddingBottom) / scale, 0f, CoordinateLimit);
        }
    }

    /// <summary>
    /// Parent rect minus scaled padding. Each inner edge stays inside the parent, and right/bottom
    /// never fall left of or above left/top.
    /// </summary>
    private static UiRect LayoutInnerRect(UiLayoutGroupComponent layout, UiRect parent, float scale)
    {
        float left = MathF.Min(parent.Right, SafeCoordinate((double)parent.X + ScaledLength(layout.PaddingLeft, scale)));
        float top = MathF.Min(parent.Bottom, SafeCoordinate((double)parent.Y + ScaledLength(layout.PaddingTop, scale)));
        float right = MathF.Max(left, SafeCoordinate((double)parent.Right - ScaledLength(layout.PaddingRight, scale)));
        float bottom = MathF.Max(top, SafeCoordinate((double)parent.Bottom - ScaledLength(layout.PaddingBottom, scale)));
        return new UiRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Converts an authored element size to pixels: forced finite and into 0..16384, scaled, and
    /// kept within 0..CoordinateLimit.
    /// </summary>
    private static float ScaledElement(float value, float scale) =>
        Math.Clamp((float)Math.Min((double)Math.Clamp(Finite(value, 0f), 0f, 16384f) * scale, CoordinateLimit), 0f, CoordinateLimit);

    /// <summary>
    /// The fixed size a rect transform implies on one axis. The size is known only when both
    /// anchors coincide on that axis, and it is then the scaled distance between the two offsets.
    /// Anchors at 0.5 with offsets -40 and 40 give 80 × scale; stretched anchors give 0.
    /// </summary>
    private static float TransformPreferred(Entity child, bool horizontal, float scale)
    {
        UiRectTransformComponent? transform = child.Get<UiRectTransformComponent>();
        if (transform is null)
        {
            return 0f;
        }
        float min = horizontal ? Finite(transform.AnchorMin.X, 0f) : Finite(transform.AnchorMin.Y, 0f);
        float max = horizontal ? Finite(transform.AnchorMax.X, 0f) : Finite(transform.AnchorMax.Y, 0f);
        if (MathF.Abs(min - max) > 0.0001f)
        {
            return 0f;
        }
        float start = horizontal ? Finite(transform.OffsetLeft, 0f) : Finite(transform.OffsetTop, 0f);
        float end = horizontal ? Finite(transform.OffsetRight, 0f) : Finite(transform.OffsetBottom, 0f);
        return ScaledElement(MathF.Abs(end - start), scale);
    }

    /// <summary>
    /// Adds a node only for entities with something to draw, hit, expose or scroll. Other entities
    /// still pass layout on to their children but leave no node.
    /// </summary>
    private void AddNode(UiCanvasComponent canvas, Entity entity, UiRect rect, UiRect? clipRect, UiRectTransformComponent? transform, UiThemeComponent? theme)
    {
        UiPanelComponent? panel = entity.Get<UiPanelComponent>();
        UiImageComponent? image = entity.Get<UiImageComponent>();
        UiTextComponent? text = entity.Get<UiTextComponent>();
        UiButtonComponent? button = entity.Get<UiButtonComponent>();
        UiAccessibilityComponent? accessibility = entity.Get<UiAccessibilityComponent>();
        bool isModalRoot = entity.Get<UiCanvasComponent>() is { Modal: true };
        bool isScrollViewport = entity.Get<UiScrollViewComponent>() is not null;
        if (panel is null && image is null && text is null && button is null && accessibility is null &&
            !isModalRoot && !isScrollViewport)
        {
            return;
        }
        _nodes.Add(new UiNode(canvas, entity, rect, clipRect, transform, panel, image, text, button, theme, accessibility, null));
    }

    /// <summary>
    /// An entity's own active theme replaces the inherited one for itself and its subtree.
    /// </summary>
    private static UiThemeComponent? ActiveTheme(Entity entity, UiThemeComponent? inherited)
    {
        UiThemeComponent? theme = entity.Get<UiThemeComponent>();
        return theme is { ActiveInHierarchy: true } ? theme : inherited;
    }

    /// <summary>
    /// Scale factor from the reference resolution to the surface. Missing or invalid reference
    /// sizes fall back to the surface size, giving 1 on that axis. Any mode other than the three
    /// named ones uses the smaller axis ratio: a 1920 by 1200 surface with a 1280 by 720 reference
    /// gives min(1.5, 1.667) = 1.5.
    /// </summary>
    private static float ResolveScale(UiCanvasComponent canvas, float width, float height)
    {
        float referenceWidth = FinitePositive(canvas.ReferenceWidth, width > 0f ? width : 1f);
        float referenceHeight = FinitePositive(canvas.ReferenceHeight, height > 0f ? height : 1f);
        float widthScale = width / referenceWidth;
        float heightScale = height / referenceHeight;
        float raw = canvas.ScaleMode switch
        {
            UiScaleMode.ConstantPixel => 1f,
            UiScaleMode.MatchWidth => widthScale,
            UiScaleMode.MatchHeight => heightScale,
            _ => MathF.Min(widthScale, heightScale)
        };
        return Math.Clamp(Finite(raw, 1f), 0f, CoordinateLimit);
    }

    /// <summary>
    /// Anchor-and-offset placement: each edge is the parent origin, plus parent size times its
    /// anchor, plus the scaled offset. Anchors are forced into 0..1, and anchors and edges are
    /// swapped if inverted, so size is never negative. A parent 800 by 600 at the origin, both X
    /// anchors 0.5, and offsets left -50 and right 50 at scale 1 give x 350 and width 100.
    /// </summary>
    private static UiRect ResolveRect(UiRectTransformComponent transform, UiRect parent, float scale)
    {
        Vector2 min = SanitizeAnchor(transform.AnchorMin);
        Vector2 max = SanitizeAnchor(transform.AnchorMax);
        if (min.X > max.X)
        {
            (min.X, max.X) = (max.X, min.X);
        }
        if (min.Y > max.Y)
        {
            (min.Y, max.Y) = (max.Y, min.Y);
        }
        float left = SafeCoordinate(parent.X + (double)parent.Width * min.X + (double)Finite(transform.OffsetLeft, 0f) * scale);
        float top = SafeCoordinate(parent.Y + (double)parent.Height * min.Y + (double)Finite(transform.OffsetTop, 0f) * scale);
        float right = SafeCoordinate(parent.X + (double)parent.Width * max.X + (double)Finite(transform.OffsetRight, 0f) * scale);
        float bottom = SafeCoordinate(parent.Y + (double)parent.Height * max.Y + (double)Finite(transform.OffsetBottom, 0f) * scale);
        if (left > right)
        {
            (left, right) = (right, left);
        }
        if (top > bottom)
        {
            (top, bottom) = (bottom, top);
        }
        return new UiRect(left, top, Math.Clamp(right - left, 0f, CoordinateLimit), Math.Clamp(bottom - top, 0f, CoordinateLimit));
    }

    private static Vector2 SanitizeAnchor(Vector2 value) => new(Math.Clamp(Finite(value.X, 0f), 0f, 1f), Math.Clamp(Finite(value.Y, 0f), 0f, 1f));

    /// <summary>
    /// Narrows a double to a float coordinate: NaN becomes 0, and anything outside ±CoordinateLimit
    /// saturates.
    /// </summary>
    private static float SafeCoordinate(double value)
    {
        if (double.IsNaN(value))
        {
            return 0f;
        }
        if (value <= -CoordinateLimit)
        {
            return -CoordinateLimit;
        }
        return value >= CoordinateLimit ? CoordinateLimit : (float)value;
    }

    private static float Finite(float value, float fallback) => float.IsFinite(value) ? value : fallback;

    /// <summary>
    /// Used for reference sizes, where a zero would be a divisor.
    /// </summary>
    private static float FinitePositive(float value, float fallback) => float.IsFinite(value) && value > 0f ? value : fallback;

    /// <summary>
    /// Clears hover and press on every button in the fresh node list. It also clears captured
    /// buttons no longer in that list, which would otherwise keep their pressed look after leaving
    /// the layout.
    /// </summary>
    private void ResetVisibleButtonState()
    {
        for (int index = 0; index < _nodes.Count; index++)
        {
            UiNode node = _nodes[index];
            node.Button?.ResetInteraction();
        }
        if (_mouseCapture is { } mouse && !ContainsButton(mouse.Button))
        {
            mouse.Button.ResetInteraction();
        }
        for (int index = 0; index < _touchCaptures.Count; index++)
        {
            TouchCapture capture = _touchCaptures[index];
            if (!ContainsButton(capture.Target.Button))
            {
                capture = _touchCaptures[index];
                capture.Target.Button.ResetInteraction();
            }
        }
    }

    /// <summary>
    /// Applies the wheel to the topmost scroll region under the pointer that can actually move.
    /// Shift picks the horizontal axis when both scroll, and a horizontal-only view always takes
    /// the wheel horizontally. A positive wheel value lowers the offset: speed 40, wheel 1 and
    /// ScrollY 100 give 60. A view already at its limit is passed over, so an outer view takes the
    /// wheel.
    /// </summary>
    private bool RouteScroll(InputState input)
    {
        float wheel = input.RawScrollDelta;
        if (!float.IsFinite(wheel) || wheel == 0f)
        {
            return false;
        }
        Vector2 position = input.PointerPosition;
        bool horizontalModifier = input.IsDown(Key.LeftShift) || input.IsDown(Key.RightShift);
        for (int index = _scrollRegions.Count - 1; index >= 0; index--)
        {
            ScrollRegion region = _scrollRegions[index];
            UiScrollViewComponent scroll = region.Scroll;
            // Stale regions are skipped: the component must still be active, on an input-eligible
            // canvas, owned by the same entity, and in this world.
            if (!region.HitRect.Contains(position) || scroll is null || !scroll.ActiveInHierarchy ||
                !IsCanvasInputEligible(region.Canvas) || scroll.Entity != region.Entity ||
                !ReferenceEquals(region.Entity.World, _world))
            {
                continue;
            }
            float scale = region.Canvas.ResolvedScale;
            if (scale <= 0f || !float.IsFinite(scale))
            {
                continue;
            }
            float speed = Math.Clamp(Finite(scroll.WheelSpeed, 0f), 0f, 4096f);
            if (speed <= 0f)
            {
                continue;
            }
            bool useHorizontal = scroll.Horizontal && (horizontalModifier || !scroll.Vertical);
            bool useVertical = scroll.Vertical && !useHorizontal;
            float viewportWidth = region.ViewportWidth / scale;
            float viewportHeight = region.ViewportHeight / scale;
            float maxX = MathF.Max(0f, Finite(scroll.ContentWidth, 0f) - viewportWidth);
            float maxY = MathF.Max(0f, Finite(scroll.ContentHeight, 0f) - viewportHeight);
            float startX = Math.Clamp(Finite(scroll.ScrollX, 0f), 0f, maxX);
            float startY = Math.Clamp(Finite(scroll.ScrollY, 0f), 0f, maxY);
            float nextX = startX;
            float nextY = startY;
            if (useHorizontal)
            {
                nextX = Math.Clamp(startX - wheel * speed, 0f, maxX);
            }
            if (useVertical)
            {
                nextY = Math.Clamp(startY - wheel * speed, 0f, maxY);
            }
            if (nextX == startX && nextY == startY)
            {
                continue;
            }
            scroll.ScrollX = nextX;
            scroll.ScrollY = nextY;
            // A wheel step cancels any running inertia on that view.
            scroll.Velocity = Vector2.Zero;
            input.ConsumeScroll();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Owns the left button while a scrollbar press is held. Arrow and track presses act once, on
    /// press; only thumb presses follow the pointer while held. A press and release in the same
    /// frame acts once and keeps no capture.
    /// </summary>
    private bool RouteMouseScrollbar(InputState input, int surfaceWidth, int surfaceHeight)
    {
        Vector2 position = input.PointerPosition;
        if (_mouseScrollbarCapture is { } active)
        {
            // Every frame of a held scrollbar press claims the left button, and returning true
            // keeps content drag and button routing from running.
            input.Consume(PointerButton.Left);
            if (input.RawWasReleased(PointerButton.Left) || !input.RawIsDown(PointerButton.Left))
            {
                _mouseScrollbarCapture = null;
            }
            else if (!active.TrackPaging && active.StepDirection == 0 &&
                     TryFindScrollbarRegion(in active, out ScrollRegion captured) &&
                     ApplyScrollbarCapture(in active, in captured, position))
            {
                Build(surfaceWidth, surfaceHeight);
            }
            return true;
        }
        if (!input.RawWasPressed(PointerButton.Left) ||
            !TryCreateScrollbarCapture(-1, position, out ScrollbarCapture created, out bool changed))
        {
            return false;
        }
        input.Consume(PointerButton.Left);
        if (input.RawIsDown(PointerButton.Left))
        {
            _mouseScrollbarCapture = created;
        }
        if (changed)
        {
            Build(surfaceWidth, surfaceHeight);
        }
        return true;
    }

    /// <summary>
    /// Finds the topmost region with a scrollbar part under the point. Hit priority is vertical
    /// thumb, horizontal thumb, arrows, then the track when track paging is on. The capture records
    /// the pointer coordinate and clamped offset on the chosen axis for thumb dragging, plus
    /// generations for later checks. Arrow and track presses apply at once, and changed reports
    /// whether an offset moved.
    /// </summary>
    private bool TryCreateScrollbarCapture(int id, Vector2 position, out ScrollbarCapture capture, out bool changed)
    {
        changed = false;
        for (int index = _scrollRegions.Count - 1; index >= 0; index--)
        {
            ScrollRegion region = _scrollRegions[index];
            UiScrollViewComponent scroll = region.Scroll;
            if (!region.HitRect.Contains(position) || !IsCanvasInputEligible(region.Canvas) ||
                !TryGetScrollbarGeometry(region.Canvas, scroll, region.ViewportRect, out var geometry))
            {
                continue;
            }
            bool horizontal = false;
            int direction = 0;
            bool pageTrack = false;
            if (geometry.Vertical && geometry.VerticalThumb.Contains(position)) { horizontal = false; }
            else if (geometry.Horizontal && geometry.HorizontalThumb.Contains(position)) { horizontal = true; }
            else if (geometry.Vertical && geometry.VerticalDecrease.Contains(position)) { direction = -1; }
            else if (geometry.Vertical && geometry.VerticalIncrease.Contains(position)) { direction = 1; }
            else if (geometry.Horizontal && geometry.HorizontalDecrease.Contains(position)) { horizontal = true; direction = -1; }
            else if (geometry.Horizontal && geometry.HorizontalIncrease.Contains(position)) { horizontal = true; direction = 1; }
            else if (scroll.ScrollbarTrackPaging && geometry.Vertical && geometry.VerticalTrack.Contains(position)) { pageTrack = true; }
            else if (scroll.ScrollbarTrackPaging && geometry.Horizontal && geometry.HorizontalTrack.Contains(position)) { horizontal = true; pageTrack = true; }
            else continue;
            Entity entity = region.Entity;
            capture = new ScrollbarCapture
            {
                Id = id,
                Scroll = scroll,
                Horizontal = horizontal,
                TrackPaging = pageTrack,
                StepDirection = direction,
                StartPointer = horizontal ? position.X : position.Y,
                StartOffset = horizontal ? Math.Clamp(Finite(scroll.ScrollX, 0f), 0f, geometry.MaxX) : Math.Clamp(Finite(scroll.ScrollY, 0f), 0f, geometry.MaxY),
                Membership = entity.MembershipGeneration,
                Hierarchy = entity.HierarchyGeneration,
                Lifecycle = scroll.LifecycleGeneration
            };
            // Any scrollbar press stops inertia on that view, even a thumb press that moves
            // nothing.
            scroll.Velocity = Vector2.Zero;
            if (direction != 0)
            {
                changed = ApplyScrollbarStep(in region, in geometry, horizontal, direction);
            }
            else if (pageTrack)
            {
                changed = ApplyScrollbarPage(in region, in geometry, horizontal, position);
            }
            return true;
        }
        capture = default;
        return false;
    }

    /// <summary>
    /// Moves one arrow step, forced into 0..4096 content units, in the given direction within
    /// 0..max. The view is marked as moved this frame only when the offset changed.
    /// </summary>
    private bool ApplyScrollbarStep(in ScrollRegion region, in ScrollbarGeometry geometry, bool horizontal, int direction)
    {
        UiScrollViewComponent scroll = region.Scroll;
        float max = horizontal ? geometry.MaxX : geometry.MaxY;
        float current = horizontal ? Math.Clamp(Finite(scroll.ScrollX, 0f), 0f, max) : Math.Clamp(Finite(scroll.ScrollY, 0f), 0f, max);
        float step = Math.Clamp(Finite(scroll.ScrollbarArrowStep, 0f), 0f, 4096f);
        float next = Math.Clamp(current + Math.Sign(direction) * step, 0f, max);
        if (horizontal) scroll.ScrollX = next; else scroll.ScrollY = next;
        scroll.Velocity = Vector2.Zero;
        if (next == current)
        {
            return false;
        }
        _draggedScrolls.Add(scroll);
        return true;
    }

    /// <summary>
    /// Pages by one viewport toward the pointer; a press on the thumb itself does nothing. The page
    /// is the viewport size in content units, so 200 pixels at scale 2 pages by 100.
    /// </summary>
    private bool ApplyScrollbarPage(in ScrollRegion region, in ScrollbarGeometry geometry, bool horizontal, Vector2 position)
    {
        float scale = region.Canvas.ResolvedScale;
        if (scale <= 0f || !float.IsFinite(scale))
        {
            return false;
        }
        UiRect thumb = horizontal ? geometry.HorizontalThumb : geometry.VerticalThumb;
        float pointer = horizontal ? position.X : position.Y;
        float before = horizontal ? thumb.X : thumb.Y;
        float after = horizontal ? thumb.Right : thumb.Bottom;
        if (pointer >= before && pointer <= after)
        {
            return false;
        }
        UiScrollViewComponent scroll = region.Scroll;
        float max = horizontal ? geometry.MaxX : geometry.MaxY;
        float current = horizontal ? Math.Clamp(Finite(scroll.ScrollX, 0f), 0f, max) : Math.Clamp(Finite(scroll.ScrollY, 0f), 0f, max);
        float page = (horizontal ? region.ViewportWidth : region.ViewportHeight) / scale;
        float next = Math.Clamp(current + (pointer < before ? -page : page), 0f, max);
        if (horizontal) scroll.ScrollX = next; else scroll.ScrollY = next;
        scroll.Velocity = Vector2.Zero;
        if (next == current)
        {
            return false;
        }
        _draggedScrolls.Add(scroll);
        return true;
    }

    /// <summary>
    /// A capture is usable only while the scroll view's entity and component generations match
    /// those stored at press time; the region is then looked up afresh.
    /// </summary>
    private bool TryFindScrollbarRegion(in ScrollbarCapture capture, out ScrollRegion region)
    {
        var entity = capture.Scroll.Entity;
        if (entity is null || entity.MembershipGeneration != capture.Membership ||
            entity.HierarchyGeneration != capture.Hierarchy || capture.Scroll.LifecycleGeneration != capture.Lifecycle)
        {
            region = default;
            return false;
        }
        return TryFindScrollRegion(capture.Scroll, out region);
    }

    /// <summary>
    /// Thumb drag is absolute from the press: new offset = start offset + pointer travel × max /
    /// thumb travel. With 135 pixels of thumb travel and max 600, moving 27 pixels adds 120.
    /// Nothing changes when the thumb cannot travel or the content does not overflow.
    /// </summary>
    private bool ApplyScrollbarCapture(in ScrollbarCapture capture, in ScrollRegion region, Vector2 position)
    {
        if (!TryGetScrollbarGeometry(region.Canvas, region.Scroll, region.ViewportRect, out var geometry))
        {
            return false;
        }
        UiRect track = capture.Horizontal ? geometry.HorizontalTrack : geometry.VerticalTrack;
        UiRect thumb = capture.Horizontal ? geometry.HorizontalThumb : geometry.VerticalThumb;
        float travel = capture.Horizontal ? track.Width - thumb.Width : track.Height - thumb.Height;
        float max = capture.Horizontal ? geometry.MaxX : geometry.MaxY;
        if (travel <= 0f || max <= 0f)
        {
            return false;
        }
        float pointer = capture.Horizontal ? position.X : position.Y;
        float next = Math.Clamp(capture.StartOffset + (pointer - capture.StartPointer) * max / travel, 0f, max);
        UiScrollViewComponent scroll = region.Scroll;
        float current = capture.Horizontal ? Finite(scroll.ScrollX, 0f) : Finite(scroll.ScrollY, 0f);
        if (next == current)
        {
            return false;
        }
        if (capture.Horizontal) scroll.ScrollX = next; else scroll.ScrollY = next;
        scroll.Velocity = Vector2.Zero;
        _draggedScrolls.Add(scroll);
        return true;
    }

    /// <summary>
    /// Mouse content drag. A press over a draggable region records a pending capture but returns
    /// false, so button routing still sees the press. Once the pointer moves past DragThreshold
    /// (content units, default 8, times scale), the drag starts and any mouse button capture is
    /// reset and dropped so it cannot click. On release, the button is claimed only if dragging
    /// began, so a tap still clicks.
    /// </summary>
    private bool RouteMouseScroll(InputState input, int surfaceWidth, int surfaceHeight, double frameSeconds)
    {
        Vector2 position = input.PointerPosition;
        if (_mouseScrollCapture is { } active)
        {
            if (input.RawWasReleased(PointerButton.Left) || !input.RawIsDown(PointerButton.Left))
            {
                bool consumed = active.Dragging;
                if (consumed)
                {
                    input.Consume(PointerButton.Left);
                }
                _mouseScrollCapture = null;
                return consumed;
            }
            // The capture ends if the view's generations changed or its canvas no longer takes
            // input.
            if (!TryFindScrollRegion(in active, out ScrollRegion region))
            {
                _mouseScrollCapture = null;
                return false;
            }
            if (!active.Dragging)
            {
                // At scale 1.5 a threshold of 8 becomes 12 pixels; squared distances avoid a
                // square root.
                float threshold = Math.Clamp(Finite(active.Scroll.DragThreshold, 8f), 0f, 256f) * region.Canvas.ResolvedScale;
                if (Vector2.DistanceSquared(position, active.Start) <= threshold * threshold)
                {
                    return false;
                }
                active.Dragging = true;
                if (_mouseCapture is { } mouse)
                {
                    mouse.Button.ResetInteraction();
                }
                _mouseCapture = null;
                _mouseCaptureCanceled = false;
            }
            // The delta is measured from the previous frame's pointer, not the press point, so
            // each frame moves by the motion since the last.
            Vector2 delta = position - active.Last;
            active.Last = position;
            bool changed = ApplyDrag(active.Scroll, delta, frameSeconds);
            input.Consume(PointerButton.Left);
            _mouseScrollCapture = active;
            if (changed)
            {
                Build(surfaceWidth, surfaceHeight);
            }
            return true;
        }
        if (input.RawWasPressed(PointerButton.Left) && input.RawIsDown(PointerButton.Left) &&
            TryCreateScrollDrag(-1, position, out ScrollDragCapture candidate))
        {
            _mouseScrollCapture = candidate;
        }
        return false;
    }

    /// <summary>
    /// Picks the topmost region under the point that can be drag-scrolled; starting a drag
    /// candidate stops its inertia.
    /// </summary>
    private bool TryCreateScrollDrag(int id, Vector2 position, out ScrollDragCapture capture)
    {
        for (int index = _scrollRegions.Count - 1; index >= 0; index--)
        {
            ScrollRegion region = _scrollRegions[index];
            if (!region.HitRect.Contains(position) || !CanDrag(region))
            {
                continue;
            }
            capture = new ScrollDragCapture
            {
                Id = id,
                Scroll = region.Scroll,
                Start = position,
                Last = position,
                Membership = region.Entity.MembershipGeneration,
                Hierarchy = region.Entity.HierarchyGeneration,
                Lifecycle = region.Scroll.LifecycleGeneration
            };
            region.Scroll.Velocity = Vector2.Zero;
            return true;
        }
        capture = default;
        return false;
    }

    /// <summary>
    /// A region is draggable only when it is active, DragScroll is set, its canvas takes input, its
    /// scale is usable, and its content overflows on an enabled axis.
    /// </summary>
    private bool CanDrag(in ScrollRegion region)
    {
        UiScrollViewComponent scroll = region.Scroll;
        if (scroll is null || !scroll.ActiveInHierarchy || !scroll.DragScroll || !IsCanvasInputEligible(region.Canvas))
        {
            return false;
        }
        float scale = region.Canvas.ResolvedScale;
        if (scale <= 0f || !float.IsFinite(scale))
        {
            return false;
        }
        float viewportWidth = region.ViewportWidth / scale;
        float viewportHeight = region.ViewportHeight / scale;
        return scroll.Horizontal && Finite(scroll.ContentWidth, 0f) > viewportWidth ||
               scroll.Vertical && Finite(scroll.ContentHeight, 0f) > viewportHeight;
    }

    /// <summary>
    /// Scroll chaining: tries the origin view, then each ancestor view with DragScroll, and the
    /// first that can move absorbs the whole delta. Dragging an inner list at its end therefore
    /// moves an enclosing view.
    /// </summary>
    private bool ApplyDrag(UiScrollViewComponent origin, Vector2 screenDelta, double frameSeconds)
    {
        for (Entity? entity = origin.Entity; entity is not null; entity = entity.Parent)
        {
            UiScrollViewComponent? scroll = entity.Get<UiScrollViewComponent>();
            if (scroll is not null && scroll.DragScroll &&
                TryFindScrollRegion(scroll, out ScrollRegion region) &&
                TryApplyDrag(in region, screenDelta, frameSeconds))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Moves content opposite to the pointer, in content units (pixel delta divided by scale).
    /// Release velocity comes from this frame's motion over the frame time, capped at 0.1 s and at
    /// MaxVelocity (8000 when non-finite): moving 20 units in 0.016 s gives 1250 units per second.
    /// A view that cannot move zeroes its velocity and reports false, so chaining continues upward.
    /// </summary>
    private bool TryApplyDrag(in ScrollRegion region, Vector2 screenDelta, double frameSeconds)
    {
        UiScrollViewComponent scroll = region.Scroll;
        float scale = region.Canvas.ResolvedScale;
        if (scale <= 0f || !float.IsFinite(scale))
        {
            return false;
        }
        float maxX = MathF.Max(0f, Finite(scroll.ContentWidth, 0f) - region.ViewportWidth / scale);
        float maxY = MathF.Max(0f, Finite(scroll.ContentHeight, 0f) - region.ViewportHeight / scale);
        float oldX = Math.Clamp(Finite(scroll.ScrollX, 0f), 0f, maxX);
        float oldY = Math.Clamp(Finite(scroll.ScrollY, 0f), 0f, maxY);
        float nextX = scroll.Horizontal ? Math.Clamp(oldX - screenDelta.X / scale, 0f, maxX) : oldX;
        float nextY = scroll.Vertical ? Math.Clamp(oldY - screenDelta.Y / scale, 0f, maxY) : oldY;
        if (nextX == oldX && nextY == oldY)
        {
            scroll.Velocity = Vector2.Zero;
            return false;
        }
        scroll.ScrollX = nextX;
        scroll.ScrollY = nextY;
        float seconds = frameSeconds > 0d && double.IsFinite(frameSeconds) ? (float)Math.Min(frameSeconds, 0.1) : 0f;
        if (seconds > 0f)
        {
            float max = Math.Clamp(Finite(scroll.MaxVelocity, 8000f), 0f, CoordinateLimit);
            scroll.Velocity = new Vector2(
                Math.Clamp((nextX - oldX) / seconds, -max, max),
                Math.Clamp((nextY - oldY) / seconds, -max, max));
        }
        else
        {
            scroll.Velocity = Vector2.Zero;
        }
        _draggedScrolls.Add(scroll);
        return true;
    }

    /// <summary>
    /// Returns the latest region for that component whose canvas still takes input; regions exist
    /// only for views laid out in the current build.
    /// </summary>
    private bool TryFindScrollRegion(UiScrollViewComponent scroll, out ScrollRegion result)
    {
        for (int index = _scrollRegions.Count - 1; index >= 0; index--)
        {
            ScrollRegion region = _scrollRegions[index];
            if (region.Scroll == scroll && IsCanvasInputEligible(region.Canvas))
            {
                result = region;
                return true;
            }
        }
        result = default;
        return false;
    }

    /// <summary>
    /// Same generation check as for scrollbar captures, applied to a drag capture.
    /// </summary>
    private bool TryFindScrollRegion(in ScrollDragCapture capture, out ScrollRegion result)
    {
        Entity? entity = capture.Scroll.Entity;
        if (entity is null || entity.MembershipGeneration != capture.Membership ||
            entity.HierarchyGeneration != capture.Hierarchy || capture.Scroll.LifecycleGeneration != capture.Lifecycle)
        {
            result = default;
            return false;
        }
        return TryFindScrollRegion(capture.Scroll, out result);
    }

    /// <summary>
    /// Glides each free scroll view by its velocity. Views under any capture, or moved this frame,
    /// are skipped so direct input keeps control. Views with inertia off, or with an unusable
    /// scale, lose their velocity. The time step is capped at 0.1 s, and deceleration and maximum
    /// velocity default to 2400 and 8000 when non-finite.
    /// </summary>
    private bool AdvanceInertia(double frameSeconds)
    {
        if (frameSeconds <= 0d || !double.IsFinite(frameSeconds))
        {
            return false;
        }
        float dt = (float)Math.Min(frameSeconds, 0.1);
        bool changed = false;
        for (int index = 0; index < _scrollRegions.Count; index++)
        {
            ScrollRegion region = _scrollRegions[index];
            UiScrollViewComponent scroll = region.Scroll;
            if (IsScrollCaptured(scroll))
            {
                continue;
            }
            if (!scroll.Inertia)
            {
                scroll.Velocity = Vector2.Zero;
                continue;
            }
            float scale = region.Canvas.ResolvedScale;
            if (scale <= 0f || !float.IsFinite(scale))
            {
                scroll.Velocity = Vector2.Zero;
                continue;
            }
            float maxX = scroll.Horizontal ? MathF.Max(0f, Finite(scroll.ContentWidth, 0f) - region.ViewportWidth / scale) : 0f;
            float maxY = scroll.Vertical ? MathF.Max(0f, Finite(scroll.ContentHeight, 0f) - region.ViewportHeight / scale) : 0f;
            float positionX = Math.Clamp(Finite(scroll.ScrollX, 0f), 0f, maxX);
            float positionY = Math.Clamp(Finite(scroll.ScrollY, 0f), 0f, maxY);
            float deceleration = Math.Clamp(Finite(scroll.Deceleration, 2400f), 0f, CoordinateLimit);
            float maximumVelocity = Math.Clamp(Finite(scroll.MaxVelocity, 8000f), 0f, CoordinateLimit);
            Vector2 velocity = scroll.Velocity;
            velocity.X = Math.Clamp(Finite(velocity.X, 0f), -maximumVelocity, maximumVelocity);
            velocity.Y = Math.Clamp(Finite(velocity.Y, 0f), -maximumVelocity, maximumVelocity);
            float nextX = AdvanceInertiaAxis(positionX, maxX, velocity.X, dt, deceleration, out velocity.X);
            float nextY = AdvanceInertiaAxis(positionY, maxY, velocity.Y, dt, deceleration, out velocity.Y);
            scroll.Velocity = velocity;
            if (nextX != positionX || nextY != positionY)
            {
                scroll.ScrollX = nextX;
                scroll.ScrollY = nextY;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// True when a mouse drag, mouse scrollbar press, touch drag or touch scrollbar press holds the
    /// view, or when it was moved directly this frame.
    /// </summary>
    private bool IsScrollCaptured(UiScrollViewComponent scroll)
    {
        if (_mouseScrollCapture is { } mouse && mouse.Scroll == scroll)
        {
            return true;
        }
        if (_mouseScrollbarCapture is { } thumb && thumb.Scroll == scroll)
        {
            return true;
        }
        for (int index = 0; index < _draggedScrolls.Count; index++)
        {
            if (_draggedScrolls[index] == scroll)
            {
                return true;
            }
        }
        for (int index = 0; index < _touchScrollCaptures.Count; index++)
        {
            if (_touchScrollCaptures[index].Scroll == scroll)
            {
                return true;
            }
        }
        for (int index = 0; index < _touchScrollbarCaptures.Count; index++)
        {
            if (_touchScrollbarCaptures[index].Scroll == scroll)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// One explicit step: position moves by velocity × dt within 0..max, then speed drops linearly
    /// by deceleration × dt without changing sign. Reaching the edge in the direction of travel
    /// stops it. Position 100, max 600, velocity 1200, dt 0.016 and deceleration 2400 give 119.2
    /// and 1161.6.
    /// </summary>
    private static float AdvanceInertiaAxis(float position, float maxPosition, float velocity, float dt, float deceleration, out float nextVelocity)
    {
        if (maxPosition <= 0f || velocity == 0f)
        {
            nextVelocity = 0f;
            return Math.Clamp(position, 0f, maxPosition);
        }
        float moved = Math.Clamp(position + velocity * dt, 0f, maxPosition);
        if (moved <= 0f && velocity < 0f || moved >= maxPosition && velocity > 0f)
        {
            nextVelocity = 0f;
            return moved;
        }
        float speed = MathF.Max(0f, MathF.Abs(velocity) - deceleration * dt);
        nextVelocity = MathF.CopySign(speed, velocity);
        return moved;
    }

    /// <summary>
    /// Keyboard focus and activation. A focus that no longer resolves to a focusable node is
    /// cleared first. Tab cycles focus, with Shift reversing it. Arrows move focus spatially, but
    /// only in frames without a Tab press. Enter, Space and A then activate the focused button for
    /// this frame.
    /// </summary>
    private void RouteKeyboard(InputState input)
    {
        UiNode current = default;
        bool haveCurrent = _focus is { } focus && TryFindCapture(in focus, out current) && IsFocusableNode(current);
        if (!haveCurrent)
        {
            ClearFocus();
        }
        bool tabDown = input.RawWasPressed(Key.Tab);
        // Tab is claimed in every phase, not only on press, whenever the UI has or could take
        // focus.
        if (tabDown || input.RawIsDown(Key.Tab) || input.RawWasReleased(Key.Tab))
        {
            if (haveCurrent || HasFocusableNode())
            {
                input.Consume(Key.Tab);
            }
        }
        if (tabDown && TryMoveFocus(input.RawIsDown(Key.LeftShift) || input.RawIsDown(Key.RightShift), haveCurrent ? current.Button : null))
        {
            haveCurrent = _focus is { } moved && TryFindCapture(in moved, out current) && IsFocusableNode(current);
        }
        bool hadDirectionalFocus = haveCurrent || HasFocusableNode();
        // Arrow keys are claimed on the same condition, measured after this frame's Tab move.
        ConsumeOwnedDirectionKey(input, Key.LeftArrow, hadDirectionalFocus);
        ConsumeOwnedDirectionKey(input, Key.RightArrow, hadDirectionalFocus);
        ConsumeOwnedDirectionKey(input, Key.UpArrow, hadDirectionalFocus);
        ConsumeOwnedDirectionKey(input, Key.DownArrow, hadDirectionalFocus);
        if (!tabDown && TryReadKeyboardDirection(input, out FocusDirection direction) &&
            TryMoveFocus(direction, haveCurrent ? current.Button : null))
        {
            haveCurrent = _focus is { } movedDirectional && TryFindCapture(in movedDirectional, out current) && IsFocusableNode(current);
        }

        if (!haveCurrent)
        {
            return;
        }
        bool activated = input.RawWasPressed(Key.Enter) || input.RawWasPressed(Key.Space) || input.RawWasPressed(Key.A);
        // Activation keys are claimed whenever a button is focused, even in frames where none was
        // pressed.
        input.Consume(Key.Enter);
        input.Consume(Key.Space);
        input.Consume(Key.A);
        if (!activated)
        {
            return;
        }
        UiButtonComponent button = current.Button!;
        // The pressed look lasts one frame; ResetVisibleButtonState clears it on the next routing
        // pass.
        button.IsPressed = true;
        Vector2 center = new(current.Rect.X + current.Rect.Width * 0.5f, current.Rect.Y + current.Rect.Height * 0.5f);
        PublishClick(button, UiClickSource.Keyboard, -1, center);
    }

    /// <summary>
    /// Gamepad focus and activation across all connected pads. Only the first direction read across
    /// pads this frame moves focus, with the D-pad taking precedence over the stick within a pad.
    /// The first pad to press A activates. Pads that disconnect have their stick latch cleared.
    /// </summary>
    private void RouteGamepads(InputState input)
    {
        UiNode current = default;
        bool haveCurrent = _focus is { } focus && TryFindCapture(in focus, out current) && IsFocusableNode(current);
        bool hadDirectionalFocus = haveCurrent || HasFocusableNode();
        int activatingSlot = -1;
        bool movedThisFrame = false;
        for (int slot = 0; slot < input.Gamepads.Count; slot++)
        {
            GamepadState gamepad = input.Gamepad(slot);
            if (!gamepad.Connected)
            {
                if ((uint)slot < (uint)_analogDirectionLatches.Length)
                {
                    _analogDirectionLatches[slot] = null;
                }
                continue;
            }
            ConsumeOwnedGamepadButton(gamepad, GamepadButton.DPadLeft, hadDirectionalFocus);
            ConsumeOwnedGamepadButton(gamepad, GamepadButton.DPadRight, hadDirectionalFocus);
            ConsumeOwnedGamepadButton(gamepad, GamepadButton.DPadUp, hadDirectionalFocus);
            ConsumeOwnedGamepadButton(gamepad, GamepadButton.DPadDown, hadDirectionalFocus);
            // The left stick is claimed whenever the UI owns directional focus, whether or not it
            // moves focus.
            if (hadDirectionalFocus)
            {
                gamepad.Consume(GamepadAxis.LeftX);
                gamepad.Consume(GamepadAxis.LeftY);
            }
            bool movedButton = TryReadGamepadDirection(gamepad, out FocusDirection buttonDirection);
            bool movedAxis = TryReadGamepadAnalogDirection(gamepad, slot, out FocusDirection axisDirection);
            if (!movedButton && movedAxis)
            {
                buttonDirection = axisDirection;
            }
            if (!movedThisFrame && (movedButton || movedAxis))
            {
                movedThisFrame = true;
                if (TryMoveFocus(buttonDirection, haveCurrent ? current.Button : null))
                {
                    haveCurrent = _focus is { } moved && TryFindCapture(in moved, out current) && IsFocusableNode(current);
                    hadDirectionalFocus |= haveCurrent;
                }
            }
            if (!haveCurrent)
            {
                continue;
            }
            if (activatingSlot < 0 && gamepad.RawWasPressed(GamepadButton.A))
            {
                activatingSlot = slot;
            }
            // A is claimed on every connected pad once a button is focused.
            gamepad.Consume(GamepadButton.A);
        }
        if (activatingSlot < 0 || !haveCurrent)
        {
            return;
        }
        UiButtonComponent button = current.Button!;
        button.IsPressed = true;
        Vector2 position = new(current.Rect.X + current.Rect.Width * 0.5f, current.Rect.Y + current.Rect.Height * 0.5f);
        PublishClick(button, UiClickSource.Gamepad, activatingSlot, position);
    }

    /// <summary>
    /// Claims a held or just-released key only when the UI owns directional focus.
    /// </summary>
    private static void ConsumeOwnedDirectionKey(InputState input, Key key, bool owned)
    {
        if (owned && (input.RawIsDown(key) || input.RawWasReleased(key)))
        {
            input.Consume(key);
        }
    }

    private static void ConsumeOwnedGamepadButton(GamepadState pad, GamepadButton button, bool owned)
    {
        if (owned && (pad.RawIsDown(button) || pad.RawWasReleased(button)))
        {
            pad.Consume(button);
        }
    }

    /// <summary>
    /// Reads one arrow press with fixed priority left, right, up, down; the out value means nothing
    /// when the method returns false.
    /// </summary>
    private static bool TryReadKeyboardDirection(InputState input, out FocusDirection direction)
    {
        if (input.RawWasPressed(Key.LeftArrow)) { direction = FocusDirection.Left; return true; }
        if (input.RawWasPressed(Key.RightArrow)) { direction = FocusDirection.Right; return true; }
        if (input.RawWasPressed(Key.UpArrow)) { direction = FocusDirection.Up; return true; }
        if (input.RawWasPressed(Key.DownArrow)) { direction = FocusDirection.Down; return true; }
        direction = FocusDirection.Left;
        return false;
    }

    private static bool TryReadGamepadDirection(GamepadState pad, out FocusDirection direction)
    {
        if (pad.RawWasPressed(GamepadButton.DPadLeft)) { direction = FocusDirection.Left; return true; }
        if (pad.RawWasPressed(GamepadButton.DPadRight)) { direction = FocusDirection.Right; return true; }
        if (pad.RawWasPressed(GamepadButton.DPadUp)) { direction = FocusDirection.Up; return true; }
        if (pad.RawWasPressed(GamepadButton.DPadDown)) { direction = FocusDirection.Down; return true; }
        direction = FocusDirection.Left;
        return false;
    }

    /// <summary>
    /// Stick hysteresis per slot. A move fires once when the stronger axis reaches 0.65, and the
    /// latch re-arms only after both axes fall to 0.35 or below; between the two, nothing fires.
    /// The stronger axis picks the direction, and negative Y means Up. Example: (0.7, 0.2) gives
    /// Right, easing to 0.5 repeats nothing, and dropping to 0.3 re-arms.
    /// </summary>
    private bool TryReadGamepadAnalogDirection(GamepadState pad, int slot, out FocusDirection direction)
    {
        direction = FocusDirection.Left;
        if ((uint)slot >= (uint)_analogDirectionLatches.Length)
        {
            return false;
        }
        float x = pad.RawAxis(GamepadAxis.LeftX);
        float y = pad.RawAxis(GamepadAxis.LeftY);
        float horizontal = MathF.Abs(x);
        float vertical = MathF.Abs(y);
        float dominant = MathF.Max(horizontal, vertical);
        if (dominant <= 0.35f)
        {
            _analogDirectionLatches[slot] = null;
            return false;
        }
        if (_analogDirectionLatches[slot] is not null || dominant < 0.65f)
        {
            return false;
        }
        direction = horizontal >= vertical
            ? x < 0f ? FocusDirection.Left : FocusDirection.Right
            : y < 0f ? FocusDirection.Up : FocusDirection.Down;
        _analogDirectionLatches[slot] = direction;
        return true;
    }

    // Current order is creation order; this never persists or reinterprets indices.
    private bool TryMoveFocus(bool reverse, UiButtonComponent? current)
    {
        int count = _nodes.Count;
        if (count == 0)
        {
            return false;
        }
        int currentIndex = -1;
        if (current is not null)
        {
            for (int index = 0; index < count; index++)
            {
                if (_nodes[index].Button == current)
                {
                    currentIndex = index;
                    break;
                }
            }
        }
        int direction = reverse ? -1 : 1;
        // With no current button, a forward move starts from the last index so the first candidate
        // is index 0. A reverse move starts from 0 so the first candidate is the last node: with
        // five nodes, (0 - 1) % 5 is -1, which wraps to 4.
        int start = currentIndex >= 0 ? currentIndex : reverse ? 0 : count - 1;
        // Runs at most count steps, so the search visits every node once and may land back on the
        // current one.
        for (int offset = 1; offset <= count; offset++)
        {
            int candidate = (start + direction * offset) % count;
            if (candidate < 0)
            {
                candidate += count;
            }
            UiNode node = _nodes[candidate];
            if (IsFocusableNode(node))
            {
                SetFocus(node);
                return true;
            }
        }
        return false;
    }

    private bool HasFocusableNode()
    {
        for (int index = 0; index < _nodes.Count; index++)
        {
            UiNode node = _nodes[index];
            if (IsFocusableNode(node))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Spatial move from the focused button. Each other focusable node scores its centre distance
    /// along the direction plus four times its perpendicular offset, and nodes not strictly ahead
    /// are excluded. From a centre at (100, 100) moving Right, (200, 100) scores 100 and (150, 160)
    /// scores 50 + 240 = 290, so the first wins. With no valid current button, it falls back to the
    /// first focusable node in order.
    /// </summary>
    private bool TryMoveFocus(FocusDirection direction, UiButtonComponent? current)
    {
        if (current is null)
        {
            return TryMoveFocus(false, null);
        }
        int currentIndex = -1;
        UiNode currentNode = default;
        for (int index = 0; index < _nodes.Count; index++)
        {
            UiNode node = _nodes[index];
            if (node.Button == current)
            {
                currentIndex = index;
                currentNode = _nodes[index];
                break;
            }
        }
        if (currentIndex < 0 || !IsFocusableNode(currentNode))
        {
            return TryMoveFocus(false, null);
        }
        Vector2 center = new(currentNode.Rect.X + currentNode.Rect.Width * 0.5f, currentNode.Rect.Y + currentNode.Rect.Height * 0.5f);
        int best = -1;
        float bestScore = float.PositiveInfinity;
        for (int index = 0; index < _nodes.Count; index++)
        {
            if (index == currentIndex)
            {
                continue;
            }
            UiNode node = _nodes[index];
            if (!IsFocusableNode(node))
            {
                continue;
            }
            UiRect rect = node.Rect;
            float dx = rect.X + rect.Width * 0.5f - center.X;
            float dy = rect.Y + rect.Height * 0.5f - center.Y;
            float primary;
            float cross;
            switch (direction)
            {
                case FocusDirection.Left:
                    primary = -dx;
                    cross = MathF.Abs(dy);
                    break;
                case FocusDirection.Right:
                    primary = dx;
                    cross = MathF.Abs(dy);
                    break;
                case FocusDirection.Up:
                    primary = -dy;
                    cross = MathF.Abs(dx);
                    break;
                default:
                    primary = dy;
                    cross = MathF.Abs(dx);
                    break;
            }
            if (primary <= 0f)
            {
                continue;
            }
            float score = primary + cross * 4f;
            if (score < bestScore)
            {
                bestScore = score;
                best = index;
            }
        }
        if (best < 0)
        {
            return false;
        }
        UiNode target = _nodes[best];
        SetFocus(target);
        return true;
    }

    /// <summary>
    /// Focusable means the button allows focus and passes every activation check.
    /// </summary>
    private bool IsFocusableNode(in UiNode node) =>
        node.Button is { Focusable: true } && IsAccessibilityActivatableNode(node);

    /// <summary>
    /// Same eligibility as TryHit, plus a visible area after clipping. The button must be active,
    /// visible and interactable, on an input-eligible canvas in this world, still attached, and
    /// inside its own canvas's subtree.
    /// </summary>
    private bool IsAccessibilityActivatableNode(in UiNode node)
    {
        UiButtonComponent? button = node.Button;
        if (button is null || !button.ActiveInHierarchy || !button.Visible || !button.Interactable ||
            !IsCanvasInputEligible(node.Canvas) || !ReferenceEquals(button.Entity.World, _world) ||
            !IsNodeAttached(in node, button) || !IsWithinCanvas(in node))
        {
            return false;
        }
        UiRect visible = node.Rect.Intersect(node.Canvas.ResolvedRect);
        if (node.ClipRect is { } clip)
        {
            visible = visible.Intersect(clip);
        }
        return visible.Width > 0f && visible.Height > 0f;
    }

    /// <summary>
    /// Clears the previous button's flag only when focus changes buttons; focusing the same button
    /// again just refreshes its stored generations.
    /// </summary>
    private void SetFocus(in UiNode node)
    {
        if (_focus is { } previous && previous.Button != node.Button)
        {
            previous.Button.ClearFocus();
        }
        _focus = Capture(node);
        node.Button!.IsFocused = true;
    }

    private void ClearFocus()
    {
        if (_focus is { } focus)
        {
            focus.Button.ClearFocus();
        }
        _focus = null;
    }

    /// <summary>
    /// Left-button click routing. While a button is captured, the pointer belongs to it. Leaving
    /// the button cancels the press for good, so returning inside before release does not click. A
    /// release inside an uncanceled capture clicks at the pointer. Without a capture, the topmost
    /// button under the pointer is hovered, and a press focuses it and starts a capture.
    /// </summary>
    private void RouteMouse(InputState input)
    {
        Vector2 position = input.PointerPosition;
        if (_mouseCapture is { } active)
        {
            input.Consume(PointerButton.Left);
            bool found = TryFindCapture(in active, out UiNode captured);
            bool stillInside = found && ContainsCapturePoint(in captured, position, 0f);
            if (!_mouseCaptureCanceled && !stillInside)
            {
                _mouseCaptureCanceled = true;
            }
            if (!_mouseCaptureCanceled && found)
            {
                active.Button.IsHovered = true;
                active.Button.IsPressed = input.RawIsDown(PointerButton.Left);
            }
            else
            {
                active.Button.ResetInteraction();
            }
            // Releasing clears the capture whether or not a click is published.
            if (input.RawWasReleased(PointerButton.Left))
            {
                bool emit = !_mouseCaptureCanceled && found && stillInside;
                _mouseCapture = null;
                _mouseCaptureCanceled = false;
                active.Button.IsPressed = false;
                if (emit)
                {
                    PublishClick(active.Button, UiClickSource.Mouse, -1, position);
                }
            }
            else if (!input.RawIsDown(PointerButton.Left))
            {
                // A button that is up without a release event ends the capture silently, with no
                // click.
                active.Button.ResetInteraction();
                _mouseCapture = null;
                _mouseCaptureCanceled = false;
            }
            return;
        }

        if (!TryHit(position, out UiNode hit))
        {
            return;
        }
        hit.Button!.IsHovered = true;
        if (!input.RawWasPressed(PointerButton.Left))
        {
            return;
        }
        if (hit.Button.Focusable)
        {
            SetFocus(hit);
        }
        input.Consume(PointerButton.Left);
        CaptureTarget capture = Capture(hit);
        // A press and release within one frame clicks at once and keeps no capture.
        if (input.RawWasReleased(PointerButton.Left))
        {
            hit.Button.IsPressed = false;
            PublishClick(hit.Button, UiClickSource.Mouse, -1, position);
            return;
        }
        if (!input.RawIsDown(PointerButton.Left))
        {
            return;
        }
        _mouseCapture = capture;
        _mouseCaptureCanceled = false;
        hit.Button.IsPressed = true;
    }

    /// <summary>
    /// Touch routing in phases. New touches first try a scrollbar, then may start both a drag
    /// candidate and a button capture. Active touches then update scrollbar, drag and button
    /// captures in that order, ended touches finish them, and captures whose touch id vanished are
    /// dropped. Drag updates run before button updates, so a touch that starts dragging cancels its
    /// button in the same frame.
    /// </summary>
    private void RouteTouches(InputState input, int surfaceWidth, int surfaceHeight, double frameSeconds)
    {
        IReadOnlyList<Touch> began = input.Touch.RawBeganTouches;
        for (int index = 0; index < began.Count; index++)
        {
            Touch touch = began[index];
            // A scrollbar hit takes the touch outright and skips drag and button handling.
            if (FindTouchScrollbarCapture(touch.Id) < 0 &&
                TryCreateScrollbarCapture(touch.Id, touch.Position, out ScrollbarCapture created, out bool changed))
            {
                _touchScrollbarCaptures.Add(created);
                input.ConsumeTouch(touch.Id);
                if (changed)
                {
                    Build(surfaceWidth, surfaceHeight);
                }
                continue;
            }
            // A drag candidate does not claim the touch, so a button under it can still capture it
            // until dragging starts.
            if (FindTouchScrollCapture(touch.Id) < 0 &&
                TryCreateScrollDrag(touch.Id, touch.Position, out ScrollDragCapture drag))
            {
                _touchScrollCaptures.Add(drag);
            }
            if (FindTouchCapture(touch.Id) >= 0 || !TryHit(touch.Position, out UiNode hit))
            {
                continue;
            }
            if (hit.Button!.Focusable)
            {
                SetFocus(hit);
            }
            _touchCaptures.Add(new TouchCapture { Id = touch.Id, Target = Capture(hit) });
            input.ConsumeTouch(touch.Id);
        }

        IReadOnlyList<Touch> active = input.Touch.RawActiveTouches;
        for (int index = 0; index < active.Count; index++)
        {
            Touch touch = active[index];
            int scrollbarIndex = FindTouchScrollbarCapture(touch.Id);
            if (scrollbarIndex < 0)
            {
                continue;
            }
            input.ConsumeTouch(touch.Id);
            ScrollbarCapture capture = _touchScrollbarCaptures[scrollbarIndex];
            if (!capture.TrackPaging && capture.StepDirection == 0 &&
                TryFindScrollbarRegion(in capture, out ScrollRegion region) && ApplyScrollbarCapture(in capture, in region, touch.Position))
            {
                Build(surfaceWidth, surfaceHeight);
            }
        }

        for (int index = 0; index < active.Count; index++)
        {
            Touch touch = active[index];
            int captureIndex = FindTouchScrollCapture(touch.Id);
            if (captureIndex < 0)
            {
                continue;
            }
            ScrollDragCapture capture = _touchScrollCaptures[captureIndex];
            if (!TryFindScrollRegion(in capture, out ScrollRegion region))
            {
                RemoveTouchScrollCapture(captureIndex);
                continue;
            }
            if (!capture.Dragging)
            {
                float threshold = Math.Clamp(Finite(capture.Scroll.DragThreshold, 8f), 0f, 256f) * region.Canvas.ResolvedScale;
                if (Vector2.DistanceSquared(touch.Position, capture.Start) <= threshold * threshold)
                {
                    continue;
                }
                capture.Dragging = true;
                // Translation cancels a pending widget even when the pointer
                // returns under its final position before the phase ends.
                int buttonIndex = FindTouchCapture(touch.Id);
                if (buttonIndex >= 0)
                {
                    TouchCapture button = _touchCaptures[buttonIndex];
                    button.Canceled = true;
                    button.Target.Button.ResetInteraction();
                    _touchCaptures[buttonIndex] = button;
                }
            }
            Vector2 delta = touch.Position - capture.Last;
            capture.Last = touch.Position;
            bool changed = ApplyDrag(capture.Scroll, delta, frameSeconds);
            input.ConsumeTouch(touch.Id);
            _touchScrollCaptures[captureIndex] = capture;
            if (changed)
            {
                Build(surfaceWidth, surfaceHeight);
            }
        }

        for (int index = 0; index < active.Count; index++)
        {
            Touch touch = active[index];
            int captureIndex = FindTouchCapture(touch.Id);
            if (captureIndex < 0)
            {
                continue;
            }
            input.ConsumeTouch(touch.Id);
            TouchCapture capture = _touchCaptures[captureIndex];
            if (!capture.Canceled && TryFindCapture(in capture.Target, out UiNode target))
            {
                // TouchSlop widens the button's rect by that many content units times scale; the
                // clip and the canvas rect are not widened. Leaving the widened rect cancels the
                // press for the rest of the touch.
                float padding = Math.Max(0f, Finite(target.Canvas.TouchSlop, 0f)) * target.Canvas.ResolvedScale;
                if (ContainsCapturePoint(in target, touch.Position, padding))
                {
                    capture.Target.Button.IsHovered = true;
                    capture.Target.Button.IsPressed = true;
                }
                else
                {
                    capture.Canceled = true;
                    _touchCaptures[captureIndex] = capture;
                }
            }
            else
            {
                // A capture whose button no longer resolves is cancelled rather than removed, so
                // the touch stays claimed until it ends.
                capture.Canceled = true;
                _touchCaptures[captureIndex] = capture;
            }
        }

        IReadOnlyList<Touch> ended = input.Touch.RawEndedTouches;
        for (int index = 0; index < ended.Count; index++)
        {
            Touch touch = ended[index];
            // An ended scrollbar touch only releases its capture.
            int scrollbarIndex = FindTouchScrollbarCapture(touch.Id);
            if (scrollbarIndex >= 0)
            {
                input.ConsumeTouch(touch.Id);
                RemoveTouchScrollbarCapture(scrollbarIndex);
                continue;
            }
            int scrollIndex = FindTouchScrollCapture(touch.Id);
            if (scrollIndex >= 0)
            {
                // A drag that never passed its threshold leaves the touch unclaimed here, so its
                // button capture below can still click.
                if (_touchScrollCaptures[scrollIndex].Dragging)
                {
                    input.ConsumeTouch(touch.Id);
                }
                RemoveTouchScrollCapture(scrollIndex);
            }
            int captureIndex = FindTouchCapture(touch.Id);
            if (captureIndex < 0)
            {
                continue;
            }
            input.ConsumeTouch(touch.Id);
            TouchCapture capture = _touchCaptures[captureIndex];
            RemoveTouchCapture(captureIndex);
            // A touch in the Cancelled phase never clicks; otherwise the end point must still be
            // inside the slop-widened button.
            if (touch.Phase != TouchPhase.Cancelled && !capture.Canceled &&
                TryFindCapture(in capture.Target, out UiNode target))
            {
                float padding = Math.Max(0f, Finite(target.Canvas.TouchSlop, 0f)) * target.Canvas.ResolvedScale;
                if (ContainsCapturePoint(in target, touch.Position, padding))
                {
                    PublishClick(capture.Target.Button, UiClickSource.Touch, touch.Id, touch.Position);
                }
            }
        }

        // Drops captures whose touch id appears in neither the active list nor the ended list.
        for (int index = _touchCaptures.Count - 1; index >= 0; index--)
        {
            int id = _touchCaptures[index].Id;
            if (!ContainsTouch(active, id) && !ContainsTouch(ended, id))
            {
                RemoveTouchCapture(index);
            }
        }
        for (int index = _touchScrollCaptures.Count - 1; index >= 0; index--)
        {
            int id = _touchScrollCaptures[index].Id;
            if (!ContainsTouch(active, id) && !ContainsTouch(ended, id))
            {
                RemoveTouchScrollCapture(index);
            }
        }
        for (int index = _touchScrollbarCaptures.Count - 1; index >= 0; index--)
        {
            int id = _touchScrollbarCaptures[index].Id;
            if (!ContainsTouch(active, id) && !ContainsTouch(ended, id))
            {
                RemoveTouchScrollbarCapture(index);
            }
        }
    }

    private int FindTouchScrollbarCapture(int id)
    {
        for (int index = 0; index < _touchScrollbarCaptures.Count; index++)
        {
            if (_touchScrollbarCaptures[index].Id == id)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Swap-with-last removal runs in constant time; list order is not used because lookups go by
    /// id.
    /// </summary>
    private void RemoveTouchScrollbarCapture(int index)
    {
        int last = _touchScrollbarCaptures.Count - 1;
        _touchScrollbarCaptures[index] = _touchScrollbarCaptures[last];
        _touchScrollbarCaptures.RemoveAt(last);
    }

    private int FindTouchScrollCapture(int id)
    {
        for (int index = 0; index < _touchScrollCaptures.Count; index++)
        {
            if (_touchScrollCaptures[index].Id == id)
            {
                return index;
            }
        }
        return -1;
    }

    private void RemoveTouchScrollCapture(int index)
    {
        int last = _touchScrollCaptures.Count - 1;
        _touchScrollCaptures[index] = _touchScrollCaptures[last];
        _touchScrollCaptures.RemoveAt(last);
    }

    /// <summary>
    /// Finds the topmost interactable button containing the point, tested against the canvas rect,
    /// the node rect and the clip. Nodes without a button never hit, so panels and text do not
    /// block buttons beneath them.
    /// </summary>
    private bool TryHit(Vector2 position, out UiNode result)
    {
        for (int index = _nodes.Count - 1; index >= 0; index--)
        {
            UiNode node = _nodes[index];
            UiButtonComponent? button = node.Button;
            if (button is null || !button.ActiveInHierarchy || !button.Visible || !button.Interactable ||
                !IsCanvasInputEligible(node.Canvas) || !ReferenceEquals(button.Entity.World, _world) || !IsNodeAttached(in node, button) ||
                !IsWithinCanvas(in node))
            {
                continue;
            }
            if (!node.Canvas.ResolvedRect.Contains(position) || !node.Rect.Contains(position))
            {
                continue;
            }
            if (node.ClipRect is { } clip && !clip.Contains(position))
            {
                continue;
            }
            result = node;
            return true;
        }
        result = default;
        return false;
    }

    /// <summary>
    /// Revalidates a stored capture against the current frame. All six generation counters must
    /// match those stored at capture time. Then the last node with the same button and canvas must
    /// still pass the hit-test eligibility checks.
    /// </summary>
    private bool TryFindCapture(in CaptureTarget capture, out UiNode result)
    {
        UiButtonComponent button = capture.Button;
        UiCanvasComponent canvas = capture.Canvas;
        Entity? buttonEntity = button.Entity;
        Entity? canvasEntity = canvas.Entity;
        if (buttonEntity is null || canvasEntity is null ||
            buttonEntity.MembershipGeneration != capture.ButtonMembership ||
            canvasEntity.MembershipGeneration != capture.CanvasMembership ||
            button.LifecycleGeneration != capture.ButtonLifecycle ||
            canvas.LifecycleGeneration != capture.CanvasLifecycle ||
            buttonEntity.HierarchyGeneration != capture.ButtonHierarchy ||
            canvasEntity.HierarchyGeneration != capture.CanvasHierarchy)
        {
            result = default;
            return false;
        }
        for (int index = _nodes.Count - 1; index >= 0; index--)
        {
            UiNode node = _nodes[index];
            if (node.Button != button || node.Canvas != canvas)
            {
                continue;
            }
            UiButtonComponent nodeButton = button!;
            if (nodeButton.ActiveInHierarchy && nodeButton.Visible && nodeButton.Interactable &&
                IsCanvasInputEligible(node.Canvas) && ReferenceEquals(nodeButton.Entity!.World, _world) &&
                IsNodeAttached(in node, nodeButton) && IsWithinCanvas(in node))
            {
                result = node;
                return true;
            }
        }
        result = default;
        return false;
    }

    /// <summary>
    /// A canvas takes input when it is active, visible and receiving input; while a modal is
    /// active, only that modal qualifies.
    /// </summary>
    private bool IsCanvasInputEligible(UiCanvasComponent canvas) =>
        canvas is { ActiveInHierarchy: true, Visible: true, ReceiveInput: true } &&
        (_activeModalCanvas is null || ReferenceEquals(canvas, _activeModalCanvas));

    /// <summary>
    /// Swallows input while a modal canvas is active, after the UI has routed its own. Every
    /// canvas's ResolvedRect is the whole surface, so the pointer and touch checks cover the entire
    /// screen. Tab, arrows, Enter, Space and A are claimed on the keyboard, and D-pad, A and the
    /// left stick on every connected pad.
    /// </summary>
    private void BlockModalBackdropInput(InputState input)
    {
        UiCanvasComponent? modal = _activeModalCanvas;
        if (modal is null)
        {
            return;
        }
        if (modal.ResolvedRect.Contains(input.PointerPosition))
        {
            if (input.RawIsDown(PointerButton.Left) || input.RawWasReleased(PointerButton.Left))
            {
                input.Consume(PointerButton.Left);
            }
            if (input.RawScrollDelta != 0f)
            {
                input.ConsumeScroll();
            }
        }
        ConsumeModalKey(input, Key.Tab);
        ConsumeModalKey(input, Key.LeftArrow);
        ConsumeModalKey(input, Key.RightArrow);
        ConsumeModalKey(input, Key.UpArrow);
        ConsumeModalKey(input, Key.DownArrow);
        ConsumeModalKey(input, Key.Enter);
        ConsumeModalKey(input, Key.Space);
        ConsumeModalKey(input, Key.A);
        for (int slot = 0; slot < input.Gamepads.Count; slot++)
        {
            GamepadState pad = input.Gamepad(slot);
            if (!pad.Connected)
            {
                continue;
            }
            ConsumeModalButton(pad, GamepadButton.DPadLeft);
            ConsumeModalButton(pad, GamepadButton.DPadRight);
            ConsumeModalButton(pad, GamepadButton.DPadUp);
            ConsumeModalButton(pad, GamepadButton.DPadDown);
            ConsumeModalButton(pad, GamepadButton.A);
            pad.Consume(GamepadAxis.LeftX);
            pad.Consume(GamepadAxis.LeftY);
        }
        ConsumeModalTouches(input, input.Touch.RawBeganTouches, modal.ResolvedRect);
        ConsumeModalTouches(input, input.Touch.RawActiveTouches, modal.ResolvedRect);
        ConsumeModalTouches(input, input.Touch.RawEndedTouches, modal.ResolvedRect);
    }

    private static void ConsumeModalKey(InputState input, Key key)
    {
        if (input.RawIsDown(key) || input.RawWasReleased(key))
        {
            input.Consume(key);
        }
    }

    private static void ConsumeModalButton(GamepadState pad, GamepadButton button)
    {
        if (pad.RawIsDown(button) || pad.RawWasReleased(button))
        {
            pad.Consume(button);
        }
    }

    /// <summary>
    /// Claims each touch in the list whose position lies inside the rect.
    /// </summary>
    private static void ConsumeModalTouches(InputState input, IReadOnlyList<Touch> touches, UiRect rect)
    {
        for (int index = 0; index < touches.Count; index++)
        {
            if (rect.Contains(touches[index].Position))
            {
                input.ConsumeTouch(touches[index].Id);
            }
        }
    }

    /// <summary>
    /// Records the button and canvas with their entity and component generations, so later lookups
    /// can tell whether any of them moved on.
    /// </summary>
    private static CaptureTarget Capture(in UiNode node)
    {
        UiButtonComponent button = node.Button!;
        UiCanvasComponent canvas = node.Canvas;
        return new CaptureTarget(button, canvas,
            button.Entity!.MembershipGeneration, canvas.Entity!.MembershipGeneration,
            button.LifecycleGeneration, canvas.LifecycleGeneration,
            button.Entity.HierarchyGeneration, canvas.Entity.HierarchyGeneration);
    }

    /// <summary>
    /// The pointer must lie in the canvas rect, in the node rect widened by the padding, and in the
    /// clip when present; the padding does not widen the clip.
    /// </summary>
    private static bool ContainsCapturePoint(in UiNode node, Vector2 position, float widgetPadding)
    {
        if (!node.Canvas.ResolvedRect.Contains(position) || !node.Rect.Contains(position, widgetPadding))
        {
            return false;
        }
        return node.ClipRect?.Contains(position) ?? true;
    }

    /// <summary>
    /// The canvas and button components, and the rect transform when present and active, must still
    /// be in their entities' component lists.
    /// </summary>
    private static bool IsNodeAttached(in UiNode node, UiButtonComponent button)
    {
        if (!IsAttached(node.Canvas.Entity!, node.Canvas) || !IsAttached(button.Entity!, button))
        {
            return false;
        }
        return node.Transform is null || node.Transform.ActiveInHierarchy && IsAttached(node.Transform.Entity!, node.Transform);
    }

    /// <summary>
    /// Reference scan over the entity's components.
    /// </summary>
    private static bool IsAttached(Entity entity, Component component)
    {
        IReadOnlyList<Component> owned = entity.Components;
        for (int index = 0; index < owned.Count; index++)
        {
            if (ReferenceEquals(owned[index], component))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True only when the node's entity is the canvas entity or lies under it with no other canvas
    /// in between, and both share a world. Nodes under a nested canvas belong to that canvas.
    /// </summary>
    private static bool IsWithinCanvas(in UiNode node)
    {
        Entity? canvasEntity = node.Canvas.Entity;
        if (!ReferenceEquals(canvasEntity!.World, node.Entity.World))
        {
            return false;
        }
        for (Entity? entity = node.Entity; entity is not null; entity = entity.Parent)
        {
            if (ReferenceEquals(entity, canvasEntity))
            {
                return true;
            }
            if (entity.Get<UiCanvasComponent>() is not null)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Linear scan of the current nodes for this button component.
    /// </summary>
    private bool ContainsButton(UiButtonComponent button)
    {
        for (int index = 0; index < _nodes.Count; index++)
        {
            if (_nodes[index].Button == button)
            {
                return true;
            }
        }
        return false;
    }

    private static bool ContainsTouch(IReadOnlyList<Touch> touches, int id)
    {
        for (int index = 0; index < touches.Count; index++)
        {
            if (touches[index].Id == id)
            {
                return true;
            }
        }
        return false;
    }

    private int FindTouchCapture(int id)
    {
        for (int index = 0; index < _touchCaptures.Count; index++)
        {
            if (_touchCaptures[index].Id == id)
            {
                return index;
            }
        }
        return -1;
    }

    private void RemoveTouchCapture(int index)
    {
        int last = _touchCaptures.Count - 1;
        _touchCaptures[index] = _touchCaptures[last];
        _touchCaptures.RemoveAt(last);
    }

    /// <summary>
    /// Publishes a click with the button's entity, the source, a pointer id and a position. The
    /// pointer id is -1 for mouse, keyboard and accessibility, the slot for gamepads, and the touch
    /// id for touch.
    /// </summary>
    private void PublishClick(UiButtonComponent button, UiClickSource source, int pointerId, Vector2 position)
    {
        UiClickEvent evt = new(button.Entity!, button, source, pointerId, position);
        _world.Events.Publish(in evt);
    }

    /// <summary>
    /// Drops every pointer and touch capture and resets hover and press on captured buttons; focus
    /// and the stick latches are kept.
    /// </summary>
    private void CancelAllCaptures()
    {
        if (_mouseCapture is { } mouse)
        {
            mouse.Button.ResetInteraction();
        }
        _mouseCapture = null;
        _mouseCaptureCanceled = false;
        _mouseScrollCapture = null;
        _mouseScrollbarCapture = null;
        // The caller cannot distinguish cancellation from release, so both
        // cancel pending input and clear retained enabled presentation flags.
        for (int index = 0; index < _touchCaptures.Count; index++)
        {
            TouchCapture capture = _touchCaptures[index];
            capture.Target.Button.ResetInteraction();
        }
        _touchCaptures.Clear();
        _touchScrollCaptures.Clear();
        _touchScrollbarCaptures.Clear();
    }

    private enum FocusDirection : byte
    {
        Left,
        Right,
        Up,
        Down
    }

    /// <summary>
    /// One laid-out element: its canvas, entity, pixel rect, optional clip, and the components
    /// found on it at build time. A non-null ScrollOverlay marks a scrollbar overlay node, which
    /// carries no other components.
    /// </summary>
    private readonly record struct UiNode(
        UiCanvasComponent Canvas,
        Entity Entity,
        UiRect Rect,
        UiRect? ClipRect,
        UiRectTransformComponent? Transform,
        UiPanelComponent? Panel,
        UiImageComponent? Image,
        UiTextComponent? Text,
        UiButtonComponent? Button,
        UiThemeComponent? Theme,
        UiAccessibilityComponent? Accessibility,
        UiScrollViewComponent? ScrollOverlay);

    /// <summary>
    /// Pending stack item. ForcedRect is a layout-group slot. ScrollOverlay marks a deferred
    /// scrollbar entry whose ParentRect is the scroll view's own rect. Theme is the inherited
    /// theme.
    /// </summary>
    private readonly record struct LayoutEntry(Entity Entity, UiRect ParentRect, float Scale, UiRect? ForcedRect, UiRect? ClipRect, UiScrollViewComponent? ScrollOverlay = null, UiThemeComponent? Theme = null);

    /// <summary>
    /// ViewportRect is the view's rect cut to the canvas, used for scrollbar geometry. HitRect is
    /// that rect cut further by inherited clips, used for pointer tests. ViewportWidth and
    /// ViewportHeight are the uncut rect size in pixels.
    /// </summary>
    private readonly record struct ScrollRegion(
        UiCanvasComponent Canvas,
        Entity Entity,
        UiScrollViewComponent Scroll,
        UiRect ViewportRect,
        UiRect HitRect,
        float ViewportWidth,
        float ViewportHeight);

    /// <summary>
    /// Track, thumb and arrow rects are in screen pixels; MaxX and MaxY are scroll limits in
    /// content units.
    /// </summary>
    private readonly record struct ScrollbarGeometry(
        bool Horizontal,
        bool Vertical,
        UiRect HorizontalTrack,
        UiRect HorizontalThumb,
        UiRect HorizontalDecrease,
        UiRect HorizontalIncrease,
        UiRect VerticalTrack,
        UiRect VerticalThumb,
        UiRect VerticalDecrease,
        UiRect VerticalIncrease,
        float MaxX,
        float MaxY);

    /// <summary>
    /// Stored target plus the generation counters taken when it was captured or focused.
    /// </summary>
    private readonly record struct CaptureTarget(
        UiButtonComponent Button,
        UiCanvasComponent Canvas,
        long ButtonMembership,
        long CanvasMembership,
        long ButtonLifecycle,
        long CanvasLifecycle,
        long ButtonHierarchy,
        long CanvasHierarchy);

    /// <summary>
    /// A wrapped line: its first metric index, child count, summed main size including spacing,
    /// largest cross size, and total flex weight.
    /// </summary>
    private struct LayoutLine
    {
        public int Start;
        public int Count;
        public float Main;
        public float Cross;
        public float Flex;
    }

    /// <summary>
    /// Per-child main basis, cross size and flex weight, in pixels except the weight.
    /// </summary>
    private struct LayoutMetric
    {
        public float Main;
        public float Cross;
        public float Flex;
    }

    /// <summary>
    /// Id is the touch id, or -1 for the mouse. Start feeds the drag threshold and Last the
    /// per-frame delta; Dragging stays set once the threshold is passed.
    /// </summary>
    private struct ScrollDragCapture
    {
        public int Id;
        public UiScrollViewComponent Scroll;
        public Vector2 Start;
        public Vector2 Last;
        public bool Dragging;
        public long Membership;
        public long Hierarchy;
        public long Lifecycle;
    }

    /// <summary>
    /// StepDirection is -1 or 1 for arrow presses and 0 otherwise, and TrackPaging marks a track
    /// press. Only captures with neither follow the pointer, using StartPointer and StartOffset.
    /// </summary>
    private struct ScrollbarCapture
    {
        public int Id;
        public UiScrollViewComponent Scroll;
        public bool Horizontal;
        public bool TrackPaging;
        public int StepDirection;
        public float StartPointer;
        public float StartOffset;
        public long Membership;
        public long Hierarchy;
        public long Lifecycle;
    }

    /// <summary>
    /// Canceled is sticky: once it is set, the touch can no longer click.
    /// </summary>
    private struct TouchCapture
    {
        public int Id;
        public CaptureTarget Target;
        public bool Canceled;
    }
}
