using System.IO;
using BepInEx;
using Newtonsoft.Json.Linq;

namespace SpeedrunCU
{
    // The player's leaderboard login, kept in BepInEx/config/speedruncu.account.
    static class Account
    {
        public static string Id;
        public static string Token;
        public static string Name;
        public static bool Dismissed;   // "Not now" on the name prompt

        public static bool Ready { get { return !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(Token); } }

        static string FilePath { get { return Path.Combine(Paths.ConfigPath, "speedruncu.account"); } }

        public static void Load()
        {
            // A missing or unreadable file leaves the player without a name.
            try
            {
                JObject o = JObject.Parse(File.ReadAllText(FilePath));
                Id = (string)o["id"];
                Token = (string)o["token"];
                Name = (string)o["name"];
            }
            catch { }
        }

        // The file is written first, so the fields never claim a login that isn't saved.
        public static void Save(string id, string token, string name)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(FilePath, "{\"id\":" + Net.Str(id) + ",\"token\":" + Net.Str(token) + ",\"name\":" + Net.Str(name) + "}");
            Id = id;
            Token = token;
            Name = name;
        }

        public static string NameProblem(string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) return "Type a name first.";
            if (n.Length < 3) return "The name needs at least 3 characters.";
            foreach (char c in n)
                if (!char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '-')
                    return "Use only letters, digits, spaces, _ and -.";
            return null;
        }
    }
}
