namespace Aperture.Bim
{
	/// <summary>The outcome of a watch check, with the reason for it.</summary>
	public readonly record struct BimWatchResult(bool Ok, string Reason)
	{
		public static BimWatchResult Fine(string reason) => new(true, reason);

		public static BimWatchResult No(string reason) => new(false, reason);
	}
}
