namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>A capture surface could not be allocated (out of memory at the resolved size).</summary>
public sealed class SsCaptureSurfaceException : Exception
{
    public SsCaptureSurfaceException(string message) : base(message) { }

    public static SsCaptureSurfaceException ForSurface(int captureW, int captureH)
    {
        // Cast to long before multiplying so large sizes don't overflow int. Integer division
        // rounds down: 16384×16384 gives 1024 MB.
        long mb = (long)captureW * captureH * 4 / (1024 * 1024);
        return new SsCaptureSurfaceException(
            $"Out of memory while allocating the internal capture surface ({captureW}×{captureH} " +
            $"≈ {mb} MB per pass × ~4 passes).");
    }
}
