using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Aperture.Bim;
using System.Runtime.Loader;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// Reads its context geometry from the BIM host into the Rhino document, as
/// layers.
///
/// <para>It is manual: a read reshapes the document's geometry, so it runs only
/// on an explicit trigger rather than whenever the host changes.</para>
/// </summary>
[NodeComponent(
    Category = "BIM",
    Subcategory = "Action",
    Description = "Reads context geometry from the BIM host into the Rhino document, as layers.",
    RequiredEntitlement = "shadow-study")]
public sealed class BimIngestNode : IManualTriggerNode
{
    // Headroom around the referencing geometry, as a fraction of its diagonal.
    // Large enough that the model is not clipped at the viewport edge, small
    // enough that it still reads as an ingested model rather than a distant plan.
    private const double FrameMargin = 0.15;

    // Where the read's tally is kept in the document's strings.
    private const string TallyKey = "Aperture::BimTally";

    /// <summary>
    /// Point the document's north at the host, so the sun, the shadow parallax and
    /// the north arrow all share one origin the way they already share one file.
    /// A failure comes back as a note rather than being swallowed.
    /// </summary>
    private static string? ApplyEarthAnchor(RhinoDoc doc, BimSiteInfo site)
    {
        // No site or no coordinates leaves the document's anchor as it was, and gives no note.
        if (site == null || !site.HasCoordinates) return null;
        try
        {
            // Every field is set on this local anchor first, and only then assigned back to the
            // document in one step.
            var anchor = doc.EarthAnchorPoint;
            var north  = BimModelNorth.ToVector(site.TrueNorthDegrees);
            anchor.ModelNorth = north;
            // East is derived from the same north vector rather than taken separately from the
            // host.
            anchor.ModelEast  = BimModelNorth.EastFor(north);
            anchor.ModelBasePoint         = site.BasePoint;
            anchor.EarthBasepointLatitude = site.Latitude;
            anchor.EarthBasepointLongitude = site.Longitude;
            doc.EarthAnchorPoint = anchor;
            DiagLog.Info(
                $"[BIM] Earth anchor set from the host: {site.Latitude:0.####}°, {site.Longitude:0.####}°, " +
                $"true north {site.TrueNorthDegrees:0.##}° from model +Y. Shadows and the north arrow both use it.");
            return null;
        }
        catch (Exception ex)
            { return "Could not set the earth anchor: " + ex.Message + ". North falls back to world +Y."; }
    }

    public string NodeTypeId => "bim.ingest.context";
    public string DisplayName => "Ingest BIM Context";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var doc = RhinoDoc.ActiveDoc;
        // Refusals come back as an Ok result carrying a note, never as an exception.
        if (doc == null) return Report(ctx.NodeId, BimIngestResult.Nothing("No active Rhino document."));

        // First, before the host is asked anything: a document without a unit
        // system cannot receive scaled host geometry. Refused rather than guessed at.
        if (!BimUnits.IsUsableTarget(doc.ModelUnitSystem))
            return Report(ctx.NodeId, BimIngestResult.Nothing(
                "This Rhino document has no unit system, so host geometry cannot be scaled into it — an " +
                "ingest would be silently wrong by a large factor. Set the document's units (Meters is usual " +
                "inside Revit) and run again."));

        // A missing or null ScenePath reaches the resolver as an empty string.
        var source = BimSourceResolver.Resolve(ctx.Get<string>("ScenePath", "") ?? "");
        var probe  = source.Probe();
        if (!probe.Available)
            // Refused, not faked.
            return Report(ctx.NodeId, BimIngestResult.Nothing(probe.Reason ?? "No BIM host is running."));

        // Geometry is requested in the document's own units, which the check above has just
        // confirmed are usable.
        var options = new BimReadOptions
        {
            TargetUnits    = doc.ModelUnitSystem,
            LayerPrefix    = ctx.Get<string>("LayerPrefix", "") ?? "",
            Detail         = ParseDetail(ctx.Get<string>("Detail", "") ?? ""),
            IncludeLinks   = true,
            Rules          = BimFilterRulesJson.Parse(ctx.Get<string>("Rules", "")),
        };

        // The host is asked for its model, which is then materialised into layers.
        //
        // Ended in a `finally` because `Ingest` returns through many paths, and a
        // bar that stays live after Execute returns reads as a hang. An exception
        // anywhere still closes the bar.
        NodeProgressState.Begin(1, false, "Reading model");
        // Starts as "error" so that any exception other than cancellation closes the bar as an
        // error; only a normal return from Ingest sets "success".
        var outcome = "error";
        try
        {
            var result = Ingest(ctx, doc, source, options);
            outcome = "success";
            return result;
        }
        catch (OperationCanceledException)
        {
            // A user cancellation is not an error - mirror the graph runner rather
            // than report it as one.
            outcome = "cancelled";
            // Rethrown so the caller still sees the cancellation; only the bar's outcome differs.
            throw;
        }
        finally
        {
            NodeProgressState.End(outcome);
        }
    }

    private static NodeResult Ingest(
        NodeExecutionContext ctx, RhinoDoc doc, IBimSource source, BimReadOptions options)
    {
        BimScene scene;
        try { scene = source.ReadScene(options, ctx.CancellationToken); }
        catch (OperationCanceledException) { throw; }
        // Any failure in the read is reported, not a crash: the user is told, and
        // the node is not made to fail.
        catch (Exception ex)
            { return Report(ctx.NodeId, BimIngestResult.Nothing("Read failed: " + ex.Message)); }

        if (scene.Layers.Count == 0)
        {
            // Recorded even for an empty read. A null tally deletes the stored one, so the
            // document never keeps the tally of an earlier read.
            RecordTally(doc, scene, options);
            // An empty read is reported as an empty ingest with its notes, rather
            // than silently writing nothing.
            return Report(ctx.NodeId, new BimIngestResult(
                Array.Empty<string>(), 0, 0, 0, scene.Stamp, scene.Warnings));
        }

        // Role first, then the write. An untagged layer keeps the name it came with.
        var relabel = BimRoleLayers.Apply(scene, RolesFor(ctx, options), options.LayerPrefix);

        // The arm is taken here, at the write rather than at the host edge.
        bool forced = BimForcedRefresh.TakeIfArmed();
        if (forced) DiagLog.Info("[BIM] ingest: forced — the unchanged check is skipped.");

        // With forced set, the materialiser skips its unchanged check, so an identical model is
        // written again.
        var result = BimMaterialiser.Materialise(doc, relabel.Scene, ctx.CancellationToken, forced);

        // Stamp what this document's delta baseline keys on, BEFORE the session
        // catches up below.
        PublishDeltaSettings(ctx, source.Probe().DocumentKey ?? "");

        // Tell a running session what its displayed model is, so its next tick
        // diffs from THIS spec instead of re-materialising the model it just
        // showed. Done before the north anchor and the frame.
        BimLiveDriver.Instance.Session?.FiltersCaughtUp();

        var notes = new List<string>(result.Warnings);
        // Notes keep this order: materialiser warnings, then the earth-anchor note, then
        // attribution notes.
        var earthNote = ApplyEarthAnchor(doc, scene.Site);
        if (earthNote != null) notes.Add(earthNote);
        notes.AddRange(BimAttributionWriter.Record(doc, result.LayerNames, relabel));
        RecordTally(doc, scene, options);

        // Framing runs last, after the tally, and uses the relabelled scene, so this run's roles
        // decide the focus.
        var framed = FrameTheResult(doc, relabel, result, forced);
        if (framed != null) notes.Add(framed);

        return Report(ctx.NodeId, result with { Warnings = notes });
    }

    private static void PublishDeltaSettings(NodeExecutionContext ctx, string documentKey)
    {
        // Without a document key there is nothing for a session to match, so no request is
        // installed.
        if (string.IsNullOrWhiteSpace(documentKey)) return;
        // The same inputs the read above used, captured for the session's own
        // reads. The role relabel re-runs per delta so the session's base stays on
        // the same vocabulary as the displayed model.
        var prefix = ctx.Get<string>("LayerPrefix", "") ?? "";
        var detail = ParseDetail(ctx.Get<string>("Detail", "") ?? "");
        var rules  = BimFilterRulesJson.Parse(ctx.Get<string>("Rules", ""));
        // RolesFor reads only Rules from the options, so this yields the same role string the
        // ingest used.
        var roles  = RolesFor(ctx, new BimReadOptions { Rules = rules });
        var how = new BimLiveRequest
        {
            DocumentKey = documentKey,
            ReadOptions = () => new BimReadOptions
            {
                TargetUnits    = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters,
                LayerPrefix    = prefix,
                Detail         = detail,
                IncludeLinks   = true,
                Rules          = rules,
            },
            Relabel = scene => BimRoleLayers.Apply(scene, roles, prefix).Scene,
            Log     = DiagLog.Info,
        };
        BimDeltaRead.Install(how);
        // Whoever installs the back-reference frees it when its load context
        // unloads, so a reloaded package does not leave the seam holding closures
        // from the old one.
        var alc = AssemblyLoadContext.GetLoadContext(typeof(BimIngestNode).Assembly);
        // The handler clears this exact request, not whatever is installed when the context
        // unloads.
        if (alc != null) alc.Unloading += _ => BimDeltaRead.Clear(how);
    }

    /// <summary>
    /// Point the viewports at what this run produced — but only when it actually
    /// added objects, and never on a forced refresh (<paramref name="forced"/>).
    /// Best-effort: a failure comes back as a note.
    /// </summary>
    private static string? FrameTheResult(
        RhinoDoc doc, BimRoleLayers relabel, BimIngestResult result, bool forced)
    {
        // A forced refresh, or a run that added nothing, leaves the cameras where they are and
        // gives no note.
        if (forced || result.ObjectsAdded <= 0) return null;
        try
        {
            var extent = FramingExtent(relabel.Scene, relabel.LayerRoles);
            // No valid geometry anywhere means nothing to frame; that is not reported.
            if (!extent.IsValid) return null;

            int framed = 0;
            RhinoUi.Invoke(() =>
            {
                foreach (var view in doc.Views)
                {
                    var viewport = view?.ActiveViewport;
                    if (viewport != null && viewport.ZoomBoundingBox(extent)) framed++;
                }
                // Redrawn only when at least one viewport accepted the zoom.
                if (framed > 0) doc.Views.Redraw();
            }, "BIM ingest: frame the result");
            return framed > 0 ? null
                : "The model came in, but the viewport could not be pointed at it. Zoom to extents to find it.";
        }
        catch (Exception ex)
            { return "The model came in, but the viewport could not be pointed at it: " + ex.Message + ". Zoom to extents to find it."; }
    }

    /// <summary>
    /// The bound the camera should jump to: the proposal's own geometry, inflated.
    /// Falls back to the union of all layers when nothing carries the proposal role.
    /// </summary>
    internal static BoundingBox FramingExtent(
        BimScene scene, IReadOnlyDictionary<string, string> layerRoles)
    {
        var extents = new List<KeyValuePair<string, BoundingBox>>(scene.Layers.Count);
        // Every layer gets an entry, even one with no valid geometry; ChooseFrame skips the
        // invalid extents.
        foreach (var layer in scene.Layers) extents.Add(new(layer.Name, ExtentOf(layer)));
        return ChooseFrame(extents, layerRoles);
    }

    /// <summary>
    /// The frame decision, on plain data.
    ///
    /// <para>Inflated by <see cref="FrameMargin"/> so the proposal does not touch the
    /// viewport edge. A degenerate focus falls back to the union of all layers.</para>
    /// </summary>
    internal static BoundingBox ChooseFrame(
        IEnumerable<KeyValuePair<string, BoundingBox>> layerExtents,
        IReadOnlyDictionary<string, string> layerRoles)
    {
        const string proposal = "proposal";
        // Both sides pass through ResolveRole before an ordinal compare, so a layer matches when
        // its role resolves to the same value as "proposal".
        var kept = BimAttribution.ResolveRole(proposal);

        var focus = BoundingBox.Empty;
        var fallback = BoundingBox.Empty;
        foreach (var (name, extent) in layerExtents)
        {
            if (!extent.IsValid) continue;
            fallback.Union(extent);
            // Names are normalised before the lookup, so the role map is read by normalised layer
            // name.
            if (layerRoles.TryGetValue(BimLayerTable.Normalise(name), out var role) &&
                string.Equals(BimAttribution.ResolveRole(role), kept, StringComparison.Ordinal))
                focus.Union(extent);
        }

        // With no proposal layer, the union of all layers is used, without margin.
        if (!focus.IsValid) return fallback;

        // Example: a 60 by 80 by 0 focus has a diagonal of 100, so d is 15 and every side grows by
        // 15, giving 90 by 110 by 30.
        double d = FrameMargin * focus.Diagonal.Length;
        // A focus that is a single point would get no margin, so the union of all layers is framed
        // instead.
        if (d <= RhinoMath.ZeroTolerance) return fallback;
        focus.Inflate(d);
        return focus;
    }

    private static BoundingBox ExtentOf(BimLayer layer)
    {
        var box = BoundingBox.Empty;
        foreach (var mesh in layer.Meshes)
            if (mesh != null && mesh.IsValid) box.Union(mesh.GetBoundingBox(accurate: true));
        foreach (var curve in layer.Curves)
            if (curve != null && curve.IsValid) box.Union(curve.GetBoundingBox(accurate: true));
        return box;
    }

    /// <summary>
    /// Always Ok, even for a refusal: the refusal travels in Warnings and in the banner.
    /// </summary>
    private static NodeResult Report(string nodeId, BimIngestResult result) =>
        NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Stamp"]      = result.Stamp.ContentHash,
            ["Summary"]    = result.Summary,
            ["LayerNames"] = result.LayerNames.ToList(),
            ["Warnings"]   = result.Warnings.ToList(),
            // The same information, for the node's own surface. Both: the
            // outputs are the contract, and the card is how a user sees a
            // refusal before they have hooked anything up to read it.
            ["fragment"]   = NotesFragment(nodeId, result),
        });

    private static FormFragment NotesFragment(string nodeId, BimIngestResult result)
    {
        var notes = result.Warnings
            .Where(w => !string.IsNullOrWhiteSpace(w)).ToList();
        var body = string.Join("\n", notes);
        return new FormFragment(
            NodeId: nodeId,
            TypeId: "core.form.banner",
            Role: "control",
            Value: body,
            Params: new Dictionary<string, object?>
            {
                ["intent"]  = "warn",
                ["message"] = body,
                // Whether there was anything to say.
                ["state"]   = notes.Count > 0 ? "notes" : "silent",
            },
            Meta: new Dictionary<string, object?>
            {
                ["enabled"] = true,
                ["visible"] = notes.Count > 0,
            },
            Children: Array.Empty<FormFragment>(), AddCommand: null);
    }

    /// <summary>
    /// The "Roles" input verbatim when the rule list proposes no role categories.
    ///
    /// <para>Otherwise each non-excluding rule whose category is a role adds a
    /// <c>category=category</c> assignment, appended after the input's own.</para>
    /// </summary>
    internal static string RolesFor(NodeExecutionContext ctx, BimReadOptions options)
    {
        string raw = ctx.Get<string>("Roles", "") ?? "";
        // Only rules that keep, rather than exclude, a role category add an assignment. Distinct
        // is ordinal, so categories differing only in case each get their own.
        var fromRules = (options.Rules ?? Array.Empty<BimFilterRule>())
            .Where(r => r != null && !r.Excludes && BimAttribution.IsRole(r.Category))
            .Select(r => r.Category)
            .Distinct(StringComparer.Ordinal)
            .Select(c => c + "=" + c)
            .ToList();
        if (fromRules.Count == 0) return raw;
        var joined = string.Join("; ", fromRules);
        // Example: input "Roof=context; " with rule categories a and b gives "Roof=context; a=a;
        // b=b". A blank input gives just "a=a; b=b".
        return raw.Trim().Length == 0 ? joined : raw.TrimEnd(';', ' ') + "; " + joined;
    }

    /// <summary>
    /// Loose, like every text input in the Desk: an unrecognised value takes the
    /// default rather than failing the node.
    /// </summary>
    internal static BimDetail ParseDetail(string raw) => raw.Trim().ToLowerInvariant() switch
    {
        "medium" => BimDetail.Medium,
        "fine"   => BimDetail.Fine,
        _        => BimDetail.Coarse,
    };

    /// <summary>
    /// Best effort, deleting when this read had no tally rather than overwriting.
    /// </summary>
    private static void RecordTally(RhinoDoc doc, BimScene scene, BimReadOptions options)
    {
        try
        {
            if (scene.Tally == null)
                doc.Strings.Delete(TallyKey);
            else
                // Signatures from this read's rules are filled in before storing.
                doc.Strings.SetString(TallyKey,
                    scene.Tally.WithSignatures(options.Rules).ToJson());
        }
        catch { }
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Trigger", "Boolean", false, true),
        // Optional and loose, like every text input in the Desk. Empty uses the
        // pipe the host announced.
        new PortDefinition("ScenePath", "Text", false, true),
        // Loose presentation parameters — an unrecognised value takes its default
        // rather than failing the node (see ParseDetail).
        new PortDefinition("LayerPrefix", "Text", false, true),
        new PortDefinition("Detail", "Text", false, true),
        new PortDefinition("Roles", "Text", false, true),
        // The filter rules, as loose text — carried on the tally, so live mode
        // diffs from the same base.
        new PortDefinition("Rules", "Text", false, true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        // Text outputs rather than a new port type.
        new PortDefinition("Stamp", "Text", false, false),
        new PortDefinition("Summary", "Text", false, false),
        new PortDefinition("LayerNames", "Text", true, false),
        new PortDefinition("Warnings", "Text", true, false),
        // The shared surface contract — a banner carrying the ingest's notes, so
        // a refusal or a note is visible on the node itself.
        new PortDefinition("fragment", "FormFragment", false, false),
    };
}
