using System;
using HarmonyLib;

namespace BRATAVIK.Idavoll
{
    /// <summary>
    /// The hooks into the game's zone generation. While a reset is armed for a zone, the game's
    /// re-generation of it places only the location, from the reset's pin: zone control and
    /// vegetation were kept, so they are not placed again.
    /// </summary>
    internal static class ZonePatches
    {
        /// <summary>True only once every hook was applied.</summary>
        internal static bool Usable { get; private set; }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                HarmonyMethod skip = new HarmonyMethod(typeof(ZonePatches), nameof(SkipWhenSuppressing));
                harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "PlaceZoneCtrl"), prefix: skip);
                harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation"), prefix: skip);
                harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "PlaceLocations"),
                    prefix: new HarmonyMethod(typeof(ZonePatches), nameof(PlaceFromPin)));
                Usable = true;
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogError("Idavoll: could not hook the game's zone generation (" + e.Message +
                    "). Resets are refused; the console commands still work.");
            }
        }

        /// <summary>Starts loading the location's prefab; true once it can spawn.</summary>
        internal static bool PokeCanSpawn(ZoneSystem.ZoneLocation location)
        {
            if (!location.m_prefab.IsLoaded) location.m_prefab.Load();
            return location.m_prefab.IsLoaded;
        }

        private static bool SkipWhenSuppressing(Vector2s zoneID)
        {
            return !Rebuild.IsSuppressing(zoneID);
        }

        /// <summary>The instance is flagged placed, so the game would place nothing; the pin places
        /// the location where it stood.</summary>
        private static bool PlaceFromPin(ZoneSystem __instance, Vector2s zoneID)
        {
            DungeonPin pin;
            if (!Rebuild.TryGetPin(zoneID, out pin)) return true;
            try
            {
                __instance.SpawnLocation(pin.Location, pin.Seed, pin.Position, pin.Rotation);
                Rebuild.NotePlaced(zoneID);
            }
            catch (Exception e)
            {
                Safety.Aborted("placing " + pin.Prefab + " in zone " + zoneID.x + "," + zoneID.y, e);
                Rebuild.AbandonAll("placing the location threw");
            }
            return false;
        }
    }
}
