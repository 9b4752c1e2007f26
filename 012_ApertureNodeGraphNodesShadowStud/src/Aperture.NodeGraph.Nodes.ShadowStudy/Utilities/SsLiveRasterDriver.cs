using System.Diagnostics;
using System.Drawing;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Rhino;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Drives the live raster preview. While the graph has armed it with a baked scene and the preview bulb is on, it
/// traces the scene for the active viewport and the document sun (<see cref="SsShadowTracer"/> on an
/// <see cref="SsTraceBvh"/>, or <see cref="SsTraceGpu"/> when a device is present), composites the casters' shadows
/// (<see cref="SsCompositeModel"/>) and hands the image to <see cref="SsLiveRasterConduit"/>. On Idle, a moving camera
/// or sun gets reduced-resolution motion frames; once still for <see cref="DebounceMs"/>, a full settle frame.
/// The composite always runs on the CPU (<see cref="GpuComposite"/> is kept as the node sets it).
/// </summary>
public static class SsLiveRasterDriver
{
    public static int DebounceMs { get; set; } = 90;
    public static bool Fiducial { get; set; }
    public static bool GpuComposite { get; set; } = true;
    public static bool SyncMotion { get; set; } = true;
    public static double SyncBudgetMs { get; set; } = 30;
    public static bool AdaptiveMotion { get; set; } = true;
    public static double SyncTargetMs { get; set; } = 9;
    public static int MotionSoftness { get; set; }
    public static bool MotionStroke { get; set; }
    public static int SettleSoftness { get; set; } = -1;
    public static bool DeviceResolution { get; set; } = true;
    public static double MotionScale { get; set; } = 0.5;

    private static readonly object _gate = new();
    /// <summary>
    /// The preview bulb starts on. The graph must still call SetEnabled and SetScene before
    /// anything traces.
    /// </summary>
    private static bool _enabled, _master = true, _armed, _idleHooked, _overBudget;
    private static SsBakedStack? _stack;
    private static List<SsMassLayer> _casters = new();
    private static string _device = "auto";
    private static SsTraceBvh? _bvh;
    private static string? _settledKey, _motionKey, _frameKey;
    private static long _lastMotion;
    private static double _adaptiveScale = 0.5;
    private static string _status = "live-raster: off";

    /// <summary>Armed by the graph with a scene.</summary>
    public static bool IsWantedByGraph => _enabled && _stack is not null;

    /// <summary>A frame of the current scene is on screen.</summary>
    public static bool HasArmedFrame => _armed;

    /// <summary>No camera or sun change for at least <see cref="DebounceMs"/>.</summary>
    public static bool MotionSettled => Stopwatch.GetElapsedTime(_lastMotion).TotalMilliseconds >= DebounceMs;

    public static string StatusLine() => _status;

    /// <summary>True unless the raster is armed and its last full frame was not traced for this viewport and sun.</summary>
    public static bool SharpSettleOnScreen(RhinoViewport? viewport) =>
        !IsWantedByGraph || viewport is null || _settledKey == Key(viewport);

    public static void SetScene(SsBakedStack stack, List<SsMassLayer> casters, string device)
    {
        lock (_gate)
        {
            // Only a different stack object drops the traced scene and the frame keys. The same
            // stack with new casters or a new device keeps the BVH. A null device counts as
            // "auto".
            if (!ReferenceEquals(stack, _stack)) { _bvh = null; _armed = false; _frameKey = _settledKey = null; }
            (_stack, _casters, _device) = (stack, casters, (device ?? "auto").Trim().ToLowerInvariant());
        }
    }

    public static void SetEnabled(bool on)
    {
        _enabled = on;
        if (!on) { Stand("live-raster: off"); return; }
        // The Idle handler is attached once and never removed. OnIdle checks the enabled and
        // master flags itself on every call.
        if (!_idleHooked) { _idleHooked = true; RhinoApp.Idle += (_, _) => OnIdle(); }
        RhinoApp.InvokeOnUiThread((Action)(() => Render(true)));
    }

    /// <summary>The preview bulb: off stands the raster down, on traces again.</summary>
    public static void SetMasterEnabled(bool on)
    {
        _master = on;
        if (!on) Stand("live-raster: preview off");
        else if (IsWantedByGraph) RhinoApp.InvokeOnUiThread((Action)(() => Render(true)));
    }

    /// <summary>The scene changed under the raster: drop the frame and the traced scene; the next Idle traces again.</summary>
    public static void InvalidateScene()
    {
        lock (_gate) { _bvh = null; _armed = false; _frameKey = _settledKey = null; }
        SsLiveRasterConduit.Instance.Clear();
    }

    /// <summary>
    /// Forgets the last motion and the budget lockout, so the next Idle re-stamps motion from the
    /// current key.
    /// </summary>
    public static void ResetCadence() { _lastMotion = 0; _motionKey = null; _overBudget = false; }

    /// <summary>
    /// Restarts the adaptive motion scale at MotionScale and forces the next motion frame to trace
    /// even for an unchanged view.
    /// </summary>
    public static void ResetSync() { _adaptiveScale = MotionScale; _frameKey = null; }

    private static void Stand(string status)
    {
        // Clearing the image and disabling the conduit turns OwnsTheShadow false, so the geometric
        // overlays draw again.
        _armed = false;
        _status = status;
        SsLiveRasterConduit.Instance.Clear();
        SsLiveRasterConduit.Instance.Enabled = false;
    }

    private static void OnIdle()
    {
        var viewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
        if (!IsWantedByGraph || !_master || viewport is null) return;
        var key = Key(viewport);
        // _lastMotion is stamped only when the key changes, so MotionSettled counts from the last
        // change, not from the last Idle.
        if (key != _motionKey) { _motionKey = key; _lastMotion = Stopwatch.GetTimestamp(); }
        if (!MotionSettled)
        {
            // Motion frames are traced only while sync motion is on, the last motion frame stayed
            // within budget, and the view differs from the frame on screen.
            if (SyncMotion && !_overBudget && key != _frameKey) Render(false);
        }
        else if (key != _settledKey) Render(true);
    }

    /// <summary>The camera and sun a frame is traced for.</summary>
    private static string Key(RhinoViewport viewport) =>
        $"{viewport.CameraLocation}|{viewport.CameraDirection}|{viewport.Size}|{viewport.IsParallelProjection}|" +
        $"{viewport.Camera35mmLensLength}|{(RhinoDoc.ActiveDoc is { } doc ? SsSunControl.GetSunDirection(doc) : default)}";

    /// <summary>Traces, composites and shows one frame; a settle frame at full size, a motion frame scaled down.</summary>
    private static void Render(bool settle)
    {
        var doc = RhinoDoc.ActiveDoc;
        var view = doc?.Views.ActiveView;
        SsBakedStack? stack;
        lock (_gate) stack = _stack;
        if (!_enabled || !_master || stack is null || doc is null || view is null) return;
        var viewport = view.ActiveViewport;
        var sun = SsSunControl.GetSunDirection(doc);
        // A zero sun direction stands the raster down rather than tracing an unlit frame.
        if (sun.IsZero) { Stand("live-raster: the sun is below the horizon"); return; }

        var sw = Stopwatch.StartNew();
        // Example: a settle frame on an 800x600 view at DPI scale 1.5 traces at 1200x900. A motion
        // frame at scale 0.5 traces at 400x300.
        double scale = settle ? (DeviceResolution ? view.DisplayPipeline.DpiScale : 1.0) : (AdaptiveMotion ? _adaptiveScale : MotionScale);
        // Neither trace dimension goes below 16 pixels, however small the scale.
        int w = Math.Max(16, (int)Math.Round(viewport.Size.Width * scale)), h = Math.Max(16, (int)Math.Round(viewport.Size.Height * scale));
        var camera = SsTraceCameraRhino.FromViewport(viewport, w, h);
        SsTraceBvh bvh;
        // The BVH is built once per stack and reused every frame until SetScene gets a new stack
        // or InvalidateScene drops it.
        lock (_gate) bvh = _bvh ??= BuildBvh(stack);
        var options = new SsShadowTraceOptions { AttachedShadows = SsTraceGpu.AttachedShadowsLive };
        bool gpu = _device != "cpu" && SsTraceGpu.IsAvailable;
        var traced = gpu ? SsTraceGpu.Trace(bvh, camera, sun, _casters.Count, options, out _)
                         : SsShadowTracer.Trace(bvh, camera, sun, _casters.Count, options);

        var attribution = SsCompositeAttribution.FromMasks(traced.CasterMasks, w, h, out _);
        int softness = settle ? SettleSoftness : MotionSoftness;
        // A negative softness means 32. The stroke is 3 on settle frames and on motion frames only
        // with MotionStroke.
        var opts = new SsLegacyCaptureOptions(softness >= 0 ? softness : 32, settle || MotionStroke ? 3 : 0);
        using var image = SsCompositeModel.Composite(attribution, w, h, _casters, opts, true, out double composeMs);
        if (Fiducial)
            using (var g = Graphics.FromImage(image)) g.DrawRectangle(Pens.Magenta, 1, 1, w - 3, h - 3);
        // The image is handed over at trace resolution. The conduit stretches it to the viewport's
        // own size.
        SsLiveRasterConduit.Instance.SetImage(image, viewport.Size.Width, viewport.Size.Height, settle ? "settle" : "motion");

        var key = Key(viewport);
        _frameKey = key;
        if (settle) _settledKey = key;
        double ms = sw.Elapsed.TotalMilliseconds;
        if (!settle)
        {
            // Cost follows pixel count, the square of the scale, hence the square root. Example:
            // scale 0.5 and a 36 ms frame against a 9 ms target gives 0.5 * sqrt(0.25) = 0.25.
            // MotionScale below 0.1 makes Math.Clamp throw.
            if (AdaptiveMotion) _adaptiveScale = Math.Clamp(_adaptiveScale * Math.Sqrt(SyncTargetMs / Math.Max(1, ms)), 0.1, MotionScale);
            // An over-budget motion frame stops further motion frames until a settle frame clears
            // the flag.
            _overBudget = ms > SyncBudgetMs;
        }
        else _overBudget = false;
        _armed = true;
        // Counts the casters whose mask has at least one pixel at 255.
        int painted = traced.CasterMasks.Count(m => Array.IndexOf(m, (byte)255) >= 0);
        _status = $"live-raster: {(settle ? "settle" : "motion")} {w}x{h}, {painted}/{_casters.Count} caster(s) shadowing, " +
                  $"trace {(gpu ? SsTraceGpu.DeviceName : "cpu")} {traced.TraceMs:F0} ms, composite cpu {composeMs:F0} ms";
        SsLivePreviewConduits.NotifyRasterOnScreen();
        doc.Views.Redraw();
    }

    /// <summary>The trace scene of the bake, tagged as the captures tag it: one tag per caster layer in stack order,
    /// the ground patch and the ground plane untagged.</summary>
    private static SsTraceBvh BuildBvh(SsBakedStack stack)
    {
        int tag = 0;
        // Tags count up from 0 over caster layers only, in stack order. Non-caster layers get -1
        // and do not consume a tag.
        var parts = stack.CasterMeshes
            .Select(cm => (cm.Mesh, cm.Layer.IsCaster ? tag++ : -1, cm.Layer.ReceivesShadow, cm.Layer.Occludes, cm.Layer.Ghost, cm.Layer.IsCutaway))
            .ToList();
        if (stack.GroundMesh is { } ground) parts.Add((ground, -1, true, true, false, false));
        return SsTraceBvh.Build(SsTraceSceneBuilder.Build(parts, stack.GroundZ));
    }
}
