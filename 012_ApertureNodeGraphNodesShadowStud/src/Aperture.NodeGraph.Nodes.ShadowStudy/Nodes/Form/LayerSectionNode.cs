using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.DocObjects;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form
{
    /// <summary>
    /// Form section: per-layer shadow style controls.
    /// Existence / order / hierarchy are LIVE from the Rhino doc; the form
    /// stores ONLY per-layer styles + flags, keyed by full layer path (Name).
    /// Mirror = fresh base from doc ⋈ style overrides from the FormInput.
    /// </summary>
    [NodeComponent(Category = "ShadowStudy", Subcategory = "Form",
        Description = "Layer style configuration array, mirrored live from the Rhino layer table. Existence / order / hierarchy come from the document; the form stores only per-layer styles and flags, keyed by layer name. No GUIDs stored.")]
    public sealed class LayerSectionNode : IFormInputNode, IAlwaysDirtyNode, IDocEventFilterNode, IDocEventTriggeredNode
    {
        public string NodeTypeId => "shadow.form.layer-section";
        public string DisplayName => "Layer Section";

        public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
        {
            new PortDefinition("Visible", "Boolean", false, true, null, false, null),
            new PortDefinition("Enabled", "Boolean", false, true, null, false, null),
            // The doc palette, pushed here from the view.
            new PortDefinition("Palette", "Text", false, true, null, false, null),
            // The palette's change counter, routed here rather than read from the active doc.
            new PortDefinition("PaletteStamp", "Text", false, true, null, false, null),
            // The jurisdiction this study is set to, pushed from the view.
            new PortDefinition("Jurisdiction", "Text", false, true, null, false, null),
        };

        public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
        {
            new PortDefinition("Layers", "SsMassLayer", true, false, null, false, null),
            new PortDefinition("AnyAnalyzed", "Boolean", false, false, null, false, null),
            new PortDefinition("Records", "Text", false, false, null, false, null),
            new PortDefinition("Categories", "Text", false, false, null, false, null),
            new PortDefinition("fragment", "FormFragment", false, false, null, false, null),
        };

        public DocEventKinds DocTriggerEvents => DocEventKinds.LayerTable | DocEventKinds.Geometry;
        public int QuietMs => 400;

        public bool IsDocEventRelevant(in DocEventInfo info) =>
            info.Kind == DocEventKinds.LayerTable
            || info.ObjectTypeFlags == 0u
            || (info.ObjectTypeFlags & (uint)DisplayTypes) != 0u;

        // "" until the view has named one.
        string? _wantedFor;
        IReadOnlySet<string> _wanted = new HashSet<string>();
        long _wantedStamp = -1;
        SsJurisdictionPreset? _wantedPreset;

        // First jurisdiction value observed; a change after it is a move.
        string? _seenJurisdiction;

        // Object types that cast shadows.
        internal const ObjectType SolveTypes = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh
            | ObjectType.SubD | ObjectType.Extrusion;

        // Casters plus curves: the types the node reacts to and draws.
        internal const ObjectType DisplayTypes = SolveTypes | ObjectType.Curve;

        internal bool NoteJurisdiction(string jurisdiction)
        {
            var moved = _seenJurisdiction != null && !string.Equals(_seenJurisdiction, jurisdiction, StringComparison.Ordinal);
            _seenJurisdiction = jurisdiction;
            return moved && jurisdiction.Length > 0;
        }

        // DOC side: show the hidden layers the newly chosen jurisdiction has a category for.
        static bool AdoptJurisdiction(Rhino.RhinoDoc doc,
            IReadOnlySet<string> wanted, SsPalette palette)
        {
            if (SsCaptureScope.Active) return false;
            return ShowHiddenCasters(doc, wanted, SsCustomCategoryPhrases.For(palette));
        }

        /// <summary>
        /// The category this jurisdiction has for the layer, or null when it
        /// names none.
        /// </summary>
        internal static string? CategoryToRestore(
            string layerPath, IReadOnlySet<string> wanted,
            IReadOnlyList<SsCustomCategory>? custom = null)
        {
            if (wanted.Count == 0) return null;
            return SsLayerCategoryMatcher.Match(layerPath, wanted, custom);
        }

        /// <summary>
        /// Shows the hidden layers that belong in this jurisdiction's reading and
        /// logs each one, including those Rhino refuses to show. Reports whether
        /// anything was shown.
        /// </summary>
        static bool ShowHiddenCasters(
            Rhino.RhinoDoc doc, IReadOnlySet<string> wanted,
            IReadOnlyList<SsCustomCategory> custom)
        {
            if (wanted.Count == 0) return false;   // no preset yet: no adoption to refuse

            var forwarded = 0;
            foreach (var layer in doc.Layers)
            {
                if (layer is null || layer.IsDeleted || layer.IsVisible) continue;
                var category = CategoryToRestore(layer.FullPath, wanted, custom);
                if (category is null) continue;

                layer.IsVisible = true;
                if (layer.IsVisible)
                {
                    forwarded++;
                    DiagLog.Info($"[LayerAdopt] showed '{layer.FullPath}' — this jurisdiction has a word " +
                                 $"for it ({category}), so the study is about it");
                }
                else DiagLog.Info($"[LayerAdopt] '{layer.FullPath}' ({category}) — " +
                                  "Rhino refused to show it");
            }
            return forwarded > 0;
        }

        /// <summary>
        /// The category set the jurisdiction's preset names, cached per jurisdiction
        /// and palette stamp; empty when no jurisdiction is set or none is found.
        /// </summary>
        IReadOnlySet<string> WantedFor(string jurisdictionId)
        {
            if (string.Equals(_wantedFor, jurisdictionId, StringComparison.Ordinal)
                && _wantedStamp == SsPaletteStamp.Value) return _wanted;
            _wantedFor = jurisdictionId;
            _wantedStamp = SsPaletteStamp.Value;
            _wanted = new HashSet<string>();
            _wantedPreset = null;
            if (string.IsNullOrWhiteSpace(jurisdictionId)) return _wanted;
            try
            {
                // User presets first, then the bundled ones.
                var userRoot = SsUserPresetStore.DefaultUserPresetsRoot();
                var bundled = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
                SsJurisdictionPreset? found = null;
                if (userRoot is not null) found = SsJurisdictionPresetLoader.TryLoadPreset(userRoot, jurisdictionId).Preset;
                if (found is null && bundled is not null)
                    found = SsJurisdictionPresetLoader.TryLoadPreset(bundled, jurisdictionId).Preset;
                if (found is null) return _wanted;

                var palette = SsUserPresetStore.ResolvePalette(found.Palette ?? "generic");
                _wanted = SsPresetCategories.Wanted(found, palette);
                _wantedPreset = found;
            }
            catch (Exception ex)
            {
                DiagLog.Error($"[Layers] could not read categories for '{jurisdictionId}'", ex);
            }
            return _wanted;
        }

        /// <summary>
        /// What this jurisdiction's ruleset says it needs as layers, as
        /// <c>{key, label, colour}</c> rows sorted by label.
        /// </summary>
        string DeclarableCategoriesJson(string jurisdictionId, SsPalette palette)
        {
            var wanted = WantedFor(jurisdictionId);
            if (wanted.Count == 0) return "[]";

            var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
            var colour = new Dictionary<string, string>(StringComparer.Ordinal);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cat in palette?.Categories ?? new List<SsPaletteCategory>())
            {
                if (string.IsNullOrWhiteSpace(cat.Key)) continue;
                ids.Add(cat.Key);
                if (!string.IsNullOrWhiteSpace(cat.Label)) byKey[cat.Key] = cat.Label;
                if (cat.Hex() is { } hex) colour[cat.Key] = hex;
            }

            // Only the palette's own ids name a row.
            var cats = new List<Dictionary<string, object>>();
            foreach (var id in wanted)
            {
                if (!ids.Contains(id)) continue;
                cats.Add(new Dictionary<string, object>
                {
                    ["key"] = id,
                    ["label"] = byKey.TryGetValue(id, out var label) ? label : Readable(id),
                    ["colour"] = colour.TryGetValue(id, out var hex) ? hex : null!,
                });
            }
            cats.Sort((a, b) => string.Compare(
                (string)a["label"], (string)b["label"], StringComparison.OrdinalIgnoreCase));
            return JsonSerializer.Serialize(cats);
        }

        /// <summary>
        /// What a key reads as when there is no <c>label</c>: the BIM name for
        /// the role when one is known, the key itself otherwise.
        /// </summary>
        static string Readable(string key)
        {
            var expanded = BimLayerNaming.ForRole(key);
            return expanded is { Length: > 0 } ? expanded : key;
        }

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            var visible = ctx.Get<bool>("Visible", true);
            var enabled = ctx.Get<bool>("Enabled", true);
            var paletteId = ctx.Get<string>("Palette", "generic");
            var jurisdiction = ctx.Get<string>("Jurisdiction", "") ?? "";

            var json = ctx.GetFormValue<string>();

            List<LayerRecord> styleOverrides;
            if (!string.IsNullOrEmpty(json))
                styleOverrides = JsonSerializer.Deserialize<List<LayerRecord>>(json) ?? new();
            else
                styleOverrides = new();

            var palette = ResolvePalette(paletteId);

            var jurisdictionMoved = NoteJurisdiction(jurisdiction);

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            List<LayerRecord> merged;

            if (doc is null)
            {
                merged = styleOverrides;
            }
            else
            {
                ApplyPanelVisibility(doc, styleOverrides);
                var wanted = WantedFor(jurisdiction);

                if (jurisdictionMoved && AdoptJurisdiction(doc, wanted, palette))
                    _mirrorResult = null;

                var docStamp = SsDocChangeStamp.Value;
                var paletteKey = paletteId + "@" + SsPaletteStamp.Value;
                if (_mirrorResult is null
                    || _mirrorStamp != docStamp
                    || _mirrorDocSerial != doc.RuntimeSerialNumber
                    || _mirrorJson != json
                    || _mirrorJurisdiction != jurisdiction
                    || _mirrorPalette != paletteKey)
                {
                    _mirrorResult = MirrorFromDoc(doc, styleOverrides, wanted,
                        HiddenLayerNames(doc), palette, _wantedPreset);
                    _mirrorStamp = docStamp;
                    _mirrorDocSerial = doc.RuntimeSerialNumber;
                    _mirrorJson = json;
                    _mirrorJurisdiction = jurisdiction;
                    _mirrorPalette = paletteKey;
                }

                merged = _mirrorResult;
            }

            var order = ctx.Get<int>("Order", 0);

            // Same inputs + the same mirrored records → the standing result.
            var standing = TryReuseEmitted(merged, visible, enabled, order, paletteId);
            if (standing is not null) return standing;

            var masses = merged.Select(r => ToMassLayer(r, palette, HiddenLayerNames(doc))).ToList();

            SsGhostCullConduit.Instance.Set(masses.OfType<SsMassLayer>().ToList(), doc);

            NoteEmittedVisibility(merged);

            var recordsJson = JsonSerializer.Serialize(merged);

            var wire = new FormFragment(ctx.NodeId, NodeTypeId, "section",
                recordsJson,
                new Dictionary<string, object?>
                {
                    ["label"] = "Layers",
                    ["categories"] = PaletteOptions(),
                    ["palette"] = paletteId,
                    ["derived"] = DerivedClaims(merged, palette),
                },
                new Dictionary<string, object?>
                {
                    ["enabled"] = enabled,
                    ["visible"] = visible,
                    ["order"] = order,
                },
                Array.Empty<FormFragment>(),
                null,
                Array.Empty<FragmentAction>());
            return RememberEmitted(
                NodeResult.Ok(new Dictionary<string, object?>
                {
                    ["Layers"] = masses,
                    ["AnyAnalyzed"] = merged.Any(r => r.AnalyzeGeometric),
                    // The same records as text.
                    ["Records"] = recordsJson,
                    // What this jurisdiction's ruleset asked for, as palette rows.
                    ["Categories"] = DeclarableCategoriesJson(jurisdiction, palette),
                    ["fragment"] = wire,
                }), merged, visible, enabled, order, paletteId);
        }

        /// <summary>
        /// The standing result when nothing this Execute reads has changed since the
        /// result was last emitted; null when anything has, which runs the body.
        /// </summary>
        NodeResult? TryReuseEmitted(object layers, bool visible, bool enabled, int order, string palette)
        {
            if (_emitted is null || !ReferenceEquals(layers, _emitLayersRef)
                || visible != _emitVisible || enabled != _emitEnabled
                || order != _emitOrder || palette != _emitPalette
                || SsPaletteStamp.Value != _emitPaletteStamp) return null;
            return _emitted;
        }

        NodeResult RememberEmitted(NodeResult result, object layers,
            bool visible, bool enabled, int order, string palette)
        {
            _emitted = result;
            _emitLayersRef = layers;
            _emitVisible = visible;
            _emitEnabled = enabled;
            _emitOrder = order;
            _emitPalette = palette;
            _emitPaletteStamp = SsPaletteStamp.Value;
            return result;
        }

        // The result of the last Execute, and which gated inputs it was computed from.
        NodeResult? _emitted;
        object? _emitLayersRef;
        bool _emitVisible;
        bool _emitEnabled;
        int _emitOrder;
        string? _emitPalette;
        long _emitPaletteStamp = -1;

        string? _paletteId;
        long _paletteStamp = -1;
        SsPalette? _palette;
        List<object>? _paletteOptions;

        static string? _lastChainSignature;

        /// <summary>
        /// A layer's colour scaled toward black: the default stroke, edge and label colour
        /// for a layer with no stored record.
        /// </summary>
        internal static string Darken(Color c, double f = 0.5) =>
            $"#{(int)Math.Round(c.R * f):X2}{(int)Math.Round(c.G * f):X2}{(int)Math.Round(c.B * f):X2}";

        internal static object ToMassLayer(LayerRecord r, SsPalette palette,
            IReadOnlyCollection<string>? hiddenLayers = null)
        {
            // A layer hidden in the document keeps its styles but neither receives nor casts.
            if (hiddenLayers is { Count: > 0 } && !string.IsNullOrEmpty(r.Name) && hiddenLayers.Contains(r.Name))
                return new SsMassLayer(r.Name, r.ShadowFill, r.ShadowOpacity,
                    r.ShadowStroke, r.ShadowStrokeWeight, r.MassFill, r.MassStroke,
                    r.MassStrokeWeight, false, r.ShadowStrokeOpacity, r.AreaLabelColor,
                    false, false, false, r.Ghost, r.Cutaway,
                    r.MassEdgeColor, r.MassEdgeWeight,
                    r.PreviewObject, r.PreviewShadow,
                    r.CurveWeight, r.CurveColor, r.CurveDash, r.CurveDashMm,
                    r.CurveGapMm, r.Category);

            // A fully transparent mass stroke falls back to black.
            var massStroke = r.MassStroke == "#00000000" ? "#000000" : r.MassStroke;

            // The category's palette claims override the stored record's values.
            var claimed = SsPaletteApplier.ClaimsOf(palette, r.Category);
            var massFill   = SsCategoryStyle.Str(                 claimed, "massFill",   r.MassFill);
            var shadowFill = SsCategoryStyle.Str(                 claimed, "shadowFill", r.ShadowFill);
            var shadowStroke = SsCategoryStyle.Str(               claimed, "shadowStroke", r.ShadowStroke);
            var curveColor = SsCategoryStyle.Str(                 claimed, "curveColor", r.CurveColor);
            var areaLabel  = SsCategoryStyle.Str(              claimed, "areaLabelColor", r.AreaLabelColor);
            var fillAlpha  = SsCategoryRoles.GhostFillOpacity(claimed, r.Ghost,
                                 SsCategoryStyle.Int(claimed, "shadowOpacity", r.ShadowOpacity));
            var strokeW    = SsCategoryStyle.Int(                 claimed, "shadowStrokeWeight", r.ShadowStrokeWeight);
            var strokeA    = SsCategoryStyle.Int(                 claimed, "shadowStrokeOpacity", r.ShadowStrokeOpacity);
            var curveW     = SsCategoryStyle.Int(                 claimed, "curveWeight", r.CurveWeight);
            var dash       = SsCategoryStyle.Str(                 claimed, "curveDash", r.CurveDash);
            var dashMm     = SsCategoryStyle.Dbl(              claimed, "curveDashMm", r.CurveDashMm);
            var gapMm      = SsCategoryStyle.Dbl(              claimed, "curveGapMm", r.CurveGapMm);
            var caster     = SsCategoryStyle.Bool(                claimed, "caster",   r.Caster);
            var ghost      = SsCategoryStyle.Bool(                claimed, "ghost",    r.Ghost);
            var cutaway    = ghost || SsCategoryStyle.Bool(       claimed, "cutaway",  r.Cutaway);
            var receives   = SsCategoryStyle.Bool(    claimed, "receivesShadow", r.ReceivesShadow);
            var previewOutlines = claimed.ContainsKey("previewOutlines")
                ? SsCategoryStyle.Bool(               claimed, "previewOutlines", r.PreviewObject) : true;
            var previewShadow   = claimed.ContainsKey("previewShadow")
                ? SsCategoryStyle.Bool(               claimed, "previewShadow",   r.PreviewShadow) : true;
            bool occludes = claimed.ContainsKey("occludes") ? SsCategoryStyle.Bool(                 claimed, "occludes", true) : r.Occludes ?? true;
            var massEdge   = SsCategoryStyle.Str(                 claimed, "massEdgeColor", r.MassEdgeColor);
            var massEdgeW  = SsCategoryStyle.Int(                 claimed, "massEdgeWeight", r.MassEdgeWeight);

            // No edge of its own: the mass stroke stands in for it.
            if (massEdgeW <= 0 && r.MassStrokeWeight > 0)
            {
                massEdge = massStroke;
                massEdgeW = r.MassStrokeWeight;
            }

            return new SsMassLayer(
                r.Name, shadowFill, fillAlpha, shadowStroke, strokeW,
                massFill, massStroke, r.MassStrokeWeight,
                !cutaway && receives,
                strokeA, areaLabel,
                // A ghost is never analysed as a caster.
                !ghost && caster && r.AnalyzeGeometric,
                caster,
                receives || caster || occludes,
                ghost,
                // A ghost is painted as its fill, so it is not also a cutaway.
                cutaway && !ghost,
                massEdge, massEdgeW,
                previewOutlines, previewShadow,
                curveW, curveColor, dash,
                dashMm, gapMm,
                r.Category);
        }

        // Doc → form ground truth: one record per document layer in panel order,
        // the stored record for it when there is one, fresh defaults otherwise.
        static List<LayerRecord> MirrorFromDoc(RhinoDoc doc, List<LayerRecord> stored,
            IReadOnlySet<string> wanted, IReadOnlyCollection<string>? hiddenLayers = null,
            SsPalette? palette = null, SsJurisdictionPreset? preset = null)
        {
            static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

            // Stored records are matched by layer id first, then by full path.
            var byId = new Dictionary<string, LayerRecord>();
            var byName = new Dictionary<string, LayerRecord>();

            LayerRecord? TakeStored(Layer layer)
            {
                var id = layer.Id.ToString();
                if (byId.TryGetValue(id, out var record))
                {
                    byId.Remove(id);
                    byName.Remove(record.Name ?? string.Empty);
                    return record;
                }

                if (byName.TryGetValue(layer.FullPath, out var onName))
                {
                    byName.Remove(layer.FullPath);
                    if (!string.IsNullOrEmpty(onName.Id)) byId.Remove(onName.Id);
                    return onName;
                }

                return null;
            }

            foreach (var r in stored)
            {
                if (!string.IsNullOrEmpty(r.Id) && !byId.ContainsKey(r.Id))
                    byId[r.Id] = r;

                // Duplicates: the first record with a name wins.
                if (!string.IsNullOrEmpty(r.Name) && !byName.ContainsKey(r.Name))
                    byName[r.Name] = r;
            }

            var counts = new Dictionary<int, int>();
            var curveCounts = new Dictionary<int, int>();

            // Hidden objects are counted too.
            var objectSettings = new ObjectEnumeratorSettings
            {
                HiddenObjects = true,
                IncludeLights = false,
                IncludeGrips = false
            };
            foreach (var rhinoObject in doc.Objects.GetObjectList(objectSettings))
            {
                var layerIndex = rhinoObject.Attributes.LayerIndex;

                if ((rhinoObject.ObjectType & ObjectType.Curve) != 0)
                {
                    curveCounts[layerIndex] = curveCounts.TryGetValue(layerIndex, out var c1) ? c1 + 1 : 1;
                }
                else if ((rhinoObject.ObjectType & SolveTypes) != 0)
                {
                    counts[layerIndex] = counts.TryGetValue(layerIndex, out var c0) ? c0 + 1 : 1;
                }
            }

            var result = new List<LayerRecord>();

            // Document panel order, not the form's remembered one.
            foreach (var (layer, depth) in SsLayerOrder.InPanelOrder(doc))
            {
                var match = TakeStored(layer);

                if (match is not null)
                {
                    match.Id = layer.Id.ToString();
                    match.Name = layer.FullPath;
                    match.Depth = depth;

                    match.ObjectCount = counts.TryGetValue(layer.Index, out var c) ? c : 0;
                    match.CurveCount = curveCounts.TryGetValue(layer.Index, out var cc) ? cc : 0;
                    match.Visible = layer.IsVisible;
                    match.Drawn = hiddenLayers == null || !hiddenLayers.Contains(layer.FullPath);

                    // A ghost flag on a layer that doesn't cast is dropped.
                    if (match.Ghost && !CastsWith(match, palette)) match.Ghost = false;
                    // A ghost is neither analysed nor receives shadow.
                    if (match.Ghost) { match.AnalyzeGeometric = false; match.ReceivesShadow = false; }

                    // An analysed layer is made a caster.
                    if (match.AnalyzeGeometric && !CastsWith(match, palette)) match.Caster = true;

                    result.Add(match);
                }
                else
                {
                    var fill = Hex(layer.Color);
                    result.Add(new LayerRecord
                    {
                        Id = layer.Id.ToString(),
                        Name = layer.FullPath,
                        CastingAuto = true,
                        AnalyzeAuto = true,
                        ShadowFill = "#000000",
                        ShadowOpacity = 50,
                        ShadowStroke = Darken(layer.Color),
                        ShadowStrokeWeight = 0,
                        ShadowStrokeOpacity = 100,
                        MassFill = fill,
                        MassStroke = Darken(layer.Color),
                        MassStrokeWeight = 0,
                        MassEdgeColor = Darken(layer.Color),
                        MassEdgeWeight = 0,
                        CurveWeight = 1,
                        AreaLabelColor = Darken(layer.Color),
                        ReceivesShadow = true,
                        Depth = depth,
                        ObjectCount = counts.TryGetValue(layer.Index, out var c) ? c : 0,
                        CurveCount = curveCounts.TryGetValue(layer.Index, out var cc) ? cc : 0,
                        Visible = layer.IsVisible,
                        Drawn = hiddenLayers == null || !hiddenLayers.Contains(layer.FullPath)
                    });
                }
            }

            SsLayerCategoryFill.Apply(result, wanted,
                SsCustomCategoryPhrases.For(palette));
            SsBimCategoryFill.ForDocument(doc, result, wanted);
            SsCategoryRoles.Apply(result, palette);
            SsAnalysisDefault.Apply(result, preset);
            var grouped = InCasterOrder(result, palette);

            _HoldPreviewIfChainMoved(grouped, palette);
            return grouped;
        }

        /// <summary>
        /// Layers that cast (or are analysed) and are drawn come first, everything
        /// else after. Among the casters, ranked layers keep their stored rank
        /// order and unranked ones fill in around them; the ranks are then
        /// renumbered to the resulting positions.
        /// </summary>
        internal static List<LayerRecord> InCasterOrder(List<LayerRecord> panelOrder,
            SsPalette? palette = null)
        {
            var good = new List<LayerRecord>();
            var rest = new List<LayerRecord>();
            foreach (var r  in panelOrder)
                if ((CastsWith(r, palette) && r.ObjectCount > 0 || r.AnalyzeGeometric) && r.Drawn) good.Add(r);
                else                             rest.Add(r);

            var casters = new List<LayerRecord>();
            foreach (var r in good) if (r.CasterRank >= 0) casters.Add(r);
            casters.Sort((a, b) => a.CasterRank.CompareTo(b.CasterRank));
            var result = new List<LayerRecord>(good.Count);
            int i = 0, casterSeen = 0;
            foreach (var r  in good)
            {
                if (r.CasterRank >= 0) { casterSeen++; continue; }
                while (i < casters.Count && i < casterSeen) result.Add(casters[i++]);
                result.Add(r);
            }
            while (i < casters.Count) result.Add(casters[i++]);

            for (int k = 0; k < result.Count; k++) result[k].CasterRank = k;
            result.AddRange(rest);
            return result;
        }

        /// <summary>
        /// Is this layer a casting class? The category's palette claim decides,
        /// falling back to the record's own Caster flag.
        /// </summary>
        internal static bool CastsWith(LayerRecord r, SsPalette? palette) =>
            SsCategoryStyle.Bool(SsPaletteApplier.ClaimsOf(palette, r.Category), "caster", r.Caster);

        /// <summary>
        /// When the caster chain changes order, clears the stale live shadow and
        /// holds the preview for one beat.
        /// </summary>
        static void _HoldPreviewIfChainMoved(List<LayerRecord> chain, SsPalette? palette)
        {
            var sb = new StringBuilder();
            foreach (var r  in chain)
                if (CastsWith(r, palette) || r.AnalyzeGeometric) sb.Append(r.Name).Append('\0');
            var signature = sb.ToString();

            var before = _lastChainSignature;
            _lastChainSignature = signature;
            // An unknown earlier chain is not a move.
            if (before is null or { Length: 0 } || before == signature) return;

            DiagLog.Info($"[LayerOrder] caster chain moved: [{before.Replace('\0', '>').TrimEnd('>')}] -> " +
                         $"[{signature.Replace('\0', '>').TrimEnd('>')}]");
            SsLivePreviewConduits.ClearStaleShadow();
            SsPreviewHold.Hold("caster chain reordered");
        }

        /// <summary>Memoises the palette per id and palette stamp.</summary>
        SsPalette ResolvePalette(string paletteId)
        {
            if (_paletteId == paletteId && _paletteStamp == SsPaletteStamp.Value) return _palette!;
            _paletteId   = paletteId;
            _paletteStamp = SsPaletteStamp.Value;
            _palette     = null;
            _paletteOptions = null;

            _palette = SsUserPresetStore.ResolvePalette(paletteId);
            return _palette;
        }

        List<object> PaletteOptions()
        {
            if (_paletteOptions != null) return _paletteOptions;
            _paletteOptions = _palette is null ? new List<object>() : _palette.Categories.Select(c => (object)new Dictionary<string, object?>
            {
                ["key"] = c.Key,
                ["label"] = c.Label,
                ["hex"] = c.Hex(),
                ["render"] = c.Render,
            }).ToList();
            return _paletteOptions;
        }

        internal static Dictionary<string, object> DerivedClaimsForTests(
            IEnumerable<LayerRecord> records, SsPalette? palette) => DerivedClaims(records, palette);

        static Dictionary<string, object> DerivedClaims(IEnumerable<LayerRecord> records, SsPalette? palette)
        {
            var claims = new Dictionary<string, object>(StringComparer.Ordinal);
            if (palette is null) return claims;
            foreach (var r in records)
            {
                if (r is null || string.IsNullOrEmpty(r.Name) || string.IsNullOrEmpty(r.Category)) continue;
                var values = SsPaletteApplier.ClaimsOf(palette, r.Category);
                if (values.Count == 0) continue;
                claims[r.Name!] = new Dictionary<string, object>(values, StringComparer.Ordinal);
            }
            return claims;
        }

        // Full paths of layers hidden in the document, directly or through a parent.
        HashSet<string> _hiddenLayers = new(StringComparer.Ordinal);

        // The visibility each layer had in the last emitted records.
        readonly Dictionary<string, bool> _emittedVisible = new(StringComparer.Ordinal);

        /// <summary>
        /// The full paths of layers that are hidden themselves or under a hidden
        /// parent. During a capture, or without a document, the last set stands.
        /// </summary>
        HashSet<string> HiddenLayerNames(RhinoDoc? doc)
        {
            if (doc is null || SsCaptureScope.Active) return _hiddenLayers;
            var hidden = new HashSet<string>(StringComparer.Ordinal);
            foreach (var layer in doc.Layers)
            {
                if (layer.IsDeleted) continue;
                for (var at = layer; at is not null;
                     at = at.ParentLayerId == Guid.Empty ? null : doc.Layers.FindId(at.ParentLayerId))
                {
                    if (!at.IsVisible)
                    {
                        hidden.Add(layer.FullPath);
                        break;
                    }
                }
            }
            return _hiddenLayers = hidden;
        }

        // Applies the panel's visibility bulbs that changed since the last emit to the document.
        void ApplyPanelVisibility(Rhino.RhinoDoc doc, List<LayerRecord> stored)
        {
            if (doc is null || SsCaptureScope.Active || _emittedVisible.Count == 0) return;
            foreach (var r in stored)
            {
                if (r is null || string.IsNullOrEmpty(r.Name) ||
                    !_emittedVisible.TryGetValue(r.Name!, out var was) || r.Visible == was) continue;

                var at = doc.Layers.FindByFullPath(r.Name!, -1);
                if (at < 0)
                {
                    DiagLog.Info($"[LayerVis] no layer named '{r.Name}' — bulb ignored");
                    continue;
                }

                // Rhino can refuse (the current layer), so the write is checked.
                var layer = doc.Layers[at];
                if (layer.IsVisible == r.Visible) { _emittedVisible[r.Name!] = r.Visible; continue; }
                layer.IsVisible = r.Visible;
                var took = layer.IsVisible == r.Visible;
                DiagLog.Info($"[LayerVis] '{r.Name}' {was} -> {r.Visible} took={took}"
                             + (took ? "" : " (Rhino refused — current layer?)"));
                if (took) _emittedVisible[r.Name!] = r.Visible;
            }
        }

        void NoteEmittedVisibility(IEnumerable<LayerRecord> layers)
        {
            foreach (var r in layers)
                if (r is not null && !string.IsNullOrEmpty(r.Name)) _emittedVisible[r.Name!] = r.Visible;
        }

        /// <summary>
        /// The whole-doc signature: layer path, colour, depth and visibility in panel
        /// order, the layers holding drawable objects, and the visible object count
        /// per layer. Cached on the document change stamp and document.
        /// </summary>
        public string ComputeDocSignature(object? docObj)
        {
            if (docObj is not RhinoDoc doc) return string.Empty;
            var stamp = SsDocChangeStamp.Value;
            if (_sigValue != null && _sigStamp == stamp && _sigSerial == doc.RuntimeSerialNumber) return _sigValue;
            // During a capture the last signature stands.
            if (SsCaptureScope.Active && _sigValue != null) return _sigValue;

            StringBuilder sb = new(512);
            foreach (var (layer, depth) in SsLayerOrder.InPanelOrder(doc))
            {
                sb.Append(layer.FullPath).Append('|').Append(layer.Color.ToArgb())
                  .Append('|').Append(depth)
                  .Append('|').Append(layer.IsVisible ? '1' : '0').Append(';');
            }

            sb.Append("//");
            var masses = new HashSet<int>();

            var sigSettings = new ObjectEnumeratorSettings
            {
                HiddenObjects = true,
                IncludeLights = false,
                IncludeGrips = false
            };
            var objectCounts = new Dictionary<int, int>();
            foreach (var rhinoObject in doc.Objects.GetObjectList(sigSettings))
            {
                if ((rhinoObject.ObjectType & DisplayTypes) == 0) continue;
                var layerIndex = rhinoObject.Attributes.LayerIndex;
                masses.Add(layerIndex);
                if (rhinoObject.Attributes.Visible)
                    objectCounts[layerIndex] = objectCounts.TryGetValue(layerIndex, out var count) ? count + 1 : 1;
            }

            foreach (var index in masses.OrderBy(i => i)) sb.Append(index).Append(',');

            // Object counts, not just which layers hold objects.
            sb.Append("//");
            foreach (var kv in objectCounts.OrderBy(kv => kv.Key)) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(',');

            _sigValue = sb.ToString();
            _sigStamp = stamp;
            _sigSerial = doc.RuntimeSerialNumber;
            return _sigValue;
        }

        long _sigStamp = -1;
        string? _sigValue;
        uint _sigSerial;

        // The last mirror and the inputs it was computed from.
        List<LayerRecord>? _mirrorResult;
        string? _mirrorPalette;
        long _mirrorStamp = -1;
        uint _mirrorDocSerial;
        string? _mirrorJurisdiction;
        string? _mirrorJson;

        public LayerSectionNode() { }

        bool IDocEventFilterNode.IsDocEventRelevant(in DocEventInfo info) => IsDocEventRelevant(in info);
    }
}
