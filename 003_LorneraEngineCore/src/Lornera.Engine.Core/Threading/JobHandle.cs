namespace Lornera.Engine.Core.Threading;

/// <summary>
/// Completion handle for work scheduled through <see cref="IJobScheduler.Schedule"/>. A null
/// <see cref="Task"/> means the work already ran (the serial scheduler's <see cref="Completed"/>).
/// </summary>
public readonly struct JobHandle
{
    /// <summary>A handle for work that is already done.</summary>
    public static readonly JobHandle Completed = default;

    public JobHandle(System.Threading.Tasks.Task task) => Task = task;

    /// <summary>The running work, or null when it has completed inline.</summary>
    public System.Threading.Tasks.Task? Task { get; }
}
