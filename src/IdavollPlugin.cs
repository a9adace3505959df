using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BRATAVIK.Idavoll
{
    /// <summary>
    /// The plugin's start: the loader creates it, calls Awake once and Update every frame.
    /// </summary>
    [BepInPlugin(Guid, "Idavoll", "1.0.0")]
    [BepInDependency("bratavik.valheim.highseat", BepInDependency.DependencyFlags.SoftDependency)]
    public class IdavollPlugin : BaseUnityPlugin
    {
        public const string Guid = "bratavik.valheim.idavoll";

        public static ManualLogSource Log;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> VerboseLog;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Automatic resets on this server. Off stops the scheduler and refuses resets; the console commands still answer.");
            VerboseLog = Config.Bind("General", "VerboseLog", false, "Log every phase change of a reset.");

            Harmony harmony = new Harmony(Guid);
            // The [HarmonyPatch] classes: the console commands and the ZNet lifecycle hooks.
            harmony.PatchAll(typeof(IdavollPlugin).Assembly);
            // The zone generation hooks are applied apart, so one that does not resolve only
            // switches resets off.
            ZonePatches.Apply(harmony);
            HighseatBridge.TryRegister();
        }

        private void Update()
        {
            Scheduler.Tick();
            Rebuild.Tick();
        }
    }
}
