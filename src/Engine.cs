/*
 * Keeps a per-world history of dungeon resets in a JSON file and runs one dungeon reset at a time
 * on the server. ResetState must be loaded through EnsureLoaded before it records anything, and it
 * writes at most every 30 seconds unless a write is forced. Rebuild.Begin refuses a reset unless
 * the server, config, hooks, Protection index, location and Occupancy checks all pass, then pins
 * the location. Repeated Tick calls move the reset through Warming, Destroying, Flushing and
 * Waiting. Finish stamps ResetState and appends a summary to the Ledger file, while Protection
 * sorts objects by the reason they are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Idavoll
{
    // ---------------------------------------------------------------------
    //  DungeonState
    // ---------------------------------------------------------------------
    public sealed class DungeonState
    {
        /// <summary>
        /// In-game seconds from Clock.WorldSeconds at the moment this reset (or the baseline) was
        /// recorded.
        /// </summary>
        public double LastResetWorldTime;
        /// <summary>
        /// DateTime.UtcNow.Ticks at the same moment, in 100-nanosecond units.
        /// </summary>
        public long LastResetUtcTicks;
        /// <summary>
        /// Number of completed resets; only Stamp increments it, and a fresh entry reaches 1 on its
        /// first stamp.
        /// </summary>
        public int Resets;
        /// <summary>
        /// Prefab name stored at stamp time; Stamp turns a null into an empty string.
        /// </summary>
        public string Prefab = string.Empty;
    }

    // ---------------------------------------------------------------------
    //  ResetState
    //
    //  Persistent reset history storage.
    // ---------------------------------------------------------------------
    public static class ResetState
    {
        /// <summary>
        /// A single file in the BepInEx config folder; the worldUid stored inside tells which world
        /// it belongs to.
        /// </summary>
        public const string FileName = "bratavik.valheim.idavoll.state.json";
        /// <summary>
        /// Written as "version" on every save; EnsureLoaded does not read it back.
        /// </summary>
        const int WireVersion = 1;

        /// <summary>
        /// Keyed by the "x,y" strings built by Key, so loaded keys must match that format exactly
        /// to be found by Get.
        /// </summary>
        static readonly Dictionary<string, DungeonState> _byZone =
            new Dictionary<string, DungeonState>(StringComparer.Ordinal);

        /// <summary>
        /// Uid of the world whose history is in memory; EnsureLoaded compares it to detect a world
        /// change.
        /// </summary>
        static long _worldUid;
        /// <summary>
        /// Gates Save: nothing is written until EnsureLoaded has run on a server, and nothing after
        /// Unload.
        /// </summary>
        static bool _loaded;
        /// <summary>
        /// Set by every mutation and cleared only after a successful write, so a failed write is
        /// retried by the next Flush.
        /// </summary>
        static bool _dirty;
        /// <summary>
        /// Realtime of the last write attempt, failed attempts included, used for the 30-second
        /// throttle.
        /// </summary>
        static float _lastFlush;
        static DungeonState _baseline;

        /// <summary>When this world started counting resets. Dungeons placed before this
        /// moment are due from now, not from the dawn of time.</summary>
        public static DungeonState Baseline { get { return _baseline; } }

        /// <summary>True when the state file exists but would not parse. Automatic resets stop
        /// rather than treating every dungeon as having never been reset.</summary>
        public static bool Broken { get; private set; }
        /// <summary>
        /// Exception message from the failed parse; null whenever Broken is false.
        /// </summary>
        public static string BrokenReason { get; private set; }

        public static string StatePath
        {
            // The path is rebuilt on each access from BepInEx's config path and FileName.
            get { return Path.Combine(BepInEx.Paths.ConfigPath, FileName); }
        }

        static string Key(Vector2s zone)
        {
            // Invariant culture keeps the key identical on every locale; zone (-3, 12) becomes
            // "-3,12".
            return zone.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   zone.y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Loads the reset history once per world, on the server only.</summary>
        public static void EnsureLoaded()
        {
            // Clients return here, so on a client _loaded stays false and every later Save is a
            // no-op.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            var world = ZNet.World;
            if (world == null) return;

            // Same world already loaded: nothing to do. A different uid without an Unload in
            // between falls through and reloads from scratch.
            if (_loaded && _worldUid == world.m_uid) return;

            // All state is reset before reading, so nothing from a previous world survives a
            // failed load.
            _byZone.Clear();
            _worldUid = world.m_uid;
            _loaded = true;
            _dirty = false;
            Broken = false;
            BrokenReason = null;
            // Default baseline is "now"; it stands when the file is missing, belongs to another
            // world, or has no baseline fields.
            _baseline = Now();

            string path = StatePath;
            if (!File.Exists(path))
            {
                IdavollPlugin.Log.LogInfo("Idavoll: no reset history yet for '" + world.m_name +
                    "'. Every dungeon counts from now, not from whenever it was first generated, " +
                    "so the first resets are one full interval away.");
                // Forced so the new baseline is on disk at once; otherwise a restart before the
                // first reset would move the baseline forward again.
                Save(force: true);
                return;
            }

            try
            {
                JsonValue root = JsonValue.Parse(File.ReadAllText(path));

                // A missing uid falls back to 0 and is treated like any other mismatch.
                long storedUid = root["worldUid"].AsLong(0L);
                if (storedUid != world.m_uid)
                {
                    // The world has been replaced under the same name. The old clock ladder means
                    // nothing now, so start it again rather than resetting everything at once.
                    IdavollPlugin.Log.LogWarning("Idavoll: the stored reset history belongs to a " +
                        "different world (uid " + storedUid + ", this world is " + world.m_uid +
                        "). Starting fresh. The old file has been kept as " + path + ".bak.");
                    // A failed backup is ignored; the forced Save that follows replaces the file
                    // with an empty history for this world.
                    try { File.Copy(path, path + ".bak", overwrite: true); } catch { }
                    Save(force: true);
                    return;
                }

                // The -1 fallbacks make a missing field fail the check below, which leaves the
                // "now" baseline in place.
                double baselineWorldTime = root["baselineWorldTime"].AsDouble(-1);
                long baselineUtcTicks = root["baselineUtcTicks"].AsLong(-1);
                if (baselineWorldTime >= 0 && baselineUtcTicks >= 0)
                    _baseline = new DungeonState { LastResetWorldTime = baselineWorldTime, LastResetUtcTicks = baselineUtcTicks };
                else
                    _dirty = true; // first run after this feature was added; write the baseline down now

                // Each member of "dungeons" is a zone key in Key's format with its saved fields;
                // missing fields fall back to empty or zero.
                foreach (var kv in root["dungeons"].Members)
                {
                    _byZone[kv.Key] = new DungeonState
                    {
                        Prefab = kv.Value["prefab"].AsString(string.Empty),
                        LastResetWorldTime = kv.Value["lastResetWorldTime"].AsDouble(0d),
                        LastResetUtcTicks = kv.Value["lastResetUtcTicks"].AsLong(0L),
                        Resets = kv.Value["resets"].AsInt(0),
                    };
                }

                IdavollPlugin.Log.LogInfo("Idavoll: loaded reset history for " + _byZone.Count +
                    " dungeon(s) in '" + world.m_name + "'.");
            }
            catch (Exception e)
            {
                // _loaded and _worldUid stay set, so EnsureLoaded will not retry this world until
                // Unload. Stamp, Forget and ForgetAll still call Save, which rewrites the file
                // from the in-memory map.
                Broken = true;
                BrokenReason = e.Message;
                // Any entries read before the exception are dropped, so a half-parsed file leaves
                // no partial history.
                _byZone.Clear();
                IdavollPlugin.Log.LogError("Idavoll: the reset history at " + path +
                    " will not parse (" + e.Message + "). Automatic resets are DISABLED until this is " +
                    "fixed or the file is deleted, because treating it as empty would make every " +
                    "dungeon due at once. Manual resets still work.");
            }
        }

        /// <summary>
        /// Flush runs first, while _loaded is still true, so pending changes are written under the
        /// current world uid before the state is dropped.
        /// </summary>
        public static void Unload()
        {
            Flush();
            _byZone.Clear();
            _loaded = false;
            _worldUid = 0;
            _baseline = null;
            Broken = false;
            BrokenReason = null;
        }

        /// <summary>
        /// Snapshot of both clocks, used as the baseline for a world with no usable stored
        /// baseline.
        /// </summary>
        static DungeonState Now()
        {
            return new DungeonState
            {
                LastResetWorldTime = Clock.WorldSeconds(),
                LastResetUtcTicks = DateTime.UtcNow.Ticks,
            };
        }

        /// <summary>
        /// Returns the stored object itself, so changes to it show up in the next save; null when
        /// the zone has never been stamped or forgotten.
        /// </summary>
        public static DungeonState Get(Vector2s zone)
        {
            DungeonState d;
            return _byZone.TryGetValue(Key(zone), out d) ? d : null;
        }

        public static int Count { get { return _byZone.Count; } }

        /// <summary>
        /// Called from Rebuild.Finish once a reset completes. The write is throttled, so a burst of
        /// stamps leaves _dirty set until a later save or Flush.
        /// </summary>
        public static void Stamp(Vector2s zone, string prefab)
        {
            string key = Key(zone);
            DungeonState d;
            if (!_byZone.TryGetValue(key, out d))
            {
                // First reset of this zone: the entry is created empty, and Resets becomes 1
                // below.
                d = new DungeonState();
                _byZone[key] = d;
            }
            d.Prefab = prefab ?? string.Empty;
            // Both clocks, every time.
            d.LastResetWorldTime = Clock.WorldSeconds();
            d.LastResetUtcTicks = DateTime.UtcNow.Ticks;
            d.Resets++;
            _dirty = true;
            // Unforced: with the last write at 100 s realtime, a stamp at 120 s only marks the
            // state dirty, while one at 131 s writes.
            Save(force: false);
        }

        public static bool Forget(Vector2s zone)
        {
            // Unknown zone: returns false without touching disk.
            if (!_byZone.Remove(Key(zone))) return false;
            _dirty = true;
            // Forced so the removal is on disk at once, bypassing the 30-second throttle.
            Save(force: true);
            return true;
        }

        public static int ForgetAll()
        {
            // Returns how many entries were dropped; the forced write happens even when the map
            // was already empty.
            int n = _byZone.Count;
            _byZone.Clear();
            _dirty = true;
            Save(force: true);
            return n;
        }

        public static void Flush()
        {
            // Writes only when something changed since the last successful save.
            if (_dirty) Save(force: true);
        }

        static void Save(bool force)
        {
            // Before EnsureLoaded, after Unload, or on a client, nothing is written and no file is
            // created.
            if (!_loaded) return;
            if (!force && Time.realtimeSinceStartup - _lastFlush < 30f) return;
            // The timestamp is taken before the write, so a failing write still waits 30 seconds
            // before the next unforced attempt.
            _lastFlush = Time.realtimeSinceStartup;

            try
            {
                var dungeons = JsonValue.NewObject();
                foreach (var kv in _byZone)
                {
                    dungeons.Set(kv.Key, JsonValue.NewObject()
                        .Set("prefab", kv.Value.Prefab)
                        .Set("lastResetWorldTime", kv.Value.LastResetWorldTime)
                        .Set("lastResetUtcTicks", kv.Value.LastResetUtcTicks)
                        .Set("resets", kv.Value.Resets));
                }

                // A null baseline is written as zeros.
                var root = JsonValue.NewObject()
                    .Set("version", WireVersion)
                    .Set("worldUid", _worldUid)
                    .Set("worldName", ZNet.World?.m_name ?? string.Empty)
                    .Set("baselineWorldTime", _baseline?.LastResetWorldTime ?? 0.0)
                    .Set("baselineUtcTicks", _baseline?.LastResetUtcTicks ?? 0L)
                    .Set("dungeons", dungeons);

                string path = StatePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The new content goes to .tmp first, so a failure while writing leaves the old
                // file untouched. Between Delete and Move only the .tmp copy exists.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, root.ToPrettyString());
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                // Reached only after the move, so a failure anywhere above keeps _dirty set for
                // the next Flush.
                _dirty = false;
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogError("Idavoll: could not write the reset history (" + e.Message +
                    "). Resets already done will be repeated after a restart.");
            }
        }
    }

    // ---------------------------------------------------------------------
    //  Occupancy
    //
    // ---------------------------------------------------------------------
    internal static class Occupancy
    {
        /// <summary>Null when clear to reset; otherwise a human explanation.</summary>
        internal static string Blocking(Vector2s zone, ZoneSystem.LocationInstance li, bool force)
        {
            // Without a network there are no peers to check, so the reset is refused outright.
            if (ZNet.instance == null) return "no network.";

            // Clearance is the larger location radius plus the configured margin. Exterior 32,
            // interior 20 and a 50 m margin give 82 m, and it is squared to 6724 so the loop
            // compares without a square root.
            float clearance = Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius) +
                              (float)RuleTable.Current.PlayerClearanceMeters;
            float limit = clearance * clearance;

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not yet ready are skipped entirely.
                if (peer == null || !peer.IsReady()) continue;

                Vector3 p = peer.GetRefPos();

                // A player in the zone itself blocks the reset even when force is set.
                if (ZoneSystem.GetZone(p) == zone)
                    return (peer.m_playerName ?? "somebody") + " is in zone " + zone.x + "," + zone.y +
                           ". Resetting would delete the floor they are standing on.";

                // Force only skips the distance test below.
                if (force) continue;

                // Horizontal distance only: a player far above or below the location still counts
                // as near.
                float dx = p.x - li.m_position.x;
                float dz = p.z - li.m_position.z;
                if (dx * dx + dz * dz < limit)
                    return (peer.m_playerName ?? "somebody") + " is within " +
                           Mathf.Sqrt(dx * dx + dz * dz).ToString("0") + "m of it (clearance is " + clearance.ToString("0") +
                           "m). Use force to override.";
            }

            // No ready peer in the zone or inside the clearance.
            return null;
        }
    }

    // ---------------------------------------------------------------------
    //  Rebuild
    // ---------------------------------------------------------------------
    /// <summary>
    /// What a reset needs to know about the location it rebuilds.
    /// </summary>
    internal sealed class DungeonPin
    {
        internal Vector2s Zone;
        /// <summary>
        /// Taken from the location proxy object found in the zone, not from the registered location
        /// instance.
        /// </summary>
        internal Vector3 Position;
        /// <summary>
        /// The proxy's stored location int; 0 when the proxy has none.
        /// </summary>
        internal int LocationHash;
        /// <summary>
        /// The proxy's stored seed; 0 when absent.
        /// </summary>
        internal int Seed;
        /// <summary>
        /// Larger of the exterior and interior radius.
        /// </summary>
        internal float Radius;
        /// <summary>
        /// The location definition; TickWarming passes it to ZonePatches.PokeCanSpawn.
        /// </summary>
        internal ZoneSystem.ZoneLocation Location;
        internal string Prefab = string.Empty;
        internal Quaternion Rotation = Quaternion.identity;
    }

    /// <summary>
    /// Runs one reset at a time: warm the location prefab, destroy the unprotected objects,
    /// wait for them to go, then clear the zone's generated flag so the game places the
    /// location again when a player next comes near.
    /// </summary>
    internal static class Rebuild
    {
        /// <summary>
        /// Time allowed in Flushing, in realtime seconds since entering the phase, for destroyed
        /// objects to disappear.
        /// </summary>
        const float FlushTimeoutSeconds = 5f;
        /// <summary>
        /// Time allowed in Warming for the location prefab to become ready.
        /// </summary>
        const float WarmTimeoutSeconds = 30f;
        /// <summary>
        /// Time allowed in Waiting, 7200 s (2 h); the failure message divides by 3600 and shows
        /// "2h".
        /// </summary>
        const float ArmTimeoutSeconds = 7200f;

        /// <summary>
        /// Reflection handle to ZoneSystem's private m_generatedZones set, resolved once; Arm
        /// removes the pinned zone from it.
        /// </summary>
        static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones =
            AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");

        /// <summary>
        /// Non-null only while a reset is in progress; Clear nulls it on every exit.
        /// </summary>
        static DungeonPin _pin;
        /// <summary>
        /// Done and Failed are end states but are not Idle: Busy is false for them, so Begin can
        /// start again, while Status reports them.
        /// </summary>
        static ResetPhase _phase = ResetPhase.Idle;
        static float _phaseSince;
        /// <summary>
        /// Ids of the destroyed objects; TickFlushing removes each one once its lookup returns
        /// null.
        /// </summary>
        static List<ZDOID> _pending;
        /// <summary>
        /// Scan kept from Destroying so Finish can hand it to the Ledger.
        /// </summary>
        static ScanResult _scan;
        /// <summary>
        /// Passed to ConfigSync.Report; 0 means nobody gets a report.
        /// </summary>
        static long _reportTo;
        /// <summary>
        /// Set by NotePlaced and read by TickWaiting to finish the reset.
        /// </summary>
        static bool _placeSeen;

        internal static ResetPhase Phase { get { return _phase; } }

        /// <summary>
        /// Latest log line or failure reason. Clear does not touch it, so Status can still show it
        /// after Done or Failed.
        /// </summary>
        internal static string LastMessage { get; private set; } = string.Empty;

        internal static bool Busy
        {
            get { return _phase != ResetPhase.Idle && _phase != ResetPhase.Done && _phase != ResetPhase.Failed; }
        }

        internal static Vector2s? ActiveZone
        {
            get { return _pin == null ? (Vector2s?)null : _pin.Zone; }
        }

        internal static string ActivePrefab { get { return _pin?.Prefab ?? string.Empty; } }

        internal static bool IsSuppressing(Vector2s zone)
        {
            // True only in Waiting, for the pinned zone.
            return _pin != null && _phase == ResetPhase.Waiting && _pin.Zone == zone;
        }

        /// <summary>
        /// Same test as IsSuppressing.
        /// </summary>
        internal static bool IsArmed(Vector2s zone)
        {
            return IsSuppressing(zone);
        }

        internal static bool TryGetPin(Vector2s zone, out DungeonPin pin)
        {
            // Hands out the pin only while that zone is Waiting, otherwise null and false.
            if (IsSuppressing(zone))
            {
                pin = _pin;
                return true;
            }
            pin = null;
            return false;
        }

        internal static void NotePlaced(Vector2s zone)
        {
            // Records a placement in the pinned zone in any phase; the flag is only read in
            // Waiting.
            if (_pin != null && _pin.Zone == zone) _placeSeen = true;
        }

        /// <summary>Null when the reset has started; otherwise why it was refused.</summary>
        internal static string Begin(Vector2s zone, bool force, long reportTo)
        {
            // Cheap checks run first. EnsureBuilt must succeed before Pin, because
            // LocationProxyHash is 0 until the index is built.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return "only the server can reset a dungeon.";
            if (!IdavollPlugin.Enabled.Value)
                return "Idavoll is switched off in this install's config.";
            if (!ZonePatches.Usable)
                return "Idavoll's hooks into the game did not resolve, so resets are refused.";
            if (Busy)
                return "a reset of " + ActivePrefab + " is already in flight (" + _phase + ").";
            if (!Protection.EnsureBuilt())
                return "the protection index is not ready yet. Try again in a moment.";

            ZoneSystem.LocationInstance li;
            if (!ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out li))
                return "there is no location registered in zone " + zone.x + "," + zone.y + ".";
            // An instance that was never placed has nothing to destroy.
            if (!li.m_placed)
                return li.m_location.m_prefabName + " in zone " + zone.x + "," + zone.y +
                       " has never been generated, so there is nothing to reset.";
            if (li.m_location.m_unique && RuleTable.Current.SkipUniqueLocations)
                return li.m_location.m_prefabName + " is a unique location (a boss altar or similar) and is skipped. " +
                       "Unique locations can be deleted outright by the game's own cleanup if they are ever flagged unplaced.";

            // Force only relaxes the distance test; a player inside the zone still blocks.
            string blocked = Occupancy.Blocking(zone, li, force);
            if (blocked != null) return blocked;

            string error;
            // Pin fails unless exactly one location proxy is found in the zone.
            DungeonPin pin = Pin(zone, li, out error);
            if (pin == null) return error;

            // State is assigned only after every check has passed, so a refused Begin leaves an
            // earlier Done or Failed status untouched.
            _pin = pin;
            _reportTo = reportTo;
            _placeSeen = false;
            _pending = null;
            _scan = null;
            Enter(ResetPhase.Warming);
            Log("reset of " + pin.Prefab + " in zone " + zone.x + "," + zone.y + " started.");
            return null;
        }

        static DungeonPin Pin(Vector2s zone, ZoneSystem.LocationInstance li, out string error)
        {
            error = null;
            var objects = new List<ZDO>();
            // Gathers the objects the server holds for this zone into the list.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), objects, null);

            ZDO proxy = null;
            int proxies = 0;
            foreach (ZDO zdo in objects)
            {
                // Counts only location proxy objects; every one is counted and the first becomes
                // the pin source.
                if (zdo == null || zdo.GetPrefab() != Protection.LocationProxyHash) continue;
                proxies++;
                if (proxy == null) proxy = zdo;
            }

            if (proxy == null)
            {
                error = "no location proxy found in zone " + zone.x + "," + zone.y +
                        ". The zone is probably not loaded on the server yet.";
                return null;
            }
            // More than one proxy means the zone is already inconsistent, so the reset is refused
            // rather than choosing one.
            if (proxies > 1)
            {
                error = proxies + " location proxies in zone " + zone.x + "," + zone.y +
                        ", expected 1. Something has already gone wrong here; reset refused. " +
                        "Run idavoll_dryrun on this zone and report it.";
                return null;
            }

            // Prefab name falls back to the prefab asset's name when m_prefabName is null;
            // position and rotation come from the proxy object.
            return new DungeonPin
            {
                Zone = zone,
                Prefab = li.m_location.m_prefabName ?? li.m_location.m_prefab.Name,
                Position = proxy.GetPosition(),
                Rotation = proxy.GetRotation(),
                LocationHash = proxy.GetInt(ZDOVars.s_location, 0),
                Seed = proxy.GetInt(ZDOVars.s_seed, 0),
                Radius = Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius),
                Location = li.m_location,
            };
        }

        /// <summary>
        /// Must be called repeatedly on the server; each call runs at most one step of the current
        /// phase. It does nothing in Idle, Done or Failed.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!Busy) return;

            switch (_phase)
            {
                case ResetPhase.Warming: TickWarming(); break;
                case ResetPhase.Destroying: TickDestroying(); break;
                case ResetPhase.Flushing: TickFlushing(); break;
                case ResetPhase.Waiting: TickWaiting(); break;
            }
        }

        static void TickWarming()
        {
            // Polled every tick; the 30-second limit counts from Enter(Warming).
            if (ZonePatches.PokeCanSpawn(_pin.Location))
            {
                Enter(ResetPhase.Destroying);
                return;
            }
            if (Elapsed() > WarmTimeoutSeconds)
                Fail("the location prefab for " + _pin.Prefab + " did not finish loading in " +
                     WarmTimeoutSeconds + "s.");
        }

        static void TickDestroying()
        {
            // Every refusal below happens before anything is destroyed.
            ScanResult scan = SectorScan.Scan(_pin.Zone, _pin);
            if (scan.Error != null)
            {
                Fail(scan.Error);
                return;
            }
            if (scan.Proxies != 1)
            {
                Fail("found " + scan.Proxies + " location proxies where there should be 1; nothing destroyed.");
                return;
            }
            int ceiling = RuleTable.Current.MaxObjectsPerReset;
            // With a ceiling of 500, a scan listing 612 objects fails here with nothing destroyed.
            if (scan.Destroy.Count > ceiling)
            {
                Fail("would destroy " + scan.Destroy.Count + " objects, over the " + ceiling +
                     " ceiling. Nothing was destroyed. Run idavoll_dryrun on this zone and check the " +
                     "partition before raising maxObjectsPerReset.");
                return;
            }
            // An empty destroy list is treated as a failure, not as a finished reset.
            if (scan.Destroy.Count == 0)
            {
                Fail("nothing to destroy in zone " + _pin.Zone.x + "," + _pin.Zone.y +
                     ". The zone is probably not loaded on the server.");
                return;
            }

            _scan = scan;
            _pending = new List<ZDOID>(scan.Destroy.Count);
            // Ids are recorded before destruction so Flushing can poll them; each object is given
            // this server's session as owner before DestroyZDO.
            long session = ZDOMan.GetSessionID();
            foreach (ZDO zdo in scan.Destroy)
            {
                // Null entries are skipped, so _pending can be shorter than the scan list; the log
                // uses _pending.Count.
                if (zdo == null) continue;
                _pending.Add(zdo.m_uid);
                zdo.SetOwner(session);
                ZDOMan.instance.DestroyZDO(zdo);
            }

            Log("destroying " + _pending.Count + " object(s) in " + _pin.Prefab + ".");
            Enter(ResetPhase.Flushing);
        }

        static void TickFlushing()
        {
            // Iterates backwards so RemoveAt does not skip the next element.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (ZDOMan.instance.GetZDO(_pending[i]) == null) _pending.RemoveAt(i);
            }

            // All destroyed objects are gone, so the zone can be armed in the same tick.
            if (_pending.Count == 0)
            {
                Arm();
                return;
            }
            // Timeout leaves the zone emptied but still marked generated, so nothing is placed
            // there again.
            if (Elapsed() > FlushTimeoutSeconds)
                Fail(_pending.Count + " object(s) would not go away within " + FlushTimeoutSeconds +
                     "s. The dungeon has been emptied but NOT rebuilt. Run the reset again.");
        }

        static void Arm()
        {
            try
            {
                // Removing a zone that is already absent returns false rather than throwing, so
                // only a failed field access reaches the catch.
                GeneratedZones(ZoneSystem.instance).Remove(_pin.Zone);
            }
            catch (Exception e)
            {
                Fail("could not clear the generated flag for zone " + _pin.Zone.x + "," + _pin.Zone.y +
                     ": " + e.Message + ". The dungeon has been emptied but NOT rebuilt.");
                return;
            }

            Enter(ResetPhase.Waiting);
            Log("armed. " + _pin.Prefab + " rebuilds when a player next comes within simulation distance of zone " +
                _pin.Zone.x + "," + _pin.Zone.y + ".");
        }

        static void TickWaiting()
        {
            // Placement was seen, so the reset completes on this tick.
            if (_placeSeen)
            {
                Finish();
                return;
            }
            // Two hours with no placement: the zone stays out of the generated set, but the reset
            // is no longer tracked.
            if (Elapsed() > ArmTimeoutSeconds)
                Fail("nobody came near zone " + _pin.Zone.x + "," + _pin.Zone.y + " within " +
                     (ArmTimeoutSeconds / 3600f).ToString("0.#") + "h, so the rebuild was disarmed. " +
                     "The dungeon is empty until it is reset again with a player nearby.");
        }

        static void Finish()
        {
            // Zone and prefab are copied first, because Clear nulls the pin.
            Vector2s zone = _pin.Zone;
            string prefab = _pin.Prefab;
            ResetState.Stamp(zone, prefab);
            // Uses the scan kept from Destroying; Ledger.Record skips a null scan.
            Ledger.Record(zone, prefab, _scan);
            Log("rebuilt " + prefab + " in zone " + zone.x + "," + zone.y + ".");
            // Report runs before Clear, which zeroes _reportTo and would silence it.
            Report("Idavoll: " + prefab + " in zone " + zone.x + "," + zone.y + " has been rebuilt.");
            Clear(ResetPhase.Done);
            // Invalidate runs after Clear, with the new history already stamped.
            Dungeons.Invalidate();
        }

        internal static void AbandonAll(string why)
        {
            // Only Idle returns early, so Done and Failed are also brought back to Idle; no
            // history is stamped and nobody is reported to.
            if (_phase == ResetPhase.Idle) return;
            Log("abandoning the reset of " + ActivePrefab + " because " + why + ".");
            Clear(ResetPhase.Idle);
        }

        static void Fail(string why)
        {
            // Message, log and report all come before Clear, which drops _reportTo.
            LastMessage = why;
            IdavollPlugin.Log.LogError("Idavoll: " + why);
            Report("Idavoll: " + why);
            Clear(ResetPhase.Failed);
        }

        static void Clear(ResetPhase phase)
        {
            // Every exit path ends here with the pin and per-reset data dropped; the phase clock
            // restarts so Status shows time in the end state.
            _phase = phase;
            _phaseSince = Time.realtimeSinceStartup;
            _pin = null;
            _pending = null;
            _scan = null;
            _reportTo = 0L;
            _placeSeen = false;
        }

        static void Enter(ResetPhase phase)
        {
            // The pin is kept; only the phase and its start time change.
            _phase = phase;
            _phaseSince = Time.realtimeSinceStartup;
            if (IdavollPlugin.VerboseLog.Value)
                IdavollPlugin.Log.LogInfo("Idavoll: " + ActivePrefab + " -> " + phase);
        }

        static float Elapsed()
        {
            // Realtime since startup, not game time, so timeouts keep running regardless of game
            // time.
            return Time.realtimeSinceStartup - _phaseSince;
        }

        static void Log(string message)
        {
            LastMessage = message;
            IdavollPlugin.Log.LogInfo("Idavoll: " + message);
        }

        static void Report(string message)
        {
            // Nothing is sent when the reset was started without someone to report to.
            if (_reportTo != 0L) ConfigSync.Report(_reportTo, message);
        }

        internal static string Status()
        {
            if (_phase == ResetPhase.Idle) return "idle";
            // Done and Failed have no pin, so Status shows the last message instead, e.g. "failed
            // - nothing to destroy in zone ...".
            if (_pin == null) return _phase.ToString().ToLowerInvariant() + " - " + LastMessage;

            // Example while armed: "waiting - SomePrefab @ 3,-5 (42s)".
            string where = _pin.Prefab + " @ " + _pin.Zone.x + "," + _pin.Zone.y;
            return _phase.ToString().ToLowerInvariant() + " - " + where + " (" + Elapsed().ToString("0") + "s)";
        }
    }

    /// <summary>
    /// The record of what was actually destroyed, where, and what was kept and why.
    /// Only the most recent resets are kept.
    /// </summary>
    internal static class Ledger
    {
        /// <summary>
        /// A separate file from the reset history, also in the BepInEx config folder.
        /// </summary>
        const string FileName = "bratavik.valheim.idavoll.log.json";
        /// <summary>
        /// At most 40 entries: the last 39 earlier ones plus the new one.
        /// </summary>
        const int Keep = 40;

        internal static void Record(Vector2s zone, string prefab, ScanResult scan)
        {
            // No scan means nothing to describe, so nothing is recorded.
            if (scan == null) return;

            try
            {
                string path = Path.Combine(BepInEx.Paths.ConfigPath, FileName);
                // When the file does not exist, old is null and the ledger starts with just this
                // reset.
                JsonValue old = File.Exists(path) ? JsonValue.TryParse(File.ReadAllText(path)) : null;

                JsonValue resets = JsonValue.NewArray();
                if (old != null)
                {
                    JsonValue previous = old["resets"];
                    // With 45 stored entries, copying starts at 45 - 39 = 6 and keeps entries 6 to
                    // 44; with 10 it starts at 0 and keeps all of them.
                    for (int i = Math.Max(0, previous.Count - (Keep - 1)); i < previous.Count; i++)
                        resets.Add(previous[i]);
                }

                JsonValue destroyed = JsonValue.NewObject();
                // Counts keyed by readable prefab name instead of hash.
                foreach (KeyValuePair<int, int> kv in scan.DestroyByPrefab)
                    destroyed.Set(SectorScan.PrefabName(kv.Key), kv.Value);

                JsonValue kept = JsonValue.NewObject();
                // Counts of kept objects keyed by the text from Describe.
                foreach (KeyValuePair<Protection.Reason, int> kv in scan.KeptByReason)
                    kept.Set(Protection.Describe(kv.Key), kv.Value);

                // "o" gives a round-trip ISO 8601 UTC timestamp.
                resets.Add(JsonValue.NewObject()
                    .Set("utc", DateTime.UtcNow.ToString("o"))
                    .Set("zone", zone.x + "," + zone.y)
                    .Set("prefab", prefab ?? string.Empty)
                    .Set("inRange", scan.InRange)
                    .Set("destroyedTotal", scan.Destroy.Count)
                    .Set("destroyed", destroyed)
                    .Set("kept", kept));

                // Written in place without a temp file; any failure is only logged.
                File.WriteAllText(path, JsonValue.NewObject().Set("resets", resets).ToPrettyString());
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogWarning("Idavoll: could not write the reset ledger: " + e.Message);
            }
        }
    }

    // ---------------------------------------------------------------------
    //  Protection
    // ---------------------------------------------------------------------
    internal static class Protection
    {
        /// <summary>
        /// Each set holds prefab hashes that Explain checks against an object's prefab.
        /// </summary>
        static readonly HashSet<int> _vegetation = new HashSet<int>();
        static readonly HashSet<int> _portals = new HashSet<int>();
        static readonly HashSet<int> _terrain = new HashSet<int>();
        static readonly HashSet<int> _playerObjects = new HashSet<int>();
        static readonly HashSet<int> _itemDrops = new HashSet<int>();
        /// <summary>
        /// Hashes of the prefab names in RuleTable.Current.ProtectedPrefabs; rebuilt by Invalidate.
        /// </summary>
        static readonly HashSet<int> _configured = new HashSet<int>();

        /// <summary>
        /// Set once EnsureBuilt finishes; Reset clears it to force a rebuild.
        /// </summary>
        static bool _built;
        /// <summary>
        /// Zone control prefab hash; stays 0 when the prefab cannot be resolved.
        /// </summary>
        static int _zoneCtrl;
        /// <summary>
        /// Location proxy prefab hash; Rebuild.Pin looks for objects with this prefab.
        /// </summary>
        static int _locationProxy;

        internal static int LocationProxyHash { get { return _locationProxy; } }
        internal static bool Ready { get { return _built; } }

        internal static void Reset()
        {
            // Everything is cleared, so the next EnsureBuilt rebuilds from the current scene.
            _built = false;
            _vegetation.Clear();
            _portals.Clear();
            _terrain.Clear();
            _playerObjects.Clear();
            _itemDrops.Clear();
            _configured.Clear();
            _zoneCtrl = 0;
            _locationProxy = 0;
        }

        internal static void Invalidate()
        {
            // Before the first build there is nothing to refresh, since EnsureBuilt builds the
            // configured set itself.
            if (!_built) return;
            BuildConfigured();
        }

        internal static bool EnsureBuilt()
        {
            if (_built) return true;
            // Returns false until both the scene and the zone system exist; Begin turns that into
            // a "try again" refusal.
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return false;

            ZoneSystem zs = ZoneSystem.instance;
            _zoneCtrl = Hash(zs.m_zoneCtrlPrefab);
            _locationProxy = Hash(zs.m_locationProxyPrefab);

            _vegetation.Clear();
            foreach (ZoneSystem.ZoneVegetation veg in zs.m_vegetation)
            {
                int hash = Hash(veg?.m_prefab);
                if (hash != 0) _vegetation.Add(hash);
            }

            _portals.Clear();
            if (Game.instance != null)
            {
                // Portal hashes come from the game's own list, not from component checks.
                foreach (int hash in Game.instance.PortalPrefabHash) _portals.Add(hash);
            }

            _terrain.Clear();
            _playerObjects.Clear();
            _itemDrops.Clear();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                int hash = Hash(prefab);
                if (hash == 0) continue;

                // Checks run in order, so each prefab lands in at most one of these three sets;
                // one with both TerrainComp and ItemDrop counts only as terrain.
                if (prefab.GetComponent<TerrainComp>() != null)
                    _terrain.Add(hash);
                else if (prefab.GetComponent<ItemDrop>() != null)
                    _itemDrops.Add(hash);
                else if (prefab.GetComponent<Player>() != null || prefab.GetComponent<TombStone>() != null ||
                         prefab.GetComponent<Bed>() != null || prefab.GetComponent<PrivateArea>() != null ||
                         prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null)
                    _playerObjects.Add(hash);
            }

            BuildConfigured();
            // Set after BuildConfigured, so a half-built index is never reported as ready.
            _built = true;

            IdavollPlugin.Log.LogInfo("Idavoll: protection index built - " + _vegetation.Count + " vegetation, " +
                _playerObjects.Count + " player-owned, " + _itemDrops.Count + " item, " + _terrain.Count +
                " terrain, " + _portals.Count + " portal prefab(s).");
            // The index still counts as built when zone control is unresolved; this only logs the
            // error.
            if (_zoneCtrl == 0)
                IdavollPlugin.Log.LogError("Idavoll: could not resolve the zone control prefab. Resets are unsafe and will be refused.");
            return true;
        }

        static void BuildConfigured()
        {
            _configured.Clear();
            foreach (string name in RuleTable.Current.ProtectedPrefabs)
            {
                if (!string.IsNullOrEmpty(name)) _configured.Add(name.GetStableHashCode());
            }
        }

        static int Hash(GameObject go)
        {
            // Hashes the GameObject name with GetStableHashCode so it can be compared with
            // ZDO.GetPrefab() in Explain; null gives 0.
            return go == null ? 0 : go.name.GetStableHashCode();
        }

        internal static Reason Explain(ZDO zdo)
        {
            // The first matching test wins, so order decides the reason logged. A player-built
            // portal is PlayerBuilt, and a non-persistent vegetation object is Vegetation.
            if (zdo == null) return Reason.NotPersistent;

            int prefab = zdo.GetPrefab();
            if (prefab == _zoneCtrl) return Reason.ZoneControl;
            if (_terrain.Contains(prefab)) return Reason.Terrain;
            if (zdo.GetByteArray(ZDOVars.s_TCData, null) != null) return Reason.Terrain;
            // A nonzero creator marks something a player built.
            if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) return Reason.PlayerBuilt;
            if (_portals.Contains(prefab)) return Reason.Portal;
            if (zdo.GetLong(ZDOVars.s_owner, 0L) != 0L) return Reason.OwnedByPlayer;
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return Reason.Tamed;
            if (zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) != 0L) return Reason.Tamed;
            if (zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) > 0f) return Reason.Tamed;
            if (_playerObjects.Contains(prefab)) return Reason.PlayerObject;
            // Dropped items are kept only when the rule table asks for it; otherwise they fall
            // through to the later tests.
            if (RuleTable.Current.ProtectDroppedItems && _itemDrops.Contains(prefab)) return Reason.DroppedItem;
            if (_vegetation.Contains(prefab)) return Reason.Vegetation;
            // Checked late, so a non-persistent object is only reported this way when no earlier
            // test matched.
            if (!zdo.Persistent) return Reason.NotPersistent;
            // Reached only by persistent objects that matched nothing else.
            if (_configured.Contains(prefab)) return Reason.ConfiguredByAdmin;
            return Reason.None;
        }

        internal static bool IsProtected(ZDO zdo)
        {
            // None is the only value meaning the object may be destroyed.
            return Explain(zdo) != Reason.None;
        }

        internal static string Describe(Reason r)
        {
            // These strings become the keys of the "kept" map in the ledger.
            switch (r)
            {
                case Reason.ZoneControl: return "zone control";
                case Reason.Terrain: return "terrain";
                case Reason.PlayerBuilt: return "player built";
                case Reason.Portal: return "portal";
                case Reason.OwnedByPlayer: return "owned by a player";
                case Reason.Tamed: return "tamed";
                case Reason.PlayerObject: return "player object";
                case Reason.DroppedItem: return "dropped item";
                case Reason.Vegetation: return "vegetation";
                case Reason.NotPersistent: return "not persistent";
                case Reason.ConfiguredByAdmin: return "protected by config";
                default: return "unprotected";
            }
        }

        /// <summary>
        /// Why something is kept out of a reset. Only ever ADD at the end.
        /// </summary>
        internal enum Reason
        {
            /// <summary>
            /// Means no reason to keep the object.
            /// </summary>
            None = 0,

            /// <summary>
            /// Numbering is implicit, from ZoneControl at 1 to ConfiguredByAdmin at 11; inserting a
            /// member shifts every later value.
            /// </summary>
            ZoneControl,
            Terrain,

            // Things players made or own.
            PlayerBuilt,
            Portal,
            OwnedByPlayer,
            Tamed,
            PlayerObject,       // ships, carts, a player's own tombstone

            DroppedItem,

            Vegetation,

            NotPersistent,

            ConfiguredByAdmin,
        }
    }

    // ---------------------------------------------------------------------
    //  Rule
    // ---------------------------------------------------------------------
    /// <summary>One reset rule: a key and the interval it resets on.</summary>
    public sealed class ResetRule
    {
        /// <summary>A dungeon prefab, or <c>*</c>.</summary>
        public string Key = "*";
        /// <summary>
        /// Whether this rule applies at all.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// Interval length in hours; 0 unless set.
        /// </summary>
        public double IntervalHours;

        public ResetRule Clone()
        {
            // A copy field by field; the strings are immutable, so the clone can be changed
            // without affecting the original.
            return new ResetRule { Key = Key, Enabled = Enabled, IntervalHours = IntervalHours };
        }
    }
}
