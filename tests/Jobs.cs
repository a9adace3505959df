/*
 * End-to-end tests that start the example as a server, a client or both, type console commands and
 * tab actions into it, and check its printed answers and the files it leaves under the config
 * folder. Host.Run covers one process from start to quit; tests with several processes open a
 * server with Host.Server, join clients to it, and use Until where an answer depends on state sent
 * between processes. Files are read only after Quit or the end of the using block, once the
 * processes have exited. WorldWithAdmin writes an admin list naming ann, which the admin-only
 * tests rely on.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BRATAVIK.Idavoll.Tests
{
    /// <summary>Each job of the plugin, run from the start as a player or admin would.</summary>
    public class Jobs
    {
        private static readonly string[] Server = { "server" };
        /// <summary>
        /// --player adds a local player to the server run; the scheduler and completed-reset tests
        /// use it, while a plain server run reports that nobody is online.
        /// </summary>
        private static readonly string[] ServerWithPlayer = { "server", "--player" };

        private static string Config(string dir, string file = "bratavik.valheim.idavoll.json")
        {
            // Every file the plugin keeps sits in the run folder's config subfolder; the default
            // name is the JSON rule table.
            return Path.Combine(dir, "config", file);
        }

        /// <summary>A server folder whose admin list names ann.</summary>
        private static string WorldWithAdmin()
        {
            string dir = Host.NewDir();
            // Written before the first start, so ann is on the admin list from the moment the
            // server runs.
            File.WriteAllText(Path.Combine(dir, "adminlist.txt"), "ann\n");
            return dir;
        }

        [Fact]
        public void PluginLoads_BindsConfigPatchesAndRegistersTheTab()
        {
            string dir = Host.NewDir();
            // With --highseat the start registers the Dungeons tab, and help must list exactly
            // eight commands that begin a line with idavoll_.
            string o = Host.Run(dir, new[] { "server", "--highseat" }, "help");
            Assert.Contains("added the Dungeons tab to Highseat", o);
            Assert.Equal(8, Regex.Matches(o, @"^idavoll_\w+ - ", RegexOptions.Multiline).Count);
            // The .cfg holds the install's own switches, apart from the JSON rule table.
            string cfg = File.ReadAllText(Config(dir, "bratavik.valheim.idavoll.cfg"));
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("VerboseLog = false", cfg);

            // Without --highseat the start reports the missing tab host instead of registering.
            Assert.Contains("Highseat is not installed here", Host.Run(Host.NewDir(), Server));
        }

        [Fact]
        public void WorldStarts_WritesDefaultsAndKeepsOrStartsTheHistory()
        {
            string dir = Host.NewDir(), state = Config(dir, "bratavik.valheim.idavoll.state.json");
            Host.Run(dir, Server);
            // A first start writes the default table exactly as RuleTable.ToJson prints it.
            Assert.Equal(RuleTable.Defaults().ToJson(), File.ReadAllText(Config(dir)));
            // The first world's uid is kept to compare after a start under another world name.
            long midgard = JsonValue.Parse(File.ReadAllText(state))["worldUid"].AsLong(0);

            // A start under another world name reports the mismatch, moves the old history to .bak
            // with its uid intact and starts a new history under a new uid.
            Assert.Contains("belongs to a different world", Host.Run(dir, new[] { "server", "--world", "Other" }));
            Assert.Equal(midgard, JsonValue.Parse(File.ReadAllText(state + ".bak"))["worldUid"].AsLong(0));
            Assert.NotEqual(midgard, JsonValue.Parse(File.ReadAllText(state))["worldUid"].AsLong(0));

            // A history that will not parse shows up twice: as the scheduler's reason in pending
            // and as a line prefixed by !!.
            File.WriteAllText(state, "{ not json");
            string o = Host.Run(dir, Server, "wait 2", "idavoll_pending");
            Assert.Contains("scheduler: the reset history will not parse", o);
            Assert.Contains("!! the reset history will not parse", o);
        }

        [Fact]
        public void Status_ListsNearestByFilterAndByRadius()
        {
            string o = Host.Run(Host.NewDir(), Server, "idavoll_status", "idavoll_status sunken", "idavoll_status radius 270");
            MatchCollection counts = Regex.Matches(o, @"Idavoll: (\d) of 5 resettable");
            // The counts come in command order: the whole list, the 'sunken' filter, then the 270
            // radius.
            Assert.Equal(new[] { "4", "1", "3" }, new[] { counts[0].Groups[1].Value, counts[1].Groups[1].Value, counts[2].Groups[1].Value });
            // Only text after the third count is searched, so the order checked is that of the
            // radius listing.
            string radius = o.Substring(counts[2].Index);
            Assert.True(radius.IndexOf("Crypt2") < radius.IndexOf("SunkenCrypt4") && radius.IndexOf("SunkenCrypt4") < radius.IndexOf("TrollCave02"), radius);
            // No listing, filtered or not, may name MountainCave02.
            Assert.DoesNotContain("MountainCave02", o);
        }

        [Fact]
        public void Locations_CountsEveryKindWithItsRule()
        {
            string o = Host.Run(Host.NewDir(), Server, "idavoll_locations", "idavoll_locations cave");
            // Unfiltered there are seven kinds with one instance each; the 'cave' filter shows two
            // kinds, yet the instance total still reads seven.
            Assert.Contains("7 kind(s) of location, 7 instance(s)", o);
            // A row holds the instance count, a marker column, the name, the interval and, in
            // parentheses, the pattern of the rule that matched.
            Assert.Matches(@"1  i  Crypt2 +every 48h \(Crypt\*\)", o);
            Assert.Matches(@"1     Runestone_Boars +never \(\*\)", o);
            Assert.Matches(@"Eikthyrnir +never \(Eikthyrnir\)", o);
            // Five of the seven instances fall under a rule with an interval.
            Assert.Contains("5 instance(s) would ever reset.", o);
            Assert.Contains("2 kind(s) of location, 7 instance(s)", o);
        }

        [Fact]
        public void DryRun_ShowsWhatWouldGoAndWhyTheRestStays()
        {
            // Zone 3,0 is a real dungeon, 'x 1' is not a zone, and 0,0 has no location.
            string o = Host.Run(Host.NewDir(), Server, "idavoll_dryrun 3 0", "idavoll_dryrun x 1", "idavoll_dryrun 0 0");
            Assert.Contains("WOULD DESTROY 6:", o);
            foreach (string kept in new[] { "zone control", "vegetation", "player built", "dropped item", "tamed", "portal" })
                Assert.Matches(@"1  " + kept + "\n", o);
            Assert.Contains("'x 1' is not a zone", o);
            Assert.Contains("no location registered in zone 0,0", o);
        }

        [Fact]
        public void Reset_RefusesNearPlayersAndRebuildsWhenOneComes()
        {
            string dir = WorldWithAdmin();
            using (Host s = Host.Server(dir))
            using (Host ann = s.Client("ann"))
            {
                // Until is needed because ann's position reaches the server over the network.
                ann.Say("goto 192 10");
                s.Until("idavoll_status radius 11", "1 of 5");
                // Even force is refused while ann stands inside zone 3,0.
                s.Ask("idavoll_reset 3 0 force", "ann is in zone 3,0");
                // At 150,0 ann is out of the zone: the radius status no longer lists it, a plain
                // reset is refused for clearance, and force goes ahead.
                ann.Say("goto 150 0");
                s.Until("idavoll_status radius 11", "nothing here resets");
                s.Ask("idavoll_reset 3 0", "ann is within 42m of it");
                string o = s.Ask("idavoll_reset 3 0 force", "rebuilt Crypt2 in zone 3,0");
                Assert.Contains("destroying 6 object(s)", o);
                s.Ask("idavoll_dryrun 3 0", "WOULD KEEP");
                // Searching from the last 'dry run' checks only the dry run after the rebuild,
                // which again lists six to destroy and keeps the zone control and the player-built
                // object.
                Assert.Matches(@"WOULD DESTROY 6:(.|\n)*1  zone control\n(.|\n)*1  player built\n", s.Output.Substring(s.Output.LastIndexOf("dry run")));

                s.Ask("idavoll_reset 1 -5", "is a unique location");
                s.Ask("idavoll_reset 20 20", "has never been generated");
                // The FortressRuins reset started here stays in flight, so the request for zone
                // 0,4 is refused with a message naming it.
                s.Ask("idavoll_reset 5 5", "resetting FortressRuins");
                s.Ask("idavoll_reset 0 4", "a reset of FortressRuins is already in flight");
                // Quitting lets the server write its log and history before the files are read.
                s.Quit();
            }
            // The log totals six destroyed objects and the history counts one reset for zone 3,0.
            Assert.Contains("\"destroyedTotal\": 6", File.ReadAllText(Config(dir, "bratavik.valheim.idavoll.log.json")));
            Assert.Equal(1, JsonValue.Parse(File.ReadAllText(Config(dir, "bratavik.valheim.idavoll.state.json")))["dungeons"]["3,0"]["resets"].AsInt(0));
        }

        [Fact]
        public void Pending_ListsTheDueMostOverdueFirst()
        {
            // 360000 seconds is 100 hours: 52 hours past a 48-hour interval prints as 2d 4h, and
            // those rows come before the ones only 4h overdue.
            string o = Host.Run(Host.NewDir(), Server, "skiptime 360000", "idavoll_pending");
            Assert.Contains("4 dungeon(s) due:", o);
            Assert.Matches(@"(Crypt2|SunkenCrypt4) +\(\d,\d\)  overdue by 2d 4h(.|\n)*(TrollCave02|FortressRuins) .*overdue by 4h", o);
        }

        [Fact]
        public void Forget_ClearsOneZoneOrAll()
        {
            // The reset waits in flight until the player comes near; the goto takes it there so
            // the rebuild completes before the forgets.
            string o = Host.Run(Host.NewDir(), ServerWithPlayer, "idavoll_reset 3 0", "wait 1", "goto 192 -60", "wait 1",
                "idavoll_forget 3 0", "idavoll_forget 3 0", "idavoll_forget all");
            Assert.Contains("rebuilt Crypt2", o);
            Assert.Contains("forgot the reset time for zone 3,0.", o);
            // A second forget of the same zone finds nothing, and 'forget all' after it counts
            // zero.
            Assert.Contains("nothing stored for zone 3,0.", o);
            Assert.Contains("forgot 0 reset time(s)", o);
        }

        [Fact]
        public void Reload_ReadsTheFileKeepsTheTableOnABadOneAndRewritesDefaults()
        {
            string dir = Host.NewDir();
            using (Host s = Host.Server(dir))
            {
                // The file is edited while the server runs; reload takes the 10-hour interval and
                // reports zero peers, since no client has joined.
                File.WriteAllText(Config(dir), File.ReadAllText(Config(dir)).Replace("\"intervalHours\": 48", "\"intervalHours\": 10"));
                s.Ask("idavoll_reload", "reloaded the rule table and pushed it to 0 peer(s)");
                s.Ask("idavoll_locations crypt", "every 10h (Crypt*)");
                File.WriteAllText(Config(dir), "{ \"rules\": ");
                // A broken file is refused and the table in memory keeps the 10-hour interval.
                s.Ask("idavoll_reload", "the rule table is not valid JSON");
                s.Ask("idavoll_locations crypt", "every 10h (Crypt*)");
                // Defaults replace the table; the broken text is kept in .bak, as checked after
                // the block.
                s.Ask("idavoll_reload defaults", "from defaults");
                s.Ask("idavoll_locations crypt", "every 48h (Crypt*)");
                s.Quit();
            }
            Assert.Equal("{ \"rules\": ", File.ReadAllText(Config(dir) + ".bak"));
        }

        [Fact]
        public void Abort_AbandonsTheResetInFlight()
        {
            // With no player near, the reset shows as waiting; the first abort abandons it, the
            // second finds nothing.
            string o = Host.Run(Host.NewDir(), Server, "idavoll_reset 3 0", "wait 1", "idavoll_pending", "idavoll_abort", "idavoll_abort");
            Assert.Contains("waiting - Crypt2 @ 3,0", o);
            Assert.Contains("abandoned the reset of Crypt2", o);
            Assert.Contains("Idavoll: nothing in flight.", o);
        }

        [Fact]
        public void Scheduler_ResetsTheMostOverdueOnceSettled()
        {
            // 200000 seconds is about 55.6 hours, past the 48-hour crypt interval; the scheduler
            // first reports settling, then starts a crypt within the next 31 seconds.
            string o = Host.Run(Host.NewDir(), ServerWithPlayer, "skiptime 200000", "wait 30", "idavoll_pending", "wait 31");
            Assert.Matches(@"scheduler: settling \(\d+s\)", o);
            Assert.Matches(@"reset of (Crypt2|SunkenCrypt4) in zone \S+ started", o);
        }

        [Fact]
        public void Scheduler_SaysWhyItWaits()
        {
            // Without a player online the scheduler holds back and names that reason.
            Assert.Contains("scheduler: nobody is online", Host.Run(Host.NewDir(), Server, "skiptime 200000", "wait 62", "idavoll_pending"));

            string dir = Host.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            // maxResetsPerHour 0 is raised to 1 and the crypt interval is one hour, so after 7200
            // seconds a crypt is due; once one rebuild finishes the next is held by the limit.
            File.WriteAllText(Config(dir), "{ \"maxResetsPerHour\": 0, \"rules\": { \"Crypt*\": { \"intervalHours\": 1 } } }");
            string o = Host.Run(dir, ServerWithPlayer, "skiptime 7200", "wait 62", "goto 192 -60", "wait 2", "idavoll_pending");
            Assert.Contains("rebuilt Crypt2", o);
            Assert.Contains("scheduler: rate limited (1 reset(s) in the last hour, limit 1)", o);

            // Enabled = false in the install's .cfg stops the scheduler even with a player online.
            File.WriteAllText(Config(dir, "bratavik.valheim.idavoll.cfg"), "[General]\nEnabled = false\n");
            Assert.Contains("scheduler: switched off in this install's config", Host.Run(dir, ServerWithPlayer, "wait 2", "idavoll_pending"));
        }

        [Fact]
        public void Client_GetsTheServersTableAndSavesThroughIt()
        {
            string dir = WorldWithAdmin();
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            // The server's table sets a 50-hour default, which the client's tab should show once
            // pushed.
            File.WriteAllText(Config(dir), "{ \"defaultIntervalHours\": 50 }");
            using (Host s = Host.Server(dir))
            using (Host ann = s.Client("ann", "--highseat"))
            {
                // Until, because the tab shows the value only once the server's table has reached
                // the client.
                ann.Until("tab", "{n:Default interval (hours): 50}");
                // The field's control name is 'n:' plus its label; the words after it are the
                // typed text.
                ann.Say("type n:Default interval (hours) 30");
                ann.Ask("click Save", "Sent to the server.");
                // Mark 0, since the confirmation may arrive before the previous Ask returns.
                ann.WaitFor("Idavoll: saved. The previous table is at", 0);
                ann.Until("tab", "{n:Default interval (hours): 30}");
            }
            Assert.Equal(30, JsonValue.Parse(File.ReadAllText(Config(dir)))["defaultIntervalHours"].AsInt(0));
            // The file holds 30, and the previous text is kept byte for byte in .bak.
            Assert.Equal("{ \"defaultIntervalHours\": 50 }", File.ReadAllText(Config(dir) + ".bak"));
        }

        [Fact]
        public void ClientCommand_RunsOnTheServerForAnAdminOnly()
        {
            string dir = WorldWithAdmin();
            using (Host s = Host.Server(dir))
            using (Host ann = s.Client("ann"))
            using (Host bob = s.Client("bob", "--highseat"))
            {
                // ann, an admin, has the command run on the server and sees its answer.
                Assert.Contains("asked the server", ann.Ask("idavoll_locations", "7 kind(s) of location"));
                // bob is refused both at the console and in the tab, and the server logs the
                // refused request.
                bob.Ask("idavoll_locations", "you need to be an admin on this server to do that.");
                bob.Ask("tab", "Idavoll: you are not an admin on this server.");
                s.WaitFor("refused a 'run' request", 0);
                Assert.DoesNotContain("kind(s) of location", bob.Output);
            }
        }

        [Fact]
        public void Tab_EditsSavesAndResetsOnTheServer()
        {
            string dir = Host.NewDir();
            // Each click and type acts on the next drawn frame of the tab; field1 is the first
            // field drawn without a control name.
            string o = Host.Run(dir, new[] { "server", "--player", "--highseat" }, "tab", "click Wall Clock",
                "type n:Max resets per hour abc", "type n:Default interval (hours) -5", "type field1 Crypt9", "click Add Rule",
                "click Save", "click Dry Run", "click Reset", "tab");
            Assert.Contains("Saved.", o);
            Assert.Matches(@"Idavoll dry run - \w+ at zone", o);
            Assert.Matches(@"resetting \w+ in zone", o);
            // After the Reset click the last tab draws the Crypt2 row with its Reset button
            // disabled.
            Assert.Matches(@"Crypt2  3,0 .*\[Reset\] disabled", o);
            JsonValue saved = JsonValue.Parse(File.ReadAllText(Config(dir)));
            Assert.Equal("WallClock", saved["timeSource"].AsString(null));
            Assert.Equal(0, saved["defaultIntervalHours"].AsInt(-1));
            // The typed 'abc' is not taken, so the limit stays at 4, and the typed -5 interval is
            // saved as 0.
            Assert.Equal(4, saved["maxResetsPerHour"].AsInt(-1));
            Assert.True(saved["rules"]["Crypt9"]["enabled"].AsBool(false));
        }

        [Fact]
        public void WorldCloses_FlushesTheHistoryForTheNextStart()
        {
            string dir = Host.NewDir();
            // The player walks near, so the reset completes; no 'abandoning' means nothing was
            // left in flight when the world closed.
            Assert.DoesNotContain("abandoning", Host.Run(dir, ServerWithPlayer, "idavoll_reset 3 0", "wait 1", "goto 192 -60", "wait 1"));
            Assert.Equal(1, JsonValue.Parse(File.ReadAllText(Config(dir, "bratavik.valheim.idavoll.state.json")))["dungeons"]["3,0"]["resets"].AsInt(0));
            // A second start reads the flushed history: one reset, and the next is due in 2d 0h.
            Assert.Matches(@"Crypt2 +\(3,0\) +in 2d 0h +\d+m ago, 1x", Host.Run(dir, Server, "idavoll_status crypt"));
            // A forced reset with nobody near stays in flight, so closing the world abandons it.
            Assert.Contains("abandoning the reset of Crypt2 because the world closed", Host.Run(dir, Server, "idavoll_reset 3 0 force", "wait 1"));
        }
    }
}
