// Stand-in for ComputeSharp (DirectX 12 compute on the GPU). Not the real library: there is no GPU here, so no
// device is ever listed and the callers take their CPU paths.
namespace ComputeSharp;

/// <summary>A compute device.</summary>
public sealed class GraphicsDevice
{
    private GraphicsDevice(string name) => Name = name;

    public string Name { get; }

    /// <summary>The compute devices present: none.</summary>
    public static IEnumerable<GraphicsDevice> EnumerateDevices() => [];
}
