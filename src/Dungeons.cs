using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Idavoll
{
    /// <summary>
    /// The world's resettable dungeons, one record per ZoneSystem location
    /// instance. Records are built on the server only and cached briefly.
    /// </summary>
    internal static class Dungeons
    {
        /// <summary>
        /// How many named location instances the last build saw, listed or not.
        /// </summary>
        internal static int TotalLocations { get; private set; }

        // Building walks every location instance. Reset ages go stale fast,
        // so keep this short rather than caching for minutes.
        private static bool  _valid;
        private static float _builtAt;
        private const  float MaxAgeSeconds = 5f;

        private static readonly List<DungeonRecord> _cache = new List<DungeonRecord>();

        internal static void Invalidate() => _valid = false;

        /// <summary>
        /// Every location instance the server can reset. Empty on a client,
        /// which holds no reset history to show.
        /// </summary>
        internal static IReadOnlyList<DungeonRecord> All()
        {
            // The cache is served while it is valid and under 5 seconds old; Invalidate forces a
            // rebuild on the next call.
            if (_valid && Time.realtimeSinceStartup - _builtAt < MaxAgeSeconds) return _cache;

            _cache.Clear();
            _valid    = true;
            _builtAt  = Time.realtimeSinceStartup;
            TotalLocations = 0;

            // Off the server, or before the zone system exists, the result is an empty list, still
            // marked valid for 5 seconds.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return _cache;

            ResetState.EnsureLoaded();
            var rules = RuleTable.Current;

            foreach (var kv in ZoneSystem.instance.m_locationInstances)
            {
                var inst = kv.Value;
                if (inst.m_location == null) continue;

                var name = inst.m_location.m_prefabName;
                // If m_prefabName is empty, the name falls back to the prefab's own name;
                // instances with no name at all are skipped and not counted.
                if (string.IsNullOrEmpty(name)) name = inst.m_location.m_prefab.Name;
                if (string.IsNullOrEmpty(name)) continue;

                TotalLocations++;

                // A unique location is excluded only while SkipUniqueLocations is on; otherwise it
                // gets an interval like any other.
                var unique   = inst.m_location.m_unique && rules.SkipUniqueLocations;
                var interval = unique ? null : rules.IntervalFor(name);
                // skipped unique locations and those without an interval are not listed
                if (!interval.HasValue) continue;

                // Without a saved reset state, the shared baseline is used.
                var state   = ResetState.Get(kv.Key) ?? ResetState.Baseline;

                _cache.Add(new DungeonRecord
                {
                    Zone            = kv.Key,
                    Prefab          = name,
                    Position        = inst.m_position,
                    Radius          = Mathf.Max(inst.m_location.m_exteriorRadius, inst.m_location.m_interiorRadius),
                    Unique          = inst.m_location.m_unique,
                    Placed          = inst.m_placed,
                    IntervalHours   = interval,
                    HoursSinceReset = Clock.HoursSince(state, rules),
                    Resets          = state != null ? state.Resets : 0,
                });
            }

            return _cache;
        }

        /// <summary>The dungeon whose zone contains a point, whatever its prefab.</summary>
        internal static DungeonRecord At(Vector3 point)
        {
            var zone = ZoneSystem.GetZone(point);
            // The match is by zone only, so any listed dungeon in the point's zone is returned.
            foreach (var d in All()) if (d.Zone == zone) return d;
            return null;
        }

        internal static DungeonRecord InZone(Vector2s zone)
        {
            foreach (var d in All()) if (d.Zone == zone) return d;
            return null;
        }

        internal static List<DungeonRecord> Due()
        {
            var d = new List<DungeonRecord>();
            foreach (var x in All()) if (x.Placed && !x.NeverResets && x.Due) d.Add(x);

            // Most hours overdue first.
            d.Sort((a, b) =>
            {
                // Due records are expected to have an interval; overdue equals hours since reset
                // minus the interval, e.g. 30 - 24 = 6.
                var ao = a.HoursSinceReset - a.IntervalHours.Value;
                var bo = b.HoursSinceReset - b.IntervalHours.Value;
                return bo.CompareTo(ao);
            });
            return d;
        }

        internal static List<DungeonRecord> Nearest(Vector3 point, int limit)
        {
            var d = new List<DungeonRecord>();
            foreach (var x in All()) if (x.Placed) d.Add(x);

            d.Sort((a, b) =>
            {
                // Distance is measured on the ground plane only, ignoring height. Squared values
                // keep the order without a square root.
                var da = SqrXZ(a.Position, point);
                var db = SqrXZ(b.Position, point);
                return da.CompareTo(db);
            });

            // Keeps the first `limit` records; a smaller list is returned whole.
            if (d.Count > limit) d.RemoveRange(limit, d.Count - limit);
            return d;
        }

        internal static float SqrXZ(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
}
