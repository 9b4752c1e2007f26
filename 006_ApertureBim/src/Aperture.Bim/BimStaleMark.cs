namespace Aperture.Bim
{
	/// <summary>The host side that marks, or clears, the stale state on the sheets a study stamped.</summary>
	public interface IBimStaleMarker { }

	/// <summary>
	/// A request to mark, or clear, the stale state on the sheets a study stamped. It is plain data, so it can be built by one
	/// side and read by another without either referencing the other's types.
	/// </summary>
	public sealed class BimStaleMarkRequest
	{
		/// <summary>Who is asking, for the record.</summary>
		public required string Origin { get; init; }

		/// <summary>Mark or clear.</summary>
		public required bool Stale { get; init; }

		/// <summary>
		/// Defaults to empty rather than null when it is not set.
		/// </summary>
		public string Note { get; init; } = "";
	}

	/// <summary>What happened, without an exception.</summary>
	public readonly record struct BimStaleMarkResult(bool Ok, int Marked, string Reason)
	{
		/// <summary>
		/// Fine, Queued and NoSheet all set Ok, and only No reports failure, so Marked 0 with Ok
		/// true is not an error.
		/// </summary>
		public static BimStaleMarkResult Fine(int marked, string reason = "") => new(true, marked, reason);

		/// <summary>
		/// A request was accepted but the work is still running — not a failure.
		/// </summary>
		public static BimStaleMarkResult Queued(string reason) => new(true, 0, reason);

		/// <summary>
		/// Marked is always 0 on failure.
		/// </summary>
		public static BimStaleMarkResult No(string reason) => new(false, 0, reason);

		/// <summary>
		/// A model is open but none of its sheets belong to this study — a real answer, not a failure, with nothing marked.
		/// </summary>
		public static BimStaleMarkResult NoSheet() => new(true, 0, "No sheet from this study is in the host.");
	}
}
