/*
 * Declares sampler options for texture addressing, filtering and depth comparison.
 */
namespace Lornera.Engine.Graphics;

public enum AddressMode : byte { ClampToEdge, Repeat, MirrorRepeat }
public enum FilterMode : byte { Nearest, Linear }
public enum CompareFunction : byte { Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
