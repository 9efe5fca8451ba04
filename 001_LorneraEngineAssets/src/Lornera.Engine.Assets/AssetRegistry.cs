/*
 * Caches one AssetHandle per (type, address) pair and starts an async load through the handler
 * registered for that type on the first request; later requests get the same handle and refresh
 * its residency. A finished load completes the handle only if that handle is still the cached one,
 * and otherwise disposes the value. Loaded values with a positive size estimate get a unique token
 * in the optional AssetResidency, whose eviction callback unloads the matching handle. Unload and
 * Dispose remove cache and residency bookkeeping under the lock, then notify residency and dispose
 * values outside it.
 */
using System.Text;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Assets;

/// <summary>
/// Context handed to loaders: where bytes come from and the GPU device (optional, for asset kinds
/// that upload to the GPU, e.g. textures create a <see cref="TextureAsset"/>).
/// </summary>
public sealed class AssetContext
{
    public AssetContext(IAssetSource source, IGraphicsDevice device, AssetRegistry registry)
    {
        Source = source;
        Device = device;
        Registry = registry;
    }
    public IAssetSource Source { get; }
    public IGraphicsDevice Device { get; }
    public AssetRegistry Registry { get; }
}

/// <summary>
/// The engine's single asset cache: dedupes by (type, address), owns handle lifecycle, and routes
/// loads to a per-type <see cref="IAssetHandler{T}"/>. Swap the <see cref="IAssetSource"/> (file / memory /
/// archive / pak) without touching consumers. Dispose releases/disposes everything still cached.
/// </summary>
public sealed class AssetRegistry : IDisposable
{
    /// <summary>
    /// Process-wide counter that gives each registry its own token prefix, so registries sharing
    /// one AssetResidency never produce the same token for the same type and address.
    /// </summary>
    private static long s_nextRegistryId;

    private readonly object _sync = new();
    private readonly Dictionary<Type, object> _handlers = new();
    /// <summary>
    /// Values are boxed AssetHandle&lt;T&gt; instances, cast back using the T in the key.
    /// </summary>
    private readonly Dictionary<(Type, string), object> _cache = new();   // value: AssetHandle<T>
    /// <summary>
    /// Each closure captures its typed handle, so Dispose can unload every entry without knowing T.
    /// </summary>
    private readonly Dictionary<(Type, string), Action> _unloadActions = new(); // closure per cached handle
    /// <summary>
    /// Maps a residency token to its size and eviction closure; _residentTokens below is the
    /// reverse lookup from cache key to token.
    /// </summary>
    private readonly Dictionary<string, ResidentRegistration> _resident = new(StringComparer.Ordinal);
    private readonly Dictionary<(Type, string), string> _residentTokens = new();
    private readonly IAssetSource _source;
    private readonly IGraphicsDevice _device;
    private readonly AssetResidency _residency;
    private readonly string _residencyPrefix;
    private long _nextResidentId;
    private bool _disposed;

    public AssetRegistry(IAssetSource source, IGraphicsDevice device = null, AssetResidency residency = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _device = device;
        _residency = residency;
        // The first registry in a process gets the prefix "1:", the second "2:".
        _residencyPrefix = Interlocked.Increment(ref s_nextRegistryId).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":";
        if (_residency is not null)
            _residency.Evicted += OnResidencyEvicted;
    }

    public AssetResidency Residency => _residency;

    /// <summary>
    /// Optional size hook for values whose bytes are known to the creator but not representable by
    /// the conservative built-in estimator. Runs while registering resident values.
    /// </summary>
    public Func<object, long> ResidentSizeEstimator { get; set; }

    public void RegisterHandler<T>(IAssetHandler<T> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _handlers[typeof(T)] = handler;
        }
    }

    /// <summary>Request an asset: returns the deduped handle and starts an async load on first request.</summary>
    public AssetHandle<T> Load<T>(AssetRef reference)
    {
        // The key ignores everything in the reference except the address, so two references with
        // equal addresses share one handle per T.
        var key = (typeof(T), reference.Address);
        AssetHandle<T> handle;
        IAssetHandler<T> handler = null;
        bool existing;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if ((existing = _cache.TryGetValue(key, out var h)))
            {
                handle = (AssetHandle<T>)h;
            }
            else
            {
                // The handler is looked up only on a cache miss, so a registered handler is needed
                // only for the first request of a type.
                if (!_handlers.TryGetValue(typeof(T), out var raw))
                    throw new InvalidOperationException($"No asset handler registered for {typeof(T).Name}.");
                handler = (IAssetHandler<T>)raw;
                handle = new AssetHandle<T>(reference);
                // The handle is cached before the load starts, so concurrent Load calls for the
                // same key receive this handle instead of starting a second load.
                _cache[key] = handle;
                // Binding the expected handle keeps a stale action from unloading a newer handle
                // cached later under the same key.
                _unloadActions[key] = () => UnloadIfCurrent(reference, handle);
            }
        }
        if (existing)
        {
            TouchResident(reference, handle);
            return handle;
        }
        // The load is started outside the lock and not awaited; its exceptions are caught inside
        // LoadIntoAsync and surface through the handle.
        _ = LoadIntoAsync(handler, handle, reference, key);
        return handle;
    }

    public Task<T> LoadAsync<T>(AssetRef reference) => Load<T>(reference).Completion;

    private async Task LoadIntoAsync<T>(IAssetHandler<T> handler, AssetHandle<T> handle, AssetRef reference, (Type, string) key)
    {
        try
        {
            var ctx = new AssetContext(_source, _device, this);
            // No cancellation token is passed, so an Unload during loading cancels the handle's
            // Completion but not the handler's work.
            var value = await handler.LoadAsync(reference, ctx, default).ConfigureAwait(false);
            bool completed;
            // The value is committed only if this exact handle is still cached and still Loading;
            // a value arriving after an Unload has no owner and is disposed.
            lock (_sync) { completed = _cache.TryGetValue(key, out var h) && ReferenceEquals(h, handle) && handle.TryComplete(value); }
            if (!completed)
                DisposeValue(value);
            else
                TryRegisterResident(value, reference, handle);
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                // A failed load leaves the cache, so the next Load for this key retries with a
                // fresh handle.
                if (_cache.TryGetValue(key, out var h) && ReferenceEquals(h, handle)) { _cache.Remove(key); _unloadActions.Remove(key); }
                handle.TryFail(ex);
            }
        }
    }

    public bool IsCached<T>(AssetRef reference) { lock (_sync) return _cache.ContainsKey((typeof(T), reference.Address)); }

    /// <summary>Force-release one asset (e.g. level unload): releases the GPU resource and drops it from the cache.</summary>
    public void Unload<T>(AssetRef reference) => UnloadIfCurrent<T>(reference, expected: null);

    /// <summary>
    /// A null expected handle unloads whatever is cached; a non-null one unloads only that exact
    /// instance.
    /// </summary>
    private void UnloadIfCurrent<T>(AssetRef reference, AssetHandle<T> expected)
    {
        T value = default;
        bool unload = false;
        string residentToken = null;
        lock (_sync)
        {
            var key = (typeof(T), reference.Address);
            if (_cache.TryGetValue(key, out var h)
                && (expected is null || ReferenceEquals(h, expected)))
            {
                _cache.Remove(key);
                _unloadActions.Remove(key);
                // TryUnload returns true only when a non-null value was held, so a handle unloaded
                // while still Loading disposes nothing.
                unload = ((AssetHandle<T>)h).TryUnload(out value);
                if (_residentTokens.Remove(key, out residentToken))
                    _resident.Remove(residentToken);
            }
        }
        // Forget rather than Evict, because Evict would raise Evicted and re-enter this unload for
        // a handle already removed.
        if (residentToken is not null)
            _residency?.Forget(residentToken);
        if (unload)
            DisposeValue(value);
    }

    public int CachedCount { get { lock (_sync) return _cache.Count; } }

    /// <summary>
    /// Residency failures never fail the load: on error the token is removed so it cannot be left
    /// pointing at this value.
    /// </summary>
    private void TryRegisterResident<T>(T value, AssetRef reference, AssetHandle<T> handle)
    {
        try
        {
            RegisterResident(value, reference, handle);
        }
        catch
        {
            // Durable residency/budget policy failed after the asset became Loaded. Keep the handle
            // usable, but do not strand an unregistered value the application can no longer unload.
            string residentToken = null;
            lock (_sync)
            {
                var key = (typeof(T), reference.Address);
                if (_cache.TryGetValue(key, out var current)
                    && ReferenceEquals(current, handle)
                    && _residentTokens.Remove(key, out residentToken))
                {
                    _resident.Remove(residentToken);
                }
            }
            if (residentToken is not null)
            {
                try { _residency?.Forget(residentToken); }
                catch { /* cleanup policy notification failures must not change the load outcome */ }
            }
        }
    }

    private void RegisterResident<T>(T value, AssetRef reference, AssetHandle<T> handle)
    {
        if (_residency is null || value is null) return;
        var size = EstimateResidentBytes(value);
        // Values estimated at zero bytes are left out of residency tracking entirely.
        if (size <= 0) return;

        var key = (typeof(T), reference.Address);
        var token = ResidencyKey(typeof(T), reference.Address, Interlocked.Increment(ref _nextResidentId));
        bool registered;
        lock (_sync)
        {
            registered = _cache.TryGetValue(key, out var current) && ReferenceEquals(current, handle);
            if (registered)
            {
                _resident[token] = new ResidentRegistration(size, () => UnloadIfCurrent(reference, handle));
                _residentTokens[key] = token;
            }
        }

        if (!registered)
            return;

        // Touch can synchronously evict other entries and run their unloads through
        // OnResidencyEvicted, which may also unload this handle.
        _residency.Touch(token, size);

        // Eviction is only trusted if this exact metadata entry remains current after the durable
        // policy call. Otherwise the registry forgets the token, leaving residency untouched.
        lock (_sync)
        {
            // If the handle was unloaded or replaced during Touch, the token is forgotten so
            // residency does not count bytes for a value that is gone.
            registered = _resident.TryGetValue(token, out var current)
                && current.Size == size
                && _residentTokens.TryGetValue(key, out var currentToken)
                && currentToken == token
                && _cache.TryGetValue(key, out var currentHandle)
                && ReferenceEquals(currentHandle, handle);
        }

        if (!registered)
            _residency.Forget(token);
    }

    /// <summary>
    /// Refreshes the LRU position of an already cached asset; handles without a token, such as ones
    /// still loading, are skipped.
    /// </summary>
    private void TouchResident<T>(AssetRef reference, AssetHandle<T> handle)
    {
        if (_residency is null) return;

        var key = (typeof(T), reference.Address);
        string residentToken;
        ResidentRegistration registration;
        lock (_sync)
        {
            if (!_cache.TryGetValue(key, out var current)
                || !ReferenceEquals(current, handle)
                || !_residentTokens.TryGetValue(key, out residentToken)
                || !_resident.TryGetValue(residentToken, out registration))
            {
                return;
            }
        }

        try
        {
            _residency.Touch(residentToken, registration.Size);
            lock (_sync)
            {
                // A null result means the entry was removed during Touch, so its token is
                // forgotten again.
                registration = _resident.TryGetValue(residentToken, out var current)
                    && _residentTokens.TryGetValue(key, out var currentToken)
                    && currentToken == residentToken
                    ? current
                    : null;
            }

            if (registration is null)
                _residency.Forget(residentToken);
        }
        catch
        {
            // A repeated load must remain idempotent even if durable usage policy has a bad day.
        }
    }

    /// <summary>
    /// Tokens not found in this registry's map, including those of other registries sharing the
    /// residency, are ignored; the eviction runs outside the lock.
    /// </summary>
    private void OnResidencyEvicted(string token)
    {
        Action evict;
        lock (_sync)
            evict = _resident.TryGetValue(token, out var registration) ? registration.Evict : null;

        evict?.Invoke();
    }

    /// <summary>
    /// The type-name length keeps the type/address boundary unambiguous: prefix "1:", id 7, a type
    /// name "Tex" and address "a/b" give "1:7:3:Texa/b".
    /// </summary>
    private string ResidencyKey(Type type, string address, long residentId)
    {
        var typeName = type.AssemblyQualifiedName ?? type.FullName ?? type.Name;
        return _residencyPrefix + residentId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ":" +
            typeName.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ":" +
            typeName +
            address;
    }

    /// <summary>
    /// Order of precedence: the custom estimator, then IResidentAsset, then FontAtlas, byte arrays,
    /// strings, and zero for anything else.
    /// </summary>
    private long EstimateResidentBytes<T>(T value)
    {
        try
        {
            var custom = ResidentSizeEstimator;
            if (custom is not null)
            {
                var size = custom(value);
                // This exception is not caught below; it reaches TryRegisterResident, which leaves
                // the value untracked.
                if (size < 0) throw new InvalidOperationException("ResidentSizeEstimator returned a negative size.");
                return size;
            }

            if (value is IResidentAsset resident)
                return Math.Max(0, resident.ResidentBytes);

            if (value is Lornera.Engine.Scene.FontAtlas font)
            {
                // Four bytes per atlas pixel plus coverage bytes, 32 per glyph and 12 per kerning
                // pair; a 512x512 atlas alone counts 1,048,576 bytes.
                return checked(
                    (long)font.Data.Width * font.Data.Height * 4 +
                    font.Data.Coverage.Length +
                    font.Data.Glyphs.Count * 32L +
                    font.Data.KerningPairs.Count * 12L);
            }

            if (value is byte[] bytes)
                return bytes.Length;

            if (value is string text)
                return Encoding.UTF8.GetByteCount(text);

            // Unknown object graphs cannot be measured without reflection or serializing. Reporting
            // zero keeps a handler bug from accidentally evicting unrelated durable artifacts.
            return 0;
        }
        catch (OverflowException)
        {
            // Checked overflow in the font estimate reports the largest possible size.
            return long.MaxValue;
        }
    }

    private void DisposeValue<T>(T value)
    {
        // Textures go back to the device by id; a TextureAsset with no device falls through to the
        // IDisposable check.
        if (value is TextureAsset tex && _device is not null) { if (tex.Id.IsValid) _device.DestroyTexture(tex.Id); }
        else if (value is IDisposable d) d.Dispose();
    }

    /// <summary>
    /// Runs once: later calls return at the _disposed check, and Load or RegisterHandler then throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        Action[] unloadAll;
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            // The actions are copied under the lock and then run outside it, because each one
            // takes the lock and disposes values.
            unloadAll = _unloadActions.Values.ToArray();
        }
        // Unsubscribing first stops evictions from re-entering this registry while it is torn
        // down.
        if (_residency is not null)
            _residency.Evicted -= OnResidencyEvicted;
        // Each unload is isolated, so one failing disposal does not leave the remaining assets
        // undisposed.
        foreach (var u in unloadAll) { try { u(); } catch { } }
        lock (_sync) { _handlers.Clear(); _resident.Clear(); _residentTokens.Clear(); }
    }

    private sealed record ResidentRegistration(long Size, Action Evict);
}
