// Stand-in for the game's executable, run in the game folder: it installs the plugin into
// BepInEx/plugins, starts the loader, then runs about 60 frames a second. Lines typed on stdin
// (see the README) are carried out between frames, one a frame; the end of input quits.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--server")
        new ConfigFile(Path.Combine(Paths.ConfigPath, "speedruncu.cfg")).Bind("General", "Server", "").Value = args[i + 1];

Directory.CreateDirectory(Paths.PluginPath);
File.Copy(Path.Combine(AppContext.BaseDirectory, "SpeedrunCU.dll"), Path.Combine(Paths.PluginPath, "SpeedrunCU.dll"), true);
Chainloader.Start();

BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

float waitUntil = 0;
bool screen = false;
while (true)
{
    MonoBehaviour.Frame();
    // A click shows its effect in the frame after it, so "screen" prints the frame after the command.
    if (screen) Console.WriteLine("--- screen ---\n" + string.Join("\n", GUI.Shown) + "\n--- end ---");
    screen = false;
    Thread.Sleep(16);
    if (Time.realtimeSinceStartup < waitUntil || (!lines.IsCompleted && lines.Count == 0)) continue;
    if (!lines.TryTake(out string command)) break;
    string[] w = command.Trim().Split(' ', 2);
    string rest = w.Length > 1 ? w[1].Trim() : "";
    try
    {
        switch (w[0])
        {
            case "new": MainMenu.NewGame(rest.Split(' ')[0], int.Parse(rest.Split(' ')[1])); break;
            case "load": MainMenu.LoadGame(); break;
            case "menu": MainMenu.Quit(); break;
            // "layer N" puts the player on layer N at once, as a warp would.
            case "layer": if (rest == "") WorldGeneration.world.NextLayer(); else WorldGeneration.world.biomeDepth = int.Parse(rest) - 1; break;
            case "end": WorldGeneration.world.EndGame(rest); break;
            case "die": PlayerCamera.main.body.alive = false; break;
            case "pause": PauseHandler.paused = true; break;
            case "resume": PauseHandler.paused = false; break;
            case "cutscene": WorldGeneration.world.cutsceneActive = rest == "on"; break;
            case "console": SteamManager.disableAchievements = true; break;
            case "speed": Time.timeScale = float.Parse(rest, CultureInfo.InvariantCulture); break;
            case "key": Input.down = Enum.Parse<KeyCode>(rest, true); break;
            case "click": GUI.Click(rest); break;
            case "type": GUI.Type(rest); break;
            case "wait": waitUntil = Time.realtimeSinceStartup + float.Parse(rest, CultureInfo.InvariantCulture); break;
            case "screen": screen = true; break;
            case "quit": return;
            case "": break;
            default: Console.WriteLine("Unknown command: " + command); break;
        }
    }
    catch (Exception e) { Console.WriteLine("Can't " + command + ": " + e.Message); }
}
