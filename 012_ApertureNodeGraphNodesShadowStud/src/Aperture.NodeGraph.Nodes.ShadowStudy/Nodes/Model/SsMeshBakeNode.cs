using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Aperture.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Model;

// pre-merges mass meshes so the capture solver skips the work where
// possible. takes the layer stack, returns baked building + caster
// meshes plus the ground height. marks itself always dirty so
// every pass re-runs and picks up layer visibility / geometry
// edits.
[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Model",
    Description = "Pre-merges mass geometry on the graph thread so capture skips the merge step.")]
public sealed class SsMeshBakeNode : IAlwaysDirtyNode, IDependsOnSideEffect, IDeferrableHeavyNode
{
    public string NodeTypeId => "shadow.model.mesh-bake";
    public string DisplayName => "SS Mesh Bake";

    // re-run when the solver lock changes.
    public IReadOnlyCollection<string> SideEffectDependencies { get; } = new[] { "ss.solver-lock" };

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Stack", "SsMassStack"),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("BakedStack", "SsBakedStack"),
        new PortDefinition("FaceCount", "Int"),
    };

    // per-layer fingerprints so we know which bake entries are still
    // valid across recomputes. invalidated when a single layer's
    // geometry / visibility / participation flag changes.
    private string[]? _layerFingerprints;
    private SsBakedStack? _cachedBake;

    // panel-only changes (colors, borders) don't touch geometry — need
    // to force a fresh publish or the panel's snapshot Equals check
    // drops the update silently.
    private SsBakedStack? _lastEmitted;
    private string? _lastStylePrint;

    // doc serial + the exact layer set the cached prints were computed
    // for. stamp alone isn't enough: a layer set change with no doc
    // change would leave the print array the wrong size.
    private long _fpStamp = -1;
    private uint _fpDocSerial;
    private string? _fpLayerKey;
    private string[]? _fpPrints;

    // layer name to last bake's print. lets a geometry edit rebuild only
    // the layers that changed and reuse the rest instead of throwing the
    // whole bake away.
    private Dictionary<string, string>? _printsByName;

    private string? _participation;

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Both scopes are disposed on every return path, including the early exit while the solver
        // holds the lock.
        using var _ = DiagLog.Time("[SS-MeshBake]");
        using var whileWe = SsPreviewHold.Working("mesh bake");

        // solver has the shared doc while we'd read it. emit nothing and
        // let downstream keep evaluating.
        if (SsSolverLockState.IsLocked)
        {
            // Returns Ok with a null stack rather than Fail, so downstream keeps evaluating. No
            // cache is touched here.
            return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["BakedStack"] = null,
                ["FaceCount"] = 0,
            });
        }

        var stack = ctx.Get<SsMassStack?>("Stack", null);
        if (stack is null) return NodeResult.Fail("Stack input is required.");

        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is null) return NodeResult.Fail("No active Rhino document.");

        var layers = stack.Layers;

        // hash the factors that deterministically drive baked meshes
        // (geometry + transform + positive visibility flag).
        long stamp = SsDocChangeStamp.Value;
        // The key follows layer order, so reordering the layers alone forces the prints to be
        // recomputed.
        string layerKey = string.Join("|", layers.Select(l => l.Name));
        string[] newLayerPrints;
        // Cached prints are reused only when the change stamp, the document serial and the layer
        // names all match.
        if (_fpPrints is not null && _fpStamp == stamp &&
            _fpDocSerial == doc.RuntimeSerialNumber && _fpLayerKey == layerKey)
        {
            newLayerPrints = _fpPrints;
        }
        else
        {
            newLayerPrints = AllLayerFingerprints(layers, doc);
            _fpPrints = newLayerPrints;
            _fpStamp = stamp;
            _fpDocSerial = doc.RuntimeSerialNumber;
            _fpLayerKey = layerKey;
        }

        // which layers count as casters is part of the bake identity — a
        // ground plane or site toggled out doesn't change geometry but
        // it's no longer a caster, so its faces have to come out.
        string participation = ParticipationPrint(layers);

        // same prints, same participation and a non-empty bake: reuse the
        // cached meshes.
        if (_cachedBake != null
            && _layerFingerprints != null && _layerFingerprints.Length == newLayerPrints.Length
            && _layerFingerprints.SequenceEqual(newLayerPrints)
            && participation == _participation
            && (_cachedBake.BuildingMesh?.Faces.Count ?? 0) > 0)
        {
            int faceCount = _cachedBake.BuildingMesh?.Faces.Count ?? 0;
            DiagLog.Info($"[MeshBake] cache hit (style change) — {faceCount:N0} faces");

            // republish the stamps for the current layer instances.
            SsBakeStampRegistry.Publish(layers, newLayerPrints);

            // remap caster_meshes against current layer instances so
            // layer edits (visible, from_schema toggles) propagate
            // without remerging.
            var casterMeshesRemapped =
                new List<(SsMassLayer Layer, Mesh Mesh)>(_cachedBake.CasterMeshes.Count);
            // The remap goes by index, pairing each cached caster mesh with the stack layer at the
            // same position. Entries beyond the current layer count keep their old layer.
            for (int i = 0; i < _cachedBake.CasterMeshes.Count; i++)
            {
                var (_, mesh) = _cachedBake.CasterMeshes[i];
                var layer = i < stack.Layers.Count
                    ? stack.Layers[i]
                    : _cachedBake.CasterMeshes[i].Layer;
                casterMeshesRemapped.Add((layer, mesh));
            }

            // style unchanged too: hand back the last emitted stack so
            // downstream sees no change.
            string stylePrint = StyleFingerprint(stack);
            if (_lastEmitted is not null && stylePrint == _lastStylePrint)
            {
                return NodeResult.Ok(new Dictionary<string, object?>
                {
                    ["BakedStack"] = _lastEmitted,
                    ["FaceCount"] = faceCount,
                });
            }

            // Built as a new object so that a style-only change is published as a distinct stack.
            var fresh = new SsBakedStack(
                source: stack,
                buildingMesh: _cachedBake.BuildingMesh,
                casterMeshes: casterMeshesRemapped,
                groundZ: _cachedBake.GroundZ,
                sceneReceiverMesh: _cachedBake.SceneReceiverMesh);
            _lastEmitted = fresh;
            _lastStylePrint = stylePrint;

            return NodeResult.Ok(
                new Dictionary<string, object?>
                {
                    ["BakedStack"] = fresh,
                    ["FaceCount"] = faceCount
                });
        }

        // The total is the layer count, and each callback reports step i + 1.
        ctx.Progress.Begin(stack.Layers.Count, "layer");

        Exception? bakeFailure = null;
        SsBakedStack? baked = null;
        // The plan is taken from the previous bake and must be computed before that bake is
        // replaced.
        var (reuseFrom, toRebuild) = _SurgicalPlan(layers, newLayerPrints);
        try
        {
            using var bakeMetrics = ProfileTimer.Start(ctx.Profile, "bake.rebuild-ms");
            baked = SsCaptureEngine.BakeMeshes(stack, doc, i =>
            {
                if (SolverProgressState.CancelRequested) throw new OperationCanceledException();
                ctx.Progress.Step(i + 1);
                // options panel doesn't see node events; message goes stale
                // without this.
                string lname = i < layers.Count ? layers[i].Name : "?";
                ctx.Progress.SetStatus($"{i + 1}/{layers.Count} · {lname}");
            }, reuseFrom, toRebuild);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller. Every other error is turned into a node
            // failure below.
            throw;
        }
        catch (Exception ex)
        {
            // cache stays untouched so the next pass retries from it.
            bakeFailure = ex;
        }
        // On failure the caches, prints and participation all keep their previous values.
        if (bakeFailure is not null) return NodeResult.Fail(bakeFailure.Message);
        _CommitBake(baked, stack, layers, newLayerPrints);
        // Stored only after a successful commit, so a failed bake cannot pair new participation
        // with the old meshes.
        _participation = participation;
        int totalFaces = baked.BuildingMesh?.Faces.Count ?? 0;
        DiagLog.Info($"[MeshBake] {baked.CasterMeshes.Count} layer(s), {totalFaces:N0} faces baked.");
        return NodeResult.Ok(
            new Dictionary<string, object?>
            {
                ["BakedStack"] = baked,
                // int so int input ports on likely consumers can wire it.
                ["FaceCount"] = totalFaces
            });
    }

    private static string[] AllLayerFingerprints(IReadOnlyList<SsMassLayer> layers, RhinoDoc doc) =>
        SsLayerFingerprints.AllLayers(layers, doc);

    private static string LayerFingerprint(string layerName, RhinoDoc doc) =>
        SsLayerFingerprints.OneLayer(layerName, doc);

    /// which layers meet the shared participation rule, encoded per layer.
    private static string ParticipationPrint(IReadOnlyList<SsMassLayer> layers) =>
        string.Join(
            ",",
            layers.Select(l => SsCaptureEngine._ParticipatesInSolve(l) ? "1" : "0"));

    // everything the baked preview shows per layer. geometry and caster
    // participation are covered by the prints above.
    internal static string StyleFingerprint(SsMassStack stack)
    {
        // Field order is part of the key: '|' separates fields and ';' ends each layer. Any field
        // the preview shows must be appended here, or changes to it are never published.
        var sb = new System.Text.StringBuilder();
        foreach (var l in stack.Layers)
        {
            sb.Append(l.Name).Append('|').Append(l.ShadowFill).Append('|')
              .Append(l.ShadowOpacity).Append('|').Append(l.ShadowStroke).Append('|')
              .Append(l.ShadowStrokeWeight).Append('|').Append(l.ShadowStrokeOpacity).Append('|')
              .Append(l.AreaLabelColor).Append('|').Append(l.MassStroke).Append('|')
              .Append(l.MassStrokeWeight).Append('|');
            SsMassLineStyle.AppendKey(sb, l);
            sb.Append('|').Append(l.PreviewObject).Append('|').Append(l.PreviewShadow).Append('|')
              .Append(l.ReceivesShadow).Append('|')
              // snapshot compare in the panel is Equals-based; non-consumed
              // flags drive downstream studies' skip lists and have to be
              // in the key or those nodes never see them flip.
              .Append(l.AnalyzeGeometric).Append('|').Append(l.IsCaster).Append('|')
              .Append(l.Occludes).Append('|').Append(l.Ghost).Append('|').Append(l.IsCutaway).Append(';');
        }
        return sb.ToString();
    }

    // reuse the last bake's meshes by layer name and rebuild only layers
    // whose print is new or changed. no previous bake means a full bake.
    private (IReadOnlyDictionary<string, Mesh>? reuse, ISet<string>? rebuild)
        _SurgicalPlan(
            IReadOnlyList<SsMassLayer> layers,
            string[] newLayerPrints)
    {
        var oldBake = _cachedBake;
        var oldPrints = _printsByName;
        // With no previous bake, (null, null) asks BakeMeshes for a full bake.
        if (oldBake is null || oldPrints is null)
            return (null, null);

        var byName = new Dictionary<string, Mesh>();
        // With duplicate layer names, the later mesh wins.
        foreach (var (layer, mesh) in oldBake.CasterMeshes)
            byName[layer.Name] = mesh;

        var rebuild = new HashSet<string>();
        // A layer is rebuilt when its name is new or its print differs from the one recorded at
        // the last commit.
        for (int i = 0; i < layers.Count; i++)
            if (!oldPrints.TryGetValue(layers[i].Name, out var p) || p != newLayerPrints[i])
                rebuild.Add(layers[i].Name);

        DiagLog.Info($"[MeshBake] surgical rebake — {rebuild.Count}/{layers.Count} layer(s) changed");
        return (byName, rebuild);
    }

    /// <summary>
    /// Replaces every cache at once. Setting _lastEmitted to the new bake lets the next cache hit
    /// with an unchanged style return this same object.
    /// </summary>
    private void _CommitBake(
        SsBakedStack baked, SsMassStack stack,
        IReadOnlyList<SsMassLayer> layers, string[] newLayerPrints)
    {
        // the live form's mesh cache is now stale.
        SsAreasLiveForm.MarkStale();

        _layerFingerprints = newLayerPrints;
        _cachedBake = baked;
        _lastEmitted = baked;
        _lastStylePrint = StyleFingerprint(stack);
        var byName = new Dictionary<string, string>(layers.Count);
        for (int i = 0; i < layers.Count; i++)
            byName[layers[i].Name] = newLayerPrints[i];
        _printsByName = byName;

        SsBakeStampRegistry.Publish(layers, newLayerPrints);
    }
}
