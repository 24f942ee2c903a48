using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Xunit;

// One cheat process and many games would see each other, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpeedrunCU.Tests
{
    // A game folder where stubs/Host runs, as a player starts the game and types commands.
    class Game
    {
        public const string Closed = "http://127.0.0.1:1";   // no leaderboard listens there
        public readonly string Dir = Directory.CreateTempSubdirectory("speedruncu").FullName;
        public string Config => Path.Combine(Dir, "BepInEx", "config");
        public string Plugins => Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "plugins")).FullName;
        public string Settings => File.ReadAllText(Path.Combine(Config, "speedruncu.cfg"));

        public void Account(string name, string token = "t1")
        {
            Directory.CreateDirectory(Config);
            File.WriteAllText(Path.Combine(Config, "speedruncu.account"), "{\"id\":\"p1\",\"token\":\"" + token + "\",\"name\":\"" + name + "\"}");
        }

        // The game running, for a test that acts while it plays; Play closes its input and waits.
        public Process Start(string server)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--server", server }) start.ArgumentList.Add(a);
            return Process.Start(start);
        }

        public static void Say(Process game, params string[] commands) { game.StandardInput.Write(string.Join("\n", commands) + "\n"); game.StandardInput.Flush(); }

        // What the game printed up to the line that holds text.
        public static string Until(Process game, string text)
        {
            string all = "", line;
            while ((line = game.StandardOutput.ReadLine()) != null && !(all += line + "\n").Contains(text)) { }
            return all;
        }

        // What the game printed; each "screen" command's lines are in Screens.
        public string Play(string server, params string[] commands) { using Process p = Start(server); return Play(p, commands); }

        public static string Play(Process game, params string[] commands)
        {
            Say(game, commands);
            game.StandardInput.Close();
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            return output;
        }

        public static string[] Screens(string output) =>
            Regex.Matches(output, "--- screen ---\n(.*?)--- end ---", RegexOptions.Singleline).Select(m => m.Groups[1].Value).ToArray();

        // The first time shown, in seconds.
        public static double Seconds(string text)
        {
            Match m = Regex.Match(text, @"(\d\d):(\d\d\.\d\d\d)");
            return int.Parse(m.Groups[1].Value) * 60 + double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // A dll with one class, as a mod or a cheat tool brings one: a plugin when guid is given.
        public void Dll(string assembly, string type, string guid = null)
        {
            PersistedAssemblyBuilder ab = new PersistedAssemblyBuilder(new AssemblyName(assembly), typeof(object).Assembly);
            TypeBuilder t = ab.DefineDynamicModule(assembly).DefineType(type, TypeAttributes.Public, guid == null ? typeof(object) : typeof(BaseUnityPlugin));
            if (guid != null) t.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { guid, "Other mod", "1.0" }));
            t.DefineDefaultConstructor(MethodAttributes.Public);
            t.CreateType();
            ab.Save(Path.Combine(Plugins, assembly + ".dll"));
        }
    }

    // A plugin the loader allows, whose Harmony patch has an owner that isn't allowed. It loads when
    // a test copies this assembly into BepInEx/plugins.
    [BepInPlugin("hatshatshats", "Hats", "1.0")]
    public class PatchMod : BaseUnityPlugin
    {
        void Awake() { new Harmony("othermod").Patch(AccessTools.Method(typeof(MainMenu), "Quit"), new HarmonyMethod(typeof(PatchMod), nameof(Before))); }
        static void Before() { }
    }

    // stubs/Server on a free loopback port, stopped at Dispose.
    class Leaderboard : IDisposable
    {
        public readonly string Url;
        readonly Process p;

        public Leaderboard(params string[] options)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Server.dll"), "--urls", Url, "--Logging:LogLevel:Default=Warning" }.Concat(options)) start.ArgumentList.Add(a);
            p = Process.Start(start);
            using HttpClient http = new HttpClient();
            for (int i = 0; ; i++)
            {
                try { http.GetAsync(Url + "/v1/board?ending=escape&preset=normal&char=all").Wait(); return; }
                catch (AggregateException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public void Dispose() { p.Kill(); p.WaitForExit(); p.Dispose(); }
    }
}
