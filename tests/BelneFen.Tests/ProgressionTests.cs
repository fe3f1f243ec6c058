using System.IO;
using Xunit;

namespace BelneFen.Tests
{
    /// <summary>J5: progress read from the save unlocks features; awardments go through the platform once and are kept.</summary>
    public class ProgressionTests
    {
        [Fact]
        public void BeatenLevelUnlocksFeaturesAndAwardmentsAreGivenOnceAcrossRestarts()
        {
            using (HostRun run = new HostRun())
            {
                string output = run.Run("wait 1;screen");
                Assert.DoesNotContain("dinostore \"Dino Store\"", output);
                Assert.DoesNotContain("levelselect \"Level Select\"", output);

                StoreTests.WriteSave(run, 150, StoreTests.BeatLevelOne);
                output = run.Run("wait 1;screen;press dinostore;wait 3;"
                    + "press header_mode:master:expand_from_small;press header_mode:master:buy_button");
                Assert.Contains("Setting event: UNLOCKED_STORE as done!", output);
                Assert.Contains("levelselect \"Level Select\"", output);
                Assert.Contains("dinostore \"Dino Store\"", output);
                Assert.Contains("Awardment 1 awarded", output);
                Assert.Contains("Awardment 2 awarded", output);
                string platform = File.ReadAllText(Path.Combine(run.SaveFolder, "platform.json"));
                Assert.Matches("\"awardments\": \\[\\s*1,\\s*2\\s*\\]", platform);

                output = run.Run("wait 1;screen;press dinostore;wait 3;"
                    + "press header_clothing:master:expand_from_small;press header_clothing:master:buy_button");
                Assert.Contains("levelselect \"Level Select\"", output);
                Assert.DoesNotContain("Awardment", output);
            }
        }
    }
}
