/*
 * Adds a Dungeons tab to the optional Highseat plugin, but only when the BepInEx chainloader lists
 * Highseat's GUID. TryRegister checks for the plugin first and then calls RegisterInner, the only
 * method here that names Highseat types. Any exception from resolving or calling those types is
 * caught, logged as a warning and returned as false. Registered becomes true only after a
 * successful registration. The tab's draw and select callbacks come from IdavollTab.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BRATAVIK.Highseat;

namespace BRATAVIK.Idavoll
{
    /// <summary>
    /// Adds the Dungeons tab to Highseat when Highseat is installed.
    /// </summary>
    internal static class HighseatBridge
    {
        private const string HighseatGuid = "bratavik.valheim.highseat";

        internal static bool Registered { get; private set; }

        internal static bool TryRegister()
        {
            try
            {
                // A missing plugin is logged at info level and returns false without touching any
                // Highseat type.
                if (!Chainloader.PluginInfos.ContainsKey(HighseatGuid))
                {
                    IdavollPlugin.Log.LogInfo("Idavoll: Highseat is not installed here, so there is no settings tab. The engine is unaffected; it only ever runs on the server anyway.");
                    return false;
                }

                RegisterInner();
                Registered = true;
                IdavollPlugin.Log.LogInfo("Idavoll: added the Dungeons tab to Highseat.");
                return true;
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogWarning("Idavoll: could not add the Dungeons tab to Highseat (" + e.Message + "). Highseat 0.11.0 or newer is needed for it. The console commands still work.");
                return false;
            }
        }

        // Kept apart and never inlined, so Highseat's types are only resolved
        // here, inside the try above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterInner()
        {
            HighseatTabs.Register(new HighseatTab
            {
                Id         = "bratavik.idavoll.dungeons",
                Label      = "Dungeons",
                Order      = 100,
                Draw       = IdavollTab.Draw,
                OnSelected = IdavollTab.OnSelected,
            });
        }
    }
}
