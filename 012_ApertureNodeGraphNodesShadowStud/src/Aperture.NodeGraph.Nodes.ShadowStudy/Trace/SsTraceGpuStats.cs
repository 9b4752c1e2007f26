namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Per-call GPU dispatch timings and reuse flags from the GPU shadow trace.
/// <c>SceneReused</c>/<c>GBufferReused</c> tell whether the scene upload and primary
/// G-buffer pass were skipped; <c>Device</c> names the compute device the pipeline ran on.
/// </summary>
public readonly record struct SsTraceGpuStats(
    double UploadMs,
    double PrimaryMs,
    double ShadowMs,
    double ReadbackMs,
    bool SceneReused,
    bool GBufferReused,
    string Device);
