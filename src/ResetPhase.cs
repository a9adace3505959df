namespace BRATAVIK.Idavoll
{
    /// <summary>
    /// Where a reset is in its pipeline, between destroy and regenerate.
    /// </summary>
    internal enum ResetPhase
    {
        /// <summary>
        /// Idle is 0, so a default-initialised phase reads as no reset running.
        /// </summary>
        Idle = 0,
        Warming = 1,
        Destroying = 2,
        Flushing = 3,
        Waiting = 4,
        Done = 5,
        Failed = 6,
    }
}
