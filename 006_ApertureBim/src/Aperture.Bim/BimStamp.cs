/*
 * Builds short content stamps: text, or a seed plus keyed integer parts, is hashed with SHA-256
 * and cut to 12 hex digits. The result is paired with the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Aperture.Bim;

/// <summary>A short content hash and the time it was read.</summary>
public readonly record struct BimStamp(string ContentHash, DateTime ReadUtc)
{
    public static readonly BimStamp None = new(string.Empty, default);

    /// <summary>
    /// A null or an empty hash both count as none. Record equality also compares ReadUtc, so two
    /// equal hashes read at different times are unequal.
    /// </summary>
    public bool IsNone => string.IsNullOrEmpty(ContentHash);

    public override string ToString() => IsNone ? "(none)" : $"{ContentHash} @ {ReadUtc:u}";

    public static BimStamp FromText(string text) => new(Digest(text), DateTime.UtcNow);

    public static BimStamp FromParts(string seed, IEnumerable<(string, int, int)> parts) =>
        FromParts(seed, parts.Select(p => (p.Item1, p.Item2, p.Item3, "")));

    /// <summary>Hashes the seed and the parts, ordered by key so enumeration order does not matter.</summary>
    public static BimStamp FromParts(string seed, IEnumerable<(string, int, int, string)> parts)
    {
        var sb = new StringBuilder(seed ?? "");
        // OrderBy is stable, so parts that share a key keep their input order. Example: seed "s"
        // with ("b",1,2) and ("a",3,4) hashes "s|a:3:4|b:1:2".
        foreach (var (key, first, second, extra) in parts.OrderBy(p => p.Item1, StringComparer.Ordinal))
        {
            sb.Append('|').Append(key).Append(':').Append(first).Append(':').Append(second);
            // An empty extra adds nothing, so the three-value overload hashes the same as four
            // values with "".
            if (!string.IsNullOrEmpty(extra)) sb.Append(':').Append(extra);
        }
        return new BimStamp(Digest(sb.ToString()), DateTime.UtcNow);
    }

    private static string Digest(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 6).ToLowerInvariant();
}
