using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capability;

/// <summary>License Provider — surfaces the current license status to
/// the DynForm in a form that's pleasant to bind: a single "StatusText"
/// string, plus the structured Token for advanced consumers.</summary>
[NodeComponent(Category = "License", Subcategory = "Capability",
     Description = "Surfaces the current license status for form binding.")]
public sealed class LicenseProviderNode : INode
{
    /// <summary>
    /// Permanent graph identifier for this node type.
    /// </summary>
    public string NodeTypeId => "core.license.provider";
    public string DisplayName => "License Provider";

    // Initialise the license manager only once per session. License nodes
    // run again on every graph load, but OAuth is a one-shot callback —
    // re-initialising after every load would immediately undo
    // "Switch account."
    private static bool _initialized;

    public IReadOnlyList<PortDefinition> Inputs { get; } = Array.Empty<PortDefinition>();

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("Token",          "LicenseToken"),
        new("CanExecute",     "Boolean"),
        new("IsTrial",        "Boolean"),
        new("Tier",           "String"),
        new("DisplayName",    "String"),
        new("Entitlements",   "String", IsList: true),
        new("Status",         "String"),
        new("StatusText",     "String"),
        new("ShowAction",     "Boolean"),
        new("ActionLabel",    "String"),
        new("ShowSignOut",    "Boolean"),
        new("ShowEula",       "Boolean"),
        new("Email",          "String"),
        new("TrialDaysLeft",  "Integer"),
        new("ExpiresText",    "String"),
        new("HasSignedInBefore", "Boolean"),
    };

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        if (!_initialized)
        {
            // The flag is set before Initialize runs, so an Initialize that throws is not retried
            // on later runs in this session.
            _initialized = true;
            LicenseManager.Initialize();
        }
        var tok = LicenseManager.CurrentToken;
        var status = LicenseManager.Status;
        // A dev token counts as having accepted the EULA, so it never gets the EULA prompt.
        var eulaAccepted = EulaManager.IsAccepted || tok is { IsDev: true };
        // With no token, every field falls back to a neutral value (false, "none", "", an empty
        // list or 0). Only Token itself can be null.
        var result = new Dictionary<string, object?>
        {
            ["Token"]        = tok,
            ["CanExecute"]   = (tok?.CanExecute ?? false) && eulaAccepted,
            ["IsTrial"]      = tok?.IsTrial ?? false,
            ["Tier"]         = tok?.Tier ?? "none",
            ["DisplayName"]  = tok?.DisplayName ?? "",
            ["Entitlements"] = tok?.Entitlements ?? new List<string>(),
            ["Status"]       = status,
            ["StatusText"]   = LicenseManager.StatusText,
            ["ShowAction"]   = status is "activating" or "none",
            ["ActionLabel"]  = "Sign In",
            // Sign Out belongs in normal app chrome, not the tiny status widget.
            // Keep the port for graph compatibility, but do not turn it into a
            // giant "Sign out" button.
            ["ShowSignOut"]  = status is "active" or "trialing" or "offline-grace" or "dev" or "trial-expired",
            ["ShowEula"]     = tok?.CanExecute == true && !eulaAccepted,
            ["Email"]        = tok?.Email ?? "",
            ["TrialDaysLeft"]= tok?.TrialDaysLeft ?? 0,
            ["ExpiresText"]  = LicenseManager.ExpiresText,
            ["HasSignedInBefore"] = AccountHistory.HasSignedInBefore,
        };
        return NodeResult.Ok(result);
    }
}
