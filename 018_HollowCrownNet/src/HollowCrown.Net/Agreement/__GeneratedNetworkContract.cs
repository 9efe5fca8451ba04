/*
 * Holds one fixed unsigned constant, Hash, visible only inside its assembly; nothing in this file
 * computes or checks it.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Lornera.Engine.Net.Abstractions;
using Lornera.Engine.Net.Generated;
using Lornera.Engine.Net.Serialization;

namespace Lornera.Engine.Net.Generated;

internal static class __GeneratedNetworkContract
{
    internal const uint Hash = 2344147675u;
}
