/*
 * Draws the speedrun overlay with Unity's immediate-mode GUI: a lock notice when Guard reports
 * cheats, the in-game timer with recent layer splits, a result banner, a name registration prompt,
 * and a draggable leaderboard window with a settings page. Draw is the per-frame entry point. It
 * builds the styles once, captures a pending key rebind, fires a delayed board reload, and then
 * picks which panels to show. Board data comes from the FetchBoard coroutine, which fills the
 * shared entries list, status strings and personal bests. LoadBoard lets only one fetch run at a
 * time, using the loadingBoard and reloadBoard flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SpeedrunCU
{
    internal static class Ui
    {
        /// <summary>
        /// Endings are the keys sent to the server, and EndingLabels must keep the same order,
        /// because one index selects from both in the toolbar and in BoardName.
        /// </summary>
        private static readonly string[] Endings = { "escape", "biopod", "merc" };
        private static readonly string[] EndingLabels = { "Escape", "Biopod", "Merc" };
        /// <summary>
        /// PresetLabels is read at the same positions as Run.PresetNames in BoardName and in the
        /// toolbar, so the two arrays must line up.
        /// </summary>
        private static readonly string[] PresetLabels = { "Normal", "Relaxed", "Paradise", "Desolate", "Unchipped" };
        /// <summary>
        /// Index 0 means all characters, and index n means character n-1. The request uses chari -
        /// 1 and the rows use Character + 1.
        /// </summary>
        private static readonly string[] CharLabels = { "All", "Experiment", "Milky", "Dune" };
        private static readonly string[] Pages = { "Leaderboard", "Settings" };
        /// <summary>
        /// The order gives the TimerCorner values 0 to 3 that DrawTimer decodes: values 1 and 3 sit
        /// on the left, and values 2 and 3 sit at the bottom.
        /// </summary>
        private static readonly string[] Corners = { "Top right", "Top left", "Bottom right", "Bottom left" };

        private static bool boardOpen;
        private static int page;            // 0 = leaderboard, 1 = settings
        private static string boardStatus = "";
        private static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// ending, preset and chari are toolbar indexes used directly in the fetch path. pending is
        /// the count of unchecked top runs from the last fetch.
        /// </summary>
        private static int ending, preset, chari, pending;
        public static bool WaitingKey;   // settings is waiting for a new key press
        /// <summary>
        /// Any value of 0 or below means no reload is scheduled.
        /// </summary>
        private static float refreshAt = -1f;  // realtime to reload the board after a run is submitted
        private static string myPbs = "";       // the player's own personal bests under the board
        private static bool loadingBoard;
        private static bool reloadBoard;   // a load was asked for while one was running
        private static string nameInput = "";
        private static string nameStatus = "";
        private static bool registering;

        /// <summary>
        /// These are created once, by Styles on the first Draw, and box doubles as the flag that
        /// they exist.
        /// </summary>
        private static GUIStyle box, title, small, good, bad, big, row;
        private static Texture2D dark;
        /// <summary>
        /// GUI.Window returns the dragged rect, which is stored back here so the window keeps its
        /// position between frames.
        /// </summary>
        private static Rect boardRect = new Rect(0, 0, 520, 470);
        private static Rect nameRect = new Rect(0, 0, 430, 210);

        public static void ToggleBoard()
        {
            // When Guard has locked the mod and the player isn't whitelisted, the board key
            // collapses or expands the lock notice instead, and the board stays closed.
            if (Guard.Locked && !Guard.Whitelisted)
            {
                Guard.Hidden = !Guard.Hidden;
                boardOpen = false;
                return;
            }
            boardOpen = !boardOpen;
            if (boardOpen)
            {
                // The window is re-centred on every open, so a position dragged earlier is lost
                // after closing.
                boardRect.x = (Screen.width - boardRect.width) / 2f;
                boardRect.y = (Screen.height - boardRect.height) / 2f;
                // This preselects the current run's preset. IndexOf gives -1 for an unknown name,
                // which Math.Max turns into 0.
                if (Run.Preset != null) preset = Math.Max(0, Array.IndexOf(Run.PresetNames, Run.Preset));
                LoadBoard();
            }
        }

        /// <summary>Reload the board shortly after a run is submitted.</summary>
        public static void RefreshSoon() { refreshAt = UnityEngine.Time.realtimeSinceStartup + 2f; }

        /// <summary>
        /// Formats milliseconds as mm:ss.fff and adds unpadded hours only when they are nonzero.
        /// For example, 3723456 gives h=1, m=2, s=3, t=456, so "1:02:03.456", and 83456 gives
        /// "01:23.456". Negative input is clamped to zero first.
        /// </summary>
        public static string Time(long ms)
        {
            if (ms < 0) ms = 0;
            long h = ms / 3600000, m = (ms / 60000) % 60, s = (ms / 1000) % 60, t = ms % 1000;
            string r = m.ToString("00") + ":" + s.ToString("00") + "." + t.ToString("000");
            return h > 0 ? h + ":" + r : r;
        }

        /// <summary>
        /// Builds a readable board title from raw keys, and any key not found is shown as given:
        /// ("merc", "x") gives "Merc / x" when "x" is not a preset name.
        /// </summary>
        public static string BoardName(string ending, string preset)
        {
            int e = Array.IndexOf(Endings, ending);
            int p = Array.IndexOf(Run.PresetNames, preset);
            return (e >= 0 ? EndingLabels[e] : ending) + " / " + (p >= 0 ? PresetLabels[p] : preset);
        }

        // ---------- drawing ----------

        private static void Styles()
        {
            if (box != null) return;
            // A single translucent dark pixel becomes the background that the box style stretches
            // over each panel.
            dark = new Texture2D(1, 1);
            dark.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.07f, 0.86f));
            dark.Apply();
            box = new GUIStyle(GUI.skin.box) { normal = { background = dark }, padding = new RectOffset(10, 10, 6, 6) };
            title = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            title.normal.textColor = new Color(1f, 0.72f, 0.3f);
            small = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            small.normal.textColor = new Color(0.82f, 0.82f, 0.86f);
            good = new GUIStyle(small); good.normal.textColor = new Color(0.5f, 0.95f, 0.55f);
            bad = new GUIStyle(small); bad.normal.textColor = new Color(1f, 0.45f, 0.42f);
            big = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            big.normal.textColor = Color.white;
            row = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            row.normal.textColor = Color.white;
        }

        public static void Draw()
        {
            Styles();
            // Takes the first real key press once SettingsPage has set WaitingKey. Escape cancels
            // without changing the binding, and Use stops the press from reaching other controls
            // this pass.
            if (WaitingKey && Event.current != null && Event.current.type == EventType.KeyDown && Event.current.keyCode != KeyCode.None)
            {
                if (Event.current.keyCode != KeyCode.Escape) Plugin.BoardKey.Value = Event.current.keyCode;
                WaitingKey = false;
                Event.current.Use();
            }
            // A reload scheduled by RefreshSoon fires once and is then cleared. If the board is
            // closed at that moment, the reload is dropped rather than postponed.
            if (refreshAt > 0f && UnityEngine.Time.realtimeSinceStartup > refreshAt)
            {
                refreshAt = -1f;
                if (boardOpen) LoadBoard();
            }

            // While locked, only the notice and possibly the name prompt are drawn, and the timer,
            // result banner and board window are skipped.
            if (Guard.Locked)
            {
                DrawLocked();
                // The name prompt needs all four conditions: no player camera, no ready account,
                // the prompt not dismissed, and no required update.
                if (PlayerCamera.main == null && !Account.Ready && !Account.Dismissed && !Net.UpdateRequired) DrawNamePrompt();
                return;
            }
            if (Run.Active && PlayerCamera.main != null && Plugin.ShowTimer.Value) DrawTimer();
            if (Run.Result != null && UnityEngine.Time.realtimeSinceStartup < Run.ResultUntil) DrawResult();
            if (PlayerCamera.main == null && !Account.Ready && !Account.Dismissed && !Net.UpdateRequired) DrawNamePrompt();
            // The window id is a fixed number, so the window keeps the same identity from frame to
            // frame.
            if (boardOpen) boardRect = GUI.Window(96534510, boardRect, BoardWindow, "Speedrun CU leaderboard");
        }

        private static void DrawLocked()
        {
            if (Guard.Hidden)
            {
                // In its collapsed form the notice is only a small banner in the top-right corner.
                Rect tiny = new Rect(Screen.width - 250, 10, 240, 26);
                GUI.Box(tiny, GUIContent.none, box);
                GUI.Label(new Rect(tiny.x + 8, tiny.y + 4, tiny.width - 16, 20), "Speedrun CU: off (cheats found)", bad);
                return;
            }
            float w = Math.Min(520, Screen.width - 40);
            // The height grows 18 px for each listed finding, up to five, matching the cap in the
            // loop below.
            float h = 190 + Math.Min(Guard.Found.Count, 5) * 18;
            Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(r, GUIContent.none, box);
            GUILayout.BeginArea(new Rect(r.x + 16, r.y + 12, r.width - 32, r.height - 24));
            GUILayout.Label("SPEEDRUN CU IS OFF", title);
            GUILayout.Label("Cheating isn't allowed for this. Speedrun CU won't time or submit runs while cheats are around.", small);
            GUILayout.Space(4);
            GUILayout.Label("Found:", small);
            for (int i = 0; i < Guard.Found.Count && i < 5; i++) GUILayout.Label("  - " + Guard.Found[i], bad);
            GUILayout.Space(4);
            GUILayout.Label("Remove or close it, then restart the game.", small);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Hide (" + Plugin.BoardKey.Value + " shows this again)", GUILayout.Height(26))) Guard.Hidden = true;
            GUILayout.EndArea();
        }

        private static void DrawTimer()
        {
            // At most the latest ten splits are listed. With splits turned off, rows is 0 and only
            // the 64 px base height remains.
            int rows = Plugin.ShowSplits.Value ? Math.Min(Run.Splits.Count, 10) : 0;
            float h = 64 + rows * 18;
            int corner = Plugin.TimerCorner.Value;
            // For example, corner 2 gives x = Screen.width - 250 and y = Screen.height - h - 10,
            // which is the bottom right.
            float x = (corner == 1 || corner == 3) ? 10 : Screen.width - 250;
            float y = corner >= 2 ? Screen.height - h - 10 : 10;
            Rect r = new Rect(x, y, 240, h);
            GUI.Box(r, GUIContent.none, box);
            // big is a shared style, so its colour is reset every frame: gold once the run is
            // finished, white otherwise.
            big.normal.textColor = Run.Finished ? new Color(1f, 0.85f, 0.3f) : Color.white;
            GUI.Label(new Rect(r.x + 8, r.y + 2, r.width - 16, 34), Time(Run.Igt), big);
            // The line is green whenever the run is ranked, including a ranked test run with
            // cheats on, and red only for unranked runs.
            string status = !Run.Ranked ? "Not ranked" : (Run.Cheated ? "Test run (cheats on)" : "Ranked run");
            GUI.Label(new Rect(r.x + 8, r.y + 38, r.width - 16, 20), status + "  ·  Layer " + (Run.Depth + 1), Run.Ranked ? good : bad);
            // Show the most recent splits.
            int start = Run.Splits.Count - rows;
            for (int i = 0; i < rows; i++)
            {
                // start is Count - rows, so with 14 splits and 10 rows this shows indices 4
                // through 13.
                Split s = Run.Splits[start + i];
                GUI.Label(new Rect(r.x + 8, r.y + 60 + i * 18, r.width - 16, 18), "Layer " + (s.Depth + 1) + "   " + Time(s.Igt), small);
            }
        }

        private static void DrawResult()
        {
            float w = Math.Min(620, Screen.width - 40);
            Rect r = new Rect((Screen.width - w) / 2f, 18, w, 52);
            GUI.Box(r, GUIContent.none, box);
            GUI.Label(new Rect(r.x + 12, r.y + 6, r.width - 24, 42), Run.Result, Run.ResultGood ? good : bad);
        }

        private static void DrawNamePrompt()
        {
            // The prompt is pinned to the bottom left every frame, so it follows changes in
            // resolution.
            nameRect.x = 20;
            nameRect.y = Screen.height - nameRect.height - 20;
            GUI.Box(nameRect, GUIContent.none, box);
            GUILayout.BeginArea(new Rect(nameRect.x + 12, nameRect.y + 10, nameRect.width - 24, nameRect.height - 20));
            GUILayout.Label("SPEEDRUN CU", title);
            GUILayout.Label("Pick a name for the online leaderboard. Everyone can see it, and you can't change it later.", small);
            GUI.SetNextControlName("srname");
            // The field accepts at most 16 characters, and a null name is shown as empty.
            nameInput = GUILayout.TextField(nameInput ?? "", 16);
            GUILayout.BeginHorizontal();
            // Disabling the save button while a request is in flight stops a second registration
            // being sent for the same click streak.
            GUI.enabled = !registering;
            if (GUILayout.Button(registering ? "Saving..." : "Save name", GUILayout.Height(26)))
            {
                // The name is checked locally first. Any message stops the request and appears
                // below, and otherwise the trimmed name is posted.
                string problem = Account.NameProblem(nameInput);
                if (problem != null) nameStatus = problem;
                else Plugin.Instance.StartCoroutine(Register(nameInput.Trim()));
            }
            GUI.enabled = true;
            // Dismissing hides the prompt. The board window and settings page offer "Make a name"
            // to clear Dismissed again.
            if (GUILayout.Button("Not now", GUILayout.Width(90), GUILayout.Height(26))) Account.Dismissed = true;
            GUILayout.EndHorizontal();
            if (nameStatus.Length > 0) GUILayout.Label(nameStatus, bad);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Posts the chosen name and waits for Net.Call to fill r. A 200 reply carrying both id and
        /// token is saved as the account, each known error code gets its own message, and r.Net
        /// marks a failure to connect.
        /// </summary>
        private static IEnumerator Register(string name)
        {
            registering = true;
            nameStatus = "";
            var r = new Resp();
            yield return Net.Call("POST", "/v1/register", "{\"name\":" + Net.Str(name) + "}", false, r);
            registering = false;
            if (r.Code == 200 && r.Json != null && r.Json["id"] != null && r.Json["token"] != null)
            {
                try
                {
                    // The name saved is the one returned in the reply, not the text that was
                    // typed.
                    Account.Save((string)r.Json["id"], (string)r.Json["token"], (string)r.Json["name"]);
                    Run.ShowResult("You're on the board as " + Account.Name + ". Good luck!", true);
                }
                catch (Exception e) { nameStatus = "Couldn't save your account file: " + e.Message; }
            }
            else if (r.Code == 409) nameStatus = "That name is taken (or too close to one that is).";
            else if (r.Code == 422) nameStatus = r.Reason ?? "That name isn't allowed.";
            else if (r.Code == 429) nameStatus = "Too many tries. Wait a minute, or try again tomorrow.";
            else if (r.Code == 426) nameStatus = "Update Speedrun CU first.";
            else if (r.Code == 503) nameStatus = "The leaderboard isn't taking new names right now.";
            else if (r.Net) nameStatus = "Couldn't reach the leaderboard. Check your connection.";
            else nameStatus = "Something went wrong (" + r.Code + ").";
        }

        private static void LoadBoard()
        {
            // Only one fetch runs at a time. A request made while one is running starts a new
            // fetch when it ends, so a filter changed meanwhile is what the list shows.
            if (loadingBoard) { reloadBoard = true; return; }
            Plugin.Instance.StartCoroutine(FetchBoard());
        }

        private static IEnumerator FetchBoard()
        {
            loadingBoard = true;
            boardStatus = "Loading...";
            // For example, ending 2, preset 0 and chari 2 request ending=merc, the first entry of
            // Run.PresetNames, and char=1, while chari 0 sends char=all.
            string path = "/v1/board?ending=" + Endings[ending] + "&preset=" + Run.PresetNames[preset] + "&char=" + (chari == 0 ? "all" : (chari - 1).ToString());
            var r = new Resp();
            yield return Net.Call("GET", path, null, false, r);
            // The list is cleared even when the request fails, so rows from a previous filter
            // never stay under a new one.
            entries.Clear();
            pending = 0;
            if (r.Code == 200 && r.Json != null && r.Json["entries"] is JArray)
            {
                foreach (JToken e in (JArray)r.Json["entries"])
                {
                    // At most 15 rows are kept, however many the server sends.
                    if (entries.Count >= 15) break;
                    entries.Add(new Entry { Rank = (int)e["rank"], Name = (string)e["name"], Igt = (long)e["igt"], Character = (int)e["character"] });
                }
                // When the server omits pending, the count stays 0.
                pending = r.Json["pending"] != null ? (int)r.Json["pending"] : 0;
                boardStatus = entries.Count == 0 ? "No runs yet. Be the first!" : "";
            }
            else if (r.Net) boardStatus = "Couldn't reach the leaderboard.";
            else boardStatus = "The leaderboard is unavailable (" + r.Code + ").";

            // The player's own bests, if they have an account.
            myPbs = "";
            // myPbs was emptied above, so if this request fails with any code other than 403, no
            // personal bests are shown.
            if (Account.Ready)
            {
                var me = new Resp();
                yield return Net.Call("GET", "/v1/me", null, true, me);
                if (me.Code == 200 && me.Json != null && me.Json["pbs"] is JArray)
                {
                    // Whitelisted players can run with cheats on, and it counts as a test run.
                    Guard.SetWhitelisted(me.Json["whitelisted"] != null && me.Json["whitelisted"].Type == JTokenType.Boolean && (bool)me.Json["whitelisted"]);
                    var parts = new List<string>();
                    foreach (JToken p in (JArray)me.Json["pbs"])
                    {
                        // Board keys have the form ending:preset. A key without a colon gets an
                        // empty preset, so BoardName shows it as "Escape / " for "escape".
                        string[] k = ((string)p["board"]).Split(':');
                        parts.Add(BoardName(k[0], k.Length > 1 ? k[1] : "") + " " + Time((long)p["igt"]) + " (#" + (int)p["rank"] + ")");
                    }
                    myPbs = parts.Count > 0 ? "Your bests: " + string.Join("   ", parts.ToArray()) : "No ranked runs yet.";
                }
                else if (me.Code == 403) myPbs = "This account is banned from the leaderboard.";
            }
            // This is cleared only after both requests finish, so LoadBoard waits until then.
            loadingBoard = false;
            // This runs one deferred reload that was queued while this fetch was busy, such as a
            // filter change made during loading.
            if (reloadBoard) { reloadBoard = false; LoadBoard(); }
        }

        /// <summary>
        /// This is the window callback passed to GUI.Window. The settings page returns early but
        /// still leaves the title strip draggable.
        /// </summary>
        private static void BoardWindow(int id)
        {
            GUILayout.Space(4);
            page = GUILayout.Toolbar(page, Pages, GUILayout.Height(26));
            GUILayout.Space(6);
            if (page == 1) { SettingsPage(); GUI.DragWindow(new Rect(0, 0, 10000, 22)); return; }
            int e = GUILayout.Toolbar(ending, EndingLabels);
            int p = GUILayout.Toolbar(preset, PresetLabels);
            int c = GUILayout.Toolbar(chari, CharLabels);
            // Changing any of the three filters saves the new indexes and reloads the board at
            // once.
            if (e != ending || p != preset || c != chari) { ending = e; preset = p; chari = c; LoadBoard(); }
            GUILayout.Space(6);
            if (boardStatus.Length > 0) GUILayout.Label(boardStatus, small);
            foreach (var en in entries)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("#" + en.Rank, row, GUILayout.Width(40));
                GUILayout.Label(en.Name, row, GUILayout.Width(200));
                // Character values 0 to 2 map to CharLabels 1 to 3, and any other value shows "?".
                string who = en.Character >= 0 && en.Character < 3 ? CharLabels[en.Character + 1] : "?";
                GUILayout.Label(who, row, GUILayout.Width(90));
                GUILayout.Label(Time(en.Igt), row);
                GUILayout.EndHorizontal();
            }
            GUILayout.FlexibleSpace();
            if (pending > 0) GUILayout.Label(pending + " top run(s) waiting to be checked.", small);
            if (myPbs.Length > 0) GUILayout.Label(myPbs, small);
            GUILayout.Label(Account.Ready ? "Playing as " + Account.Name : "No speedrun name yet. Make one in the main menu.", small);
            if (Net.UpdateRequired) GUILayout.Label("Update Speedrun CU to version " + Net.MinVersion + " or newer to submit runs.", bad);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Refresh")) LoadBoard();
            if (GUILayout.Button("Open website")) Application.OpenURL("https://speedrun.leaderboard.example");
            // Lets a player who dismissed the name prompt bring it back, but only when no player
            // camera exists.
            if (!Account.Ready && Account.Dismissed && PlayerCamera.main == null && GUILayout.Button("Make a name")) Account.Dismissed = false;
            if (GUILayout.Button("Close")) boardOpen = false;
            GUILayout.EndHorizontal();
            // Only the top 22 px strip of the window starts a drag.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        private static void SettingsPage()
        {
            GUILayout.Label("TIMER", title);
            Plugin.ShowTimer.Value = GUILayout.Toggle(Plugin.ShowTimer.Value, "  Show the run timer");
            Plugin.ShowSplits.Value = GUILayout.Toggle(Plugin.ShowSplits.Value, "  Show layer times under the timer");
            GUILayout.Label("Timer position", small);
            // Clamping the stored value means the toolbar always gets a valid 0 to 3 index even if
            // the config holds something else.
            Plugin.TimerCorner.Value = GUILayout.Toolbar(Mathf.Clamp(Plugin.TimerCorner.Value, 0, 3), Corners);

            GUILayout.Space(10);
            GUILayout.Label("KEYS", title);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Open this window", row, GUILayout.Width(160));
            string keyText = WaitingKey ? "Press a key... (Esc cancels)" : Plugin.BoardKey.Value.ToString();
            // Clicking again while waiting cancels the rebind.
            if (GUILayout.Button(keyText, GUILayout.Width(220))) WaitingKey = !WaitingKey;
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
            GUILayout.Label("ACCOUNT", title);
            if (Account.Ready)
            {
                GUILayout.Label("Playing as " + Account.Name + ". You're logged in automatically on this PC.", small);
                if (Guard.Whitelisted) GUILayout.Label("Whitelisted: cheats are allowed, and runs with cheats are saved as test runs.", good);
                GUILayout.Label("Your login is in BepInEx\\config\\speedruncu.account. Back it up, and never share it.", small);
            }
            else
            {
                GUILayout.Label("No speedrun name yet.", small);
                // Clearing Dismissed and closing the board lets Draw show the name prompt on the
                // next frame.
                if (PlayerCamera.main == null && GUILayout.Button("Make a name", GUILayout.Width(140)))
                { Account.Dismissed = false; boardOpen = false; }
            }

            GUILayout.FlexibleSpace();
            GUILayout.Label("Speedrun CU 1.0.0  ·  settings save automatically", small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open website")) Application.OpenURL("https://speedrun.leaderboard.example");
            // Also cancels any pending rebind, so a later key press isn't taken as the new binding
            // after the window has closed.
            if (GUILayout.Button("Close")) { boardOpen = false; WaitingKey = false; }
            GUILayout.EndHorizontal();
        }
    }
}
