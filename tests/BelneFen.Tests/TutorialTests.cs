using System.IO;
using Xunit;

namespace BelneFen.Tests
{
    /// <summary>
    /// The tutorial and its reminders (J28): level 1's script (levels/world_1/level_1.json) walks
    /// a new player through the introduction, Ready, placing a card, harvesting and the first
    /// wave; reminders come when the player waits; once level 1 is won the profile counts the
    /// tutorial as done and it does not come again.
    /// </summary>
    public class TutorialTests
    {
        static void AssertInOrder(string asOutput, params string[] aParts)
        {
            int at = 0;
            foreach (string part in aParts)
            {
                int found = asOutput.IndexOf(part, at, System.StringComparison.Ordinal);
                Assert.True(found >= 0, "Missing, or out of order: " + part + "\n" + asOutput);
                at = found + part.Length;
            }
        }

        [Fact]
        public void J28_TutorialWalksANewPlayerThroughLevelOneAndDoesNotComeBack()
        {
            using (HostRun run = new HostRun())
            {
                // Ready is out of reach while the introduction is up; waiting with coconuts brings
                // the card reminder; a Rambo is refused, so is the Slingshot not yet turned.
                string output = run.Run("wait 1;press play_game;key KC_SPACE;wait 3;press dino_intro_continue;wait 3;"
                    + "press ready;screen;press introduction_continue;wait 2;press ready;wait 10;screen;"
                    + "click 430 654;click 640 654;click 100 40;key KC_SPACE;click 100 40;wait 2;"
                    + "click 30 30;wait 2;click 70 20;wait 40;click 35 40;wait 1.5;"
                    + "click 20 0;click 20 40;click 90 40;click 90 70;wait 6;screen");

                AssertInOrder(output,
                    "Starting scripted tutorial state: welcome",
                    "Starting scripted tutorial state: intro",
                    "No pressable widget ready",
                    "introduction_ui_title \"How to play\"",
                    "Starting scripted tutorial state: ready",
                    "Starting scripted tutorial state: place_card",
                    "text \"You have coconuts: pick a card from your hand.\"",
                    "Sound neg_click",
                    "Data point TowerPlaced,slingshot,101",
                    "Starting scripted tutorial state: harvest",
                    "Starting scripted tutorial state: wave",
                    "Starting Next Dino Wave",
                    "Starting scripted tutorial state: done",
                    "Setting event: UNLOCKED_STORE as done!",
                    "LEVEL 1-1 COMPLETE!");
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "TowerPlaced,slingshot"));
                string save = File.ReadAllText(Path.Combine(run.SaveFolder, "save.json"));
                Assert.Contains("tutorial_done", save);

                // A new start on the same save: level 1 again, with no introduction or steps.
                output = run.Run("wait 1;press play_game;wait 1;press levelbutton-world_1-0;wait 4;"
                    + "press loadout_card_0;press loadout_card_1;press loadout_card_1;press ready;wait 1");

                AssertInOrder(output,
                    "Starting scripted tutorial state: replay",
                    "Starting scripted tutorial state: replay_wave",
                    "Starting Next Dino Wave");
                Assert.DoesNotContain("state: intro", output);
            }
        }
    }
}
