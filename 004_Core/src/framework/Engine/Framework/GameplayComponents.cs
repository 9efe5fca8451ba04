/*
 * Four saveable gameplay components: item stacks, a regenerating resource pool, experience and
 * level progression, and quest state. Each one writes its fields in OnSerializeSave and reads them
 * back in the same order in OnDeserializeLoad. Each load validates into locals and assigns only
 * once every value passes, so a malformed save throws InvalidDataException and leaves the
 * component unchanged. ResourceComponent is the only one that changes on its own, once per fixed
 * tick.
 */
using System;
using System.Collections.Generic;
using Lornera.Engine.Net.Serialization;

namespace Lornera.Engine.Framework;

/// <summary>Item stacks by id; <see cref="Capacity"/> bounds the number of distinct stacks (0 = unbounded).</summary>
public sealed class InventoryComponent : Component
{
    /// <summary>
    /// A missing key means a count of 0; stored counts stay positive, because Add needs a positive
    /// amount and Remove deletes stacks that reach zero.
    /// </summary>
    private readonly Dictionary<string, int> _stacks = new(StringComparer.Ordinal);

    public int Capacity { get; set; }

    public int Count(string item) => _stacks.TryGetValue(item, out int n) ? n : 0;

    /// <summary>Adds to a stack; false (no change) when a new stack would exceed the capacity.</summary>
    public bool Add(string item, int amount = 1)
    {
        // An amount of 0 is a successful no-op; an empty item or a negative amount returns false.
        if (string.IsNullOrEmpty(item) || amount <= 0) return amount == 0;
        // Only new stacks count against Capacity. With Capacity 2 and two ids held, a third id
        // fails while either existing id can still grow.
        if (!_stacks.ContainsKey(item) && Capacity > 0 && _stacks.Count >= Capacity) return false;
        // checked throws OverflowException instead of wrapping, and the stack keeps its old count.
        _stacks[item] = checked(Count(item) + amount);
        return true;
    }

    /// <summary>Takes from a stack only when it holds enough; an emptied stack is removed.</summary>
    public bool Remove(string item, int amount = 1)
    {
        int have = Count(item);
        // Example: holding 3 and removing 5 returns false and keeps 3; removing 0 returns true.
        if (amount <= 0 || have < amount) return amount == 0;
        if (have == amount) _stacks.Remove(item); else _stacks[item] = have - amount;
        return true;
    }

    public override void OnSerializeSave(Writer w)
    {
        w.WritePackedInt32(Capacity);
        w.WritePackedInt32(_stacks.Count);
        foreach (KeyValuePair<string, int> s in _stacks) { w.WriteString(s.Key); w.WritePackedInt32(s.Value); }
    }

    public override void OnDeserializeLoad(Reader r)
    {
        int capacity = r.ReadPackedInt32();
        int count = r.ReadPackedInt32();
        // A count needing more than two bytes per entry beyond what remains is rejected before it
        // sizes the dictionary.
        if (capacity < 0 || count < 0 || count > r.Remaining / 2)
            throw new System.IO.InvalidDataException("Saved inventory header is out of range.");
        var stacks = new Dictionary<string, int>(count, StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            string item = r.ReadString();
            int amount = r.ReadPackedInt32();
            // Empty ids, non-positive amounts and duplicate ids are rejected, matching the
            // invariants that Add and Remove keep.
            if (string.IsNullOrEmpty(item) || amount <= 0 || !stacks.TryAdd(item, amount))
                throw new System.IO.InvalidDataException($"Saved inventory stack {i} is invalid.");
        }
        Capacity = capacity;
        _stacks.Clear();
        foreach (KeyValuePair<string, int> s in stacks) _stacks.Add(s.Key, s.Value);
    }
}

/// <summary>A bounded pool (health, stamina, mana) that regenerates each simulation tick.</summary>
public sealed class ResourceComponent : ScriptComponent
{
    public float Max { get; set; } = 100f;
    public float Current { get; set; } = 100f;
    public float RegenPerSecond { get; set; }

    /// <summary>Changes the pool by <paramref name="delta"/>, clamped to [0, Max].</summary>
    public void Change(float delta) => Current = Math.Clamp(Current + delta, 0f, Max);

    public override void OnFixedTick(in TickContext ctx)
    {
        // Regen applies only below Max, and Change clamps it. Example: 5 per second over a 0.02 s
        // tick adds 0.1.
        if (RegenPerSecond != 0f && Current < Max) Change(RegenPerSecond * (float)ctx.DeltaSeconds);
    }

    public override void OnSerializeSave(Writer w)
    {
        w.WriteSingle(Max);
        w.WriteSingle(Current);
        w.WriteSingle(RegenPerSecond);
    }

    public override void OnDeserializeLoad(Reader r)
    {
        float max = r.ReadSingle(), current = r.ReadSingle(), regen = r.ReadSingle();
        if (!float.IsFinite(max) || max < 0f || !float.IsFinite(current) || !float.IsFinite(regen))
            throw new System.IO.InvalidDataException("Saved resource values are invalid.");
        Max = max;
        // A saved Current outside the new range is clamped rather than rejected.
        Current = Math.Clamp(current, 0f, max);
        RegenPerSecond = regen;
    }
}

/// <summary>Experience and level on a quadratic curve: level n→n+1 needs BaseXp·(1 + Growth·(n-1)²).</summary>
public sealed class ProgressionComponent : Component
{
    public int Level { get; set; } = 1;
    /// <summary>XP for level 1→2.</summary>
    public int BaseXp { get; set; } = 100;
    public float Growth { get; set; } = 0.5f;
    /// <summary>XP gathered toward the next level.</summary>
    public long Xp { get; private set; }

    /// <summary>
    /// Example: BaseXp 100, Growth 0.5 and Level 3 give 100·(1 + 0.5·4) = 300. The math is done in
    /// double, so (Level-1)² cannot overflow int.
    /// </summary>
    public long XpForNextLevel => (long)Math.Ceiling(BaseXp * (1.0 + Growth * (Level - 1) * (double)(Level - 1)));

    /// <summary>Adds experience, levelling up as many times as it pays for; returns the levels gained.</summary>
    public int AddXp(long amount)
    {
        if (amount <= 0) return 0;
        Xp += amount;
        int gained = 0;
        // need > 0 stops the loop when the settings make the requirement zero or negative.
        // Example: 250 XP at level 1 pays 100, then 150, ending at level 3 with 0 XP and returning
        // 2.
        for (long need = XpForNextLevel; need > 0 && Xp >= need; need = XpForNextLevel)
        {
            Xp -= need;
            Level++;
            gained++;
        }
        return gained;
    }

    public override void OnSerializeSave(Writer w)
    {
        w.WritePackedInt32(Level);
        w.WritePackedInt64(Xp);
    }

    public override void OnDeserializeLoad(Reader r)
    {
        int level = r.ReadPackedInt32();
        long xp = r.ReadPackedInt64();
        if (level < 1 || xp < 0) throw new System.IO.InvalidDataException("Saved progression is invalid.");
        Level = level;
        Xp = xp;
    }
}

/// <summary>Quest states by id: started quests are active until completed.</summary>
public sealed class QuestComponent : Component
{
    /// <summary>
    /// false means active, true means completed, and a missing key means never started.
    /// </summary>
    private readonly Dictionary<string, bool> _quests = new(StringComparer.Ordinal);

    public bool IsActive(string quest) => _quests.TryGetValue(quest, out bool done) && !done;
    public bool IsCompleted(string quest) => _quests.TryGetValue(quest, out bool done) && done;

    /// <summary>
    /// TryAdd makes restarting an active or completed quest return false.
    /// </summary>
    public bool Start(string quest) => !string.IsNullOrEmpty(quest) && _quests.TryAdd(quest, false);

    public bool Complete(string quest)
    {
        // Only active quests can complete, so a second Complete returns false.
        if (!IsActive(quest)) return false;
        _quests[quest] = true;
        return true;
    }

    public override void OnSerializeSave(Writer w)
    {
        w.WritePackedInt32(_quests.Count);
        foreach (KeyValuePair<string, bool> q in _quests) { w.WriteString(q.Key); w.WriteByte(q.Value ? (byte)1 : (byte)0); }
    }

    public override void OnDeserializeLoad(Reader r)
    {
        int count = r.ReadPackedInt32();
        // Uses the same two-bytes-per-entry bound as the inventory load.
        if (count < 0 || count > r.Remaining / 2) throw new System.IO.InvalidDataException("Saved quest count is out of range.");
        var quests = new Dictionary<string, bool>(count, StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            string id = r.ReadString();
            // Any nonzero byte loads as completed.
            if (string.IsNullOrEmpty(id) || !quests.TryAdd(id, r.ReadByte() != 0))
                throw new System.IO.InvalidDataException($"Saved quest {i} is invalid.");
        }
        _quests.Clear();
        foreach (KeyValuePair<string, bool> q in quests) _quests.Add(q.Key, q.Value);
    }
}
