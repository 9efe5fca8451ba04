using System;
using System.Security.Cryptography;
using System.Text;

namespace Lornera.Engine.Net.Runtime
{
    /// <summary>
    /// Authenticates connections that present a shared secret token.
    /// </summary>
    /// <remarks>
    /// Token comparison uses a fixed-time equality check so a mismatch leaks no timing
    /// information about how many leading bytes matched. — For anything beyond development
    /// and trusted networks, supply a real <see cref="IAuthenticator"/> (per-user tokens,
    /// a session ticket exchanged over HTTPS, or mutual TLS) instead of a shared secret.
    /// </remarks>
    public sealed class TokenAuthenticator : IAuthenticator
    {
        private readonly byte[] _token;

        /// <summary>Creates an authenticator that accepts the given token.</summary>
        public TokenAuthenticator(byte[] token)
        {
            ArgumentNullException.ThrowIfNull(token);
            // Copied so later edits to the caller's array cannot change the accepted token.
            _token = (byte[])token.Clone();
        }

        /// <summary>Creates an authenticator from a UTF-8 string token.</summary>
        public TokenAuthenticator(string token)
        {
            ArgumentNullException.ThrowIfNull(token);
            // Clients must send exactly these UTF-8 bytes, with no normalisation or trimming
            // applied.
            _token = Encoding.UTF8.GetBytes(token);
        }

        /// <inheritdoc />
        public bool Authenticate(NetworkConnection connection, byte[] payload)
        {
            // A null payload is rejected outright, and differing lengths make FixedTimeEquals
            // return false.
            return payload != null && CryptographicOperations.FixedTimeEquals(payload, _token);
        }
    }
}
