/*
 * Starts license activation when triggered: it asks LicenseManager for a verification URL, opens
 * it with the shell's default handler, requests a form refresh, and reports the outcome through
 * NodeProgressState between a Begin and an End call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
namespace Aperture.NodeGraph.Nodes.License
{
    [NodeComponent(
        Category    = "License",
        Subcategory = "Action",
        Description = "Starts device-code license activation. Opens the verification URL in a browser."
    )]
    public sealed class LicenseActivateTriggerNode : IManualTriggerNode
    {
        public string NodeTypeId  => "core.license.activate-trigger";
        public string DisplayName => "License: Activate";

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            Core.Progress.NodeProgressState.Begin(1, false, "Signing in");
            var url = LicenseManager.StartActivation();
            // A null or empty URL counts as failure: no browser is launched, progress ends with
            // error and the Url output is an empty string.
            if (!string.IsNullOrEmpty(url))
            {
                try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
                catch { }
            }
            // Exceptions from the browser launch and from the refresh request are swallowed, so
            // End is still reached and the node still returns Ok.
            try { Core.GraphRefreshNotifier.RequestFormRefresh(); } catch { }
            Core.Progress.NodeProgressState.End(string.IsNullOrEmpty(url) ? "error" : "success");
            return NodeResult.Ok(new() { ["Url"] = url ?? "" });
        }

        public IReadOnlyList<PortDefinition> Inputs  { get; } = new[] { new PortDefinition("Trigger","Boolean", IsOptional: true) };
        public IReadOnlyList<PortDefinition> Outputs { get; } = new[] { new PortDefinition("Url","String",IsOptional: true) };
    }
}
