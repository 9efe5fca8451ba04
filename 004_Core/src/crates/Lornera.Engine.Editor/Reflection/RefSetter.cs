namespace Lornera.Engine.Editor;

/// <summary>
/// Generic <c>ref</c> setter: writes <paramref name="value"/> into a member of <paramref name="target"/>, which is
/// taken by ref so struct owners are written in place.
/// </summary>
public delegate void RefSetter<S, V>(ref S target, V value);
