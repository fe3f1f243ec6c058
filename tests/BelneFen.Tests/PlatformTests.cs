using Xunit;

namespace BelneFen.Tests
{
    /// <summary>J3: each platform variant starts and runs its login path against the server stand-in (data/server.json).</summary>
    public class PlatformTests
    {
        [Fact]
        public void EachPlatformStartsLogsInAsItsCodeDoesAndReadsThePlayersData()
        {
            foreach (string platform in new[] { "void", "pc", "steam", "ios", "nacl" })
            {
                using (HostRun run = new HostRun())
                {
                    string output = run.Run("wait 1;press start;screen;save", platform);
                    string save = Saves.ReadFile(run, "Zalravex.json");
                    Assert.Contains("play_game \"Play\"", output);
                    // iOS keeps everything local and never signs in.
                    Assert.Equal(platform != "ios", output.Contains("[log] Login Succeeded!"));
                    Assert.Equal(platform != "ios", output.Contains("challenges_badge \"New!\""));
                    // The Steam reply and the NaCl saved data carry the mail count; NaCl shows Updates for Exit.
                    Assert.Equal(platform == "steam" || platform == "nacl", output.Contains("inbox_badge \"New!\""));
                    Assert.Equal(platform == "steam", save.Contains("challenge_played_by_3"));
                    Assert.Equal(platform == "nacl", output.Contains("Updating name from  to player"));
                    Assert.Equal(platform == "nacl", output.Contains("updates \"Updates\"") && !output.Contains("exit \"Exit\""));
                }
            }
        }
    }
}
