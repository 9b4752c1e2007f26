namespace Aperture.Bim;

/// <summary>
/// Everything the driver needs to apply one settled batch - nothing it can ask the UI for later, because
/// by then the user may well have clicked something else.
///
/// Read options are a <b>function</b>, not a value, and that is deliberate: they carry the category set
/// and - more importantly - a checkbox state, and a user may well change those between sending the
/// original context and a follow firing. Capturing them once would quietly read with outdated filters.
/// The relabel is equally a function because it captures the real model map for this session.
/// </summary>
public sealed class BimLiveRequest
{
    /// <summary>The host document this applies to - the one the change arrived from. A batch for any
    /// other document is ignored, not applied to whatever happens to be active.</summary>
    public required string DocumentKey { get; init; }

    /// <summary>Read options as they stand <i>now</i>. See the class note: this is read fresh per batch.</summary>
    public required Func<BimReadOptions> ReadOptions { get; init; }

    /// <summary>Stamp the read with the real, reversible model map. Returns the scene unchanged when
    /// there is nothing to relabel with.</summary>
    public required Func<BimScene, BimScene> Relabel { get; init; }

    /// <summary>Where driver problems are reported. Optional - following still runs without a log.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>How many filter-read edits the session may re-check - see
    /// <see cref="BimLiveSession.RecheckBudgetFor"/>.</summary>
    public int RecheckBudget { get; init; }

    /// <summary>How often the driver checks for a settled batch.</summary>
    public TimeSpan PollEvery { get; init; } = TimeSpan.FromMilliseconds(100);
}
