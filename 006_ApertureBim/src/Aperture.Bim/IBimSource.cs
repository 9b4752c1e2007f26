namespace Aperture.Bim
{
	using System.Collections.Generic;
	using System.Threading;

	/// <summary>
	/// A host reader.
	/// 
	/// Two methods, deliberately orthogonal: <see cref="Probe"/> is cheap and never touches geometry or a document, so the UI can ask
	/// 'does this host have a usable model' without paying for a read.
	/// 
	/// <see cref="ReadScene"/> is the only place a host calls its geometry API. Everything it returns is plain data.
	/// </summary>
	public interface IBimSource
	{
		BimProbe Probe();
		/// <summary>
		/// The default ReadSite and ListSources both call this, so each costs a full scene read
		/// unless a host overrides it.
		/// </summary>
		BimScene ReadScene(BimReadOptions options, CancellationToken ct = default);
		/// <summary>
		/// Everything a host declares about the project itself.
		///
		/// The default forwards to the scene because that is the same question, just not cheaper. A host that overrides ReadScene
		/// alone stays correct; it just keeps paying.
		/// </summary>
		BimSiteInfo ReadSite(BimReadOptions options, CancellationToken ct = default) => ReadScene(options, ct).Site;

		/// <summary>
		/// Every model a host has open, as totals rather than elements — what the picker lists before any model is chosen.
		///
		/// A default over <see cref="ReadScene"/> for the same reason <see cref="ReadSite"/> has one: a host that overrides ReadScene
		/// alone stays correct — its picker just keeps paying.
		/// </summary>
		IReadOnlyList<BimSourceInfo> ListSources(BimReadOptions options, CancellationToken ct = default) => BimSources.FromScene(ReadScene(options, ct));

		/// <summary>
		/// The distinct values of each filter field a host has seen. By default a host knows none.
		/// </summary>
		IReadOnlyDictionary<BimFilterKind, IReadOnlyList<string>> ListFilterValues(BimReadOptions options, CancellationToken ct = default) => new Dictionary<BimFilterKind, IReadOnlyList<string>>();
	}

	public readonly record struct BimProbe(bool Available, string HostName, string HostVersion, string DocumentKey, string Reason)
	{
		/// <summary>
		/// Unlike BimSinkProbe.NoHost, HostVersion here is an empty string rather than null.
		/// DocumentKey is still null, so only Available says whether a document exists.
		/// </summary>
		public static BimProbe NoHost(string reason) => new(false, "None", string.Empty, null, reason);
	}
}
