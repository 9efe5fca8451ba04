namespace Lornera.Engine.Core.Threading;

/// <summary>
/// Default <see cref="IJobScheduler"/> that executes everything inline on the calling thread.
/// This keeps the authoritative simulation tick deterministic: adding jobs never spawns a thread.
/// </summary>
public sealed class SerialJobScheduler : IJobScheduler
{
    public static readonly SerialJobScheduler Instance = new SerialJobScheduler();

    public bool IsParallel => false;
    public int WorkerCount => 1;

    public void For(int count, System.Action<int> body)
    {
        for (int i = 0; i < count; i++) body(i);
    }

    public void For(int count, int minBatch, System.Action<int, int> rangeBody)
    {
        // minBatch is ignored and the whole range is one call. A count of zero or less calls
        // nothing.
        if (count > 0) rangeBody(0, count);
    }

    /// <summary>
    /// Dependencies are not examined. Exceptions from body reach the caller directly instead of
    /// faulting a handle.
    /// </summary>
    public JobHandle Schedule(System.Action body, System.ReadOnlySpan<JobHandle> dependencies = default)
    {
        // Inline execution: body runs now, so the handle is already done — callers that need
        // it to run later use a parallel scheduler.
        body();
        return JobHandle.Completed;
    }
}
