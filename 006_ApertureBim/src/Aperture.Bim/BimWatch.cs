namespace Aperture.Bim
{
	/// <summary>The host's edit events for one document, handed on as <see cref="BimChangeNotice"/>s until stopped.</summary>
	public interface IBimWatcher
	{
		/// <summary>
		/// Fine and No differ only in the Ok flag; both carry the caller's reason text unchanged.
		/// </summary>
		BimWatchResult Start(string documentKey, System.Action<BimChangeNotice> onChange);

		void Stop();
	}

	/// <summary>The outcome of a watch check, with the reason for it.</summary>
	public readonly record struct BimWatchResult(bool Ok, string Reason)
	{
		public static BimWatchResult Fine(string reason) => new(true, reason);

		public static BimWatchResult No(string reason) => new(false, reason);
	}
}
