/*
 * Plays the game with the plugin against a local leaderboard and checks the text that players see.
 * Each test starts a Leaderboard, some with flags that ban a name, whitelist a name or set a
 * minimum version. It then drives a Game through scripted steps such as typing, clicks, keys,
 * waits and starting or ending a run, and cuts the output into screens with Game.Screens for the
 * asserts.
 */
using System.Diagnostics;
using Xunit;

namespace SpeedrunCU.Tests
{
    // The jobs that talk to the leaderboard, through stubs/Host against stubs/Server.
    public class BoardJobs
    {
        const string Prompt = "Pick a name for the online leaderboard.";

        [Fact]
        public void Name_prompt_registers_a_name_and_shows_why_one_is_refused()
        {
            using Leaderboard lb = new Leaderboard();
            Game g = new Game();
            // The first Save name comes before any typing, so s[0] holds the plugin's own refusal;
            // the second Save name registers Runner One.
            string[] s = Game.Screens(g.Play(lb.Url, "click Save name", "screen", "type Runner One", "click Save name", "wait 1", "screen"));
            Assert.Contains("Type a name first.", s[0]);
            Assert.Contains("You're on the board as Runner One. Good luck!", s[1]);
            Assert.DoesNotContain(Prompt, s[1]);
            Assert.Contains("\"name\":\"Runner One\"", File.ReadAllText(Path.Combine(g.Config, "speedruncu.account")));

            // The server compares names with case, spaces, _ and - removed, so runner_one and
            // Runner One both become runnerone and the second gets 409. The ë in Zoë is not an
            // ASCII letter, so that name gets 422, and its reason is shown word for word.
            s = Game.Screens(new Game().Play(lb.Url, "type runner_one", "click Save name", "wait 1", "screen", "type Zoë Runner", "click Save name", "wait 1", "screen",
                "click Not now", "screen", "key F6", "click Make a name", "key F6", "screen"));
            Assert.Contains("That name is taken (or too close to one that is).", s[0]);
            Assert.Contains("A name has only the letters A to Z, digits, spaces, _ and -.", s[1]);
            // Not now dismisses the prompt, and Make a name in the board window brings it back.
            Assert.DoesNotContain(Prompt, s[2]);
            Assert.Contains(Prompt, s[3]);
        }

        [Fact]
        public void Ranked_runs_report_personal_bests_and_new_top_runs_wait_for_review()
        {
            using Leaderboard lb = new Leaderboard();
            // The first run is the empty board's only best, so it ranks #1; the second waits 1.5
            // s, which is slower than that best, so it isn't a personal best.
            string o = new Game().Play(lb.Url, "type Runner One", "click Save name", "wait 1",
                "new normal 0", "wait 0.5", "layer", "wait 0.8", "end escape", "wait 1", "new normal 0", "wait 1.5", "end escape", "wait 1");
            Assert.Matches(@"New personal best: 00:00\.\d+ \(#1 on Escape / Normal\)\n", o);
            Assert.Matches(@"Run saved: 00:01\.\d+ on Escape / Normal\. Not a personal best\.", o);

            // Second's instant run beats the board's #1, so the server marks it review: it gets
            // rank 1 and counts as a personal best, and the board counts it as waiting.
            string[] s = Game.Screens(new Game().Play(lb.Url, "type Second", "click Save name", "wait 1", "new normal 0", "end escape", "wait 1", "screen", "key F6", "wait 0.5", "screen"));
            Assert.Matches(@"New personal best: 00:00\.\d+ \(#1 on Escape / Normal\)\. Top runs are checked by hand before they show up\.", s[0]);
            Assert.Contains("1 top run(s) waiting to be checked.", s[1]);
        }

        [Fact]
        public void Refused_and_unreachable_runs_are_not_ranked_in_the_plugins_words()
        {
            Game g = new Game();
            g.Account("Nobody", "unknown-token");
            using (Leaderboard lb = new Leaderboard("--ban", "Cheater"))
            {
                // An unknown token gets 401; a banned name can still register but gets 403 from
                // any request that needs the account.
                Assert.Contains("Not ranked: Your speedrun account wasn't recognised.", g.Play(lb.Url, "new normal 0", "wait 0.5", "end escape"));
                Assert.Contains("Not ranked: This account is banned from the leaderboard.",
                    new Game().Play(lb.Url, "type Cheater", "click Save name", "wait 1", "new normal 0", "wait 0.5", "end escape"));
            }
            // The start is tried 4 times, 3 + 6 + 9 s apart.
            Assert.Contains("Not ranked: Couldn't reach the leaderboard.", g.Play(Game.Closed, "new normal 0", "wait 19", "end escape"));
        }

        [Fact]
        public void Board_lists_the_bests_for_each_filter_and_reloads_after_a_run()
        {
            using Leaderboard lb = new Leaderboard();
            string o = new Game().Play(lb.Url, "type Runner One", "click Save name", "wait 1", "key F6", "new normal 1", "wait 1", "end escape",
                "wait 0.5", "screen", "click Refresh", "wait 0.5", "screen", "new normal 1", "end escape", "wait 0.5", "screen", "wait 2", "screen",
                "click Refresh", "click Dune", "wait 0.5", "screen", "click Biopod", "click Milky", "wait 0.5", "screen", "click Open website");
            string[] s = Game.Screens(o);
            // s[0] comes 0.5 s after the run ends, before the board has reloaded, so the board is
            // still empty; Refresh then loads the run.
            Assert.Contains("No runs yet. Be the first!", s[0]);
            Assert.Matches(@"#1\nRunner One\nMilky\n00:01\.\d+\n", s[1]);
            Assert.Matches(@"Your bests: Escape / Normal 00:01\.\d+ \(#1\)", s[1]);
            // The faster run goes to review: the board shows it only after the reload 2 s later.
            Assert.DoesNotContain("waiting to be checked", s[2]);
            Assert.Contains("1 top run(s) waiting to be checked.", s[3]);
            // Dune is chosen while the refresh is still loading: the board reloads for Dune after it.
            Assert.Contains("No runs yet. Be the first!", s[4]);
            Assert.Contains("[*Biopod]", s[5]);
            Assert.Contains("No runs yet. Be the first!", s[5]);
            Assert.Contains("Opening https://speedrun.leaderboard.example", o);
        }

        [Fact]
        public void Whitelisted_player_keeps_playing_with_cheats_as_test_runs()
        {
            using Leaderboard lb = new Leaderboard("--whitelist", "Tester");
            Game g = new Game();
            // A copy of sleep under the tool's file name, run for 30 s, gives the plugin's
            // repeated check a process to find; it is killed once reported.
            string tool = Path.Combine(g.Dir, "cheatengine");
            File.Copy("/bin/sleep", tool);
            using Process game = g.Start(lb.Url);
            Game.Say(game, "type Tester", "click Save name", "wait 1", "key F6", "wait 0.5", "click Settings", "screen");
            Assert.Contains("Whitelisted: cheats are allowed, and runs with cheats are saved as test runs.", Game.Until(game, "--- end ---"));
            using (Process cheat = Process.Start(tool, "30"))
            {
                Game.Until(game, "Cheat found: Cheat Engine");
                cheat.Kill();
            }
            // The run is sent with cheats on, and because Tester is whitelisted the server keeps
            // it as an unranked test run instead of refusing it.
            string[] s = Game.Screens(Game.Play(game, "key F6", "new normal 0", "wait 0.3", "screen", "end escape", "wait 1", "screen"));
            Assert.Contains("Test run (cheats on)", s[0]);
            Assert.DoesNotContain("SPEEDRUN CU IS OFF", s[0]);
            Assert.Matches(@"Test run saved: 00:00\.\d+ on Escape / Normal\. Cheats were on, so it isn't ranked\.", s[1]);
        }

        [Fact]
        public void Update_required_unranks_runs_and_hides_the_name_prompt()
        {
            using Leaderboard lb = new Leaderboard("--min-version", "9.9.9");
            Game g = new Game();
            g.Account("Tester");
            // Version 1.0.0 is below 9.9.9, so every request gets 426, and both the board and the
            // run's finish report that an update is needed.
            string o = g.Play(lb.Url, "key F6", "wait 0.5", "screen", "key F6", "new normal 0", "end escape");
            Assert.Contains("Update Speedrun CU to version 9.9.9 or newer to submit runs.", Game.Screens(o)[0]);
            Assert.Contains("Not ranked: Update Speedrun CU to get ranked.", o);

            // A new player sees the prompt at first; once a request has come back 426, the prompt
            // stays hidden.
            string[] s = Game.Screens(new Game().Play(lb.Url, "screen", "key F6", "wait 0.5", "key F6", "screen"));
            Assert.Contains(Prompt, s[0]);
            Assert.DoesNotContain(Prompt, s[1]);
        }
    }
}
