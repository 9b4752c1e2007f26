namespace Aperture.Bim;
/// <summary>What <see cref="BimAutoUpdateRule.Decide"/> answers: push, or the reason not to.</summary>
public enum BimAutoUpdateVerdict { NotWanted, NoSheet, NotStale, AlreadyRequested, OverBudget, Push }
/// <summary>Pushing to the sheet on model change: the whole decision, with no host in it.</summary>
public static class BimAutoUpdateRule
{
    /// <summary>
    /// Changes bigger than this are not pushed on their own. Rewriting a large change with nobody
    /// watching would be a long transaction over a sheet somebody may not want replaced yet.
    /// <c>Update Revit sheet</c> is how a big change is allowed through.
    /// </summary>
    public const int DefaultBudget = 200;
    /// <summary>What to do with one round of a watched model, and why.</summary>
    /// <param name="wanted">Somebody asked for automatic updates, and the adapter watches.</param>
    /// <param name="hasSheet">A sheet is open, so there is something to write to.</param>
    /// <param name="isStale">It is behind the model.</param>
    /// <param name="changed">Elements in the batch (added, modified and removed together).</param>
    /// <param name="budget">Refuse above this; below <c>1</c> means <see cref="DefaultBudget"/>.</param>
    /// <param name="episode">The watcher's edit episode this model is at.</param>
    /// <param name="alreadyRequested">The last episode this reaction already asked a push for.</param>
    public static BimAutoUpdateVerdict Decide(
        bool wanted, bool hasSheet, bool isStale,
        int changed, int budget, long episode, long alreadyRequested)
    {
        // The checks run in a fixed order, and the first that fails is the verdict reported. A
        // model with no sheet reports NoSheet even when it is also not stale.
        if (!wanted) return BimAutoUpdateVerdict.NotWanted;
        if (!hasSheet) return BimAutoUpdateVerdict.NoSheet;
        if (!isStale) return BimAutoUpdateVerdict.NotStale;
        //One edit must not push the sheet more than once. An episode of zero is a watcher that
        //does not count its rounds, and then there is no guard, because there is nothing to guard with.
        if (episode != 0 && episode == alreadyRequested) return BimAutoUpdateVerdict.AlreadyRequested;
        // This is the same fallback as the journal's budget: zero or a negative budget means 200.
        int ceiling = budget < 1 ? DefaultBudget : budget;
        // The test is strictly greater: with the default ceiling, 200 changed elements push and
        // 201 are refused.
        if (changed > ceiling) return BimAutoUpdateVerdict.OverBudget;
        return BimAutoUpdateVerdict.Push;
    }
    /// <summary>Said in the panel when a push is refused, so the reason is not "stale" and nothing else.</summary>
    public static string Explain(BimAutoUpdateVerdict verdict, int changed, int budget) =>
        verdict switch
        {
            BimAutoUpdateVerdict.OverBudget =>
                $"Too much changed to update the sheet on its own ({changed} elements, " +
                $"over the {(budget < 1 ? DefaultBudget : budget)} this will do unattended). " +
                "Press Update Revit sheet when you are ready.",
            BimAutoUpdateVerdict.Push => "Updating the Revit sheet…",
            _ => "",
        };
}
/// <summary>A one-shot request that the next round of the watcher writes back to the sheet.</summary>
public static class BimAutoPublish
{
    /// <summary>
    /// This is an int rather than a bool because Interlocked works on int: 1 is armed, 0 is not.
    /// </summary>
    private static int _armed;

    /// <summary>Asks the next round of the watcher, and only that one, to write back.</summary>
    public static void Arm() => System.Threading.Interlocked.Exchange(ref _armed, 1);

    /// <summary>Takes the request if there is one, and clears it.</summary>
    public static bool TryTake()
    {
        // Reading and clearing in one exchange means two rounds racing for the request cannot both
        // get true.
        return System.Threading.Interlocked.Exchange(ref _armed, 0) == 1;
    }

    /// <summary>Whether a request is waiting.</summary>
    public static bool IsArmed => System.Threading.Volatile.Read(in _armed) == 1;

    /// <summary>A refused push must not stay armed to fire much later for an edit nobody mentions.</summary>
    public static void Disarm() => System.Threading.Interlocked.Exchange(ref _armed, 0);
}
