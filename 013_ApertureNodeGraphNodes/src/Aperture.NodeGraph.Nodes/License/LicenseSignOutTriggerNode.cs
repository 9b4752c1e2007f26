/*
 * Signs the user out when triggered: it calls LicenseManager.SignOut, clears local EULA state
 * through EulaManager.ClearLocal, requests a form refresh and closes the progress run, always
 * reporting success and producing no outputs.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
namespace Aperture.NodeGraph.Nodes.License
{
    [NodeComponent(
        Category    = "License",
        Subcategory = "Action",
        Description = "Signs out, clears the cached license token, and resets EULA acceptance."
    )]
    public sealed class LicenseSignOutTriggerNode : IManualTriggerNode
    {
        public string NodeTypeId  => "core.license.signout-trigger";
        public string DisplayName => "License: Sign Out";

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            Core.Progress.NodeProgressState.Begin(1, false, "Signing out");
            // Sign-out and EULA clearing both happen before the refresh request, so forms rebuilt
            // by that refresh see both changes; unlike the refresh, these two calls are not inside
            // a try, so an exception from either leaves Execute before End is called.
            LicenseManager.SignOut();
            EulaManager.ClearLocal();
            try { Core.GraphRefreshNotifier.RequestFormRefresh(); } catch { }
            Core.Progress.NodeProgressState.End("success");
            return NodeResult.Ok(new() { });
        }

        public IReadOnlyList<PortDefinition> Inputs  { get; } = new[] { new PortDefinition("Trigger","Boolean", IsOptional: true) };
        public IReadOnlyList<PortDefinition> Outputs { get; } = Array.Empty<PortDefinition>();
    }
}
