/*
 * Holds the mod's whole configuration as one mutable object, with a process-wide instance, rule
 * lookup by location prefab and a JSON round trip. Match resolves a prefab to a rule by trying the
 * exact key, then the longest matching wildcard stem, then "*". IntervalFor turns that rule into
 * hours, falling back to DefaultIntervalHours. Defaults and FromJson both end in Sanitise, which
 * clamps the numbers and copies each dictionary key into its rule's Key. Clone goes through ToJson
 * and FromJson, so a copy is sanitised as well.
 */
using System;
using System.Collections.Generic;

namespace BRATAVIK.Idavoll
{
    /// <summary>The whole configuration. Plain data; one JSON document on disk.</summary>
    public sealed class RuleTable
    {
        /// <summary>
        /// FromJson also uses this when the document has no "version" entry.
        /// </summary>
        public const int CurrentVersion = 1;

        public int Version = CurrentVersion;
        public bool Enabled = true;

        /// <summary>Hours; used by rules with no interval of their own. 0 leaves those rules switched off.</summary>
        public double DefaultIntervalHours = 72.0;

        public double PlayerClearanceMeters = 96.0;

        /// <summary>
        /// Scan computes reach as pin radius times this factor plus RadiusMarginMeters; a 40 m
        /// radius gives 40 * 1.25 + 8 = 58 m.
        /// </summary>
        public double RadiusMarginFactor = 1.25;
        public double RadiusMarginMeters = 8.0;

        /// <summary>
        /// Format reports a scan whose destroy list is larger than this as refused; a count equal
        /// to it is still within the ceiling.
        /// </summary>
        public int MaxObjectsPerReset = 1500;
        /// <summary>
        /// Scheduler blocks new resets once this many have started within the last hour.
        /// </summary>
        public int MaxResetsPerHour = 4;

        public bool ProtectDroppedItems = true;
        public bool SkipUniqueLocations = true;

        public List<string> ProtectedPrefabs = new List<string>();
        /// <summary>
        /// The case-insensitive comparer lets "crypt*" and "Crypt*" name the same rule. Match
        /// relies on it for the exact lookup, so a dictionary assigned here directly should be
        /// built with the same comparer.
        /// </summary>
        public Dictionary<string, ResetRule> Rules = new Dictionary<string, ResetRule>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Which clock drives the timer.</summary>
        public TimeSource TimeSource = TimeSource.WorldTime;

        /// <summary>A copy of the table.</summary>
        public RuleTable Clone() => FromJson(ToJson());

        /// <summary>
        /// Stays null until Current is first read.
        /// </summary>
        private static RuleTable _current;

        public static RuleTable Current
        {
            // The first read builds Defaults. Setting null makes the next read rebuild them.
            get { return _current ?? (_current = Defaults()); }
            set { _current = value; }
        }

        /// <summary>
        /// The rule for a prefab: the exact key first, then the most specific wildcard, then <c>"*"</c>.
        /// Null if nothing matches.
        /// </summary>
        public ResetRule Match(string locationPrefab)
        {
            // Returns null when there are no rules at all or the prefab name is empty.
            if (Rules == null || string.IsNullOrEmpty(locationPrefab)) return null;

            ResetRule exact;
            // An exact key wins even over a longer wildcard.
            if (Rules.TryGetValue(locationPrefab, out exact)) return exact;

            ResetRule best = null;
            int longest = -1;
            foreach (KeyValuePair<string, ResetRule> kv in Rules)
            {
                string key = kv.Key;
                // Only keys of at least two characters ending in '*' are wildcards here. A bare
                // "*" is left for the fallback below.
                if (key.Length < 2 || key[key.Length - 1] != '*') continue;

                string stem = key.Substring(0, key.Length - 1);
                // The longest stem wins. With "Crypt*" and "Crypt4*" both present, "Crypt4a"
                // matches both, and the 6-character stem beats the 5-character one.
                if (locationPrefab.StartsWith(stem, StringComparison.OrdinalIgnoreCase) && stem.Length > longest)
                {
                    best = kv.Value;
                    longest = stem.Length;
                }
            }
            if (best != null) return best;

            ResetRule fallback;
            // In the default table "*" is disabled, so an unlisted prefab still gets a rule, and
            // IntervalFor turns it into null.
            return Rules.TryGetValue("*", out fallback) ? fallback : null;
        }

        /// <summary>The enabled interval for a prefab in hours, or null when it must not be touched at all.</summary>
        public double? IntervalFor(string locationPrefab)
        {
            ResetRule rule = Match(locationPrefab);
            if (rule == null || !rule.Enabled) return null;
            // A rule with 0 hours borrows the default. Rule 0 with default 72 gives 72; rule 0
            // with default 0 gives null.
            double h = rule.IntervalHours > 0 ? rule.IntervalHours : DefaultIntervalHours;
            return h > 0 ? h : (double?)null;
        }

        /// <summary>Clamp everything to something that cannot wedge the mod.</summary>
        public void Sanitise()
        {
            // Negative values are raised to 0. A default of 0 then switches off the rules that
            // rely on it.
            if (DefaultIntervalHours < 0) DefaultIntervalHours = 0;
            if (PlayerClearanceMeters < 0) PlayerClearanceMeters = 0;
            // A factor of at least 1 and non-negative margin metres keep the scan reach from ever
            // falling below the pin radius.
            if (RadiusMarginFactor < 1.0) RadiusMarginFactor = 1.0;
            if (RadiusMarginMeters < 0) RadiusMarginMeters = 0;
            // A ceiling of 0 would make every scan exceed it.
            if (MaxObjectsPerReset < 1) MaxObjectsPerReset = 1;
            // A limit of 0 would leave Scheduler's rate check, count >= limit, permanently true.
            if (MaxResetsPerHour < 1) MaxResetsPerHour = 1;

            if (ProtectedPrefabs == null) ProtectedPrefabs = new List<string>();
            if (Rules == null) Rules = new Dictionary<string, ResetRule>(StringComparer.OrdinalIgnoreCase);

            // Only the rule objects are changed, not the dictionary, so enumerating while writing
            // is allowed. Null rules stay in place; IntervalFor treats a null match as
            // untouchable.
            foreach (KeyValuePair<string, ResetRule> kv in Rules)
            {
                ResetRule r = kv.Value;
                if (r == null) continue;
                // Keeps each rule's Key equal to the key it is stored under, whatever the JSON or
                // the caller set.
                r.Key = kv.Key;
                if (r.IntervalHours < 0) r.IntervalHours = 0;
            }
        }

        /// <summary>
        /// The table shipped with the mod.
        /// </summary>
        /// <remarks>
        /// The familiar dungeons and ruins are enabled.
        /// <para>
        /// The bosses, NPC camps and one-shot encounters are NOT enabled, because a boss "respawning" is the fight
        /// starting again.
        /// </para>
        /// </remarks>
        public static RuleTable Defaults()
        {
            RuleTable t = new RuleTable();

            // Assigns by indexer, so repeating a key replaces the earlier rule.
            Action<string, bool, double> Rule = delegate(string key, bool enabled, double hours)
            {
                t.Rules[key] = new ResetRule { Key = key, Enabled = enabled, IntervalHours = hours };
            };

            // Leaves every location that has no rule of its own alone.
            Rule("*", false, 72);

            // Crypts and caves.
            Rule("Crypt*", true, 48);
            // "SunkenCrypt4" does not start with "Crypt", so it needs this separate stem.
            Rule("SunkenCrypt*", true, 48);
            Rule("MountainCave*", true, 72);
            Rule("TrollCave*", true, 96);
            Rule("GoblinCamp*", true, 96);
            Rule("Mistlands_DvergrTownEntrance*", true, 96);
            Rule("Mistlands_Excavation*", true, 96);
            Rule("Mistlands_GuardTower*", true, 96);
            Rule("MorgenHole*", true, 72);

            // No trailing '*', so only these exact names match.
            Rule("CharredFortress", true, 96);
            Rule("FortressRuins", true, 96);

            // Ruins and towers.
            Rule("CharredRuins*", true, 96);
            Rule("CharredTowerRuins*", true, 96);
            Rule("BOM_*", true, 72);

            // Encounters, NPC camps and anything unique to the world. Do not reset these.
            Rule("Hildir_*", false, 0);
            Rule("Eikthyrnir", false, 0);
            Rule("GDKing", false, 0);
            Rule("Bonemass", false, 0);
            Rule("Dragonqueen", false, 0);
            Rule("GoblinKing", false, 0);
            Rule("Mistlands_DvergrBossEntrance*", false, 0);
            Rule("FaderLocation", false, 0);
            Rule("StartTemple", false, 0);
            Rule("Vendor_*", false, 0);

            // Boss prefabs are never touched even if a rule matches the location itself.
            t.ProtectedPrefabs.AddRange(new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" });

            // Run even on the built-in table so every path to a RuleTable ends in the same clamped
            // state.
            t.Sanitise();
            return t;
        }

        // ------------------------------------------------------------------ (de)serialisation

        public string ToJson()
        {
            // Writes every field FromJson reads, which lets Clone round-trip through JSON.
            JsonValue doc = JsonValue.NewObject()
                .Set("version", Version)
                .Set("enabled", Enabled)
                .Set("timeSource", TimeSource.ToString())
                .Set("defaultIntervalHours", DefaultIntervalHours)
                .Set("playerClearanceMeters", PlayerClearanceMeters)
                .Set("radiusMarginFactor", RadiusMarginFactor)
                .Set("radiusMarginMeters", RadiusMarginMeters)
                .Set("maxObjectsPerReset", MaxObjectsPerReset)
                .Set("maxResetsPerHour", MaxResetsPerHour)
                .Set("protectDroppedItems", ProtectDroppedItems)
                .Set("skipUniqueLocations", SkipUniqueLocations);

            JsonValue prot = JsonValue.NewArray();
            foreach (string p in ProtectedPrefabs) prot.Add(JsonValue.String(p));
            doc.Set("protectedPrefabs", prot);

            // Each rule is stored by its dictionary key with only Enabled and IntervalHours; Key
            // is rebuilt from the name on load.
            JsonValue rules = JsonValue.NewObject();
            foreach (KeyValuePair<string, ResetRule> kv in Rules)
                rules.Set(kv.Key, JsonValue.NewObject().Set("enabled", kv.Value.Enabled).Set("intervalHours", kv.Value.IntervalHours));
            doc.Set("rules", rules);

            return doc.ToPrettyString();
        }

        /// <summary>
        /// Each read passes a fallback equal to the field initialiser, so an absent entry leaves
        /// that value as a fresh table would have it.
        /// </summary>
        public static RuleTable FromJson(string text)
        {
            JsonValue doc = JsonValue.Parse(text);
            RuleTable t = new RuleTable();

            t.Version = doc["version"].AsInt(CurrentVersion);
            t.Enabled = doc["enabled"].AsBool(true);
            t.DefaultIntervalHours = doc["defaultIntervalHours"].AsDouble(72);
            t.PlayerClearanceMeters = doc["playerClearanceMeters"].AsDouble(96);
            t.RadiusMarginFactor = doc["radiusMarginFactor"].AsDouble(1.25);
            t.RadiusMarginMeters = doc["radiusMarginMeters"].AsDouble(8);
            t.MaxObjectsPerReset = doc["maxObjectsPerReset"].AsInt(1500);
            t.MaxResetsPerHour = doc["maxResetsPerHour"].AsInt(4);
            t.ProtectDroppedItems = doc["protectDroppedItems"].AsBool(true);
            t.SkipUniqueLocations = doc["skipUniqueLocations"].AsBool(true);

            // Anything that is not "WallClock" is the default, so a typo cannot silently switch clocks.
            string ts = doc["timeSource"].AsString("WorldTime");
            t.TimeSource = string.Equals(ts, "WallClock", StringComparison.OrdinalIgnoreCase) ? TimeSource.WallClock : TimeSource.WorldTime;

            // Entries that read as null or empty are skipped.
            JsonValue prot = doc["protectedPrefabs"];
            for (int i = 0; i < prot.Count; i++)
            {
                string p = prot[i].AsString(null);
                if (!string.IsNullOrEmpty(p)) t.ProtectedPrefabs.Add(p);
            }

            // A rule with no "enabled" entry loads as enabled. A missing interval loads as 0,
            // meaning the default interval. Names differing only in case overwrite each other
            // through the comparer.
            foreach (KeyValuePair<string, JsonValue> kv in doc["rules"].Members)
            {
                t.Rules[kv.Key] = new ResetRule
                {
                    Key = kv.Key,
                    Enabled = kv.Value["enabled"].AsBool(true),
                    IntervalHours = kv.Value["intervalHours"].AsDouble(0),
                };
            }

            // Clamps whatever the file held, so a negative interval or zero limit never reaches
            // the scheduler.
            t.Sanitise();
            return t;
        }
    }
}
