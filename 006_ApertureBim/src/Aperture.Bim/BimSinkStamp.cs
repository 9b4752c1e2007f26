/*
 * Packs a sheet's plan hash and an optional frame identity into one '|'-separated string, and
 * reads it back. FrameIdOf turns a frame's UTC time into its tick count. FrameKeyOf hashes the
 * frame's label, id, regions, colours, opacities and ring coordinates, so a frame written with
 * different content gets a different key.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Rhino.Geometry;

namespace Aperture.Bim;

/// <summary>The plan hash a sheet was written from, plus the frame it was written for.</summary>
public readonly record struct BimSinkStamp(string PlanHash, string FrameId, string FrameKey)
{
    private const char Separator = '|';

    public bool HasFrame => FrameId.Length > 0 && FrameKey.Length > 0;

    public string Pack()
    {
        // If either frame part is non-empty, all three fields are written so Parse can split them
        // back into place; if both are empty, only the hash is written.
        if (FrameId.Length != 0 || FrameKey.Length != 0)
            return PlanHash + Separator + FrameId + Separator + FrameKey;
        return PlanHash;
    }

    public static BimSinkStamp Parse(string raw)
    {
        string text = raw ?? "";
        if (text.Length == 0) return new BimSinkStamp("", "", "");
        string[] parts = text.Split(Separator);
        // With fewer than three parts, only the first is kept as the hash: "abc" gives
        // ("abc","",""), and "abc|123" also loses the 123.
        if (parts.Length < 3) return new BimSinkStamp(parts[0], "", "");
        return new BimSinkStamp(parts[0], parts[1], parts[2]);
    }

    public static string FrameIdOf(BimSheetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return FrameIdOf(frame.WhenUtc);
    }

    public static string FrameIdOf(DateTime whenUtc) => whenUtc.Ticks.ToString(CultureInfo.InvariantCulture);

    public static string FrameKeyOf(BimSheetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var sb = new StringBuilder(1024);
        sb.Append(frame.Label).Append(Separator).Append(FrameIdOf(frame));
        foreach (BimSheetRegion region in frame.Regions)
        {
            sb.Append("\nR:").Append(region.CategoryKey)
              .Append(':').Append(region.Rgb.ToHex())
              .Append(':').Append(region.OpacityPct.ToString(CultureInfo.InvariantCulture));
            Ring(sb, region.Outer);
            foreach (Polyline hole in region.Holes)
                Ring(sb, hole);
        }
        return Digest(sb.ToString());
    }

    private static void Ring(StringBuilder sb, Polyline ring)
    {
        // A null ring writes ";L0" with no points, which is the same text an empty ring produces.
        sb.Append(";L").Append(ring?.Count ?? 0);
        if (ring is null) return;
        foreach (Point3d p in ring)
        {
            sb.Append(';').Append(p.X.ToString("0.######", CultureInfo.InvariantCulture))
              .Append(',').Append(p.Y.ToString("0.######", CultureInfo.InvariantCulture))
              .Append(',').Append(p.Z.ToString("0.######", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Keeps the first 6 of SHA-256's 32 bytes, giving 12 lowercase hex digits.
    /// </summary>
    private static string Digest(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 6).ToLowerInvariant();
}
