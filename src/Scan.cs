/*
 * Works out which network objects a reset of one dungeon would remove, and renders that decision
 * as a dry-run report. Scan reads the objects of the dungeon's zone and keeps those that are
 * either interior (above InteriorFloor and in the same zone) or on the surface within the reach
 * circle around the pin. Each kept object goes to Protection.Explain; anything with a reason is
 * counted as kept, the rest joins the destroy list. ScanResult carries the destroy list and
 * per-prefab and per-reason counts, which Format sorts and prints against the object ceiling. A
 * static scratch list is shared, so Scan calls must not overlap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Idavoll
{
    /// <summary>What a scan found, with enough breakdown to explain a decision rather than just report it.</summary>
    internal sealed class ScanResult
    {
        /// <summary>
        /// Objects Protection gave no reason to keep.
        /// </summary>
        internal readonly List<ZDO> Destroy = new List<ZDO>();
        /// <summary>
        /// Keyed by prefab hash; PrefabName turns the hash back into a name for output.
        /// </summary>
        internal readonly Dictionary<int, int> DestroyByPrefab = new Dictionary<int, int>();
        internal readonly Dictionary<Protection.Reason, int> KeptByReason = new Dictionary<Protection.Reason, int>();
        /// <summary>
        /// InRange equals Interior plus Exterior, and also Destroy.Count plus the kept counts;
        /// Format derives the kept total from that.
        /// </summary>
        internal int InRange;
        internal int Proxies;
        internal int Interior;
        internal int Exterior;
        /// <summary>
        /// Set when Scan could not run; all counts are then left at zero.
        /// </summary>
        internal string Error;
    }

    /// <summary>Sector reads and the influence zone.</summary>
    internal static class SectorScan
    {
        /// <summary>Y above this is a dungeon interior, not a surface location.</summary>
        internal const float InteriorFloor = 3000f;

        /// <summary>
        /// Reused between calls to avoid allocating a list per scan; it is emptied before and after
        /// use.
        /// </summary>
        private static readonly List<ZDO> _scratch = new List<ZDO>();

        internal static ScanResult Scan(Vector2s zone, DungeonPin pin)
        {
            ScanResult r = new ScanResult();
            if (ZDOMan.instance == null || ZoneSystem.instance == null) { r.Error = "the world is not loaded"; return r; }
            // Scan refuses to classify anything until the protection index exists, since Explain
            // depends on it.
            if (!Protection.EnsureBuilt()) { r.Error = "the protection index is not ready yet"; return r; }

            RuleTable t = RuleTable.Current;
            // With radius 20, factor 1.25 and margin 8, reach is 33 m and reach2 is 1089, so
            // distances are compared squared without a square root.
            float reach = (float)(pin.Radius * t.RadiusMarginFactor + t.RadiusMarginMeters);
            float reach2 = reach * reach;

            _scratch.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), _scratch, null);
            // Snapshot first.
            ZDO[] found = _scratch.ToArray();
            // Emptied right after the copy so the shared list holds no objects between scans.
            _scratch.Clear();

            for (int i = 0; i < found.Length; i++)
            {
                ZDO z = found[i];
                if (z == null) continue;

                Vector3 pos = z.GetPosition();
                // Interior objects above the floor count only when their position maps back to
                // this zone.
                bool interior = pos.y > InteriorFloor && ZoneSystem.GetZone(pos) == zone;
                bool surface = false;
                // The surface test is horizontal only; height below the floor is ignored.
                if (!interior && pos.y <= InteriorFloor)
                {
                    float dx = pos.x - pin.Position.x;
                    float dz = pos.z - pin.Position.z;
                    surface = dx * dx + dz * dz <= reach2;
                }
                if (!interior && !surface) continue;

                r.InRange++;
                if (interior) r.Interior++; else r.Exterior++;
                // Counts the location proxies among in-range objects; Format warns unless exactly
                // one is found.
                if (z.GetPrefab() == Protection.LocationProxyHash) r.Proxies++;

                Protection.Reason why = Protection.Explain(z);
                if (why != Protection.Reason.None)
                {
                    Bump(r.KeptByReason, why);
                    continue;
                }

                // Everything that is not preserved is removed.
                r.Destroy.Add(z);
                Bump(r.DestroyByPrefab, z.GetPrefab());
            }
            return r;
        }

        /// <summary>
        /// TryGetValue leaves n at 0 for a new key, so the first Bump stores 1.
        /// </summary>
        private static void Bump<T>(Dictionary<T, int> counts, T key)
        {
            int n;
            counts.TryGetValue(key, out n);
            counts[key] = n + 1;
        }

        // ------------------------------------------------------------------ human output

        internal static string Format(Vector2s zone, DungeonPin pin, ScanResult scan, int limit = 24)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Idavoll dry run - " + pin.Prefab + " at zone " + zone.x + "," + zone.y);
            sb.AppendLine("  position " + Fmt(pin.Position) + "   radius " + pin.Radius.ToString("0.#") + "m   seed " + pin.Seed);
            sb.AppendLine("  in range " + scan.InRange + " (" + scan.Interior + " interior, " + scan.Exterior + " exterior)");

            if (scan.Proxies != 1)
                sb.AppendLine("  !! " + scan.Proxies + " location proxies found, expected exactly 1");

            sb.AppendLine("  WOULD DESTROY " + scan.Destroy.Count + ":");
            AppendTop(sb, scan.DestroyByPrefab, limit, PrefabName);

            // Kept is derived as InRange minus the destroy count rather than summed from
            // KeptByReason.
            sb.AppendLine("  WOULD KEEP " + (scan.InRange - scan.Destroy.Count) + ":");
            AppendTop(sb, scan.KeptByReason, limit, Protection.Describe);

            int ceiling = RuleTable.Current.MaxObjectsPerReset;
            sb.AppendLine(scan.Destroy.Count > ceiling
                ? "  REFUSED: " + scan.Destroy.Count + " exceeds maxObjectsPerReset (" + ceiling + ")"
                : "  within the " + ceiling + " object ceiling");
            return sb.ToString();
        }

        private static void AppendTop<T>(System.Text.StringBuilder sb, Dictionary<T, int> counts, int limit, System.Func<T, string> name)
        {
            if (counts.Count == 0) { sb.AppendLine("    (nothing)"); return; }

            List<KeyValuePair<T, int>> rows = new List<KeyValuePair<T, int>>(counts);
            // Sorted by count, largest first. List.Sort is not stable, so kinds with equal counts
            // may print in any order.
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));

            // At most limit rows are printed, 24 by default, and the rest is summed up as a count
            // of kinds.
            int shown = Mathf.Min(limit, rows.Count);
            for (int i = 0; i < shown; i++)
                sb.AppendLine("    " + rows[i].Value.ToString().PadLeft(5) + "  " + name(rows[i].Key));

            if (rows.Count > shown)
                sb.AppendLine("    ... and " + (rows.Count - shown) + " more kind(s)");
        }

        internal static string PrefabName(int hash)
        {
            if (ZNetScene.instance != null)
            {
                GameObject go = ZNetScene.instance.GetPrefab(hash);
                if (go != null) return go.name;
            }
            // Falls back to "#" plus the hash when the scene is not loaded or the hash is unknown.
            return "#" + hash;
        }

        /// <summary>
        /// Rounds each coordinate to whole metres.
        /// </summary>
        private static string Fmt(Vector3 v) { return "(" + v.x.ToString("0") + ", " + v.y.ToString("0") + ", " + v.z.ToString("0") + ")"; }
    }
}
