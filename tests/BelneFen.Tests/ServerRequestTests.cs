using Xunit;

namespace BelneFen.Tests
{
    /// <summary>J31 and J34: the game's requests to the game data server stand-in, through the host.</summary>
    public class ServerRequestTests
    {
        [Fact]
        public void AReplyThatNeverComesLeavesTheTitleWaitingForTheSaveData()
        {
            using (HostRun run = new HostRun())
            {
                // Names listed under "unanswered" get no reply. With fetchSavedData among them,
                // the title stays on its loading text and play_game never becomes pressable.
                run.SetData("server.json", "{\"unanswered\": [\"fetchSavedData\"]}");
                string output = run.Run("wait 2;screen;press play_game", "nacl");
                Assert.Contains("no answer to fetchSavedData_request", output);
                Assert.Contains("loading_text \"Loading save data...\"", output);
                Assert.Contains("No pressable widget play_game", output);
            }
        }

        [Fact]
        public void WithNoNetModeTheSaveComesFromTheConfigNotTheServer()
        {
            using (HostRun run = new HostRun())
            {
                run.SetData("gameconfig.json", "{\"challenges_enabled\": true, \"no_net_mode\": true}");
                run.SetData("fake_save_data.json", "{\"coins\": 25, \"progress\": {}}");
                // The "save" command writes Zalravex.json. The 25 coins checked there can only
                // come from fake_save_data.json, since no server fetch is made.
                string output = run.Run("wait 1;press start;screen;save;press challenges;press popup_widget:yes;wait 1;screen", "nacl");
                Assert.DoesNotContain("Game data server: fetchSavedData", output);
                Assert.Contains("play_game \"Play\"", output);
                Assert.Contains("\"coins\": 25", Saves.ReadFile(run, "Zalravex.json"));
                // The offline challenge list is empty, not missing.
                Assert.Contains("no_challenges \"No challenges yet!\"", output);
            }
        }

        [Fact]
        public void TelemetryDataPointsReachTheServerStandIn()
        {
            using (HostRun run = new HostRun())
            {
                // One second of running is enough for the login data point to be logged.
                Assert.Contains("[log] Data point login,,0,0,0", run.Run("wait 1"));
            }
        }
    }
}
