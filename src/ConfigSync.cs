using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace BRATAVIK.Idavoll
{
    // Everything Idavoll needs to know about rules has to be identical on the
    // server and every client, because the same rule is evaluated in both
    // places. The server owns config/bratavik.valheim.idavoll.json, and a client
    // that joins an Idavoll server is handed the server's rules and uses those
    // instead of its own file.
    public static class ConfigSync
    {
        /// <summary>
        /// Both sides register these names, so client and server must agree on them exactly.
        /// </summary>
        private const string RpcConfig = "BRATAVIK_Idavoll_Config";
        private const string RpcReport = "BRATAVIK_Idavoll_Report";
        private const string RpcRequest = "BRATAVIK_Idavoll_Request";

        // Bump only when the payload layout below changes.
        private const int WireVersion = 1;
        public const string FileName = "bratavik.valheim.idavoll.json";

        private static bool _registered;

        public static bool HasServerConfig { get; private set; }
        public static string LastReport { get; private set; } = string.Empty;

        /// <summary>
        /// Bumped whenever the rule table or the last report changes.
        /// </summary>
        public static int Revision { get; private set; }

        /// <summary>
        /// Lets the UI show a locally made result through the same channel as a server report,
        /// which is also echoed to the console.
        /// </summary>
        public static void SetLocalReport(string text)
        {
            LastReport = text ?? string.Empty;
            Revision++;
            EchoToConsole(LastReport);
        }

        public static string ConfigPath
        {
            get { return Path.Combine(Paths.ConfigPath, FileName); }
        }

        // ---------------------------------------------------------------- disk

        /// <summary>
        /// Read the rule table from disk, writing a default one first if the
        /// file does not exist. Returns the error, or null on success.
        /// </summary>
        public static string LoadFromDisk()
        {
            try
            {
                string path = ConfigPath;
                // A missing file is created with the defaults first, so the first start always has
                // a table to load.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, RuleTable.Defaults().ToJson());
                    IdavollPlugin.Log.LogInfo($"Idavoll: wrote a default rule table to {path}");
                }

                // Current is only replaced after the parse succeeds, so a bad file leaves the
                // previous table in force.
                RuleTable table = RuleTable.FromJson(File.ReadAllText(path));
                RuleTable.Current = table;
                Revision++;

                IdavollPlugin.Log.LogInfo($"Idavoll: loaded {table.Rules.Count} reset rule(s), default interval {table.DefaultIntervalHours}h on the {table.TimeSource} clock. Engine is {(table.Enabled ? "on" : "OFF in the rule table")}.");
                return null;
            }
            catch (JsonException e)
            {
                return $"the rule table is not valid JSON ({e.Message}). Keeping the previous table.";
            }
            catch (Exception e)
            {
                return $"could not read the rule table: {e.Message}";
            }
        }

        public static string SaveToDisk(RuleTable table)
        {
            try
            {
                string path = ConfigPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                // One backup, so a bad edit can be undone by hand.
                if (File.Exists(path)) File.Copy(path, path + ".bak", true);

                File.WriteAllText(path, table.ToJson());
                return null;
            }
            catch (Exception e)
            {
                return $"could not write the rule table ({e.Message}).";
            }
        }

        public static string ResetToDefaults()
        {
            // The defaults are written first and then read back in, so the file on disk and the
            // table in memory match; a failed write skips the load.
            return SaveToDisk(RuleTable.Defaults()) ?? LoadFromDisk();
        }

        // ---------------------------------------------------------------- wiring

        public static void Register()
        {
            // Register() runs from every ZNet.Awake, so only the RPC half is
            // guarded; the server reads the file each time.
            if (ZRoutedRpc.instance == null) return;

            // Registering the same RPC name twice would add a second handler, so the flag guards
            // it; Unload clears it for the next world.
            if (!_registered)
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcConfig, OnConfigReceived); // server -> client: the rules
                ZRoutedRpc.instance.Register<ZPackage>(RpcReport, OnReportReceived); // server -> client: command results
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, OnRequestReceived); // client -> server: an admin acting
                _registered = true;
            }

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                string error = LoadFromDisk();
                if (error != null) IdavollPlugin.Log.LogError($"Idavoll: {error}");
                ResetState.EnsureLoaded();

                // Each new peer receives the rule table as soon as it connects.
                ZRoutedRpc.instance.m_onNewPeer += OnNewPeer;
            }
            else
            {
                // A client has no server rules until the server's push arrives.
                HasServerConfig = false;
            }
        }

        /// <summary>
        /// Forget the server's rules on teardown. The plugin stays alive across
        /// worlds, so a stale 'true' would otherwise carry into the next one.
        /// </summary>
        public static void Unload()
        {
            HasServerConfig = false;
            LastReport = string.Empty;
            // Bumped so any view watching Revision notices that the server table is gone.
            Revision++;
            _registered = false;
            ResetState.Unload();
        }

        private static void OnNewPeer(long peerId)
        {
            PushConfigTo(peerId);
        }

        private static void PushConfigTo(long peerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(WireVersion);
                pkg.Write(RuleTable.Current.ToJson());
                ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcConfig, pkg);
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogError($"Idavoll: failed to push the rule table to peer {peerId}: {e.Message}");
            }
        }

        /// <summary>
        /// Push the current rule table to every connected peer. The caller has
        /// already installed it, so this is what makes an admin save reach the
        /// clients instead of waiting for the next time somebody joins.
        /// </summary>
        public static int PushConfigToAllPeers()
        {
            // Returns -1 off the server, which callers print as a peer count.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return -1;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            foreach (ZNetPeer p in peers)
            {
                PushConfigTo(p.m_uid);
            }
            return peers.Count;
        }

        /// <summary>Server to one peer: text to echo into their console window.</summary>
        public static void Report(long peerId, string text)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // 0 is the server's own console; its answer is returned to the caller directly
            // instead.
            if (peerId == 0L) return; // nobody to tell

            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(WireVersion);
                pkg.Write(text ?? string.Empty);
                ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcReport, pkg);
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogError($"Idavoll: failed to report to peer {peerId}: {e.Message}");
            }
        }

        private static void OnConfigReceived(long sender, ZPackage pkg)
        {
            // Only a server pushes tables; one arriving at the server is dropped.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                IdavollPlugin.Log.LogWarning($"Idavoll: ignoring a rule table pushed by {sender}; this instance is the server.");
                return;
            }

            try
            {
                int version = pkg.ReadInt();
                if (version != WireVersion) { WrongWire(); return; }

                string json = pkg.ReadString();
                // A client's own file is never read here; the server's table replaces Current
                // outright.
                RuleTable.Current = RuleTable.FromJson(json);
                HasServerConfig = true;
                Revision++;
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogError($"Idavoll: the server's rule table would not parse: {e.Message}");
            }
        }

        private static void OnReportReceived(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;

            try
            {
                int version = pkg.ReadInt();
                if (version != WireVersion) { WrongWire(); return; }

                LastReport = pkg.ReadString();
                Revision++;
                EchoToConsole(LastReport);
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogError($"Idavoll: a report from the server would not parse: {e.Message}");
            }
        }

        // ---------------------------------------------------------------- admin requests

        /// <summary>What an admin's client asks the server to do in a request.</summary>
        private const string VerbSave = "save";
        private const string VerbRun = "run";

        /// <summary>Client -> server: the panel's version of the rule table, to be written.</summary>
        public static void RequestSave(RuleTable table)
        {
            Send(VerbSave, table.ToJson());
        }

        /// <summary>Client -> server: a console command, run on the server.</summary>
        public static void RequestCommand(string command)
        {
            Send(VerbRun, command);
        }

        private static void Send(string verb, string payload)
        {
            // Only clients send; 0L routes the request to the server.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;

            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(WireVersion);
                pkg.Write(verb);
                pkg.Write(payload ?? string.Empty);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRequest, pkg);
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogError($"Idavoll: could not send a request to the server: {e.Message}");
            }
        }

        private static void OnRequestReceived(long sender, ZPackage pkg)
        {
            // Only the server acts on requests.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            try
            {
                int version = pkg.ReadInt();
                if (version != WireVersion) { WrongWire(); return; }

                string verb = pkg.ReadString();
                string payload = pkg.ReadString();

                // The server decides who is an admin, not the client.
                if (!IsAdminPeer(sender))
                {
                    IdavollPlugin.Log.LogWarning($"Idavoll: refused a '{verb}' request from peer {sender}, who is not an admin on this server.");
                    Report(sender, "Idavoll: you are not an admin on this server.");
                    return;
                }

                switch (verb)
                {
                    case VerbSave: ApplyFromAdmin(sender, payload); break;
                    // The command runs on the server with the sender's id, and its output goes
                    // back to them as a report.
                    case VerbRun: Report(sender, Commands.RunForPeer(payload, sender)); break;
                    default: IdavollPlugin.Log.LogWarning($"Idavoll: unknown request verb '{verb}'."); break;
                }
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogError($"Idavoll: a client request would not parse: {e.Message}");
            }
        }

        private static void ApplyFromAdmin(long sender, string json)
        {
            RuleTable table;
            try
            {
                table = RuleTable.FromJson(json);
            }
            catch (Exception e)
            {
                Report(sender, $"Idavoll: that table would not parse ({e.Message}). Nothing changed.");
                return;
            }

            // The file is written before the table is installed, so a failed write leaves both the
            // disk and Current unchanged.
            string error = SaveToDisk(table);
            if (error != null)
            {
                Report(sender, $"Idavoll: {error}");
                return;
            }

            RuleTable.Current = table;
            Revision++;
            Dungeons.Invalidate();
            Protection.Invalidate();

            int pushed = PushConfigToAllPeers();
            IdavollPlugin.Log.LogInfo($"Idavoll: an admin saved a new rule table; pushed to {pushed} peer(s).");
            Report(sender, $"Idavoll: saved. The previous table is at {ConfigPath}.bak");
        }

        private static bool IsAdminPeer(long sender)
        {
            try
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                // A peer with no socket cannot be checked, so it is treated as not an admin.
                if (peer?.m_socket == null) return false;
                return ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            }
            catch (Exception e)
            {
                IdavollPlugin.Log.LogWarning($"Idavoll: could not check admin for peer {sender}: {e.Message}");
                return false;
            }
        }

        private static void EchoToConsole(string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            try
            {
                Terminal t = Console.instance;
                if (t == null) return;
                // The console takes one line at a time; CR is trimmed so CRLF reports do not leave
                // stray characters.
                foreach (string line in text.Split('\n'))
                {
                    t.AddString(line.TrimEnd('\r'));
                }
            }
            catch (Exception e)
            {
                Safety.Failed("echoing a server report to the console", e);
            }
        }

        private static void WrongWire()
        {
            IdavollPlugin.Log.LogError("Idavoll: wire version mismatch. The server and this client are running different builds of Idavoll; update one of them.");
        }
    }
}
