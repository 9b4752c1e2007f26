/*
 * Bundles per-light-layer shadow output (meshes, 3D loops, clipped 2D shadows and optional
 * per-light debug lists) with light-independent receiver planes, face polygons, face snapshot and
 * extent outline. SelectLayers builds a copy holding only chosen layers: each per-layer list goes
 * through Pick with the same index list, while plane-level fields are passed through unchanged.
 */
using Clipper2Lib;
using ComputeSharp;
using Rhino.Geometry;
using System.Numerics;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// V2 pipeline 的顶层输出：按光照层聚合的净阴影 + 接收平面组织。
///
/// 必填字段为 PerLayerMeshes / PerLayerLoops3D / PerLayerNetClipped / Planes；
/// 其余字段（Debug*、FaceSnap、AnalysisExtentOutline 等）默认为 null — 下游消费方应约定
/// null 视为「未产出」而非崩溃。
/// </summary>
public sealed record SsShadowV2Result(
    IReadOnlyList<Mesh> PerLayerMeshes,
    IReadOnlyList<List<Polyline>> PerLayerLoops3D,
    IReadOnlyList<List<SsClippedShadow2D>> PerLayerNetClipped,
    IReadOnlyList<SsReceiverPlaneV2> Planes,
    // 每平面面多边形：PerPlaneFacePolys[plane] = (faceIdx, ring) 列表。
    IReadOnlyList<List<(int FaceIndex, PathD Ring)>>? PerPlaneFacePolys = null,
    // ── 调试几何（每个 List 都是 per-light）──
    IReadOnlyList<List<Polyline>>? DebugSilhouettes = null,
    IReadOnlyList<List<Polyline>>? DebugProjections = null,
    IReadOnlyList<List<Polyline>>? DebugFootprints = null,
    IReadOnlyList<Polyline>? DebugPlaneRegions = null,
    IReadOnlyList<Polyline>? DebugSunVisibleRegions = null,
    // ── clip 各阶段（每个 List 都是 per-light）──
    IReadOnlyList<List<Polyline>>? DebugRawUnion = null,
    IReadOnlyList<List<Polyline>>? DebugAfterFootprint = null,
    IReadOnlyList<List<Polyline>>? DebugAfterRegion = null,
    // ── 面片快照 ──
    SsFaceSnapIndex? FaceSnap = null,
    // ── 底图四角外扩轮廓 ──
    IReadOnlyList<Polyline>? AnalysisExtentOutline = null)
{
    /// <summary>
    /// 返回只包含指定层的结果副本：逐字段筛选 per-layer 列表，idx 为 <see cref="PerLayerMeshes"/> 中的下标。
    /// Planes / FaceSnap / AnalysisExtentOutline 等与光照无关的字段原样保留。
    /// </summary>
    public SsShadowV2Result SelectLayers(IReadOnlyList<int> indices)
    {
        // The result counts as unchanged only when the index count equals the mesh count and each
        // index equals its position: [0,1,2] over three meshes returns this instance, while [1,0]
        // or [0,2] builds a new result.
        bool identical = indices.Count == PerLayerMeshes.Count;
        for (int i = 0; identical && i < indices.Count; i++)
        {
            if (indices[i] != i)
                identical = false;
        }
        if (identical)
            return this;   //快路径：恒等索引（单光照 / 全选）零分配

        // Arguments are positional and several share the type IReadOnlyList<List<Polyline>>, so
        // their order must match the record's parameter order or lists land in the wrong fields
        // without a compile error.
        return new SsShadowV2Result(
            Pick(PerLayerMeshes, indices),
            Pick(PerLayerLoops3D, indices),
            Pick(PerLayerNetClipped, indices),
            Planes,
            PerPlaneFacePolys,
            Pick(DebugSilhouettes, indices),
            Pick(DebugProjections, indices),
            Pick(DebugFootprints, indices),
            DebugPlaneRegions,
            DebugSunVisibleRegions,
            Pick(DebugRawUnion, indices),
            Pick(DebugAfterFootprint, indices),
            Pick(DebugAfterRegion, indices),
            FaceSnap,
            AnalysisExtentOutline);
    }

    /// <summary>
    /// A null source stays null, so optional fields keep meaning not produced. Out-of-range indices
    /// are skipped and duplicates kept: with three entries, [2,5,0] gives [src[2], src[0]] and
    /// [1,1] gives src[1] twice.
    /// </summary>
    internal static IReadOnlyList<T>? Pick<T>(IReadOnlyList<T>? src, IReadOnlyList<int> idx)
    {
        if (src is null) return null;
        var picked = new List<T>(idx.Count);
        foreach (int i in idx)
        {
            if (i >= 0 && i < src.Count)
                picked.Add(src[i]);
        }
        return picked;
    }
}
