using System;

namespace Lornera.Engine.Net.Abstractions;

/// <summary>
/// Marks a record whose <c>Serialize(Writer)</c> and static <c>Deserialize(Reader)</c> carry it on the wire,
/// field by field in declaration order.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class NetworkSerializableAttribute : Attribute
{
}
