/*
 * Renders a form action button: Execute works out enabled and visible state, a label and a button
 * style, then returns a Control dictionary, an action-kind FormFragment with no value, and a
 * Trigger output. Enabled falls back to the LicenseGate input, so a license check can disable the
 * button when Enabled itself is not supplied.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form
{
    [NodeComponent(
        Category    = "Form",
        Subcategory = "Action",
        Description = "Action button on the form. Wire Trigger to business nodes."
    )]
    public sealed class FormButtonNode : INode
    {
        public string NodeTypeId  => "core.form.button";
        public string DisplayName => "Form: Button";

        public IReadOnlyList<PortDefinition> Inputs  { get; } = new[]
        {
            new PortDefinition("LicenseGate",   "Boolean", IsOptional: true),
            new PortDefinition("ProgressSource","Number",  IsOptional: true),
            new PortDefinition("Label",         "Text",    IsOptional: true),
            new PortDefinition("Enabled",       "Boolean", IsOptional: true),
            new PortDefinition("Visible",       "Boolean", IsOptional: true),
            new PortDefinition("Validate",      "Object",  IsOptional: true),
            new PortDefinition("Style",         "Style",   IsOptional: true),
        };
        public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
        {
            new PortDefinition("Trigger",  "Boolean",     IsOptional: true),
            new PortDefinition("Control",  "Control",     IsOptional: true),
            new PortDefinition("fragment", "FormFragment",IsOptional: true)
        };

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            var licenseGate = ctx.Get<bool?>("LicenseGate");
            // An explicit Enabled value overrides LicenseGate; for example, LicenseGate false with
            // Enabled unwired gives enabled false, Enabled true wins even when LicenseGate is
            // false, and with neither present the button is enabled.
            bool enabled = ctx.Get<bool>("Enabled", licenseGate ?? true);
            bool visible = ctx.Get<bool>("Visible", true);
            string label    = ctx.Get<string>("Label", "Run")!;
            // The null-coalescing guard keeps buttonStyle at primary even if the context returns
            // null for an explicit entry.
            string btnStyle = ctx.Get<string>("ButtonStyle", "primary") ?? "primary";

            var control = new Dictionary<string, object?>
            {
                ["type"]        = "Button",
                ["label"]       = label,
                ["order"]       = ctx.Get<int>("Order", 0),
                ["buttonStyle"] = btnStyle,
            };
            var fragment = new Core.Models.FormFragment(
                ctx.NodeId, NodeTypeId, "action", null,
                new Dictionary<string, object?> { ["label"] = label, ["buttonStyle"] = btnStyle },
                FormNodeHelpers.BuildMeta(enabled, visible, ctx), [], null);
            // Trigger is always true whenever Execute runs, so downstream nodes see a true value
            // on every execution.
            return NodeResult.Ok(new() { ["Trigger"] = true, ["Control"] = control, ["fragment"] = fragment });
        }
    }
}
