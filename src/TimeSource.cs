namespace BRATAVIK.Idavoll
{
    /// <summary>Which clock drives the timer. See <see cref="RuleTable.TimeSource"/>.</summary>
    public enum TimeSource
    {
        /// <summary>
        /// The value stored on disk is the name; FromJson maps anything other than "WallClock" to
        /// this member.
        /// </summary>
        WorldTime = 0,
        WallClock = 1,
    }
}
