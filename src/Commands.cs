/*
 * Registers eight console commands when the game's terminal initialises, and sends each typed line
 * to a handler that returns the text to print. On a client, Dispatch checks local admin status,
 * swaps "here" for the player's zone, and forwards the line through ConfigSync.RequestCommand. On
 * the server it calls RunForPeer directly with peer 0, and ConfigSync calls the same method with
 * the sender's id for forwarded lines. Each handler parses its own arguments from the split line,
 * with the verb at index 0, and reads or changes state owned by Dungeons, Rebuild, ResetState,
 * RuleTable, Protection and Scheduler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Idavoll
{
    // The console commands. Admins only: a client's request goes through
    // ConfigSync, and the server checks who is asking before it runs anything.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    public static class Commands
    {
        /// <summary>
        /// Set before Register runs, so a later InitTerminal call never creates the commands again,
        /// and a registration that threw is not retried either.
        /// </summary>
        private static bool _registered;

        [HarmonyPostfix]
        public static void Postfix()
        {
            if (_registered) return;
            _registered = true;

            try
            {
                // Any exception is logged through Safety.Failed rather than propagating out of the
                // patched InitTerminal.
                Register();
            }
            catch (Exception e)
            {
                Safety.Failed("Terminal.InitTerminal command registration", e);
            }
        }

        private static void Register()
        {
            // Each name here must also appear in RunForPeer's switch, because the handler
            // dispatches on the first word of the typed line, not on this registration.
            Cmd("idavoll_status", "idavoll_status [filter|radius <m>] - dungeons, when they last reset and when they are due. Defaults to the 20 nearest.");
            Cmd("idavoll_locations", "idavoll_locations [filter] - every KIND of location in this world with a count, and whether a rule covers it. This is how you find out what to write rules for.");
            Cmd("idavoll_dryrun", "idavoll_dryrun <x> <z> | here - show exactly what a reset would destroy and keep, and change nothing. Run this before trusting a reset.");
            Cmd("idavoll_reset", "idavoll_reset <x> <z> | here [force] - reset one dungeon now. Refuses if a player is nearby; force overrides that, but never if somebody is inside.");
            Cmd("idavoll_pending", "idavoll_pending - what the scheduler is waiting for, and what is in flight.");
            Cmd("idavoll_forget", "idavoll_forget <x> <z> | all - clear stored reset times so they count from now. What you want after restoring a world backup.");
            Cmd("idavoll_reload", "idavoll_reload [defaults] - re-read the rule table from disk and push it to every client. 'defaults' rewrites the file first, keeping a .bak.");
            Cmd("idavoll_abort", "idavoll_abort - abandon the reset in flight. The dungeon is left as it is.");
        }

        private static void Cmd(string name, string help)
        {
            // No autocomplete fetcher: the arguments are zone numbers and filter
            // words; there is nothing sensible to complete them to.
            new Terminal.ConsoleCommand(name, help, args =>
            {
                try
                {
                    // RunForPeer treats the first word as the verb, so the joined arguments must
                    // start with the command name.
                    string line = string.Join(" ", args.Args);
                    // The handler's result is printed into the terminal that ran the command; with
                    // no context, nothing is printed.
                    args.Context?.AddString(Dispatch(line, args.Context));
                }
                catch (Exception e)
                {
                    // A throwing handler is logged, and the user gets a one-line notice instead of
                    // the exception.
                    Safety.Failed(name, e);
                    args.Context?.AddString($"Idavoll: {name} failed. See the log.");
                }
            });
        }

        // ---------------------------------------------------------------- plumbing

        private static string Dispatch(string line, Terminal context)
        {
            // With no ZNet there is no world to inspect and no server to ask.
            if (ZNet.instance == null)
            {
                return "Idavoll: load into a world first.";
            }

            if (!ZNet.instance.IsServer())
            {
                // Only an admin's client may ask at all; the server checks
                // again itself and reports back.
                if (!ZNet.instance.LocalPlayerIsAdminOrHost())
                {
                    return "Idavoll: you need to be an admin on this server to do that.";
                }
                // The substitution happens before sending, because the server resolves the line
                // with no notion of which player asked.
                ConfigSync.RequestCommand(ResolveHere(line));
                // The real answer comes back later through the report RPC, not as this return
                // value.
                return "Idavoll: asked the server. The answer appears in the Dungeons tab.";
            }

            // Peer 0 marks a command run on the server itself; ConfigSync.Report ignores peer 0,
            // so nothing is sent over the network.
            return RunForPeer(ResolveHere(line), 0L);
        }

        // 'here' means where the admin is standing, which only they can know.
        private static string ResolveHere(string line)
        {
            if (line == null)
            {
                return string.Empty;
            }
            // This is a cheap substring test; a word such as "where" passes it, but ReplaceWord
            // only swaps whole words, so such a line comes back unchanged apart from collapsed
            // spaces.
            if (line.IndexOf("here", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return line;
            }

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // Without a local player the word stays, and TryZone then rejects the line, e.g.
                // "idavoll_reset here" has only two words and gets the "give a zone" error.
                return line;
            }
            Vector2s z = ZoneSystem.GetZone(p.transform.position);
            // For example, a player standing in zone (12, -31) turns "idavoll_dryrun here" into
            // "idavoll_dryrun 12 -31".
            return ReplaceWord(line, "here", z.x + " " + z.y);
        }

        private static string ReplaceWord(string line, string word, string with)
        {
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                // Every occurrence is replaced, in any letter case.
                if (string.Equals(parts[i], word, StringComparison.OrdinalIgnoreCase)) parts[i] = with;
            }
            return string.Join(" ", parts);
        }

        /// <summary>Internal so ConfigSync can run a command an admin's client sent.</summary>
        internal static string RunForPeer(string line, long peer)
        {
            // A null or blank line splits into no words and gets "nothing to do".
            string[] a = (line ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "Idavoll: nothing to do.";

            // Lower-casing makes the verbs case-insensitive.
            string verb = a[0].ToLowerInvariant();
            switch (verb)
            {
                case "idavoll_status": return Status(a);
                case "idavoll_locations": return Locations(a);
                case "idavoll_dryrun": return DryRun(a);
                // Only Reset needs the asking peer, which it passes on to Rebuild.Begin.
                case "idavoll_reset": return Reset(a, peer);
                case "idavoll_pending": return Pending();
                case "idavoll_forget": return Forget(a);
                case "idavoll_reload": return Reload(a);
                case "idavoll_abort": return Abort();
                default: return $"Idavoll: unknown command '{verb}'.";
            }
        }

        // ---------------------------------------------------------------- commands

        private static string Status(string[] a)
        {
            IReadOnlyList<DungeonRecord> all = Dungeons.All();
            List<DungeonRecord> shown = new List<DungeonRecord>();

            // 'radius <m>' shows the placed ones within that many metres of the anchor, nearest
            // first. Any other filter is matched against the prefab name as a substring; with no
            // filter, the 20 nearest to the anchor are shown instead.
            string filter = a.Length > 1 ? a[1] : null;
            // The radius form applies only when the third word parses as a float; "idavoll_status
            // radius abc" falls through and uses "radius" as a prefab filter.
            if (a.Length > 2 && string.Equals(filter, "radius", StringComparison.OrdinalIgnoreCase) &&
                float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
            {
                Vector3 at = AnchorPosition();
                // Asking for int.MaxValue records returns all of them in nearest-first order, so
                // the list stays sorted after filtering.
                foreach (DungeonRecord r in Dungeons.Nearest(at, int.MaxValue))
                {
                    // Squared distances avoid a square root: a radius of 100 keeps records whose
                    // squared XZ distance is at most 10000.
                    if (Dungeons.SqrXZ(r.Position, at) <= radius * radius) shown.Add(r);
                }
            }
            else if (!string.IsNullOrEmpty(filter))
            {
                foreach (DungeonRecord r in all)
                {
                    // The substring match ignores case and keeps the order of Dungeons.All.
                    if (r.Prefab.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) shown.Add(r);
                }
            }
            else
            {
                shown.AddRange(Dungeons.Nearest(AnchorPosition(), 20));
            }

            // This message also appears when a filter or radius simply matched nothing.
            if (shown.Count == 0)
            {
                return $"Idavoll: nothing here resets. {Dungeons.TotalLocations} location(s) in this world, none of them covered by an enabled rule. Run idavoll_locations to see what is out there.";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Idavoll: {shown.Count} of {all.Count} resettable location(s) ({Dungeons.TotalLocations} in the world), clock is {RuleTable.Current.TimeSource}.");
            foreach (DungeonRecord r in shown)
            {
                // Order of checks: never-resetting first, then not yet generated, then due,
                // otherwise the time left, which has a value because IntervalHours is set on that
                // branch.
                string kind = r.NeverResets
                    ? (r.Unique ? "never (unique)" : "never (by rule)")
                    : (!r.Placed ? "not generated yet" : (r.Due ? "DUE" : "in " + Clock.Humanise(r.HoursUntilDue.Value)));

                string last = r.Resets == 0 ? "never reset" : $"{Clock.Humanise(r.HoursSinceReset)} ago, {r.Resets}x";
                // Fixed-width columns; PadRight never truncates, so a longer prefab name pushes
                // the rest of the row right.
                sb.AppendLine($"  {r.Prefab.PadRight(28)}{($"({r.Zone.x},{r.Zone.y})").PadRight(12)}{kind.PadRight(18)}{last}");
            }
            return sb.ToString();
        }

        private static string Locations(string[] a)
        {
            if (ZoneSystem.instance == null) return "Idavoll: no world loaded.";

            string filter = a.Length > 1 ? a[1] : null;
            RuleTable table = RuleTable.Current;

            // Ordinal keys mean names that differ only in case are counted as separate kinds.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, bool> interior = new Dictionary<string, bool>(StringComparer.Ordinal);
            int total = 0;

            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in ZoneSystem.instance.m_locationInstances)
            {
                ZoneSystem.ZoneLocation loc = kv.Value.m_location;
                if (loc == null) continue;

                string name = loc.m_prefabName;
                // Falls back to the prefab reference's name when the stored prefab name is empty;
                // instances with neither are skipped and not counted.
                if (string.IsNullOrEmpty(name)) name = loc.m_prefab.Name;
                if (string.IsNullOrEmpty(name)) continue;

                // The total is counted before the filter, so the header always reports every named
                // instance in the world.
                total++;
                if (!string.IsNullOrEmpty(filter) && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // TryGetValue leaves n at 0 for a new name, so the first instance stores 1.
                counts.TryGetValue(name, out int n);
                counts[name] = n + 1;
                // The interior flag comes from the last instance seen for each name.
                interior[name] = loc.m_interiorRadius > 0f;
            }

            if (counts.Count == 0) return "Idavoll: no location kinds matched.";

            List<KeyValuePair<string, int>> sorted = new List<KeyValuePair<string, int>>(counts);
            // Sorted by count, largest first; entries with equal counts have no guaranteed order.
            sorted.Sort((x, y) => y.Value.CompareTo(x.Value));

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Idavoll: {counts.Count} kind(s) of location, {total} instance(s) in the world. 'i' means it has an interior.");
            sb.AppendLine("  count  i  name                            rule");

            int resetting = 0;
            foreach (KeyValuePair<string, int> kv in sorted)
            {
                // A non-null interval means the kind resets; Match separately supplies the rule's
                // key for display, or null when no rule applies.
                double? interval = table.IntervalFor(kv.Key);
                ResetRule matched = table.Match(kv.Key);

                string rule;
                if (interval.HasValue)
                {
                    // The "0.##" format prints 48 as "48" and 72.5 as "72.5".
                    rule = "every " + interval.Value.ToString("0.##") + "h (" + matched.Key + ")";
                    // Counts instances, not kinds, so five copies of one resetting kind add 5.
                    resetting += kv.Value;
                }
                else if (matched != null)
                {
                    rule = "never (" + matched.Key + ")";
                }
                else
                {
                    rule = "never (no rule)";
                }

                sb.AppendLine($"  {kv.Value.ToString().PadLeft(5)}  {(interior[kv.Key] ? "i" : " ")}  {kv.Key.PadRight(30)}  {rule}");
            }
            sb.AppendLine($"  {resetting} instance(s) would ever reset.");
            return sb.ToString();
        }

        private static string DryRun(string[] a)
        {
            if (!TryZone(a, 1, out Vector2s zone, out string parseErr)) return parseErr;
            // Scanning depends on the protection index, so the dry run stops here until it is
            // built.
            if (!Protection.EnsureBuilt()) return "Idavoll: the protection index is not ready yet. Try again in a moment.";

            // Without a registered location instance there is no pin to build and nothing to scan.
            if (!ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance li))
            {
                return $"Idavoll: no location registered in zone {zone.x},{zone.y}.";
            }

            DungeonPin pin = PinForDryRun(zone, li, out string pinError);
            if (pin == null) return "Idavoll: " + pinError;

            // The scan only reports what a reset would destroy and keep; it does not change the
            // world.
            ScanResult r = SectorScan.Scan(zone, pin);
            if (r.Error != null) return "Idavoll: " + r.Error;

            string text = SectorScan.Format(zone, pin, r, 24);
            // An occupancy block does not stop the dry run; it is appended as a note after the
            // scan output.
            string block = Occupancy.Blocking(zone, li, false);
            if (block != null) text += $"  blocked: {block}{Environment.NewLine}";
            // Unique locations are only flagged when the rule table is set to skip them.
            if (li.m_location.m_unique && RuleTable.Current.SkipUniqueLocations)
            {
                text += $"  skipped: this is a unique location{Environment.NewLine}";
            }
            return text;
        }

        private static DungeonPin PinForDryRun(Vector2s zone, ZoneSystem.LocationInstance li, out string error)
        {
            error = null;

            // Ask ZDOMan for the location proxy in this zone directly.
            List<ZDO> proxies = new List<ZDO>();
            // The zone's objects are collected from the server's ZDO store, so a zone that is not
            // loaded yields no proxy.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), proxies, null);

            ZDO proxy = null;
            foreach (ZDO z in proxies)
            {
                // The first object carrying the location-proxy prefab hash is taken as the zone's
                // proxy.
                if (z != null && z.GetPrefab() == Protection.LocationProxyHash) { proxy = z; break; }
            }

            if (proxy == null)
            {
                error = $"no location proxy in zone {zone.x},{zone.y}. The zone is not loaded on the server, so there is nothing to scan. Have somebody stand near it and try again.";
                return null;
            }

            // Position, rotation, location hash and seed come from the proxy's stored data; the
            // radius is the larger of the exterior and interior radii, e.g. 20 and 32 give 32.
            return new DungeonPin
            {
                Zone = zone,
                Prefab = li.m_location.m_prefabName ?? li.m_location.m_prefab.Name,
                Position = proxy.GetPosition(),
                Rotation = proxy.GetRotation(),
                LocationHash = proxy.GetInt(ZDOVars.s_location, 0),
                Seed = proxy.GetInt(ZDOVars.s_seed, 0),
                Radius = Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius),
                Location = li.m_location
            };
        }

        private static string Reset(string[] a, long peer)
        {
            if (!TryZone(a, 1, out Vector2s zone, out string parseErr)) return parseErr;

            bool force = false;
            // Scanning from index 1 is harmless, because TryZone has already required indices 1
            // and 2 to be integers, so "force" only counts after the zone.
            for (int i = 1; i < a.Length; i++)
            {
                if (string.Equals(a[i], "force", StringComparison.OrdinalIgnoreCase)) force = true;
            }

            // Begin returns an error message or null; on null the reset is under way and
            // ActivePrefab names it.
            string error = Rebuild.Begin(zone, force, peer);
            if (error != null) return "Idavoll: " + error;

            return $"Idavoll: resetting {Rebuild.ActivePrefab} in zone {zone.x},{zone.y}. Watch idavoll_pending; on a dedicated server the rebuild waits until somebody is near the zone.";
        }

        private static string Pending()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Idavoll: {Rebuild.Status()}");
            sb.AppendLine($"  scheduler: {Scheduler.Reason}");

            List<DungeonRecord> due = Dungeons.Due();
            sb.AppendLine($"  {due.Count} dungeon(s) due:");

            // At most ten due dungeons are listed, and the rest are summarised in one line.
            int show = Math.Min(10, due.Count);
            for (int i = 0; i < show; i++)
            {
                DungeonRecord r = due[i];
                // Overdue time is hours since reset minus the interval: 80 h since a 72 h interval
                // prints about 8 h.
                sb.AppendLine($"    {r.Prefab.PadRight(28)}({r.Zone.x},{r.Zone.y})  overdue by {Clock.Humanise(r.HoursSinceReset - r.IntervalHours.Value)}");
            }
            if (due.Count > show) sb.AppendLine($"    ... and {due.Count - show} more");

            // A history that will not parse is reported here so the admin sees it alongside the
            // queue.
            if (ResetState.Broken) sb.AppendLine($"  !! the reset history will not parse: {ResetState.BrokenReason}");

            return sb.ToString();
        }

        private static string Forget(string[] a)
        {
            // "all" is checked before TryZone, which would otherwise reject it as not a zone.
            if (a.Length > 1 && string.Equals(a[1], "all", StringComparison.OrdinalIgnoreCase))
            {
                int n = ResetState.ForgetAll();
                // The dungeon records are rebuilt after the history changes, so status and pending
                // show the cleared times.
                Dungeons.Invalidate();
                return $"Idavoll: forgot {n} reset time(s). Everything counts from now.";
            }

            if (!TryZone(a, 1, out Vector2s zone, out string parseErr)) return parseErr;

            bool removed = ResetState.Forget(zone);
            // Invalidated even when nothing was removed, which costs only a rebuild.
            Dungeons.Invalidate();
            return removed ? $"Idavoll: forgot the reset time for zone {zone.x},{zone.y}." : $"Idavoll: nothing stored for zone {zone.x},{zone.y}.";
        }

        private static string Reload(string[] a)
        {
            bool defaults = a.Length > 1 && string.Equals(a[1], "defaults", StringComparison.OrdinalIgnoreCase);

            // "defaults" writes the default table, keeping a .bak of the old file, then loads it
            // from disk; either way an error is returned before any cache is touched.
            string error = defaults ? ConfigSync.ResetToDefaults() : ConfigSync.LoadFromDisk();
            if (error != null) return "Idavoll: " + error;

            // Both caches are cleared so protection and dungeon records are rebuilt under the new
            // rules before clients receive them.
            Protection.Invalidate();
            Dungeons.Invalidate();
            int n = ConfigSync.PushConfigToAllPeers();
            return $"Idavoll: reloaded the rule table{(defaults ? " from defaults" : "")} and pushed it to {n} peer(s).";
        }

        private static string Abort()
        {
            if (!Rebuild.Busy) return "Idavoll: nothing in flight.";
            // The prefab is read before AbandonAll so the message can still name it.
            string p = Rebuild.ActivePrefab;
            Rebuild.AbandonAll("an admin aborted it");
            return $"Idavoll: abandoned the reset of {p}. Whatever was already destroyed stays destroyed; run the reset again to rebuild it.";
        }

        private static bool TryZone(string[] a, int from, out Vector2s zone, out string error)
        {
            zone = default;
            error = null;
            // Two words are needed after the given index: with from = 1 the line needs at least
            // three words, such as "idavoll_reset 12 -31".
            if (a.Length < from + 2)
            {
                error = "Idavoll: give a zone as two numbers, or 'here'. Try idavoll_status to find one.";
                return false;
            }

            // Invariant-culture integers, so a sign is accepted and "-31" parses, while "12.5"
            // does not.
            if (!int.TryParse(a[from], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) ||
                !int.TryParse(a[from + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
            {
                error = $"Idavoll: '{a[from]} {a[from + 1]}' is not a zone. Zones are two whole numbers, like 12 -31.";
                return false;
            }

            zone = new Vector2s(x, y);
            return true;
        }

        private static Vector3 AnchorPosition()
        {
            // The anchor is the local player if there is one, otherwise the first ready peer's
            // reference position, otherwise the world origin.
            if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
            if (ZNet.instance != null)
            {
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                {
                    if (p != null && p.IsReady()) return p.GetRefPos();
                }
            }
            return Vector3.zero;
        }
    }
}
