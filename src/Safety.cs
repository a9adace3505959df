using System;
using System.Collections.Generic;

namespace BRATAVIK.Idavoll
{
    /// <summary>
    /// Error reporting for patch code.
    /// </summary>
    internal static class Safety
    {
        /// <summary>
        /// Keyed by the call-site label, so two different exceptions from one spot are reported
        /// only once.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// An unexpected exception out of a patched game method.
        ///
        /// Only the first occurrence of each distinct spot is written to the log. Patch code runs on the
        /// game's main thread, potentially many times a second, and logging under a frame loop is a hitch
        /// that is much worse than the exception.
        /// </summary>
        public static void Failed(string where, Exception ex)
        {
            // Add returns false for a label already seen, which keeps this to one log line per
            // spot per session.
            if (!Reported.Add(where)) return;
            IdavollPlugin.Log?.LogError("Idavoll: " + where + " threw and was ignored, so the game keeps its own behaviour. " +
                "This is a bug in Idavoll; please report it. It will not be reported again this session.\n" + ex);
        }

        /// <summary>Something that WAS allowed to proceed failed, so the reset is abandoned.</summary>
        public static void Aborted(string what, Exception ex)
        {
            IdavollPlugin.Log?.LogError("Idavoll: " + what + " failed and the reset was abandoned.\n" + ex);
        }
    }
}
