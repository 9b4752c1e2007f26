using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Aperture.Core;

/// <summary>
/// Stamps the files this plug-in writes onto disk, and refuses to read one back
/// unless the build that wrote it is the build reading it.
/// </summary>
/// <remarks>
/// Everything here is pure: no filesystem. Callers own it.
/// </remarks>
public static class Provenance
{
    /// <summary>A stable identity for a build.</summary>
    /// <remarks>
    /// SHA-256 over the Module Version IDs of this library's assembly and of the
    /// <paramref name="owner"/>'s assembly, shortened to 16 hex characters. An MVID that
    /// cannot be read counts as <c>unknown</c>.
    /// </remarks>
    public static string BuildIdFor(Type owner)
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));

        static string Mvid(Assembly assembly)
        {
            // The "N" format is 32 hex digits without hyphens.
            try { return assembly.ManifestModule.ModuleVersionId.ToString("N"); }
            catch { return "unknown"; }
        }

        var host = Mvid(owner.Assembly);
        var core = Mvid(typeof(Provenance).Assembly);
        using var sha = SHA256.Create();
        // Core first, then host, joined by "|", so a rebuild of either assembly changes the id.
        // The hex is uppercase, and only the first 16 characters (64 bits) are kept.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(core + "|" + host)))[..16];
    }

    /// <summary>The stamp to persist, for a file this build has just written.</summary>
    public static Stamp Current(Type owner, int schema) => new()
    {
        Build = BuildIdFor(owner),
        Schema = schema,
        WrittenUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>What to make of a stamp found on disk.</summary>
    public enum Verdict
    {
        /// <summary>This build wrote it. Read it.</summary>
        Fresh,

        /// <summary>Carries no build stamp.</summary>
        Unstamped,

        /// <summary>A different build. Its layout is not ours to read.</summary>
        DifferentBuild,

        /// <summary>Same build, different on-disk format.</summary>
        DifferentSchema,
    }

    /// <summary>
    /// Validates identity and format.
    /// </summary>
    public static Verdict Check(Stamp? found, Type owner, int schema)
    {
        // A null stamp and an empty Build are both Unstamped, and the schema is not looked at in
        // either case.
        if (found == null || string.IsNullOrEmpty(found.Build)) return Verdict.Unstamped;
        if (!string.Equals(found.Build, BuildIdFor(owner), StringComparison.Ordinal))
            return Verdict.DifferentBuild;
        // Build is checked before schema, so when both differ the verdict is DifferentBuild.
        if (found.Schema != schema) return Verdict.DifferentSchema;
        return Verdict.Fresh;
    }

    /// <summary>
    /// Whether a stamped derived artefact may be read, with a line saying why not.
    /// </summary>
    public static bool AcceptDerived(Stamp? found, Type owner, int schema, string artifact)
    {
        var verdict = Check(found, owner, schema);
        if (verdict == Verdict.Fresh) return true;

        // found is non-null for DifferentBuild and DifferentSchema, because Check returns
        // Unstamped for null. The ?. never takes its null path there.
        var why = verdict switch
        {
            Verdict.Unstamped => "it carries no build stamp",
            Verdict.DifferentBuild => $"it was written by build {Abbrev(found?.Build)}, this is {Abbrev(BuildIdFor(owner))}",
            Verdict.DifferentSchema => $"its format is v{found?.Schema}, this build reads v{schema}",
            _ => verdict.ToString(),
        };
        // Every rejection logs one line naming the artefact. A false return means the caller
        // discards the file and rebuilds it.
        DiagLog.Info($"[Provenance] Discarding the {artifact} cache — {why}. It will be rebuilt.");
        return false;
    }

    /// <summary>
    /// Enough of an identity to recognise in a log line, not enough to be a fingerprint.
    /// </summary>
    internal static string Abbrev(string? id) =>
        string.IsNullOrEmpty(id) ? "none" : id.Length <= 8 ? id : id[..8];

    /// <summary>
    /// Schema is 0 on a stamp that never set it, so it only matches a caller passing schema 0.
    /// </summary>
    public sealed class Stamp
    {
        /// <summary>The writing build's <see cref="Provenance.BuildIdFor"/>.</summary>
        public string? Build { get; set; }

        /// <summary>The writer's schema version for this file's format.</summary>
        public int Schema { get; set; }

        /// <summary>When it was written — for a human reading the file, not for a decision.</summary>
        public string? WrittenUtc { get; set; }
    }
}
