/*
 * Turns a baked shadow-study stack, a receiver mesh and a sun direction into per-layer shadow
 * meshes, silhouette and debug curves, and shadow areas, exposed as graph node outputs. Execute
 * first checks the Enabled flag and the solver lock, then scopes the stack to caster layers. It
 * then either reuses the memoised previous solve through _TryFastPath, or runs SsShadowV2.RunCore
 * and records that solve with _StoreSolveCache. Both routes end in _BuildOutputs, which refreshes
 * the live preview conduits and assembles the output map. Early exits return _EmptyOutputs,
 * usually after _ClearShadowPreview. The memo in _solveCache is the only per-instance state
 * carried between runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Aperture.Core;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.Geometry;
using Clipper2Lib;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Debug;

/// <summary>
/// Registers the node under the ShadowStudy category and Debug subcategory, gated by the
/// shadow-study entitlement string.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Debug",
    RequiredEntitlement = "shadow-study",
    Description = "V2: per-layer net-added shadow mesh with layer ShadowFill+Opacity baked into vertex colors.")]
public sealed class SsShadowMeshPerLayerV2Node : INode, IDependsOnSideEffect, IDeferrableHeavyNode
{
    /// <summary>
    /// Names the solver-lock side effect this node depends on; Execute also checks
    /// SsSolverLockState itself before reading any input.
    /// </summary>
    public IReadOnlyCollection<string> SideEffectDependencies { get; } = new[] { "ss.solver-lock" };
    public string NodeTypeId => "shadow.v2.shadow-mesh-per-layer";
    public string DisplayName => "V2 Shadow Mesh (Per Layer)";

    /// <summary>
    /// The values given here for ShowPreview, the three Include toggles, MinRegionPercent and
    /// ContextShadowFilter equal the fallbacks passed to ctx.Get in Execute and _BuildOutputs.
    /// </summary>
    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("BakedStack", "SsBakedStack", false, false, null, false, null),
        new PortDefinition("ReceiverMesh", "Mesh", false, true, null, false, null),
        new PortDefinition("SunDir", "Vector3d", false, false, null, false, null),
        new PortDefinition("Enabled", "Boolean", false, true, true, false, null),
        new PortDefinition("ShowPreview", "Boolean", false, true, true, false, null),
        new PortDefinition("IncludeHorizontal", "Boolean", false, true, true, false, null),
        new PortDefinition("IncludeVertical", "Boolean", false, true, true, false, null),
        new PortDefinition("IncludeAngled", "Boolean", false, true, true, false, null),
        new PortDefinition("MinRegionPercent", "Number", false, true, 0.1, false, null),
        new PortDefinition("ContextShadowFilter", "Text", false, true, "intersecting", false, null),
    };

    /// <summary>
    /// Each name here is a key in both dictionaries built by _BuildOutputs and _EmptyOutputs, which
    /// fill all sixteen.
    /// </summary>
    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("ShadowMesh", "Mesh", false, false, null, true, null),
        new PortDefinition("PerLayerMeshes", "Mesh", true, false, null, true, null),
        new PortDefinition("PerLayerColors", "Colour", true, false, null, false, null),
        new PortDefinition("PerLayerTris", "Integer", true, false, null, false, null),
        new PortDefinition("Silhouettes", "Curve", true, false, null, true, null),
        new PortDefinition("DebugSilhouettes", "Curve", true, false, null, true, null),
        new PortDefinition("DebugProjections", "Curve", true, false, null, true, null),
        new PortDefinition("DebugFootprints", "Curve", true, false, null, true, null),
        new PortDefinition("DebugPlaneRegions", "Curve", true, false, null, true, null),
        new PortDefinition("DebugSunVisibleRegions", "Curve", true, false, null, true, null),
        new PortDefinition("DebugRawUnion", "Curve", true, false, null, true, null),
        new PortDefinition("DebugAfterFootprint", "Curve", true, false, null, true, null),
        new PortDefinition("DebugAfterRegion", "Curve", true, false, null, true, null),
        new PortDefinition("TotalTris", "Integer", false, false, null, false, null),
        new PortDefinition("Areas", "SsShadowAreas", false, false, null, false, null),
        new PortDefinition("Summary", "Text", false, false, null, false, null),
    };

    /// <summary>Revisit memo of the last live solve; read by the fast path.</summary>
    private SolveCache? _solveCache;

    /// <summary>
    /// Holds the solve inputs that _TryFastPath compares against, plus the solve products it
    /// reuses. LayerNamesInOrder and ReceivesShadow are snapshots of names and flags rather than
    /// layer objects, so a later run resolves fresh SsMassLayer instances by name. AnalyzedIndices
    /// is the only field rewritten after storing, through a with expression in _TryFastPath.
    /// </summary>
    private sealed record SolveCache(Mesh BuildingMesh, Mesh Receiver,
        Vector3d SunDir, bool IncludeH, bool IncludeV, bool IncludeA,
        double MinRegionM2, double SilMinLengthScene,
        SsViewportFootprint? Viewport,
        List<string> LayerNamesInOrder, Dictionary<string, bool> ReceivesShadow,
        IReadOnlyList<int> AnalyzedIndices,
        SsShadowV2Result FullResult, Mesh SolveReceiver,
        IReadOnlyList<List<(int plane, PathD path)>> AttributionFacePolys, SsBakedStack ReceiverBaked);

    /// <summary>
    /// Treats two meshes as the same receiver when they are one instance, or when vertex count,
    /// face count and bounding box corners all match. Two nulls are equal through ReferenceEquals.
    /// A mesh whose vertices move but whose counts and extents stay the same still compares equal.
    /// </summary>
    private static bool _SameReceiverMesh(Mesh? a, Mesh? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        if (a.Vertices.Count != b.Vertices.Count || a.Faces.Count != b.Faces.Count) return false;
        // GetBoundingBox(true) requests the accurate box, so the corners are compared exactly,
        // with no tolerance.
        var ba = a.GetBoundingBox(true);
        var bb = b.GetBoundingBox(true);
        return ba.Min == bb.Min && ba.Max == bb.Max;
    }

    /// <summary>Builds the output map from a solve result: refreshes the live preview conduits,
    /// assembles the per-layer meshes and curves, and computes (or reuses) the Areas.</summary>
    private static Dictionary<string, object?> _BuildOutputs(
        SsShadowV2Result result,
        SsShadowTraceContext? trace,
        NodeExecutionContext ctx,
        SsBakedStack baked, List<SsMassLayer> layersInOrder, Mesh filteredReceiver, Vector3d sunDir,
        SsViewportFootprint? viewportFootprint, double areaToM, double minRingAreaSceneUnits,
        IReadOnlyList<List<(int plane, PathD path)>>? attributionFacePolys = null,
        SsShadowV2Result? fullResult = null, List<SsMassLayer>? fullLayers = null,
        SsShadowAreas? prebuiltAreas = null)
    {
        // With a trace context the result is published to the trace tools; otherwise earlier trace
        // drawings are cleared so they do not outlive the run that made them.
        if (trace != null) SsShadowTracePublisher.Publish(trace, result, layersInOrder, sunDir, areaToM);
        else SsShadowTraceConduit.Instance.Clear();
        // The loop below reads perLayerIres[i] and layersInOrder[i] for every i below
        // perLayerMeshes.Count, so both need at least that many entries.
        var perLayerMeshes = result.PerLayerMeshes;
        var perLayerIres = result.PerLayerLoops3D;
        var perLayerClipped = result.PerLayerNetClipped;
        var planes = result.Planes;
        // Full subset is the preview draw input — MINUS the user's hidden receivers. Hiding is
        // a preview-only filter: the committed outputs below use the full subset.
        if (ctx.Get<bool>("ShowPreview", true))
        {
            using var tUpdtA = ProfileTimer.Start(ctx.Profile, "v2.conduit-update-ms");
            // When the graph wants the live raster but no frame is armed yet, the preview is held
            // with a reason before the conduits update.
            if (SsLiveRasterDriver.IsWantedByGraph && !SsLiveRasterDriver.HasArmedFrame)
                SsPreviewHold.Hold("no raster frame yet");
            // On the fast path, result is a subset of fullResult. The preview draws the full
            // result with the full layer list, while the outputs below use result and
            // layersInOrder.
            SsShadowV2Result drawResult = fullResult ?? result;
            // The hidden-receiver mask comes from the attribution polygons when given, otherwise
            // from the drawn result's own per-plane face polygons.
            SsLivePreviewConduits.Update(drawResult, fullLayers ?? layersInOrder, sunDir, ctx.Profile,
                SsShadowV2.HiddenReceiverPlaneMask(attributionFacePolys ?? drawResult.PerPlaneFacePolys, baked),
                respectPreviewFlags: true);
        }
        else SsLivePreviewConduits.Clear();
        // combined gathers each non-empty per-layer mesh into the single ShadowMesh. Empty meshes
        // are not appended but are still listed in PerLayerMeshes, so list positions stay aligned
        // with layers.
        var combined = new Mesh();
        var perLayerMeshesOut = new List<object?>(perLayerMeshes.Count);
        var perLayerColors = new List<object?>(perLayerMeshes.Count);
        var perLayerTriCounts = new List<object?>(perLayerMeshes.Count);
        var silhouetteCurves = new List<object?>();
        // total is a long summed over all layers. It is cast to int for TotalTris, while the
        // Summary prints the long itself.
        long total = 0;
        using (var tOutBuilt = ProfileTimer.Start(ctx.Profile, "v2.output-build-ms"))
        {
            for (int i = 0; i < perLayerMeshes.Count; i++)
            {
                var m = perLayerMeshes[i];
                // ColorHelper.FromHex gets Color.Black as its fallback, and the alpha is then
                // forced to 255. For example, a fill parsed as ARGB (128,255,0,0) is output as
                // (255,255,0,0).
                var lc = ColorHelper.FromHex(layersInOrder[i].ShadowFill, Color.Black);
                perLayerColors.Add(Color.FromArgb(255, lc.R, lc.G, lc.B));
                if (m.Vertices.Count > 0) combined.Append(m);
                perLayerMeshesOut.Add(m);
                perLayerTriCounts.Add(m.Faces.Count);
                total += m.Faces.Count;
                // A layer can add several loops, and each polyline becomes one curve, so the
                // Silhouettes count is loops, not layers.
                foreach (var polyline in perLayerIres[i]) silhouetteCurves.Add(polyline.ToPolylineCurve());
            }
        }
        // Areas stage — skipped when the caller already prebuilt the areas.
        SsShadowAreas areas;
        // Execute's live solve passes the solve's own areas here. The fast path passes none, so
        // its areas are recomputed from the cached planes and nets for the kept layers.
        if (prebuiltAreas != null) areas = prebuiltAreas;
        else using (var tAr = ProfileTimer.Start(ctx.Profile, "v2.areas-build-ms"))
            // Nets only (baked); attribution polygons fall back to the result's own face polygons.
            areas = SsShadowAreasCompute.Build(planes, perLayerClipped, baked, layersInOrder,
                filteredReceiver, ctx.Profile, viewportFootprint,
                attributionFacePolys ?? result.PerPlaneFacePolys, minRingAreaSceneUnits);
        // Reporting these areas to the live form is the counterpart of MarkStale and
        // RestoreLastReported in Execute.
        SsAreasLiveForm.NoteReported(areas);
        var dbgSil = new List<object?>();
        var dbgProj = new List<object?>();
        var dbgFp = new List<object?>();
        var dbgPlaneRegions = new List<object?>();
        var dbgSunVisibleRegions = new List<object?>();
        var dbgRawUnion = new List<object?>();
        var dbgAfterFootprint = new List<object?>();
        var dbgAfterRegion = new List<object?>();
        // Each debug source is a list of polyline groups, flattened into one curve list; a null
        // source leaves its list empty.
        AddPolyDebug(result.DebugSilhouettes, dbgSil);
        AddPolyDebug(result.DebugProjections, dbgProj);
        AddPolyDebug(result.DebugFootprints, dbgFp);
        AddPolyDebug(result.DebugRawUnion, dbgRawUnion);
        AddPolyDebug(result.DebugAfterFootprint, dbgAfterFootprint);
        AddPolyDebug(result.DebugAfterRegion, dbgAfterRegion);
        // Plane regions and sun-visible regions are flat polyline lists, so each entry is
        // converted directly rather than through AddPolyDebug.
        if (result.DebugPlaneRegions != null)
            foreach (var p in result.DebugPlaneRegions) dbgPlaneRegions.Add(p.ToPolylineCurve());
        if (result.DebugSunVisibleRegions != null)
            foreach (var p in result.DebugSunVisibleRegions) dbgSunVisibleRegions.Add(p.ToPolylineCurve());
        // Example: with 3 layers, 120 triangles and 5 loops, the Summary begins "3 layers, 120
        // triangles, 5 silhouette loops", followed by the count of each debug list.
        return new Dictionary<string, object?>
        {
            ["ShadowMesh"] = combined,
            ["PerLayerMeshes"] = perLayerMeshesOut,
            ["PerLayerColors"] = perLayerColors,
            ["PerLayerTris"] = perLayerTriCounts,
            ["Silhouettes"] = silhouetteCurves,
            ["DebugSilhouettes"] = dbgSil,
            ["DebugProjections"] = dbgProj,
            ["DebugFootprints"] = dbgFp,
            ["DebugPlaneRegions"] = dbgPlaneRegions,
            ["DebugSunVisibleRegions"] = dbgSunVisibleRegions,
            ["DebugRawUnion"] = dbgRawUnion,
            ["DebugAfterFootprint"] = dbgAfterFootprint,
            ["DebugAfterRegion"] = dbgAfterRegion,
            ["TotalTris"] = (int)total,
            ["Areas"] = areas,
            ["Summary"] = $"{perLayerMeshes.Count} layers, {total} triangles, {silhouetteCurves.Count} silhouette loops " +
                          $"| dbg: sil={dbgSil.Count} proj={dbgProj.Count} fp={dbgFp.Count} " +
                          $"regions={dbgPlaneRegions.Count} sunVis={dbgSunVisibleRegions.Count} " +
                          $"U={dbgRawUnion.Count} U-fp={dbgAfterFootprint.Count} U-fp∩R={dbgAfterRegion.Count}",
        };
    }

    /// <summary>Clear the live shadow preview when it isn't running or posts no per-layer meshes,
    /// so a now-dead preview doesn't linger in the viewport.</summary>
    private static void _ClearShadowPreview()
    {
        SsLivePreviewConduits.Clear();                 // curves + per-layer swatches + area label
        SsShadowAreasConduit.Instance.Clear();         // Areas-mode fill (own conduit)
        // Release this owner's shaded-mode request so the viewport can revert.
        SsLivePreviewState.RequestShadedMode(RhinoDoc.ActiveDoc, "shadow", false, false);
    }

    /// <summary>
    /// Returns the same sixteen keys as _BuildOutputs, filled with an empty mesh, empty lists, zero
    /// triangles and empty Areas, so downstream nodes always get a complete map; only the Summary
    /// text differs.
    /// </summary>
    private static Dictionary<string, object?> _EmptyOutputs(string summary)
    {
        return new Dictionary<string, object?>
        {
            ["ShadowMesh"] = new Mesh(),
            ["PerLayerMeshes"] = new List<object?>(),
            ["PerLayerColors"] = new List<object?>(),
            ["PerLayerTris"] = new List<object?>(),
            ["Silhouettes"] = new List<object?>(),
            ["DebugSilhouettes"] = new List<object?>(),
            ["DebugProjections"] = new List<object?>(),
            ["DebugFootprints"] = new List<object?>(),
            ["DebugPlaneRegions"] = new List<object?>(),
            ["DebugSunVisibleRegions"] = new List<object?>(),
            ["DebugRawUnion"] = new List<object?>(),
            ["DebugAfterFootprint"] = new List<object?>(),
            ["DebugAfterRegion"] = new List<object?>(),
            ["TotalTris"] = 0,
            ["Areas"] = new SsShadowAreas(new List<SsLayerAreas>(), new List<SsRegionLabel>(), null),
            ["Summary"] = summary,
        };
    }

    /// <summary>
    /// Both using blocks enclose the whole body, so the timing scope and the "working" preview hold
    /// are released on every return or throw.
    /// </summary>
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        using (DiagLog.Time("[SS-ShadowMeshPerLayer]"))
        using (SsPreviewHold.Working("shadow solve"))
        {
        // Enabled falls back to false here when the context has no value.
        bool enabled = ctx.Get("Enabled", false);
        // A disabled node or a locked solver returns before any other input is read.
        if (!enabled || SsSolverLockState.IsLocked)
        {
            // A transient hold (batch export) leaves the current preview in place.
            if (!SsSolverLockState.TransientHold) _ClearShadowPreview();
            // Summary precedence is batch export, then lock, then disabled. For example, with
            // TransientHold set the text is "(batch export running)" and the preview stays as it
            // was.
            return NodeResult.Ok(_EmptyOutputs(SsSolverLockState.TransientHold
                ? "(batch export running)"
                : SsSolverLockState.IsLocked
                    ? "(solver locked)"
                    : "(live preview disabled)"));
        }

        var baked = ctx.Get<SsBakedStack?>("BakedStack", null);
        var receiver = ctx.Get<Mesh?>("ReceiverMesh", null);
        var sunDir = ctx.Get<Vector3d>("SunDir", default);
        bool includeH = ctx.Get("IncludeHorizontal", true);
        bool includeV = ctx.Get("IncludeVertical", true);
        bool includeA = ctx.Get("IncludeAngled", true);
        // Context shadow filter mode; a blank value falls back to "intersecting".
        string contextShadowFilter = ctx.Get("ContextShadowFilter", "intersecting");
        // SsContextShadowFilter.Mode is static and set before the solve, so the value persists for
        // any later reader until another Execute writes it.
        SsContextShadowFilter.Mode = string.IsNullOrWhiteSpace(contextShadowFilter)
            ? "intersecting" : contextShadowFilter;

        // The baked stack's own scene receiver mesh takes precedence; the ReceiverMesh input is
        // used only when the stack has none.
        var filteredReceiver = baked?.SceneReceiverMesh ?? receiver;
        // A missing stack, a missing or faceless receiver, or a zero sun vector all end the run
        // with "(no shadow data)".
        if (baked == null || filteredReceiver == null ||
            filteredReceiver.Faces.Count == 0 || sunDir.IsZero)
        {
            _ClearShadowPreview();
            return NodeResult.Ok(_EmptyOutputs("(no shadow data)"));
        }

        bool showPreview = ctx.Get("ShowPreview", true);
        // The shaded-mode request is made before scoping, so it is in place even if scoping fails;
        // those failure paths release it through _ClearShadowPreview.
        using (var tMode = ProfileTimer.Start(ctx.Profile, "v2.enter-preview-ms"))
        SsLivePreviewState.RequestShadedMode(RhinoDoc.ActiveDoc, "shadow", showPreview, false);

        // TryScopeToCasters yields the caster layers in order and originalIndexMap.
        // originalIndexMap becomes the analyzed index set that the memo stores and _TryFastPath
        // compares.
        if (!SsCasterScope.TryScopeToCasters(baked, out var scopedReceiver,
                out var layersInOrder, out int sunLayers, out var originalIndexMap))
        {
            _ClearShadowPreview();
            return NodeResult.Ok(_EmptyOutputs("(no layer analyzed)"));
        }

        var doc = RhinoDoc.ActiveDoc;
        // Without an active document, scene units count as metres. For example, a model in
        // millimetres gives unitToMeters 0.001.
        double unitToMeters = doc == null
            ? 1.0 : RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        double silMinLengthScene = unitToMeters > 0.0 ? 0.0 / unitToMeters : 0.0;

        // Square metres per square scene unit.
        double sceneUnitsPerM3 = unitToMeters * unitToMeters;

        // Min-region sliver threshold, resolved in square metres, then converted to scene units².
        double resolvedMinM2 = SsShadowV2.ResolveMinRegionAreaM2(ctx.Get<double>("MinRegionPercent", 0.1));
        // Example: with unitToMeters 0.001, sceneUnitsPerM3 is 1e-6, so a 0.5 m² threshold becomes
        // 500000 scene units². A non-positive factor turns the threshold into 0.
        double minRegionAreaSceneUnits = sceneUnitsPerM3 > 0.0 ? resolvedMinM2 / sceneUnitsPerM3 : 0.0;

        // A pending trace request creates a trace context, and a non-null trace skips the fast
        // path, forcing a full solve.
        var trace = ShadowTraceHub.Request is { } rq ? new SsShadowTraceContext(rq) : null;

        // Revisit fast path: with no trace requested, reuse the prior solve when the inputs
        // match it (or drop only analyzed layers).
        if (trace == null &&
            _TryFastPath(ctx, baked, filteredReceiver, layersInOrder, originalIndexMap, sunDir,
                includeH, includeV, includeA, resolvedMinM2, silMinLengthScene, sceneUnitsPerM3,
                out var fastOutputs))
            return NodeResult.Ok(fastOutputs!);

        // The live form is stale until this solve reports.
        SsAreasLiveForm.MarkStale();
        SsShadowV2Solve result;
        try
        {
            // The timer spans the whole RunCore call and is disposed when the try block ends,
            // before the result is checked.
            using var tSolveA = ProfileTimer.Start(ctx.Profile, "v2.per-layer-build-ms");
            // Solve in world space: targetZ stays null.
            result = SsShadowV2.RunCore(baked, filteredReceiver, sunDir,
                includeH, includeV, includeA, minRegionAreaSceneUnits, "live",
                profile: ctx.Profile, progress: ctx.Progress, trace: trace, silhouetteMinLengthSceneUnits: silMinLengthScene);
        }
        catch
        {
            SsAreasLiveForm.RestoreLastReported();   // a throw never bad-flags what was on screen
            throw;
        }
        // A null solve is handled like missing input. The preview is cleared and no memo is
        // stored, so the previous cache remains.
        if (result == null)
        {
            _ClearShadowPreview();
            return NodeResult.Ok(_EmptyOutputs("(no shadow data)"));
        }
        // Revisit memo — keyed on the receiver instance the solve used.
        _StoreSolveCache(baked, filteredReceiver, sunDir, includeH, includeV, includeA,
            resolvedMinM2, silMinLengthScene, result.Viewport, layersInOrder, originalIndexMap,
            result.Full, result.SolveReceiver, result.AttributionFacePolys, result.ReceiverBaked);
        // Outputs use the reported subset with its reported layers, while the full result and the
        // full caster list drive the preview. The solve's prebuilt areas skip the areas stage,
        // sceneUnitsPerM3 goes in as areaToM, and the ring-area minimum is zero.
        return NodeResult.Ok(_BuildOutputs(
            result.Reported, trace, ctx, result.ReceiverBaked, result.ReportedLayers,
            result.SolveReceiver, sunDir, result.Viewport, sceneUnitsPerM3, 0.0,
            result.AttributionFacePolys, result.Full, layersInOrder, result.Areas));
        }
    }

    /// <summary>
    /// Reuses _solveCache when every solve input matches and the newly analyzed layers are a subset
    /// of those already solved. Any mismatch logs a reason and returns false, so Execute runs a
    /// full solve. Checks run in this order: building mesh, receiver, sun, toggles, thresholds,
    /// caster names and order, receive-shadow flags, then analyzed indices.
    /// </summary>
    private bool _TryFastPath(
        NodeExecutionContext ctx,
        SsBakedStack baked, Mesh? receiver,
        List<SsMassLayer> freshLayers,
        IReadOnlyList<int> newAnalyzedIndices,
        Vector3d sunDir, bool includeH, bool includeV, bool includeA,
        double minRegionM2, double silMinLengthScene, double areaToM,
        out Dictionary<string, object?>? outputs)
    {
        // Miss logs its reason and returns false, so each check can return it directly.
        bool Miss(string why) { DiagLog.Info("[SS-ShadowMeshPerLayer] fast-path miss — " + why); return false; }
        outputs = null;
        var prev = _solveCache;
        if (prev == null) return false;
        // The building mesh must be the same instance, not merely equal in shape, so any rebake
        // invalidates the memo.
        if (!ReferenceEquals(prev.BuildingMesh, baked.BuildingMesh)) return Miss("bake mesh changed");
        if (!_SameReceiverMesh(prev.Receiver, receiver)) return Miss("receiver mesh changed");
        // Sun directions are compared exactly, so a change in any component misses.
        if (prev.SunDir != sunDir) return Miss($"sun changed {prev.SunDir} → {sunDir}");
        if (prev.IncludeH != includeH || prev.IncludeV != includeV || prev.IncludeA != includeA)
            return Miss("include toggles changed");
        if (prev.MinRegionM2 != minRegionM2 || prev.SilMinLengthScene != silMinLengthScene)
            return Miss("sliver/silhouette params changed");
        var curCasterNames = freshLayers.Select(l => l.Name).ToList();
        if (curCasterNames.Count != prev.LayerNamesInOrder.Count)
            return Miss("layer count changed");
        for (int i = 0; i < curCasterNames.Count; i++)
            if (curCasterNames[i] != prev.LayerNamesInOrder[i]) return Miss($"caster order changed at {i} ({prev.LayerNamesInOrder[i]} → {curCasterNames[i]})");
        // A layer missing from the cached flag map also misses, as does any flipped ReceivesShadow
        // flag.
        foreach (var l in freshLayers)
            if (!prev.ReceivesShadow.TryGetValue(l.Name, out var r) || r != l.ReceivesShadow)
                return Miss("receivesShadow changed on " + l.Name);
        var prevAnalyzed = new HashSet<int>(prev.AnalyzedIndices);
        // An empty analyzed set never reuses the memo, and any index not solved before misses,
        // since the cached result holds nothing for it. Example: cached {0,1,2} with new {0,2}
        // hits with one layer dropped; new {0,3} misses.
        if (newAnalyzedIndices.Count == 0) return Miss("analyzed emptied");
        foreach (var li in newAnalyzedIndices)
            if (!prevAnalyzed.Contains(li)) return Miss($"analyzed grew — layer {li} was not solved as analyzed");
        // Equal to the cached analyzed set: identical inputs. A strict subset: the cached full
        // result is narrowed to the kept layers, and the full result still drives the preview.
        int dropped = prev.AnalyzedIndices.Count - newAnalyzedIndices.Count;
        // byName maps names to the fresh layer objects, so cached indices resolve to current
        // layers with their current fill colours. A duplicate layer name would make ToDictionary
        // throw.
        var byName = freshLayers.ToDictionary(l => l.Name);
        // SelectLayers narrows the cached full result to the kept indices; this subset feeds the
        // outputs.
        var subResult = prev.FullResult.SelectLayers(newAnalyzedIndices);
        var subLayers = newAnalyzedIndices.Select(li => byName[prev.LayerNamesInOrder[li]]).ToList();
        var fullLayers = prev.LayerNamesInOrder.Select(n => byName[n]).ToList();
        DiagLog.Info(dropped == 0
            ? $"[SS-ShadowMeshPerLayer] fast-path — identical inputs, reused solve ({subLayers.Count} layers)"
            : $"[SS-ShadowMeshPerLayer] subset fast-path — reused previous solve, dropped {dropped} layer(s), {subLayers.Count} kept");
        ctx.Profile?.Counter("v2.subset-fast-path", 1);
        // No trace context is passed, so trace drawings are cleared, and no prebuilt areas are
        // passed, so areas are rebuilt for the subset.
        outputs = _BuildOutputs(subResult, null, ctx, prev.ReceiverBaked, subLayers, prev.SolveReceiver,
            sunDir, prev.Viewport, areaToM, 0.0, prev.AttributionFacePolys, prev.FullResult, fullLayers);
        // Only AnalyzedIndices is narrowed. A later run that re-adds a dropped layer therefore
        // misses, even though FullResult still covers that layer.
        _solveCache = prev with { AnalyzedIndices = newAnalyzedIndices };
        return true;
    }

    /// <summary>Store the live solve and the inputs it was built from as the revisit memo.</summary>
    private void _StoreSolveCache(SsBakedStack baked, Mesh receiver, Vector3d sunDir,
        bool includeH, bool includeV, bool includeA, double minRegionM2, double silMinLengthScene,
        SsViewportFootprint? viewport, List<SsMassLayer> layersInOrder,
        IReadOnlyList<int> analyzedIndices,
        SsShadowV2Result result, Mesh solveReceiver,
        IReadOnlyList<List<(int plane, PathD path)>> attributionFacePolys,
        SsBakedStack receiverBaked)
    {
        // The names list and flag map are copied out of layersInOrder at store time;
        // analyzedIndices and the solve products are stored as given.
        _solveCache = new SolveCache(baked.BuildingMesh, receiver, sunDir,
            includeH, includeV, includeA, minRegionM2, silMinLengthScene, viewport,
            layersInOrder.Select(l => l.Name).ToList(),
            layersInOrder.ToDictionary(l => l.Name, l => l.ReceivesShadow),
            analyzedIndices,
            result, solveReceiver, attributionFacePolys, receiverBaked);
    }

    private static SsViewportFootprint? _ViewportFootprint(
        Mesh solveReceiver, Vector3d sunDir, NodeExecutionContext ctx)
    {
        var viewBox = solveReceiver.GetBoundingBox(true);
        double viewMaxT = 0.0; // bbox-height / |sun.Z|, capped
        if (viewBox.IsValid && !sunDir.IsZero)
        {
            double bboxH = Math.Max(0.0, viewBox.Max.Z - viewBox.Min.Z);
            double sz = Math.Abs(sunDir.Z);
            viewMaxT = sz > 1e-3 ? Math.Min(1000.0, bboxH / sz) : 1000.0;
        }
        var footprint = viewBox.IsValid
            ? SsViewportFootprint.TryFromActiveView(viewBox.Min.Z, viewBox.Max.Z, viewMaxT)
            : null;
        if (footprint.HasValue)
        {
            var f = footprint.Value;
            ctx.Profile?.Add("viewport.width", f.MaxX - f.MinX);
            ctx.Profile?.Add("viewport.height", f.MaxY - f.MinY);
        }
        else ctx.Profile?.Counter("viewport.not-available", 1);
        return footprint;
    }

    /// <summary>Surfaced for tests.</summary>
    internal static void AddPolyDebug(IReadOnlyList<List<Polyline>>? src, List<object?> dst)
    {
        // A null source adds nothing. Otherwise each polyline in each group becomes one curve,
        // appended to dst in order.
        if (src == null) return;
        foreach (var group in src)
            foreach (var p in group) dst.Add(p.ToPolylineCurve());
    }
}
