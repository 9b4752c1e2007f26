/*
 * Renders a form toggle: Execute reads optional display settings and a default from the execution
 * context, resolves the current boolean, and publishes it three ways. Value carries the bare
 * boolean for downstream logic, Control is a loose dictionary describing a CheckBox, and fragment
 * wraps the same value with arguments and with meta built by FormNodeHelpers.BuildMeta from the
 * enabled and visible flags.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form
{
    [NodeComponent(
        Category    = "Form",
        Subcategory = "Input",
        Description = "Toggle/checkbox control. Wire Value to business nodes, Control to a section."
    )]
    public sealed class FormBooleanNode : INode, IFormInputNode
    {
        public string NodeTypeId  => "core.form.boolean";
        public string DisplayName => "Form: Toggle";

        public IReadOnlyList<PortDefinition> Inputs  { get; } = new[]
        {
            new PortDefinition("Label",    "Text",    IsOptional: true),
            new PortDefinition("Variant",  "Text",    IsOptional: true),
            new PortDefinition("Enabled",  "Boolean", IsOptional: true),
            new PortDefinition("Visible",  "Boolean", IsOptional: true),
            new PortDefinition("default",  "Boolean", IsOptional: true),
            new PortDefinition("Validate", "Object",  IsOptional: true),
            new PortDefinition("Style",    "Style",   IsOptional: true),
        };
        public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
        {
            new PortDefinition("Value",    "Boolean",     IsOptional: true),
            new PortDefinition("Control",  "Control",     IsOptional: true),
            new PortDefinition("fragment", "FormFragment",IsOptional: true)
        };

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            // The lowercase default port wins; only when it yields null is the capitalised Default
            // key read, and with neither present dflt is false.
            bool dflt    = ctx.Get<bool?>("default") ?? ctx.Get<bool>("Default", false);
            // GetFormValue receives dflt as its fallback, so dflt only seeds the value; the
            // returned val is what every output carries.
            bool val     = ctx.GetFormValue<bool>(dflt);
            bool enabled = ctx.Get<bool>("Enabled", true);
            bool visible = ctx.Get<bool>("Visible", true);
            string label = ctx.Get<string>("Label", "Toggle")!;

            var control = new Dictionary<string, object?>
            {
                ["type"]     = "CheckBox",
                ["label"]    = label,
                ["order"]    = ctx.Get<int>("Order", 0),
                ["helpText"] = ctx.Get<string>("HelpText", ""),
            };
            var args = new Dictionary<string, object?>
            {
                ["label"]    = label,
                ["helpText"] = ctx.Get<string>("HelpText", ""),
                ["variant"]  = ctx.Get<string>("Variant",  ""),
            };
            // The fragment kind is control and it carries val, unlike the button's action
            // fragment, which carries no value; enabled and visible go into its meta rather than
            // into args.
            var fragment  = new Core.Models.FormFragment(
                ctx.NodeId, NodeTypeId, "control", val,
                args,
                FormNodeHelpers.BuildMeta(enabled, visible, ctx), [], null);
            return NodeResult.Ok(new() { ["Value"] = val, ["Control"] = control, ["fragment"] = fragment });
        }
    }
}
