using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace SpeedrunCU
{
    static class Guard
    {
        // Each cheat found, once. It only grows: a cheat closed later may have changed the game
        // already, so the notice asks for a restart.
        public static readonly List<string> Found = new List<string>();
        public static bool Whitelisted { get; private set; }
        public static bool Hidden;   // the notice folded to one line

        public static bool Locked { get { return Found.Count > 0 && !Whitelisted; } }

        // What a process name holds, or an assembly is named, and what the notice calls it.
        static readonly string[,] Known = {
            { "cheatengine", "Cheat Engine" },
            { "ultraparadise", "UltraParadise trainer" }
        };

        public static void SetWhitelisted(bool on) { Whitelisted = on; }

        public static void Check()
        {
            List<string> processes = new List<string>();
            foreach (Process p in Process.GetProcesses())
            {
                try { processes.Add(p.ProcessName.ToLowerInvariant()); }
                catch { }   // a process that ended meanwhile
                p.Dispose();
            }
            List<string> assemblies = new List<string>();
            foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies()) assemblies.Add(a.GetName().Name.ToLowerInvariant());

            for (int i = 0; i < Known.GetLength(0); i++)
            {
                string key = Known[i, 0], name = Known[i, 1];
                if (Found.Contains(name)) continue;
                bool there = assemblies.Contains(key);
                foreach (string p in processes) there |= p.Contains(key);
                if (!there) continue;
                Found.Add(name);
                Plugin.Log.LogWarning("Cheat found: " + name);
            }
        }
    }
}
