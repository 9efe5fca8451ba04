namespace Lornera.Engine.Net.Runtime;

[Flags]
public enum NetworkTransformSnapshotFlags : byte
{
    None = 0,
    Teleport = 1,
}
