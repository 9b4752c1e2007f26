using System.Collections.Generic;
using System.Linq;
using Aperture.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture
{
    /// <summary>
    /// Control node for the live raster trace driver. Arms (or disarms) the
    /// driver and reports its status line. The per-frame drawing happens in
    /// SsLiveRasterConduit — this node never redraws the viewport for a trace
    /// itself.
    /// </summary>
    [NodeComponent(Category = "ShadowStudy", Subcategory = "Capture",
        RequiredEntitlement = "shadow-study",
        Description = "Draw the shadow preview as the capture's own traced raster instead of the geometric overlay.")]
    public sealed class LiveRasterPreviewNode : INode, IAlwaysDirtyNode
    {
        // Last ArmProbes value pushed to the conduit. The probe flag is only
        // changed when this input changes, so an unchanged input leaves any
        // setting made elsewhere alone.
        private static bool _lastArmProbes;
        /// <summary>
        /// Permanent graph identifier for this node type.
        /// </summary>
        public string NodeTypeId => "shadow.preview.live-raster";
        public string DisplayName => "SS Live Raster Preview";

        /// <summary>
        /// Every run pushes its inputs into static driver and conduit state. Settings persist
        /// across runs and across every instance of this node.
        /// </summary>
        public NodeResult Execute(NodeExecutionContext ctx)
        {
            var enabled      = ctx.Get<bool>("Enabled", false);
            var stack        = ctx.Get<SsBakedStack>("Stack", null);
            var drawLedger   = ctx.Get<bool>("DrawLedger", false);
            var muteConduits = ctx.Get<string>("MuteConduits", null) ?? string.Empty;
            var armProbes    = ctx.Get<bool>("ArmProbes", false);
            var alphaGamma   = ctx.Get<double>("AlphaGamma", -1d);
            var testCard         = ctx.Get<string>("TestCard", null);

            // Wire the shared draw ledger before arming anything; the viewport
            // is redrawn only when the mute list actually changed.
            SsDrawLedger.Enabled = drawLedger;
            var newMute = muteConduits ?? string.Empty;
            // The comparison is ordinal, so a change in case alone counts as a change and triggers
            // a redraw.
            if (!string.Equals(newMute, SsDrawLedger.Mute, System.StringComparison.Ordinal))
            {
                SsDrawLedger.Mute = newMute;
                // A redraw failure is ignored so the node still runs without a viewport.
                try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { /* headless */ }
            }

            // Probe arming follows this input only when its value changes.
            if (armProbes != _lastArmProbes)
            {
                // The field is static and starts false. A true input arms the probes on the first
                // run; a false input does nothing until it differs from the last value.
                _lastArmProbes = armProbes;
                SsLiveRasterConduit.ArmProbes(armProbes);
            }

            // The raster's alpha gamma; values <= 0 (the default -1) leave the
            // current setting untouched.
            if (alphaGamma > 0) SsLiveRasterConduit.AlphaGamma = alphaGamma;

            // Alternative upload routes; both false by default.
            SsLiveRasterConduit.UploadViaFile    = ctx.Get<bool>("UploadViaFile", false);
            // Both upload flags are overwritten on every run, including runs that then take the
            // test-card or disabled path.
            SsLiveRasterConduit.UploadViaHbitmap = ctx.Get<bool>("UploadViaHbitmap", false);

            // On-screen test card: while a card other than "off" is set, the
            // live trace is switched off and the card is pushed instead.
            if (!string.IsNullOrWhiteSpace(testCard) &&
                !string.Equals(testCard, "off", System.StringComparison.OrdinalIgnoreCase))
            {
                // The test-card branch returns before the Enabled and Stack checks. None of the
                // driver settings below are applied while a card is set.
                SsLiveRasterDriver.SetEnabled(false);
                bool ok = SsLiveRasterTestCard.Push(testCard);
                return NodeResult.Ok(new Dictionary<string, object>
                {
                    ["Status"] = ok ? $"live-raster: TEST CARD '{testCard}'"
                                    : $"live-raster: no such card '{testCard}'",
                });
            }

            // Disabled or missing a stack, the driver is switched off. "Waiting" is reported only
            // when enabled without a stack.
            if (!enabled || stack == null)
            {
                SsLiveRasterDriver.SetEnabled(false);
                return NodeResult.Ok(new Dictionary<string, object>
                {
                    ["Status"] = (stack == null && enabled)
                        ? "live-raster: waiting for a baked stack"
                        : SsLiveRasterDriver.StatusLine(),
                });
            }

            // The value is truncated to an int, and only positive values are applied, capped at
            // 2000. For example, 90.9 gives 90 and 5000 gives 2000, while an unwired port applies
            // the default of 90.
            var d = (int)ctx.Get<double>("DebounceMs", 90d);
            if (d > 0) SsLiveRasterDriver.DebounceMs = System.Math.Clamp(d, 0, 2000);
            SsLiveRasterDriver.Fiducial = ctx.Get<bool>("Fiducial", false);
            SsLiveRasterDriver.GpuComposite = ctx.Get<bool>("GpuComposite", true);
            SsLiveRasterDriver.SyncMotion = ctx.Get<bool>("SyncMotion", true);
            // Out-of-range budgets are pulled into 1–200 ms, so 0 gives 1 and 500 gives 200.
            SsLiveRasterDriver.SyncBudgetMs = System.Math.Clamp(ctx.Get<double>("SyncBudgetMs", 30d), 1d, 200d);
            SsLiveRasterDriver.AdaptiveMotion = ctx.Get<bool>("AdaptiveMotion", true);
            SsLiveRasterDriver.SyncTargetMs = System.Math.Clamp(ctx.Get<double>("SyncTargetMs", 9d), 1d, 100d);
            // The value is clamped before truncation, so 300 gives 255 and 12.7 gives 12.
            SsLiveRasterDriver.MotionSoftness = (int)System.Math.Clamp(ctx.Get<double>("MotionSoftness", 0d), 0d, 255d);
            SsLiveRasterDriver.MotionStroke = ctx.Get<bool>("MotionStroke", false);
            // Settle-tier softness: < 0 defers to the shader's own default.
            SsLiveRasterDriver.SettleSoftness = (int)System.Math.Clamp(ctx.Get<double>("SettleSoftness", -1d), -1d, 255d);
            // Defaults to true when unwired, even though the port declares no Default.
            SsTraceGpu.AttachedShadowsLive = ctx.Get<bool>("AttachedShadows", true);
            // Clears a stuck cadence and the sync state.
            if (ctx.Get<bool>("ResetCadence", false))
            {
                // Cadence and sync are always reset together. A port held true resets them on
                // every run.
                SsLiveRasterDriver.ResetCadence();
                SsLiveRasterDriver.ResetSync();
            }

            SsLiveRasterDriver.DeviceResolution = ctx.Get<bool>("DeviceResolution", true);
            // The motion-tier trace resolution scale, 0.1-1.0.
            SsLiveRasterDriver.MotionScale = System.Math.Clamp(ctx.Get<double>("MotionScale", 0.5), 0.1, 1.0);

            // Only caster layers are passed to the driver as masses.
            var masses = stack.Source.Layers.Where(l => l.IsCaster).ToList();
            // The trace device: "auto", "cpu" or an adapter name.
            SsLiveRasterDriver.SetScene(stack, masses, ctx.Get<string>("Device", null) ?? "auto");
            // The scene is set before enabling, so the driver starts with this stack rather than a
            // previous one.
            SsLiveRasterDriver.SetEnabled(true);
            var status = SsLiveRasterDriver.StatusLine();
            DiagLog.Info($"[LiveRaster] {status}");
            return NodeResult.Ok(new Dictionary<string, object> { ["Status"] = status });
        }

        /// <summary>
        /// Where a port declares no Default, the fallback lives in the ctx.Get call inside Execute.
        /// Change both places together.
        /// </summary>
        public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
        {
            new PortDefinition("Stack",   "SsBakedStack", IsOptional: true),
            new PortDefinition("Enabled", "Boolean",      IsOptional: true, Default: false),
            new PortDefinition("Device",  "Text",         IsOptional: true),  // "auto" | "cpu" | adapter name
            new PortDefinition("DebounceMs", "Number", IsOptional: true),
            new PortDefinition("DeviceResolution", "Boolean", IsOptional: true, Default: true),
            new PortDefinition("AlphaGamma", "Number", IsOptional: true),
            new PortDefinition("MotionScale", "Number", IsOptional: true),              // motion-tier trace scale; 0.1-1.0, default 0.5
            new PortDefinition("GpuComposite", "Boolean", IsOptional: true, Default: true),
            new PortDefinition("SyncMotion", "Boolean", IsOptional: true, Default: true),
            new PortDefinition("SyncBudgetMs", "Number", IsOptional: true),  // time budget per sync pump frame, ms; 1-200, default 30
            new PortDefinition("AdaptiveMotion", "Boolean", IsOptional: true, Default: true),
            new PortDefinition("SyncTargetMs", "Number", IsOptional: true),  // per-frame time target; 1-100, default 9
            new PortDefinition("MotionSoftness", "Number", IsOptional: true),  // motion-tier softness; 0 (default) - 255
            new PortDefinition("SettleSoftness", "Number", IsOptional: true),  // settle-tier softness; < 0 = the shader's own default
            new PortDefinition("MotionStroke", "Boolean", IsOptional: true),
            new PortDefinition("AttachedShadows", "Boolean", IsOptional: true),
            new PortDefinition("ResetCadence", "Boolean", IsOptional: true),  // clears the cadence and the sync state
            new PortDefinition("Fiducial", "Boolean", IsOptional: true),
            new PortDefinition("MuteConduits", "Text", IsOptional: true),  // empty = everything draws
            new PortDefinition("DrawLedger", "Boolean", IsOptional: true),  // SsDrawLedger master switch
            // Arms/disarms the conduit's probes whenever this value changes.
            new PortDefinition("ArmProbes", "Boolean", IsOptional: true),
            // A named test card pushed in place of the trace; "off" re-enables
            // ordinary traces.
            new PortDefinition("TestCard", "Text", IsOptional: true),
            // Alternative upload routes; both false by default.
            new PortDefinition("UploadViaFile", "Boolean", IsOptional: true),
            new PortDefinition("UploadViaHbitmap", "Boolean", IsOptional: true),
        };

        public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
        {
            new PortDefinition("Status", "String", IsOptional: true),
        };
    }
}
