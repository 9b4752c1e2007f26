#nullable disable
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

/// <summary>
/// The date formats a date element may name.
/// </summary>
internal static class SsTagDateFormats
  {

  /// <summary>The presets, top to bottom. The first is the default.</summary>
  public static readonly (string Level, string Label, string Pattern)[] Presets =
  [
    ("long", "9 Mar 2026 · 14:30", "d MMM yyyy '·' HH:mm"),
    ("iso", "2026-03-09 14:30", "yyyy-MM-dd HH:mm"),
    ("us", "Mar 9, 2026 2:30 PM", "MMM d, yyyy h:mm tt"),
    ("date", "9 Mar 2026", "d MMM yyyy"),
    ("time", "14:30", "HH:mm"),
  ];

  /// <summary>The .NET pattern behind a date element — the free pattern for "custom" (or
  /// <c>yyyy-MM-dd HH:mm</c> when it is blank), otherwise the named preset's, falling back to the
  /// first preset.</summary>
  public static string Pattern(SsTagDateSpec spec)
    {
    // The match is exact and case-sensitive, so "Custom" falls through to the preset lookup.
    if (spec.Preset == "custom")
      return !string.IsNullOrWhiteSpace(spec.Pattern) ? spec.Pattern : "yyyy-MM-dd HH:mm";
    // With no matching level (a null or unknown Preset), FirstOrDefault gives the default tuple,
    // whose Pattern is null, so the first preset's pattern is used.
    return Presets.FirstOrDefault(p => p.Level == spec.Preset).Pattern ?? Presets[0].Pattern;
    }
  }
