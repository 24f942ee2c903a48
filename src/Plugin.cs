/*
 * Loads the mod: it binds the settings, loads the account, runs a first cheat check and patches
 * three game methods, so that a new game, the world's Start and the game's end each reach Run.
 * Each frame, Update toggles the board window on the bound key, repeats Guard.Check every 5 s of
 * real time and calls Run.Tick, while OnGUI hands drawing to Ui. A hook that can't be applied sets
 * Run.BrokenHooks rather than stopping the load.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SpeedrunCU
{
    [BepInPlugin("speedruncu", "Speedrun CU", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Version = "1.0.0";   // also sent to the leaderboard, which may ask for an update
        public static Plugin Instance;
        public static ManualLogSource Log;
        public static ConfigEntry<KeyCode> BoardKey;
        public static ConfigEntry<bool> ShowTimer;
        public static ConfigEntry<bool> ShowSplits;
        public static ConfigEntry<int> TimerCorner;
        public static ConfigEntry<string> Server;

        float nextCheck;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            BoardKey = Config.Bind("General", "BoardKey", KeyCode.F6, "Opens the leaderboard window.");
            ShowTimer = Config.Bind("General", "ShowTimer", true, "Shows the run timer.");
            ShowSplits = Config.Bind("General", "ShowSplits", true, "Shows layer times under the timer.");
            TimerCorner = Config.Bind("General", "TimerCorner", 0, "0 top right, 1 top left, 2 bottom right, 3 bottom left.");
            Server = Config.Bind("General", "Server", "https://speedrun.leaderboard.example", "The leaderboard's address.");
            Account.Load();
            Guard.Check();

            Harmony h = new Harmony("speedruncu");
            // NewGamePrefix only sets Run.PendingStart; Run.OnWorldStart then receives the
            // WorldGeneration once its Start has run.
            Hook(h, AccessTools.Method(typeof(MainMenu), "NewGame"), "NewGamePrefix", true);
            Hook(h, AccessTools.Method(typeof(WorldGeneration), "Start"), "WorldStartPostfix", false);
            Hook(h, AccessTools.Method(typeof(WorldGeneration), "EndGame"), "EndGamePrefix", true);
        }

        // A game update can rename what a hook needs; the run is then unranked rather than the mod dead.
        static void Hook(Harmony h, MethodBase target, string patch, bool prefix)
        {
            try
            {
                // A null target, when AccessTools finds no such method, makes Patch throw into the
                // catch below.
                HarmonyMethod m = new HarmonyMethod(AccessTools.Method(typeof(Plugin), patch));
                if (prefix) h.Patch(target, prefix: m);
                else h.Patch(target, postfix: m);
            }
            catch (Exception e)
            {
                Run.BrokenHooks = true;
                Log.LogWarning("Couldn't hook the game (" + patch + "): " + e.Message);
            }
        }

        static void NewGamePrefix() { Run.PendingStart = true; }
        static void WorldStartPostfix(WorldGeneration __instance) { Run.OnWorldStart(__instance); }
        /// <summary>
        /// Harmony passes arguments to a patch by parameter name, so ending must keep the name of
        /// EndGame's parameter.
        /// </summary>
        static void EndGamePrefix(string ending) { Run.Finish(ending); }

        void Update()
        {
            if (Input.GetKeyDown(BoardKey.Value) && !Ui.WaitingKey) Ui.ToggleBoard();
            // Cheat tools can be started after the game, so they are looked for again.
            if (Time.realtimeSinceStartup >= nextCheck)
            {
                // Real time is used so the 5 s gap holds even while Time.timeScale pauses or slows
                // the game.
                nextCheck = Time.realtimeSinceStartup + 5;
                Guard.Check();
            }
            Run.Tick();
        }

        void OnGUI() { Ui.Draw(); }
    }
}
