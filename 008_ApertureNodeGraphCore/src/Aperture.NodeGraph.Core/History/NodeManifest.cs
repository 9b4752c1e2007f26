using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Aperture.NodeGraph.Core.History;

/// <summary>
/// A self-describing record of the non-node environment one graph version needs to execute:
/// the scripted node bodies it references (the live per-graph SOURCE, per invariant A23) and
/// the OPTIONAL plugin packages it needs. A graph version references scripts and plugins and
/// never contains their binaries, so without a manifest a time machine can restore the graph but
/// cannot rebuild what it ran. Capture-only: recording this introduces no node and changes no
/// behavior, so it is always correct to attach it to a checkpoint.
/// </summary>
public sealed record NodeManifest(
    IReadOnlyList<NodeManifest.ScriptEntry> Scripts,
    IReadOnlyList<NodeManifest.PackageEntry> Packages)
{
    /// <summary>Stable 16-hex-character content hash of a text (the scripted-node SourceHash scheme).</summary>
    public static string ComputeHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16).ToLowerInvariant();

    /// <summary>Stable 16-hex-character hash of a file's bytes.</summary>
    public static string ComputeFileHash(string path)
    {
        // A missing or unreadable path throws to the caller; using releases the handle even when
        // hashing fails.
        using var stream = System.IO.File.OpenRead(path);
        // The SHA-256 digest is 64 hex characters; keeping the first 16 keeps its first 8 bytes.
        // Raw bytes are hashed, so a file with a BOM hashes differently from ComputeHash of its
        // decoded text.
        return Convert.ToHexString(SHA256.HashData(stream)).Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>One scripted node body used by the graph, keyed by its per-graph script TypeId.</summary>
    public sealed record ScriptEntry(string TypeId, string SourceHash, string Source);

    /// <summary>One plugin a graph needs (OPTIONAL-PLUGINS), recorded as identity + version, never its binary.</summary>
    public sealed record PackageEntry(string TypeId, string AssemblyName, string AssemblyHash, string Version);
}
