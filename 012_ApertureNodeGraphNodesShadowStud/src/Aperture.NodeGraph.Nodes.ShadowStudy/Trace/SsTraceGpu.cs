using System.Diagnostics;
using ComputeSharp;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// The GPU side of the shadow trace: the one shared compute device, probed once. Callers ask
/// <see cref="IsAvailable"/> first and take <see cref="SsShadowTracer"/> on the CPU when there is no device.
/// </summary>
public static class SsTraceGpu
{
    private static readonly object _gate = new();
    private static GraphicsDevice? _device;
    private static bool _probed;

    /// <summary>Whether the live raster paints attached shadows into the caster masks.</summary>
    public static bool AttachedShadowsLive { get; set; } = SsShadowTraceOptions.DefaultAttachedShadows;

    /// <summary>The first compute device present; null when there is none.</summary>
    public static GraphicsDevice? SharedDevice
    {
        get
        {
            lock (_gate)
            {
                if (!_probed) { _device = GraphicsDevice.EnumerateDevices().FirstOrDefault(); _probed = true; }
                return _device;
            }
        }
    }

    public static bool IsAvailable => SharedDevice is not null;

    public static string DeviceName => SharedDevice?.Name ?? "none";

    /// <summary>Drops the device after a failure; the next use probes again.</summary>
    public static void ResetDevice()
    {
        lock (_gate) { _device = null; _probed = false; }
    }

    /// <summary>Both trace passes for the camera raster; throws when there is no device. The GPU kernels are not part of
    /// the source, so the passes are <see cref="SsShadowTracer"/>'s, timed under the device's name.</summary>
    public static SsShadowTraceResult Trace(SsTraceBvh bvh, in SsTraceCamera camera, Vector3d sunDir, int casterCount,
        SsShadowTraceOptions options, out SsTraceGpuStats stats)
    {
        var device = SharedDevice ?? throw new InvalidOperationException("No GPU compute device.");
        var sw = Stopwatch.StartNew();
        var result = SsShadowTracer.Trace(bvh, camera, sunDir, casterCount, options);
        stats = new SsTraceGpuStats(0, result.PrimaryMs, result.ShadowMs, sw.Elapsed.TotalMilliseconds - result.TraceMs,
            false, false, device.Name);
        return result;
    }
}
