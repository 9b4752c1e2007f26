using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models
{
    /// <summary>
    /// The attribution document — the binding from logical layer names to roles,
    /// carried as a JSON string under <see cref="DocStringKey"/>. A role value must be
    /// a <c>[a-z0-9_]</c> identifier starting with a letter.
    /// </summary>
    public sealed class BimAttribution
    {
        /// <summary>DocString key the attribution is carried under.</summary>
        public const string DocStringKey = "aperture.bim.attribution";

        /// <summary>The proposal role name.</summary>
        public const string RoleProposal = "proposal";

        /// <summary>The context role name.</summary>
        public const string RoleContext = "context";

        /// <summary>The "everything unnamed" key inside <see cref="Roles"/>.</summary>
        public const string DefaultKey = "*";

        /// <summary>
        /// logical layer full name → role (named layers), with <see cref="DefaultKey"/> → role
        /// covering every logical layer not holding its own entry. Ordinal keys; casing
        /// preserved.
        /// </summary>
        [JsonPropertyName("roles")]
        public Dictionary<string, string> Roles { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// True iff at least one entry in <see cref="Roles"/> holds a valid role value.
        /// </summary>
        [JsonIgnore]
        public bool HasAnyRole
        {
            get
            {
                foreach (var role in Roles.Values)
                {
                    if (IsRole(role))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True for a syntactically valid role value: a non-empty <c>[a-z0-9_]</c>
        /// identifier starting with a letter. Syntax only.
        /// </summary>
        public static bool IsRole(string role)
        {
            if (string.IsNullOrEmpty(role))
                return false;
            // Only a lowercase letter may lead; digits and underscores are allowed only after it,
            // so "3d" and "_x" are rejected.
            if (role[0] < 'a' || role[0] > 'z')
                return false;
            foreach (var ch in role)
            {
                bool ok = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_';
                if (!ok)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The role a logical layer carries: the named entry for exactly this
        /// <paramref name="layerFullPath"/>, else the named entry for its root segment,
        /// else — only when the layer or its root has an entry at all — the
        /// <see cref="DefaultKey"/> entry, else <c>null</c> = unresolved.
        /// </summary>
        public string? RoleFor(string layerFullPath)
        {
            if (string.IsNullOrWhiteSpace(layerFullPath))
                return null;

            var key = layerFullPath.Trim();
            // An exact entry holding a blank or malformed role (such as the "" that Parse seeds)
            // does not count, and the lookup falls through to the root.
            if (Roles.TryGetValue(key, out var role) && IsRole(role))
                return role;

            // Root("site::a::b") is "site"; a path without "::" has an empty root, which skips the
            // root lookup.
            var root = Root(key);
            if (root.Length > 0 && Roles.TryGetValue(root, out var rootRole) && IsRole(rootRole))
                return rootRole;

            // The default applies only to a layer (or root) that has an entry.
            if (!Roles.ContainsKey(key) && (root.Length == 0 || !Roles.ContainsKey(root)))
                return null;

            // Reached only when the layer or its root has an entry without a valid role. A source
            // seeded with "" by Parse therefore takes the "*" role.
            return Roles.TryGetValue(DefaultKey, out var defaultRole) && IsRole(defaultRole)
                ? defaultRole
                : null;
        }

        /// <summary>
        /// True iff <paramref name="layerFullPath"/> holds a valid role under its own
        /// name — exactly, never via a root or <see cref="DefaultKey"/> fallback.
        /// </summary>
        public bool IsRoleNamed(string layerFullPath)
            => !string.IsNullOrWhiteSpace(layerFullPath)
               && Roles.TryGetValue(layerFullPath.Trim(), out var role)
               && IsRole(role);

        /// <summary>
        /// The attributed-totals token for a set of sources, each resolved through
        /// <see cref="RoleFor"/> as the root of a layer path.
        /// </summary>
        public string Describe(IEnumerable<string> sources)
        {
            var sourceRoles = new List<KeyValuePair<string, string?>>();
            foreach (var src in sources)
            {
                // Appending "::x" makes src the root of a synthetic path, so src is checked as the
                // root and gets the default when it has any entry. For "a::b", only "a" is
                // consulted as the root.
                sourceRoles.Add(new KeyValuePair<string, string?>(
                    src, RoleFor(src + "::x")));
            }

            return Describe(sourceRoles);
        }

        /// <summary>
        /// The attributed-totals token over caller-supplied source→role pairs (null /
        /// malformed role = undeclared). Roles are grouped in first-appearance order;
        /// undeclared names follow; a set without any role reads "nothing".
        /// </summary>
        public string Describe(IEnumerable<KeyValuePair<string, string?>> sourceRoles)
        {
            var buckets = new List<KeyValuePair<string, List<string>>>();
            var undeclared = new List<string>();
            foreach (var pair in sourceRoles)
            {
                var src = pair.Key;
                var role = pair.Value;
                // IsRole returns false for null, so a null role lands in undeclared.
                if (!IsRole(role!))
                {
                    undeclared.Add(src);
                    continue;
                }

                // When nothing matches, Find returns default(KeyValuePair), whose Value is null;
                // the check below relies on that.
                var bucket = buckets.Find(b => string.Equals(b.Key, role, StringComparison.Ordinal));
                if (bucket.Value == null)
                {
                    bucket = new KeyValuePair<string, List<string>>(role!, new List<string>());
                    buckets.Add(bucket);
                }
                // The pair is a copy, but its list is shared with the stored bucket, so this add
                // reaches the stored bucket.
                bucket.Value.Add(src);
            }

            // For example: "Attributed — nothing; undeclared: a, b."
            if (buckets.Count == 0)
                return "Attributed — nothing" +
                       (undeclared.Count > 0 ? "; undeclared: " + string.Join(", ", undeclared) : "") + ".";

            var parts = new List<string>();
            foreach (var b in buckets)
                parts.Add(b.Key + ": " + string.Join(", ", b.Value));
            if (undeclared.Count > 0)
                parts.Add("undeclared: " + string.Join(", ", undeclared));
            // For example: "Attributed — proposal: a, b; context: c; undeclared: d."
            return "Attributed — " + string.Join("; ", parts) + ".";
        }

        /// <summary>The leaf segment of a '::' layer path (the whole path when none).</summary>
        public static string Leaf(string layerFullPath)
        {
            if (string.IsNullOrEmpty(layerFullPath))
                return "";
            int last = layerFullPath.LastIndexOf("::", StringComparison.Ordinal);
            // The +2 skips the two-character separator; "a::b::c" gives "c".
            return last < 0 ? layerFullPath : layerFullPath.Substring(last + 2);
        }

        private static string Root(string layerFullPath)
        {
            int first = layerFullPath.IndexOf("::", StringComparison.Ordinal);
            // "a::b::c" gives "a". Unlike Leaf, a path with no separator gives "", not the whole
            // path.
            return first < 0 ? "" : layerFullPath.Substring(0, first);
        }

        /// <summary>Serialise to the DocString JSON form (default serializer options).</summary>
        public string ToJson() => JsonSerializer.Serialize(this);

        /// <summary>
        /// Deserialise from the DocString JSON form. Tolerant: returns null for a blank /
        /// unparseable string rather than throwing.
        /// </summary>
        public static BimAttribution? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            // Any parse failure maps to null, and a JSON literal null also yields null.
            try { return JsonSerializer.Deserialize<BimAttribution>(json!); }
            catch { return null; }
        }

        /// <summary>
        /// Parse the designer's helper-text input into an editable <see cref="BimAttribution"/>.
        /// Every known source starts with a blank role. A lone role identifier sets the
        /// <see cref="DefaultKey"/> entry. Otherwise the text holds semicolon-/newline-delimited
        /// <c>key=role</c> pairs, where key is <c>*</c> or a layer key matched
        /// case-insensitively to <paramref name="knownSources"/> (stored under the known
        /// casing). Pairs without a valid role are skipped; keys that match no known
        /// source are returned in the second tuple element.
        /// </summary>
        public static (BimAttribution attribution, List<string> unknown) Parse(string? text, IEnumerable<string> knownSources)
        {
            var known = new HashSet<string>(knownSources, StringComparer.OrdinalIgnoreCase);
            var attribution = new BimAttribution();
            var unknown = new List<string>();
            // The set ignores case, so sources differing only in case collapse to one casing. The
            // "" seed gives each source an entry, so RoleFor can fall back to "*", while
            // HasAnyRole stays false.
            foreach (var src in known)
                attribution.Roles[src] = "";
            if (string.IsNullOrWhiteSpace(text))
                return (attribution, unknown);

            var trimmed = text!.Trim();
            // Role-only notation: a lone role identifier is the default value.
            var alone = Normalise(trimmed);
            // For example, "Open Space" becomes "open_space" and is set as the default. Any text
            // holding '=' or ';' fails IsRole and goes on to pair parsing.
            if (IsRole(alone))
            {
                attribution.Roles[DefaultKey] = alone;
                return (attribution, unknown);
            }
            // Key=value pairs: semicolons/newlines separate pairs; the key casing is
            // preserved.
            var pairs = text.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawPair in pairs)
            {
                int eq = rawPair.IndexOf('=');
                // Skips pieces with no '=' and pieces whose key is empty before the '='.
                if (eq <= 0)
                    continue;

                var key = rawPair.Substring(0, eq).Trim();
                // Normalising maps " Open-Space " to "open_space"; an invalid value becomes "" and
                // the pair is skipped.
                var value = Normalise(rawPair.Substring(eq + 1).Trim());
                if (!IsRole(value))
                {
                   continue;
                }

                if (key == DefaultKey)
                {
                    attribution.Roles[DefaultKey] = value;
                    continue;
                }

                string canonical = "";
                // Stores the key under the casing from knownSources. Later pairs for the same
                // source overwrite earlier ones.
                foreach (var src in known)
                {
                    if (string.Equals(src, key, StringComparison.OrdinalIgnoreCase))
                    {
                        canonical = src;
                        break;
                    }
                }

                if (canonical.Length == 0)
                {
                    unknown.Add(key);
                    continue;
                }
                attribution.Roles[canonical] = value;
            }

            return (attribution, unknown);
        }

        /// <summary>
        /// Normalises a role value and maps its aliases to the canonical role:
        /// proposal / subject / subject_site / new → "proposal_subject_site";
        /// existing / context / existing_massing → "massing_existing". Any other
        /// value is returned normalised ("" when not a valid role).
        /// </summary>
        public static string ResolveRole(string? role)
        {
            // For example, "Subject Site" normalises to "subject_site" and maps to
            // "proposal_subject_site". RoleProposal and RoleContext are themselves aliases, so
            // they are never returned.
            var normalised = Normalise(role ?? "");
            switch (normalised)
            {
                case RoleProposal:
                case "subject":
                case "subject_site":
                case "new":
                    return "proposal_subject_site";
                case "existing":
                case RoleContext:
                case "existing_massing":
                    return "massing_existing";
                default:
                    return normalised;
            }
        }

        /// <summary>
        /// Lowercases and maps separators (space, hyphen → underscore); returns "" when
        /// the result is not a valid role.
        /// </summary>
        private static string Normalise(string role)
        {
            // Characters other than space and hyphen are not mapped, so "a.b" fails IsRole and
            // yields "".
            string lowered = role.Trim().ToLowerInvariant()
                .Replace(' ', '_')
                .Replace('-', '_');
            return IsRole(lowered) ? lowered : "";
        }
    }
}
