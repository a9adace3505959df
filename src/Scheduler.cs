using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Idavoll
{
    /// <summary>The server end. Decides what is due and drives the pipeline once per second.</summary>
    /// <remarks>
    /// Calling this twice for one second is a no-op.
    /// </remarks>
    internal static class Scheduler
    {
        /// <summary>
        /// Repeat calls inside one second return early, which is what makes extra calls no-ops.
        /// </summary>
        private const float TickSeconds = 1f;

        /// <summary>Give the world time to finish loading before the first pass looks at it.</summary>
        private const float SettleSeconds = 60f;

        private static float _nextTick;
        private static float _worldUpAt = -1f;

        /// <summary>What the last tick decided and why, for the status command.</summary>
        internal static string Reason { get; private set; } = "not started";

        /// <summary>The realtimeSinceStartup of recently started resets, over the last hour.</summary>
        private static readonly List<float> _recent = new List<float>();

        internal static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { Reason = "not the server"; return; }
            // The settle clock starts on the first server tick rather than at process start, and
            // Forget resets it.
            if (_worldUpAt < 0f) _worldUpAt = Time.realtimeSinceStartup;
            if (Time.realtimeSinceStartup < _nextTick) return;
            _nextTick = Time.realtimeSinceStartup + TickSeconds;

            // Built lazily because ZNetScene is not filled in yet at first load.
            Protection.EnsureBuilt();

            string blocked = Blocked();
            if (blocked != null) { Reason = blocked; return; }

            List<DungeonRecord> due = Dungeons.Due();
            if (due.Count == 0) { Reason = "nothing due"; return; }

            // One at a time.
            foreach (DungeonRecord d in due)
            {
                // A null result is taken as the reset having started. The first such zone ends the
                // tick, so at most one reset begins per tick.
                if (Rebuild.Begin(d.Zone, false, 0L) == null)
                {
                    // Counted toward the hourly limit at start time, whatever the reset's later
                    // outcome.
                    _recent.Add(Time.realtimeSinceStartup);
                    Reason = "resetting " + d.Prefab;
                    return;
                }
            }

            // Due but nobody was eligible: players in range, or the zone is not loaded on this server.
            Reason = due.Count + " due, all currently blocked (players nearby, or the zone is not loaded on the server)";
        }

        private static string Blocked()
        {
            if (!IdavollPlugin.Enabled.Value) return "switched off in this install's config";
            if (!RuleTable.Current.Enabled) return "switched off in the rule table";
            if (!ZonePatches.Usable) return "Idavoll's hooks into the game did not resolve";
            if (ResetState.Broken) return "the reset history will not parse (" + ResetState.BrokenReason + "), so automatic resets are disabled";
            if (Rebuild.Busy) return "a reset is already in flight";

            // 60 s of settling: a tick 45 s after the world came up reports "settling (15s)".
            float up = Time.realtimeSinceStartup - _worldUpAt;
            if (up < SettleSeconds)
                return "settling (" + (SettleSeconds - up).ToString("0") + "s)";

            // With no players online, nothing is reset.
            if (ZNet.instance.GetNrOfPlayers() <= 0) return "nobody is online";

            int limit = RuleTable.Current.MaxResetsPerHour;
            // Pruned before counting so that starts older than an hour stop counting toward the
            // limit.
            Prune();
            if (_recent.Count >= limit) return "rate limited (" + _recent.Count + " reset(s) in the last hour, limit " + limit + ")";

            return null;
        }

        private static void Prune()
        {
            float cutoff = Time.realtimeSinceStartup - 3600f;
            // Walks backward so RemoveAt does not shift entries still to be visited.
            for (int i = _recent.Count - 1; i >= 0; i--)
                if (_recent[i] < cutoff) _recent.RemoveAt(i);
        }

        internal static void Forget()
        {
            _recent.Clear();
            _worldUpAt = -1f;
            Reason = "not started";
        }
    }
}
