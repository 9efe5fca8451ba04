namespace Lornera.Engine.Core.Threading;

/// <summary>
/// Deterministic parallel sort: the array is cut into a FIXED number of contiguous partitions,
/// each sorted independently (parallelizable), then partitions are merged pairwise in a fixed,
/// round-based order. Because the split is index-based and the per-partition sort is a stable
/// merge-sort comparing the same total order (ties keep their input order), the final array is
/// identical regardless of which worker sorts which partition or how fast they go.
/// </summary>
public static class ParallelSort
{
    /// <summary>Sorts in place with a stable top-down merge sort per partition and a deterministic merge tree.</summary>
    public static void Sort<T>(IJobScheduler scheduler, T[] items, System.Collections.Generic.IComparer<T> comparer, int partitions = 4)
    {
        int n = items.Length;
        if (n < 2) return;
        // Clamped to [1, n] so that no partition is empty.
        partitions = partitions < 1 ? 1 : (partitions > n ? n : partitions);

        // Fixed split: partition p owns [bounds[p], bounds[p+1]) — known before any worker runs, so the
        // layout (and therefore the final order) does not depend on scheduling.
        var bounds = new (int start, int end)[partitions];
        int baseLen = n / partitions, rem = n % partitions, at = 0;
        for (int p = 0; p < partitions; p++)
        {
            // Example: n 10 with 4 partitions gives baseLen 2 and rem 2, so the bounds are [0,3),
            // [3,6), [6,8) and [8,10).
            int len = baseLen + (p < rem ? 1 : 0);
            bounds[p] = (at, at + len);
            at += len;
        }

        // One scratch array is shared by every partition. Merge writes buf only inside its own
        // [lo, hi), so concurrent partition sorts never overlap.
        var scratch = new T[n];

        // Phase 1 (parallel): sort each contiguous run. Disjoint ranges → no shared mutation.
        scheduler.For(partitions, p => MergeSort(items, scratch, bounds[p].start, bounds[p].end, comparer));

        // Phase 2 (deterministic tree): repeated pairwise merge of adjacent sorted runs, left to right.
        // Each level's structure depends only on `partitions`, so the merge order is fixed.
        var runs = new System.Collections.Generic.List<(int start, int end)>(bounds);
        while (runs.Count > 1)
        {
            var next = new System.Collections.Generic.List<(int start, int end)>((runs.Count + 1) / 2);
            for (int i = 0; i < runs.Count; i += 2)
            {
                // With four runs, round one merges into [0,6) and [6,10), and round two gives
                // [0,10). An odd last run is carried into the next round unmerged.
                if (i + 1 < runs.Count) { Merge(items, scratch, runs[i].start, runs[i].end, runs[i + 1].end, comparer); next.Add((runs[i].start, runs[i + 1].end)); }
                else next.Add(runs[i]);
            }
            runs = next;
        }
    }

    /// <summary>Stable top-down merge sort of <c>[lo, hi)</c>.</summary>
    private static void MergeSort<T>(T[] a, T[] buf, int lo, int hi, System.Collections.Generic.IComparer<T> cmp)
    {
        if (hi - lo < 2) return;
        // Written as lo + (hi - lo) / 2 so that lo + hi cannot overflow.
        int mid = lo + (hi - lo) / 2;
        MergeSort(a, buf, lo, mid, cmp);
        MergeSort(a, buf, mid, hi, cmp);
        Merge(a, buf, lo, mid, hi, cmp);
    }

    /// <summary>Merges adjacent sorted runs <c>[lo,mid)</c> and <c>[mid,hi)</c>; ties prefer the left run (stability).</summary>
    private static void Merge<T>(T[] a, T[] buf, int lo, int mid, int hi, System.Collections.Generic.IComparer<T> cmp)
    {
        // Taking the left element on a tie (Compare <= 0) keeps equal items in input order, both
        // within partitions and through the merge tree.
        int i = lo, j = mid, k = lo;
        while (i < mid && j < hi) buf[k++] = cmp.Compare(a[i], a[j]) <= 0 ? a[i++] : a[j++];
        while (i < mid) buf[k++] = a[i++];
        while (j < hi) buf[k++] = a[j++];
        // Copies the merged range back so the array holds the result and buf can be reused by the
        // next merge.
        System.Array.Copy(buf, lo, a, lo, hi - lo);
    }
}
