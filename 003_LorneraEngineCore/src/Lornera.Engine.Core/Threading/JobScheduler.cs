namespace Lornera.Engine.Core.Threading;

/// <summary>
/// The parallel-execution policy for the engine.
///
/// The authoritative simulation tick is deterministic and stays single-threaded by design.
/// Parallelism is applied only to non-authoritative work that is a pure function over
/// deterministic inputs into disjoint data.
///
/// An <see cref="IJobScheduler"/> is the single seam for that:
/// <list type="bullet">
/// <item><see cref="SerialJobScheduler"/> runs everything inline on the calling thread (1 worker) —
/// the default, so behavior and determinism are unchanged.</item>
/// <item><see cref="ParallelJobScheduler"/> runs bodies on the thread pool and returns completion-aware
/// <see cref="JobHandle"/>s that can depend on other handles.</item>
/// <item><see cref="JobGraph"/> (see <see cref="JobGraph.RunParallel"/>) executes a dependency DAG wave
/// by wave through a scheduler, so independent jobs in a wave run concurrently.</item>
/// </list>
/// Bodies passed to a scheduler MUST write only to memory owned by that body (or to per-index slots) —
/// they must not mutate the authoritative snapshot/simulation state.
/// </summary>
public interface IJobScheduler
{
    /// <summary>True when bodies actually run concurrently (more than one worker).</summary>
    bool IsParallel { get; }

    /// <summary>Number of workers that may run simultaneously (1 for the serial scheduler).</summary>
    int WorkerCount { get; }

    /// <summary>Runs <paramref name="body"/> for every index in [0, count), possibly in parallel, and waits for all to finish.</summary>
    void For(int count, System.Action<int> body);

    /// <summary>
    /// Range form: <paramref name="rangeBody"/> is invoked with contiguous <c>[start, end)</c> slices of at least
    /// <paramref name="minBatch"/> indices (the last slice may be smaller). Lets a body use fast
    /// unchecked / span-based access instead of one indexer call per element; run on one thread when
    /// the work is below the per-batch minimum, so there is no thread-per-tiny-chunk overhead.
    /// </summary>
    void For(int count, int minBatch, System.Action<int, int> rangeBody);

    /// <summary>
    /// Schedules a body to run after the given dependencies complete and returns a handle for the
    /// scheduled work. The serial implementation runs immediately and returns a completed handle.
    /// </summary>
    JobHandle Schedule(System.Action body, System.ReadOnlySpan<JobHandle> dependencies = default);
}
