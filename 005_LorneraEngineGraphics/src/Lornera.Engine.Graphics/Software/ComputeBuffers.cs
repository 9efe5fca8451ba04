namespace Lornera.Engine.Graphics.Software;

/// <summary>
/// Writable per-dispatch storage buffers of a software compute dispatch, indexed by binding number.
/// </summary>
public sealed class ComputeBuffers
{
    private readonly byte[][] _byBinding;

    /// <summary>
    /// Stores the caller's array as is. A null slot becomes an empty span in the indexer, and Has
    /// reports it as false.
    /// </summary>
    internal ComputeBuffers(byte[][] byBinding) => _byBinding = byBinding;

    /// <summary>The writable storage bytes bound at <paramref name="binding"/>, or an empty span when nothing is bound there.</summary>
    public Span<byte> this[int binding] =>
        binding >= 0 && binding < _byBinding.Length ? _byBinding[binding] : Span<byte>.Empty;

    /// <summary>True when a buffer is bound at <paramref name="binding"/>.</summary>
    public bool Has(int binding) => binding >= 0 && binding < _byBinding.Length && _byBinding[binding] is not null;
}
