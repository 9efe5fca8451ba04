/*
 * Holds one replicated value of T, encoded and decoded by caller-supplied delegates. Assigning
 * Value checks the behaviour's role and WritePermission, ignores values the comparer calls equal,
 * then marks the var dirty and raises OnChange. Incoming data arrives through ReadFull. When T is
 * a NetworkObject type and the reader context can defer references, an object id that cannot yet
 * be resolved leaves a deferral handle that the next assignment, read or reset cancels.
 */
using System.Collections.Generic;
using Lornera.Engine.Net.Serialization;

namespace Lornera.Engine.Net.Runtime;

/// <summary>A single replicated value. Fixed field on a NetworkBehaviour; auto-syncs on change.</summary>
public sealed class SyncVar<T> : SyncBase
{
    private readonly Action<Writer, T> _write;
    private readonly Func<Reader, T> _read;
    private readonly IEqualityComparer<T> _comparer;
    private readonly T _initial;
    private T _value;
    private IDisposable? _pendingReferenceFixup;

    public SyncVar(T initial, Action<Writer, T> write, Func<Reader, T> read,
                   IEqualityComparer<T>? comparer = null)
    {
        _initial = initial;
        _value = initial;
        _write = write;
        _read = read;
        _comparer = comparer ?? EqualityComparer<T>.Default;
    }

    /// <summary>(oldValue, newValue) raised locally on change.</summary>
    public event Action<T, T>? OnChange;

    /// <summary>
    /// With no behaviour, or one that is neither server nor client, the var counts as offline and
    /// any write is allowed.
    /// </summary>
    private bool IsNetworked => Behaviour is { IsServer: true } or { IsClient: true };

    /// <summary>
    /// The server may always write. A client may write only when WritePermission is
    /// ClientUnsynchronized and it owns the behaviour.
    /// </summary>
    private bool CanWrite =>
        !IsNetworked ||
        Behaviour!.IsServer ||
        (Settings.WritePermission == WritePermission.ClientUnsynchronized && Behaviour.IsOwner);

    private void EnsureWritable()
    {
        if (!CanWrite)
        {
            throw new InvalidOperationException(
                $"SyncVar is not writable here (WritePermission={Settings.WritePermission}).");
        }
    }

    public T Value
    {
        get => _value;
        set
        {
            EnsureWritable();
            // The pending deferral is cancelled before the equality check, so a local assignment
            // drops it even when the value is unchanged.
            CancelPendingReferenceFixup();
            if (_comparer.Equals(_value, value))
            {
                return;
            }

            var old = _value;
            _value = value;
            MarkDirty();
            OnChange?.Invoke(old, value);
        }
    }

    internal override void WriteFull(Writer writer) => _write(writer, _value);

    /// <summary>
    /// Unlike the Value setter, this never marks the var dirty, so received values are not sent
    /// back out.
    /// </summary>
    internal override void ReadFull(Reader reader)
    {
        CancelPendingReferenceFixup();
        var old = _value;
        _value = ReadValue(reader);
        if (!_comparer.Equals(old, _value))
        {
            OnChange?.Invoke(old, _value);
        }
    }

    private T ReadValue(Reader reader)
    {
        // Non-network value types need no deferral and use their delegate directly.
        if (!typeof(NetworkObject).IsAssignableFrom(typeof(T)) ||
            reader.Context is not IDeferredNetworkReferenceResolver resolver)
        {
            return _read(reader);
        }

        IDisposable? registration = null;
        var deferred = false;
        try
        {
            // The scope callback receives each object id the reader could not resolve. Only one
            // such id is allowed per value, and a second one throws.
            using var span = reader.EnterDeferredReferenceScope(objectId =>
            {
                if (deferred)
                {
                    throw new InvalidDataException(
                        $"SyncVar<{typeof(T).FullName}> decoded more than one unresolved network reference.");
                }

                deferred = true;
                registration = resolver.DeferNetworkObjectReference(objectId, _ => { });
            });

            var value = _read(reader);
            // A deferred reference must decode to null. A non-null result together with a deferral
            // is rejected as malformed.
            if (deferred && value != null)
            {
                throw new InvalidDataException(
                    $"SyncVar<{typeof(T).FullName}> returned a value after deferring its network reference.");
            }

            // This stays null when nothing was deferred, so a plain read leaves no handle behind.
            _pendingReferenceFixup = registration;
            return value;
        }
        catch
        {
            // Any failure disposes the deferral just made and rethrows. _value is untouched
            // because ReadFull assigns only after ReadValue returns.
            registration?.Dispose();
            throw;
        }
    }

    private void CancelPendingReferenceFixup()
    {
        // The field is cleared before disposing, so the handle is disposed at most once, even if
        // Dispose calls back in here.
        var pending = _pendingReferenceFixup;
        _pendingReferenceFixup = null;
        pending?.Dispose();
    }

    /// <summary>
    /// Restores the constructor's initial value and raises OnChange only if that differs from the
    /// current one. The var is not marked dirty.
    /// </summary>
    internal override void ResetForPermissionRevoked()
    {
        CancelPendingReferenceFixup();
        var old = _value;
        _value = _initial;
        if (!_comparer.Equals(old, _value))
        {
            OnChange?.Invoke(old, _value);
        }
    }
}
