using HarmonyLib;

namespace BRATAVIK.Idavoll
{
    // Where the server's rule table and the reset history are let go of when
    // the world closes. Runs on both sides.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    public static class ZNetOnDestroyPatch
    {
        /// <summary>
        /// Clears the server's table and the reset history so nothing from this world carries into
        /// the next one the game loads.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                ConfigSync.Unload();
            }
            catch (System.Exception e)
            {
                Safety.Failed("ZNet.OnDestroy config unload", e);
            }
        }
    }
}
