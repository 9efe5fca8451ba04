namespace Lornera.Engine.Assets;

/// <summary>
/// Tracks an asset through its lifecycle. Consumers hold handles, never raw objects: loading is
/// explicit, async and revealed through <see cref="State"/>, so heavy assets (fonts, models,
/// HDR skyboxes) can be loaded without blocking a frame.
/// </summary>
public sealed class AssetHandle<T>
{
    private readonly object _sync = new();
    /// <summary>
    /// Continuations run asynchronously because the task is settled while _sync is held; inline
    /// awaiters would otherwise run under the lock.
    /// </summary>
    private readonly TaskCompletionSource<T> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private AssetState _state = AssetState.Loading;
    private T _value;
    private Exception _error;

    public AssetHandle(AssetRef reference) => Reference = reference;

    public AssetRef Reference { get; }

    /// <summary>Current lifecycle state (synchronised).</summary>
    public AssetState State { get { lock (_sync) return _state; } }

    /// <summary>The loaded value; <c>default</c> unless <see cref="State"/> is Loaded.</summary>
    public T Value { get { lock (_sync) return _value; } }

    /// <summary>The failure; non-null only when <see cref="State"/> is Failed.</summary>
    public Exception Error { get { lock (_sync) return _error; } }

    /// <summary>Completes when the asset reaches Loaded, or throws/is canceled on failure or unload.</summary>
    public Task<T> Completion => _tcs.Task;

    public bool IsLoaded => State == AssetState.Loaded;

    internal bool TryComplete(T value)
    {
        lock (_sync)
        {
            // Only the first transition out of Loading wins; any later complete or fail returns
            // false and changes nothing.
            if (_state != AssetState.Loading) return false;
            _value = value; _state = AssetState.Loaded;
            _tcs.TrySetResult(value);
            return true;
        }
    }

    internal bool TryFail(Exception ex)
    {
        lock (_sync)
        {
            if (_state != AssetState.Loading) return false;
            _error = ex; _state = AssetState.Failed;
            _tcs.TrySetException(ex);
            return true;
        }
    }

    internal bool TryUnload(out T value)
    {
        lock (_sync)
        {
            // Returns true only when a non-null value exists for the caller to release. Unloading
            // a Loading handle cancels Completion.
            if (_state is AssetState.Unloaded or AssetState.Failed) { value = default; return false; }
            bool wasLoading = _state == AssetState.Loading;
            value = _value;
            _value = default; _state = AssetState.Unloaded;
            if (wasLoading) _tcs.TrySetCanceled();
            return value is not null;
        }
    }
}
