using System;
using System.Collections.Generic;
using System.Linq;
namespace Aperture.Bim;
/// <summary>How one element changed.</summary>
public enum BimChangeKind { Added, Modified, Deleted }
/// <summary>How the host's transaction behind a round of changes ended.</summary>
public enum BimChangeOp { Committed, RolledBack, Undone, Redone }
/// <summary>One round of changes announced for one model.</summary>
public sealed class BimChangeNotice
{
    /// <summary>What the model was called when the change happened.</summary>
    public string DocumentKey { get; }
    /// <summary>How the transaction behind this round ended.</summary>
    public BimChangeOp Operation { get; }
    /// <summary>The transaction names Revit offers for the whole batch.</summary>
    public IReadOnlyList<string> TransactionNames { get; }
    /// <summary>
    /// Never null, because the constructor turns a null list into an empty one. The same holds for
    /// Modified and Deleted.
    /// </summary>
    public IReadOnlyList<long> Added { get; }
    public IReadOnlyList<long> Modified { get; }
    public IReadOnlyList<long> Deleted { get; }
    /// <summary>
    /// The time of the round, which TryTake measures the quiet and age windows from.
    /// </summary>
    public DateTime AtUtc { get; }
    /// <summary>
    /// Empty arrays are normal: a notice is one round of the host's event, and not every round
    /// changed our kind of element.
    /// </summary>
    public BimChangeNotice(
        string documentKey, BimChangeOp operation, IReadOnlyList<string> transactionNames,
        IReadOnlyList<long> added, IReadOnlyList<long> modified, IReadOnlyList<long> deleted,
        DateTime atUtc)
    {
        // A null key becomes an empty string. Journals refuse blank keys, so a notice with a null
        // key matches none of them.
        DocumentKey = documentKey ?? "";
        Operation = operation;
        TransactionNames = transactionNames ?? Array.Empty<string>();
        Added = added ?? Array.Empty<long>();
        Modified = modified ?? Array.Empty<long>();
        Deleted = deleted ?? Array.Empty<long>();
        AtUtc = atUtc;
    }
    /// <summary>How many element ids this notice carries, across the three kinds.</summary>
    public int Count => Added.Count + Modified.Count + Deleted.Count;
}
/// <summary>
/// The folded changes of one model over a quiet window: at most one row per element, whatever
/// round it moved in. What the watcher applies.
/// </summary>
public sealed class BimChangeBatch
{
    /// <summary>Each element once, with its net kind (see the folding rules in <see cref="BimChangeJournal"/>).</summary>
    public IReadOnlyDictionary<long, BimChangeKind> Changes { get; }
    /// <summary>How many raw notices were folded into <see cref="Changes"/>.</summary>
    public int NoticeCount { get; }
    /// <summary>
    /// Times of the first and last folded notices. Both are default in Empty.
    /// </summary>
    public DateTime FirstAtUtc { get; }
    public DateTime LastAtUtc { get; }
    /// <summary>Whether the batch went over the journal's budget while it was being filled.</summary>
    public bool OverBudget { get; init; }
    /// <summary>
    /// Whether the batch holds a round whose transactions were all Aperture's own but which did
    /// not end as a commit: for the watcher to stay sure not to answer its own write-back with
    /// another write-back.
    /// </summary>
    public bool RevertedOurWrite { get; init; }
    public BimChangeBatch(
        IReadOnlyDictionary<long, BimChangeKind> changes, int noticeCount,
        DateTime firstAtUtc, DateTime lastAtUtc, bool overBudget)
    {
        // A null dictionary becomes an empty one, so Count, ToRead and ToRemove never meet null.
        Changes = changes ?? new Dictionary<long, BimChangeKind>();
        NoticeCount = noticeCount;
        FirstAtUtc = firstAtUtc;
        LastAtUtc = lastAtUtc;
        OverBudget = overBudget;
    }
    /// <summary>The empty batch: nothing changed. <see cref="BimChangeJournal.TryTake"/> returns it.</summary>
    public static readonly BimChangeBatch Empty = new(new Dictionary<long, BimChangeKind>(), 0, default, default, false);
    /// <summary>How many elements the batch holds, each once.</summary>
    public int Count => Changes.Count;
    /// <summary>Whether nothing in it needs reading again.</summary>
    public bool IsEmpty => Changes.Count == 0;
    /// <summary>
    /// The ids that must be read again: every element that is not deleted, the added and the
    /// modified both. Order is not promised.
    /// </summary>
    public IReadOnlyList<long> ToRead => Changes.Where(c => c.Value != BimChangeKind.Deleted).Select(c => c.Key).ToList();
    /// <summary>
    /// The ids whose element is gone: they are answered by taking their live range off, not by
    /// reading further, because what is gone cannot be read.
    /// </summary>
    public IReadOnlyList<long> ToRemove => Changes.Where(c => c.Value == BimChangeKind.Deleted).Select(c => c.Key).ToList();
}
/// <summary>
/// A stream of <see cref="BimChangeNotice"/>s, folded into one <see cref="BimChangeBatch"/>
/// once it has been quiet.
/// <para />
/// <b>Every notice carries the document it came about.</b> <see cref="Record"/> applies a notice
/// only to the journal of that document: the handler is process-wide, so one journal that took
/// notices from every model would stamp one model's changes into another model's sheet.
/// <para />
/// <b>A change made by Aperture is not a model change.</b> Without this check the watcher would
/// answer its own write with another one. Only a committed transaction whose names are all
/// Aperture's own is dropped: a batch with any other name inside it is the user's work and is kept.
/// </summary>
public sealed class BimChangeJournal
{
    /// <summary>
    /// Changes bigger than this are flagged over budget: a broad model operation is usually a
    /// tool rather than design work.
    /// </summary>
    public const int DefaultBudget = 200;
    /// <summary>How long the model must stay unchanged before the batch is <i>ready</i>.</summary>
    public static readonly TimeSpan DefaultQuiet = TimeSpan.FromMilliseconds(300);
    /// <summary>Hard stop for the wait above: a model that never pauses still gets its batch.</summary>
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromSeconds(2);
    private readonly string _documentKey;
    private readonly TimeSpan _quiet;
    private readonly TimeSpan _maxAge;
    private readonly int _budget;
    /// <summary>
    /// Guards every mutable field below, because Record and TryTake can be called from different
    /// threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<long, BimChangeKind> _changes = new();
    /// <summary>
    /// Zero means the journal is empty. _first and _last mean nothing until this is above zero.
    /// </summary>
    private int _notices;
    private DateTime _first;
    private DateTime _last;
    private bool _overBudget;
    private bool _revertedOurs;
    /// <summary>A journal follows exactly one document: the same string a notice is stamped with.</summary>
    public BimChangeJournal(string documentKey, TimeSpan? quiet = null, TimeSpan? maxAge = null, int budget = DefaultBudget)
    {
        // A blank key is refused, so a journal can never match a notice whose null key was turned
        // into an empty string.
        if (string.IsNullOrWhiteSpace(documentKey))
            throw new ArgumentException("A journal follows exactly one document.", nameof(documentKey));
        _documentKey = documentKey;
        _quiet = quiet ?? DefaultQuiet;
        _maxAge = maxAge ?? DefaultMaxAge;
        // A budget below 1 falls back to 200, as in BimAutoUpdateRule.
        _budget = budget < 1 ? DefaultBudget : budget;
    }
    /// <summary>How many distinct elements have changed on this journal since it last cleared.</summary>
    public int PendingCount { get { lock (_gate) return _changes.Count; } }
    /// <summary>How many raw notices were folded since it last cleared.</summary>
    public int PendingNotices { get { lock (_gate) return _notices; } }
    /// <summary>
    /// Take one notice. Returns <c>false</c> for a notice this model's journal does not own:
    /// one that names another document, one of our own commits, or an empty one.
    /// <para />
    /// <b>Folding.</b> One element takes at most one kind here, and an element seen in several
    /// rounds collapses to its net:
    /// <code>
    ///   Added + Modified   = Added
    ///   Added + Deleted    = gone
    ///   Deleted + Added    = Modified
    ///   Deleted + Modified = Modified
    ///   otherwise          = the later kind
    /// </code>
    /// </summary>
    public bool Record(BimChangeNotice notice)
    {
        // An empty notice is refused before the lock, so it neither starts nor extends the quiet
        // window.
        if (notice == null || notice.Count == 0) return false;
        //Trust nothing about who sent it: a notice stamped with another model goes nowhere here.
        if (!string.Equals(notice.DocumentKey, _documentKey, StringComparison.Ordinal)) return false;
        //One of our own commits: the watcher must not mistake its own write-back for a change of the model.
        if (IsOurWrite(notice)) return false;
        //Our own transactions that did not end as a commit are kept, but flagged on the batch.
        bool lost = notice.Operation != BimChangeOp.Committed && AllNamesOurs(notice);
        lock (_gate)
        {
            if (lost) _revertedOurs = true;
            // Set only on the first notice after a clear, so the max age counts from the start of
            // the batch, not from the latest round.
            if (_notices == 0) _first = notice.AtUtc;
            _last = notice.AtUtc;
            _notices++;
            // Kinds are folded in this order within one notice. An id listed as both added and
            // deleted in the same round ends up gone.
            foreach (long id in notice.Added) Fold(id, BimChangeKind.Added);
            foreach (long id in notice.Modified) Fold(id, BimChangeKind.Modified);
            foreach (long id in notice.Deleted) Fold(id, BimChangeKind.Deleted);
            // Counted on distinct elements after folding. Once set, the flag stays until the
            // journal clears, even if later folds shrink the count back under the budget.
            if (_changes.Count > _budget) _overBudget = true;
            return true;
        }
    }
    /// <summary>
    /// Hand over the batch if the model has been quiet long enough, and clear the journal;
    /// otherwise return <c>false</c> and leave it untouched while notices keep coming.
    /// </summary>
    /// <param name="nowUtc">Taken as a parameter so the rule is testable without a clock.</param>
    public bool TryTake(DateTime nowUtc, out BimChangeBatch batch)
    {
        batch = BimChangeBatch.Empty;
        lock (_gate)
        {
            // No notices means no batch: an empty journal never reports the empty batch as ready.
            if (_notices == 0) return false;
            //Both conditions, for two different reasons: quiet alone never comes while a model is
            //being edited continuously; the age limit alone applies a half-finished change. Either
            //one is enough to stop waiting.
            if (nowUtc - _last < _quiet && nowUtc - _first < _maxAge) return false;
            // The dictionary is copied because the journal's own is cleared just below.
            batch = new BimChangeBatch(
                new Dictionary<long, BimChangeKind>(_changes), _notices, _first, _last, _overBudget)
            { RevertedOurWrite = _revertedOurs };
            // Every field that describes the batch is reset. _first and _last need no reset,
            // because _notices at zero makes the next Record set them.
            _changes.Clear();
            _notices = 0;
            _overBudget = false;
            _revertedOurs = false;
            return true;
        }
    }
    /// <summary>Drop everything without handing it over.</summary>
    public void Clear()
    {
        lock (_gate) { _changes.Clear(); _notices = 0; _overBudget = false; _revertedOurs = false; }
    }
    /// <summary>One of our own writes to the document: only such commits are ignored wholesale, a commit with any other transaction in it is admitted.</summary>
    /// <remarks>
    /// <b>With none of the names: a change, never one of our writes.</b> A change without a
    /// recognisable transaction is treated as real.
    /// </remarks>
    internal static bool IsOurWrite(BimChangeNotice notice) =>
        notice.Operation == BimChangeOp.Committed && AllNamesOurs(notice);
    /// <summary>
    /// No names means not ours, and a null name fails the test. Only a round named entirely with
    /// the ordinal, case-sensitive "Aperture: " prefix counts.
    /// </summary>
    private static bool AllNamesOurs(BimChangeNotice notice) =>
        notice.TransactionNames.Count > 0 && notice.TransactionNames.All(n => n != null && n.StartsWith("Aperture: ", StringComparison.Ordinal));
    /// <summary>Fold one element's new kind into its accumulated net kind (the rules on <see cref="Record"/>).</summary>
    private void Fold(long id, BimChangeKind kind)
    {
        // The first sighting of an id is recorded as it is.
        if (!_changes.TryGetValue(id, out BimChangeKind prior)) { _changes[id] = kind; return; }
        // Added then deleted within the window means the element existed neither before nor after,
        // so it leaves no row at all.
        if (prior == BimChangeKind.Added && kind == BimChangeKind.Deleted) { _changes.Remove(id); return; }
        // Deleted then added gives Modified, because the id existed before the window and exists
        // after it. Modified then deleted ends as Deleted through the last arm.
        _changes[id] = (prior, kind) switch
        {
            (BimChangeKind.Added, BimChangeKind.Modified) => BimChangeKind.Added,
            (BimChangeKind.Deleted, BimChangeKind.Added) => BimChangeKind.Modified,
            (BimChangeKind.Deleted, BimChangeKind.Modified) => BimChangeKind.Modified,
            (_, BimChangeKind later) => later,
        };
    }
}
