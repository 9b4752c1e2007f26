using System.Globalization;
using Rhino;
using Rhino.DocObjects;

namespace Aperture.Bim;

/// <summary>
/// Lands extracted elements in the open Rhino document as a separate origin.
///
/// Every object carries its origin, the origin's content stamp, and the source
/// element's identity as user text. Ingest replaces objects by origin; delta apply
/// deletes only matching objects by source element id and origin. Nothing matches on geometry,
/// because geometry is what the designer edits.
/// </summary>
public static class BimMaterialiser
{
    public const string SourceKeyUserString = "aperture.bim.sourceKey";
    public const string OriginUserString = "aperture.bim.origin";
    public const string StampUserString = "aperture.bim.stamp";
    /// <summary>
    /// Set only on meshes that carry an element id; curves and id-less meshes never have it.
    /// </summary>
    public const string ElementIdUserString = "aperture.bim.elementId"; // geometry rows only

    /// <summary>
    /// Replaces everything the previous generation put down and writes the new one.
    /// The whole thing is one undo record, so a single Ctrl+Z removes it.
    /// </summary>
    /// <remarks>
    /// Unless forced, a model already on the canvas under the same content stamp is
    /// left alone, which makes re-ingesting an unchanged model a no-op rather than a
    /// duplication; removing by origin then clears any earlier generation before writing.
    /// </remarks>
    public static BimIngestResult Materialise(RhinoDoc doc, BimScene scene, CancellationToken ct = default, bool force = false)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(scene);

        // Force skips the unchanged-model check and always removes and rewrites.
        if (!force)
        {
            var already = AlreadyMaterialised(doc, scene, ct);
            if (already != null) return already;
        }

        // Opened before the removal, so removal and rewrite undo together.
        var undo = doc.BeginUndoRecord("Ingest BIM context");
        try
        {
            // This has to run before writing: the new objects carry the same origin, so removing
            // afterwards would delete them too.
            var removed = RemovePreviousGeneration(doc, scene, ct);

            var layers = new List<string>();
            var meshes = 0;
            var curves = 0;
            foreach (var layer in scene.Layers)
            {
                ct.ThrowIfCancellationRequested();
                var layerIndex = BimLayerTable.FindOrCreate(doc, layer.Name);
                // An unresolvable layer is skipped, but its previous generation has already been
                // removed above.
                if (layerIndex < 0) continue;

                var written = WriteLayer(doc, layer, scene.Stamp.ContentHash, layerIndex);
                meshes += written.Meshes;
                curves += written.Curves;

                var normalised = BimLayerTable.Normalise(layer.Name);
                if (!layers.Contains(normalised, StringComparer.Ordinal))
                    layers.Add(normalised);
            }

            return new BimIngestResult(layers, meshes, curves, removed, scene.Stamp, scene.Warnings);
        }
        finally
        {
            // Closed even on cancellation. Objects removed before the throw stay removed inside
            // this record.
            doc.EndUndoRecord(undo);
        }
    }

    /// <summary>
    /// Writes one layer's objects with the origin's identity stamped on every one,
    /// which is what lets ingest replace by origin and delta apply target precisely.
    /// </summary>
    /// <returns>The count of written meshes and curves; invalid ones are dropped.</returns>
    private static (int Meshes, int Curves) WriteLayer(RhinoDoc doc, BimLayer layer, string stamp, int layerIndex, bool identifiedOnly = false)
    {
        // Shared by every object that has no element id.
        var baseAttrs = new ObjectAttributes { LayerIndex = layerIndex };
        baseAttrs.SetUserString(SourceKeyUserString, layer.SourceKey);
        baseAttrs.SetUserString(OriginUserString, layer.Origin);
        baseAttrs.SetUserString(StampUserString, stamp);

        var meshes = 0;
        for (var i = 0; i < layer.Meshes.Count; i++)
        {
            // Skipped entries still advance i, so ElementIdAt(i) stays lined up with Meshes.
            if (layer.Meshes[i] is not { } mesh || !mesh.IsValid) continue;
            if (identifiedOnly && layer.ElementIdAt(i) is null) continue;
            BimMeshShading.Sharpen(mesh);
            var attrs = baseAttrs;
            if (layer.ElementIdAt(i) is { } id)
            {
                // Duplicated before the id is set, so one mesh's id never leaks into baseAttrs for
                // the objects after it.
                attrs = baseAttrs.Duplicate();
                attrs.SetUserString(ElementIdUserString, id.ToString(CultureInfo.InvariantCulture));
            }
            // Counted only when Rhino returned a real object id.
            if (doc.Objects.AddMesh(mesh, attrs) != Guid.Empty) meshes++;
        }

        var curves = 0;
        // Curves carry no element id to match on, so a delta never writes them.
        if (identifiedOnly) return (meshes, curves);
        foreach (var curve in layer.Curves)
        {
            if (curve is not { } c || !c.IsValid) continue;
            if (doc.Objects.AddCurve(c, baseAttrs) != Guid.Empty) curves++;
        }

        return (meshes, curves);
    }

    /// <summary>
    /// Folds a session's settled result into the host model: removes the objects whose
    /// source element ids changed, scoped to the origins the scene carries, then writes
    /// the scene's meshes that carry an element id again: nothing else can be matched to its
    /// previous copy, so curves and id-less meshes wait for the next ingest. Everything touched is one undo record, so a single
    /// Ctrl+Z reverts the whole refinement.
    /// </summary>
    /// <param name="doc">The host model being refreshed.</param>
    /// <param name="scene">The session's settled scene.</param>
    /// <param name="removedIds">Source ids the host deleted.</param>
    /// <param name="readIds">Source ids re-read from the host.</param>
    /// <param name="ct">
    /// Cancels the read and the write between layers. The undo record is closed before
    /// this call returns, whether or not the work completes.
    /// </param>
    public static BimIngestResult ApplyDelta(
        RhinoDoc doc,
        BimScene scene,
        IReadOnlyCollection<long>? removedIds = null,
        IReadOnlyCollection<long>? readIds = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(scene);

        var ids = SettledIds(scene, removedIds, readIds);
        // When there are no ids, no undo record is opened and nothing is touched.
        if (ids.Count == 0)
            return BimIngestResult.Nothing("Nothing changed in the host model.");

        // A scene with no layers gives an empty list, and PlanDeletions then applies no origin
        // filter.
        var origins = scene.Layers.Select(static l => l.Origin).Distinct(StringComparer.Ordinal).ToList();

        var undo = doc.BeginUndoRecord("Follow Revit edit");
        try
        {
            // PlanDeletions builds its list before any Delete runs, so the object table is not
            // changed while Rows is still walking it.
            var doomed = PlanDeletions(Rows(doc, ct), ids, origins);
            var removed = 0;
            foreach (var id in doomed)
                if (doc.Objects.Delete(id, quiet: true)) removed++;

            var meshes = 0;
            var curves = 0;
            var layers = new List<string>();
            foreach (var layer in scene.Layers)
            {
                ct.ThrowIfCancellationRequested();
                var layerIndex = BimLayerTable.FindOrCreate(doc, layer.Name);
                if (layerIndex < 0) continue;

                var written = WriteLayer(doc, layer, scene.Stamp.ContentHash, layerIndex, identifiedOnly: true);
                meshes += written.Meshes;
                curves += written.Curves;

                var normalised = BimLayerTable.Normalise(layer.Name);
                if (!layers.Contains(normalised, StringComparer.Ordinal))
                    layers.Add(normalised);
            }

            return new BimIngestResult(layers, meshes, curves, removed, scene.Stamp, scene.Warnings);
        }
        finally
        {
            doc.EndUndoRecord(undo);
        }
    }

    /// <summary>
    /// Every element id already materialised in the model, regardless of origin.
    /// </summary>
    public static IReadOnlySet<long> IngestedElementIds(RhinoDoc doc, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(doc);

        // Ids are gathered across every origin; objects without a parseable id add nothing.
        var ids = new HashSet<long>();
        foreach (var row in Rows(doc, ct))
            if (row.ElementId is { } id)
                ids.Add(id);
        return ids;
    }

    /// <summary>
    /// Carrier rows for every object the materialiser stamped with a source element id.
    /// Rows without one are never candidates for element-identity application.
    /// A corrupt id skips that row only — one bad stamp must not cost the whole reconcile.
    /// </summary>
    private static IEnumerable<BimObjectRow> Rows(RhinoDoc doc, CancellationToken ct)
    {
        foreach (var rhino in doc.Objects)
        {
            ct.ThrowIfCancellationRequested();
            var text = rhino.Attributes.GetUserString(ElementIdUserString);
            // A missing user string fails the parse too, so unstamped objects never become rows.
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                continue;

            // SourceKey is the pre-identity spelling of origin.
            var origin = rhino.Attributes.GetUserString(OriginUserString);
            if (string.IsNullOrEmpty(origin))
                origin = rhino.Attributes.GetUserString(SourceKeyUserString);

            // With neither key present the origin is "", which only matches if "" is among the
            // given origins.
            yield return new BimObjectRow(rhino.Id, id, origin ?? "");
        }
    }

    /// <summary>
    /// The element ids an ApplyDelta folds in — the removed and re-read ids plus every
    /// id the scene still carries, since an occurrence the reading sends again needs
    /// its previous one gone first.
    /// </summary>
    public static IReadOnlyCollection<long> SettledIds(BimScene scene, IReadOnlyCollection<long>? removedIds = null, IReadOnlyCollection<long>? readIds = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // A union of the three sources, so duplicate ids count once.
        var ids = new HashSet<long>(removedIds ?? Array.Empty<long>());
        foreach (var id in readIds ?? Array.Empty<long>()) ids.Add(id);
        foreach (var layer in scene.Layers)
            foreach (var id in layer.ElementIds) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// Everything a refresh removes, as one pure function so the reconcile is testable
    /// without building a host model: drop occurrences of the changed element ids, and
    /// when origins are given drop only those that match.
    /// </summary>
    public static IReadOnlyList<Guid> PlanDeletions(
        IEnumerable<BimObjectRow> rows,
        IReadOnlyCollection<long> changedIds,
        IReadOnlyCollection<string>? origins = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(changedIds);

        var doomed = new List<Guid>();
        if (changedIds.Count == 0) return doomed;

        var changed = changedIds as HashSet<long> ?? new HashSet<long>(changedIds);
        // Null or empty origins mean no origin scoping at all.
        var scoped = origins is { Count: > 0 }
            ? new HashSet<string>(origins, StringComparer.Ordinal)
            : null;

        foreach (var (id, elementId, origin) in rows)
        {
            // Rows without an element id are never deleted here.
            if (elementId is not { } sourceId || !changed.Contains(sourceId)) continue;
            if (scoped != null && !scoped.Contains(origin ?? "")) continue;
            doomed.Add(id);
        }

        return doomed;
    }

    /// <summary>
    /// Removes objects this process may have put into the model earlier.
    /// Returns the count removed; reports nothing about objects it does not own.
    /// </summary>
    private static int RemovePreviousGeneration(RhinoDoc doc, BimScene scene, CancellationToken ct)
    {
        var ownedKeys = new HashSet<string>(scene.Layers.Select(static l => l.Origin), StringComparer.Ordinal);
        // A scene with no layers owns nothing, so nothing is removed.
        if (ownedKeys.Count == 0) return 0;

        var doomed = new List<Guid>();
        foreach (var rhino in doc.Objects)
        {
            ct.ThrowIfCancellationRequested();
            // SourceKey is the pre-origin spelling; treat it as the origin so an
            // older generation is still recognised and replaced.
            var origin = rhino.Attributes.GetUserString(OriginUserString);
            if (string.IsNullOrEmpty(origin)) origin = rhino.Attributes.GetUserString(SourceKeyUserString);
            // Objects with neither key are never removed.
            if (!string.IsNullOrEmpty(origin) && ownedKeys.Contains(origin))
                doomed.Add(rhino.Id);
        }

        // Deletion waits until the walk over doc.Objects is done.
        var removed = 0;
        foreach (var id in doomed)
            if (doc.Objects.Delete(id, quiet: true)) removed++;
        return removed;
    }

    /// <summary>
    /// Counts every object carrying a given source key, for the
    /// reporter to confirm what is on the canvas.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Census(RhinoDoc doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var rhino in doc.Objects)
        {
            // Counts by source key alone; origin is ignored.
            var key = rhino.Attributes.GetUserString(SourceKeyUserString);
            if (string.IsNullOrEmpty(key)) continue;
            counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        return counts;
    }

    /// <summary>
    /// True when every concept in the scene is already on the canvas under the same
    /// content generation, every expected ingested object is present, and none of them
    /// has been deleted. Returns the no-change result when so, else null.
    /// </summary>
    /// <remarks>
    /// The per-concept stamp check alone would report a model reduced to a couple of
    /// surviving objects as "already on the canvas" — those still carry the stamp. The
    /// expected-total check is what tells a complete generation from a gutted one.
    /// </remarks>
    private static BimIngestResult? AlreadyMaterialised(RhinoDoc doc, BimScene scene, CancellationToken ct)
    {
        // Without a stamp there is nothing to compare, so the model is always rewritten.
        if (scene.Stamp.IsNone) return null;

        // Map each concept's source key to its layer's normalised path.
        var conceptLayer = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var layer in scene.Layers)
        {
            // The first layer seen for a source key decides its expected layer.
            if (conceptLayer.ContainsKey(layer.SourceKey)) continue;
            conceptLayer[layer.SourceKey] = BimLayerTable.Normalise(layer.Name);
        }
        // An empty scene never counts as already on the canvas.
        if (conceptLayer.Count == 0) return null;

        // Resolve each layer once, then require every owned object
        // on its layer with the same stamp.
        var resolvedLayers = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var normalised in conceptLayer.Values)
            if (!resolvedLayers.ContainsKey(normalised))
                resolvedLayers[normalised] = doc.Layers.FindByFullPath(normalised, RhinoMath.UnsetIntIndex);

        // For example, layers with 3 meshes + 1 curve and 2 meshes expect 6 objects.
        var expectedTotal = scene.Layers.Sum(static l => l.Meshes.Count + l.Curves.Count);
        if (expectedTotal == 0) return null;

        var found = 0;
        foreach (var rhino in doc.Objects)
        {
            ct.ThrowIfCancellationRequested();
            var key = rhino.Attributes.GetUserString(SourceKeyUserString);
            if (string.IsNullOrEmpty(key)) continue;
            if (!conceptLayer.TryGetValue(key, out var normalised)) continue;
            // Any owned object on another layer, or on a layer that no longer exists, forces a
            // full rewrite.
            if (!resolvedLayers.TryGetValue(normalised, out var layerIndex) || layerIndex < 0 || rhino.Attributes.LayerIndex != layerIndex)
                return null;
            if (rhino.Attributes.GetUserString(StampUserString) != scene.Stamp.ContentHash)
                return null;
            found++;
        }

        // Every expected object must be present — a partially removed generation
        // with the stamp still on the survivors is not a complete materialisation.
        if (found != expectedTotal) return null;

        // Report nothing materialised this pass, with every expected object accounted for
        // as unchanged.
        return new BimIngestResult(conceptLayer.Values.Distinct(StringComparer.Ordinal).ToList(), 0, 0, 0, scene.Stamp, scene.Warnings)
        {
            ObjectsUnchanged = found,
        };
    }

    /// <summary>
    /// One materialised object: its document id, its source element id, and its origin.
    /// </summary>
    public readonly record struct BimObjectRow(
        Guid Id,
        long? ElementId,
        string Origin);

    public readonly record struct BimPurge(int Removed, IReadOnlyList<string> Layers);

    /// <summary>Removes everything this process owns — recognised by user text, not by layer — and reports nothing else.</summary>
    public static BimPurge RemoveAll(RhinoDoc doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        var doomed = new List<Guid>();
        var layers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rhino in doc.Objects)
        {
            // Ownership is the SourceKey user string alone, whatever the layer.
            if (string.IsNullOrEmpty(rhino.Attributes.GetUserString(SourceKeyUserString))) continue;
            doomed.Add(rhino.Id);

            var index = rhino.Attributes.LayerIndex;
            // An out-of-range layer index still gets the object removed; it just isn't reported.
            if (index >= 0 && index < doc.Layers.Count)
            {
                var path = doc.Layers[index]?.FullPath;
                if (!string.IsNullOrEmpty(path)) layers.Add(path);
            }
        }

        // When nothing is owned, no undo record is opened.
        if (doomed.Count == 0) return new BimPurge(0, Array.Empty<string>());

        var removed = 0;
        var undo = doc.BeginUndoRecord("Remove BIM ingest");
        try
        {
            foreach (var id in doomed)
                if (doc.Objects.Delete(id, quiet: true)) removed++;
        }
        finally
        {
            doc.EndUndoRecord(undo);
        }

        // Layers are left in place: they may now hold nothing, but they are harmless
        // and deleting one would silently discard anything the designer put there.
        return new BimPurge(removed, layers.ToList());
    }
}
