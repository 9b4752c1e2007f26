namespace Aperture.Bim
{
	using System;

	/// <summary>
	/// A host's documented version floor for BIM ingest, as one value.
	/// </summary>
	/// <remarks>
	/// The host version's <see cref="Version.Major"/> is read as <c>year - 2000</c>, so the comparison and the refusal text live
	/// in one place instead of being restated at every call site.
	/// </remarks>
	public readonly record struct BimVersionFloor(int Major, int Minor, string Display)
	{
		/// <summary>Whether a host at this (Major, Minor) sits at or past the floor.</summary>
		public bool Allows(int major, int minor) => major > Major || (major == Major && minor >= Minor);

		/// <summary>
		/// The refusal text for a host below the floor, or <c>null</c> when the host is at or past it.
		///
		/// A version that cannot be read as a year — none at all, or a <see cref="Version.Major"/> outside 20–99 — is not refused
		/// and gives <c>null</c>.
		/// </summary>
		public string Refuse(Version hostVersion, string displayName)
		{
			if (hostVersion is null) return null;
			// A major outside the two-digit year range is not a version this floor can judge.
			if (hostVersion.Major is < 20 or >= 100) return null;
			// Minor only counts when the majors are equal: against a floor of (24, 1), 24.0 is
			// refused while 25.0 passes.
			if (Allows(hostVersion.Major, hostVersion.Minor)) return null;
			// The major is turned back into a year for display, so Major 23 with Minor 1 reads as
			// 2023.1.
			return $"Aperture needs {displayName} {Display} or newer for BIM ingest. " +
				$"This is {displayName} {2000 + hostVersion.Major}.{hostVersion.Minor}.";
		}
	}
}
