using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Aperture.Bim;
using Aperture.Core;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;
using Aperture.NodeGraph.Shell;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

#pragma warning disable SA1600, SA1649

/// <summary>
/// A capture's tag layout, and a live preview of it drawn over the viewport.
/// <para>
/// The node captures the model once, paints the tags with the same renderer the export uses, and
/// overlays the result on the live viewport.
/// </para>
/// </summary>
[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Form",
    Description = "Capture tag composer — text, date, legend, scale bar and north arrow.")]
public sealed partial class CaptureTagsSectionNode : IDerivedFormValue, IFormInputNode, IFormActionHandler
{
    /// <summary>
    /// Relative tolerance for calling a scale standard. For example, a nearest 1:2500 accepts
    /// ratios within ±12.5.
    /// </summary>
    private const double ScaleTolerance = 0.005;

    /// <summary>
    /// Steps the engineering ladder can print. Each one must appear in a mandated ladder, or the
    /// bar may break it.
    /// </summary>
    private static readonly double[] EngineeringOnlySteps = { 25, 50, 250, 500 };

    /// <summary>
    /// Used both for the dialog filter and as the list of accepted picks.
    /// </summary>
    private static readonly string[] ImageExtensions =
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff",
    };

    private string? _lastNodeId;
    private SsTagLayout? _lastLayout;

    /// <summary>
    /// The inputs of the most recent run, kept for the preview and the viewport push. Nullable
    /// because the graph may never have run.
    /// </summary>
    private SsBakedStack? _lastStack;

    private OutputSettings? _lastSettings;

    private SsLocation? _lastLocation;

    private SsJurisdictionPreset? _lastPreset;

    /// <summary>
    /// Set to now so that a preview or push before any run still has a time.
    /// </summary>
    private DateTime _lastDateTime = DateTime.Now;
    private SsExportFrame? _lastFrame;

    public string NodeTypeId => "shadow.form.capture-tags-section";
    public string DisplayName => "Capture Tags Section";

    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new("Stack", "SsBakedStack"),
        new("Settings", "OutputSettings"),
        new("Location", "SsLocation"),
        new("Jurisdiction", "Text"),
        new("InUse", "Boolean"),
        new("DateTime", "String"),
        new("Visible", "Boolean"),
        new("Enabled", "Boolean"),
    ];

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new("fragment", "FormFragment"),
        new("Layout", "Text"),
        new("Frame", "Text"),
        new("Summary", "Text"),
    ];

    private static SsTagLayout? ArgLayout(JsonElement? args)
    {
        // Missing args, a non-object, or no "layout" key all give null, so the caller falls back
        // to the default layout.
        if (args is not { ValueKind: JsonValueKind.Object } a || !a.TryGetProperty("layout", out JsonElement l))
        {
            return null;
        }

        // The layout may arrive as a JSON string or as an inline object.
        return SsTagLayout.Parse(l.ValueKind == JsonValueKind.String ? l.GetString() : l.GetRawText());
    }

    private static int ArgInt(JsonElement? args, string name, int fallback)
    {
        if (args is not { ValueKind: JsonValueKind.Object } a || !a.TryGetProperty(name, out JsonElement v))
        {
            return fallback;
        }

        // Numeric strings are accepted. A non-integer number such as 1.5 fails TryGetInt32 and
        // yields the fallback.
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt32(out int n) ? n : fallback,
            JsonValueKind.String => int.TryParse(v.GetString(), out int s) ? s : fallback,
            _ => fallback,
        };
    }

    private static SsExportFrame? ReadFrame(string? formValue)
    {
        // An empty form value means there is no stored frame, not an error.
        if (string.IsNullOrWhiteSpace(formValue))
        {
            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(formValue);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("frame", out JsonElement frameEl))
            {
                return null;
            }

            return SsExportFrame.Parse(frameEl.GetRawText());
        }
        catch
        {
            // Unparsable text counts as "no frame" rather than failing the run.
            return null;
        }
    }

    private static SsTagLayout ReadLayout(string? formValue)
    {
        if (string.IsNullOrWhiteSpace(formValue))
        {
            return Default();
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(formValue);
            // Accepts either the wrapped payload with a "layout" key or bare layout JSON.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("layout", out JsonElement layoutEl))
            {
                return SsTagLayout.Parse(layoutEl.GetRawText());
            }

            return SsTagLayout.Parse(formValue);
        }
        catch
        {
            // Anything unreadable falls back to the empty default layout, so Execute always has a
            // layout.
            return Default();
        }
    }

    /// <inheritdoc />
    public object? ReduceToInput(object? liveValue)
    {
        string? text = liveValue switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
            _ => null,
        };
        // Empty text gives no input to reduce.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // The layout and, when present, the frame are carried over.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            // A root that is not an object makes TryGetProperty throw, and the catch below turns
            // that into null.
            if (!doc.RootElement.TryGetProperty("layout", out JsonElement layoutEl))
            {
                return null;
            }

            SsExportFrame? frame = null;
            if (doc.RootElement.TryGetProperty("frame", out JsonElement frameEl))
            {
                frame = SsExportFrame.Parse(frameEl.GetRawText());
            }

            // Only the layout and frame survive. Render size, scene, notes and the other display
            // fields are rebuilt on every run.
            return JsonSerializer.Serialize(
                new
                {
                    layout = JsonSerializer.Deserialize<SsTagLayout>(
                        layoutEl.GetRawText(),
                        SsTagJson.Options),
                    frame,
                },
                SsTagJson.Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The preset named by a seed, read from disk once and kept until the name changes.
    /// <para>
    /// Resolving a preset from configuration is an I/O and a JSON parse per evaluation, and the
    /// graph may be re-evaluated often.
    /// </para>
    /// </summary>
    private SsJurisdictionPreset? ResolvePreset(string id)
    {
        // The cache is keyed on the id alone, so a failed or missing load stays null until the id
        // changes.
        if (_presetId == id)
        {
            return _preset;
        }

        // The id is recorded before loading, so an empty id or a missing presets root is cached
        // too.
        _presetId = id;
        _preset = null;
        if (!string.IsNullOrWhiteSpace(id))
        {
            string? root = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
            if (root is not null)
            {
                _preset = SsJurisdictionPresetLoader.TryLoadPreset(root, id).Preset;
            }
        }

        return _preset;
    }

    private string? _presetId;
    private SsJurisdictionPreset? _preset;

    /// <summary>
    /// Deliverable gaps in the seeded tags, each a sentence a reader can act on.
    /// <para>
    /// Returns nothing without a mandate, or when the layout has nothing to draw. Each note carries
    /// the fix, not just the complaint.
    /// </para>
    /// </summary>
    internal static List<SsTagNote> DeliverableNotes(
        SsTagLayout layout,
        SsJurisdictionPreset? preset,
        bool hasBar,
        double? ratio,
        int? nearest)
    {
        var notes = new List<SsTagNote>();
        // An empty layout gets no deliverable notes at all.
        if (!layout.HasWork)
        {
            return notes;
        }

        if (preset?.Deliverable is not { } deliverable)
        {
            return notes;
        }

        // Fallback subject for the sentences when the preset has no name.
        string who = string.IsNullOrWhiteSpace(preset!.Name) ? "This jurisdiction" : preset.Name!;

        // A deliverable that names its scale bar steps is checked against them: the engineering
        // ladder can print steps the deliverable does not name.
        IReadOnlyList<double>? mandated = SsDeliverableValidator.ScaleBarIncrementsM(deliverable);
        if (mandated is not null)
        {
            // The wording a deliverable uses for ITS ladder, reused when the rule is broken rather
            // than re-printed here.
            string ladderWording = string.Join(", ", mandated) + " m";
            // A missing bar is reported instead of a ladder mismatch, never together with it.
            if (!hasBar)
            {
                notes.Add(new SsTagNote(
                    "No bar scale",
                    who + " asks for a bar scale on every sheet, labelled in " +
                    ladderWording + "."));
            }
            else if (UsesEngineeringLadder(layout) && LadderCanBreach(mandated))
            {
                notes.Add(new SsTagNote(
                    "Bar is not on the " + who + " ladder",
                    $"The 1/2/5 ladder can print 50 m. {who} names {ladderWording}."));
            }
        }

        // Needs a bar plus both a positive ratio and a positive standard scale. Otherwise there is
        // nothing to compare.
        if (hasBar && ratio is > 0 && nearest is > 0)
        {
            bool standard = Math.Abs((double)ratio - (double)nearest) <= (double)nearest * ScaleTolerance;
            // A note is added only when the check reports Compliant as false.
            if (SsDeliverableValidator.CheckStandardMetricScale(deliverable, standard).Compliant == false)
            {
                notes.Add(new SsTagNote(
                    $"1:{ratio!.Value:0} is not a standard scale",
                    "Pick one under Scale for a " + who + " submission."));
            }
        }

        if (SsDeliverableValidator.CheckNorthArrow(deliverable, layout.HasKind("north")).Compliant == false)
        {
            notes.Add(new SsTagNote(
                "No north arrow",
                $"{who} requires a north arrow on the diagram."));
        }

        return notes;
    }

    /// <summary>
    /// True when any engineering step is absent from the mandated list, compared within 1e-9. For
    /// example, a mandate of {10, 20, 100} lacks 25, so this returns true.
    /// </summary>
    private static bool LadderCanBreach(IReadOnlyList<double> mandated) =>
        EngineeringOnlySteps.Any(step => !mandated.Any(m => Math.Abs(m - step) < 1e-9));

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        bool visible = ctx.Get("Visible", true);
        bool enabled = ctx.Get("Enabled", true);
        SsBakedStack? stack = ctx.Get<SsBakedStack?>("Stack", null);
        OutputSettings? settings = ctx.Get<OutputSettings?>("Settings", null);
        SsLocation? location = ctx.Get<SsLocation?>("Location", null);

        // With InUse off no preset is resolved, and deliverable notes are skipped entirely.
        SsJurisdictionPreset? preset = ctx.Get("InUse", true)
            ? ResolvePreset(ctx.Get("Jurisdiction", "") ?? "")
            : null;

        // An unparsable or empty date falls back to the current local time.
        if (!DateTime.TryParse(ctx.Get("DateTime", ""), null, DateTimeStyles.RoundtripKind, out DateTime observed))
        {
            observed = DateTime.Now;
        }

        // Kept for the viewport push: the panning redraw must re-derive the scale bar of the
        // currently-EDITED seed, and that seed exists only here.
        _lastStack = stack;
        _lastSettings = settings;
        _lastLocation = location;
        _lastPreset = preset;
        _lastDateTime = observed;
        _lastNodeId = ctx.NodeId;

        string? raw = ctx.GetFormValue<string>();
        SsTagLayout layout = ReadLayout(raw);
        // The frame may be adjusted so that a scale bar in the layout has a frame to measure
        // against.
        SsExportFrame frame = SsExportFrame.EnsureForScaleBar(ReadFrame(raw), layout);
        _lastFrame = frame;

        // Facts are measured with the frame enabled, while the stored and output frame keep the
        // user's flag.
        SsExportFrame previewFrame = frame.Copy();
        previewFrame.Enabled = true;

        // The facts are captured with the capture pipeline's own method, so placeholders resolve
        // to exactly what the export will print.
        SsTagFacts facts = SsTagFactsBuilder.Capture(
            RhinoDoc.ActiveDoc,
            stack?.Source,
            settings,
            observed,
            location,
            SsExportFrameMath.CaptureWorldWidth(
                RhinoDoc.ActiveDoc,
                previewFrame,
                settings?.Width ?? 0,
                settings?.Height ?? 0),
            1,
            1,
            previewFrame);
        // The layout is stored only after the facts capture succeeds. PushViewportPayload treats a
        // null layout as "never run".
        _lastLayout = layout;

        string payload = BuildPayloadJson(layout, frame, facts, settings, preset);

        var fragment = new FormFragment(
            ctx.NodeId,
            NodeTypeId,
            "section",
            payload,
            new Dictionary<string, object?> { ["label"] = "Image Tags" },
            new Dictionary<string, object?>
            {
                ["enabled"] = enabled,
                ["visible"] = visible,
                ["order"] = ctx.Get("Order", 0),
            },
            [],
            null,
            GetActions());

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["fragment"] = fragment,
            ["Layout"] = layout.ToJson(),
            ["Frame"] = frame.ToJson(),
            ["Summary"] = Summarise(layout),
        });
    }

    /// <summary>
    /// A stamp of the scene the facts describe: the clock, day or night, and the legend rows.
    /// </summary>
    /// <param name="facts">The capture metadata.</param>
    private static string SceneStamp(SsTagFacts facts)
    {
        var sb = new System.Text.StringBuilder();
        // The round-trip "O" format with the invariant culture keeps the stamp identical whatever
        // the machine culture.
        sb.Append(facts.WallClock.ToString("O", CultureInfo.InvariantCulture));
        sb.Append(facts.SunIsDown ? "|night" : "|day");
        foreach (SsTagLegendRow row in facts.LegendRows)
        {
            sb.Append('|');
            sb.Append(row.Key);
        }

        return sb.ToString();
    }

    /// <summary>
    /// No elements, so HasWork is presumably false and Summarise reports "Off". The mat is auto
    /// with a white background.
    /// </summary>
    internal static SsTagLayout Default() =>
        new()
        {
            Mat = new SsTagMat { Auto = true, Background = "white", PaddingPct = 1.2 },
            Elements = [],
        };

    /// <summary>The footer line, in words that do not need the form open to be understood.</summary>
    /// <param name="layout">The layout to summarise.</param>
    internal static string Summarise(SsTagLayout layout)
    {
        if (!layout.HasWork)
        {
            return "Off";
        }

        // Example result: "3 elements · top/bottom mat · white".
        var bits = new List<string>
        {
            layout.Elements.Count == 1 ? "1 element" : layout.Elements.Count + " elements",
        };

        // Band names lose their "mat-" prefix and are listed once each, in first-seen order.
        List<string> bands = layout.Elements
            .Select(e => SsTagSlot.BandOf(e.Slot))
            .Where(b => b is not null)
            .Select(b => b!.Replace("mat-", ""))
            .Distinct()
            .ToList();
        if (bands.Count > 0)
        {
            bits.Add(string.Join("/", bands) + " mat");
        }

        // A null background is reported as transparent.
        bits.Add((layout.Mat.Background ?? "transparent").ToLowerInvariant());
        return string.Join(" · ", bits);
    }

    /// <summary>
    /// The OS file dialog, on Rhino's UI thread, filtered to <see cref="ImageExtensions"/>.
    /// </summary>
    private static FormActionResult PickImage()
    {
        string? source = null;
        try
        {
            // Runs the dialog on Rhino's UI thread. A throw here is reported, not propagated.
            source = RhinoUi.Invoke(ShowImageDialog, "tag image picker");
        }
        catch (Exception x)
        {
            return FormActionResult.Fail("Could not open the file dialog: " + x.Message);
        }

        // A cancelled dialog is a success with empty feedback, so the form can tell cancelling
        // apart from failing.
        if (string.IsNullOrWhiteSpace(source))
        {
            return FormActionResult.Ok(feedback: "");
        }

        try
        {
            string uri = SsTagImage.Import(source!);
            // The feedback is "file name|data URI". Windows file names cannot contain '|', so the
            // first '|' separates the two.
            return FormActionResult.Ok(feedback: Path.GetFileName(source) + "|" + uri);
        }
        catch (Exception x)
        {
            return FormActionResult.Fail(
                "\"" + Path.GetFileName(source) + "\" could not be read as an image: " + x.Message);
        }
    }

    private static string? ShowImageDialog()
    {
        // For example, "Images|*.png;*.jpg;…", followed by an "All files" entry.
        var filter = "Images|*" + string.Join(";*", ImageExtensions);
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Choose an image",
            Filter = filter + "|All files|*.*",
            CheckFileExists = true,
        };
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
    }

    public IReadOnlyList<FragmentAction> GetActions() =>
    [
        new FragmentAction("preview", "Preview", "Renders the current tag layout with the real renderer."),
        new FragmentAction("shot", "Viewport", "Returns a picture of the viewport for the framing overlay."),
        new FragmentAction("frame-overlay", "Show frame", "Shows or hides the export frame in the Rhino viewport."),
        new FragmentAction("viewport-state", "Viewport state", "Reports the live viewport measurements, without capturing it."),
        new FragmentAction("viewport-watch", "Watch viewport", "Pushes fresh viewport measurements whenever the view changes."),
        new FragmentAction("pick-image", "Choose image", "Picks an image file and returns it, downscaled, as a data URI."),
    ];

    public FormActionResult ExecuteAction(string actionId, JsonElement? args, RhinoDoc? doc)
    {
        // Action ids are matched ordinally and case-sensitively. Any id other than those below and
        // "preview" is rejected.
        if (string.Equals(actionId, "shot", StringComparison.Ordinal))
        {
            return ViewportShot(doc, args);
        }

        if (string.Equals(actionId, "frame-overlay", StringComparison.Ordinal))
        {
            return FrameOverlay(doc, args);
        }

        if (string.Equals(actionId, "viewport-state", StringComparison.Ordinal))
        {
            return ViewportState(doc, args);
        }

        if (string.Equals(actionId, "viewport-watch", StringComparison.Ordinal))
        {
            return ViewportWatch(args);
        }

        if (string.Equals(actionId, "pick-image", StringComparison.Ordinal))
        {
            return PickImage();
        }

        if (!string.Equals(actionId, "preview", StringComparison.Ordinal))
        {
            return FormActionResult.Fail("Unknown action '" + actionId + "'.");
        }

        try
        {
            // Without a layout in the args, the preview draws the empty default layout.
            SsTagLayout layout = ArgLayout(args) ?? ReadLayout(null);

            // The frame rides along from the widget: the preview crops the same window the export
            // will, so what is drawn is what is written.
            SsExportFrame frame = SsExportFrame.EnsureForScaleBar(ArgFrame(args) ?? _lastFrame, layout);

            // The fidelity widening is applied first, then capped at 1600 px, so very small type
            // can still fall short. The shortfall below reports by how much.
            int width = Math.Clamp(FidelityWidth(ArgInt(args, "width", 480), layout), 160, 1600);
            // The seq is echoed in the feedback so the form can match this reply to the request
            // that asked for it.
            int seq = ArgInt(args, "seq", 0);
            bool refresh = ArgInt(args, "refresh", 0) != 0;

            using System.Drawing.Bitmap backdrop = Backdrop(frame, width, refresh, out int w, out int h);
            SsTagFacts facts = PreviewFacts(doc, frame, w);

            // The same planner the export runs, given the same facts, so the sidecar decision it
            // returns is the one the export takes.
            SsTagPlan? plan = SsTagPlanner.Build(layout, new[] { facts },
                Math.Max(1, _lastSettings?.Width ?? w), Math.Max(1, _lastSettings?.Height ?? h));
            // Only the legend decisions are carried into the preview-sized render, not the
            // render-sized plan itself.
            var sharedPlan = plan is null
                ? null
                : new SsTagPlan { LegendToSidecar = plan.LegendToSidecar, LegendUnion = plan.LegendUnion };
            SsTagResult tagged = SsTagRenderer.Render(backdrop, layout, facts, sharedPlan);
            try
            {
                using var png = new MemoryStream();
                tagged.Image.Save(png, System.Drawing.Imaging.ImageFormat.Png);

                string payload = JsonSerializer.Serialize(new
                {
                    uri = "data:image/png;base64," + Convert.ToBase64String(png.ToArray()),
                    placements = tagged.Placements
                        .Select(p => new { id = p.Id, x = p.X, y = p.Y, w = p.W, h = p.H }),
                    shortfall = FidelityShortfall(layout, h),
                }, SsTagJson.Options);

                return FormActionResult.Ok(feedback: seq + "|" + payload);
            }
            finally
            {
                // Only dispose an image the renderer itself created.
                if (tagged.Tagged)
                {
                    tagged.Image.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            return FormActionResult.Fail("Preview failed: " + ex.Message);
        }
    }

    private FormActionResult FrameOverlay(RhinoDoc? doc, JsonElement? args)
    {
        bool on = ArgInt(args, "on", 0) != 0;
        SsExportFrame? frame = ArgFrame(args);

        // Showing needs both "on" and a frame. Anything else clears the overlay.
        if (on && frame is not null)
        {
            frame.Enabled = true;
            // Without a prior run, the overlay assumes a 1920 × 1080 render.
            SsExportFrameConduit.Instance.Set(frame,
                _lastSettings?.Width ?? 1920,
                _lastSettings?.Height ?? 1080);
        }
        else
        {
            SsExportFrameConduit.Instance.Clear();
        }

        // A failed redraw does not fail the action. The conduit state is already set.
        try
        {
            (doc ?? RhinoDoc.ActiveDoc)?.Views.Redraw();
        }
        catch
        {
        }

        return FormActionResult.Ok();
    }

    /// <summary>
    /// The frame may arrive as a JSON string or as an inline object.
    /// </summary>
    private static SsExportFrame? ArgFrame(JsonElement? args) =>
        args is { ValueKind: JsonValueKind.Object } a && a.TryGetProperty("frame", out JsonElement f)
            ? SsExportFrame.Parse(f.ValueKind == JsonValueKind.String ? f.GetString() : f.GetRawText())
            : null;

    /// <summary>
    /// The facts for a preview of the given width, captured as the export captures them with the
    /// last run's inputs.
    /// </summary>
    private SsTagFacts PreviewFacts(RhinoDoc? doc, SsExportFrame? frame, int previewW)
    {
        RhinoDoc? d = doc ?? RhinoDoc.ActiveDoc;
        // With no frame given, an empty frame is measured instead.
        SsExportFrame f = (frame ?? new SsExportFrame()).Copy();

        SsTagFacts facts = SsTagFactsBuilder.Capture(
            d,
            _lastStack?.Source,
            _lastSettings,
            _lastDateTime,
            _lastLocation,
            SsExportFrameMath.CaptureWorldWidth(d, f, _lastSettings?.Width ?? 0, _lastSettings?.Height ?? 0),
            1,
            1,
            f);

        // The facts describe the full render; the preview is narrower, so each of its pixels
        // covers more ground.
        int renderWidth = _lastSettings?.Width ?? 0;
        // For example, 0.1 m/px at a 1920 px render becomes 0.4 m/px in a 480 px preview.
        if (facts.MetresPerPixel is > 0 && renderWidth > 0 && previewW > 0)
        {
            facts.MetresPerPixel = facts.MetresPerPixel.Value * renderWidth / previewW;
        }

        return facts;
    }

    /// <summary>
    /// Widens the preview raster when the layout contains type so small that an 8 px readable
    /// height is unreachable at the requested width. The smallest type size across the layout
    /// drives the widening.
    /// </summary>
    private int FidelityWidth(int requested, SsTagLayout layout)
    {
        // Sizes are fractions of the render's height, so one percentage serves the preview and the
        // larger final render; only the count of preview pixels the text crosses varies.
        double minPct = SmallestTypePct(layout);
        // Covers zero, negative and NaN sizes. With no usable size there is nothing to widen for.
        if (!(minPct > 0))
        {
            return requested;
        }

        int renderW = Math.Max(1, _lastSettings?.Width ?? 1920);
        int renderH = Math.Max(1, _lastSettings?.Height ?? 1080);
        // Width at which the smallest type reaches 8 px. For example, 0.5% at 1920 × 1080 gives
        // ⌈1600 × 1.78⌉ = 2845, which the caller then caps at 1600.
        int required = (int)Math.Ceiling(800d / minPct * renderW / renderH);
        return Math.Max(requested, required);
    }

    /// <summary>The smallest explicit type SIZE across every element and the stamp, as a fraction of its own height.</summary>
    /// <param name="layout">The layout to analyse.</param>
    private static double SmallestTypePct(SsTagLayout layout)
    {
        // Starts from the layout's base size. Only positive element sizes below it can lower the
        // result.
        double min = layout.Type.SizePct;
        foreach (SsTagElement el in layout.Elements)
        {
            double pct = layout.Type.Merge(el.Type).SizePct;
            if (pct > 0 && pct < min)
            {
                min = pct;
            }
        }

        return min;
    }

    /// <summary>How far the smallest type falls short of 8 px at the given height, as a fraction; 1 when it does not.</summary>
    /// <param name="layout">The layout to analyse.</param>
    /// <param name="renderH">The height of the render.</param>
    private static double FidelityShortfall(SsTagLayout layout, int renderH)
    {
        double pct = SmallestTypePct(layout);
        if (!(pct > 0) || renderH <= 0)
        {
            return 1;
        }

        double px = pct / 100d * renderH;
        // For example, 0.5% of 1080 px is 5.4 px, which gives 0.675.
        return px >= 8 ? 1d : px / 8;
    }

    private System.Drawing.Bitmap Backdrop(SsExportFrame? frame, int width, bool refresh, out int w, out int h)
    {
        int renderW = Math.Max(1, _lastSettings?.Width ?? 1920);
        int renderH = Math.Max(1, _lastSettings?.Height ?? 1080);
        w = width;
        // The render's aspect ratio applied to the preview width. For example, 480 px at 1920 ×
        // 1080 gives 270 px.
        h = Math.Max(1, (int)Math.Round(width * (double)renderH / renderW));

        System.Drawing.Bitmap? real = SsViewportShot.Crop(RhinoDoc.ActiveDoc, frame, renderW, renderH, w, refresh);
        if (real is not null)
        {
            // The crop's own height wins over the computed one, so callers must use the out
            // values, not the requested width.
            h = real.Height;
            return real;
        }

        return Neutral(w, h);
    }

    /// <summary>
    /// A plain grey gradient, for when there is no viewport to crop.
    /// </summary>
    /// <param name="w">The width of the image.</param>
    /// <param name="h">The height of the image.</param>
    private static System.Drawing.Bitmap Neutral(int w, int h)
    {
        // The caller owns and disposes the returned bitmap.
        var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(bmp);
        using var fill = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(0, 0, w, h),
            Color.FromArgb(255, 214, 216, 219),
            Color.FromArgb(255, 178, 182, 188),
            System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        g.FillRectangle(fill, 0, 0, w, h);
        return bmp;
    }

    /// <summary>
    /// A note when the scale frame needs more ground than the live view shows.
    /// </summary>
    /// <param name="frame">The export frame to test.</param>
    /// <param name="facts">The capture metadata.</param>
    internal static SsTagNote? ScaleMissNote(SsExportFrame? frame, SsTagFacts facts)
    {
        // Only a scale-mode frame can miss the view.
        if (frame is null || !frame.IsScaleMode)
        {
            return null;
        }

        if (SsExportFrameMath.ScaleFits(
                RhinoDoc.ActiveDoc,
                frame,
                facts.OutputWidth,
                facts.OutputHeight))
        {
            return null;
        }

        SsExportFrameRect? view = SsExportFrameMath.ViewportRect(
            RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport);

        // The view's width converted to metres, to set beside what the scale needs.
        double viewW = view is null
            ? 0
            : view.Value.Width * SsExportFrameMath.LinToM(RhinoDoc.ActiveDoc);

        return new SsTagNote(
            $"1:{frame.ScaleDenominator} needs {frame.ScaleWorldWidthM:0} m, " +
            $"view shows {viewW:0} m",
            "Zoom out, or choose a smaller scale.");
    }

    private static bool UsesEngineeringLadder(SsTagLayout layout)
    {
        foreach (SsTagElement el in layout.Elements)
        {
            // Any scalebar set to "engineering" in any letter case counts.
            if (el.Kind != "scalebar") continue;
            if (string.Equals(el.Scale?.Increments, "engineering", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The active viewport's key, name, projection and measurements.
    /// </summary>
    private static object ViewportInfo()
    {
        RhinoDoc? d = RhinoDoc.ActiveDoc;
        RhinoViewport? vp = d?.Views.ActiveView?.ActiveViewport;
        SsExportFrameRect? view = SsExportFrameMath.ViewportRect(vp);
        double linM = SsExportFrameMath.LinToM(d);
        return new
        {
            key = SsViewportShot.CurrentKey(d),
            name = vp?.Name ?? "",
            parallel = vp?.IsParallelProjection ?? false,
            viewW = view is null ? 0 : view.Value.Width / view.Value.Height,
            viewH = view is null ? 0 : view.Value.Width * linM,
        };
    }

    /// <summary>A picture of the viewport, tagged with the seq that asked for it.</summary>
    /// <param name="doc">The Rhino document to query (or null for the active).</param>
    /// <param name="args">The action arguments from the form.</param>
    private static FormActionResult ViewportShot(RhinoDoc? doc, JsonElement? args)
    {
        int seq = ArgInt(args, "seq", 0);
        bool refresh = ArgInt(args, "refresh", 0) != 0;
        RhinoDoc? d = doc ?? RhinoDoc.ActiveDoc;
        string? uri = SsViewportShot.DataUri(d, refresh);
        if (uri is null)
        {
            return FormActionResult.Fail("No viewport to capture.");
        }

        return FormActionResult.Ok(feedback: seq + "|" + Describe(d, uri));
    }

    /// <summary>The viewport's state, with no capture — the cheap thing to push on a view change.</summary>
    /// <param name="doc">The Rhino document to query (or null for the active).</param>
    /// <param name="args">The action arguments from the form.</param>
    private static FormActionResult ViewportState(RhinoDoc? doc, JsonElement? args)
    {
        int seq = ArgInt(args, "seq", 0);
        return FormActionResult.Ok(feedback: seq + "|" + Describe(doc ?? RhinoDoc.ActiveDoc, null));
    }

    private FormActionResult ViewportWatch(JsonElement? args)
    {
        // "on" = 0 stops the watch. Any other value starts it, and every view change then pushes a
        // payload.
        if (ArgInt(args, "on", 0) == 0)
        {
            SsViewportWatch.Stop();
            return FormActionResult.Ok();
        }

        SsViewportWatch.Start(_ => PushViewportPayload());
        return FormActionResult.Ok();
    }

    private void PushViewportPayload()
    {
        // Read once into locals so a run updating the fields mid-push cannot mix two runs.
        string? nodeId = _lastNodeId;
        SsTagLayout? layout = _lastLayout;
        if (nodeId is null || layout is null)
        {
            return; // never reconverged, so the seed was never served
        }

        try
        {
            SsExportFrame frame = SsExportFrame.EnsureForScaleBar(_lastFrame, layout);

            // Measured with the frame enabled, as the node's own run measures it.
            SsExportFrame previewFrame = frame.Copy();
            previewFrame.Enabled = true;
            SsTagFacts facts = SsTagFactsBuilder.Capture(
                RhinoDoc.ActiveDoc,
                _lastStack?.Source,
                _lastSettings,
                _lastDateTime,
                _lastLocation,
                SsExportFrameMath.CaptureWorldWidth(
                    RhinoDoc.ActiveDoc,
                    previewFrame,
                    _lastSettings?.Width ?? 0,
                    _lastSettings?.Height ?? 0),
                1,
                1,
                previewFrame);

            FormLiveValueHub.Post(nodeId, BuildPayloadJson(layout, frame, facts, _lastSettings, _lastPreset));
        }
        catch (Exception x)
        {
            DiagLog.Warn("[SS] viewport push: " + x.Message);
        }
    }

    private static string Describe(RhinoDoc? doc, string? uri)
    {
        RhinoViewport? vp = doc?.Views.ActiveView?.ActiveViewport;
        SsExportFrameRect? view = SsExportFrameMath.ViewportRect(vp);
        double linM = SsExportFrameMath.LinToM(doc);
        var payload = new
        {
            key = SsViewportShot.CurrentKey(doc),
            name = vp?.Name ?? "",
            parallel = vp?.IsParallelProjection ?? false,

            // The view's width over its height, and its width in metres.
            viewW = view is null ? 0 : view.Value.Width / view.Value.Height,
            viewH = view is null ? 0 : view.Value.Width * linM,
            data = uri,
        };
        return JsonSerializer.Serialize(payload, SsTagJson.Options);
    }

    private static SsTagNote? LadderTooWideNote(SsTagLayout layout, SsTagFacts facts)
    {
        // Without a ground scale or an output width, the ladder's fit cannot be judged.
        if (facts.MetresPerPixel is not > 0 || facts.OutputWidth <= 0)
            return null;

        // Only the first ladder-style scale bar is checked.
        SsTagElement? ladder = layout.Elements.FirstOrDefault(e =>
            e.Kind == "scalebar" && SsTagRenderer.IsLadderStyle(e.Scale ?? new SsTagScaleSpec()));
        if (ladder is null)
            return null;

        string? increments = ladder.Scale?.Increments;
        // Ground covered by the full output. For example, 0.05 m/px × 1920 px = 96 m.
        double canvasMetres = facts.MetresPerPixel!.Value * facts.OutputWidth;
        if (SsTagRenderer.LadderFits(canvasMetres, increments))
            return null;

        double full = SsTagRenderer.LadderFullMetres(increments);
        return new SsTagNote(
            "Scale bar will be hidden",
            $"This standard's bar is {full:0.#} m of ground and the drawing is only {canvasMetres:0.#} m across. "
            + "Zoom out, or use an evenly divided bar.");
    }

    private static List<SsTagNote> Warnings(SsTagLayout layout, SsTagFacts facts, SsExportFrame? frame)
    {
        var notes = new List<SsTagNote>();

        // A scale frame the live view cannot hold is reported even for an empty layout.
        if (ScaleMissNote(frame, facts) is { } miss)
        {
            notes.Add(miss);
        }

        // A layout with nothing to draw gets no warnings of its own.
        if (!layout.HasWork)
        {
            return notes;
        }

        if (layout.HasKind("scalebar"))
        {
            if (facts.MetresPerPixel is not > 0)
            {
                // The reason differs by projection. Perspective has no single scale, and parallel
                // can still fail to establish one.
                string why = facts.IsParallel
                    ? "This capture's scale cannot be established."
                    : "A perspective view has no single scale.";
                notes.Add(new SsTagNote("Scale bar will be hidden", why));
            }
        }

        if (LadderTooWideNote(layout, facts) is { } ladder)
        {
            notes.Add(ladder);
        }

        // A missing north direction takes precedence over the world +Y fallback note.
        if (layout.HasKind("north") && facts.NorthAngleRad is null)
        {
            notes.Add(new SsTagNote(
                "North arrow will be hidden",
                "The model has no north direction."));
        }
        else if (layout.HasKind("north") && facts.NorthSource == "world-y")
        {
            notes.Add(new SsTagNote(
                "North is assumed to be world +Y",
                "Shadows are computed from it too. Set an earth anchor to be sure."));
        }

        // A font that is not installed is replaced by a fallback.
        foreach (string fam in layout.Elements.Select(e => e.Type?.FontFamily ?? layout.Type.FontFamily).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!SsTagFonts.IsInstalled(fam))
            {
                notes.Add(new SsTagNote($"Font \"{fam}\" is not installed", "A fallback will be used."));
            }
        }

        // An auto mat sizes its own bands, so zero thickness is checked only when bands are set by
        // hand.
        if (!layout.Mat.Auto)
        {
            foreach (SsTagElement e in layout.Elements.Where(e => SsTagSlot.IsMat(e.Slot)))
            {
                if (BandPct(layout.Mat, e.Slot) <= 0)
                {
                    notes.Add(new SsTagNote($"{e.Slot} band is zero thickness", "An element placed there will not be drawn."));
                }
            }
        }

        // The legend fit needs an output size. With no width the check is skipped.
        if (layout.HasKind("legend") && facts.OutputWidth > 0)
        {
            SsTagPlan? plan = SsTagPlanner.Build(layout, new[] { facts }, facts.OutputWidth, facts.OutputHeight);
            if (plan?.LegendToSidecar == true)
            {
                notes.Add(new SsTagNote("Legend does not fit the frame", "It will be written as a separate image."));
            }
        }

        notes.AddRange(SsTagWarningHub.Latest().Select(w => (SsTagNote)w));

        // Notes with the same text are kept once, the first occurrence winning.
        return notes.DistinctBy(n => n.Text).ToList();
    }

    private static double BandPct(SsTagMat mat, string slot) => SsTagSlot.BandOf(slot) switch
    {
        "mat-top" => mat.TopPct,
        "mat-right" => mat.RightPct,
        "mat-bottom" => mat.BottomPct,
        "mat-left" => mat.LeftPct,
        _ => 1,
    };
}
