using System;

namespace BRATAVIK.Idavoll
{
    /// <summary>The two clocks a rule table can run on, and how durations are shown.</summary>
    internal static class Clock
    {
        /// <summary>The world's time in seconds; 0 with no world loaded.</summary>
        internal static double WorldSeconds()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        }

        /// <summary>Hours since the state's last reset on the table's clock; a null state reads 0.</summary>
        internal static double HoursSince(DungeonState state, RuleTable table)
        {
            if (state == null) return 0d;
            double hours = table.TimeSource == TimeSource.WallClock
                ? (DateTime.UtcNow.Ticks - state.LastResetUtcTicks) / (double)TimeSpan.TicksPerHour
                : (WorldSeconds() - state.LastResetWorldTime) / 3600d;
            return Math.Max(0d, hours);
        }

        /// <summary>45m, 5h 12m, 3d 4h.</summary>
        internal static string Humanise(double hours)
        {
            long minutes = (long)Math.Round(Math.Max(0d, hours) * 60d);
            if (minutes < 60) return minutes + "m";
            if (minutes < 24 * 60) return (minutes / 60) + "h " + (minutes % 60) + "m";
            return (minutes / (24 * 60)) + "d " + (minutes / 60 % 24) + "h";
        }
    }
}
