/*
 * Checks the BIM building blocks that need no host: filter rules and their JSON file form, the
 * change journal, the saved-setup store, change scoping and the materialiser's delta application.
 * Element is a minimal IBimElementFacts whose only varying facts are category, level and
 * parameters, which is enough to drive rule matching. The journal test shows how notices for one
 * element fold into a single change kind, and the materialiser test shows that re-applied layer
 * curves are not duplicated.
 */
using Aperture.Bim;
using Xunit;

namespace Aperture.Tests;

public class BimSeamTests
{
    // What a BIM host knows of one element.
    private sealed record Element(string Category, string Level, Dictionary<string, string>? Parameters = null) : IBimElementFacts
    {
        public string Source => "Host";
        public string FamilyType => "";
        public string Workset => "";
        public string Phase => "";
        public string DesignOption => "";
        public bool InSelectionSet(string name) => false;
        public bool VisibleInView(string view) => false;
        public string? Parameter(string name) => Parameters?.GetValueOrDefault(name);
    }

    [Fact]
    public void FilterRulesRoundTripAndPickTheFirstMatchingRule()
    {
        // Three rules in priority order: exclude the Site category; a Wall whose Height is at
        // least 10 goes to Mass; a level beginning with Level but negated against Level 0 goes to
        // Context.
        var rules = new List<BimFilterRule>
        {
            new("skip-site", [new BimFilterCondition(BimFilterKind.Category, "", "Site")], BimFilterRule.Exclude),
            new("tall", [new BimFilterCondition(BimFilterKind.Category, "", "Wall"),
                         new BimFilterCondition(BimFilterKind.Parameter, "Height", "10", BimFilterOp.AtLeast)], "Mass"),
            new("upper", [new BimFilterCondition(BimFilterKind.Level, "", "Level", BimFilterOp.BeginsWith),
                          new BimFilterCondition(BimFilterKind.Level, "", "Level 0", Negate: true)], "Context"),
        };
        // The file form must read back as rules equal to the originals, and the AtLeast operator
        // is written as the lower-case string atleast.
        var json = BimFilterRulesJson.ToFile(rules, "Study rules");
        Assert.Contains("\"atleast\"", json);
        Assert.True(BimFilterRulesJson.TryReadFile(json, out var back, out var name, out _, out var why), why);
        Assert.Equal("Study rules", name);
        Assert.Equal(rules, back);

        // A Wall at Level 0 with height 12 hits tall, a Wall at Level 1 with height 3 fails tall
        // and hits upper, and a Wall at Level 0 with no Height parameter matches no rule.
        Assert.True(BimFilterRules.Match(back, new Element("Site", "Level 0")).Excludes);
        Assert.Equal("tall", BimFilterRules.Match(back, new Element("Wall", "Level 0", new() { ["Height"] = "12" })).RuleId);
        Assert.Equal("upper", BimFilterRules.Match(back, new Element("Wall", "Level 1", new() { ["Height"] = "3" })).RuleId);
        Assert.False(BimFilterRules.Match(back, new Element("Wall", "Level 0")).Matched);
        // A file whose kind is not the rules kind is rejected.
        Assert.False(BimFilterRulesJson.TryReadFile("{\"kind\":\"something-else\"}", out _, out _));
    }

    /// <summary>
    /// Builds a notice with a single transaction name, empty id arrays unless given, and the
    /// current UTC time.
    /// </summary>
    private static BimChangeNotice Notice(string doc, BimChangeOp op, string transaction, long[]? added = null, long[]? modified = null, long[]? deleted = null)
        => new(doc, op, [transaction], added ?? [], modified ?? [], deleted ?? [], DateTime.UtcNow);

    [Fact]
    public void ChangeJournalFoldsPerElementAndDropsOwnWrites()
    {
        // The journal is bound to model-a, so notices for other documents are not recorded.
        var journal = new BimChangeJournal("model-a");
        // Per element the notices fold as follows: 1 added then modified stays Added, 2 added then
        // deleted drops out, 3 deleted then added becomes Modified, and 4 modified stays Modified.
        Assert.True(journal.Record(Notice("model-a", BimChangeOp.Committed, "Move", added: [1, 2], deleted: [3])));
        Assert.True(journal.Record(Notice("model-a", BimChangeOp.Committed, "Edit", modified: [1, 4], deleted: [2], added: [3])));
        // Record returns false for a transaction carrying the plug-in's own name prefix and for a
        // notice from another document.
        Assert.False(journal.Record(Notice("model-a", BimChangeOp.Committed, "Aperture: sheet", modified: [5])));
        Assert.False(journal.Record(Notice("model-b", BimChangeOp.Committed, "Edit", modified: [6])));

        // Taking at the current time fails while the batch is still recent; five seconds later it
        // yields the folded changes and empties the journal.
        Assert.False(journal.TryTake(DateTime.UtcNow, out _));
        Assert.True(journal.TryTake(DateTime.UtcNow.AddSeconds(5), out var batch));
        Assert.Equal(new Dictionary<long, BimChangeKind> { [1] = BimChangeKind.Added, [3] = BimChangeKind.Modified, [4] = BimChangeKind.Modified },
            batch.Changes);
        Assert.Equal(0, journal.PendingCount);
    }

    [Fact]
    public void SetupStoreSavesListsRenamesAndDeletes()
    {
        // Separate user and shipped directories, so that saves go to the user one while List reads
        // both.
        var user = TestEnv.NewDir();
        var shipped = TestEnv.NewDir();
        IReadOnlyList<BimFilterRule> rules = [BimFilterRule.One("r1", BimFilterKind.Category, "Walls", "Mass")];

        var saved = BimSetupStore.Save(user, shipped, "Tower study", "walls only", rules, BimSetupSaveMode.SaveAsNew);
        Assert.True(saved.Ok, saved.Message);
        // Saving the same name again as new reports a conflict; CopyOfBase instead saves it under
        // a different id.
        Assert.True(BimSetupStore.Save(user, shipped, "Tower study", "", rules, BimSetupSaveMode.SaveAsNew).Conflict);
        var copy = BimSetupStore.Save(user, shipped, "Tower study", "", rules, BimSetupSaveMode.CopyOfBase);
        Assert.NotEqual(saved.Id, copy.Id);

        // Renaming keeps the id and the rules; after the delete only the copy is listed, and
        // renaming the deleted id fails.
        Assert.True(BimSetupStore.Rename(user, saved.Id, "Podium study").Ok);
        var listed = BimSetupStore.List(shipped, user).Setups;
        Assert.Contains(listed, s => s.Id == saved.Id && s.Name == "Podium study" && s.Rules.SequenceEqual(rules));

        Assert.True(BimSetupStore.Delete(user, saved.Id).Ok);
        Assert.Equal(new[] { copy.Id }, BimSetupStore.List(shipped, user).Setups.Select(s => s.Id));
        Assert.False(BimSetupStore.Rename(user, saved.Id, "again").Ok);
    }

    [Fact]
    public void ARuleWithAConditionFromANewerVersionIsIgnoredWhole()
    {
        const string file = """
            {"kind":"aperture.bim-filter-rules","version":2,"rules":[
              {"id":"tall","category":"Mass","conditions":[{"kind":"category","arg":"Wall"},{"kind":"height","op":"atleast","arg":"10"}]},
              {"id":"walls","category":"Context","conditions":[{"kind":"category","arg":"Wall"}]}]}
            """;
        // The tall rule's height condition kind is unknown to this reader, so the whole rule is
        // dropped rather than run on its category condition alone; the read still succeeds and why
        // reports the dropped count.
        Assert.True(BimFilterRulesJson.TryReadFile(file, out var rules, out var why), why);
        Assert.Equal("walls", Assert.Single(rules).Id);
        Assert.Equal("1 rule(s) came from a newer version and were ignored.", why);
    }

    [Fact]
    public void ReCheckedElementsCountTowardsTheBudget()
    {
        // Three modified elements of which only 1 is in scope: the two others are still re-checked
        // and kept, so Kept is 3, which is over the budget of 2 although under the recheck budget
        // of 5.
        var changes = new Dictionary<long, BimChangeKind> { [1] = BimChangeKind.Modified, [2] = BimChangeKind.Modified, [3] = BimChangeKind.Modified };
        var batch = new BimChangeBatch(changes, 1, DateTime.UtcNow, DateTime.UtcNow, false);
        var scoped = BimChangeScope.Restrict(batch, new HashSet<long> { 1 }, budget: 2, recheckBudget: 5);
        Assert.Equal(3, scoped.Kept);
        Assert.True(scoped.OverBudget);
    }

    [Fact]
    public void ApplyingAnEditReplacesItsMeshAndLeavesTheLayersCurvesOnce()
    {
        // A bare document, not the active one, so the materialiser works only on what it is given.
        var doc = new Rhino.RhinoDoc();
        var contour = new Rhino.Geometry.LineCurve(new Rhino.Geometry.Line(new Rhino.Geometry.Point3d(0, 0, 0), new Rhino.Geometry.Point3d(10, 0, 0)));
        // The first materialise lays element 101's box, 18 m tall, on Host::Mass together with one
        // contour curve.
        BimMaterialiser.Materialise(doc, new BimScene([new BimLayer("Host::Mass", [Plugin.Box(0, 0, 0, 10, 10, 18)], [contour], elementIds: [101])],
            null!, BimStamp.FromText("v1")));

        // A scoped read sends the edited element's mesh alone; another source may send the layer's curves along.
        BimMaterialiser.ApplyDelta(doc, new BimScene([new BimLayer("Host::Mass", [Plugin.Box(0, 0, 0, 10, 10, 24)], null, elementIds: [101])],
            null!, BimStamp.FromText("v2")), readIds: [101]);
        // After a delta of the mesh alone, the layer's contour is still there, once.
        Assert.Single(doc.Objects, o => o.Geometry is Rhino.Geometry.Curve);
        // A delta that sends the curve again must not add a second copy of it.
        BimMaterialiser.ApplyDelta(doc, new BimScene([new BimLayer("Host::Mass", [Plugin.Box(0, 0, 0, 10, 10, 30)], [contour], elementIds: [101])],
            null!, BimStamp.FromText("v3")), readIds: [101]);

        Assert.Single(doc.Objects, o => o.Geometry is Rhino.Geometry.Curve);
        // One mesh remains, and it is the latest one, 30 m tall.
        Assert.Equal(30, ((Rhino.Geometry.Mesh)Assert.Single(doc.Objects, o => o.Geometry is Rhino.Geometry.Mesh).Geometry).GetBoundingBox(true).Max.Z, 6);
    }
}
