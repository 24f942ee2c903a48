/*
 * Each test drives a new Game through a scripted list of commands against the server at
 * Game.Closed, then checks the full output text, the snapshots that Game.Screens cuts from it (one
 * per "screen" command, in order) and the saved Settings text. A Game keeps its directories
 * between Play calls, so a later Play sees the settings and plugin files an earlier one left.
 * Account, Dll and file copies into Plugins or Config set up the run before Play.
 */
using System.Diagnostics;
using Xunit;

namespace SpeedrunCU.Tests
{
    // The jobs that need no leaderboard, through stubs/Host with the server at a closed port.
    public class RunJobs
    {
        [Fact]
        public void Start_saves_settings_and_reads_the_account_back()
        {
            Game g = new Game();
            g.Account("Tester");
            string o = g.Play(Game.Closed, "key F6", "wait 0.3", "screen");
            Assert.Contains("Loading [Speedrun CU 1.0.0]", o);
            // Screens(o)[0] is the only "screen" here, taken 0.3 s after F6 opened the board.
            Assert.Contains("Playing as Tester", Game.Screens(o)[0]);
            // The settings file already holds defaults and the server after the first run, before
            // any settings page is used.
            Assert.Contains("BoardKey = F6", g.Settings);
            Assert.Contains("ShowTimer = True", g.Settings);
            Assert.Contains("Server = " + Game.Closed, g.Settings);
        }

        [Fact]
        public void Timed_run_leaves_out_pauses_and_loading_and_is_dropped_by_death_and_menu()
        {
            string o = new Game().Play(Game.Closed, "new normal 1", "wait 0.5", "screen", "pause", "wait 1", "resume",
                "layer", "wait 1", "screen", "die", "screen", "new normal 1", "menu", "screen", "load", "wait 0.2", "screen");
            // s[0] is during the first run, s[1] after pause, resume and a layer change, and the
            // rest follow death, menu and load.
            string[] s = Game.Screens(o);
            Assert.Contains("Not ranked  ·  Layer 1", s[0]);
            // 0.5 s before the pause and 0.5 s after the regeneration: 1 s of 2.5 s.
            Assert.InRange(Game.Seconds(s[1]), 0.9, 1.4);
            Assert.Contains("Layer 2", s[1]);
            // Skip(2) covers the screens after "die", after "menu" and after "load", so neither a
            // restart nor a save load brings a dropped run back.
            foreach (string dropped in s.Skip(2)) Assert.DoesNotContain("Layer", dropped);
        }

        [Fact]
        public void Layers_add_splits_unless_hidden()
        {
            Game g = new Game();
            // The same script runs twice so the only difference between the two screens is the
            // config file.
            string[] commands = { "new normal 0", "layer", "wait 0.7", "layer", "wait 0.7", "screen" };
            string shown = Game.Screens(g.Play(Game.Closed, commands))[0];
            // Each split line is "Layer N", three spaces and a time, one line per layer reached
            // after layer 1.
            Assert.Matches(@"Layer 2   \d\d:\d\d\.\d+\nLayer 3   \d\d:\d\d\.\d+", shown);
            // This overwrites the config between runs, so the second Play reads ShowSplits =
            // false.
            File.WriteAllText(Path.Combine(g.Config, "speedruncu.cfg"), "[General]\nShowSplits = false\n");
            shown = Game.Screens(g.Play(Game.Closed, commands))[0];
            // With splits hidden, the current layer still shows in the status line after the dot.
            Assert.Contains("·  Layer 3", shown);
            Assert.DoesNotContain("Layer 2   ", shown);
        }

        [Fact]
        public void Unfair_runs_are_not_ranked_with_the_first_reason()
        {
            Game g = new Game();
            g.Account("Tester");
            // Every run ends with "end escape" to print its verdict, and "speed 1" resets the
            // speed so it doesn't taint the next run.
            string o = g.Play(Game.Closed, "new custom 0", "end escape",
                "new normal 0", "console", "speed 30", "wait 0.2", "end escape", "speed 1",
                "new normal 0", "speed 30", "wait 0.2", "end escape", "speed 1",
                "new normal 0", "layer", "wait 0.7", "layer 1", "wait 0.1", "end escape");
            // The console run also changed speed, yet only the console reason is expected for it,
            // so a run names its first reason.
            Assert.Contains("Not ranked: Only the standard difficulty presets are ranked, not custom or endless settings.", o);
            Assert.Contains("Not ranked: The console was used.", o);
            Assert.Contains("Not ranked: Game speed was changed beyond the game's own speeds.", o);
            Assert.Contains("Not ranked: The layer order changed in a way a normal run can't.", o);

            g = new Game();
            g.Account("Tester");
            g.Dll("OtherMod", "OtherMod", "othermod");
            Assert.Contains("Not ranked: Mods that change gameplay are loaded: Other mod", g.Play(Game.Closed, "new normal 0", "end escape"));

            g = new Game();
            g.Account("Tester");
            // Dropping the test assembly holding PatchMod into Plugins is enough to load it.
            File.Copy(typeof(PatchMod).Assembly.Location, Path.Combine(g.Plugins, "PatchMod.dll"));
            Assert.Contains("Not ranked: Another mod changes the game (othermod).", g.Play(Game.Closed, "new normal 0", "end escape"));
        }

        [Fact]
        public void Finish_stops_the_timer_and_says_why_it_is_not_ranked()
        {
            // No Account is made here, so the missing speedrun name is the reason given.
            string[] s = Game.Screens(new Game().Play(Game.Closed, "new normal 0", "wait 0.5", "end escape", "wait 0.5", "screen"));
            Assert.Matches(@"Finished in 00:00\.\d+\. Not ranked: Make a speedrun name in the main menu to get ranked\.", s[0]);
            // Half a second later the timer still shows the finish time.
            var times = System.Text.RegularExpressions.Regex.Matches(s[0], @"\d\d:\d\d\.\d\d\d");
            // The first and last times on the screen match although 0.5 s passed after the finish.
            Assert.Equal(times[0].Value, times[^1].Value);
        }

        [Fact]
        public void Board_and_settings_page_change_what_lands_in_the_settings_file()
        {
            Game g = new Game();
            string[] s = Game.Screens(g.Play(Game.Closed, "key F6", "wait 0.3", "screen", "click Settings", "click Show the run timer",
                "click Show layer times under the timer", "click Bottom left", "click F6", "key F7", "click F7", "key Escape", "screen"));
            // With the server unreachable the board shows its tabs with the first of each row
            // selected and a reach error.
            Assert.Contains("== Speedrun CU leaderboard ==\n[*Leaderboard] [Settings]\n[*Escape] [Biopod] [Merc]\n[*Normal] [Relaxed] [Paradise] [Desolate] [Unchipped]\n[*All] [Experiment] [Milky] [Dune]\nCouldn't reach the leaderboard.", s[0]);
            Assert.Contains("[ ] Show the run timer\n[ ] Show layer times under the timer", s[1]);
            Assert.Contains("[F7]", s[1]);
            // Each click toggles or selects one setting, and "key F7" while F6 is highlighted
            // rebinds the board key.
            foreach (string line in new[] { "ShowTimer = False", "ShowSplits = False", "TimerCorner = 3", "BoardKey = F7" }) Assert.Contains(line, g.Settings);

            // The same Game is reused, so F7 opens the board and the saved corner stays selected.
            s = Game.Screens(g.Play(Game.Closed, "key F7", "click Settings", "new normal 0", "wait 0.2", "screen"));
            Assert.Contains("[*Bottom left]", s[0]);
            Assert.DoesNotContain("Not ranked", s[0]);
        }

        [Fact]
        public void Cheat_tools_lock_the_plugin()
        {
            Game g = new Game();
            string tool = Path.Combine(g.Dir, "cheatengine");
            // A copy of sleep named cheatengine gives a running process with that name for 30
            // seconds.
            File.Copy("/bin/sleep", tool);
            using (Process cheat = Process.Start(tool, "30"))
            {
                string[] s = Game.Screens(g.Play(Game.Closed, "screen", "new normal 0", "wait 0.3", "screen", "key F6", "screen", "key F6", "screen",
                    "click Hide (F6 shows this again)", "screen"));
                // Killing before the asserts stops the process even when one fails, since
                // disposing a Process doesn't end it.
                cheat.Kill();
                Assert.Contains("SPEEDRUN CU IS OFF", s[0]);
                Assert.Contains("  - Cheat Engine", s[0]);
                Assert.DoesNotContain("Layer", s[1]);
                // The first F6 gives the one-line status, the second brings the full warning back,
                // and Hide returns to the one line.
                Assert.Equal("Speedrun CU: off (cheats found)\n", s[2]);
                Assert.Contains("SPEEDRUN CU IS OFF", s[3]);
                Assert.Equal("Speedrun CU: off (cheats found)\n", s[4]);
            }

            g = new Game();
            // A plugin DLL alone, without a running process, is also reported as a trainer.
            g.Dll("UltraParadise", "UltraParadise.Link");
            Assert.Contains("  - UltraParadise trainer", g.Play(Game.Closed, "screen"));
        }
    }
}
