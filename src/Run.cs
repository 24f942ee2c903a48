/*
 * Tracks one speedrun from the world start to an ending. It times the run, records a split at each
 * layer change, decides whether the run stays ranked, and reports the start, splits and finish to
 * a leaderboard server through a queued coroutine. A run begins only in OnWorldStart, and only
 * after PendingStart was set; Tick must then be called repeatedly to add time and run the checks,
 * and Finish closes the run. All state is static and shared, and Reset increments generation so
 * queued network work from an earlier run stops. Split and finish bodies carry an @RUN@
 * placeholder, so the start job must return a server run id before anything else can be sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace SpeedrunCU
{
    static class Run
    {
        /// <summary>
        /// BadPlugins lower-cases each loaded Chainloader key and compares it to this list; any
        /// loaded plugin that isn't listed is reported through Flag.
        /// </summary>
        public static readonly string[] AllowedPlugins = {
            "speedruncu", "controllersupport", "hatshatshats",
            "bossmusic", "doomdeathscreen",
            "com.bepis.bepinex.configurationmanager", "configurationmanager",
            "com.bepis.bepinex.scriptengine"
        };
        /// <summary>
        /// Scan checks Harmony patch owners against this list, and also lets through any owner
        /// starting with "bepinex" or "com.bepis".
        /// </summary>
        public static readonly string[] AllowedOwners = { "speedruncu", "controllersupport", "hatshatshats", "bossmusic", "customdeathscreen" };

        /// <summary>
        /// OnWorldStart reads this and clears it, so each request starts at most one run.
        /// </summary>
        public static bool PendingStart;
        public static bool BrokenHooks;
        public static bool Active;
        public static bool Finished;
        /// <summary>
        /// Set to true only at run start, after Active. Invalidate, a non-whitelisted Flag or a
        /// failed server response turns it back off.
        /// </summary>
        public static bool Ranked;
        /// <summary>
        /// Holds only the first reason given; later reasons are logged nowhere but still unrank the
        /// run.
        /// </summary>
        public static string Invalid;

        public static string Preset;
        public static int Character;
        public static int Depth;
        public static string Ending;
        /// <summary>
        /// The run id returned by the start request. While it is null, Worker drops every job that
        /// is not a start.
        /// </summary>
        public static string ServerRun;
        public static readonly List<Split> Splits = new List<Split>();

        public static string Result;
        public static bool ResultGood;
        /// <summary>
        /// Time in realtimeSinceStartup seconds until which Result is meant to be shown, 25 seconds
        /// after ShowResult.
        /// </summary>
        public static float ResultUntil;

        /// <summary>
        /// Gives real time for RTA. Count splits each change in its elapsed milliseconds into igt,
        /// paused or loading.
        /// </summary>
        static readonly Stopwatch watch = new Stopwatch();
        static double lastMs;
        static double igt;
        static double paused;
        static double loading;
        /// <summary>
        /// Private game field read by reflection; it may be null if the field doesn't exist, and
        /// Regenerating then reports false.
        /// </summary>
        static readonly FieldInfo regenField = AccessTools.Field(typeof(WorldGeneration), "doingRegen");

        static readonly Queue<Job> jobs = new Queue<Job>();
        /// <summary>
        /// The generation for which the running Worker was started; Enqueue compares it with
        /// generation to decide whether a new worker is needed.
        /// </summary>
        static int workerGen = -1;
        static bool working;
        static int generation;

        /// <summary>
        /// Snapshot taken at run start, so the console is flagged only if achievements become
        /// disabled during the run.
        /// </summary>
        static bool achievementsWereOff;
        /// <summary>
        /// Scan walks assemblies again only when the loaded count differs from this; setting it to
        /// 0 at start forces a full first scan.
        /// </summary>
        static int asmCount;
        static float nextScan;

        // Kept separate from Ranked: a whitelisted test run is marked here
        // instead of being invalidated.
        public static bool Cheated;
        public static string CheatNote;

        /// <summary>
        /// Looked up once, by SaveAnywhereRestoring.
        /// </summary>
        static Type saLoader;
        static FieldInfo saRestoring;
        static bool saLooked;

        /// <summary>
        /// Accumulated in-game milliseconds, truncated to a whole number.
        /// </summary>
        public static long Igt { get { return (long)igt; } }
        public static long Rta { get { return watch.ElapsedMilliseconds; } }

        // ---------------- game events ----------------

        public static void OnWorldStart(WorldGeneration w)
        {
            // The flag is read before Reset so that every world start clears any earlier run, even
            // when no new run begins.
            bool fresh = PendingStart;
            PendingStart = false;
            Reset();
            if (!fresh || Guard.Locked) return;
            if (w.biomeOverride != WorldGeneration.OverrideSceneType.NONE) return;
            Body b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (b == null) return;

            // Active must be set before the checks below, because Flag and Invalidate do nothing
            // while the run is inactive.
            Active = true;
            Character = b.charType;
            Depth = w.biomeDepth;
            Preset = MatchPreset();
            achievementsWereOff = SteamManager.disableAchievements;
            asmCount = 0;
            watch.Reset();
            watch.Start();
            lastMs = 0;

            // The run starts as ranked, and each check after this can only take that away.
            Ranked = true;
            if (BrokenHooks) Invalidate("Speedrun CU couldn't hook the game. Check for a mod update.");
            if (Preset == null) Invalidate("Only the standard difficulty presets are ranked, not custom or endless settings.");
            string badPlugin = BadPlugins();
            if (badPlugin != null) Flag("Mods that change gameplay are loaded: " + badPlugin);
            if (Guard.Found.Count > 0) Flag("Cheats were found: " + string.Join(", ", Guard.Found.ToArray()));
            Scan();
            if (!Account.Ready) Invalidate("Make a speedrun name in the main menu to get ranked.");
            if (Net.UpdateRequired) Invalidate("Update Speedrun CU to get ranked.");

            // The start request is queued only if every check passed; splits and the finish then
            // depend on the run id it returns.
            if (Ranked)
            {
                string body = "{\"preset\":" + Net.Str(Preset) + ",\"character\":" + Net.I(Character)
                    + ",\"depth\":" + Net.I(Depth) + ",\"gameVersion\":" + Net.Str(GameVersion()) + "}";
                Enqueue(new Job { Path = "/v1/run/start", Body = body, IsStart = true });
            }
        }

        /// <summary>
        /// Also stops the stopwatch. It clears the job queue, but a Worker already waiting on a
        /// call notices the new generation only after that call returns.
        /// </summary>
        static void Reset()
        {
            Active = false;
            Finished = false;
            Ranked = false;
            Invalid = null;
            Cheated = false;
            CheatNote = null;
            Ending = null;
            ServerRun = null;
            Splits.Clear();
            jobs.Clear();
            igt = paused = loading = 0;
            watch.Reset();
            generation++;   // enqueued jobs check this so an old run can't leak into the next
        }

        public static void Flag(string why)
        {
            // Whitelisted accounts only mark the run as a test run.
            if (Guard.Whitelisted)
            {
                // For whitelisted accounts, only the first reason is logged and kept in CheatNote,
                // and the run stays ranked.
                if (!Active || Finished) return;
                if (!Cheated) Plugin.Log.LogInfo("Test run (whitelisted account): " + why);
                Cheated = true;
                if (CheatNote == null) CheatNote = why;
                return;
            }
            Invalidate(why);
        }

        public static void Invalidate(string why)
        {
            // Ignored outside an active, unfinished run. Clearing the queue drops any splits not
            // yet sent.
            if (!Active || Finished) return;
            if (Invalid == null)
            {
                Invalid = why;
                Plugin.Log.LogInfo("This run won't be ranked: " + why);
            }
            Ranked = false;
            jobs.Clear();
        }
        // ---------------- timing ----------------

        public static void Tick()
        {
            if (!Active || Finished) return;
            WorldGeneration w = WorldGeneration.world;
            PlayerCamera cam = PlayerCamera.main;
            // A missing world, camera or body abandons the run entirely, with no result shown.
            if (w == null || cam == null || cam.body == null) { Reset(); return; }

            // Time is added before the death check, so the last interval is counted even on a
            // frame that then resets.
            Count(w);

            // Dying outside a cutscene silently ends the run.
            if (!cam.body.alive && !w.cutsceneActive) { Reset(); return; }

            if (Ranked)
            {
                if (SteamManager.disableAchievements && !achievementsWereOff)
                    Flag("The console was used.");
                // Any time scale above 25.5 is flagged.
                if (Time.timeScale > 25.5f)
                    Flag("Game speed was changed beyond the game's own speeds.");
                if (SaveAnywhereRestoring())
                    Invalidate("A save was loaded during the run.");
                // Runs the mod and patch scan at most once every 5 real seconds.
                if (Time.realtimeSinceStartup >= nextScan) { nextScan = Time.realtimeSinceStartup + 5; Scan(); }
            }

            // Example: Depth is 2 and the world reports 3, so a split {3, Igt, Rta} is added and
            // sent. Going from 3 to 2 instead invalidates the run, but the split is still
            // recorded.
            if (w.biomeDepth != Depth)
            {
                int depth = w.biomeDepth;
                if (depth < Depth) Invalidate("The layer order changed in a way a normal run can't.");
                Depth = depth;
                Split s = new Split { Depth = depth, Igt = Igt, Rta = Rta };
                Splits.Add(s);
                if (Ranked)
                    Enqueue(new Job { Path = "/v1/run/split", Body = "{\"run\":\"@RUN@\",\"depth\":" + Net.I(depth) + ",\"igt\":" + Net.I(s.Igt) + ",\"rta\":" + Net.I(s.Rta) + "}", IsSplit = true });
            }
        }

        static bool Regenerating(WorldGeneration w)
        {
            // Returns false when the field wasn't found or can't be read as a bool.
            try { return regenField != null && (bool)regenField.GetValue(w); }
            catch { return false; }
        }

        /// <summary>
        /// Example: the watch reads 1500 ms and lastMs is 1000, so 500 ms goes into exactly one
        /// bucket. That bucket is paused if the game is paused, else loading during world
        /// generation or regeneration, else igt. A zero or negative delta adds nothing.
        /// </summary>
        static void Count(WorldGeneration w)
        {
            double ms = watch.Elapsed.TotalMilliseconds;
            double d = ms - lastMs;
            lastMs = ms;
            if (d <= 0) return;

            if (PauseHandler.paused) { paused += d; return; }
            if (w.generatingWorld || Regenerating(w)) { loading += d; return; }
            igt += d;
        }
        // ---------------- ending ----------------

        public static void Finish(string ending)
        {
            if (!Active || Finished) return;
            // When Guard.Locked is set, the run is discarded rather than finished.
            if (Guard.Locked) { Reset(); return; }
            WorldGeneration w = WorldGeneration.world;
            // One last Count before stopping the watch, so the final interval is included.
            if (w != null) Count(w);
            watch.Stop();
            Finished = true;
            Ending = ending;

            string myTime = Ui.Time(Igt);
            if (!Ranked)
            {
                ShowResult("Finished in " + myTime + ". Not ranked: " + (Invalid ?? "unknown reason."), false);
                return;
            }

            ShowResult("Finished in " + myTime + ". Sending to the leaderboard...", true);

            // Builds a JSON array from the cleaned GUIDs of every loaded plugin.
            string plugins = "[";
            bool first = true;
            foreach (string g in PluginGuids())
            {
                if (!first) plugins += ",";
                plugins += Net.Str(Clean(g));
                first = false;
            }
            plugins += "]";

            long rta = Rta, ig = Igt, pa = (long)paused;
            // Loading time is what remains of RTA after IGT and pause. Example: rta 100000, igt
            // 90000, paused 8000 gives 2000. The result is clamped so it is never negative.
            long load = rta - ig - pa;
            if (load < 0) load = 0;
            string body = "{\"run\":\"@RUN@\",\"ending\":" + Net.Str(ending)
                + ",\"depth\":" + Net.I(w != null ? w.biomeDepth : Depth) + ",\"igt\":" + Net.I(ig)
                + ",\"rta\":" + Net.I(rta) + ",\"paused\":" + Net.I(pa)
                + ",\"loading\":" + Net.I(load) + ",\"plugins\":" + plugins
                + ",\"cheated\":" + (Cheated || Guard.Found.Count > 0 ? "true" : "false") + "}";

            Enqueue(new Job { Path = "/v1/run/finish", Body = body, IsFinish = true });
        }

        public static void ShowResult(string text, bool good)
        {
            Result = text;
            ResultGood = good;
            ResultUntil = Time.realtimeSinceStartup + 25f;
            Plugin.Log.LogInfo(text);
        }

        // ---------------- network queue ----------------

        static void Enqueue(Job j)
        {
            jobs.Enqueue(j);
            // Starts a worker if none is running, or if the running one belongs to an older
            // generation; that older worker leaves its loop once it sees the generation has
            // changed.
            if (!working || workerGen != generation)
            {
                working = true;
                workerGen = generation;
                Plugin.Instance.StartCoroutine(Worker(generation));
            }
        }

        static IEnumerator Worker(int gen)
        {
            // Handles the queue head one job at a time. The job is peeked rather than dequeued, so
            // a Clear made during the call can be detected afterwards.
            while (jobs.Count > 0 && gen == generation)
            {
                Job j = jobs.Peek();
                // With no server run id, no split or finish can be addressed, so the whole queue
                // is dropped.
                if (!j.IsStart && ServerRun == null) { jobs.Clear(); break; }
                string body = j.Body.Replace("@RUN@", ServerRun ?? "");
                Resp r = null;
                for (int attempt = 0; ; attempt++)
                {
                    r = new Resp();
                    yield return Net.Call("POST", j.Path, body, true, r);
                    // If a Reset happened while the call was in flight, the response is thrown
                    // away unhandled.
                    if (gen != generation) yield break;
                    // Network errors, 429 and 5xx responses are retried: up to 8 attempts for the
                    // finish and 4 for other jobs. Waits grow by 3 s per attempt and are capped at
                    // 30 s, so a start waits 3, 6 and then 9 s.
                    bool retry = r.Net || r.Code == 429 || r.Code >= 500;
                    if (!retry || attempt + 1 >= (j.IsFinish ? 8 : 4)) break;
                    yield return new WaitForSecondsRealtime(Math.Min(30f, (attempt + 1) * 3f));
                }
                // Dequeues only if this job is still at the head, because Invalidate or Handle may
                // have cleared the queue in the meantime.
                if (jobs.Count > 0 && ReferenceEquals(jobs.Peek(), j)) jobs.Dequeue();
                Handle(j, r);
            }
            // A newer worker may now own the working flag, so only a worker of the current
            // generation clears it.
            if (gen == generation) working = false;
        }

        static void Handle(Job j, Resp r)
        {
            // A successful start stores the run id, a successful finish shows the outcome, and a
            // successful split needs nothing more.
            if (r.Code == 200 && r.Json != null)
            {
                if (j.IsStart) { ServerRun = (string)r.Json["run"]; return; }
                if (j.IsFinish)
                {
                    string status = (string)r.Json["status"];
                    // Counts as a personal best only if the "pb" key is present and true.
                    bool pb = r.Json["pb"] != null && (bool)r.Json["pb"];
                    JToken rank = r.Json["rank"];
                    string where = Ui.BoardName(Ending, Preset);
                    string t = Ui.Time(Igt);
                    if (status == "test")
                        ShowResult("Test run saved: " + t + " on " + where + ". Cheats were on, so it isn't ranked.", true);
                    else if (pb && rank != null && rank.Type == JTokenType.Integer)
                    {
                        string text = "New personal best: " + t + " (#" + (int)rank + " on " + where + ")";
                        if (status == "review") text += ". Top runs are checked by hand before they show up.";
                        ShowResult(text, true);
                    }
                    else ShowResult("Run saved: " + t + " on " + where + ". Not a personal best.", true);
                    Ui.RefreshSoon();
                }
                return;
            }

            string why;
            // Maps the failure to a message; any other code with no network error gives the
            // generic text with the code and error.
            if (r.Code == 409 && r.Error == "run_rejected") why = r.Reason ?? "The server rejected the run.";
            else if (r.Code == 426) why = "Update Speedrun CU to version " + Net.MinVersion + " or newer.";
            else if (r.Code == 401) why = "Your speedrun account wasn't recognised.";
            else if (r.Code == 403 && r.Error == "banned") why = "This account is banned from the leaderboard.";
            else if (r.Code == 503) why = "The leaderboard is paused right now.";
            else if (r.Code == 429) why = "Too many requests. Try again later.";
            else if (r.Net) why = "Couldn't reach the leaderboard.";
            else why = "The leaderboard said no (" + r.Code + (r.Error != null ? ", " + r.Error : "") + ").";

            // Invalidate does nothing once the run is finished, so the lines after it make sure
            // the run ends up unranked, with a reason and an empty queue.
            if (j.IsFinish) ShowResult("Finished in " + Ui.Time(Igt) + ". Not ranked: " + why, false);
            else Invalidate(why);
            Ranked = false;
            if (Invalid == null) Invalid = why;
            jobs.Clear();
        }

        // ---------------- checks ----------------

        public static readonly string[] PresetNames = { "normal", "relaxed", "paradise", "desolate", "unchipped" };

        // Which standard preset the live settings match exactly, if any.
        static string MatchPreset()
        {
            // Each preset is compared as normal's values overlaid with that preset's own values.
            // The live settings must have the same number of keys and match on every one, so a
            // single extra or changed setting gives null.
            Dictionary<string, object> live = WorldGeneration.runSettings;
            if (live == null) return null;
            RunSettingsPreset normal = RunSettings.GetPreset("normal");
            foreach (string name in PresetNames)
            {
                RunSettingsPreset preset;
                // A preset that fails to load is skipped. The normal preset loaded above is not
                // protected this way.
                try { preset = RunSettings.GetPreset(name); }
                catch { continue; }
                Dictionary<string, object> want = new Dictionary<string, object>(normal.presetValues);
                foreach (KeyValuePair<string, object> kv in preset.presetValues) want[kv.Key] = kv.Value;
                if (want.Count != live.Count) continue;
                bool same = true;
                object lv;
                foreach (KeyValuePair<string, object> kv in want)
                    if (!live.TryGetValue(kv.Key, out lv) || !Same(kv.Value, lv)) { same = false; break; }
                if (same) return name;
            }
            return null;
        }

        /// <summary>
        /// Two nulls are equal, but one null never matches a value. Bools are compared as
        /// lower-case text, so true matches "True". Numbers match within 0.0001, so 1 and 1.00001
        /// are the same. Anything that isn't numeric falls back to exact string equality.
        /// </summary>
        static bool Same(object a, object b)
        {
            if (a == null || b == null) return a == b;
            if (a is bool || b is bool) return ("" + a).ToLowerInvariant() == ("" + b).ToLowerInvariant();
            try { return Math.Abs(Convert.ToDouble(a, CultureInfo.InvariantCulture) - Convert.ToDouble(b, CultureInfo.InvariantCulture)) < 0.0001; }
            catch { return ("" + a) == ("" + b); }
        }

        // Every loaded plugin.
        public static IEnumerable<string> PluginGuids()
        {
            // Only plugins that have a live instance are yielded.
            foreach (KeyValuePair<string, PluginInfo> p in Chainloader.PluginInfos)
                if (p.Value != null && p.Value.Instance != null) yield return p.Key;
        }

        public static string BadPlugins()
        {
            List<string> bad = new List<string>();
            foreach (KeyValuePair<string, PluginInfo> p in Chainloader.PluginInfos)
            {
                if (p.Value == null || p.Value.Instance == null) continue;
                if (Array.IndexOf(AllowedPlugins, p.Key.ToLowerInvariant()) < 0)
                    bad.Add(p.Value.Metadata != null ? p.Value.Metadata.Name : p.Key);
            }
            return bad.Count > 0 ? string.Join(", ", bad.ToArray()) : null;
        }

        static void Scan()
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            if (asms.Length != asmCount)
            {
                asmCount = asms.Length;
                foreach (Assembly a in asms)
                {
                    try
                    {
                        // Errors from a single assembly are ignored; the first match flags the run
                        // and ends the scan.
                        if (a.GetType("UltraParadise.Link", false) != null
                            || a.GetType("UltraParadise.Loader", false) != null)
                        { Flag("A cheat trainer is attached to the game."); return; }
                    }
                    catch { }
                }
            }
            try
            {
                // Checks every owner of every Harmony patch, and the first owner that isn't
                // allowed flags the run. Any failure is logged as a warning rather than thrown.
                foreach (MethodBase m in Harmony.GetAllPatchedMethods())
                {
                    Patches pi = Harmony.GetPatchInfo(m);
                    if (pi == null) continue;
                    foreach (string owner in pi.Owners)
                    {
                        string o = (owner ?? "").ToLowerInvariant();
                        if (Array.IndexOf(AllowedOwners, o) < 0 && !o.StartsWith("bepinex") && !o.StartsWith("com.bepis"))
                        {
                            Flag("Another mod changes the game (" + Clean(owner) + ").");
                            return;
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch scan: " + e.Message); }
        }

        // Save Anywhere's switch for "currently loading a save". If that mod
        // isn't loaded the field isn't found and this returns false.
        static bool SaveAnywhereRestoring()
        {
            // The search happens only once, so a mod loaded after the first call is never seen.
            if (!saLooked)
            {
                saLooked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { saLoader = a.GetType("SaveAnywhere.Loader", false); } catch { }
                    if (saLoader != null) break;
                }
                if (saLoader != null) saRestoring = saLoader.GetField("Restoring", BindingFlags.Public | BindingFlags.Static);
            }
            if (saRestoring == null) return false;
            try { return (bool)saRestoring.GetValue(null); }
            catch { return false; }
        }

        // ---------------- small helpers ----------------

        static string Clean(string s)
        {
            // Keeps only ASCII letters, digits, '.', '_', '-' and spaces, then truncates to 64
            // characters. Example: "My Mod!" becomes "My Mod", and a string with nothing left
            // becomes "unknown".
            StringBuilder sb = new StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-' || c == ' ')
                    sb.Append(c);
            }
            string r = sb.ToString();
            if (r.Length == 0) r = "unknown";
            return r.Length > 64 ? r.Substring(0, 64) : r;
        }

        static string GameVersion()
        {
            // After cleaning, spaces are removed as well.
            string v = Application.version ?? "unknown";
            return Clean(v).Replace(" ", "");
        }
    }
    /// <summary>
    /// Holds one leaderboard row: its rank, player name, in-game time and character.
    /// </summary>
    class Entry
    {
        public int Rank;
        public string Name;
        public long Igt;
        public int Character;
    }
    class Job
    {
        public string Path;
        public string Body;
        public bool IsStart;
        public bool IsSplit;
        public bool IsFinish;
    }
    /// <summary>
    /// The layer reached, with the IGT and RTA in milliseconds at the moment it was entered.
    /// </summary>
    class Split
    {
        public int Depth;
        public long Igt;
        public long Rta;
    }
}
