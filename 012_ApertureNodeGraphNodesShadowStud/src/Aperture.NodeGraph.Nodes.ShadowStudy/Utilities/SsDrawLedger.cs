using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Aperture.Core;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Dev diagnostics for the ShadowStudy display conduit. For each consumer, over each reporting window:
///
///   draws/passes — how many passes it drew in, and how many it was reached without drawing,
///   items        — the volume it handled when it did draw.
///
/// <see cref="BeginPass"/> emits the tally to the log and resets it at most once a second.
/// <see cref="Mute"/> names consumers to suppress (comma-separated, or "all").
/// </summary>
internal static class SsDrawLedger
{
	public const string Raster = "raster";
	public const string Mesh = "mesh";
	public const string Silhouette = "silhouette";
	public const string Stroke = "stroke";
	public const string Areas = "areas";
	public const string Extent = "extent";
	public const string Hover = "hover";
	public const string Trace = "trace";

	private static long _passes;

	public static bool Enabled { get; set; }

	/// <summary>
	/// Comma-separated consumer names to suppress (case-insensitive).
	/// </summary>
	public static string Mute
	{
		get => _mute;
		set
		{
			// The set is built outside the lock and swapped in whole, so readers under the lock
			// see either the old set or the new one, never a half-filled one.
			var muted = new HashSet<string>(
				(value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
				StringComparer.OrdinalIgnoreCase);
			lock (_lock)
			{
				_mute = value ?? string.Empty;
				_muted = muted;
			}
			DiagLog.Info($"[SS] draw ledger mute = '{value}'");
		}
	}

	public static bool IsMuted(string name)
	{
		// An empty mute set returns before taking the lock.
		if (_muted.Count == 0) return false;
		lock (_lock)
			return _muted.Contains(name) || _muted.Contains("all");
	}

	/// <summary>A pass in which the consumer was reached but did not draw.</summary>
	public static void Seen(string name) => Bump(name, drew: false, items: 0);

	/// <summary>A pass that DID draw.</summary>
	public static void Drew(string name, int items = 1) => Bump(name, drew: true, items);

	private static void Bump(string name, bool drew, int items)
	{
		if (!Enabled) return;
		lock (_lock)
		{
			if (!_tally.TryGetValue(name, out var t))
				_tally[name] = t = new();
			// Draws and Passes do not overlap. A pass counts toward one or the other, never both.
			if (drew) { t.Draws++; t.Items += items; }
			else t.Passes++;
		}
	}

	public static void BeginPass()
	{
		if (!Enabled) return;
		lock (_lock) _passes++;
		// The stopwatch is read outside the lock, so two threads can both pass this check at once
		// and each call Flush; the second flush then reports a near-empty window.
		if (_sinceReport.ElapsedMilliseconds >= 1000)
			Flush();
	}

	/// <summary>Emit the tally and reset.</summary>
	public static void Flush()
	{
		lock (_lock)
		{
			// The timer is restarted even when nothing is reported, so an idle ledger logs at most
			// once a second.
			_sinceReport.Restart();
			if (_tally.Count == 0)
			{
				DiagLog.Info($"[SS] LEDGER passes={_passes} (no conduit reported)");
				return;
			}
			var parts = _tally
				.OrderBy(kv => kv.Key)
				.Select(kv => $"{kv.Key}:{kv.Value.Draws}/{kv.Value.Passes}" +
				              (kv.Value.Items > 0 ? $" items={kv.Value.Items}" : string.Empty));
			DiagLog.Info($"[SS] LEDGER passes={_passes} mute='{_mute}' | {string.Join(" | ", parts)}");
			_tally.Clear();
			_passes = 0;
		}
	}

	private static readonly object _lock = new();
	private static string _mute = string.Empty;
	private static HashSet<string> _muted = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Keys ignore case, so "Mesh" and "mesh" share one tally.
	/// </summary>
	private static readonly Dictionary<string, Tally> _tally = new(StringComparer.OrdinalIgnoreCase);
	private static readonly Stopwatch _sinceReport = Stopwatch.StartNew();

	private sealed class Tally
	{
		public long Passes;
		public long Items;
		public long Draws;
	}
}
