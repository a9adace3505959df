/*
 * Draws a two-column IMGUI panel, with a rule-table editor on the left and the dungeon list on the
 * right, and redraws it on every Draw call. Edits never change RuleTable.Current directly: the
 * first change clones it into a static draft through Edit and records the sync revision it came
 * from. Save then either writes and pushes that draft on a host or sends it to the server from a
 * client. The right column lists Dungeons.All() on a server but shows only the last text report on
 * a client. Refresh, Pending, Dry Run and Reset all go through Request, which runs the console
 * command locally on a server and sends it otherwise. All state is held in static fields, so it
 * survives between frames and between tab switches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BRATAVIK.Shared;
using BRATAVIK.Highseat;

namespace BRATAVIK.Idavoll
{
    /// <summary>
    /// The Highseat tab. This is the part of the mod a player sees.
    ///
    /// Highseat is optional, so nothing in the engine may touch this class.
    /// <see cref="HighseatBridge"/> registers us, and every console command
    /// keeps working without it.
    ///
    /// A dedicated server never runs Highseat, so its own tab would always be
    /// empty. That is why a player's copy can configure and read the server's
    /// dungeons, and asks the server to perform a reset.
    /// </summary>
    internal static class IdavollTab
    {
        /// <summary>
        /// GUI.BeginScrollView returns the new scroll position each frame and needs it passed back
        /// on the next, so each of the three views keeps its own position here.
        /// </summary>
        private static Vector2       _dungeonScroll;
        private static Vector2       _rulesScroll;
        private static Vector2       _reportScroll;
        /// <summary>
        /// While _draft is null nothing has been edited and the panel shows RuleTable.Current.
        /// _draftFrom is the ConfigSync.Revision the draft was cloned at, and -1 before any draft
        /// exists.
        /// </summary>
        private static RuleTable     _draft;
        private static int           _draftFrom = -1;
        private static string        _newRuleKey = string.Empty;
        private static string        _filter     = string.Empty;
        /// <summary>
        /// _status holds the last save or revert message. It is cleared when the tab is selected
        /// and when a new draft starts.
        /// </summary>
        private static string        _status     = string.Empty;

        // Text shown in each number field, keyed by the control's id:
        // "n:" + label or "r:" + rule key.
        private static readonly Dictionary<string, string> _typing = new Dictionary<string, string>();

        /// <summary>
        /// RowH is both the height of a row and the gap between the two columns. Rows are placed
        /// every 28 units, which leaves 2 units between them.
        /// </summary>
        private const float RowH = 26f;
        private const float BtnH = 30f;

        /// <summary>
        /// Selecting the tab clears the old message. If no report text has arrived yet, it also
        /// asks for a status report, so the client view does not open empty.
        /// </summary>
        internal static void OnSelected()
        {
            _status = string.Empty;
            if (string.IsNullOrEmpty(ConfigSync.LastReport))
            {
                Request("idavoll_status");
            }
        }

        /// <summary>
        /// Any exception thrown while drawing goes to Safety.Failed and is replaced by a one-line
        /// notice, so the failure does not escape to the caller.
        /// </summary>
        internal static void Draw(Rect r)
        {
            Theme.EnsureBuilt();
            try
            {
                Body(r);
            }
            catch (Exception e)
            {
                Safety.Failed("Dungeons tab", e);
                GUI.Label(new Rect(r.x, r.y, r.width, 40f),
                          "The Dungeons tab hit a problem. See the BepInEx log.", Theme.Dim);
            }
        }

        private static void Body(Rect r)
        {
            var server = RuleTable.Current;
            // When a draft exists the settings show it, so unsaved edits stay visible from frame
            // to frame.
            var rules  = _draft ?? server;

            // A draft counts as stale when the synced revision has moved on since Edit cloned it.
            // Saving then overwrites the newer table, which the footer warns about.
            var stale = _draft != null && _draftFrom != ConfigSync.Revision;

            // settings left, dungeons right
            const float gap   = RowH;
            // For example, a 1000-wide tab gives 460 to the settings and 1000 - 460 - 26 = 514 to
            // the dungeons. A 700-wide tab would give 322, so the left column is clamped up to
            // 380.
            var         leftW = Mathf.Clamp(r.width * 0.46f, 380f, 560f);
            var         left  = new Rect(r.x, r.y, leftW, r.height);
            var         right = new Rect(r.x + leftW + gap, r.y, r.width - leftW - gap, r.height);

            DrawSettings(left, rules, stale);
            DrawDungeons(right);
        }

        // settings

        private static void DrawSettings(Rect r, RuleTable t, bool stale)
        {
            float y = r.y;
            y = Head(r, y, "Schedule");

            // On the main menu there is no ZNet, so nothing below can be read or saved.
            if (!ServerReachable())
            {
                GUI.Label(new Rect(r.x, y, r.width, 40f),
                          "Not connected to a server, so there is nothing to configure.", Theme.Dim);
                return;
            }

            // A client shows the table only after the server has sent one, while a host always has
            // its own.
            if (!ConfigSync.HasServerConfig && !IsServer())
            {
                GUI.Label(new Rect(r.x, y, r.width, 40f),
                          "Waiting for the server's rule table. If this stays, the server does not have Idavoll installed.", Theme.Dim);
                return;
            }

            // Toggle returns the flipped value only on the frame it was clicked. Edit, which
            // starts a draft, therefore runs only on a real change, and the other toggles below
            // follow the same pattern.
            var on = Toggle(new Rect(r.x, y, r.width, RowH), "Resets enabled", t.Enabled);
            if (on != t.Enabled) Edit().Enabled = on;
            y += BtnH;

            var world  = t.TimeSource == TimeSource.WorldTime;
            var btnR   = new Rect(r.x, y, r.width, BtnH);
            // The two buttons act as a radio pair, with the active source drawn as BtnOn. Clicking
            // either one calls Edit and starts a draft, even when that source is already selected.
            if (GUI.Button(new Rect(btnR.x,       btnR.y, 150f, BtnH), "World Time", world  ? Theme.BtnOn : Theme.Btn))
                Edit().TimeSource = TimeSource.WorldTime;
            if (GUI.Button(new Rect(btnR.x + 158, btnR.y, 150f, BtnH), "Wall Clock", world ? Theme.Btn : Theme.BtnOn))
                Edit().TimeSource = TimeSource.WallClock;
            y += 32f;

            GUI.Label(new Rect(r.x, y, r.width, 32f),
                      world
                          ? "World time only runs while somebody is online. A quiet week does not count."
                          : "Wall clock runs whether or not anybody is playing.", Theme.Small);
            y += BtnH;

            // Number writes through its callback only when the field's text changes and parses.
            // Integer settings truncate the parsed double, so typing 2.7 stores 2.
            y = Number(r, y, "Default interval (hours)", t.DefaultIntervalHours, v => Edit().DefaultIntervalHours = v);
            y = Number(r, y, "Player clearance (m)",     t.PlayerClearanceMeters,  v => Edit().PlayerClearanceMeters = v);
            y = Number(r, y, "Max objects per reset",    t.MaxObjectsPerReset,     v => Edit().MaxObjectsPerReset = (int)v);
            y = Number(r, y, "Max resets per hour",      t.MaxResetsPerHour,       v => Edit().MaxResetsPerHour = (int)v);

            y += 6f;
            var pr = Toggle(new Rect(r.x, y, r.width, RowH), "Keep dropped items", t.ProtectDroppedItems);
            if (pr != t.ProtectDroppedItems) Edit().ProtectDroppedItems = pr;
            y += 28f;

            var su = Toggle(new Rect(r.x, y, r.width, RowH), "Skip unique locations", t.SkipUniqueLocations);
            if (su != t.SkipUniqueLocations) Edit().SkipUniqueLocations = su;
            y += BtnH;

            GUI.Label(new Rect(r.x, y, r.width, BtnH),
                      "Unique locations include boss altars. Leave this on: the game can delete one outright if it is ever flagged unplaced.", Theme.Small);
            y += 32f;

            y = Head(r, y, "Per Location");
            // The rule list gets the height that remains after 132 units are reserved for the add
            // row, its hint and the Save bar, but it never gets less than 90.
            var listH = Mathf.Max(90f, r.yMax - y - 132f);
            DrawRules(new Rect(r.x, y, r.width, listH), t);
            y += listH + 8f;

            var addR = new Rect(r.x, y, r.width, BtnH);
            // The typed text is only read when Add Rule is pressed.
            _newRuleKey = GUI.TextField(new Rect(addR.x, addR.y, addR.width - 118f, BtnH), _newRuleKey, Theme.Search);
            if (GUI.Button(new Rect(addR.xMax - 110f, addR.y, 110f, BtnH), "Add Rule", Theme.Btn)) AddRule();
            y += 32f;

            GUI.Label(new Rect(r.x, y, r.width, 28f),
                      "A prefab name like Crypt4, a prefix like Crypt*, or * for everything. Exact beats the longest prefix, which beats *.", Theme.Small);
            y += BtnH;

            // apply / revert
            var actR = new Rect(r.x, r.yMax - BtnH, r.width, BtnH);
            // Save and Revert show only while a draft exists, beside the reason a save failed; a
            // status message takes their place after saving or reverting.
            if (_draft != null)
            {
                if (GUI.Button(new Rect(actR.x,       actR.y, 130f, BtnH), "Save",   Theme.BtnPrimary)) Apply();
                // Revert drops the draft without touching the server's table, and the panel then
                // shows RuleTable.Current again.
                if (GUI.Button(new Rect(actR.x + 138, actR.y, 130f, BtnH), "Revert", Theme.Btn))         { _draft = null; _status = "Reverted to the server's table."; }
                var note = !string.IsNullOrEmpty(_status) ? _status : stale
                    ? "The server changed the table while you were editing. Saving overwrites it."
                    : "Unsaved changes.";
                GUI.Label(new Rect(actR.x + 280f, actR.y + 7f, actR.width - 280f, 20f), note, Theme.Small);
            }
            else if (!string.IsNullOrEmpty(_status))
            {
                GUI.Label(new Rect(actR.x, actR.y + 7f, actR.width, 20f), _status, Theme.Small);
            }
        }

        private static void DrawRules(Rect r, RuleTable t)
        {
            Theme.Fill(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.5f));

            // The keys are copied and sorted case-insensitively, so the rows keep a stable order,
            // and removing a rule inside the loop does not alter the list being iterated.
            var keys = new List<string>(t.Rules.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);

            // Each row takes 28 units, plus 2 of padding at the top and 2 at the bottom. Ten rules
            // therefore give an inner height of 284.
            var inner = new Rect(0f, 0f, r.width - 12f, keys.Count * 28f + 4f);
            _rulesScroll = GUI.BeginScrollView(r, _rulesScroll, inner, GUIStyle.none, Theme.ScrollbarV);

            float y = 2f;
            // Closures capture the loop variable, so every per-row callback
            // takes its own copy first.
            foreach (var key in keys)
            {
                // rule is read from t, which may be the server's own table, so every change goes
                // through Edit() and looks its rule up in the draft by key.
                var rule = t.Rules[key];
                var row  = new Rect(4f, y, inner.width - 8f, RowH);

                if (GUI.Button(new Rect(row.x, row.y, RowH, RowH), rule.Enabled ? "+" : "-",
                               rule.Enabled ? Theme.LinkOn : Theme.Link))
                {
                    Edit().Rules[key].Enabled = !rule.Enabled;
                }

                GUI.Label(new Rect(row.x + 32f, row.y + 4f, row.width - 190f, 20f), key,
                          rule.Enabled ? Theme.Body : Theme.Dim);

                // remembered per rule, so two open rules cannot swap numbers while typing
                var ruleKey = key;
                NumberField(new Rect(row.xMax - 150f, row.y, 70f, RowH), "r:" + ruleKey, rule.IntervalHours,
                            v => Edit().Rules[ruleKey].IntervalHours = v);

                GUI.Label(new Rect(row.xMax - 76f, row.y + 4f, 24f, 20f), "h", Theme.Small);

                // The * rule gets no Del button, so the catch-all entry cannot be removed from
                // this list.
                if (key != "*" && GUI.Button(new Rect(row.xMax - 46f, row.y, 46f, RowH), "Del", Theme.Link))
                {
                    Edit().Rules.Remove(key);
                    GUI.changed = true;
                }

                y += 28f;
            }

            GUI.EndScrollView();
        }

        // dungeons

        private static void DrawDungeons(Rect r)
        {
            float y = Head(r, r.y, "Dungeons");

            var filterR = new Rect(r.x, y, r.width, BtnH);
            _filter = GUI.TextField(new Rect(filterR.x, filterR.y, filterR.width - 236f, BtnH), _filter, Theme.Search);
            // Refresh passes the filter text as an argument to the status command, so on a client
            // the returned report is already filtered.
            if (GUI.Button(new Rect(filterR.xMax - 228f, filterR.y, 108f, BtnH), "Refresh", Theme.Btn))
                Request(string.IsNullOrEmpty(_filter) ? "idavoll_status" : "idavoll_status " + _filter);
            if (GUI.Button(new Rect(filterR.xMax - 112f, filterR.y, 112f, BtnH), "Pending", Theme.Btn))
                Request("idavoll_pending");
            y += 40f;

            // Dungeons.All() returns nothing on a client, so a client shows the text report the
            // server sent back instead.
            if (IsServer())
            {
                DrawDungeonTable(new Rect(r.x, y, r.width, r.yMax - y));
            }
            else
            {
                DrawReport(new Rect(r.x, y, r.width, r.yMax - y));
            }
        }

        private static void DrawDungeonTable(Rect r)
        {
            var rows = new List<DungeonRecord>();
            foreach (var d in Dungeons.All())
            {
                // Unplaced instances are hidden. The filter is a case-insensitive substring match
                // on the prefab name.
                if (!d.Placed) continue;
                if (!string.IsNullOrEmpty(_filter) &&
                    d.Prefab.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                rows.Add(d);
            }

            // Soonest due first; those without a due time last.
            rows.Sort((a, b) => (a.HoursUntilDue ?? double.MaxValue)
                .CompareTo(b.HoursUntilDue ?? double.MaxValue));

            // The header line shows the rebuild status and the scheduler's current reason above
            // the table.
            GUI.Label(new Rect(r.x, r.y, r.width, 20f), Rebuild.Status() + "   |   scheduler: " + Scheduler.Reason, Theme.Small);

            var tableR = new Rect(r.x, r.y + 24f, r.width, r.height - 24f);
            Theme.Fill(tableR, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.4f));

            var inner = new Rect(0f, 0f, tableR.width - 12f, rows.Count * 28f + 4f);
            _dungeonScroll = GUI.BeginScrollView(tableR, _dungeonScroll, inner, GUIStyle.none, Theme.ScrollbarV);

            float y = 2f;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = new Rect(4f, y, inner.width - 8f, RowH);
                // only pay for what is on screen; there can be hundreds
                if (row.yMax >= _dungeonScroll.y && row.y <= _dungeonScroll.y + tableR.height)
                    DrawDungeonRow(row, rows[i]);
                // y advances for off-screen rows too, so each row's position matches the inner
                // height computed above.
                y += 28f;
            }

            GUI.EndScrollView();
        }

        private static void DrawDungeonRow(Rect row, DungeonRecord d)
        {
            GUI.Label(new Rect(row.x,        row.y + 4f, 190f, 20f), d.Prefab, Theme.Body);
            GUI.Label(new Rect(row.x + 196f, row.y + 4f, 90f,  20f), d.Zone.x + "," + d.Zone.y, Theme.Dim);

            string state;
            GUIStyle s;
            if (d.NeverResets)
            {
                // A record that never resets shows "unique" or "never", and no countdown is shown
                // for it.
                state = d.Unique ? "unique" : "never";
                s = Theme.Dim;
            }
            else if (d.Due)
            {
                state = "due";
                s = Theme.BodyHi;
            }
            else
            {
                // This branch reads HoursUntilDue.Value and so relies on it having a value once
                // NeverResets and Due are both false.
                state = Clock.Humanise(d.HoursUntilDue.Value);
                s = Theme.Body;
            }
            GUI.Label(new Rect(row.x + 292f, row.y + 4f, 110f, 20f), state, s);
            GUI.Label(new Rect(row.x + 406f, row.y + 4f, 120f, 20f),
                      d.Resets == 0 ? "never reset" : d.Resets + "x", Theme.Small);

            if (GUI.Button(new Rect(row.xMax - 150f, row.y, 72f, RowH), "Dry Run", Theme.Link))
                Request("idavoll_dryrun " + d.Zone.x + " " + d.Zone.y);

            // Reset is disabled for records that never reset and while a rebuild is busy.
            // GUI.enabled is restored right after, so later controls stay clickable.
            GUI.enabled = !d.NeverResets && !Rebuild.Busy;
            if (GUI.Button(new Rect(row.xMax - 72f, row.y, 72f, RowH), "Reset", Theme.Link))
                Request("idavoll_reset " + d.Zone.x + " " + d.Zone.y);
            GUI.enabled = true;
        }

        private static void DrawReport(Rect r)
        {
            Theme.Fill(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.4f));

            var text = string.IsNullOrEmpty(ConfigSync.LastReport)
                ? "Nothing yet. Refresh asks the server for the dungeon list."
                : ConfigSync.LastReport;

            // The inner height grows to the wrapped height of the text plus a margin but never
            // drops below the view, so a short report still fills the panel.
            var h     = Mathf.Max(r.height, Theme.Mono.CalcHeight(new GUIContent(text), r.width - 24f) + 12f);
            var inner = new Rect(0f, 0f, r.width - 12f, h);

            _reportScroll = GUI.BeginScrollView(r, _reportScroll, inner, GUIStyle.none, Theme.ScrollbarV);
            GUI.Label(new Rect(8f, 6f, inner.width - 16f, h), text, Theme.Mono);
            GUI.EndScrollView();
        }

        // editing helpers

        private static RuleTable Edit()
        {
            // The first edit clones the current table and records the revision it came from. Later
            // edits reuse that same draft until Save or Revert clears it.
            if (_draft == null)
            {
                _draft      = RuleTable.Current.Clone();
                _draftFrom  = ConfigSync.Revision;
                _status     = string.Empty;
            }
            return _draft;
        }

        private static void Apply()
        {
            if (_draft == null) return;
            // Sanitise runs before either path, so both the file written on a host and the request
            // sent from a client carry the cleaned table.
            _draft.Sanitise();

            if (IsServer())
            {
                // A server saves its own file and pushes it to everybody.
                var problem = ConfigSync.SaveToDisk(_draft);
                // A failed write keeps the draft and shows the returned reason beside the Save
                // button.
                if (problem != null) { _status = problem; return; }

                // After a save the protection and dungeon caches are invalidated, so they are
                // rebuilt against the new rules. The table is then pushed to every peer.
                RuleTable.Current = _draft;
                Protection.Invalidate();
                Dungeons.Invalidate();
                ConfigSync.PushConfigToAllPeers();
                _status = "Saved.";
            }
            else
            {
                // A player only asks. The server decides whether that is allowed.
                ConfigSync.RequestSave(_draft);
                _status = "Sent to the server.";
            }

            // On both paths the draft is dropped, and the panel goes back to showing
            // RuleTable.Current.
            _draft = null;
        }

        private static void AddRule()
        {
            // Keys are trimmed, and an empty key does nothing. An existing key is left as it is,
            // while the text box is still cleared.
            var key = (_newRuleKey ?? string.Empty).Trim();
            if (key.Length == 0) return;

            var t = Edit();
            if (!t.Rules.ContainsKey(key))
                t.Rules[key] = new ResetRule { Key = key, Enabled = true, IntervalHours = t.DefaultIntervalHours };

            _newRuleKey = string.Empty;
        }

        private static void Request(string command)
        {
            // On a server the command runs with peer id 0, and the returned text is stored as the
            // report a client would otherwise have received.
            if (IsServer())
            {
                // The server runs the command itself instead of sending it.
                ConfigSync.SetLocalReport(Commands.RunForPeer(command, 0));
            }
            else
            {
                ConfigSync.RequestCommand(command);
            }
        }

        // primitives

        private static bool IsServer()
        {
            var zn = ZNet.instance;
            return zn != null && zn.IsServer();
        }

        // False on the main menu, where there is no ZNet yet.
        private static bool ServerReachable()
        {
            return ZNet.instance != null;
        }

        /// <summary>
        /// Draws a spaced heading with a hairline under it and returns a y 32 units lower, where
        /// the next row starts.
        /// </summary>
        private static float Head(Rect r, float y, string label)
        {
            GUI.Label(new Rect(r.x, y, r.width, 18f), Theme.Spaced(label), Theme.Heading);
            Theme.Hairline(new Rect(r.x, y + 20f, r.width, 1f), 0.28f);
            return y + 32f;
        }

        private static bool Toggle(Rect r, string label, bool value)
        {
            // The +/- button shows the current state, and the label is dimmed when the value is
            // off.
            bool clicked = GUI.Button(new Rect(r.x, r.y, RowH, r.height),
                                      value ? "+" : "-", value ? Theme.LinkOn : Theme.Link);
            GUI.Label(new Rect(r.x + 32f, r.y + 3f, r.width - 32f, 20f), label, value ? Theme.Body : Theme.Dim);
            return clicked ? !value : value;
        }

        /// <summary>
        /// Draws the label on the left and a 90-wide field at the right edge, then returns a y 30
        /// units lower.
        /// </summary>
        private static float Number(Rect r, float y, string label, double value, Action<double> set)
        {
            GUI.Label(new Rect(r.x, y + 5f, r.width - 100f, 20f), label, Theme.Body);
            NumberField(new Rect(r.xMax - 90f, y, 90f, RowH), "n:" + label, value, set);
            return y + RowH + 4f;
        }

        private static void NumberField(Rect r, string id, double value, Action<double> set)
        {
            // While a field has focus its text is left alone, so a half typed
            // number is not replaced by the stored value.
            var fresh = value.ToString("0.##");
            // _typingFocus still holds last frame's focus here. A field that was not focused
            // therefore gets its text reset to the stored value, formatted with at most two
            // decimals, so a stored 12 shows as "12".
            if (_typingFocus != id) _typing[id] = fresh;
            string prev;
            if (!_typing.TryGetValue(id, out prev)) prev = fresh;

            GUI.SetNextControlName(id);
            var text = GUI.TextField(r, prev, Theme.Field);

            // Focus is read after the field is drawn, so the first frame after a click still
            // refreshes the text; typing can only begin on later frames.
            if (GUI.GetNameOfFocusedControl() == id) _typingFocus = id;
            else if (_typingFocus == id) _typingFocus = null;

            // Unchanged text returns early, so a field that only displays its value never calls
            // set and never starts a draft.
            if (text == prev) return;

            _typing[id] = text;
            // For example, typing "12." keeps "12." on screen while 12 is written. Negative
            // numbers are raised to 0, and text that does not parse stays visible without being
            // stored.
            if (double.TryParse(text, out var n))
                set(Math.Max(0, n));   // nothing parseable never writes 0 back
        }

        // The id of the control being typed in, so its text is not rewritten
        // while it is focused.
        private static string _typingFocus;
    }
}
