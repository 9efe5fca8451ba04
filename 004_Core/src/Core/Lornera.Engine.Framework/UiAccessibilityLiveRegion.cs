/*
 * Accessibility live-region setting stored as a byte, with Off as the zero default.
 */
namespace Lornera.Engine.Framework;

public enum UiAccessibilityLiveRegion : byte
{
    Off,
    Polite,
    Assertive,
}
