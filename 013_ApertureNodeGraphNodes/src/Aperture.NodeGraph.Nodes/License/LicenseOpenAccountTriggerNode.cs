/*
 * Opens the account page in the default browser when triggered, building the address from the
 * APERTURE_BASE_URL environment variable with a built-in fallback, and returns that address on the
 * Url output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
namespace Aperture.NodeGraph.Nodes.License
{
    [NodeComponent(
        Category    = "License",
        Subcategory = "Action",
        Description = "Opens the Aperture account page in the default browser."
    )]
    public sealed class LicenseOpenAccountTriggerNode : IManualTriggerNode
    {
        public string NodeTypeId  => "core.license.open-account-trigger";
        public string DisplayName => "License: Open Account";

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            var baseUrl = Environment.GetEnvironmentVariable("APERTURE_BASE_URL") ?? "https://account-portal.example";
            // Trailing slashes on the base are trimmed before the fixed account path is appended,
            // so a base ending in one or more slashes does not produce a doubled separator.
            var url     = baseUrl.TrimEnd('/') + "/authed/account";
            // A failed launch is ignored and Url is returned either way.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { }
            return NodeResult.Ok(new() { ["Url"] = url });
        }

        public IReadOnlyList<PortDefinition> Inputs  { get; } = new[] { new PortDefinition("Trigger","Boolean", IsOptional: true) };
        public IReadOnlyList<PortDefinition> Outputs { get; } = new[] { new PortDefinition("Url","String",IsOptional: true) };
    }
}
