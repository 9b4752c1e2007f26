/*
 * Reports whether either of two mode-name inputs, Shaded or Rendered, names one of two fixed mode
 * names. It emits the answer as UsingShipped and its negation as AllCustom.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capability;

/// <summary>
/// Determine whether either the shaded or the rendered mode selection is a shipped shadow-study mode.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Capability", Description = "Outputs UsingShipped = true if either dropdown selects a shipped mode.")]
public sealed class ShippedModesStateNode : INode
{
    public string NodeTypeId => "shadow.capability.shipped-modes-state";
    public string DisplayName => "SS Shipped Modes State";
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // The comparison ignores case, so shadowstudyshaded matches. There is no trimming, so a
        // name with surrounding spaces does not match.
        static bool IsShipped(string n) =>
            string.Equals(n, "ShadowStudyShaded", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(n, "ShadowStudyRendered", StringComparison.OrdinalIgnoreCase);
        // A missing or null input becomes an empty string, which never matches. With both inputs
        // unset, UsingShipped is false and AllCustom is true.
        var shaded = ctx.Get<string>("Shaded", "") ?? "";
        var rendered = ctx.Get<string>("Rendered", "") ?? "";
        bool using_ = IsShipped(shaded) || IsShipped(rendered);
        return NodeResult.Ok(new Dictionary<string, object?> {
            ["UsingShipped"] = using_,
            ["AllCustom"] = !using_,
        });
    }
    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new("Shaded",   "Text",  false, true, null, false, null),
        new("Rendered", "Text",  false, true, null, false, null),
    };
    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("UsingShipped", "Boolean", false, false, null, false, null),
        new("AllCustom",    "Boolean", false, false, null, false, null),
    };
}
