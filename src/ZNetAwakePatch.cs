using HarmonyLib;

namespace BRATAVIK.Idavoll
{
    // Runs on the server and on every client (each instance has its own ZNet).
    // Server: reads the file, loads the reset history and listens for new peers.
    // Client: waits to be handed the server's rule table.
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class ZNetAwakePatch
    {
        /// <summary>
        /// Runs after every ZNet.Awake, so each world load re-reads the file on a server and resets
        /// state on a client.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                ConfigSync.Register();
            }
            catch (System.Exception e)
            {
                Safety.Failed("ZNet.Awake config sync registration", e);
            }
        }
    }
}
