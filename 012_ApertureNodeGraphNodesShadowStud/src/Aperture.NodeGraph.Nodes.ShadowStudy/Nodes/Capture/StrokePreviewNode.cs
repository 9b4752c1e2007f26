using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture;

/// <summary>SS Object Preview — the live viewport twin of TempCaptureNode.
/// Same stack in, same styling, but it draws the mass INSIDE the available
/// area (faint fill + the silhouette plus the per-floor edge grid) so the
/// user sees exactly how each floor will read once it's cut to its footprint
/// and shaped by the shade cone. No viewport bleed here on purpose — bleed is
/// a DXF-only concern and the idea is "this is what the output will look like".
/// Manual-trigger: the Toggle drives a render conduit (ephemeral preview
/// geometry only; nothing is written to the doc).</summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Capture",
     RequiredEntitlement = "shadow-study",
     Description = "Toggle the object preview (mass fill + silhouette/edge strokes) in the viewport.")]
public sealed class StrokePreviewNode : INode, IDeferrableHeavyNode
{
    /// <summary>
    /// Static, so all instances of this node share one conduit and one signature.
    /// </summary>
    private static SsStrokeConduit? _conduit;
    // Identity of the entry set (per-layer ids + color / weight / dash
    // styles) the active conduit was built with: doc serial + change stamp
    // + each styled layer's name and style knobs.
    private static string? _lastEntrySignature;

    // Registered fallback so a Grasshopper solution restart (which skips
    // Execute for a frozen component and so never reaches the Enabled=false
    // branch) can still drop the conduit. Survives restarts; the static
    // resets with the shell — and takes the conduit with it.
    static StrokePreviewNode()
        => NodeConduitRegistry.RegisterTeardown(ClearConduit);

    /// <summary>
    /// The signature is cleared at once, on the calling thread. The next Execute then rebuilds even
    /// if the posted UI clear has not run yet.
    /// </summary>
    public static void ClearConduit()
    {
        _lastEntrySignature = null;
        // Drops a conduit if the user flipped the node off and the
        // solution restarted.
        RhinoUi.Invoke(() =>
        {
            // Idempotent: clearing an already-cleared conduit does nothing.
            if (_conduit is null) return;
            _conduit.Enabled = false;
            _conduit = null;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }, "StrokePreview clear conduit");
    }

    /// <summary>The currently-active conduit, if any. Exposed so the
    /// Ctrl+Q guard can detect "we're in preview mode" independently of
    /// the node's Enabled state (the user can leave Enabled=false
    /// without our conduit having been cleaned up yet).</summary>
    internal static SsStrokeConduit? CurrentConduit => _conduit;

    public string NodeTypeId => "shadow.capture.stroke-preview";
    public string DisplayName => "SS Object Preview";

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new("Stack",           "SsMassStack"),
        new("Enabled",         "Boolean", IsOptional: false, Default: false),
        // Preview-only turbo bias. In turbo each mass is a thin TIME slab, so
        // its CONSTRUCTION EDGES are a project-independent 2D projection —
        // only the silhouette needs the run. BiasMode picks what the
        // "analytical" bias value tunes (Off | SkipCell | SilhouetteOnly);
        // BiasFraction blends that tunable 0..1 (< -0.5 = Auto, from the
        // live preview). Neither changes a captured DXF. See
        // SsStrokeBias.ApplySkipBias / ApplySilhouetteOnlyBias.
        new("BiasMode",        "Text",    IsOptional: false),
        new("BiasFraction",    "Number",  IsOptional: false),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = Array.Empty<PortDefinition>();

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var enabled = ctx.Get<bool>("Enabled", false);
        var stack = ctx.Get<SsMassStack?>("Stack");
        var doc = RhinoDoc.ActiveDoc;
        // Re-seat the preview bias BEFORE the clear/rebuild: it's a doc
        // setting (no geometry), and seating here means the restart-path
        // clear below doesn't flip it off a frame later — that mismatch
        // flip, while only the analysis de-cluster still ran, redrew
        // detailed-in-analysis → more, smaller clusters (the Auto
        // regression). Only the current layers feed Auto, and those don't
        // change on a restart. No redraw at Hard (off + nothing needed) —
        // that's the idle drop saving the analysis redraw. Exception:
        // Silhouette reads DocSettingsStore on the next draw, which only an
        // explicit redraw triggers — the MassStackPreview safety-net
        // Snapshot doesn't run when the node restarted without this toggle
        // flipping.
        if (SsStrokeBias.Apply(ctx.Get<string?>("BiasMode"),
                               ctx.Get<double>("BiasFraction", -1.0)))
        {
            // A redraw failure is swallowed. The bias is already applied and only shows up on the
            // next draw.
            try { doc?.Views.Redraw(); } catch { }
        }
        // Skipped while the solver lock is on (the Lock button). A full
        // preview rebuild is all-or-nothing — reaching the guard clears the
        // conduit, and while locked the conduit scratch is exactly what's
        // being kept.
        if (!enabled || SsSolverLockState.IsLocked || stack is null || stack.Layers.Count == 0)
        {
            ClearConduit();
            // Tell the conduits to lock off this doc (flipped back via
            // preview-ui-state). The dimmer over placed masses keys off
            // the preview-niche doc setting; ParkedMasses/Coverage/Results
            // lock-down off the node active-state. Redraw is deferred to
            // the shell's per-frame settings poller so the geometry's
            // placed-niche color change and the cleared annotation layout
            // reach the viewport in the same frame. Enter/Exit pairing is
            // owned by MassStackPreviewNode — both nodes can clear the
            // state without colliding since the shell de-dupes on value.
            SsLivePreviewState.ExitPreviewMode(doc);
            return NodeResult.Ok(new Dictionary<string, object>());
        }

        // Without an active doc, nothing is cleared or built.
        if (doc is null)
            return NodeResult.Ok(new Dictionary<string, object>());

        // Lock down the live conduits before this preview takes over the
        // scene (greyed Parked Masses, hidden coverage strokes, muted
        // Results text — and, symmetrically, suppressing any other shadow
        // live display: raster Shade accents, the solar-study assets). Redraw is deferred to
        // the shell's per-frame settings poller (same one that fires on
        // every viewport Display toggle), which runs on the UI thread —
        // no extra RunOnUi wrap here keeps us in keeping with the repo's
        // "no inline-redraw in node bodies" rule.
        using (ProfileTimer.Start(ctx.Profile, "object-preview.fill-ms"))
            SsLivePreviewState.EnterPreviewMode(doc, stack.Layers, true);

        // Stabilize each layer's style to its stack index, exactly as
        // TempCaptureNode does — so previewed layers keep their color and
        // count as color slots across later nodes even when earlier
        // "Mask nothing" renders left layers out or out of order. Trailing
        // "Mask nothing" layers have no geometry and are skipped instead.
        var styled = ResolveStyles(stack);
        // Every layer was dropped by ResolveStyles. Clear instead of keeping a conduit built from
        // an earlier stack.
        if (styled.Count == 0)
        {
            ClearConduit();
            return NodeResult.Ok(new Dictionary<string, object>());
        }

        // The signature includes the doc change stamp. Any doc modification therefore forces a
        // rebuild, even when the styles are identical.
        var entrySignature = _EntrySignature(doc, styled);
        // Skip the rebuild only when a conduit exists and nothing in the signature has changed.
        if (_conduit is not null && entrySignature == _lastEntrySignature)
            return NodeResult.Ok(new Dictionary<string, object>());

        // Carry the matched layers' pass-resolved styles as conduit entries so
        // the preview takes the FILLED branch — the mass + its strokes drawn
        // inside its own footprint area, fill opacity following the active
        // style pass (MassFamily.ActiveMaterialAlpha: the real mass-material
        // alpha in extrusion, else the gallery swatch's A).
        var entries = new List<SsStrokeConduit.LayerEntry>();
        foreach (var sl in styled)
        {
            var ids = SsCaptureEngine.GetLayerObjectIds(doc, sl.Name);
            // Layers with no objects in the doc add no entry. The conduit is still built, even
            // with zero entries.
            if (ids.Count > 0)
                entries.Add(new SsStrokeConduit.LayerEntry
                {
                    Ids = ids,
                    Color = sl.Color,
                    Weight = sl.Weight,
                    EdgeColor = sl.EdgeColor,
                    EdgeWeight = sl.EdgeWeight,
                    CurveColor = sl.CurveColor,
                    CurveWeight = sl.CurveWeight,
                    CurveDash = sl.CurveDash,
                    CurveDashMm = sl.CurveDashMm,
                    CurveGapMm = sl.CurveGapMm,
                });
        }

        // Marshal the conduit WITH its plumbing (disable old + swap reference)
        // to the Rhino thread so the old conduit's teardown can't race the new
        // conduit's Display the way two separate RunOnUi posts could. Doc
        // mutations stay on the UI thread.
        RhinoUi.Invoke(() =>
        {
            if (_conduit is not null) _conduit.Enabled = false;
            // The entries list is captured by the UI-thread lambda and is not touched after this
            // point.
            _conduit = new SsStrokeConduit(doc, entries);
            // The new conduit starts with the shared EffectiveDraw state, not always on.
            _conduit.Enabled = SsLivePreviewConduits.EffectiveDraw;
            // Appended conduits land BELOW the preview-setup ones in the
            // shell's vestigial-conduit range; re-pin so our preview ParkedMasses
            // can't fall under the dimmed placed conduit.
            SsLivePreviewConduits.RepinDrawOrder();
            doc.Views.Redraw();
        }, "StrokePreview conduit swap");
        _lastEntrySignature = entrySignature;

        return NodeResult.Ok(new Dictionary<string, object>());
    }

    /// <summary>Cheap identity for the active conduit: doc serial + change
    /// stamp + each styled layer's name and style knobs. A reordered
    /// solution re-invokes Execute but the conduit doesn't need to rebuild
    /// if nothing about the output changed.</summary>
    private static string _EntrySignature(RhinoDoc doc, List<StyledLayer> styled)
    {
        // Example: serial 3, stamp 12, layer "L1". The string starts "3#12|L1;16777215;0;",
        // because Color is always Transparent (ToArgb 16777215) and Weight is always 0 from
        // ResolveStyles.
        var sb = new System.Text.StringBuilder();
        // Doc change stamp (live DocumentModifyStamp), not just the serial:
        // the shipped New-node doc layout puts the solve-time mass layers
        // (TempLayers > SunRays > …) above DefaultCaptureLayer, so every
        // new solve's mass-layer creation bumps the stamp and a stack
        // revision that repeats across solves (Auto refine resets to the
        // analyzed plan layer) can no longer masquerade as "no change" —
        // the preview used to stay attached to the dead model's ids until a
        // NEW layer appeared below the placeholder (layer-order sensitive).
        sb.Append(doc.RuntimeSerialNumber).Append('#')
          .Append(SsDocChangeStamp.Value);
        foreach (var sl in styled)
            sb.Append('|').Append(sl.Name).Append(';')
              .Append(sl.Color.ToArgb()).Append(';')
              .Append(sl.Weight).Append(';')
              .Append(sl.EdgeColor.ToArgb()).Append(';')
              .Append(sl.EdgeWeight).Append('|')
              .Append(sl.CurveColor.ToArgb()).Append('|')
              .Append(sl.CurveWeight).Append('|')
              .Append(sl.CurveDash).Append('|')
              .Append(sl.CurveDashMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('|')
              .Append(sl.CurveGapMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }
    // "Mask nothing" trailing layers dropped, stroke style resolved per
    // stack index and kept attached to its layer.
    private static List<StyledLayer> ResolveStyles(SsMassStack stack)
    {
        var result = new List<StyledLayer>();
        // Color and Weight are fixed to Transparent and 0. Only the edge and curve styles come
        // from the resolver.
        foreach (var r in SsMassLineStyle.Resolve(stack.Layers,
                     1, honourPreviewToggle: true))
            result.Add(new StyledLayer(r.LayerName, Color.Transparent, 0,
                r.EdgeColor, r.EdgeWeight, r.CurveColor, r.CurveWeight,
                r.CurveDash, r.CurveDashMm, r.CurveGapMm));
        return result;
    }

    /// <summary>One stack layer with its stroke style resolved per pass at
    /// stack index (SsMassLineStyle.Resolve), copied here so the conduit
    /// never re-reads the static layer rows mid-cycle. Name = the swatch / doc
    /// layer key. Fill opacity is no longer carried per layer —
    /// MassFamily.ActiveMaterialAlpha reads the real applied mass-material
    /// alpha in extrusion, and this node's fill passes nothing so the renderer
    /// falls back to the swatch alpha.</summary>
    private readonly record struct StyledLayer(string Name,
        Color Color, int Weight,
        Color EdgeColor, int EdgeWeight,
        Color CurveColor, int CurveWeight,
        string CurveDash, double CurveDashMm, double CurveGapMm);
}
