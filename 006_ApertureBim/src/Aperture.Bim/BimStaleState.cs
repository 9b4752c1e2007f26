/*
 * Tracks whether the last published sheet still matches the study. Change notices go into a
 * journal. Pump takes a settled batch from it, restricts the batch to known elements and, while a
 * sheet exists, marks the state stale, adds up the kept changes and stores each changed id in a
 * pending map. PendingWork hands out a copy of that map, and CaughtUp removes what was applied.
 * Published (when reconciled) and NoSheet reset everything and clear the journal. All fields sit
 * behind one lock, and the journal is called outside it.
 */
using System;
using System.Collections.Generic;

namespace Aperture.Bim;

/// <summary>Whether the published sheet still matches the study, and which elements changed since.</summary>
public sealed class BimStaleState
{
    private readonly BimChangeJournal _journal;
    private bool _hasSheet;
    private bool _stale;
    private int _changed;
    private DateTime _sinceUtc;
    private bool _sheetReverted;
    private DateTime _lastChangeUtc;
    private readonly object _gate = new();
    private BimStamp _published = BimStamp.None;
    private readonly Dictionary<long, BimChangeKind> _pending = new();

    public BimStaleState(string documentKey, TimeSpan? quiet = null, TimeSpan? maxAge = null)
    {
        DocumentKey = documentKey;
        _journal = new BimChangeJournal(documentKey, quiet, maxAge, 20000);
    }

    public string DocumentKey { get; }

    public bool HasSheet
    {
        get { lock (_gate) return _hasSheet; }
    }

    public bool IsStale
    {
        get { lock (_gate) return _stale; }
    }

    public int ChangedElements
    {
        get { lock (_gate) return _changed; }
    }

    public DateTime SinceUtc
    {
        get { lock (_gate) return _sinceUtc; }
    }

    public BimStamp PublishedStamp
    {
        get { lock (_gate) return _published; }
    }

    public bool Record(BimChangeNotice notice) => _journal.Record(notice);

    /// <summary>Takes a settled batch from the journal; true when it made (or kept) the sheet stale.</summary>
    public bool Pump(DateTime nowUtc, IReadOnlySet<long>? known = null)
    {
        if (!_journal.TryTake(nowUtc, out BimChangeBatch batch)) return false;
        BimScopedBatch scoped = BimChangeScope.Restrict(batch, known, int.MaxValue, 0);
        bool reverted = batch.RevertedOurWrite;
        // A batch that keeps nothing still counts if it reverted this code's own write, so an
        // outside edit to the sheet alone makes it stale.
        if (scoped.Kept == 0 && !reverted) return false;

        lock (_gate)
        {
            // Without a published sheet, the taken batch is discarded and nothing is marked stale.
            if (!_hasSheet) return false;
            bool wasStale = _stale;
            _stale = true;
            // _changed adds up the kept counts of every batch since the last reconcile. _pending
            // is keyed by id, so an element changed in two batches counts twice here but appears
            // once in _pending, with its latest kind.
            _changed += scoped.Kept;
            if (reverted) _sheetReverted = true;
            _lastChangeUtc = scoped.Batch.LastAtUtc;
            RememberPending(scoped.Batch);
            // SinceUtc is set only on the change from fresh to stale. It stays at the first stale
            // batch's time, while later batches move only _lastChangeUtc.
            if (!wasStale) _sinceUtc = scoped.Batch.LastAtUtc;
            return true;
        }
    }

    public int PendingElements
    {
        get { lock (_gate) return _pending.Count; }
    }

    public BimChangeBatch? PendingWork()
    {
        lock (_gate)
        {
            if (_pending.Count == 0) return null;
            return new BimChangeBatch(new Dictionary<long, BimChangeKind>(_pending), 0, _sinceUtc, _lastChangeUtc, false);
        }
    }

    public void CaughtUp(BimChangeBatch? applied)
    {
        if (applied == null) return;
        lock (_gate)
        {
            // Ids are removed by id alone, whatever kind the applied batch held for them.
            foreach (long id in applied.Changes.Keys)
                _pending.Remove(id);
        }
    }

    private void RememberPending(BimChangeBatch batch)
    {
        foreach (var (id, kind) in batch.Changes)
            _pending[id] = kind;
    }

    private void ForgetPending() => _pending.Clear();

    public void Published(BimStamp stamp, bool reconciled, DateTime atUtc)
    {
        lock (_gate)
        {
            _published = stamp;
            _hasSheet = true;
            // A publish that is not reconciled records the new stamp but leaves the stale flag,
            // the count and the pending ids in place.
            if (reconciled)
            {
                _stale = false;
                _changed = 0;
                _sinceUtc = default;
                _sheetReverted = false;
                ForgetPending();
            }
        }
        if (reconciled) _journal.Clear();
    }

    public void NoSheet()
    {
        lock (_gate)
        {
            _published = BimStamp.None;
            _hasSheet = false;
            _stale = false;
            _changed = 0;
            _sinceUtc = default;
            _sheetReverted = false;
            ForgetPending();
        }
        _journal.Clear();
    }

    public string StatusAt(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!_hasSheet) return "";
            if (!_stale) return "The Revit sheet matches this study.";

            TimeSpan age = nowUtc - _lastChangeUtc;
            // Example: an age of 45.7 s gives "45 s ago", 90 s gives "1 min ago", and an hour or
            // more gives "a while ago".
            string when = age < TimeSpan.FromSeconds(2d) ? "just now"
                : age < TimeSpan.FromMinutes(1d) ? $"{(int)age.TotalSeconds} s ago"
                : age < TimeSpan.FromHours(1d) ? $"{(int)age.TotalMinutes} min ago"
                : "a while ago";

            // Zero counted changes together with a reverted write means only the sheet itself was
            // touched.
            if (_changed == 0 && _sheetReverted)
                return "The Revit sheet was changed outside this study " + when + ". Press Update Revit sheet to redraw it.";

            return $"The Revit sheet is out of date — {_changed} element{(_changed == 1 ? "" : "s")} in this study changed {when}. "
                + "Press Update Revit sheet.";
        }
    }
}
