using System.Collections.Concurrent;
using System.Threading;

namespace Lornera.Engine.Core.Threading;

/// <summary>
/// An ordered, fire-and-forget job channel. Jobs submitted to the pipe run <b>strictly in
/// submission order</b> (so replays stay deterministic) without blocking the caller, and a failing
/// job is reported instead of poisoning the queue.
///
/// At most one drain is scheduled per pipe at any time; the drain loop empties the queue
/// and exits, CAS-ing <see cref="_state"/> back to idle with a double-check so a job submitted
/// mid-drain is never stranded.
/// </summary>
public sealed class JobPipe
{
    private readonly IJobScheduler? _scheduler;
    private readonly ConcurrentQueue<System.Action> _queue = new();
    /// <summary>
    /// Only a Submit whose CAS moves this from 0 to 1 starts a drain, so one drain runs at a time.
    /// A single drainer is what keeps jobs in submission order.
    /// </summary>
    private int _state;              // 0 = idle, 1 = drain scheduled/running
    private long _completed;

    /// <param name="scheduler">Where the background drain runs. When null or not parallel, the
    /// drain runs inline on the submitting thread.</param>
    public JobPipe(IJobScheduler? scheduler = null) { _scheduler = scheduler; }

    /// <summary>
    /// Invoked (on the drain thread) when a queued job throws. Without a handler the exception is
    /// swallowed; either way the drain continues with the next job.
    /// </summary>
    public System.Action<System.Exception>? OnError { get; set; }

    /// <summary>Jobs fully processed, for deterministic waiting in replays/integration tests.</summary>
    public long Completed => Interlocked.Read(ref _completed);

    /// <summary>True when no drain is in flight and the backlog is empty.</summary>
    public bool IsIdle => Volatile.Read(ref _state) == 0 && _queue.IsEmpty;

    /// <summary>Queues a job; returns immediately. Jobs run strictly in submission order.</summary>
    public void Submit(System.Action work)
    {
        if (work == null) throw new System.ArgumentNullException(nameof(work));
        _queue.Enqueue(work);
        // Submitters that lose the CAS only enqueue and rely on the drain already in flight.
        if (Interlocked.CompareExchange(ref _state, 1, 0) == 0)
        {
            // On a parallel scheduler the drain must not run inline on the caller (the game's tick
            // or UI) — hand it to the pool. Serial stays inline: no second thread to hand off to.
            var scheduler = _scheduler;
            // On the inline path, a job that submits to this same pipe only enqueues, because the
            // guard is held. The running loop picks that job up after the current one returns, so
            // there is no recursion.
            if (scheduler != null && scheduler.IsParallel)
                _ = _scheduler!.Schedule(Drain);
            else
                Drain();
        }
    }

    private void Drain()
    {
        while (true)
        {
            while (_queue.TryDequeue(out var job))
            {
                // Each job's failure is caught on its own. An exception thrown by OnError is also
                // swallowed so it cannot end the drain.
                try { job(); }
                catch (System.Exception e) { try { OnError?.Invoke(e); } catch (System.Exception) { } }
                // Counted even when the job threw, so Completed counts jobs processed, not jobs
                // that succeeded.
                Interlocked.Increment(ref _completed);
            }

            // Release the guard, then double-check: a producer may have enqueued after the last
            // failed dequeue but before the guard went idle — that producer saw the guard held and
            // did not schedule, so this drain has to pick it up or it would be stranded.
            Interlocked.Exchange(ref _state, 0);
            // An empty queue here means any later producer will find the guard idle and start its
            // own drain.
            if (_queue.IsEmpty) return;
            // The guard is retaken only if no other drain has claimed it. If one has, that drain
            // owns the leftover jobs.
            if (Interlocked.CompareExchange(ref _state, 1, 0) != 0) return; // another drain won
        }
    }
}
