using System;
using System.Collections.Generic;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// A bandwidth-saving SyncVar: instead of re-sending the whole value every change it sends a per-field mask and only the fields that changed, against a confirmed baseline.
/// </summary>
/// <typeparam name="T">The value type.</typeparam>
public sealed class DeltaSyncVar<T> : SyncBase
{
    /// <summary>
    /// The three arrays are parallel: index i in each belongs to the i-th registered field and to
    /// bit i of the mask.
    /// </summary>
    private readonly FieldDelta<T> _codec;
    private readonly Action<Lornera.Engine.Net.Serialization.Writer, T> _writeFull;
    private readonly Func<Lornera.Engine.Net.Serialization.Reader, T> _readFull;
    private readonly IEqualityComparer<T> _comparer;
    private readonly T _initial;

    private T _value;
    private T _baseline;
    private Dictionary<int, T>? _perConnBaseline;

    /// <summary>Creates a <see cref="DeltaSyncVar{T}"/>.</summary>
    /// <param name="initial">The starting value.</param>
    /// <param name="codec">The per-field mask codec (<see cref="FieldDelta{T}"/>).</param>
    /// <param name="writeFull">Serialises the whole value (the full/baseline path).</param>
    /// <param name="readFull">Deserialises the whole value.</param>
    /// <param name="comparer">Optional equality comparer for the whole value.</param>
    public DeltaSyncVar(T initial, FieldDelta<T> codec, Action<Lornera.Engine.Net.Serialization.Writer, T> writeFull, Func<Lornera.Engine.Net.Serialization.Reader, T> readFull, IEqualityComparer<T>? comparer = null)
    {
        _initial = initial;
        _value = initial;
        _baseline = initial;
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _writeFull = writeFull ?? throw new ArgumentNullException(nameof(writeFull));
        _readFull = readFull ?? throw new ArgumentNullException(nameof(readFull));
        _comparer = comparer ?? EqualityComparer<T>.Default;
    }

    /// <summary>Raised whenever the value actually changes.</summary>
    public event Action<T, T>? OnChange;

    private bool IsNetworked => Behaviour is not null && (Behaviour.IsServer || Behaviour.IsClient);

    /// <summary>
    /// Unbound or non-networked instances are always writable. A networked client may write only as
    /// owner and only under ClientUnsynchronized.
    /// </summary>
    private bool CanWrite => !IsNetworked
                             || Behaviour!.IsServer
                             || (Settings.WritePermission == WritePermission.ClientUnsynchronized && Behaviour.IsOwner);

    private void EnsureWritable()
    {
        if (!CanWrite)
        {
            throw new InvalidOperationException($"DeltaSyncVar is not writable here (WritePermission={Settings.WritePermission}).");
        }
    }

    /// <summary>The synchronised value.</summary>
    public T Value
    {
        get => _value;
        set
        {
            // Checked before the equality test, so even a no-op assignment throws where writing is
            // not permitted.
            EnsureWritable();
            // An equal value neither marks the variable dirty nor raises OnChange.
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

    internal override void WriteFull(Lornera.Engine.Net.Serialization.Writer writer) => _writeFull(writer, _value);

    internal override void ReadFull(Lornera.Engine.Net.Serialization.Reader reader)
    {
        var old = _value;
        _value = _readFull(reader);
        // A full snapshot is a fresh baseline, so later deltas start from the received value.
        _baseline = _value;
        if (!_comparer.Equals(old, _value))
        {
            OnChange?.Invoke(old, _value);
        }
    }

    internal override void WriteDelta(Lornera.Engine.Net.Serialization.Writer writer) => _codec.WriteDelta(writer, _baseline, _value);

    internal override void ReadDelta(Lornera.Engine.Net.Serialization.Reader reader)
    {
        var old = _value;
        // Fields absent from the mask keep their current local values.
        _value = _codec.ReadDelta(reader, _value);
        if (!_comparer.Equals(old, _value))
        {
            OnChange?.Invoke(old, _value);
        }
    }

    /// <summary>
    /// The next delta is measured from the value held at this call.
    /// </summary>
    internal override void ResetState() => _baseline = _value;

    internal override void WriteDelta(Lornera.Engine.Net.Serialization.Writer writer, int connectionId)
    {
        // Reliable channels share the single confirmed baseline. On the unreliable channel each
        // connection keeps its own, so one connection's confirmation never moves another's
        // baseline.
        if (Settings.Channel != Transport.Channel.Unreliable)
        {
            _codec.WriteDelta(writer, _baseline, _value);
            return;
        }

        _perConnBaseline ??= new Dictionary<int, T>();
        // With no baseline recorded for this connection, the current value serves as the baseline,
        // which yields a zero mask and no field data.
        var baseline = _perConnBaseline.TryGetValue(connectionId, out var known) ? known : _value;
        _codec.WriteDelta(writer, baseline, _value);
    }

    internal override void ResetStateForConnection(int connectionId)
    {
        if (Settings.Channel != Transport.Channel.Unreliable)
        {
            _baseline = _value;
            return;
        }
        (_perConnBaseline ??= new Dictionary<int, T>())[connectionId] = _value;
    }

    internal override void ForgetConnection(int connectionId)
    {
        base.ForgetConnection(connectionId);
        // Dropping the entry means the same id later starts with no per-connection baseline.
        _perConnBaseline?.Remove(connectionId);
    }

    internal override void ResetNetworkRuntimeState()
    {
        base.ResetNetworkRuntimeState();
        _perConnBaseline?.Clear();
    }

    internal override void ResetForPermissionRevoked()
    {
        // Reverts both value and baseline to the constructor value. The variable is not marked
        // dirty.
        var old = _value;
        _value = _initial;
        _baseline = _initial;
        if (!_comparer.Equals(old, _value))
        {
            OnChange?.Invoke(old, _value);
        }
    }
}

/// <summary>
/// A per-field delta codec: a <c>uint</c> change-mask (one bit per registered field, in registration order) followed by just the changed fields, against a confirmed baseline.
/// Build it once per value type, then use it to compute the mask between two snapshots and to encode/apply the changed fields. The same builder drives both the encode and decode sides.
/// </summary>
/// <typeparam name="T">The value type.</typeparam>
public sealed class FieldDelta<T>
{
    private readonly Func<T, T, bool>[] _changed;
    private readonly Action<Lornera.Engine.Net.Serialization.Writer, T>[] _write;
    private readonly Func<Lornera.Engine.Net.Serialization.Reader, T, T>[] _apply;

    private FieldDelta(Func<T, T, bool>[] changed, Action<Lornera.Engine.Net.Serialization.Writer, T>[] write, Func<Lornera.Engine.Net.Serialization.Reader, T, T>[] apply)
    {
        _changed = changed;
        _write = write;
        _apply = apply;
    }

    /// <summary>The number of registered fields (the mask width).</summary>
    public int FieldCount => _changed.Length;

    /// <summary>Starts building a field codec.</summary>
    public static Builder Build() => new();

    /// <summary>Computes the per-field mask between two snapshots and writes it followed by the changed fields.</summary>
    /// <param name="writer">The destination writer.</param>
    /// <param name="baseline">The confirmed baseline snapshot.</param>
    /// <param name="current">The current snapshot.</param>
    /// <returns><see langword="true"/> when at least one field changed (and fields were written); otherwise <see langword="false"/> (only the zero mask was written).</returns>
    public bool WriteDelta(Lornera.Engine.Net.Serialization.Writer writer, in T baseline, in T current)
    {
        uint mask = 0;
        for (var i = 0; i < _changed.Length; i++)
        {
            if (_changed[i](baseline, current))
            {
                // Bit i stands for the i-th registered field. If fields 0 and 2 differ, the mask
                // is 0b101 = 5. Done caps the count at 32 because a uint shift count of 32 would
                // wrap back to bit 0.
                mask |= 1u << i;
            }
        }

        writer.WritePackedUInt32(mask);
        // An unchanged value still costs the packed zero mask, so the reader always has a mask to
        // consume.
        if (mask == 0)
        {
            return false;
        }

        // Fields go out in ascending bit order and ReadDelta consumes them in the same order, so
        // both sides must be built from the same Field registrations.
        for (var i = 0; i < _write.Length; i++)
        {
            if ((mask & (1u << i)) != 0)
            {
                _write[i](writer, current);
            }
        }

        return true;
    }

    /// <summary>Reads a mask and merges only the changed fields into a copy of <paramref name="baseline"/>, returning the new value.</summary>
    /// <param name="reader">The source reader.</param>
    /// <param name="baseline">The baseline to merge onto.</param>
    /// <returns>The merged value.</returns>
    public T ReadDelta(Lornera.Engine.Net.Serialization.Reader reader, T baseline)
    {
        var mask = reader.ReadPackedUInt32();
        var result = baseline;
        // Mask bits at or above the registered field count are ignored. Each field merges onto the
        // running result, so later fields see earlier merges.
        for (var i = 0; i < _apply.Length; i++)
        {
            if ((mask & (1u << i)) != 0)
            {
                result = _apply[i](reader, result);
            }
        }

        return result;
    }

    /// <summary>
    /// Registers each field of a value type with its <c>Write</c>/<c>Read</c>/<c>Changed</c> accessors.
    /// </summary>
    public sealed class Builder
    {
        private readonly List<Func<T, T, bool>> _changed = new();
        private readonly List<Action<Lornera.Engine.Net.Serialization.Writer, T>> _write = new();
        private readonly List<Func<Lornera.Engine.Net.Serialization.Reader, T, T>> _apply = new();

        /// <summary>Registers the next field (registration order fixes its mask bit).</summary>
        /// <typeparam name="TField">The field type.</typeparam>
        /// <param name="select">Reads the field from a value.</param>
        /// <param name="write">Serialises the field.</param>
        /// <param name="read">Deserialises the field.</param>
        /// <param name="merge">Writes the read field back into a value copy and returns it.</param>
        /// <param name="comparer">Optional equality comparer for the field.</param>
        /// <returns>This builder, for chaining.</returns>
        public Builder Field<TField>(Func<T, TField> select, Action<Lornera.Engine.Net.Serialization.Writer, TField> write, Func<Lornera.Engine.Net.Serialization.Reader, TField> read, Func<T, TField, T> merge, IEqualityComparer<TField>? comparer = null)
        {
            var cmp = comparer ?? EqualityComparer<TField>.Default;
            // A field counts as changed when its selected values differ under the field comparer,
            // which defaults to EqualityComparer<TField>.Default.
            _changed.Add((baseline, current) => !cmp.Equals(select(baseline), select(current)));
            _write.Add((writer, current) => write(writer, select(current)));
            // merge receives the running copy and must return the updated value; for a struct T
            // only the returned copy carries the change.
            _apply.Add((reader, current) => merge(current, read(reader)));
            return this;
        }

        /// <summary>Finalises the codec.</summary>
        /// <returns>The <see cref="FieldDelta{T}"/> codec.</returns>
        /// <exception cref="InvalidOperationException">When more than 32 fields are registered (the mask is a <see cref="uint"/>).</exception>
        public FieldDelta<T> Done()
        {
            // 32 is the width of the uint mask.
            if (_changed.Count > 32)
            {
                throw new InvalidOperationException("FieldDelta supports at most 32 fields (uint mask).");
            }

            return new FieldDelta<T>(_changed.ToArray(), _write.ToArray(), _apply.ToArray());
        }
    }
}
