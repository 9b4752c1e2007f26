namespace Aperture.Bim
{
	using System;
	using System.Collections.Generic;

	/// <summary>What a host can say about whether it can be written to, and which target it would write into.</summary>
	public readonly record struct BimSinkProbe(bool Available, string HostName, string TargetKey, string Reason)
	{
		/// <summary>
		/// A missing host reports HostName "None" and a null TargetKey, so check Available before
		/// reading the key.
		/// </summary>
		public static BimSinkProbe NoHost(string reason) => new(false, "None", null, reason);
	}

	/// <summary>
	/// The outcome of a stamp: what was drawn, what was left out, and whether the host's views were brought up to date.
	/// </summary>
	public sealed class BimSinkResult
	{
		public bool Ok { get; }

		public string Summary { get; }

		public int Drawn { get; }

		public int Frames { get; }

		public BimSheetExclusions Excluded { get; }

		public IReadOnlyList<string> Warnings { get; }

		public string Diagnostics { get; }

		/// <summary>
		/// Init-only, so the view counts are set after construction. If left unset they stay zero
		/// and Reconciled is false even when Ok is true.
		/// </summary>
		public int ViewsRedrawn { get; init; }

		public int ViewsVerifiedCurrent { get; init; }

		/// <summary>Whether the stamp succeeded and at least one view was redrawn or confirmed current.</summary>
		public bool Reconciled => Ok && (ViewsRedrawn > 0 || ViewsVerifiedCurrent > 0);

		public BimSinkResult(bool ok, string summary, int drawn, int frames, BimSheetExclusions excluded, IReadOnlyList<string> warnings = null, string diagnostics = null)
		{
			Ok = ok;
			// Null summaries, warnings and diagnostics become empty values, so readers never need
			// a null check on these three.
			Summary = summary ?? "";
			Drawn = drawn;
			Frames = frames;
			Excluded = excluded;
			Warnings = warnings ?? Array.Empty<string>();
			Diagnostics = diagnostics ?? "";
		}

		/// <summary>
		/// The reason goes in Summary. Excluded is all zeros here, so its Describe() gives null.
		/// </summary>
		public static BimSinkResult Fail(string why) => new(false, why, 0, 0, default, Array.Empty<string>());
	}

	/// <summary>
	/// The elements a sheet could not draw, counted by reason.
	/// </summary>
	/// <remarks>
	/// <see cref="Describe"/> turns the counts into the sentence that says why elements are missing.
	/// </remarks>
	public readonly record struct BimSheetExclusions(int Vertical, int Angled, int NoGeometry, int Degenerate)
	{
		public int Total => Vertical + Angled + NoGeometry + Degenerate;

		public string Describe()
		{
			// Null rather than an empty sentence, so a caller can skip the line entirely.
			if (Total == 0) return null;
			var parts = new List<string>();
			if (Vertical > 0) parts.Add(Vertical + " on vertical surfaces");
			if (Angled > 0) parts.Add(Angled + " on angled surfaces");
			if (NoGeometry > 0) parts.Add(NoGeometry + " with no ring geometry");
			if (Degenerate > 0) parts.Add(Degenerate + " whose rings were unusable");
			// The plan-element explanation fits only when every exclusion is orientation-based.
			// Vertical 2 with Degenerate 1 gives "Not drawn: 2 on vertical surfaces, 1 whose rings
			// were unusable."
			var why = Vertical + Angled > 0 && NoGeometry + Degenerate == 0
				? " — a filled region is a plan element. Their area is still in the table."
				: ".";
			return "Not drawn: " + string.Join(", ", parts) + why;
		}
	}
}
