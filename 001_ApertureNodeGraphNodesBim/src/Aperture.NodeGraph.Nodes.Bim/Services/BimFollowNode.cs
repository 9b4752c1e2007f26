using System;
using System.Collections.Generic;
using Aperture.Bim;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Rhino;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// The action that switches following on or off, and reports where it stands.
///
/// <para>The toggle and the report are the same thing. What is reported is the
/// live state of the driver rather than what was asked.</para>
/// </summary>
[NodeComponent(Category = "BIM", Subcategory = "Action",
    Description = "Follows the BIM host's own edits, applying each one to the Rhino document.")]
public sealed class BimFollowNode : IAlwaysDirtyNode
{
    public string NodeTypeId => "bim.live.follow";
    public string DisplayName => "Follow BIM Edits";

    /// <summary>
    /// Runtime serial number of the document already known to hold an ingest.
    /// </summary>
    private uint _ingestedDoc;

    /// <summary>What the last attempt to start gave back — so the answer does not
    /// depend on this node running again to stay true.</summary>
    private string? _refusal;

    /// <summary>
    /// The live session a catch-up re-ingest has already been requested for, if any.
    /// </summary>
    private object? _caughtUpFor;

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var driver = BimLiveDriver.Instance;

        var asked = ctx.Get<bool>("Follow", false);
        var session = driver.Session;

        var refusal = BimEntitlement.Refusal(ctx.RuntimeLicenseToken);
        var docKey = (ctx.Get<string>("DocumentKey", "") ?? "").Trim();
        var stamp = (ctx.Get<string>("Stamp", "") ?? "").Trim();

        var blocked = refusal ?? (!ctx.Get<bool>("Available", false) ? "no BIM host is ready to read from"
            : docKey.Length == 0 ? "the host has no document open"
                : !HasBeenIngested(stamp) ? "confirm a filter first, then this can follow the model"
                : null);

        if (!asked)
        {
            _refusal = null;
            _caughtUpFor = null;
            if (session is not null && session.State != BimLiveState.Stopped)
                driver.Stop("you switched it off");
        }
        else if (blocked is not null)
        {
            if (driver.IsFollowing) driver.Stop(blocked);
        }
        else if (session?.State != BimLiveState.Failed && !driver.IsFollowing)
            StartListening(ctx, driver, docKey);

        var following = driver.IsFollowing;
        var state = driver.Session?.State ?? BimLiveState.Stopped;
        var status = blocked is not null && !following ? Capitalise(blocked)
            : _refusal is not null && asked && !following ? _refusal
            : driver.StatusAt(DateTime.UtcNow);

        return NodeResult.Ok(new()
        {
            ["Following"] = following,
            ["Status"] = status,
            ["fragment"] = Fragment(ctx.NodeId, status, state, asked, following, driver.Session?.FiltersBehind == true),
        });
    }

    /// <summary>
    /// The banner under the switch. Shown only when there is something true to say:
    /// following failed, it was asked for but is not running, or the filters are
    /// behind the model.
    /// </summary>
    private static FormFragment Fragment(string nodeId, string status, BimLiveState state, bool asked, bool following, bool filtersBehind)
    {
        var failed = state == BimLiveState.Failed;
        var visible = failed || (asked && !following) || (following && filtersBehind);

        var properties = new Dictionary<string, object?>
        {
            ["intent"] = failed ? "warn" : "info",
            ["message"] = status,
            ["state"] = state switch
            {
                BimLiveState.Following => "following",
                BimLiveState.Paused    => "paused",
                BimLiveState.Failed    => "failed",
                _                      => "idle",
            },
        };

        return new FormFragment(nodeId, "core.form.banner", "control", status, properties,
            new Dictionary<string, object?> { ["enabled"] = true, ["visible"] = visible }, Array.Empty<FormFragment>(), null);
    }

    private static string Capitalise(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..] + (s.EndsWith('.') ? "" : ".");

    /// <summary>
    /// True when a stamp is given, or when the active document already holds
    /// ingested BIM objects.
    /// </summary>
    private bool HasBeenIngested(string stamp)
    {
        if (stamp.Length > 0) // token-stamped producer: vacuously satisfied.
            return true;

        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return false;
            if (_ingestedDoc != 0 && _ingestedDoc == doc.RuntimeSerialNumber)
                return true;

            if (BimMaterialiser.Census(doc).Count == 0)
                return false;

            _ingestedDoc = doc.RuntimeSerialNumber;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A plain reason for the user. Revit answers "API context not available" when
    /// another window holds its API; that case gets a sentence saying how to recover.
    /// </summary>
    private static string Explain(string? reason)
    {
        var raw = (reason ?? "").Trim();
        if (raw.Length == 0)
            return "Revit refused to report its changes, without saying why.";
        if (!raw.Contains("API context", StringComparison.OrdinalIgnoreCase))
            return raw;

        return "Revit would not accept this while another window had it. " +
               "Click into the Rhino window, then switch the Live Revit link off and on again.";
    }

    /// <summary>
    /// Starts following the host document, and once per live session asks the
    /// ingest node to run again to pick up what changed while following was off.
    /// </summary>
    private void StartListening(NodeExecutionContext ctx, BimLiveDriver driver, string docKey)
    {
        var prefix = ctx.Get<string>("LayerPrefix", "") ?? "";
        var detail = BimIngestNode.ParseDetail(ctx.Get<string>("Detail", "") ?? "");
        var rules = BimFilterRulesJson.Parse(ctx.Get<string>("Rules", ""));
        var roles = BimIngestNode.RolesFor(ctx, new BimReadOptions { Rules = rules });

        var read = driver.Start(new BimLiveRequest
        {
            DocumentKey = docKey,
            ReadOptions = () => new BimReadOptions
            {
                TargetUnits = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters,
                LayerPrefix = prefix,
                Detail = detail,
                IncludeLinks = true,
                Rules = rules,
            },
            Relabel = scene => BimRoleLayers.Apply(scene, roles, prefix).Scene,
            RecheckBudget = BimLiveSession.RecheckBudgetFor(rules),
            Log = DiagLog.Info,
        });

        _refusal = read.Ok ? null : Explain(read.Reason);
        if (!read.Ok)
        {
            DiagLog.Info($"[BIM] could not follow edits: {read.Reason}");
            return;
        }

        // Only once per session.
        var session = driver.Session;
        if (session is null || ReferenceEquals(session, _caughtUpFor))
            return;

        var ingestId = ctx.Get<string>("IngestNodeId", "") ?? "";
        if (ingestId.Length == 0)
            return;

        _caughtUpFor = session;

        DiagLog.Info($"[BIM] following: re-ingesting once, to pick up anything changed while it was off.");
        BimForcedRefresh.ArmOnce();
        GraphTriggerNotifier.RequestTrigger(ingestId);
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Follow", "Boolean", false, true),
        new PortDefinition("Stamp", "Text", false, true),
        new PortDefinition("Available", "Boolean", false, true),
        new PortDefinition("DocumentKey", "Text", false, true),
        new PortDefinition("ScenePath", "Text", false, true),
        new PortDefinition("LayerPrefix", "Text", false, true),
        new PortDefinition("Detail", "Text", false, true),
        new PortDefinition("Roles", "Text", false, true),
        new PortDefinition("Rules", "Text", false, true),
        new PortDefinition("IngestNodeId", "Text", false, true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Following", "Boolean", false, false),
        new PortDefinition("Status", "Text", false, false),
        new PortDefinition("fragment", "FormFragment", false, false),
    };
}
