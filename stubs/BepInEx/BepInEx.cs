// Stand-in for the BepInEx 5 mod loader: the plugin base class, its settings file and log, and a
// chainloader that loads each plugin from BepInEx/plugins under the game folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub uses the process's current directory, unlike BepInEx, which takes the game
        /// folder from the game executable's path.
        /// </summary>
        public static string GameRootPath { get { return Directory.GetCurrentDirectory(); } }
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
        public static string PluginPath { get { return Path.Combine(GameRootPath, "BepInEx", "plugins"); } }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads every dll in BepInEx/plugins, then makes each plugin type found there and calls its Awake.
        public static void Start()
        {
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly a = Assembly.LoadFrom(file);
                foreach (Type t in a.GetTypes())
                {
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null) continue;
                    PluginInfo info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    // This stub constructs the plugin class itself and calls Awake by reflection,
                    // while BepInEx adds each plugin as a component on a GameObject and Unity then
                    // calls its Awake.
                    info.Instance = (BaseUnityPlugin)Activator.CreateInstance(t, true);
                    Console.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                    MethodInfo awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (awake != null) awake.Invoke(info.Instance, null);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        /// <summary>
        /// Here the line only goes to the console; BepInEx also writes it to its log file.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + name + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + name + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    // One settings file: "[Section]" lines, then "Key = Value" lines. Values read from the file win
    // over defaults, and every change writes the whole file back, keeping keys nobody bound.
    public class ConfigFile
    {
        readonly string path;
        readonly SortedDictionary<string, SortedDictionary<string, string>> values = new SortedDictionary<string, SortedDictionary<string, string>>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) Set(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
        }

        void Set(string section, string key, string value)
        {
            if (!values.ContainsKey(section)) values[section] = new SortedDictionary<string, string>();
            values[section][key] = value;
        }

        internal void Write(string section, string key, string value)
        {
            Set(section, key, value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter w = new StreamWriter(path))
                foreach (KeyValuePair<string, SortedDictionary<string, string>> s in values)
                {
                    w.WriteLine("[" + s.Key + "]");
                    foreach (KeyValuePair<string, string> kv in s.Value) w.WriteLine(kv.Key + " = " + kv.Value);
                    w.WriteLine();
                }
        }

        /// <summary>
        /// The description is ignored in this stub, while BepInEx writes it into the .cfg as a
        /// comment above the key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            T value = defaultValue;
            SortedDictionary<string, string> s;
            string text;
            if (values.TryGetValue(section, out s) && s.TryGetValue(key, out text))
            {
                try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            Write(section, key, Convert.ToString(value, CultureInfo.InvariantCulture));
            return new ConfigEntry<T>(this, section, key, value);
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly string section, key;
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value) { this.file = file; this.section = section; this.key = key; this.value = value; }

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Write(section, key, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
