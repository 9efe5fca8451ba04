namespace Lornera.Engine.Core.Threading;

/// <summary>
/// A small dependency DAG of jobs. Each node has a name, a body, and a list of dependency names
/// that must complete before it runs. <see cref="TopologicalOrder"/> returns a deterministic
/// serial execution order (always picks the ready node with the lowest index, so replays match);
/// <see cref="RunParallel"/> runs each dependency "wave" through a scheduler — the same graph
/// drives both modes, so serial == parallel results regardless of worker count.
/// </summary>
public sealed class JobGraph
{
    private readonly System.Collections.Generic.List<string> _names = new();
    /// <summary>
    /// Maps a name to its insertion index, and that index is the tie-break that makes ordering
    /// deterministic.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, int> _index = new();
    private readonly System.Collections.Generic.List<System.Action> _work = new();
    private readonly System.Collections.Generic.List<string[]> _deps = new();

    /// <summary>Adds a job. <paramref name="dependencies"/> name jobs of this graph.</summary>
    public JobGraph Add(string name, System.Action work, params string[] dependencies)
    {
        // Checked before any list changes, so the four parallel lists always stay the same length.
        if (_index.ContainsKey(name)) throw new System.ArgumentException($"Duplicate job '{name}'.");
        _index[name] = _names.Count;
        _names.Add(name);
        _work.Add(work);
        // A null dependency array counts as none. Names are resolved only when the graph is
        // ordered or run, not here.
        _deps.Add(dependencies ?? System.Array.Empty<string>());
        return this;
    }

    /// <summary>A valid execution order honoring dependencies; throws on a cycle or unknown dependency.</summary>
    public System.Collections.Generic.IReadOnlyList<string> TopologicalOrder()
    {
        int n = _names.Count;
        var indegree = new int[n];
        var dependents = new System.Collections.Generic.List<int>[n];
        for (int i = 0; i < n; i++) dependents[i] = new System.Collections.Generic.List<int>();

        for (int i = 0; i < n; i++)
        {
            var deps = _deps[i];
            for (int d = 0; d < deps.Length; d++)
            {
                if (!_index.TryGetValue(deps[d], out int di))
                    throw new System.InvalidOperationException($"Job '{_names[i]}' depends on unknown job '{deps[d]}'.");
                // A name listed twice adds two edges and two indegree counts, which are
                // decremented together, so duplicates cancel out.
                dependents[di].Add(i);
                indegree[i]++;
            }
        }

        // Deterministic Kahn: repeatedly take the ready node with the lowest index.
        var ready = new System.Collections.Generic.List<int>();
        // Example: A, then B depending on A, then C. Ready starts as {A, C}. Taking A makes B
        // ready, and the sort picks B (index 1) before C, giving A, B, C.
        for (int i = 0; i < n; i++) if (indegree[i] == 0) ready.Add(i);

        var order = new System.Collections.Generic.List<string>(n);
        while (ready.Count > 0)
        {
            ready.Sort(); // small graphs; determinism over micro-speed
            int node = ready[0];
            ready.RemoveAt(0);
            order.Add(_names[node]);
            foreach (int next in dependents[node])
                if (--indegree[next] == 0) ready.Add(next);
        }

        // Nodes on a cycle, including a job that depends on itself, never reach indegree zero, so
        // fewer names come out than were added.
        if (order.Count != n) throw new System.InvalidOperationException("Job graph has a cycle.");
        return order;
    }

    /// <summary>Runs everything serially in dependency order on the calling thread.</summary>
    public void Run()
    {
        var order = TopologicalOrder();
        // Ordering is finished before the first job runs, so a cycle or an unknown name throws
        // with nothing executed.
        for (int i = 0; i < order.Count; i++) _work[_index[order[i]]]();
    }

    /// <summary>
    /// Runs the graph in dependency <i>waves</i>: each wave is the set of jobs whose dependencies are
    /// all satisfied, executed through <paramref name="scheduler"/> (in parallel for the parallel
    /// scheduler), with a barrier between waves. Results are identical to <see cref="Run"/> as long as
    /// the job bodies only write disjoint data and read up-stream results.
    /// </summary>
    public void RunParallel(IJobScheduler scheduler)
    {
        int n = _names.Count;
        var indegree = new int[n];
        var dependents = new System.Collections.Generic.List<int>[n];
        for (int i = 0; i < n; i++) dependents[i] = new System.Collections.Generic.List<int>();
        for (int i = 0; i < n; i++)
            foreach (var dep in _deps[i])
            {
                // Unknown names throw before any wave runs.
                if (!_index.TryGetValue(dep, out int di))
                    throw new System.InvalidOperationException($"Job '{_names[i]}' depends on unknown job '{dep}'.");
                dependents[di].Add(i);
                indegree[i]++;
            }

        var ready = new System.Collections.Generic.List<int>();
        for (int i = 0; i < n; i++) if (indegree[i] == 0) ready.Add(i);

        int done = 0;
        while (ready.Count > 0)
        {
            ready.Sort(); // deterministic wave membership (work bodies are disjoint anyway)
            // Copied so the lambda sees a fixed wave while the next ready list is built.
            int[] wave = ready.ToArray();
            // For waits for the whole wave, and that wait is the barrier between waves. With A,
            // B(A), C this runs A and C together and then B, unlike the serial A, B, C.
            scheduler.For(wave.Length, k => _work[wave[k]]());
            done += wave.Length;

            var next = new System.Collections.Generic.List<int>();
            foreach (int node in wave)
                foreach (int dep in dependents[node])
                    if (--indegree[dep] == 0) next.Add(dep);
            ready = next;
        }

        // A cycle is detected only after every wave before it has already run.
        if (done != n) throw new System.InvalidOperationException("Job graph has a cycle.");
    }
}
