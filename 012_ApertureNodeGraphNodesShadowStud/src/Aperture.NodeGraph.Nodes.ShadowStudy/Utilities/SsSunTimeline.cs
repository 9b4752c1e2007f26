namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Every (sample, slot) verdict kept as a full matrix, so the measures read the same
/// cells.
/// </summary>
public sealed class SsSunTimeline
{
    /// <summary>
    /// One byte per (sample, slot) cell, stored sample-major: a cell's index is sample * SlotCount
    /// + slot.
    /// </summary>
    private readonly byte[] _states;
    private readonly int[] _dayOf;
    private readonly double[] _weightHours;

    /// <summary>
    /// One finished measure over a set of samples.
    /// </summary>
    public SsSunDistribution Measure(
        IReadOnlyList<int> sampleIndices,
        SsSunMeasure measure,
        double threshold,
        bool atLeast,
        double areaPerSample)
    {
        // Also keeps the min, median and max reads below off an empty array.
        if (sampleIndices.Count == 0)
            return SsSunDistribution.None;

        var values = new double[sampleIndices.Count];
        int met = 0;
        int unresolved = 0;
        for (int k = 0; k < sampleIndices.Count; k++)
        {
            var m = MeasureSample(sampleIndices[k]);
            if (m.UnresolvedSlots > 0) unresolved++;
            var value = Read(m, measure);
            values[k] = value;
            // Both comparisons include the threshold itself.
            if (atLeast ? value >= threshold : value <= threshold) met++;
        }

        Array.Sort(values);
        // An even count takes the mean of the two middle values: 1, 2, 3, 4 gives 2.5.
        var median = values.Length % 2 == 1
            ? values[values.Length / 2]
            : (values[values.Length / 2 - 1] + values[values.Length / 2]) / 2;

        return new SsSunDistribution(
            sampleIndices.Count,
            unresolved,
            sampleIndices.Count * areaPerSample,
            values[0],
            median,
            values[values.Length - 1],
            (double)met / sampleIndices.Count,
            met);
    }

    /// <summary>
    /// One sample's value for one measure, read off as the run recorded it.
    /// </summary>
    public static double Read(in SsSampleMeasures m, SsSunMeasure measure) => measure switch
    {
        SsSunMeasure.LongestSunHours => m.LongestSunHours,
        SsSunMeasure.CumulativeSunHours => m.CumulativeSunHours,
        SsSunMeasure.ShadowHours => m.ShadowHours,
        SsSunMeasure.LongestShadowHours => m.LongestShadowHours,
        SsSunMeasure.LongestShadowSlots => m.LongestShadowSlots,
        SsSunMeasure.SunAccessFactor => m.SunAccessFactor,
        _ => 0,
    };

    /// <summary>
    /// The least sunlit share any one time still allows, and that time.
    /// </summary>
    public (double Fraction, DateTime At, int Decided, int Unresolved) WorstSunlitFraction(
        IReadOnlyList<int> sampleIndices)
    {
        double worst = double.MaxValue;
        var at = default(DateTime);
        int decidedSlots = 0;
        int unresolved = 0;

        for (int j = 0; j < SlotCount; j++)
        {
            var percent = PercentAreaSunlitAt(sampleIndices, j);
            var fraction = percent.Fraction;
            var sunlit = percent.Sunlit;
            var shadowed = percent.Shadowed;
            var notJudged = percent.Unresolved;
            unresolved += notJudged;
            // A slot with no sunlit or shadowed sample is skipped, so an all-unresolved slot
            // cannot pass as a worst fraction of zero.
            if (sunlit + shadowed == 0) continue;

            decidedSlots++;
            if (fraction < worst)
            {
                worst = fraction;
                at = Slots[j];
            }
        }

        // With no decided slot there is no worst time, so the fraction is 0 and the time is
        // default.
        return decidedSlots > 0
            ? (worst, at, decidedSlots, unresolved)
            : (0, default, 0, unresolved);
    }

    /// <summary>
    /// The area of the region — by sample count, since each sample is the same area —
    /// that is sunlit at one time of day.
    /// </summary>
    /// <returns>
    /// The fraction of the <i>judged</i> samples sunlit, with the sunlit, shadowed and
    /// unresolved counts; an unresolved sample is not in the fraction.
    /// </returns>
    public (double Fraction, int Sunlit, int Shadowed, int Unresolved) PercentAreaSunlitAt(
        IReadOnlyList<int> sampleIndices,
        int slot)
    {
        int sunlit = 0;
        int shadowed = 0;
        int unresolved = 0;
        foreach (var sample in sampleIndices)
        {
            switch (At(sample, slot))
            {
                case SsSunState.Sunlit:
                    sunlit++;
                    break;
                case SsSunState.Shadowed:
                    shadowed++;
                    break;
                case SsSunState.Unresolved:
                    unresolved++;
                    break;
            }
        }

        var decided = sunlit + shadowed;
        // If nothing was decided the fraction is 0, and the counts tell this apart from a fully
        // shadowed slot.
        return (decided > 0 ? (double)sunlit / decided : 0, sunlit, shadowed, unresolved);
    }

    public SsSunTimeline(IReadOnlyList<DateTime> slots, int sampleCount)
    {
        Slots = slots;
        SampleCount = Math.Max(0, sampleCount);

        // Multiplied as long so that the check sees the real cell count rather than a wrapped int.
        long cells = (long)SampleCount * slots.Count;
        TooLarge = cells > int.MaxValue;
        // Too large leaves a zero-length array. Set then does nothing and At always answers
        // Unresolved.
        _states = new byte[TooLarge ? 0 : (int)cells];

        _dayOf = new int[slots.Count];
        _weightHours = new double[slots.Count];
        _BuildDaysAndWeights();
    }

    public IReadOnlyList<DateTime> Slots { get; }
    public int SampleCount { get; }
    public int SlotCount => Slots.Count;
    public int DayCount { get; private set; }

    /// <summary>
    /// Whether the grid was too large to hold; the timeline is then empty and every cell
    /// reads as unresolved.
    /// </summary>
    public bool TooLarge { get; }

    /// <summary>
    /// The sum of every slot's own weight, in hours.
    /// </summary>
    public double GridHours
    {
        get
        {
            double total = 0;
            foreach (var weight in _weightHours)
                total += weight;
            return total;
        }
    }

    public void Set(int sample, int slot, SsSunState state)
    {
        if (_states.Length == 0) return;
        // Indexed in long for the same reason as the cell count.
        _states[(long)sample * SlotCount + slot] = (byte)state;
    }

    public SsSunState At(int sample, int slot) =>
        _states.Length == 0 ? SsSunState.Unresolved : (SsSunState)_states[(long)sample * SlotCount + slot];

    public int DayOf(int slot) => _dayOf[slot];
    public double WeightHours(int slot) => _weightHours[slot];

    /// <summary>
    /// Groups the slots into the days the measures are resolved within, and gives each
    /// slot its own share of its day's extent.
    ///
    /// A day with one slot gets weight zero: a single look holds for no time at all.
    /// </summary>
    private void _BuildDaysAndWeights()
    {
        if (SlotCount == 0) return;

        int day = 0;
        _dayOf[0] = 0;
        for (int i = 1; i < SlotCount; i++)
        {
            // A new day starts whenever the calendar date changes between neighbouring slots. This
            // assumes the slots are in time order.
            if (Slots[i].Date != Slots[i - 1].Date) day++;
            _dayOf[i] = day;
        }

        DayCount = day + 1;

        // Each slot's weight is half the gap before it plus half the gap after it, within
        // its day. Splitting half-and-half means the time between two neighbouring slots
        // is shared, instead of one side taking all of it.
        int lo = 0;
        // Runs one past the last slot, so the final day is weighed too.
        for (int i = 0; i <= SlotCount; i++)
        {
            if (i < SlotCount && _dayOf[i] == _dayOf[lo]) continue;
            _WeighDay(lo, i - 1);
            lo = i;
        }
    }

    private void _WeighDay(int lo, int hi)
    {
        if (hi <= lo)
        {
            // A day's only slot neighbours nothing — no extent measured from it.
            if (hi == lo) _weightHours[lo] = 0;
            return;
        }

        for (int j = lo; j <= hi; j++)
        {
            // Gaps are never taken across a day boundary. For slots at 9:00, 10:00 and 12:00 the
            // weights are 0.5, 1.5 and 1.0, summing to the day's 3-hour extent.
            var before = j == lo ? 0.0 : (Slots[j] - Slots[j - 1]).TotalHours;
            var after = j == hi ? 0.0 : (Slots[j + 1] - Slots[j]).TotalHours;
            _weightHours[j] = (before + after) / 2;
        }
    }

    public SsSampleMeasures MeasureSample(int sample)
    {
        // An empty timeline or an out-of-range sample gets all-zero measures rather than an
        // exception.
        if (SlotCount == 0 || sample < 0 || sample >= SampleCount)
            return new SsSampleMeasures(0, 0, 0, 0, 0, 0, 0, 0);

        // Per day, and the worst day.
        double longestSun = double.MaxValue;
        double cumulative = double.MaxValue;
        double shadowHours = 0;
        double longestShadow = 0;
        int shadowSlots = 0;
        double sunlitWeight = 0;
        double possibleWeight = 0;
        int unresolved = 0;

        int day = 0;
        for (int j = 0; j <= SlotCount; j++)
        {
            // Here day holds the first slot index of the current day, not a day number.
            if (j < SlotCount && _dayOf[j] == _dayOf[day]) continue;

            var dayMeasures = _MeasureDay(sample, day, j - 1);
            if (dayMeasures.SunRun < longestSun) longestSun = dayMeasures.SunRun;
            if (dayMeasures.Cumulative < cumulative) cumulative = dayMeasures.Cumulative;
            if (dayMeasures.ShadowHours > shadowHours) shadowHours = dayMeasures.ShadowHours;
            if (dayMeasures.ShadowRun > longestShadow) longestShadow = dayMeasures.ShadowRun;
            if (dayMeasures.ShadowSlots > shadowSlots) shadowSlots = dayMeasures.ShadowSlots;
            sunlitWeight += dayMeasures.SunlitWeight;
            possibleWeight += dayMeasures.PossibleWeight;
            unresolved += dayMeasures.Unresolved;

            day = j;
        }

        return new SsSampleMeasures(
            longestSun == double.MaxValue ? 0 : longestSun,
            cumulative == double.MaxValue ? 0 : cumulative,
            shadowHours,
            longestShadow,
            shadowSlots,
            possibleWeight > 0 ? sunlitWeight / possibleWeight : 0,
            possibleWeight,
            unresolved);
    }

    private DayMeasures _MeasureDay(int sample, int lo, int hi)
    {
        double longestSun = 0;
        double longestShadow = 0;
        double cumulative = 0;
        double shadowHours = 0;
        int shadowSlots = 0;
        double sunlitWeight = 0;
        double possibleWeight = 0;
        int unresolved = 0;

        // The run ending at the previous slot carries into this one; a changed state
        // closes it at the previous trigger's time.
        int sunRunLo = -1;
        int shadowRunLo = -1;
        int shadowRun = 0;
        for (int j = lo; j <= hi; j++)
        {
            var state = At(sample, j);
            var weight = _weightHours[j];
            if (state == SsSunState.Unresolved) unresolved++;
            // Only sunlit and shadowed slots count toward the possible weight, which is the
            // denominator of the sun access factor.
            if (state != SsSunState.NotPossible && state != SsSunState.Unresolved)
                possibleWeight += weight;

            if (state == SsSunState.Sunlit)
            {
                cumulative += weight;
                sunlitWeight += weight;
                if (sunRunLo < 0) sunRunLo = j;
            }
            else
            {
                if (sunRunLo >= 0)
                    longestSun = Math.Max(longestSun, (Slots[j - 1] - Slots[sunRunLo]).TotalHours);
                sunRunLo = -1;
            }

            if (state == SsSunState.Shadowed)
            {
                shadowHours += weight;
                if (shadowRunLo < 0)
                {
                    shadowRunLo = j;
                    shadowRun = 0;
                }
                // Counts the slots in the run, separately from its span in hours.
                shadowRun++;
            }
            else
            {
                if (shadowRunLo >= 0)
                {
                    longestShadow = Math.Max(longestShadow, (Slots[j - 1] - Slots[shadowRunLo]).TotalHours);
                    shadowSlots = Math.Max(shadowSlots, shadowRun);
                }
                shadowRunLo = -1;
            }
        }

        // Runs still open at the day's last slot are closed at that slot's time.
        if (sunRunLo >= 0)
            longestSun = Math.Max(longestSun, (Slots[hi] - Slots[sunRunLo]).TotalHours);
        if (shadowRunLo >= 0)
        {
            longestShadow = Math.Max(longestShadow, (Slots[hi] - Slots[shadowRunLo]).TotalHours);
            shadowSlots = Math.Max(shadowSlots, shadowRun);
        }

        return new DayMeasures(
            longestSun,
            cumulative,
            shadowHours,
            longestShadow,
            shadowSlots,
            sunlitWeight,
            possibleWeight,
            unresolved);
    }

    private readonly record struct DayMeasures(
        double SunRun,
        double Cumulative,
        double ShadowHours,
        double ShadowRun,
        int ShadowSlots,
        double SunlitWeight,
        double PossibleWeight,
        int Unresolved);
}
