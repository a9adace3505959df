using HarmonyLib;

namespace BRATAVIK.Idavoll
{
    // Where the server's rule table, the reset history, the scheduler, the protection
    // index and a reset in flight are let go of when the world closes. Runs on both sides.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    public static class ZNetOnDestroyPatch
    {
        /// <summary>
        /// Clears the server's table, the reset history, the scheduler's clocks, the protection
        /// index and any reset in flight so nothing from this world carries into the next one the
        /// game loads.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                ConfigSync.Unload();
                Scheduler.Forget();
                Protection.Reset();
                if (Rebuild.Busy) Rebuild.AbandonAll("the world closed");
            }
            catch (System.Exception e)
            {
                Safety.Failed("ZNet.OnDestroy config unload", e);
            }
        }
    }
}
