namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>Constants of the GPU trace kernel.</summary>
internal static class SsTraceGpuKernel
{
    public const int StackSlots = 64;
    public const int AttrNone = -2;
    public const int AttrBaseline = -1;
}
