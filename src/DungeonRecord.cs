using UnityEngine;

namespace BRATAVIK.Idavoll
{
    // One location in this world, however it is or is not resettable. Built from
    // what ZoneSystem, the world generator and the reset history say right now.
    internal sealed class DungeonRecord
    {
        internal string Prefab = string.Empty;
        internal Vector2s Zone;
        internal Vector3 Position;
        internal float Radius;

        internal bool Unique;
        /// <summary>
        /// False means the zone was never generated, so there is nothing in it to reset yet.
        /// </summary>
        internal bool Placed; // has been generated at least once

        // How often it resets, on the server clock, or null if it never will.
        internal double? IntervalHours;

        // Server clock.
        internal double HoursSinceReset;
        internal int Resets;

        internal bool NeverResets { get { return IntervalHours == null; } }
        /// <summary>
        /// Due exactly when the elapsed time reaches the interval: 24h since a reset on a 24h rule
        /// counts as due.
        /// </summary>
        internal bool Due { get { return IntervalHours != null && HoursSinceReset >= IntervalHours.Value; } }

        internal double? HoursUntilDue
        {
            // Clamped at zero, so an overdue record shows 0 rather than a negative time.
            get { return IntervalHours == null ? (double?)null : System.Math.Max(0.0, IntervalHours.Value - HoursSinceReset); }
        }
    }
}
