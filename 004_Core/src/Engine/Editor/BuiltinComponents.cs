/*
 * Exposes editable properties of built-in engine components through typed accessor pairs. Each Get
 * method returns one property of a UI, physics, light, camera or render-settings component, and
 * the matching Set method writes the new value back. No clamping, conversion or validation is done
 * here, and nothing is cached between calls. The Uses methods check a body's Shape or
 * MaterialPreset to tell whether a given shape or friction field applies. The Create methods
 * return Vector3.Zero as the starting value for a new vertex-list entry. Accessors is a private
 * nested type of the static BuiltinComponents, so only code inside BuiltinComponents can reach
 * these internal instance methods.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Editor;

public static partial class BuiltinComponents
{
    private sealed partial class Accessors
    {
        /// <summary>
        /// Stores v in the component's Value exactly as given. A null or empty string is not
        /// rejected here. Every accessor in this class dereferences c without a null check, so a
        /// null component throws NullReferenceException on the first property access.
        /// </summary>
        internal void SetAccessibilityValue(Lornera.Engine.Framework.UiAccessibilityComponent c, string v)
        {
            c.Value = v;
        }

        /// <summary>
        /// Reads Hidden from the accessibility component. Its setter writes only that flag and
        /// leaves Value and LiveRegion as they are, so each accessor changes one property in
        /// isolation.
        /// </summary>
        internal bool GetAccessibilityHidden(Lornera.Engine.Framework.UiAccessibilityComponent c)
        {
            return c.Hidden;
        }

        internal void SetAccessibilityHidden(Lornera.Engine.Framework.UiAccessibilityComponent c, bool v)
        {
            c.Hidden = v;
        }

        /// <summary>
        /// Returns the stored LiveRegion enum. C# does not check enum ranges, so a value cast from
        /// an undefined integer would come back unchanged.
        /// </summary>
        internal Lornera.Engine.Framework.UiAccessibilityLiveRegion GetAccessibilityLiveRegion(
            Lornera.Engine.Framework.UiAccessibilityComponent c
        )
        {
            return c.LiveRegion;
        }

        /// <summary>
        /// Writes the LiveRegion value as given. No check here limits it to the declared enum
        /// members.
        /// </summary>
        internal void SetAccessibilityLiveRegion(
            Lornera.Engine.Framework.UiAccessibilityComponent c,
            Lornera.Engine.Framework.UiAccessibilityLiveRegion v
        )
        {
            c.LiveRegion = v;
        }

        /// <summary>
        /// The panel accessors start here. They cover UseTheme, Color and Visible, and each pair
        /// touches only its own property. Setting UseTheme does not change the stored Color, so
        /// both values stay on the component side by side.
        /// </summary>
        internal bool GetPanelUseTheme(Lornera.Engine.Framework.UiPanelComponent c)
        {
            return c.UseTheme;
        }

        internal void SetPanelUseTheme(Lornera.Engine.Framework.UiPanelComponent c, bool v)
        {
            c.UseTheme = v;
        }

        /// <summary>
        /// Returns the panel's Color property of type Lornera.Engine.Core.Color. The image tint and
        /// text color accessors below are typed the same way.
        /// </summary>
        internal Lornera.Engine.Core.Color GetPanelColor(Lornera.Engine.Framework.UiPanelComponent c)
        {
            return c.Color;
        }

        /// <summary>
        /// Assigns the new color without any check on its channels. Whatever range the Color type
        /// allows is stored as is.
        /// </summary>
        internal void SetPanelColor(
            Lornera.Engine.Framework.UiPanelComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.Color = v;
        }

        /// <summary>
        /// Visible is read straight from the panel. The image, text and button accessors below use
        /// the same pattern for their own Visible property.
        /// </summary>
        internal bool GetPanelVisible(Lornera.Engine.Framework.UiPanelComponent c)
        {
            return c.Visible;
        }

        internal void SetPanelVisible(Lornera.Engine.Framework.UiPanelComponent c, bool v)
        {
            c.Visible = v;
        }

        /// <summary>
        /// The image accessors start here. As with the panel, UseTheme is stored separately from
        /// the explicit values such as Tint and TextureAsset.
        /// </summary>
        internal bool GetImageUseTheme(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.UseTheme;
        }

        internal void SetImageUseTheme(Lornera.Engine.Framework.UiImageComponent c, bool v)
        {
            c.UseTheme = v;
        }

        /// <summary>
        /// Returns the TextureAsset string as stored. This class does not resolve it or check that
        /// it names anything.
        /// </summary>
        internal string GetImageTextureAsset(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.TextureAsset;
        }

        /// <summary>
        /// Assigns the asset string directly. Null, empty or unknown names all pass through
        /// unchanged.
        /// </summary>
        internal void SetImageTextureAsset(Lornera.Engine.Framework.UiImageComponent c, string v)
        {
            c.TextureAsset = v;
        }

        internal Lornera.Engine.Core.Color GetImageTint(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.Tint;
        }

        /// <summary>
        /// Stores the tint color. It is independent of TextureAsset, so changing the texture keeps
        /// the tint.
        /// </summary>
        internal void SetImageTint(
            Lornera.Engine.Framework.UiImageComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.Tint = v;
        }

        /// <summary>
        /// PreserveAspect is a plain bool flag. This class does not use it to adjust the borders or
        /// any other property.
        /// </summary>
        internal bool GetImagePreserveAspect(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.PreserveAspect;
        }

        internal void SetImagePreserveAspect(Lornera.Engine.Framework.UiImageComponent c, bool v)
        {
            c.PreserveAspect = v;
        }

        /// <summary>
        /// Each of the four border floats has its own getter and setter, and none affects the
        /// others. For example, setting BorderLeft to 8 leaves BorderTop, BorderRight and
        /// BorderBottom at their earlier values.
        /// </summary>
        internal float GetImageBorderLeft(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.BorderLeft;
        }

        /// <summary>
        /// The left border float is stored as given. Negative, zero or NaN values are not filtered
        /// here, and the same holds for the other three border setters.
        /// </summary>
        internal void SetImageBorderLeft(Lornera.Engine.Framework.UiImageComponent c, float v)
        {
            c.BorderLeft = v;
        }

        internal float GetImageBorderTop(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.BorderTop;
        }

        internal void SetImageBorderTop(Lornera.Engine.Framework.UiImageComponent c, float v)
        {
            c.BorderTop = v;
        }

        internal float GetImageBorderRight(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.BorderRight;
        }

        internal void SetImageBorderRight(Lornera.Engine.Framework.UiImageComponent c, float v)
        {
            c.BorderRight = v;
        }

        internal float GetImageBorderBottom(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.BorderBottom;
        }

        internal void SetImageBorderBottom(Lornera.Engine.Framework.UiImageComponent c, float v)
        {
            c.BorderBottom = v;
        }

        /// <summary>
        /// Visible for the image is separate from the panel's Visible, because it belongs to a
        /// different component type.
        /// </summary>
        internal bool GetImageVisible(Lornera.Engine.Framework.UiImageComponent c)
        {
            return c.Visible;
        }

        internal void SetImageVisible(Lornera.Engine.Framework.UiImageComponent c, bool v)
        {
            c.Visible = v;
        }

        /// <summary>
        /// The text accessors start here. They cover theming, content, color, size, both
        /// alignments, wrapping, overflow, line limit and visibility.
        /// </summary>
        internal bool GetTextUseTheme(Lornera.Engine.Framework.UiTextComponent c)
        {
            return c.UseTheme;
        }

        internal void SetTextUseTheme(Lornera.Engine.Framework.UiTextComponent c, bool v)
        {
            c.UseTheme = v;
        }

        /// <summary>
        /// GetTextValue reads the component's Text property. The accessor name and the property
        /// name differ.
        /// </summary>
        internal string GetTextValue(Lornera.Engine.Framework.UiTextComponent c)
        {
            return c.Text;
        }

        /// <summary>
        /// Writes the string into Text. A null or empty string is stored as given.
        /// </summary>
        internal void SetTextValue(Lornera.Engine.Framework.UiTextComponent c, string v)
        {
            c.Text = v;
        }

        internal Lornera.Engine.Core.Color GetTextColor(Lornera.Engine.Framework.UiTextComponent c)
        {
            return c.Color;
        }

        internal void SetTextColor(
            Lornera.Engine.Framework.UiTextComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.Color = v;
        }

        /// <summary>
        /// PixelHeight is a float that is passed through unchanged. Zero or negative sizes are not
        /// rejected by this class.
        /// </summary>
        internal float GetTextPixelHeight(Lornera.Engine.Framework.UiTextComponent c)
        {
            return c.PixelHeight;
        }

        internal void SetTextPixelHeight(Lornera.Engine.Framework.UiTextComponent c, float v)
        {
            c.PixelHeight = v;
        }

        /// <summary>
        /// Horizontal alignment uses the Framework HudAlign enum. The vertical alignment accessors
        /// below use the Scene TextVerticalAlignment enum, so the two axes have different types.
        /// </summary>
        internal Lornera.Engine.Framework.HudAlign GetTextAlignment(
            Lornera.Engine.Framework.UiTextComponent c
        )
        {
            return c.Alignment;
        }

        internal void SetTextAlignment(
            Lornera.Engine.Framework.UiTextComponent c,
            Lornera.Engine.Framework.HudAlign v
        )
        {
            c.Alignment = v;
        }

        internal Lornera.Engine.Scene.TextVerticalAlignment GetTextVerticalAlignment(
            Lornera.Engine.Framework.UiTextComponent c
        )
        {
            return c.VerticalAlignment;
        }

        internal void SetTextVerticalAlignment(
            Lornera.Engine.Framework.UiTextComponent c,
            Lornera.Engine.Scene.TextVerticalAlignment v
        )
        {
            c.VerticalAlignment = v;
        }

        /// <summary>
        /// Wrap uses the Scene TextWrapMode enum. It is stored independently of Overflow and
        /// MaxLines.
        /// </summary>
        internal Lornera.Engine.Scene.TextWrapMode GetTextWrap(
            Lornera.Engine.Framework.UiTextComponent c
        )
        {
            return c.Wrap;
        }

        internal void SetTextWrap(
            Lornera.Engine.Framework.UiTextComponent c,
            Lornera.Engine.Scene.TextWrapMode v
        )
        {
            c.Wrap = v;
        }

        /// <summary>
        /// Overflow uses the Scene TextOverflowMode enum and is returned exactly as stored.
        /// </summary>
        internal Lornera.Engine.Scene.TextOverflowMode GetTextOverflow(
            Lornera.Engine.Framework.UiTextComponent c
        )
        {
            return c.Overflow;
        }

        internal void SetTextOverflow(
            Lornera.Engine.Framework.UiTextComponent c,
            Lornera.Engine.Scene.TextOverflowMode v
        )
        {
            c.Overflow = v;
        }

        /// <summary>
        /// MaxLines is a plain int. Zero and negative values are not rejected here and are returned
        /// as set.
        /// </summary>
        internal int GetTextMaxLines(Lornera.Engine.Framework.UiTextComponent c)
        {
            return c.MaxLines;
        }

        /// <summary>
        /// Stores the line limit as given. No relation to Wrap or Overflow is enforced when it
        /// changes.
        /// </summary>
        internal void SetTextMaxLines(Lornera.Engine.Framework.UiTextComponent c, int v)
        {
            c.MaxLines = v;
        }

        internal bool GetTextVisible(Lornera.Engine.Framework.UiTextComponent c)
        {
            return c.Visible;
        }

        internal void SetTextVisible(Lornera.Engine.Framework.UiTextComponent c, bool v)
        {
            c.Visible = v;
        }

        /// <summary>
        /// The button accessors start here. They cover UseTheme, Interactable, Focusable, Visible,
        /// DrawBackground and five state colors.
        /// </summary>
        internal bool GetButtonUseTheme(Lornera.Engine.Framework.UiButtonComponent c)
        {
            return c.UseTheme;
        }

        internal void SetButtonUseTheme(Lornera.Engine.Framework.UiButtonComponent c, bool v)
        {
            c.UseTheme = v;
        }

        /// <summary>
        /// Interactable and Focusable are separate flags. Setting one does not change the other, so
        /// a button can end up with any of the four combinations.
        /// </summary>
        internal bool GetButtonInteractable(Lornera.Engine.Framework.UiButtonComponent c)
        {
            return c.Interactable;
        }

        internal void SetButtonInteractable(Lornera.Engine.Framework.UiButtonComponent c, bool v)
        {
            c.Interactable = v;
        }

        internal bool GetButtonFocusable(Lornera.Engine.Framework.UiButtonComponent c)
        {
            return c.Focusable;
        }

        internal void SetButtonFocusable(Lornera.Engine.Framework.UiButtonComponent c, bool v)
        {
            c.Focusable = v;
        }

        internal bool GetButtonVisible(Lornera.Engine.Framework.UiButtonComponent c)
        {
            return c.Visible;
        }

        internal void SetButtonVisible(Lornera.Engine.Framework.UiButtonComponent c, bool v)
        {
            c.Visible = v;
        }

        /// <summary>
        /// DrawBackground is a bool stored apart from the colors. Turning it off keeps all five
        /// color values on the component.
        /// </summary>
        internal bool GetButtonDrawBackground(Lornera.Engine.Framework.UiButtonComponent c)
        {
            return c.DrawBackground;
        }

        internal void SetButtonDrawBackground(Lornera.Engine.Framework.UiButtonComponent c, bool v)
        {
            c.DrawBackground = v;
        }

        /// <summary>
        /// Returns NormalColor. The hover, pressed, focused and disabled colors each have their own
        /// property and accessor pair.
        /// </summary>
        internal Lornera.Engine.Core.Color GetButtonNormalColor(
            Lornera.Engine.Framework.UiButtonComponent c
        )
        {
            return c.NormalColor;
        }

        internal void SetButtonNormalColor(
            Lornera.Engine.Framework.UiButtonComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.NormalColor = v;
        }

        /// <summary>
        /// HoverColor is read separately from NormalColor. Nothing here derives one from the other.
        /// </summary>
        internal Lornera.Engine.Core.Color GetButtonHoverColor(
            Lornera.Engine.Framework.UiButtonComponent c
        )
        {
            return c.HoverColor;
        }

        internal void SetButtonHoverColor(
            Lornera.Engine.Framework.UiButtonComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.HoverColor = v;
        }

        /// <summary>
        /// PressedColor is returned as stored. There is no fallback to any other state color in
        /// this code.
        /// </summary>
        internal Lornera.Engine.Core.Color GetButtonPressedColor(
            Lornera.Engine.Framework.UiButtonComponent c
        )
        {
            return c.PressedColor;
        }

        internal void SetButtonPressedColor(
            Lornera.Engine.Framework.UiButtonComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.PressedColor = v;
        }

        /// <summary>
        /// FocusedColor is independent of the Focusable flag, so it stays stored even when
        /// Focusable is false.
        /// </summary>
        internal Lornera.Engine.Core.Color GetButtonFocusedColor(
            Lornera.Engine.Framework.UiButtonComponent c
        )
        {
            return c.FocusedColor;
        }

        internal void SetButtonFocusedColor(
            Lornera.Engine.Framework.UiButtonComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.FocusedColor = v;
        }

        /// <summary>
        /// DisabledColor is independent of Interactable and keeps its value whichever state the
        /// button is in.
        /// </summary>
        internal Lornera.Engine.Core.Color GetButtonDisabledColor(
            Lornera.Engine.Framework.UiButtonComponent c
        )
        {
            return c.DisabledColor;
        }

        internal void SetButtonDisabledColor(
            Lornera.Engine.Framework.UiButtonComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.DisabledColor = v;
        }

        /// <summary>
        /// The 2D physics body accessors start here. BodyType and Shape use enums from
        /// Physics.Physics2D, while the material preset enum comes from Framework.
        /// </summary>
        internal Lornera.Engine.Physics.Physics2D.BodyType2D GetBody2DBodyType(
            Lornera.Engine.Framework.PhysicsBody2D c
        )
        {
            return c.BodyType;
        }

        internal void SetBody2DBodyType(
            Lornera.Engine.Framework.PhysicsBody2D c,
            Lornera.Engine.Physics.Physics2D.BodyType2D v
        )
        {
            c.BodyType = v;
        }

        /// <summary>
        /// Shape drives the Uses predicates below. Changing it leaves Radius, Vertices, CapsuleA
        /// and CapsuleB as they were; it only changes which of them the predicates report as
        /// applying.
        /// </summary>
        internal Lornera.Engine.Physics.Physics2D.ShapeType2D GetBody2DShape(
            Lornera.Engine.Framework.PhysicsBody2D c
        )
        {
            return c.Shape;
        }

        internal void SetBody2DShape(
            Lornera.Engine.Framework.PhysicsBody2D c,
            Lornera.Engine.Physics.Physics2D.ShapeType2D v
        )
        {
            c.Shape = v;
        }

        /// <summary>
        /// Radius is stored whatever the Shape is. UsesRadius2D tells whether the current shape
        /// applies it.
        /// </summary>
        internal float GetBody2DRadius(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Radius;
        }

        internal void SetBody2DRadius(Lornera.Engine.Framework.PhysicsBody2D c, float v)
        {
            c.Radius = v;
        }

        /// <summary>
        /// Returns true only for Circle and Capsule. For example, a Capsule body gives true here,
        /// and UsesCapsuleA2D and UsesCapsuleB2D are also true. A Polygon body gives false here,
        /// and only UsesVertices2D is true.
        /// </summary>
        internal bool UsesRadius2D(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            // Reads Shape into a local once, so both comparisons test the same value.
            Lornera.Engine.Physics.Physics2D.ShapeType2D shape = c.Shape;
            bool result;
            // Either match sets result to true. Every other shape value, including undefined enum
            // values, falls to the else branch and gives false.
            if (
                shape == Lornera.Engine.Physics.Physics2D.ShapeType2D.Circle
                || shape == Lornera.Engine.Physics.Physics2D.ShapeType2D.Capsule
            )
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns the component's Vertices list. This class has no setter for it, so a caller
        /// makes changes through the IList it gets back.
        /// </summary>
        internal IList<System.Numerics.Vector3> GetBody2DVertices(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Vertices;
        }

        /// <summary>
        /// Returns a zero vector as the initial value for a new 2D vertex entry. It does not read
        /// any component, so it needs no argument.
        /// </summary>
        internal System.Numerics.Vector3 CreateVertex2D()
        {
            return System.Numerics.Vector3.Zero;
        }

        /// <summary>
        /// True only when Shape is Polygon. For Circle or Capsule the vertex list stays stored but
        /// is reported as not applying.
        /// </summary>
        internal bool UsesVertices2D(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Shape == Lornera.Engine.Physics.Physics2D.ShapeType2D.Polygon;
        }

        /// <summary>
        /// CapsuleA is a Vector3 even though it belongs to a 2D body. It is returned exactly as
        /// stored.
        /// </summary>
        internal System.Numerics.Vector3 GetBody2DCapsuleA(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.CapsuleA;
        }

        /// <summary>
        /// Writes the capsule's first point without checking it against CapsuleB or Radius.
        /// </summary>
        internal void SetBody2DCapsuleA(
            Lornera.Engine.Framework.PhysicsBody2D c,
            System.Numerics.Vector3 v
        )
        {
            c.CapsuleA = v;
        }

        /// <summary>
        /// True only for a Capsule shape, the same test that UsesCapsuleB2D makes. For a given body
        /// the two predicates therefore always agree.
        /// </summary>
        internal bool UsesCapsuleA2D(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Shape == Lornera.Engine.Physics.Physics2D.ShapeType2D.Capsule;
        }

        /// <summary>
        /// CapsuleB is also a Vector3 and has its own getter and setter. Points A and B are never
        /// linked by this class.
        /// </summary>
        internal System.Numerics.Vector3 GetBody2DCapsuleB(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.CapsuleB;
        }

        internal void SetBody2DCapsuleB(
            Lornera.Engine.Framework.PhysicsBody2D c,
            System.Numerics.Vector3 v
        )
        {
            c.CapsuleB = v;
        }

        internal bool UsesCapsuleB2D(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Shape == Lornera.Engine.Physics.Physics2D.ShapeType2D.Capsule;
        }

        /// <summary>
        /// AngleDegrees is a float in degrees as the property name says. This class does not wrap
        /// it into a range such as 0 to 360, so 450 is stored as 450.
        /// </summary>
        internal float GetBody2DAngleDegrees(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.AngleDegrees;
        }

        internal void SetBody2DAngleDegrees(Lornera.Engine.Framework.PhysicsBody2D c, float v)
        {
            c.AngleDegrees = v;
        }

        /// <summary>
        /// The initial linear velocity of the 2D body is stored as a Vector3. The initial angular
        /// velocity below is a single float.
        /// </summary>
        internal System.Numerics.Vector3 GetBody2DInitialLinearVelocity(
            Lornera.Engine.Framework.PhysicsBody2D c
        )
        {
            return c.InitialLinearVelocity;
        }

        internal void SetBody2DInitialLinearVelocity(
            Lornera.Engine.Framework.PhysicsBody2D c,
            System.Numerics.Vector3 v
        )
        {
            c.InitialLinearVelocity = v;
        }

        /// <summary>
        /// The 2D angular velocity is one float. The 3D body stores this value as a Vector3
        /// instead.
        /// </summary>
        internal float GetBody2DInitialAngularVelocity(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.InitialAngularVelocity;
        }

        internal void SetBody2DInitialAngularVelocity(Lornera.Engine.Framework.PhysicsBody2D c, float v)
        {
            c.InitialAngularVelocity = v;
        }

        /// <summary>
        /// Density is passed through unchanged. Zero or negative values are not rejected here.
        /// </summary>
        internal float GetBody2DDensity(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Density;
        }

        internal void SetBody2DDensity(Lornera.Engine.Framework.PhysicsBody2D c, float v)
        {
            c.Density = v;
        }

        /// <summary>
        /// MaterialPreset decides what UsesCustomFriction2D and UsesCustomRestitution2D return.
        /// Friction and Restitution stay stored whichever preset is chosen.
        /// </summary>
        internal Lornera.Engine.Framework.PhysicsMaterialPreset GetBody2DMaterialPreset(
            Lornera.Engine.Framework.PhysicsBody2D c
        )
        {
            return c.MaterialPreset;
        }

        internal void SetBody2DMaterialPreset(
            Lornera.Engine.Framework.PhysicsBody2D c,
            Lornera.Engine.Framework.PhysicsMaterialPreset v
        )
        {
            c.MaterialPreset = v;
        }

        /// <summary>
        /// Returns the stored Friction even when the preset is not Custom. Whether it applies is
        /// reported only by UsesCustomFriction2D.
        /// </summary>
        internal float GetBody2DFriction(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Friction;
        }

        internal void SetBody2DFriction(Lornera.Engine.Framework.PhysicsBody2D c, float v)
        {
            c.Friction = v;
        }

        /// <summary>
        /// True only when MaterialPreset is Custom. For example, setting the preset to Custom turns
        /// both this and UsesCustomRestitution2D to true, and choosing any other preset turns both
        /// to false.
        /// </summary>
        internal bool UsesCustomFriction2D(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.MaterialPreset
                == Lornera.Engine.Framework.PhysicsMaterialPreset.Custom;
        }

        /// <summary>
        /// Restitution is stored independently of Friction. Both keep their values through preset
        /// changes.
        /// </summary>
        internal float GetBody2DRestitution(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Restitution;
        }

        internal void SetBody2DRestitution(Lornera.Engine.Framework.PhysicsBody2D c, float v)
        {
            c.Restitution = v;
        }

        /// <summary>
        /// Uses the same Custom check as the friction predicate, so the two always return the same
        /// result for one body.
        /// </summary>
        internal bool UsesCustomRestitution2D(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.MaterialPreset
                == Lornera.Engine.Framework.PhysicsMaterialPreset.Custom;
        }

        /// <summary>
        /// FixedRotation is a plain bool. It does not alter the stored InitialAngularVelocity.
        /// </summary>
        internal bool GetBody2DFixedRotation(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.FixedRotation;
        }

        internal void SetBody2DFixedRotation(Lornera.Engine.Framework.PhysicsBody2D c, bool v)
        {
            c.FixedRotation = v;
        }

        /// <summary>
        /// Bullet is a separate bool flag with no link to BodyType in this code.
        /// </summary>
        internal bool GetBody2DBullet(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.Bullet;
        }

        internal void SetBody2DBullet(Lornera.Engine.Framework.PhysicsBody2D c, bool v)
        {
            c.Bullet = v;
        }

        /// <summary>
        /// CategoryBits is held as a signed int, so all 32 bits can be set. For example, -1 sets
        /// every bit and is returned as -1.
        /// </summary>
        internal int GetBody2DCategoryBits(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.CategoryBits;
        }

        /// <summary>
        /// Stores the category mask unchanged. No relation to MaskBits is checked.
        /// </summary>
        internal void SetBody2DCategoryBits(Lornera.Engine.Framework.PhysicsBody2D c, int v)
        {
            c.CategoryBits = v;
        }

        /// <summary>
        /// MaskBits is a signed int like CategoryBits and passes through without masking or range
        /// checks.
        /// </summary>
        internal int GetBody2DMaskBits(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.MaskBits;
        }

        internal void SetBody2DMaskBits(Lornera.Engine.Framework.PhysicsBody2D c, int v)
        {
            c.MaskBits = v;
        }

        /// <summary>
        /// GroupIndex is a signed int. Negative, zero and positive values are all stored as given.
        /// </summary>
        internal int GetBody2DGroupIndex(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.GroupIndex;
        }

        internal void SetBody2DGroupIndex(Lornera.Engine.Framework.PhysicsBody2D c, int v)
        {
            c.GroupIndex = v;
        }

        /// <summary>
        /// IsSensor is a bool that is stored separately from the collision bits and the shape.
        /// </summary>
        internal bool GetBody2DIsSensor(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.IsSensor;
        }

        internal void SetBody2DIsSensor(Lornera.Engine.Framework.PhysicsBody2D c, bool v)
        {
            c.IsSensor = v;
        }

        /// <summary>
        /// UserData is a plain int that is returned as stored. This class gives it no meaning.
        /// </summary>
        internal int GetBody2DUserData(Lornera.Engine.Framework.PhysicsBody2D c)
        {
            return c.UserData;
        }

        internal void SetBody2DUserData(Lornera.Engine.Framework.PhysicsBody2D c, int v)
        {
            c.UserData = v;
        }

        /// <summary>
        /// The 3D body accessors start here. They mirror the 2D set but use Physics.Physics3D
        /// enums, HalfExtents, HalfHeight and a hull vertex list.
        /// </summary>
        internal Lornera.Engine.Physics.Physics3D.BodyType3D GetBody3DBodyType(
            Lornera.Engine.Framework.PhysicsBody3D c
        )
        {
            return c.BodyType;
        }

        internal void SetBody3DBodyType(
            Lornera.Engine.Framework.PhysicsBody3D c,
            Lornera.Engine.Physics.Physics3D.BodyType3D v
        )
        {
            c.BodyType = v;
        }

        /// <summary>
        /// The 3D Shape drives UsesRadius3D, UsesHalfExtents3D, UsesHalfHeight3D and
        /// UsesHullVertices3D. Changing it clears none of the stored size fields.
        /// </summary>
        internal Lornera.Engine.Physics.Physics3D.ShapeType3D GetBody3DShape(
            Lornera.Engine.Framework.PhysicsBody3D c
        )
        {
            return c.Shape;
        }

        internal void SetBody3DShape(
            Lornera.Engine.Framework.PhysicsBody3D c,
            Lornera.Engine.Physics.Physics3D.ShapeType3D v
        )
        {
            c.Shape = v;
        }

        /// <summary>
        /// Radius is stored whatever the 3D shape is. UsesRadius3D reports whether the current
        /// shape applies it.
        /// </summary>
        internal float GetBody3DRadius(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.Radius;
        }

        internal void SetBody3DRadius(Lornera.Engine.Framework.PhysicsBody3D c, float v)
        {
            c.Radius = v;
        }

        /// <summary>
        /// True only for Sphere and Capsule. For example, a Capsule body also gives true from
        /// UsesHalfHeight3D but false from UsesHalfExtents3D and UsesHullVertices3D. A Box body
        /// gives true only from UsesHalfExtents3D.
        /// </summary>
        internal bool UsesRadius3D(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            // Shape is read into a local once, so both comparisons see the same value.
            Lornera.Engine.Physics.Physics3D.ShapeType3D shape = c.Shape;
            bool result;
            if (
                shape == Lornera.Engine.Physics.Physics3D.ShapeType3D.Sphere
                || shape == Lornera.Engine.Physics.Physics3D.ShapeType3D.Capsule
            )
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// HalfExtents is a Vector3 of half sizes per axis. For example, a box two units wide would
        /// store 1 on that axis, since the property holds half extents.
        /// </summary>
        internal System.Numerics.Vector3 GetBody3DHalfExtents(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.HalfExtents;
        }

        internal void SetBody3DHalfExtents(
            Lornera.Engine.Framework.PhysicsBody3D c,
            System.Numerics.Vector3 v
        )
        {
            c.HalfExtents = v;
        }

        /// <summary>
        /// True only when Shape is Box. Sphere, Capsule and Convex bodies keep their HalfExtents,
        /// but it is reported as not applying.
        /// </summary>
        internal bool UsesHalfExtents3D(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.Shape == Lornera.Engine.Physics.Physics3D.ShapeType3D.Box;
        }

        /// <summary>
        /// HalfHeight is a single float stored independently of Radius.
        /// </summary>
        internal float GetBody3DHalfHeight(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.HalfHeight;
        }

        internal void SetBody3DHalfHeight(Lornera.Engine.Framework.PhysicsBody3D c, float v)
        {
            c.HalfHeight = v;
        }

        /// <summary>
        /// True only for Capsule. This is the one 3D shape for which two predicates hold at once,
        /// this one and UsesRadius3D.
        /// </summary>
        internal bool UsesHalfHeight3D(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.Shape == Lornera.Engine.Physics.Physics3D.ShapeType3D.Capsule;
        }

        /// <summary>
        /// Returns the HullVertices list. As with the 2D vertices, there is no setter here, so
        /// changes go through the returned IList.
        /// </summary>
        internal IList<System.Numerics.Vector3> GetBody3DHullVertices(
            Lornera.Engine.Framework.PhysicsBody3D c
        )
        {
            return c.HullVertices;
        }

        /// <summary>
        /// Returns a zero vector as the initial value for a new hull vertex entry. It needs no
        /// component.
        /// </summary>
        internal System.Numerics.Vector3 CreateHullVertex3D()
        {
            return System.Numerics.Vector3.Zero;
        }

        /// <summary>
        /// True only for Convex, so hull vertices are reported as applying to that shape alone.
        /// </summary>
        internal bool UsesHullVertices3D(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.Shape == Lornera.Engine.Physics.Physics3D.ShapeType3D.Convex;
        }

        /// <summary>
        /// The 3D initial linear velocity is a Vector3 and is returned as stored.
        /// </summary>
        internal System.Numerics.Vector3 GetBody3DInitialLinearVelocity(
            Lornera.Engine.Framework.PhysicsBody3D c
        )
        {
            return c.InitialLinearVelocity;
        }

        internal void SetBody3DInitialLinearVelocity(
            Lornera.Engine.Framework.PhysicsBody3D c,
            System.Numerics.Vector3 v
        )
        {
            c.InitialLinearVelocity = v;
        }

        /// <summary>
        /// Unlike the 2D body, the 3D angular velocity is a Vector3 rather than one float.
        /// </summary>
        internal System.Numerics.Vector3 GetBody3DInitialAngularVelocity(
            Lornera.Engine.Framework.PhysicsBody3D c
        )
        {
            return c.InitialAngularVelocity;
        }

        internal void SetBody3DInitialAngularVelocity(
            Lornera.Engine.Framework.PhysicsBody3D c,
            System.Numerics.Vector3 v
        )
        {
            c.InitialAngularVelocity = v;
        }

        /// <summary>
        /// The 3D Density is passed through without range checks.
        /// </summary>
        internal float GetBody3DDensity(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.Density;
        }

        internal void SetBody3DDensity(Lornera.Engine.Framework.PhysicsBody3D c, float v)
        {
            c.Density = v;
        }

        /// <summary>
        /// The 3D MaterialPreset uses the same Framework enum as the 2D body and drives the two
        /// custom predicates below.
        /// </summary>
        internal Lornera.Engine.Framework.PhysicsMaterialPreset GetBody3DMaterialPreset(
            Lornera.Engine.Framework.PhysicsBody3D c
        )
        {
            return c.MaterialPreset;
        }

        internal void SetBody3DMaterialPreset(
            Lornera.Engine.Framework.PhysicsBody3D c,
            Lornera.Engine.Framework.PhysicsMaterialPreset v
        )
        {
            c.MaterialPreset = v;
        }

        /// <summary>
        /// Returns the stored 3D Friction whatever the preset is.
        /// </summary>
        internal float GetBody3DFriction(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.Friction;
        }

        internal void SetBody3DFriction(Lornera.Engine.Framework.PhysicsBody3D c, float v)
        {
            c.Friction = v;
        }

        /// <summary>
        /// True only when the preset is Custom, exactly as in the 2D version.
        /// </summary>
        internal bool UsesCustomFriction3D(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.MaterialPreset
                == Lornera.Engine.Framework.PhysicsMaterialPreset.Custom;
        }

        /// <summary>
        /// The 3D Restitution is stored independently of Friction.
        /// </summary>
        internal float GetBody3DRestitution(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.Restitution;
        }

        internal void SetBody3DRestitution(Lornera.Engine.Framework.PhysicsBody3D c, float v)
        {
            c.Restitution = v;
        }

        /// <summary>
        /// Uses the same Custom test as UsesCustomFriction3D, so both always agree.
        /// </summary>
        internal bool UsesCustomRestitution3D(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.MaterialPreset
                == Lornera.Engine.Framework.PhysicsMaterialPreset.Custom;
        }

        /// <summary>
        /// FixedRotation on the 3D body is a single bool with no per-axis setting.
        /// </summary>
        internal bool GetBody3DFixedRotation(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.FixedRotation;
        }

        internal void SetBody3DFixedRotation(Lornera.Engine.Framework.PhysicsBody3D c, bool v)
        {
            c.FixedRotation = v;
        }

        /// <summary>
        /// The 3D Bullet flag is stored as given.
        /// </summary>
        internal bool GetBody3DBullet(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.Bullet;
        }

        internal void SetBody3DBullet(Lornera.Engine.Framework.PhysicsBody3D c, bool v)
        {
            c.Bullet = v;
        }

        /// <summary>
        /// The 3D CategoryBits is a signed int, just as for the 2D body, so -1 sets all 32 bits.
        /// </summary>
        internal int GetBody3DCategoryBits(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.CategoryBits;
        }

        internal void SetBody3DCategoryBits(Lornera.Engine.Framework.PhysicsBody3D c, int v)
        {
            c.CategoryBits = v;
        }

        /// <summary>
        /// The 3D MaskBits is also a signed int and passes through unchanged.
        /// </summary>
        internal int GetBody3DMaskBits(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.MaskBits;
        }

        internal void SetBody3DMaskBits(Lornera.Engine.Framework.PhysicsBody3D c, int v)
        {
            c.MaskBits = v;
        }

        /// <summary>
        /// The 3D GroupIndex accepts any int value.
        /// </summary>
        internal int GetBody3DGroupIndex(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.GroupIndex;
        }

        internal void SetBody3DGroupIndex(Lornera.Engine.Framework.PhysicsBody3D c, int v)
        {
            c.GroupIndex = v;
        }

        /// <summary>
        /// The 3D IsSensor is a bool that is stored apart from the other fields.
        /// </summary>
        internal bool GetBody3DIsSensor(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.IsSensor;
        }

        internal void SetBody3DIsSensor(Lornera.Engine.Framework.PhysicsBody3D c, bool v)
        {
            c.IsSensor = v;
        }

        /// <summary>
        /// The 3D UserData is an int that is returned as stored.
        /// </summary>
        internal int GetBody3DUserData(Lornera.Engine.Framework.PhysicsBody3D c)
        {
            return c.UserData;
        }

        internal void SetBody3DUserData(Lornera.Engine.Framework.PhysicsBody3D c, int v)
        {
            c.UserData = v;
        }

        /// <summary>
        /// The light accessors start here. Type uses the Scene LightType enum, and Color, Intensity
        /// and Range are stored independently of it.
        /// </summary>
        internal Lornera.Engine.Scene.LightType GetLightType(
            Lornera.Engine.Framework.LightComponent c
        )
        {
            return c.Type;
        }

        internal void SetLightType(
            Lornera.Engine.Framework.LightComponent c,
            Lornera.Engine.Scene.LightType v
        )
        {
            c.Type = v;
        }

        /// <summary>
        /// The light Color uses the same Core Color type as the UI accessors.
        /// </summary>
        internal Lornera.Engine.Core.Color GetLightColor(
            Lornera.Engine.Framework.LightComponent c
        )
        {
            return c.Color;
        }

        internal void SetLightColor(
            Lornera.Engine.Framework.LightComponent c,
            Lornera.Engine.Core.Color v
        )
        {
            c.Color = v;
        }

        /// <summary>
        /// Intensity is a float that is not clamped here. Zero and negative values are stored as
        /// given.
        /// </summary>
        internal float GetLightIntensity(Lornera.Engine.Framework.LightComponent c)
        {
            return c.Intensity;
        }

        internal void SetLightIntensity(Lornera.Engine.Framework.LightComponent c, float v)
        {
            c.Intensity = v;
        }

        /// <summary>
        /// Range is kept whatever the light Type is. There is no Uses predicate for lights in this
        /// class.
        /// </summary>
        internal float GetLightRange(Lornera.Engine.Framework.LightComponent c)
        {
            return c.Range;
        }

        internal void SetLightRange(Lornera.Engine.Framework.LightComponent c, float v)
        {
            c.Range = v;
        }

        /// <summary>
        /// The camera accessors start here. The Projection enum comes from Scene.
        /// </summary>
        internal Lornera.Engine.Scene.ProjectionKind GetCameraProjection(
            Lornera.Engine.Framework.CameraComponent c
        )
        {
            return c.Projection;
        }

        internal void SetCameraProjection(
            Lornera.Engine.Framework.CameraComponent c,
            Lornera.Engine.Scene.ProjectionKind v
        )
        {
            c.Projection = v;
        }

        /// <summary>
        /// FieldOfViewDegrees is stored whatever the Projection is. Unlike the physics bodies,
        /// cameras have no Uses predicate here.
        /// </summary>
        internal float GetCameraFieldOfViewDegrees(Lornera.Engine.Framework.CameraComponent c)
        {
            return c.FieldOfViewDegrees;
        }

        internal void SetCameraFieldOfViewDegrees(Lornera.Engine.Framework.CameraComponent c, float v)
        {
            c.FieldOfViewDegrees = v;
        }

        /// <summary>
        /// OrthographicSize stays stored alongside the field of view, so switching Projection keeps
        /// both values.
        /// </summary>
        internal float GetCameraOrthographicSize(Lornera.Engine.Framework.CameraComponent c)
        {
            return c.OrthographicSize;
        }

        internal void SetCameraOrthographicSize(Lornera.Engine.Framework.CameraComponent c, float v)
        {
            c.OrthographicSize = v;
        }

        /// <summary>
        /// NearPlane is written without any check against FarPlane. For example, a near of 100 with
        /// a far of 10 would be stored as given.
        /// </summary>
        internal float GetCameraNearPlane(Lornera.Engine.Framework.CameraComponent c)
        {
            return c.NearPlane;
        }

        internal void SetCameraNearPlane(Lornera.Engine.Framework.CameraComponent c, float v)
        {
            c.NearPlane = v;
        }

        /// <summary>
        /// FarPlane is independent of NearPlane in this class.
        /// </summary>
        internal float GetCameraFarPlane(Lornera.Engine.Framework.CameraComponent c)
        {
            return c.FarPlane;
        }

        internal void SetCameraFarPlane(Lornera.Engine.Framework.CameraComponent c, float v)
        {
            c.FarPlane = v;
        }

        /// <summary>
        /// Priority is a plain int. Negative values and equal values on several cameras are not
        /// prevented here.
        /// </summary>
        internal int GetCameraPriority(Lornera.Engine.Framework.CameraComponent c)
        {
            return c.Priority;
        }

        internal void SetCameraPriority(Lornera.Engine.Framework.CameraComponent c, int v)
        {
            c.Priority = v;
        }

        /// <summary>
        /// The render-settings accessors start here. Every pair maps one property of
        /// RenderSettingsComponent to a float, bool or enum without conversion.
        /// </summary>
        internal float GetRenderExposure(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Exposure;
        }

        internal void SetRenderExposure(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.Exposure = v;
        }

        /// <summary>
        /// Tonemap uses the Scene TonemapMode enum and is returned as stored.
        /// </summary>
        internal Lornera.Engine.Scene.TonemapMode GetRenderTonemap(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Tonemap;
        }

        internal void SetRenderTonemap(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            Lornera.Engine.Scene.TonemapMode v
        )
        {
            c.Tonemap = v;
        }

        /// <summary>
        /// Fxaa is a bool toggle with no parameters of its own in this class.
        /// </summary>
        internal bool GetRenderFxaa(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Fxaa;
        }

        internal void SetRenderFxaa(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            bool v
        )
        {
            c.Fxaa = v;
        }

        /// <summary>
        /// The Bloom toggle is separate from BloomThreshold and BloomIntensity. Turning it off
        /// keeps both floats stored for when it is turned back on.
        /// </summary>
        internal bool GetRenderBloom(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Bloom;
        }

        internal void SetRenderBloom(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            bool v
        )
        {
            c.Bloom = v;
        }

        /// <summary>
        /// BloomThreshold is a float that is not clamped here.
        /// </summary>
        internal float GetRenderBloomThreshold(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.BloomThreshold;
        }

        internal void SetRenderBloomThreshold(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.BloomThreshold = v;
        }

        internal float GetRenderBloomIntensity(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.BloomIntensity;
        }

        internal void SetRenderBloomIntensity(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.BloomIntensity = v;
        }

        /// <summary>
        /// The Ssao toggle likewise sits apart from SsaoRadius and SsaoIntensity, which keep their
        /// values while it is off.
        /// </summary>
        internal bool GetRenderSsao(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Ssao;
        }

        internal void SetRenderSsao(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            bool v
        )
        {
            c.Ssao = v;
        }

        /// <summary>
        /// SsaoRadius is passed through unchanged, including zero and negative values.
        /// </summary>
        internal float GetRenderSsaoRadius(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.SsaoRadius;
        }

        internal void SetRenderSsaoRadius(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.SsaoRadius = v;
        }

        internal float GetRenderSsaoIntensity(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.SsaoIntensity;
        }

        internal void SetRenderSsaoIntensity(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.SsaoIntensity = v;
        }

        /// <summary>
        /// AmbientIntensity is a float with no range enforced by this class.
        /// </summary>
        internal float GetRenderAmbientIntensity(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.AmbientIntensity;
        }

        internal void SetRenderAmbientIntensity(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.AmbientIntensity = v;
        }

        /// <summary>
        /// Reflections is a float, not a bool, and so is ScreenSpaceReflections. Each is returned
        /// as stored.
        /// </summary>
        internal float GetRenderReflections(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Reflections;
        }

        internal void SetRenderReflections(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.Reflections = v;
        }

        internal float GetRenderScreenSpaceReflections(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.ScreenSpaceReflections;
        }

        internal void SetRenderScreenSpaceReflections(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.ScreenSpaceReflections = v;
        }

        /// <summary>
        /// ScreenSpaceReflectionsGloss is stored apart from the ScreenSpaceReflections float.
        /// Setting either leaves the other unchanged.
        /// </summary>
        internal float GetRenderScreenSpaceReflectionsGloss(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.ScreenSpaceReflectionsGloss;
        }

        internal void SetRenderScreenSpaceReflectionsGloss(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.ScreenSpaceReflectionsGloss = v;
        }

        /// <summary>
        /// The DepthOfField toggle is separate from its three float parameters: focus distance,
        /// focus range and max blur.
        /// </summary>
        internal bool GetRenderDepthOfField(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.DepthOfField;
        }

        internal void SetRenderDepthOfField(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            bool v
        )
        {
            c.DepthOfField = v;
        }

        /// <summary>
        /// DofFocusDistance is written without any check against DofFocusRange.
        /// </summary>
        internal float GetRenderDofFocusDistance(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.DofFocusDistance;
        }

        internal void SetRenderDofFocusDistance(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.DofFocusDistance = v;
        }

        internal float GetRenderDofFocusRange(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.DofFocusRange;
        }

        internal void SetRenderDofFocusRange(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.DofFocusRange = v;
        }

        /// <summary>
        /// DofMaxBlur is a float that is passed through unchanged.
        /// </summary>
        internal float GetRenderDofMaxBlur(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.DofMaxBlur;
        }

        internal void SetRenderDofMaxBlur(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.DofMaxBlur = v;
        }

        /// <summary>
        /// Contrast, Saturation, Temperature and Tint are separate float properties. None of them
        /// is clamped or tied to another here.
        /// </summary>
        internal float GetRenderContrast(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Contrast;
        }

        internal void SetRenderContrast(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.Contrast = v;
        }

        internal float GetRenderSaturation(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Saturation;
        }

        internal void SetRenderSaturation(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.Saturation = v;
        }

        internal float GetRenderTemperature(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Temperature;
        }

        internal void SetRenderTemperature(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.Temperature = v;
        }

        /// <summary>
        /// This Tint is a float on the render settings. It is a different property from the
        /// Color-typed Tint on the image component.
        /// </summary>
        internal float GetRenderTint(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Tint;
        }

        internal void SetRenderTint(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.Tint = v;
        }

        /// <summary>
        /// Vignette is a float that is stored as given.
        /// </summary>
        internal float GetRenderVignette(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.Vignette;
        }

        internal void SetRenderVignette(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.Vignette = v;
        }

        /// <summary>
        /// ChromaticAberration is a float passed through without any checks.
        /// </summary>
        internal float GetRenderChromaticAberration(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.ChromaticAberration;
        }

        internal void SetRenderChromaticAberration(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.ChromaticAberration = v;
        }

        /// <summary>
        /// FilmGrain is a float with no range enforced here.
        /// </summary>
        internal float GetRenderFilmGrain(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.FilmGrain;
        }

        internal void SetRenderFilmGrain(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.FilmGrain = v;
        }

        /// <summary>
        /// GodRays is a float, not a bool. GodRaysDensity and GodRaysDecay are separate properties.
        /// </summary>
        internal float GetRenderGodRays(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.GodRays;
        }

        internal void SetRenderGodRays(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.GodRays = v;
        }

        /// <summary>
        /// GodRaysDensity is read and written on its own. Changing it does not touch GodRays.
        /// </summary>
        internal float GetRenderGodRaysDensity(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.GodRaysDensity;
        }

        internal void SetRenderGodRaysDensity(
            Lornera.Engine.Framework.RenderSettingsComponent c,
            float v
        )
        {
            c.GodRaysDensity = v;
        }

        /// <summary>
        /// Returns GodRaysDecay as stored on the component.
        /// </summary>
        internal float GetRenderGodRaysDecay(
            Lornera.Engine.Framework.RenderSettingsComponent c
        )
        {
            return c.GodRaysDecay;
        }
    }
}
