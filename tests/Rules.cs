/*
 * Unit tests that call the plugin's classes inside the test process: printing and parsing the rule
 * table, how a location name picks its rule, the clamping of bad settings, the order of protection
 * reasons, and how far the sector scan reaches. SmallWorld rebuilds the static world before the
 * protection and scan tests, and must run before Make, which creates objects through
 * ZDOMan.instance.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace BRATAVIK.Idavoll.Tests
{
    /// <summary>The rules the jobs rest on, in the plugin's own code.</summary>
    public class Rules
    {
        [Fact]
        public void Json_RoundTripsTheTableAndRefusesBrokenText()
        {
            RuleTable defaults = RuleTable.Defaults();
            // Print, parse and print again must give identical text.
            Assert.Equal(defaults.ToJson(), RuleTable.FromJson(defaults.ToJson()).ToJson());
            // Cut-off text and text after the closing brace both throw, while TryParse returns
            // null instead of throwing.
            Assert.Throws<JsonException>(() => RuleTable.FromJson("{ \"rules\": { \"Crypt*\": "));
            Assert.Throws<JsonException>(() => RuleTable.FromJson("{} trailing"));
            Assert.Null(JsonValue.TryParse("[1,"));

            // Whole numbers print without a fraction; UTC ticks come back as written; a missing
            // member reads as its fallback.
            string text = JsonValue.NewObject().Set("n", 5).Set("ticks", (double)639000000000000000L).Set("s", "a\"b\n").ToPrettyString();
            Assert.Contains("\"n\": 5,", text);
            JsonValue back = JsonValue.Parse(text);
            // The tick count went in as a double and reads back as the same long.
            Assert.Equal(639000000000000000L, back["ticks"].AsLong(0));
            Assert.Equal("a\"b\n", back["s"].AsString(null));
            // A missing member, and any member below it, reads as the fallback; so does a string
            // read as an int.
            Assert.Equal(7, back["absent"]["deeper"].AsInt(7));
            Assert.Equal(3, back["s"].AsInt(3));

            // A partial table takes the rest from defaults: lower-case 'wallclock' is accepted,
            // the default interval is 72 hours and an empty rule is enabled.
            RuleTable partial = RuleTable.FromJson("{ \"timeSource\": \"wallclock\", \"rules\": { \"X*\": {} } }");
            Assert.Equal(TimeSource.WallClock, partial.TimeSource);
            Assert.Equal(72.0, partial.DefaultIntervalHours);
            Assert.True(partial.Rules["X*"].Enabled);
            // A misspelt time source falls back to WorldTime rather than failing.
            Assert.Equal(TimeSource.WorldTime, RuleTable.FromJson("{ \"timeSource\": \"WallClok\" }").TimeSource);
        }

        [Fact]
        public void Match_ExactBeatsTheLongestPrefixWhichBeatsTheCatchAll()
        {
            RuleTable t = RuleTable.FromJson("{ \"defaultIntervalHours\": 10, \"rules\": { \"*\": { \"intervalHours\": 5 }, " +
                "\"Crypt*\": { \"intervalHours\": 1 }, \"CryptDeep*\": { \"intervalHours\": 2 }, \"CryptDeep3\": { \"intervalHours\": 3 }, " +
                "\"Cave*\": { \"enabled\": false, \"intervalHours\": 4 } } }");
            // The exact key matches regardless of case, so 'cryptdeep3' takes the 3-hour rule.
            Assert.Equal(3.0, t.IntervalFor("cryptdeep3"));
            // CryptDeep4 takes the longer prefix CryptDeep* over Crypt*; a name under no prefix
            // falls to the catch-all.
            Assert.Equal(2.0, t.IntervalFor("CryptDeep4"));
            Assert.Equal(1.0, t.IntervalFor("Crypt4"));
            Assert.Equal(5.0, t.IntervalFor("Runestone"));
            // A disabled rule still matches, but gives no interval.
            Assert.Equal("Cave*", t.Match("Cave2").Key);
            Assert.Null(t.IntervalFor("Cave2"));

            // An interval of 0 takes the default; with a default of 0 the rule stays off.
            t.Rules["Crypt*"].IntervalHours = 0;
            Assert.Equal(10.0, t.IntervalFor("Crypt4"));
            t.DefaultIntervalHours = 0;
            Assert.Null(t.IntervalFor("Crypt4"));
            // With the catch-all gone, a name under no prefix matches nothing.
            t.Rules.Remove("*");
            Assert.Null(t.Match("Runestone"));
        }

        [Fact]
        public void Sanitise_ClampsWhatCouldWedgeTheResets()
        {
            RuleTable t = RuleTable.FromJson("{ \"defaultIntervalHours\": -1, \"playerClearanceMeters\": -2, \"radiusMarginFactor\": 0.5, " +
                "\"radiusMarginMeters\": -3, \"maxObjectsPerReset\": 0, \"maxResetsPerHour\": -4, \"rules\": { \"A\": { \"intervalHours\": -5 } } }");
            // Default interval and clearance below zero become 0, a margin factor below 1 becomes
            // 1, and a negative margin becomes 0.
            Assert.Equal(new[] { 0, 0, 1.0, 0 }, new[] { t.DefaultIntervalHours, t.PlayerClearanceMeters, t.RadiusMarginFactor, t.RadiusMarginMeters });
            // Object and hourly limits below 1 become 1, and a rule's negative interval becomes 0.
            Assert.Equal(1, t.MaxObjectsPerReset);
            Assert.Equal(1, t.MaxResetsPerHour);
            Assert.Equal(0, t.Rules["A"].IntervalHours);
            // Each rule keeps its pattern as its Key.
            Assert.Equal("A", t.Rules["A"].Key);
        }

        /// <summary>A world of its own in this process: zone control, one vegetation kind, a
        /// portal, a player object and an item.</summary>
        private static void SmallWorld()
        {
            // The log, the rule table and ZDOMan are replaced, so each test gets a world of its
            // own.
            IdavollPlugin.Log = new ManualLogSource("test");
            RuleTable.Current = RuleTable.Defaults();
            new ZDOMan();
            ZoneSystem zs = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            // SendMessage calls each component's Awake by name, as Unity does at start.
            zs.SendMessage("Awake");
            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            scene.SendMessage("Awake");
            Game game = new GameObject("Game").AddComponent<Game>();
            game.SendMessage("Awake");
            zs.m_zoneCtrlPrefab = new GameObject("_ZoneCtrl");
            zs.m_locationProxyPrefab = new GameObject("LocationProxy");
            zs.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = new GameObject("Beech1") });
            game.PortalPrefabHash.Add("portal_wood".GetStableHashCode());
            foreach (string name in new[] { "Karve", "Coins" }) scene.m_prefabs.Add(new GameObject(name));
            // The Ship and ItemDrop components are what make Karve a player object and Coins a
            // dropped item.
            scene.m_prefabs[0].AddComponent<Ship>();
            scene.m_prefabs[1].AddComponent<ItemDrop>();
            // Reset clears what Protection built before, so EnsureBuilt builds again from this
            // world.
            Protection.Reset();
            Assert.True(Protection.EnsureBuilt());
        }

        private static ZDO Make(string prefab, float x = 0f, float y = 0f, float z = 0f)
        {
            // Objects are keyed by the stable hash of the prefab name, as the portal hash above
            // is.
            return ZDOMan.instance.CreateNewZDO(new Vector3(x, y, z), prefab.GetStableHashCode());
        }

        [Fact]
        public void Protection_TheFirstReasonInOrderWins()
        {
            SmallWorld();
            // Some objects trip more than one reason: the portal with a creator is PlayerBuilt,
            // the owned tame is OwnedByPlayer, and the Karve with terrain data is Terrain, each
            // ahead of its later reason.
            ZDO builtPortal = Make("portal_wood");
            builtPortal.Set(ZDOVars.s_creator, 7L);
            ZDO tamedOwned = Make("Boar");
            tamedOwned.Set(ZDOVars.s_tamed, true);
            tamedOwned.Set(ZDOVars.s_owner, 9L);
            ZDO fed = Make("Wolf");
            fed.Set(ZDOVars.s_tameLastFeeding, 5L);
            ZDO fleeting = Make("Skeleton");
            fleeting.Persistent = false;
            ZDO terrain = Make("Karve");
            terrain.Set(ZDOVars.s_TCData, new byte[1]);

            Assert.Equal(Protection.Reason.ZoneControl, Protection.Explain(Make("_ZoneCtrl")));
            Assert.Equal(Protection.Reason.Terrain, Protection.Explain(terrain));
            Assert.Equal(Protection.Reason.PlayerBuilt, Protection.Explain(builtPortal));
            Assert.Equal(Protection.Reason.Portal, Protection.Explain(Make("portal_wood")));
            Assert.Equal(Protection.Reason.OwnedByPlayer, Protection.Explain(tamedOwned));
            // A feeding time alone counts as Tamed.
            Assert.Equal(Protection.Reason.Tamed, Protection.Explain(fed));
            Assert.Equal(Protection.Reason.PlayerObject, Protection.Explain(Make("Karve")));
            Assert.Equal(Protection.Reason.DroppedItem, Protection.Explain(Make("Coins")));
            Assert.Equal(Protection.Reason.Vegetation, Protection.Explain(Make("Beech1")));
            // The same Skeleton name gives NotPersistent only when Persistent is off, otherwise
            // None.
            Assert.Equal(Protection.Reason.NotPersistent, Protection.Explain(fleeting));
            Assert.Equal(Protection.Reason.ConfiguredByAdmin, Protection.Explain(Make("Eikthyr")));
            Assert.Equal(Protection.Reason.None, Protection.Explain(Make("Skeleton")));

            RuleTable.Current.ProtectDroppedItems = false;
            // With dropped items unprotected, Coins falls through to None.
            Assert.Equal(Protection.Reason.None, Protection.Explain(Make("Coins")));
        }

        [Fact]
        public void Scan_ReachesTheRadiusWithMarginAndOnlyThisZonesInterior()
        {
            SmallWorld();
            // Radius 20 reaches 20 * 1.25 + 8 = 33 m on the surface, whatever the height.
            var pin = new DungeonPin { Zone = new Vector2s(0, 0), Position = new Vector3(0f, 0f, 0f), Radius = 20f };
            Make("LocationProxy");
            Make("Skeleton", 32f, 100f, 0f);
            Make("Skeleton", 0f, 0f, -34f);
            Make("Chest", 10f, 5000f, 10f);
            Make("Chest", 70f, 5000f, 0f);
            Make("Skeleton", 200f, 0f, 0f);

            // In range are the proxy at the centre, the skeleton 32 m out at height 100, and the
            // chest about 14 m out at height 5000, the one interior object; the skeleton 34 m out,
            // the chest 70 m out and the far skeleton are not counted.
            ScanResult r = SectorScan.Scan(pin.Zone, pin);
            Assert.Equal(3, r.InRange);
            Assert.Equal(1, r.Interior);
            Assert.Equal(1, r.Proxies);
            Assert.Equal(3, r.Destroy.Count);
        }
    }
}
