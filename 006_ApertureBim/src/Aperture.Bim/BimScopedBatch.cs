using System;
using System.Collections.Generic;
using System.Linq;
namespace Aperture.Bim;
/// <summary>
/// A change batch after its model designation has been applied: what was asked for, and what came
/// back, counted, because what was excluded drops out of the batch before anything acts on it.
/// </summary>
/// <param name="Batch">The folded changes that are kept.</param>
/// <param name="Considered">How many distinct changed elements the batch held before restricting.</param>
/// <param name="Dropped">How many of them were held out.</param>
/// <param name="OverBudget">Whether the kept changes went over the budget.</param>
public readonly record struct BimScopedBatch(
    BimChangeBatch Batch, int Considered, int Dropped, bool OverBudget)
{
    /// <summary>The folded changes that are kept.</summary>
    public BimChangeBatch Batch { get; init; } = Batch;
    /// <summary>How many distinct changed elements the batch held before restricting.</summary>
    public int Considered { get; init; } = Considered;
    /// <summary>How many of them were held out.</summary>
    public int Dropped { get; init; } = Dropped;
    /// <summary>Whether the kept changes went over the budget.</summary>
    public bool OverBudget { get; init; } = OverBudget;
    /// <summary>How many changes survived, and go on to be acted on.</summary>
    public int Kept => Batch.Count;

    /// <summary>
    /// How many of <see cref="Kept"/> were modified elements outside the designation, taken back in
    /// by the re-check.
    /// </summary>
    public int Rechecked { get; init; }
    /// <summary>How many modified elements outside the designation were left out, because the re-check budget was too small for all of them.</summary>
    public int RecheckSkipped { get; init; }
    /// <summary>Whether at least one modified element outside the designation was left out unverified.</summary>
    public bool RecheckIncomplete => RecheckSkipped > 0;
    /// <summary>How many of <see cref="Kept"/> came in without a re-check.</summary>
    public int Held => Batch.Count - Rechecked;
}
/// <summary>
/// Restrict a batch to the elements whose answer is actually owed: the elements the host's model
/// designation knows, plus new ones and, within a budget, modified ones to be re-checked.
/// </summary>
public static class BimChangeScope
{
    /// <param name="known">The document's designated element ids.</param>
    /// <param name="budget">Above this many kept changes the result is over budget.</param>
    /// <param name="recheckBudget">How many modified elements outside the designation may be taken back in; with more than this, none are.</param>
    public static BimScopedBatch Restrict(BimChangeBatch batch, IReadOnlySet<long> known, int budget, int recheckBudget = 0)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // Considered is taken from the raw batch, before anything is held out, and Dropped below
        // is measured against it.
        int considered = batch.Count;
        //Nothing to restrict against means there is no designation at all, and a designation-less
        //model must still be able to write back what the user asked for.
        if (considered == 0 || known == null || known.Count == 0)
            return new BimScopedBatch(batch, considered, 0, considered > budget);

        var allowed = new Dictionary<long, BimChangeKind>(considered);
        //Modified elements the designation does not know are collected for a re-check rather than
        //dropped outright.
        List<long>? unresolved = null;
        // With recheckBudget at 0, a modified element outside the designation is dropped outright
        // and never counted in RecheckSkipped. Any other kind outside it is always dropped.
        foreach (var (id, kind) in batch.Changes)
        {
            //Added is kept on purpose: a new element cannot be in the designation yet.
            if (kind == BimChangeKind.Added || known.Contains(id)) allowed[id] = kind;
            else if (recheckBudget > 0 && kind == BimChangeKind.Modified) (unresolved ??= new()).Add(id);
        }
        int rechecked = 0;
        // Skipped starts as the whole unresolved count and is cleared only if all of them fit.
        // With a budget of 5, 7 unresolved gives 0 rechecked and 7 skipped, and 3 unresolved gives
        // 3 rechecked and 0 skipped.
        int skipped = unresolved?.Count ?? 0;
        //All-or-nothing: a bounded number of model reads is the point, and spending it partway
        //through a batch buys an under-reported figure with the full cost anyway.
        if (unresolved is not null && unresolved.Count <= recheckBudget)
        {
            // Re-checked elements are kept as Modified, the only kind ever collected for a
            // re-check.
            foreach (long id in unresolved) allowed[id] = BimChangeKind.Modified;
            rechecked = unresolved.Count;
            skipped = 0;
        }
        //OverBudget describes the kept batch, not the raw one.
        bool overBudget = allowed.Count > budget;
        var folded = new BimChangeBatch(allowed, batch.NoticeCount, batch.FirstAtUtc, batch.LastAtUtc, false);
        // Dropped counts everything held out, skipped re-checks included: 10 considered with 7
        // kept gives Dropped 3.
        return new BimScopedBatch(folded, considered, considered - allowed.Count, overBudget)
        { Rechecked = rechecked, RecheckSkipped = skipped };
    }
}
