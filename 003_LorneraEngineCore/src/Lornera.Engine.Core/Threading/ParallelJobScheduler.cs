using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Lornera.Engine.Core.Threading;

/// <summary>
/// Multi-worker <see cref="IJobScheduler"/> built on the thread pool. Use for non-authoritative jobs
/// whose work is a pure read of shared data plus a write to its own disjoint slot/buffer. Never dispatch
/// authoritative simulation ticks through a JobGraph/scheduler.
/// </summary>
public sealed class ParallelJobScheduler : IJobScheduler
{
    private readonly ParallelOptions _options;

    public ParallelJobScheduler(int maxDegreeOfParallelism = -1)
    {
        // Zero or a negative value means one worker per logical processor.
        WorkerCount = maxDegreeOfParallelism <= 0 ? System.Environment.ProcessorCount : maxDegreeOfParallelism;
        _options = new ParallelOptions { MaxDegreeOfParallelism = WorkerCount };
    }

    public bool IsParallel => true;
    public int WorkerCount { get; }

    public void For(int count, System.Action<int> body)
    {
        if (count <= 0) return;
        // A single index runs inline on the caller, skipping the Parallel.For setup.
        if (count == 1) { body(0); return; }
        Parallel.For(0, count, _options, body);
    }

    public void For(int count, int minBatch, System.Action<int, int> rangeBody)
    {
        if (count <= 0) return;
        if (minBatch < 1) minBatch = 1;
        // Below the per-batch minimum (or single worker) the work is cheaper inline than handed off.
        if (count <= minBatch || WorkerCount == 1) { rangeBody(0, count); return; }

        // Example: 1000 items, minBatch 64, 8 workers gives chunk = max(64, 125) = 125 and 8
        // chunks. With 100 items the chunk is 64, giving slices [0,64) and [64,100).
        int chunk = System.Math.Max(minBatch, (count + WorkerCount - 1) / WorkerCount);
        int chunks = (count + chunk - 1) / chunk;
        Parallel.For(0, chunks, _options, ci =>
        {
            int start = ci * chunk;
            int end = System.Math.Min(count, start + chunk);
            if (start < end) rangeBody(start, end);
        });
    }

    public JobHandle Schedule(System.Action body, System.ReadOnlySpan<JobHandle> dependencies = default)
    {
        // A ReadOnlySpan cannot be captured by an async method, so pending tasks are copied into
        // an exact-size array. Handles with a null Task count as already complete.
        Task[]? pending = null;
        int pendingCount = 0;
        foreach (var dependency in dependencies)
            if (dependency.Task is not null) pendingCount++;

        if (pendingCount > 0)
        {
            pending = new Task[pendingCount];
            int index = 0;
            foreach (var dependency in dependencies)
                if (dependency.Task is Task task) pending[index++] = task;
        }

        // With no pending dependency, the body is queued to the thread pool at once.
        return new JobHandle(pending is null ? Task.Run(body) : RunAfterDependencies(pending, body));
    }

    /// <summary>
    /// Runs a body only after every dependency task has completed. A failed or canceled dependency
    /// faults the returned handle instead of silently running downstream work on a partial result.
    /// </summary>
    private static async Task RunAfterDependencies(Task[] dependencies, System.Action body)
    {
        // ConfigureAwait(false) lets the body continue on a pool thread without returning to a
        // captured context.
        try { await Task.WhenAll(dependencies).ConfigureAwait(false); }
        catch
        {
            // WhenAll aggregates faults but loses cancellation nuance. Reconstruct deterministically:
            // surface real faults, preserve a lone exception, and only synthesize a cancellation
            // when the dependency was canceled without recording a fault.
            var faults = new System.Collections.Generic.List<System.Exception>();
            bool canceled = false;
            foreach (var dependency in dependencies)
                if (dependency.Exception is { } aggregate) faults.AddRange(aggregate.Flatten().InnerExceptions);
                else if (dependency.IsCanceled) canceled = true;
            // A single fault is rethrown with its original stack trace, not wrapped.
            if (faults.Count == 1) ExceptionDispatchInfo.Capture(faults[0]).Throw();
            if (faults.Count > 1) throw new System.AggregateException("Multiple job dependencies failed.", faults);
            if (canceled) throw new System.Threading.Tasks.TaskCanceledException("A job dependency was canceled.");
            // Fallback for when no dependency recorded either a fault or a cancellation.
            throw;
        }
        // Reached only when every dependency completed successfully, so a failed dependency never
        // runs the body.
        body();
    }
}
