using System.Collections.Generic;

namespace Lornera.Engine.Core.Diagnostics;

/// <summary>Bounded in-memory log: keeps the most recent <see cref="Capacity"/> lines, dropping the oldest.</summary>
public sealed class Logger
{
    private readonly Queue<string> _lines;

    public Logger(int capacity)
    {
        Capacity = capacity < 1 ? 1 : capacity;
        _lines = new Queue<string>(Capacity);
    }

    public int Capacity { get; }

    public void Write(string line)
    {
        lock (_lines)
        {
            if (_lines.Count == Capacity) _lines.Dequeue();
            _lines.Enqueue(line);
        }
    }

    /// <summary>Snapshot of the retained lines, oldest first.</summary>
    public string[] Lines()
    {
        lock (_lines) return _lines.ToArray();
    }
}
