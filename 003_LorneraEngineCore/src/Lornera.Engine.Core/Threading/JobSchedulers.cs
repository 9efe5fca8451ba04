namespace Lornera.Engine.Core.Threading;

/// <summary>
/// Process-wide default <see cref="IJobScheduler"/> for non-authoritative parallel work.
///
/// The default is <see cref="SerialJobScheduler.Instance"/> — always safe in the tick loop. Call sites
/// that aren't simulation-critical opt in to threads by using <see cref="Default"/> (or their own scheduler):
/// <code>JobSchedulers.Default = new ParallelJobScheduler();</code>
/// Because such work has no observable effect on the simulation state, switching worker counts must
/// not change the recorded data.
/// </summary>
public static class JobSchedulers
{
    /// <summary>Current default scheduler. Set once at startup.</summary>
    public static IJobScheduler Default { get; set; } = SerialJobScheduler.Instance;
}
