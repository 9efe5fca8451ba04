/*
 * Routes native WGPU callbacks, which carry only an integer token, back to the managed router that
 * registered that token, and stores their results. Each router puts itself in a static table under
 * a unique nonzero token when constructed and removes itself on Dispose. A caller calls Begin for
 * an operation to get a generation, hands the token and generation to the native side, and later
 * reads Result. The static Complete stores a result only when the generation still matches and no
 * result is stored yet. Error and device-lost reports update shared state under the same lock,
 * which Snapshot exposes and the optional sink receives.
 */
using System.Collections.Concurrent;

namespace Lornera.Engine.Graphics.Backends.WgpuNative;

internal sealed class WgpuNativeCallbackRouter : IDisposable
{
    private static readonly ConcurrentDictionary<nint, WgpuNativeCallbackRouter>
        Routes = new();

    private static long s_nextToken;

    private readonly object _gate = new();
    private readonly Action<string>? _diagnosticSink;
    private readonly Pending _adapter = new();
    private readonly Pending _device = new();
    private readonly Pending _map = new();
    private bool _disposed;
    private bool _isDeviceLost;
    private string _deviceLostReason = string.Empty;
    private string _deviceLostMessage = string.Empty;
    private long _errorCount;
    private string _lastErrorType = string.Empty;
    private string _lastErrorMessage = string.Empty;

    public WgpuNativeCallbackRouter(
        Action<string>? diagnosticSink = null)
    {
        _diagnosticSink = diagnosticSink;
        // The loop skips zero and any token already in the table, such as after the counter wraps,
        // so each live router has its own token.
        do
        {
            Token = (nint)Interlocked.Increment(ref s_nextToken);
        } while (Token == 0 || !Routes.TryAdd(Token, this));
    }

    public nint Token { get; }

    internal static int ActiveRouteCount => Routes.Count;

    public long Begin(WgpuCallbackOperation operation)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var pending = For(operation);
            // Bumping the generation makes callbacks still in flight for an earlier request stale.
            // The counter starts at 0 and wraps to 1, so Begin never returns 0.
            pending.Generation = pending.Generation == long.MaxValue
                ? 1
                : pending.Generation + 1;
            pending.Result = default;
            return pending.Generation;
        }
    }

    public WgpuCallbackResult Result(
        WgpuCallbackOperation operation,
        long generation)
    {
        lock (_gate)
        {
            var pending = For(operation);
            // A stale generation or a disposed router yields default, so a caller never sees the
            // result of a different request.
            return _disposed || pending.Generation != generation
                ? default
                : pending.Result;
        }
    }

    public void RecordFailure(string type, string message)
    {
        // Normalizing before taking the lock keeps truncation outside it. For example, a
        // 200-character type is cut to its first 128 characters.
        string normalizedType = Normalize(type, 128, "Unknown");
        string normalizedMessage = Normalize(message, 65536,
            "No backend message was supplied.");
        lock (_gate)
        {
            if (_disposed)
                return;
            _errorCount++;
            _lastErrorType = normalizedType;
            _lastErrorMessage = normalizedMessage;
        }
        // The sink runs after the lock is released, so it never runs while the lock is held.
        _diagnosticSink?.Invoke(normalizedType + ": " + normalizedMessage);
    }

    public void RecordDeviceLost(string reason, string message)
    {
        string normalizedReason = Normalize(reason, 128, "Unknown");
        string normalizedMessage = Normalize(message, 65536,
            "No backend message was supplied.");
        lock (_gate)
        {
            if (_disposed)
                return;
            // The lost flag is sticky: nothing in this class clears it.
            _isDeviceLost = true;
            _deviceLostReason = normalizedReason;
            _deviceLostMessage = normalizedMessage;
        }
        _diagnosticSink?.Invoke("DeviceLost/" + normalizedReason + ": "
            + normalizedMessage);
    }

    public GpuDiagnosticSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                return new GpuDiagnosticSnapshot(
                    _isDeviceLost,
                    _deviceLostReason,
                    _deviceLostMessage,
                    _errorCount,
                    _lastErrorType,
                    _lastErrorMessage);
            }
        }
    }

    internal static bool Complete(
        nint token,
        long generation,
        WgpuCallbackOperation operation,
        int status,
        nint handle,
        string message)
    {
        // An unregistered or already removed token is rejected without touching any router.
        if (!Routes.TryGetValue(token, out var router))
            return false;
        lock (router._gate)
        {
            if (router._disposed)
                return false;
            var pending = router.For(operation);
            // Only the first completion for the current generation is kept. Duplicate or late
            // callbacks return false.
            if (pending.Generation != generation || pending.Result.Completed)
                return false;
            pending.Result = new WgpuCallbackResult(
                true,
                status,
                handle,
                Normalize(message, 65536, string.Empty));
            return true;
        }
    }

    internal static bool ReportError(
        nint token,
        string type,
        string message)
    {
        if (!Routes.TryGetValue(token, out var router))
            return false;
        // This still returns true when the router is found, even though RecordFailure drops the
        // report if the router was disposed meanwhile.
        router.RecordFailure(type, message);
        return true;
    }

    internal static bool ReportDeviceLost(
        nint token,
        string reason,
        string message)
    {
        if (!Routes.TryGetValue(token, out var router))
            return false;
        router.RecordDeviceLost(reason, message);
        return true;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            // The flag is set under the lock before the token is removed. A Complete call that
            // already looked up this router then sees it as disposed and returns false.
            _disposed = true;
        }
        Routes.TryRemove(Token, out _);
    }

    private Pending For(WgpuCallbackOperation operation)
    {
        return operation switch
        {
            WgpuCallbackOperation.AdapterRequest => _adapter,
            WgpuCallbackOperation.DeviceRequest => _device,
            WgpuCallbackOperation.BufferMap => _map,
            _ => throw new ArgumentOutOfRangeException(
                nameof(operation)),
        };
    }

    private static string Normalize(
        string? value,
        int maxLength,
        string fallback)
    {
        // Null or empty input gets the fallback, which is empty for callback messages in Complete.
        if (string.IsNullOrEmpty(value))
            return fallback;
        return value.Length <= maxLength
            ? value
            : value[..maxLength];
    }

    /// <summary>
    /// There is one slot per operation kind, so a new Begin for the same kind replaces the
    /// outstanding request.
    /// </summary>
    private sealed class Pending
    {
        public long Generation;
        public WgpuCallbackResult Result;
    }
}
