// Stand-in for the game's own classes (Assembly-CSharp): a world with layers, the player, pause,
// the console switch, the difficulty presets and the main menu. The Host drives it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGeneration : MonoBehaviour
{
    public enum OverrideSceneType { NONE, TUTORIAL }

    public static WorldGeneration world;
    public static Dictionary<string, object> runSettings;
    public OverrideSceneType biomeOverride = OverrideSceneType.NONE;
    public int biomeDepth;
    public bool cutsceneActive;
    public bool generatingWorld;
    private bool doingRegen;
    float regenUntil;

    // The hooks patch Start and EndGame, so they must not be inlined into their callers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        world = this;
        PlayerCamera.main = new PlayerCamera { body = new Body { charType = MainMenu.character, alive = true } };
    }

    // Regenerates the world for the next layer: about half a second of loading.
    public void NextLayer()
    {
        doingRegen = true;
        regenUntil = Time.realtimeSinceStartup + 0.5f;
    }

    void Update()
    {
        if (!doingRegen || Time.realtimeSinceStartup < regenUntil) return;
        doingRegen = false;
        biomeDepth++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndGame(string ending)
    {
        Console.WriteLine("The game ends: " + ending);
    }
}

public class PlayerCamera
{
    public static PlayerCamera main;
    public Body body;
}

public class Body
{
    public int charType;
    public bool alive;
}

public static class SteamManager
{
    public static bool disableAchievements;
}

public static class PauseHandler
{
    public static bool paused;
}

public class RunSettingsPreset
{
    public Dictionary<string, object> presetValues = new Dictionary<string, object>();
}

public static class RunSettings
{
    static readonly Dictionary<string, RunSettingsPreset> presets = new Dictionary<string, RunSettingsPreset>
    {
        { "normal", new RunSettingsPreset { presetValues = { { "damageTaken", 1f }, { "hungerRate", 1f }, { "lootAmount", 1f }, { "chipsEnabled", true }, { "startingLayer", 0 } } } },
        { "relaxed", new RunSettingsPreset { presetValues = { { "damageTaken", 0.5f }, { "hungerRate", 0.5f } } } },
        { "paradise", new RunSettingsPreset { presetValues = { { "damageTaken", 0f }, { "hungerRate", 0f }, { "lootAmount", 2f } } } },
        { "desolate", new RunSettingsPreset { presetValues = { { "damageTaken", 1.5f }, { "lootAmount", 0.5f } } } },
        { "unchipped", new RunSettingsPreset { presetValues = { { "chipsEnabled", false } } } },
    };

    public static RunSettingsPreset GetPreset(string name)
    {
        RunSettingsPreset p;
        if (!presets.TryGetValue(name, out p)) throw new KeyNotFoundException("No preset named " + name);
        return p;
    }
}

public static class MainMenu
{
    public static int character;

    // Live settings are normal's with the preset's overrides; "custom" is normal with one change.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void NewGame(string preset, int character)
    {
        Dictionary<string, object> live = new Dictionary<string, object>(RunSettings.GetPreset("normal").presetValues);
        if (preset == "custom") live["hungerRate"] = 0.25f;
        else foreach (KeyValuePair<string, object> kv in RunSettings.GetPreset(preset).presetValues) live[kv.Key] = kv.Value;
        WorldGeneration.runSettings = live;
        MainMenu.character = character;
        new WorldGeneration().Start();
    }

    // Continues a saved game: a world starts, but no new run.
    public static void LoadGame()
    {
        new WorldGeneration().Start();
    }

    public static void Quit()
    {
        WorldGeneration.world = null;
        PlayerCamera.main = null;
    }
}
