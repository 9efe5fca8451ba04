namespace Lornera.Engine.Framework;

/// <summary>Header of a save document.</summary>
public readonly record struct SaveMetadata(int Version, SaveScope Scope, long UtcTicks, string Name);
