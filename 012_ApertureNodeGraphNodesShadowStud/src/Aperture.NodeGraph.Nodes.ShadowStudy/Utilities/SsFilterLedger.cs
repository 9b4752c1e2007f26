using System;
using Aperture.NodeGraph.Core.Profile;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Records what happened to each plane at each filter step, so the profile can name the plane a
/// filter removed rather than only counting how many planes left each step. It is only consulted
/// when profiling is on, so recording is allowed to be a little expensive.
///
/// It keys on the <b>plane</b>, not the bundle. One row per plane; a stage that touches many edges
/// of one plane writes the last verdict.
/// </summary>
public sealed class SsFilterLedger
{
    /// <summary>
    /// Filter steps in the order a projection meets them. Append-only: the report writes
    /// filter verdicts by step index.
    /// </summary>
    public enum Stage
    {
        /// <summary>Compose-time orientation split.</summary>
        Orientation,

        /// <summary>Silhouette region pre-clip.</summary>
        Region,

        /// <summary>First sun-visibility test.</summary>
        SunVisible,

        /// <summary>Planes whose plane normal opposes the sun.</summary>
        Unlit,

        /// <summary>Interior-adjacency carve.</summary>
        InteriorCarve,

        /// <summary>Planes landing on the extent rectangle.</summary>
        ExtentLanded,

        /// <summary>Planes parallel to the sun direction.</summary>
        SunParallel,

        /// <summary>Viewport test.</summary>
        Viewport,

        /// <summary>Whether the extent rectangle was active for the plane. A plane that skipped this
        /// stage is <c>Skipped</c>, <b>not</b> <c>Dropped</c>.</summary>
        ExtentActive,

        /// <summary>The survivors after every stage.</summary>
        Viable,

        /// <summary>Planes whose receiver region came out non-empty.</summary>
        Extraction
    }

    /// <summary>
    /// The verdict a plane received at a stage. <c>NotReached</c> means nothing was recorded for the
    /// plane at that stage, so the per-stage board can be read as depth-of-pipeline.
    /// </summary>
    public enum Verdict : byte
    {
        NotReached = 0,
        Kept = 1,

        /// <summary>Removed.</summary>
        Dropped = 2,

        /// <summary>Chained, but geometry changed.</summary>
        Reduced = 3,

        /// <summary>The stage's precondition did not hold (for example no active extent rectangle).</summary>
        Skipped = 4
    }

    /// <summary>
    /// How far a plane's projection got. Only ever raised, never lowered.
    /// </summary>
    public enum Outcome : byte
    {
        /// <summary>Never produced a shadow polygon.</summary>
        NoProjection = 0,

        /// <summary>Produced a raw shadow polygon.</summary>
        Raw = 1,

        /// <summary>Survived the footprint clip.</summary>
        AfterFootprint = 2,

        /// <summary>Survived the silhouette region clip.</summary>
        AfterRegion = 3,

        /// <summary>Survived the extent rectangle clip.</summary>
        AfterExtentRect = 4,

        /// <summary>Added net coverage to the composite.</summary>
        NetAdded = 5
    }

    /// <summary>Number of filter stages — the Stage enum's highest value + 1.</summary>
    public const int StageCount = 11;

    private readonly byte[][] _verdict;
    private readonly byte[] _outcome;
    private readonly byte[] _orient;
    private readonly bool[] _stageRan;

    public SsFilterLedger(int planeCount)
    {
        PlaneCount = Math.Max(0, planeCount);
        _verdict = new byte[StageCount][];
        for (int s = 0; s < StageCount; s++) _verdict[s] = new byte[PlaneCount];
        _outcome = new byte[PlaneCount];
        _orient = new byte[PlaneCount];
        _stageRan = new bool[StageCount];
    }

    public int PlaneCount { get; }

    /// <summary>The site-polygon margin the extent rectangle is built on, so the profile says
    /// whether two runs were clipped to comparable rectangles.</summary>
    public double ZoneMargin { get; set; }

    /// <summary>The site polygon's bounding-box diagonal.</summary>
    public double ZoneBboxDiag { get; set; }

    /// <summary>Loops in the extent rectangle.</summary>
    public int ZoneLoopCount { get; set; }

    /// <summary>Net area of the extent rectangle, in m².</summary>
    public double ZoneAreaM2 { get; set; }

    /// <summary>True when the zone was built for the current pass; only then are the zone values
    /// reported.</summary>
    public bool ExtentBuilt { get; set; }

    /// <summary>
    /// Planes dropped in the compose-time orientation split before they were given an index. They are
    /// not in this ledger — a stage keys on a plane's index — so the count is carried per pass and
    /// printed on its own row.
    /// </summary>
    public int OrientationDropped { get; set; }

    /// <summary>True if <paramref name="stage"/> touched at least one plane. A stage that was never
    /// called leaves every verdict <c>NotReached</c>, which is indistinguishable from "everything
    /// survived" — the report flags the difference.</summary>
    public bool StageRan(Stage stage) => _stageRan[(int)stage];

    /// <summary>Records the orientation of plane <paramref name="pi"/>. Newest writer wins, like every
    /// other per-plane value here.</summary>
    public void RecordOrientation(int pi, int orientationCode)
    {
        if ((uint)pi >= (uint)PlaneCount) return;
        _orient[pi] = unchecked((byte)orientationCode);
    }

    /// <summary><see cref="SsFilterLedgerReport.OrientUnknown"/> for an index outside the ledger.</summary>
    public int GetOrientation(int pi) => (uint)pi < (uint)PlaneCount ? _orient[pi] : SsFilterLedgerReport.OrientUnknown;

    /// <summary>Records a plane's outcome. The largest outcome wins.</summary>
    public void RaiseOutcome(int pi, Outcome outcome)
    {
        if ((uint)pi >= (uint)PlaneCount) return;
        if (_outcome[pi] < (byte)outcome) _outcome[pi] = (byte)outcome;
    }

    public Outcome GetOutcome(int pi) => (uint)pi < (uint)PlaneCount ? (Outcome)_outcome[pi] : Outcome.NoProjection;

    public void Record(Stage stage, int pi, Verdict verdict)
    {
        if ((uint)pi >= (uint)PlaneCount) return;   // negative and out-of-range indexes are ignored
        _stageRan[(int)stage] = true;
        _verdict[(int)stage][pi] = (byte)verdict;
    }

    public void RecordAll(Stage stage, Verdict verdict)
    {
        _stageRan[(int)stage] = true;
        var row = _verdict[(int)stage];
        for (int i = 0; i < row.Length; i++) row[i] = (byte)verdict;
    }

    public Verdict Get(Stage stage, int pi)
        => (uint)pi < (uint)PlaneCount ? (Verdict)_verdict[(int)stage][pi] : Verdict.NotReached;

    /// <summary>
    /// True when no stage <c>Dropped</c> plane <paramref name="pi"/> — a survivor of the whole chain.
    /// </summary>
    public bool SurvivedAllStages(int pi)
    {
        if ((uint)pi >= (uint)PlaneCount) return false;
        for (int s = 0; s < StageCount; s++)
            if (_verdict[s][pi] == (byte)Verdict.Dropped) return false;
        return true;
    }
}

/// <summary>
/// Flushes a <see cref="SsFilterLedger"/> into the profiler, including the self-check that turns a
/// filter writer missing from the ledger into a number instead of a silent gap.
/// </summary>
public sealed class SsFilterLedgerReport
{
    /// <summary>Orientation codes <see cref="SsFilterLedger.RecordOrientation"/> stores and the waste
    /// rows break down by.</summary>
    public const int OrientUnknown = 0, OrientHorizontal = 1, OrientVertical = 2, OrientAngled = 3;

    /// <summary>Filter-step names, index-aligned with <see cref="SsFilterLedger.Stage"/> (append-only).</summary>
    private static readonly string[] _stageNames =
    {
        "00-orientation", "01-region", "02-sun-visible", "03-unlit",
        "04-interior-carve", "05-extent-landed", "06-sun-parallel", "07-viewport",
        "08-extent-active", "09-viable", "10-extraction"
    };

    /// <summary><see cref="SsFilterLedger.Outcome"/> names, index-aligned with the enum.</summary>
    private static readonly string[] _outcomeNames =
    {
        "no-projection", "raw",
        "after-footprint", "after-region",
        "after-extent-rect", "net-added"
    };

    public static void Flush(SsFilterLedger? ledger, INodeProfileReporter? profile)
    {
        if (ledger is null || profile is null) return;
        int n = ledger.PlaneCount;

        profile.Counter("filter.planes-total", n);
        profile.Counter("filter.00-orientation.dropped-preindex", ledger.OrientationDropped);

        long unrecordedAll = 0, stagesRan = 0;
        for (int s = 0; s < SsFilterLedger.StageCount; s++)
        {
            var stage = (SsFilterLedger.Stage)s;
            int kept = 0, dropped = 0, reduced = 0, skipped = 0, notReached = 0;
            for (int i = 0; i < n; i++)
            {
                switch (ledger.Get(stage, i))
                {
                    case SsFilterLedger.Verdict.Kept: kept++; break;
                    case SsFilterLedger.Verdict.Dropped: dropped++; break;
                    case SsFilterLedger.Verdict.Reduced: reduced++; break;
                    case SsFilterLedger.Verdict.Skipped: skipped++; break;
                    default: notReached++; break;
                }
            }
            bool ran = ledger.StageRan(stage);
            if (ran) { stagesRan++; unrecordedAll += notReached; }

            string prefix = "filter." + _stageNames[s];
            profile.Counter(prefix + ".kept", kept);
            profile.Counter(prefix + ".dropped", dropped);
            profile.Counter(prefix + ".reduced", reduced);
            profile.Counter(prefix + ".skipped", skipped);
            profile.Counter(prefix + ".ran", ran ? 1 : 0);
            profile.Counter(prefix + ".unrecorded", ran ? notReached : 0);
        }

        // A plane left unrecorded by a stage that ran is a writer the ledger is missing; without this
        // row the omission reads as "kept everywhere".
        profile.Counter("filter.selfcheck.unrecorded", unrecordedAll);
        profile.Counter("filter.selfcheck.stages-ran", stagesRan);

        // Survivor attribution: outcome counts over the planes no stage dropped, and the orientation
        // of the survivors that added no net coverage.
        var survivorOutcome = new int[_outcomeNames.Length];
        var survivorOrient = new int[4];
        int survivors = 0, survivorsNoNet = 0;
        for (int i = 0; i < n; i++)
        {
            if (!ledger.SurvivedAllStages(i)) continue;
            survivors++;
            int o = (byte)ledger.GetOutcome(i);
            if (o >= 0 && o < survivorOutcome.Length) survivorOutcome[o]++;
            if (ledger.GetOutcome(i) == SsFilterLedger.Outcome.NetAdded) continue;
            survivorsNoNet++;
            int code = ledger.GetOrientation(i);
            if (code >= 0 && code < survivorOrient.Length) survivorOrient[code]++;
        }
        profile.Counter("filter.survivors", survivors);
        for (int o = 0; o < survivorOutcome.Length; o++)
            profile.Counter("filter.survivor-outcome." + _outcomeNames[o], survivorOutcome[o]);
        profile.Counter("filter.waste.survivors-with-no-net", survivorsNoNet);

        // Outcome counts over every plane, and over the planes the Viable stage kept.
        int[] outcomeCount = new int[_outcomeNames.Length];       // every plane
        int[] survivorCount = new int[_outcomeNames.Length];      // kept at the Viable stage
        int viable = 0, viableNoNet = 0, raw = 0;
        for (int i = 0; i < n; i++)
        {
            int oc = (byte)ledger.GetOutcome(i);
            if (oc >= 0 && oc < outcomeCount.Length) outcomeCount[oc]++;
            if ((byte)ledger.GetOutcome(i) >= (byte)SsFilterLedger.Outcome.Raw &&
                ledger.GetOutcome(i) != SsFilterLedger.Outcome.NetAdded) raw++;
            if (ledger.Get(SsFilterLedger.Stage.Viable, i) != SsFilterLedger.Verdict.Kept) continue;
            viable++;
            if (oc >= 0 && oc < survivorCount.Length) survivorCount[oc]++;
            if (ledger.GetOutcome(i) != SsFilterLedger.Outcome.NetAdded) viableNoNet++;
        }
        for (int o = 0; o < _outcomeNames.Length; o++)
        {
            profile.Counter("filter.outcome." + _outcomeNames[o], outcomeCount[o]);
            profile.Counter("filter.viable-outcome." + _outcomeNames[o], survivorCount[o]);
        }
        profile.Counter("filter.viable", viable);
        profile.Counter("filter.waste.viable-no-net", viableNoNet);
        // Every plane that projected but added no net coverage, not just the ones viability kept.
        profile.Counter("filter.waste.projected-no-net", raw);
        profile.Counter("filter.waste.horizontal", survivorOrient[OrientHorizontal]);
        profile.Counter("filter.waste.vertical", survivorOrient[OrientVertical]);
        profile.Counter("filter.waste.angled", survivorOrient[OrientAngled]);

        // Witness rows.
        int unlitButViable = 0, unlitButViableRaw = 0;
        for (int i = 0; i < n; i++)
        {
            if (ledger.Get(SsFilterLedger.Stage.Unlit, i) == SsFilterLedger.Verdict.Dropped &&
                ledger.Get(SsFilterLedger.Stage.Viable, i) == SsFilterLedger.Verdict.Kept)
            {
                unlitButViable++;
                if ((byte)ledger.GetOutcome(i) >= (byte)SsFilterLedger.Outcome.Raw) unlitButViableRaw++;
            }
        }
        profile.Counter("filter.check.unlit-but-viable", unlitButViable);
        profile.Counter("filter.check.unlit-but-viable-with-raw", unlitButViableRaw);

        // "Extent active but never landed": the extent was active for the plane, yet the extent-landed
        // stage did not keep it. Split by orientation, by whether it projected, and by whether it
        // still added net coverage.
        int neverLanded = 0, neverLandedRaw = 0, neverLandedNet = 0;
        var neverLandedHor = new int[4];
        var neverLandedNetHor = new int[4];
        for (int i = 0; i < n; i++)
        {
            if (ledger.Get(SsFilterLedger.Stage.ExtentActive, i) == SsFilterLedger.Verdict.Kept &&
                ledger.Get(SsFilterLedger.Stage.ExtentLanded, i) != SsFilterLedger.Verdict.Kept)
            {
                neverLanded++;
                int code = ledger.GetOrientation(i);
                if (code >= 0 && code < neverLandedHor.Length) neverLandedHor[code]++;
                var o = ledger.GetOutcome(i);
                if ((byte)o >= (byte)SsFilterLedger.Outcome.Raw) neverLandedRaw++;
                if (o == SsFilterLedger.Outcome.NetAdded)
                {
                    neverLandedNet++;
                    if (code >= 0 && code < neverLandedNetHor.Length) neverLandedNetHor[code]++;
                }
            }
        }
        profile.Counter("filter.check.extent-active-never-landed", neverLanded);
        profile.Counter("filter.check.never-landed.horizontal", neverLandedHor[OrientHorizontal]);
        profile.Counter("filter.check.never-landed.vertical", neverLandedHor[OrientVertical]);
        profile.Counter("filter.check.never-landed.angled", neverLandedHor[OrientAngled]);
        profile.Counter("filter.check.never-landed-with-raw", neverLandedRaw);
        profile.Counter("filter.check.never-landed-with-net", neverLandedNet);
        profile.Counter("filter.check.never-landed-net.horizontal", neverLandedNetHor[OrientHorizontal]);
        profile.Counter("filter.check.never-landed-net.vertical", neverLandedNetHor[OrientVertical]);
        profile.Counter("filter.check.never-landed-net.angled", neverLandedNetHor[OrientAngled]);

        // The zone the extent rectangle was built from.
        if (ledger.ExtentBuilt)
        {
            profile.Counter("filter.zone.built", 1);
            profile.Add("filter.zone.margin", ledger.ZoneMargin);
            profile.Add("filter.zone.bbox-diag", ledger.ZoneBboxDiag);
            profile.Add("filter.zone.area-m2", ledger.ZoneAreaM2);
            profile.Counter("filter.zone.loops", ledger.ZoneLoopCount);
        }
        else profile.Counter("filter.zone.built", 0);
    }
}
