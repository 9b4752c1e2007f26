using System;
using System.Buffers;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// One visual layer of a capture composite: the conditioned field and an optional stroke mask.
/// </summary>
public sealed class SsCompositeLayer : IDisposable
{
    /// <summary>Bytes of the conditioned field.</summary>
    public required byte[] Conditioned { get; init; }
    public required int ConditionedWidth { get; init; }
    public required int ConditionedHeight { get; init; }
    /// <summary>Bytes of the thin stroke mask, or null.</summary>
    public byte[]? Stroke { get; init; }
    public int StrokeWidth { get; init; }
    public int StrokeHeight { get; init; }

    /// <summary>Byte estimate: conditioned pixels plus optional stroke mask pixels.</summary>
    public long ByteSize =>
        (long)ConditionedWidth * ConditionedHeight
        + (Stroke is null ? 0L : (long)StrokeWidth * StrokeHeight);
    /// <summary>Returns the stroke buffer to <see cref="ArrayPool{T}.Shared"/>.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Only the stroke buffer goes back to the pool, so Stroke must not be read after Dispose.
        if (Stroke is not null) ArrayPool<byte>.Shared.Return(Stroke);
    }
    private bool _disposed;
}
