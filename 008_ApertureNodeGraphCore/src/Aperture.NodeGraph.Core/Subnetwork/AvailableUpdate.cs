using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json.Serialization;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// A subnetwork node whose resolved module version is OLDER than the module's current <c>LATEST</c> —
/// i.e. a candidate <c>↑ upgrade</c> (by the versioning resolution rules, an
/// UNVERSIONED reference resolves to <c>LATEST</c>; pinning a version is the OPT-OUT that can then
/// lag behind).
/// </summary>
public sealed class AvailableUpdate
{
    /// <summary>The consuming NODE's instance id (<c>NodeInstanceDef.Id</c>) whose subnetwork body
    /// references a module version that has a newer <c>LATEST</c> — the orange
    /// <c>↑ upgrade</c> ring target on the design canvas.</summary>
    [JsonInclude]
    public string SubnetworkId { get; set; } = "";

    /// <summary>The subnetwork node's referenced module path, as stored on the body.</summary>
    [JsonInclude]
    public string ReferencedPath { get; set; } = "";

    /// <summary>The PINNED version currently referenced. <c>null</c> means the reference is
    /// UNVERSIONED.</summary>
    [JsonInclude]
    public string? PinnedVersion { get; set; }

    /// <summary>The module's CURRENT <c>LATEST</c> version — the value a one-click upgrade re-pins
    /// the reference to.</summary>
    [JsonInclude]
    public string LatestVersion { get; set; } = "";
}

/// <summary>
/// Walks a graph's subnetwork nodes; for each whose reference resolves to a version folder that
/// differs from the module's current <c>LATEST</c>, emits an <see cref="AvailableUpdate"/>.
/// </summary>
public static class ModuleUpdateDetector
{
    /// <summary>
    /// Detect available upgrades for every reference-with-identity subnetwork node in
    /// <paramref name="graph"/>, relative to <paramref name="containingGraphDir"/>.
    /// </summary>
    public static IReadOnlyList<AvailableUpdate> Detect(
        GraphDefinition graph,

        string containingGraphDir,

        ModuleResolver resolver
    )
    {
        // Updates are collected in the order the nodes appear in graph.Nodes; only top-level nodes
        // are inspected, not nodes inside module bodies.
        var result = new List<AvailableUpdate>();

        foreach (var node in graph.Nodes)
        {
            if (!node.IsSubnetwork)
                continue;

            // The null-forgiving operator relies on IsSubnetwork meaning a Subnetwork body is
            // present.
            var body = node.Subnetwork!;

            // Embedded-only (no module reference) carries no version identity → nothing to update.
            if (string.IsNullOrEmpty(body.ReferencedPath))
                continue;

            var resolvedDir = resolver.ResolveVersionDirectory(
                body.ReferencedPath,

                body.ReferencedVersion,

                containingGraphDir
            );

            // References that cannot be resolved (missing module, missing version folder, or no
            // range match) are skipped here. ResolveAllReferences is what reports them as
            // diagnostics.
            if (resolvedDir is null)
                continue;

            // The resolved dir is <base>/versions/<ver>/ — walk up to the module base, then ask it
            // for its CURRENT LATEST.
            var versionsDir = Path.GetDirectoryName(resolvedDir) ?? resolvedDir;

            // Two levels up from the version folder, e.g. /lib/Physics.ngsubnet/versions/1.4.2 →
            // /lib/Physics.ngsubnet/versions → /lib/Physics.ngsubnet. The ?? fallback stops a path
            // root from turning into null.
            var moduleBaseDir = Path.GetDirectoryName(versionsDir) ?? versionsDir;

            var latest = ModuleResolver.ReadLatestVersion(moduleBaseDir);

            // A module without a usable LATEST pointer has nothing to compare against, so it
            // yields no update.
            if (string.IsNullOrEmpty(latest))
                continue;

            // Compare against the RESOLVED version folder name (not the raw body.ReferencedVersion,
            // which is null for an unversioned reference that resolves to LATEST).
            var resolvedVersion = Path.GetFileName(resolvedDir);

            if (string.IsNullOrEmpty(resolvedVersion))
                continue;

            // This is an ordinal comparison of folder names, not a semver ordering, so any textual
            // difference from LATEST is reported.
            if (string.Equals(resolvedVersion, latest, System.StringComparison.Ordinal))
                continue;

            // PinnedVersion keeps the raw body value: null when unversioned, or a range string
            // such as "^1.4.0". The comparison above used the resolved folder name instead.
            result.Add(
                new AvailableUpdate
                {
                    SubnetworkId = node.Id,

                    ReferencedPath = body.ReferencedPath!,

                    PinnedVersion = body.ReferencedVersion,

                    LatestVersion = latest,
                }
            );
        }

        return result;
    }
}
