namespace Aperture.Bim
{
	using System.Threading;

	/// <summary>
	/// The write side, deliberately a peer of <see cref="IBimSource"/> rather than a member of it: adding a member there would have
	/// forced a write path onto every reader.
	/// </summary>
	public interface IBimSink
	{
		/// <summary>Whether this host can accept a stamp right now, and why not. No host is not an error; it is this answer false.</summary>
		BimSinkProbe Probe();

		/// <summary>
		/// Stamp a plan: element provenance first, then the classified 2D sheet when the plan carries one. The two are independent
		/// results — a study whose plan is empty still wants its outcomes stamped, and that must not be reported as a failure of them.
		/// </summary>
		BimSinkResult Publish(BimSheetPlan plan, CancellationToken ct = default);

		/// <summary>Remove every artifact stamped by <paramref name="origin"/>. That is the whole of what this sink ever writes.</summary>
		BimSinkResult Clear(string origin, CancellationToken ct = default);

		/// <summary>
		/// <see cref="Publish"/> with no operator attached — the path scheduled-run delivery takes. By default it is the same as
		/// <see cref="Publish"/>; a host that raises UI while stamping overrides it to avoid doing so.
		/// </summary>
		public BimSinkResult PublishUnattended(BimSheetPlan plan, CancellationToken ct = default) => Publish(plan, ct);

		/// <summary>
		/// Whether a stamp is sure to end this way before it runs, so a delivery that cannot be delivered stands down before it
		/// publishes. A sink with nothing to ask answers 'fine'.
		/// </summary>
		public BimPublishPreflight PreflightPublish(BimPublishIntent intent) => BimPublishPreflight.Fine;
	}
}
