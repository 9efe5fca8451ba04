using System.Collections.Concurrent;

namespace Lornera.Engine.Core.Diagnostics;

/// <summary>Names of the engine's built-in counters.</summary>
public static class EngineCounters
{
    public const string FixedTicks = "sim.fixed_ticks";
    public const string SimEntities = "sim.entities";
    public const string RenderCulled = "render.culled";
    public const string RhiOpcodes = "rhi.opcodes";
    public const string RhiDrawCalls = "rhi.draw_calls";
    public const string RhiSubmits = "rhi.submits";
}

/// <summary>Process-wide named counters (thread-safe): subsystems <see cref="Add"/> to totals or <see cref="Set"/> gauges.</summary>
public static class Counters
{
    private static readonly ConcurrentDictionary<string, long> Values = new();

    public static void Add(string key, long delta) => Values.AddOrUpdate(key, delta, (_, v) => v + delta);

    public static void Set(string key, long value) => Values[key] = value;

    /// <summary>Current value; 0 for a counter never written.</summary>
    public static long Get(string key) => Values.TryGetValue(key, out var v) ? v : 0L;
}
