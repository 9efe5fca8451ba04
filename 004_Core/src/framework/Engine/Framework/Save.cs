using System;
using System.Collections.Generic;
using Lornera.Engine.Core;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

/// <summary>
/// The save-relevant currency model: named balances that travel with the actor's component save
/// snapshot.
///
/// <para>
/// Balances hold dollars, coins, or any other named currency. Add/Spend change balances;
/// <c>Changed</c> lets UI listen instead of polling.
/// </para>
/// </summary>
public sealed class CurrencyComponent : Component
{
    private readonly Dictionary<string, long> _balances = new Dictionary<string, long>();

    /// <summary>Fired after every balance change with the currency name and new balance.</summary>
    public event Action<string, long> Changed;

    /// <summary>Current balance; unknown currencies read as zero.</summary>
    public long Get(string currency) => _balances.TryGetValue(currency, out long value) ? value : 0;

    /// <summary>Read-only view of every tracked currency balance.</summary>
    public IReadOnlyDictionary<string, long> Balances => _balances;

    /// <summary>
    /// Add to a balance. A negative amount is an infallible removal that clamps at zero.
    /// </summary>
    public void Add(string currency, long amount)
    {
        // A null or empty name and a zero amount are ignored, and no event is raised.
        if (string.IsNullOrEmpty(currency) || amount == 0) return;
        long current = Get(currency), next;
        if (amount > 0)
        {
            // The check runs before the add, so an overflow throws and leaves the balance
            // unchanged.
            if (current > long.MaxValue - amount) throw new OverflowException($"Currency '{currency}' balance exceeds Int64.MaxValue.");
            next = current + amount;
        }
        else
        {
            // Negating current (never negative) instead of amount avoids overflow at
            // long.MinValue. For example, a balance of 5 minus 8 clamps to 0.
            next = amount <= -current ? 0 : current + amount;
        }
        _balances[currency] = next;
        Changed?.Invoke(currency, next);
    }

    /// <summary>
    /// Subtract only when affordable; returns false (no change) otherwise.
    /// </summary>
    public bool Spend(string currency, long amount)
    {
        // A negative amount fails, and zero succeeds without a change or an event.
        if (amount <= 0) return amount == 0;
        if (Get(currency) < amount) return false;
        _balances[currency] = Get(currency) - amount;
        Changed?.Invoke(currency, _balances[currency]);
        return true;
    }

    private const int MaxSerializedBalances = 65536;

    // Save blob: count as packed int32, then (key string, balance packed int64) pairs in stored order.
    // Keys must be non-empty and unique under ordinal comparison; negative balances are treated as
    // corruption because the save accepts only persistent currency totals.
    public override void OnSerializeSave(Writer w)
    {
        ArgumentNullException.ThrowIfNull(w);
        // All checks run before the first write, so an invalid state writes nothing.
        if (_balances.Count > MaxSerializedBalances)
            throw new System.IO.InvalidDataException($"Currency balance count {_balances.Count} exceeds the {MaxSerializedBalances}-entry save limit.");
        foreach (KeyValuePair<string, long> b in _balances)
        {
            if (string.IsNullOrEmpty(b.Key)) throw new System.IO.InvalidDataException("Currency contains an empty balance key.");
            if (b.Value < 0) throw new System.IO.InvalidDataException($"Currency '{b.Key}' has negative balance {b.Value}.");
        }

        w.WritePackedInt32(_balances.Count);
        foreach (KeyValuePair<string, long> b in _balances) { w.WriteString(b.Key); w.WritePackedInt64(b.Value); }
    }

    public override void OnDeserializeLoad(Reader r)
    {
        // A short or malformed count/key/balance stream is a structural violation and throws.
        int count = r.ReadPackedInt32();
        if (count < 0 || count > MaxSerializedBalances)
            throw new System.IO.InvalidDataException($"Saved currency balance count {count} is outside the supported range [0, {MaxSerializedBalances}].");
        // Every entry has at least one-byte string length and one-byte packed balance.
        if (count > r.Remaining / 2)
            throw new System.IO.InvalidDataException("Saved currency balance count exceeds the remaining payload.");
        // Entries are decoded into a separate dictionary, so a failed load leaves the current
        // balances untouched.
        var decoded = new Dictionary<string, long>(count, StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            string key = r.ReadString();
            long balance = r.ReadPackedInt64();
            if (string.IsNullOrEmpty(key)) throw new System.IO.InvalidDataException($"Saved currency balance {i} has an empty key.");
            if (balance < 0) throw new System.IO.InvalidDataException($"Saved currency '{key}' has negative balance {balance}.");
            if (!decoded.TryAdd(key, balance)) throw new System.IO.InvalidDataException($"Saved currency contains duplicate key '{key}'.");
        }

        if (r.Remaining != 0) throw new System.IO.InvalidDataException($"Saved currency payload has {r.Remaining} trailing byte(s).");
        // Loaded balances replace the old ones without raising Changed.
        _balances.EnsureCapacity(decoded.Count);
        _balances.Clear();
        foreach (KeyValuePair<string, long> balance in decoded) _balances.Add(balance.Key, balance.Value);
    }
}
