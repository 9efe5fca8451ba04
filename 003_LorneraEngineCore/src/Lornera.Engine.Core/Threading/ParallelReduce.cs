namespace Lornera.Engine.Core.Threading;

/// <summary>
/// Fork/join fold over a deterministic index range.
///
/// Each partition owns a contiguous slice <c>[i*base + min(i,rem), ...)</c> and folds into its own
/// accumulator via <c>fold(acc, index)</c>; partials are then combined IN PARTITION ORDER with
/// <c>combine</c>. Both the slicing and the combine order are fixed by (count, partitions), so the
/// result is bit-reproducible for a given partition count regardless of which worker runs which
/// partition or in what order they finish.
///
/// Callers must seed each partition with the fold's true identity, so that combining an untouched
/// partial does not change the result.
/// </summary>
public static class ParallelReduce
{
    /// <summary>
    /// Folds indices <c>[0, count)</c> into <paramref name="partitions"/> accumulators in parallel and
    /// combines them in partition order. <paramref name="seed"/> supplies a fresh accumulator per
    /// partition (and the result when <paramref name="count"/> is not positive).
    /// </summary>
    public static TAcc Run<TAcc>(IJobScheduler scheduler, int count, int partitions,
        System.Func<TAcc> seed, System.Func<TAcc, int, TAcc> fold, System.Func<TAcc, TAcc, TAcc> combine)
    {
        if (scheduler == null) throw new System.ArgumentNullException(nameof(scheduler));
        // A non-positive count returns a fresh seed without calling the scheduler.
        if (count <= 0) return seed();

        // Clamp so there are at most one non-empty partition per index (no empty trailing slices).
        int p = partitions < 1 ? 1 : (partitions > count ? count : partitions);
        // Each partition writes only its own slot, so combining needs no locking.
        var partials = new TAcc[p];
        int baseLen = count / p;
        int rem = count % p;

        scheduler.For(p, c =>
        {
            // Example: count 10 and p 3 give baseLen 3 and rem 1, so the slices are [0,4), [4,7)
            // and [7,10). The first rem partitions each take one extra index.
            int start = c * baseLen + (c < rem ? c : rem);
            int end = start + baseLen + (c < rem ? 1 : 0);
            // seed runs once per partition, possibly at the same time on several threads. It must
            // return a new accumulator, not a shared mutable one.
            var acc = seed();
            for (int i = start; i < end; i++) acc = fold(acc, i);
            partials[c] = acc;
        });

        // Fixed-order combine → same result regardless of worker scheduling.
        TAcc result = partials[0];
        // The combine order is fixed, but the grouping depends on p. A non-associative combine
        // such as float addition can therefore give different bits for a different partition
        // count.
        for (int i = 1; i < p; i++) result = combine(result, partials[i]);
        return result;
    }
}
