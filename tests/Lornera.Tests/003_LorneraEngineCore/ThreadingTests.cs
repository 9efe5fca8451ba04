/*
 * Exercises the job-threading layer against known answers. It covers a named dependency graph run
 * on a two-worker scheduler and serially, and handles scheduled to wait on earlier handles. It
 * also covers a pipe that keeps submission order past failing jobs and failing error handlers, and
 * parallel reduce and sort compared with their serial results.
 */
using Lornera.Engine.Core.Threading;

namespace Lornera.Tests.EngineCore;

public class ThreadingTests
{
    [Fact]
    public void JobGraphRunsInDependencyOrderSeriallyAndInWaves()
    {
        var order = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var graph = new JobGraph()
            .Add("render", () => order.Enqueue("render"), "cull", "anim")
            .Add("cull", () => order.Enqueue("cull"))
            .Add("anim", () => order.Enqueue("anim"));
        // render depends on cull and anim, so in any valid order of the three names it sits last,
        // at index 2.
        Assert.Equal("render", graph.TopologicalOrder()[2]);
        // With two workers cull and anim may finish in either order, so only render's final
        // position is asserted.
        graph.RunParallel(new ParallelJobScheduler(2));
        Assert.Equal("render", order.Last());
        Assert.Equal(3, order.Count);

        var cyclic = new JobGraph().Add("a", () => { }, "b").Add("b", () => { }, "a");
        // a waits on b and b waits on a, so no order exists and the serial Run is expected to
        // throw rather than run anything.
        Assert.Throws<InvalidOperationException>(() => cyclic.Run());
    }

    [Fact]
    public void ScheduledJobRunsAfterItsDependency()
    {
        IJobScheduler scheduler = new ParallelJobScheduler(2);
        int stage = 0;
        var first = scheduler.Schedule(() => { Thread.Sleep(20); stage = 1; });
        // second writes 2 only if first has already written 1. The 20 ms sleep makes a run that
        // ignored the dependency likely to read 0 and write -1.
        var second = scheduler.Schedule(() => stage = stage == 1 ? 2 : -1, new[] { first });
        Assert.True(second.Task!.Wait(5000));
        Assert.Equal(2, stage);
        // The serial scheduler runs the job inline and returns no Task, so stage is already 3 when
        // Schedule returns.
        Assert.Null(SerialJobScheduler.Instance.Schedule(() => stage = 3).Task);
        Assert.Equal(3, stage);
    }

    [Fact]
    public void JobPipeRunsJobsInSubmissionOrderAndSurvivesFailures()
    {
        var pipe = new JobPipe(new ParallelJobScheduler(2));
        var seen = new List<int>();
        int errors = 0;
        pipe.OnError = _ => Interlocked.Increment(ref errors);
        for (int i = 0; i < 50; i++)
        {
            int n = i;
            pipe.Submit(n == 10 ? () => throw new Exception("boom") : () => seen.Add(n));
        }
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (pipe.Completed < 50 && DateTime.UtcNow < deadline) Thread.Sleep(1);
        // Job 10 throws, so the other 49 indices must appear in submission order, and OnError must
        // fire exactly once.
        Assert.Equal(Enumerable.Range(0, 50).Where(n => n != 10), seen);
        Assert.Equal(1, errors);

        // Without a scheduler the test expects each job to have run by the time Submit returns,
        // which is why ran is checked right away.
        var inline = new JobPipe { OnError = e => throw e };
        inline.Submit(() => throw new Exception("boom"));
        bool ran = false;
        inline.Submit(() => ran = true);
        Assert.True(ran);                                            // a throwing handler does not wedge the pipe
    }

    [Fact]
    public void ParallelReduceAndSortMatchSerialResults()
    {
        var scheduler = new ParallelJobScheduler(2);
        // Whatever split the fourth argument gives, partial sums combined must equal 0+1+…+999 =
        // 999*1000/2 = 499500.
        long sum = ParallelReduce.Run(scheduler, 1000, 7, () => 0L, (acc, i) => acc + i, (a, b) => a + b);
        Assert.Equal(999L * 1000 / 2, sum);
        string joined = ParallelReduce.Run(scheduler, 5, 3, () => "", (acc, i) => acc + i, (a, b) => a + b);
        Assert.Equal("01234", joined);                                // combine keeps partition order
        // A count of 0 runs no partition, so the seed value -1 comes back unchanged.
        Assert.Equal(-1L, ParallelReduce.Run(scheduler, 0, 4, () => -1L, (a, i) => a, (a, b) => a));

        var rng = new Random(5);
        var items = Enumerable.Range(0, 500).Select(_ => rng.Next(100)).ToArray();
        var expected = items.OrderBy(x => x).ToArray();
        // Sorts items in place. 500 draws from 0..99 guarantee many duplicates, and the result
        // must match the serial OrderBy element for element.
        ParallelSort.Sort(scheduler, items, Comparer<int>.Default, 4);
        Assert.Equal(expected, items);
    }
}
