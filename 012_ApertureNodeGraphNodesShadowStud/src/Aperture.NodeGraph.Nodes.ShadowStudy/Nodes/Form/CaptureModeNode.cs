/*
 * Turns a stored capture-mode form value into a segmented form control and three derived outputs.
 * Execute normalizes the raw value once. That one value picks which of the two option strings the
 * control shows and also fills Mode, IsLegacy and IsGeometric, so the UI fragment and the
 * downstream flags always agree. Label, Enabled, Visible and HelpText are read with defaults, so
 * the node runs with nothing connected.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form
{
    /// <summary>
    /// Document-scoped Legacy / Geometric capture-mode toggle.
    /// </summary>
    [NodeComponent(
        Category = "ShadowStudy",
        Subcategory = "Form",
        Description = "Document-scoped Legacy/Geometric capture-mode toggle.")]
    public sealed class CaptureModeNode : INode, IFormInputNode
    {
        public string NodeTypeId => "shadow.form.capture-mode";
        public string DisplayName => "Capture Mode";

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            // The form value is read under the key "Legacy" and passed through
            // SsCaptureMode.Normalize. Every comparison below is against the lowercase strings
            // "geometric" and "legacy".
            var raw = SsCaptureMode.Normalize(ctx.GetFormValue<string>("Legacy"));
            // Any normalized value other than "geometric" selects the Legacy option. If Normalize
            // returns neither string, the control still shows Legacy while IsLegacy and
            // IsGeometric both come out false.
            var asOption = raw == "geometric" ? "Geometric (experimental)" : "Legacy";
            var enabled = ctx.Get<bool>("Enabled", true);
            var visible = ctx.Get<bool>("Visible", true);
            var label = ctx.Get<string>("Label", "Capture mode");

            // The option values must stay identical to the two strings asOption can hold, or the
            // control's Value would match no option. Only the Geometric entry carries the
            // experimental badge.
            var props = new Dictionary<string, object?>
            {
                ["label"] = label,
                ["options"] = new List<object?>
                {
                    new Dictionary<string, object?> { ["value"] = "Legacy", ["label"] = "Legacy" },
                    new Dictionary<string, object?> { ["value"] = "Geometric (experimental)", ["label"] = "Geometric", ["badge"] = "experimental" },
                },
                ["helpText"] = ctx.Get<string>("HelpText", ""),
            };
            // Enabled and Visible go in Meta rather than Params, and the fragment has no child
            // fragments.
            var fragment = new FormFragment(
                NodeId: ctx.NodeId,
                TypeId: "core.form.segmented",
                Role: "control",
                Value: asOption,
                Params: props,
                Meta: new Dictionary<string, object?> { ["enabled"] = enabled, ["visible"] = visible },
                Array.Empty<FormFragment>(), null);

            // Mode carries the normalized string, not the display option, so consumers compare
            // against "legacy" or "geometric".
            return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["Mode"] = raw,
                ["IsLegacy"] = raw == "legacy",
                ["IsGeometric"] = raw == "geometric",
                ["fragment"] = fragment,
            });
        }

        public IReadOnlyList<PortDefinition> Inputs { get; } =
        [
            new("Label", "Text", IsList: false, IsOptional: true),
            new("Enabled", "Boolean", IsList: false, IsOptional: true),
            new("Visible", "Boolean", IsList: false, IsOptional: true),
            new("Style", "Style", IsList: false, IsOptional: true),
        ];

        /// <summary>
        /// These names must match the keys of the dictionary returned by Execute.
        /// </summary>
        public IReadOnlyList<PortDefinition> Outputs { get; } =
        [
            new("Mode", "Text", IsList: false, IsOptional: false),
            new("IsLegacy", "Boolean", IsList: false, IsOptional: false),
            new("IsGeometric", "Boolean", IsList: false, IsOptional: false),
            new("fragment", "FormFragment", IsList: false, IsOptional: false),
        ];
    }
}
