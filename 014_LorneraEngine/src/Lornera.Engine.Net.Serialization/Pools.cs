using System;
using System.Collections.Generic;

namespace Lornera.Engine.Net.Serialization;

/// <summary>A <see cref="Writer"/> rented from a <see cref="WriterPool"/>; disposing it returns it.</summary>
public sealed class PooledWriter : Writer, IDisposable
{
    private readonly WriterPool _pool;
    internal bool Rented;

    internal PooledWriter(WriterPool pool) => _pool = pool;

    public void Dispose()
    {
        if (!Rented)
            return;
        Rented = false;
        _pool.Return(this);
    }
}

/// <summary>Reuses writers and their buffers across sends. Not thread-safe.</summary>
public sealed class WriterPool
{
    private readonly Stack<PooledWriter> _idle = new();

    /// <summary>An empty writer; dispose it when the bytes have been sent.</summary>
    public PooledWriter Retrieve()
    {
        var writer = _idle.Count > 0 ? _idle.Pop() : new PooledWriter(this);
        writer.Reset();
        writer.Rented = true;
        return writer;
    }

    internal void Return(PooledWriter writer) => _idle.Push(writer);
}

/// <summary>A <see cref="Reader"/> rented from a <see cref="ReaderPool"/>; disposing it returns it.</summary>
public sealed class PooledReader : Reader, IDisposable
{
    private readonly ReaderPool _pool;
    internal bool Rented;

    internal PooledReader(ReaderPool pool, ArraySegment<byte> data)
        : base(data) => _pool = pool;

    internal void Reuse(ArraySegment<byte> data) => SetBuffer(data);

    public void Dispose()
    {
        if (!Rented)
            return;
        Rented = false;
        Reuse(ArraySegment<byte>.Empty);
        _pool.Return(this);
    }
}

/// <summary>Reuses readers across incoming packets. Not thread-safe.</summary>
public sealed class ReaderPool
{
    private readonly Stack<PooledReader> _idle = new();

    /// <summary>A reader over <paramref name="data"/>; dispose it when the packet has been handled.</summary>
    public PooledReader Retrieve(ArraySegment<byte> data)
    {
        PooledReader reader;
        if (_idle.Count > 0)
        {
            reader = _idle.Pop();
            reader.Reuse(data);
        }
        else
        {
            reader = new PooledReader(this, data);
        }
        reader.Rented = true;
        return reader;
    }

    internal void Return(PooledReader reader) => _idle.Push(reader);
}
