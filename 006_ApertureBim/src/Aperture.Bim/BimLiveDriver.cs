using Rhino;

namespace Aperture.Bim;

/// <summary>
/// Applies a settled batch of Revit edits to the host model - <b>on the Rhino thread</b>.
///
/// This is the whole of the sync-back half of the BIM bridge in one place, and it must stay honest about
/// which thread it runs on: the watcher's handlers only <i>queue</i> (<see cref="BimLiveSession.Record"/>),
/// this runs where Rhino is allowed to be touched.
/// </summary>
public sealed class BimLiveDriver
{
    /// <summary>The process-wide driver. A <c>BimBridge</c> is stateless and built fresh by callers; a
    /// live session has to outlive any one call, so it lives here.</summary>
    public static BimLiveDriver Instance { get; } = new();

    /// <summary>
    /// Guards every field below except _busy. Calls into the session, the watcher and the timer are
    /// made outside it.
    /// </summary>
    private readonly object _gate = new();
    private BimLiveSession? _session;
    private BimLiveRequest? _request;
    private IBimWatcher? _watcher;
    private string? _watchedKey;
    private Timer? _timer;
    /// <summary>
    /// Holds 1 while a tick is running and 0 otherwise. It is changed only through Interlocked.
    /// </summary>
    private int _busy;

    // <see cref="BimLiveDriver"/> is also the staleness watcher's host - one subscription into the model
    // serves both, so a single set that gets re-fed the model's own ids after every pass, plus the
    // watcher's removal memory, is all either side needs for echo suppression.
    private BimStaleState? _stale;
    /// <summary>
    /// Starts as an empty set, never null, so Known can be handed over before the first pass.
    /// </summary>
    private IReadOnlySet<long> _known = new HashSet<long>();

    private BimLiveDriver() { }

    /// <summary>The outcome of one catch-up: how many elements were applied, and why nothing was when
    /// nothing was.</summary>
    public readonly record struct BimCatchUp(int Applied, string Reason)
    {
        /// <summary>True when at least one element was applied.</summary>
        public bool DidWork => Applied > 0;
    }

    /// <summary>The active session, or null when following is off.</summary>
    public BimLiveSession? Session { get { lock (_gate) return _session; } }

    /// <summary>True while following is on - whether or not an edit is in flight right now.</summary>
    public bool IsFollowing => Session?.IsFollowing ?? false;

    /// <summary>The wording for the Update button's status - see <see cref="BimLiveSession.StatusAt"/>.</summary>
    public string StatusAt(DateTime nowUtc) => Session?.StatusAt(nowUtc) ?? "Not following Revit.";

    /// <summary>
    /// Start following, or do nothing when it is already on. The caller has to have read the model once
    /// already - that is what tells this <i>what</i> the model is being followed as (its filters, how
    /// much of it, and where identity lives), and nothing here guesses any of it.
    /// </summary>
    public BimWatchResult Start(BimLiveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Checked before anything is stopped, so a host without a watcher leaves the current
        // session as it was.
        if (BimHost.CurrentWatcher == null)
            return BimWatchResult.No("This BIM host cannot report its own edits, so the study cannot follow them. Confirm a filter to refresh by hand.");

        lock (_gate)
        {
            // Same document and still following: nothing restarts, and the running session keeps
            // its journal.
            if (_session != null && _session.IsFollowing &&
                string.Equals(_session.DocumentKey, request.DocumentKey, StringComparison.Ordinal))
                return BimWatchResult.Fine("Already following.");
        }

        // A session that is following something *else* gets stopped first - one study, one model.
        Stop("following a different model");

        // The budget rides on the request, not a constructor argument: the request is the one thing
        // both arms (<see cref="Start"/>, <see cref="WatchStale"/>) already funnel through, and
        // <see cref="Start"/> is the only caller that knows what the model's filters are.
        var session = new BimLiveSession(request.DocumentKey, recheckBudget: request.RecheckBudget);
        // Installed before attaching, so notices the watcher delivers while it starts already
        // reach the session through Fan.
        lock (_gate) { _session = session; _request = request; }

        var attach = EnsureAttached(request.DocumentKey, request.PollEvery);
        if (!attach.Ok)
        {
            // A refused attach undoes the install. The session is marked stopped, the fields are
            // cleared, and the watcher and timer are released unless the stale side still wants
            // them.
            session.Stopped(attach.Reason ?? "the host refused the subscription");
            lock (_gate) { _session = null; _request = null; }
            DetachIfIdle();
            return attach;
        }

        session.Started();
        // The known set is taken once the watch is on, so the first edits can be told apart from
        // the model's own ids.
        RefreshKnown();
        return attach;
    }

    /// <summary>
    /// Stop following. Any edits still in the journal are dropped, not applied: stopping means the user
    /// has moved on, and replaying a queue they never saw arrive is worse than re-reading the model,
    /// which is always one click away.
    /// </summary>
    public void Stop(string reason)
    {
        BimLiveSession? session;
        lock (_gate)
        {
            // The session itself stays in place, so Session and StatusAt still report it. Clearing
            // the request is what sends Tick down the catch-up path.
            session = _session;
            _request = null;
        }
        // Called outside the lock, as every call into the session is here.
        session?.Stopped(reason);
        DetachIfIdle();
    }

    /// <summary>
    /// Runs on the timer's thread. The stale drain comes before the busy guard, so it still happens
    /// on a beat that skips applying.
    /// </summary>
    private void Tick()
    {
        // The two sides are independent - either may be on its own, and each decides its own answers.
        PumpStale();

        BimLiveSession? session;
        BimLiveRequest? request;
        // Both are read in one lock, so a Stop between them cannot pair a session with a request
        // it no longer has.
        lock (_gate) { session = _session; request = _request; }

        // Only one tick at a time. A batch that overruns the poll interval skips a beat rather than
        // stacking re-reads behind itself - the next beat finds the same work and takes it then.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        try
        {
            // With no request, the session, if any, has stopped, and the beat goes to the
            // staleness catch-up instead.
            if (session == null || request == null) { CatchUpEagerly(); return; }
            var ready = session.TryTakeWork(DateTime.UtcNow, BimLiveGate.ApplyingAllowed, out var batch, Known);
            // Reported on every beat that has a session and a request, whether or not a batch is
            // ready.
            LogScope(session);
            if (!ready) return;
            Apply(session, request, batch);
        }
        catch (Exception ex)
        {
            // The error marks the session failed. _busy is still cleared below, so the next beat
            // runs.
            session?.Failed("Following stopped after an error: " + ex.Message);
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Apply one settled batch for the live session, and count it when anything landed.</summary>
    private void Apply(BimLiveSession session, BimLiveRequest request, BimChangeBatch batch)
    {
        // Looked up per batch because the host can go away between beats.
        var source = BimHost.Current;
        if (source == null)
        {
            session.Failed("The BIM host went away.");
            return;
        }

        var applied = ApplyBatch(source, request, batch);
        if (applied > 0) session.Applied(applied, DateTime.UtcNow);
    }

    /// <summary>
    /// Re-read the changed elements and write them, with the removals, into the active document - on the
    /// Rhino thread. Returns how many elements the batch carried, or 0 when there is no document.
    /// </summary>
    private int ApplyBatch(IBimSource source, BimLiveRequest request, BimChangeBatch batch)
    {
        return BimUiThread.Invoke(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no document, 0 is returned and nothing is written. CatchUp then keeps its
            // pending work, since only a positive count marks it caught up.
            if (doc == null) return 0;

            // A batch of removals only skips the read. The empty scene still goes to ApplyDelta so
            // the removals land.
            var scene = BimScene.Empty("nothing to read");
            if (batch.ToRead.Count > 0)
            {
                // Read options are taken fresh for every batch - see <see cref="BimLiveRequest.ReadOptions"/>.
                var options = request.ReadOptions();
                scene = source.ReadScene(new BimReadOptions
                {
                    Categories = options.Categories,
                    IncludeLinks = options.IncludeLinks,
                    Detail = options.Detail,
                    Rules = options.Rules,
                    TargetUnits = options.TargetUnits,
                    LayerPrefix = options.LayerPrefix,
                    ElementIds = batch.ToRead,
                }, CancellationToken.None);
                scene = request.Relabel(scene);
            }

            BimMaterialiser.ApplyDelta(doc, scene, batch.ToRemove, batch.ToRead, CancellationToken.None);
            // Refreshed after the write, so the echo of this write is matched against the ids it
            // just produced.
            RememberKnown(doc);
            doc.Views.Redraw();
            // Removals are counted too: 3 modified and 2 deleted elements give 5.
            return batch.Count;
        }, "Apply Revit changes");
    }

    /// <summary>
    /// Bring the model up to date with whatever the staleness watcher has seen change, using the read
    /// the study was brought in with. Says why when it does nothing.
    /// </summary>
    public BimCatchUp CatchUp()
    {
        var stale = Stale;
        if (stale == null) return new BimCatchUp(0, "nothing is watching this model for changes");

        var work = stale.PendingWork();
        // Nothing pending is not a failure, so the reason is empty.
        if (work == null || work.IsEmpty) return new BimCatchUp(0, "");

        var request = BimDeltaRead.Current;
        if (request == null)
            return new BimCatchUp(0, "the model has changed in Revit, but this study has not recorded how it was brought in. Confirm a filter once, then update the sheet.");

        var source = BimHost.Current;
        if (source == null) return new BimCatchUp(0, "the BIM host went away");

        int applied;
        try { applied = ApplyBatch(source, request, work); }
        catch (Exception ex)
        {
            return new BimCatchUp(0, "could not re-read the changed elements: " + ex.Message);
        }

        // Only a positive count marks the work caught up. A 0 from a missing document leaves it
        // pending for the next try.
        if (applied > 0) stale.CaughtUp(work);
        return new BimCatchUp(applied, "");
    }

    /// <summary>Catch up on the timer when no session is following - only once a delta read has been
    /// installed and there is pending work. Never throws.</summary>
    private void CatchUpEagerly()
    {
        // Cheap checks come first, so a beat with nothing to do never reaches CatchUp or the UI
        // thread.
        if (!BimDeltaRead.IsInstalled) return;

        var stale = Stale;
        if (stale == null) return;

        var work = stale.PendingWork();
        if (work == null || work.IsEmpty) return;

        try { CatchUp(); }
        catch { /* the next beat tries again */ }
    }

    /// <summary>The model's ids at the last pass - what the watcher suppresses echo against. Handing
    /// over the widest known set and letting the watcher narrow is right here: a batch that is held can
    /// only ever be re-read again against this same set, so it should never be held in error.</summary>
    private IReadOnlySet<long> Known { get { lock (_gate) return _known; } }

    /// <summary>Remember the elements the model carries <i>now</i>, so a later Revit event can be told
    /// apart from the model's own write-back. Run on the Rhino thread, where the document lives.</summary>
    private void RefreshKnown()
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            RememberKnown(doc);
        }
        catch
        {
            // Without the set the watcher falls back to its own snapshot memory, which is weaker but
            // still right across the two places that matter - it is an optimisation, not the guard.
        }
    }

    /// <summary>Remember the elements the model carries <i>now</i> - kept in one place so the staleness
    /// path can hand the watcher exactly what the following path hands it.</summary>
    private void RememberKnown(RhinoDoc doc)
    {
        var known = BimMaterialiser.IngestedElementIds(doc);
        // The whole set is replaced under the lock, so readers of Known take one reference to a
        // complete set.
        lock (_gate) _known = known;
    }

    /// <summary>
    /// Say, once per edit, how much of what Revit reported was narrowed away. Kept out of
    /// <see cref="BimLiveSession.StatusAt"/> on purpose: a count that changes on every edit would churn
    /// the Update button's status for nothing.
    /// </summary>
    private void LogScope(BimLiveSession session)
    {
        if (!session.TryTakeScopeReport(out var considered, out var dropped)) return;
        if (considered == 0) return; // nothing arrived this turn - nothing to report
        Action<string>? log;
        // Read under the lock because Stop can clear the request from another thread.
        lock (_gate) log = _request?.Log;
        if (log == null) return;
        // With 10 considered and 3 dropped, this logs 7 in this study and 3 never ingested.
        try { log($"[BimLive] Revit reported {considered} changed element(s); {considered - dropped} in this study, {dropped} never ingested."); }
        catch { /* a log line never takes following down */ }
    }

    // --------------------------------------------------------------------
    // Stale state - seeing that a published sheet no longer matches the model. See
    // <see cref="BimStaleState"/> for the shape being chased; this is the host end of it.
    // --------------------------------------------------------------------

    /// <summary>The study's current staleness state, or null before any sheet has been put there.</summary>
    public BimStaleState? Stale { get { lock (_gate) return _stale; } }

    /// <summary>
    /// Start watching the model for changes - the <i>passive</i> half of staleness, and unlike
    /// <see cref="Start"/> it needs nothing from the user first: there is nothing to configure and
    /// nothing to write back, so the moment a sheet exists it is worth knowing when that sheet stops
    /// matching. Idempotent; safe to call on every publish.
    /// </summary>
    public BimWatchResult WatchStale(string documentKey, TimeSpan? pollEvery = null)
    {
        // The key is trimmed, so a whitespace-only key is refused here and never reaches the
        // watcher.
        var key = (documentKey ?? "").Trim();
        if (key.Length == 0) return BimWatchResult.No("There is no host document to watch.");

        // Before the watcher arms, so the set the state starts against is the set the model has.
        RefreshKnown();

        lock (_gate)
        {
            // With the same key, the existing state and its baseline stay. A different key
            // replaces the state with a fresh one.
            if (_stale != null && string.Equals(_stale.DocumentKey, key, StringComparison.Ordinal))
                return BimWatchResult.Fine("Already watching for changes.");
        }

        var state = new BimStaleState(key);
        lock (_gate) _stale = state;

        // If the timer already exists, its interval stays as it is. This poll value only matters
        // when this call creates the timer.
        var attach = EnsureAttached(key, pollEvery ?? TimeSpan.FromMilliseconds(100));
        if (!attach.Ok)
        {
            // Cleared only if it is still this call's state, so a state installed by a later call
            // survives.
            lock (_gate) { if (ReferenceEquals(_stale, state)) _stale = null; }
            DetachIfIdle();
        }
        return attach;
    }

    /// <summary>Stop watching, and drop back to "never published" - there is nothing left to be stale
    /// <i>for</i>. A no-op when nothing is being watched.</summary>
    public void StopWatchingStale()
    {
        lock (_gate) _stale = null;
        DetachIfIdle();
    }

    /// <summary>
    /// Record that a sheet was just put on the page - the one event that moves a study's baseline (see
    /// <see cref="BimStaleState.Published"/>). Also makes sure the watcher is on, since publishing is
    /// what gives a model stale-ness something to be true about in the first place.
    /// </summary>
    /// <param name="documentKey">The host document path. Normally this is exactly what the caller
    /// already passed to <see cref="Start"/> for the live session - same host, same doc, same key - and
    /// callers that already have that key in hand should just pass it rather than re-deriving it.
    /// Provided because <see cref="SheetPublished"/> is also reachable on sessions that were never
    /// <see cref="Start"/>ed: with nothing here to call <see cref="WatchStale"/> for it,
    /// <see cref="_watcher"/> would never be attached, and this sheet's own staleness state would never
    /// see a single Revit event. Blank skips the watch-start step.</param>
    public void SheetPublished(BimStamp stamp, bool reconciled, string documentKey = "")
    {
        var key = (documentKey ?? "").Trim();
        // The watch result is not checked. Published below goes to whatever state exists, and does
        // nothing when there is none.
        if (key.Length > 0) WatchStale(key);
        Stale?.Published(stamp, reconciled, DateTime.UtcNow);

        // Wake the notifier so whatever shows the sheet comes back and re-asks for its state.
        BimStaleNotifier.Wake();
    }

    /// <summary>One notice out to every subscriber. A throw in one of them never reaches the watcher
    /// thread, and never reaches the other subscriber - each is queue-only and independent.</summary>
    private void Fan(BimChangeNotice notice)
    {
        BimLiveSession? session;
        BimStaleState? stale;
        lock (_gate) { session = _session; stale = _stale; }
        // Each subscriber gets its own try, so a throw in the session still lets the stale state
        // record.
        try { session?.Record(notice); } catch { }
        try { stale?.Record(notice); } catch { }
    }

    /// <summary>
    /// Drain whichever batches are ready into the session's own working set - run on the timer, with
    /// the model's ids from the last pass. See <see cref="BimStaleState.Pump"/>.
    /// </summary>
    private void PumpStale()
    {
        BimStaleState? state;
        lock (_gate) state = _stale;
        if (state == null) return;

        bool moved;
        try { moved = state.Pump(DateTime.UtcNow, Known); }
        catch { return; } // a failed drain leaves the notices where they are - the next beat tries again

        // The wake is what makes the tooling come back and re-ask; its answer is what decides a banner.
        if (moved) BimStaleNotifier.Wake();
    }

    private BimWatchResult EnsureAttached(string documentKey, TimeSpan pollEvery)
    {
        // Read fresh on every call, because the host's watcher can change.
        var watcher = BimHost.CurrentWatcher;
        if (watcher == null)
            return BimWatchResult.No("This BIM host cannot report its own edits. Confirm a filter to refresh by hand.");

        bool alreadyAttached;
        IBimWatcher? previous;
        string? previousKey;
        lock (_gate)
        {
            // Attached means a watcher is held for this same key. The watcher instance itself is
            // not compared.
            alreadyAttached = _watcher != null && string.Equals(_watchedKey, documentKey, StringComparison.Ordinal);
            previous = alreadyAttached ? null : _watcher;
            previousKey = _watchedKey;
        }

        if (!alreadyAttached)
        {
            if (previous != null)
            {
                // Cleared before stopping, so the field never points at a watcher that is being
                // stopped.
                lock (_gate) _watcher = null;
                try { previous.Stop(); } catch { /* the new document still gets its own start */ }
            }
            // Fan is the one callback for both sides, so one subscription feeds both the session
            // and the stale state.
            var started = watcher.Start(documentKey, Fan);
            if (!started.Ok)
            {
                // The document watched before keeps its watch when the new one cannot be watched.
                if (previous != null && previousKey != null && previous.Start(previousKey, Fan).Ok)
                    lock (_gate) _watcher = previous;
                return started;
            }
            // The key and the watcher are stored together, and only after a successful start.
            lock (_gate) { _watcher = watcher; _watchedKey = documentKey; }
        }

        // Drain the journal as it fills, so a long session still applies in bounded steps rather than
        // one enormous catch-up at the end.
        lock (_gate)
        {
            // Every path that arms the watcher funnels through here (<see cref="DetachIfIdle"/> is the
            // only thing that disarms it), so catch-up can always assume this timer is what keeps a
            // model that has been followed before honest after following stops.
            _timer ??= new Timer(_ => Tick(), null, pollEvery, pollEvery);
        }
        return BimWatchResult.Fine($"Watching '{documentKey}' for changes.");
    }

    /// <summary>Detach the host once nothing at all still wants its events. Called from both sides, so
    /// whichever of the two sessions stops last is the one that closes the door.</summary>
    private void DetachIfIdle()
    {
        Timer? timer;
        IBimWatcher? watcher;
        lock (_gate)
        {
            // Either side still wanting events keeps everything attached.
            if ((_session?.IsFollowing ?? false) || _stale != null) return;
            // Taken and cleared under the lock and torn down outside it, so a concurrent
            // EnsureAttached can create a fresh timer without waiting on the dispose.
            timer = _timer;
            watcher = _watcher;
            _timer = null;
            _watcher = null;
        }

        try { timer?.Dispose(); } catch { /* never let teardown mask the original failure */ }
        try { watcher?.Stop(); } catch { /* ditto */ }
    }
}
