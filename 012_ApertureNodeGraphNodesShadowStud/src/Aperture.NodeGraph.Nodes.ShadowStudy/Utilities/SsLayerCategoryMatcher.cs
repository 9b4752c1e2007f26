namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Matches a layer name to a report category by vocabulary.
    /// </summary>
    /// <remarks>
    /// <para>Each category carries one or more <i>terms</i> — one word, or several when the category is written as a
    /// phrase. A term matches only as a contiguous run of whole words in the layer's name, so nothing is taken from
    /// inside another word. Where terms of different lengths appear, the longest wins. Two different categories
    /// matching with terms of the same length are a refusal rather than a coin flip.</para>
    ///
    /// <para>Some terms are a <b>status</b> — they describe where a massing stands in the planning process, not what it
    /// is. On a tie of equal length a status term yields to any other reading.</para>
    ///
    /// <para>A name containing one of the excluded words matches nothing at all.</para>
    /// </remarks>
    public static class SsLayerCategoryMatcher
    {
        // Match order is table order; the winner is chosen on length, and built-in categories are offered before
        // custom ones.
        private static readonly (string Key, string[] Phrases)[] Table =
        {
            ("building_envelope", new[] { "building envelope" }),
            ("roof_lid", new[] { "roof lid", "soffit", "soffits" }),
            ("exterior_obstruction", new[] { "exterior obstruction", "exterior obstructions" }),
            ("glazing_opaque", new[] { "glazing" }),
            ("interior_partition", new[] { "interior partition", "interior partitions", "partition", "partitions" }),
            ("fixed_furnishing", new[] { "fixed furnishing", "fixed furnishings", "casework", "millwork" }),
            ("floor_area", new[] { "floor area", "occupied area" }),
            ("work_plane", new[] { "work plane", "work planes", "workplane" }),
            ("circulation", new[] { "circulation", "corridor", "corridors" }),
            ("site_ground", new[] { "site ground" }),
            ("park", new[] { "park", "parks", "parkland", "parklands", "parkette", "parkettes" }),
            ("open_space", new[] { "open space", "open spaces", "openspace", "public open space" }),
            ("natural_area", new[] { "natural area", "natural areas", "ravine", "ravines", "woodlot", "woodlots", "conservation area" }),
            ("schoolyard", new[] { "schoolyard", "schoolyards", "school yard", "school yards", "playground", "playgrounds", "playfield", "playfields" }),
            ("community_garden", new[] { "community garden", "community gardens", "allotment", "allotments" }),
            ("sidewalk", new[] { "sidewalk", "sidewalks", "footway", "footways" }),
            ("sidewalk_opposite", new[] { "opposite sidewalk", "sidewalk opposite" }),
            ("public_realm", new[] { "public realm" }),
            ("private_amenity", new[] { "private amenity", "private amenity space" }),
            ("communal_amenity", new[] { "communal amenity", "common amenity", "amenity deck" }),
            ("neighbouring_property", new[] { "neighbouring property", "neighboring property", "adjacent property", "neighbouring properties" }),
            ("proposal_subject_site", new[] { "proposal", "proposed", "subject site" }),
            ("proposal_other_sites", new[] { "other sites", "other proposals" }),
            ("approved_not_built", new[] { "approved", "approved not built" }),
            ("under_construction", new[] { "under construction" }),
            ("under_appeal", new[] { "under appeal" }),
            ("as_of_right", new[] { "as of right", "as-of-right" }),
            ("massing_existing", new[] { "existing", "existing massing", "existing massings", "massing", "massings", "context building", "context buildings", "context massing", "context massings", "existing building", "existing buildings" }),
            ("city_planner_proposed", new[] { "city proposed", "planner proposed" }),
            ("soft_sites", new[] { "soft site", "soft sites" }),
            ("heritage", new[] { "heritage", "heritage property", "heritage properties" }),
            ("water", new[] { "water", "waterbody", "river", "rivers", "lake", "lakes", "pond", "ponds", "creek", "creeks" }),
            ("road", new[] { "road", "roads", "roadway", "roadways", "street", "streets", "carriageway" }),
            ("curb", new[] { "curb", "curbs", "kerb", "kerbs" }),
        };

        /// <summary>
        /// The category a layer name names, or <c>null</c> when its words can't say.
        /// </summary>
        /// <param name="layerName">The layer's name, possibly under a parent path.</param>
        /// <param name="wanted">Which categories to match for, given as catalogue keys.</param>
        /// <param name="custom">Additional categories, offered after the built-in ones.</param>
        public static string? Match(string layerName, IReadOnlySet<string> wanted, IReadOnlyList<SsCustomCategory>? custom = null)
        {
            var words = Words(LastSegment(layerName));
            // A blank name, a path ending in "::", or an empty wanted set gives null before the
            // exclusions are checked.
            if (words.Length == 0 || wanted.Count == 0) return null;

            // Exclusions before anything else: a name that contains one of these words matches nothing, whatever
            // category words it also contains.
            foreach (var word in words)
                if (ExcludedWords.Contains(word)) return null;

            string? best = null;
            int bestLength = 0;
            bool bestIsStatus = false;

            void Offer(string key, IReadOnlyList<string> phrases)
            {
                // Unwanted categories are never looked at, so their terms can neither win nor
                // cause a tie refusal.
                if (!wanted.Contains(key)) return;

                foreach (var phrase in phrases)
                {
                    // Terms are compared ordinally against lower-cased words split only on spaces.
                    // A term matches only when written in lower case, with its words separated by
                    // spaces.
                    var needle = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (!ContainsRun(words, needle)) continue;

                    // Status is looked up by the exact term text, so a custom term spelled like a
                    // status term counts as status too.
                    var isStatus = StatusPhrases.Contains(phrase);
                    // A longer term wins even when it is a status term. Length is compared before
                    // status is considered.
                    if (needle.Length > bestLength)
                    {
                        best = key;
                        bestLength = needle.Length;
                        // A term from the category already in the lead never triggers the tie
                        // branch below, because that branch requires a different key.
                        bestIsStatus = isStatus;
                    }
                    else if (needle.Length == bestLength && best is not null && best != key)
                    {
                        // Between a status term and a term of any other kind of the same length, the status term
                        // yields, so the result does not depend on the order the categories are offered in.
                        if (bestIsStatus && !isStatus)
                        {
                            best = key;
                            bestIsStatus = false;
                        }
                        else if (!bestIsStatus && isStatus) { /* keep the non-status reading */ }
                        else
                        {
                            // The refusal keeps bestLength, and later terms of that length do
                            // nothing because best is now null. Only a strictly longer term can
                            // bring a result back. For "Road Sidewalk", road and sidewalk tie at
                            // one word and give null, and any further one-word term leaves it
                            // null.
                            best = null;       // two different readings of the same length — refuse
                        }
                    }
                    // Strictly shorter: a contained shorter term never adds ambiguity.
                }
            }

            foreach (var (key, phrases) in Table) Offer(key, phrases);

            // Built-in takes precedence on a tied length — it stays first in the loop.
            if (custom is not null)
                foreach (var c in custom) Offer(c.Key, c.Phrases);

            return best;
        }

        /// <summary>Strips parent paths. The categories' names are conventions of <i>leaf</i> names, and everything
        /// above the leaf is drawing organisation that varies by project.</summary>
        internal static string LastSegment(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Only the text after the last "::" is kept, so "A::B::Park" reads as "Park".
            var cut = name.LastIndexOf("::", StringComparison.Ordinal);
            return cut < 0 ? name : name[(cut + 2)..];
        }

        /// <summary>Lower-cases and breaks on every non-letter-or-digit, so <c>ROAD_YARD_TRANSIT</c>, <c>Rear&nbsp;Yard</c>
        /// and <c>IS_rear_yard_existing</c> all read as words and nothing else is assumed about the separator.</summary>
        internal static string[] Words(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);

            // One pass that both lower-cases and turns every character that is not a letter or digit into a space.
            foreach (var ch in s)
                sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');

            // RemoveEmptyEntries collapses runs of separators, so "IS__rear_yard" gives ["is",
            // "rear", "yard"] with no empty words.
            return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>True when <paramref name="needle"/> appears as a <b>contiguous run of whole words</b>, in order,
        /// within <paramref name="words"/>.</summary>
        private static bool ContainsRun(string[] words, string[] needle)
        {
            // An empty term never matches, and a term with more words than the name cannot fit.
            if (needle.Length == 0 || needle.Length > words.Length) return false;
            for (int start = 0; start + needle.Length <= words.Length; start++)
            {
                bool match = true;
                for (int i = 0; i < needle.Length; i++)
                {
                    if (!string.Equals(words[start + i], needle[i], StringComparison.Ordinal)) { match = false; break; }
                }
                if (match) return true;
            }
            return false;
        }

        // Status terms — see the class remarks. Each names a planning status rather than what the thing is.
        private static readonly HashSet<string> StatusPhrases = new(StringComparer.Ordinal)
        {
            "proposal", "proposed", "existing", "approved", "under construction", "under appeal", "as of right", "as-of-right"
        };

        // Refusals, not categories: a name containing any of these words matches nothing.
        private static readonly HashSet<string> ExcludedWords = new(StringComparer.Ordinal)
        {
            "demolished", "demolition", "demo"
        };
    }
}
