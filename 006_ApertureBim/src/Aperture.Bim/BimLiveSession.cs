namespace Aperture.Bim;

/// <summary>Where a live-follow session stands; Paused is a Following that waits for the host.</summary>
public enum BimLiveState { Stopped, Following, Paused, Failed }

/// <summary>
/// The state of one live-follow session, and the decisions that move it between states.
///
/// Lives next to the rest of the bridge because it is precisely the policy part: deciding that following
/// stopped, or over-filled, is testable without Rhino or Revit. The I/O it drives
/// (<c>BimLiveDriver</c>) is the thin part that goes in the live test plan.
/// </summary>
public sealed class BimLiveSession
{
    /// <summary>Hard ceiling on distinct held elements, whatever else the journal says.</summary>
    public const int HardCap = 20000;

    /// <summary>
    /// True once a scope re-check could not finish, until <see cref="FiltersCaughtUp"/> is called.
    /// </summary>
    public bool FiltersBehind { get { lock (_gate) return _filtersBehind; } }

    /// <summary>
    /// Set only by FiltersFellBehind and cleared only by FiltersCaughtUp, so it outlives Stopped,
    /// Failed and Started alike.
    /// </summary>
    private bool _filtersBehind;

    /// <summary>The re-check budget for a session that saw a filter, and the fallback budget.</summary>
    public const int DefaultRecheckBudget = 200;

    /// <summary>
    /// The session's budget: kept changed elements it holds <i>or</i> echoed ids it is suppressing,
    /// together, so one number bounds its whole working set. Whichever bound trips first ends the
    /// session in <see cref="BimLiveState.Failed"/> and says why.
    /// </summary>
    public int Budget { get; }

    /// <summary>
    /// How many of those may be <i>filter-read edits the session could not re-check</i> - see
    /// <see cref="RecheckBudgetFor"/>. Zero for a session that never saw a filter.
    /// </summary>
    public int RecheckBudget { get; }

    /// <summary>
    /// Capped at HardCap rather than Budget. It is called outside _gate, by Record, TryTakeWork,
    /// Stopped, Failed and PendingCount.
    /// </summary>
    private readonly BimChangeJournal _journal;
    /// <summary>
    /// Guards state, reason, counters, the pending scope report and the filters flag; every read of
    /// these goes through it.
    /// </summary>
    private readonly object _gate = new();
    private BimLiveState _state = BimLiveState.Stopped;
    private string _reason = "";
    private int _editsApplied;
    private int _batchesApplied;
    /// <summary>
    /// Only read once _batchesApplied is above zero, so its default value is never shown to the
    /// user.
    /// </summary>
    private DateTime _lastAppliedUtc;

    // What the last batch came to and what the scope re-check took away. Remembered rather than logged
    // at the time, because the caller that takes the reading is the one that holds the log callback.
    private int _lastConsidered;
    private int _lastDropped;
    private bool _scopeReportPending;

    /// <param name="budget">Kept changed elements + echo-suppressed ids together. Below 1 falls back to
    /// <see cref="DefaultRecheckBudget"/>.</param>
    public BimLiveSession(string documentKey, TimeSpan? quiet = null, TimeSpan? maxAge = null, int budget = DefaultRecheckBudget, int recheckBudget = 0)
    {
        DocumentKey = documentKey;
        // 0 and below mean "no budget from the caller", not "no budget".
        Budget = budget < 1 ? DefaultRecheckBudget : budget;
        // A negative re-check budget is clamped to 0, so the session allows no unchecked
        // filter-read edits.
        RecheckBudget = recheckBudget < 0 ? 0 : recheckBudget;
        _journal = new BimChangeJournal(documentKey, quiet, maxAge, HardCap);
    }

    /// <summary>The document this session follows - batches for any other document are ignored.</summary>
    public string DocumentKey { get; }

    public BimLiveState State { get { lock (_gate) return _state; } }

    /// <summary>Why following stopped or failed; empty while it is still going.</summary>
    public string Reason { get { lock (_gate) return _reason; } }

    public int EditsApplied { get { lock (_gate) return _editsApplied; } }

    /// <summary>True while edits are being watched for and applied - <see cref="BimLiveState.Following"/>
    /// and <see cref="BimLiveState.Paused"/> both, since Paused is only ever a Following that is waiting.</summary>
    public bool IsFollowing => State is BimLiveState.Following or BimLiveState.Paused;

    /// <summary>Edits recorded but not yet applied - what the user would lose if they walked away now.</summary>
    public int PendingCount => _journal.PendingCount;

    /// <summary>
    /// Following has been switched on - typically once the very first read has happened, since only a
    /// read teaches the session what the model's filters are.
    /// </summary>
    public void Started()
    {
        // Clears the reason, but leaves the journal and the applied counters as they were.
        lock (_gate) { _state = BimLiveState.Following; _reason = ""; }
    }

    /// <summary>Following switched off - by the user, by a switch of document, or by the host going away.</summary>
    public void Stopped(string reason)
    {
        // The state changes before the journal is cleared, so later Record calls already return
        // false by the time it empties.
        lock (_gate) { _state = BimLiveState.Stopped; _reason = reason ?? ""; }
        _journal.Clear(); // nothing still held is applied after the user has moved on
    }

    /// <summary>Following stopped in error - tells the user why, and how to get their edits back in.</summary>
    public void Failed(string reason)
    {
        // A blank reason gets default text, so the Failed status never ends in an empty "Stopped —
        // ".
        lock (_gate) { _state = BimLiveState.Failed; _reason = string.IsNullOrWhiteSpace(reason) ? "Following stopped." : reason; }
        _journal.Clear();
    }

    /// <summary>Record one change. No-op unless following - a stopped session never accumulates quietly.</summary>
    public bool Record(BimChangeNotice notice)
    {
        // Paused still records, because IsFollowing covers it; edits made while the host says no
        // are kept for the next allowed tick.
        if (!IsFollowing) return false;
        return _journal.Record(notice);
    }

    /// <summary>Say what the last batch came to - taken by the caller, who holds the log callback, so
    /// the session never logs from inside its own gate.</summary>
    public bool TryTakeScopeReport(out int considered, out int dropped)
    {
        lock (_gate)
        {
            // The outs are filled even when no report is pending. The flag makes each report taken
            // at most once.
            considered = _lastConsidered;
            dropped = _lastDropped;
            if (!_scopeReportPending) return false;
            _scopeReportPending = false;
            return true;
        }
    }

    /// <summary>
    /// The batch to apply, if one is settled and applying is safe right now. Called by the driver on a
    /// timer; cheap when there is nothing to do.
    ///
    /// <paramref name="applyingAllowed"/> is the host's standing answer to "is it safe to touch the
    /// model?". While it is false the session is <i>Paused</i> and nothing is taken from the journal, so
    /// the very next tick that is allowed applies what waited. <i>Paused</i> is only ever telling the
    /// user that nothing is updating; it is not where the changes went.
    /// </summary>
    public bool TryTakeWork(DateTime nowUtc, bool applyingAllowed, out BimChangeBatch batch, IReadOnlySet<long>? known = null)
    {
        batch = BimChangeBatch.Empty;

        // Drive the Following⇄Paused transition off the host's answer rather than deciding it twice.
        lock (_gate)
        {
            // Only Following and Paused swap here. Stopped and Failed ignore applyingAllowed and
            // leave without touching the journal.
            if (_state == BimLiveState.Following && !applyingAllowed) _state = BimLiveState.Paused;
            else if (_state == BimLiveState.Paused && applyingAllowed) _state = BimLiveState.Following;
            if (_state != BimLiveState.Following) return false;
        }

        // When nothing is settled the previous scope report is left as it was.
        if (!_journal.TryTake(nowUtc, out var settled)) return false;

        // Narrow to what this study actually ingested, <b>before</b> the budget is spent. What was
        // considered and what was left out is remembered for the caller to report.
        var scoped0 = BimChangeScope.Restrict(settled, known, Budget, RecheckBudget);
        batch = scoped0.Batch;
        lock (_gate)
        {
            _lastConsidered = scoped0.Considered;
            _lastDropped = scoped0.Dropped;
            // A batch with nothing considered raises no report.
            _scopeReportPending = scoped0.Considered > 0;
        }

        // A re-check that could not finish is said on the Update button's status.
        if (scoped0.RecheckIncomplete) FiltersFellBehind();

        // Over budget, before or after narrowing, fails the session: "confirm a filter on the whole
        // model" is the cure for both.
        if (settled.OverBudget || scoped0.OverBudget)
        {
            Failed($"Revit changed a lot at once ({scoped0.Held} elements, over the {Budget} " +
                   "this can follow). Confirm any filter to re-read the whole model.");
            batch = BimChangeBatch.Empty;
            return false;
        }
        // True only when something survived narrowing.
        return !batch.IsEmpty;
    }

    /// <summary>Record that a batch was applied successfully - surfaced in <see cref="StatusAt"/>.</summary>
    public void Applied(int elements, DateTime atUtc)
    {
        lock (_gate)
        {
            // Negative counts add nothing, so EditsApplied never goes down. Every call counts as a
            // batch, even with zero elements, which moves the status off "no edits yet".
            _editsApplied += Math.Max(0, elements);
            _batchesApplied++;
            _lastAppliedUtc = atUtc;
        }
    }

    // --------------------------------------------------------------------
    // The re-check budget applies <b>only when a filter actually ran</b>: without one there is no
    // re-check to bound.
    // --------------------------------------------------------------------

    /// <summary>
    /// The re-check budget for a session read with these rules: <see cref="DefaultRecheckBudget"/> when
    /// there is at least one rule, zero otherwise.
    /// </summary>
    public static int RecheckBudgetFor(IReadOnlyList<BimFilterRule>? rules)
        => rules is { Count: > 0 } ? DefaultRecheckBudget : 0;

    private void FiltersFellBehind()
    {
        lock (_gate) _filtersBehind = true;
    }

    /// <summary>Clears <see cref="FiltersBehind"/> - called after a full filtered read makes the scheme
    /// known again.</summary>
    public void FiltersCaughtUp()
    {
        lock (_gate) _filtersBehind = false;
    }

    /// <summary>Say what following is doing right now - in the user's terms, not the engine's.</summary>
    public string StatusAt(DateTime nowUtc)
    {
        lock (_gate)
        {
            switch (_state)
            {
                case BimLiveState.Stopped:
                    // An empty reason falls back to the plain sentence.
                    return _reason.Length > 0 ? $"Not following — {_reason}" : "Not following Revit.";

                case BimLiveState.Failed:
                    return $"Stopped — {_reason}";

                case BimLiveState.Paused:
                    return "Paused — the study is not updating right now" +
                           (_journal.PendingCount > 0 ? $"; {_journal.PendingCount} edit(s) waiting." : ".");

                case BimLiveState.Following:
                    return Following(nowUtc);

                default:
                    return "Not following Revit.";
            }
        }
    }

    /// <summary>The status text when following is on and nothing is wrong.</summary>
    private string Following(DateTime nowUtc)
    {
        // No batch applied yet, so _lastAppliedUtc has not been set.
        if (_batchesApplied == 0) return "Following Revit — no edits yet.";

        var since = nowUtc - _lastAppliedUtc;
        // Examples: 1.5 s gives "just now", 45 s gives "45 s ago", 90 s gives "1 min ago" and 2 h
        // gives "a while ago". A now earlier than the last apply is negative, so it also reads
        // "just now".
        var when = since switch
        {
            { TotalSeconds: < 2 } => "just now",
            { TotalMinutes: < 1 } => $"{(int)since.TotalSeconds} s ago",
            { TotalHours: < 1 } => $"{(int)since.TotalMinutes} min ago",
            _ => "a while ago",
        };

        var text = $"Following Revit · {_editsApplied} edit{(_editsApplied == 1 ? "" : "s")} applied {when}";
        // The filters warning only shows after at least one batch has been applied.
        return _filtersBehind
            ? text + " · too much changed at once to re-check your filters; confirm any filter to apply them to the whole model."
            : text;
    }
}
