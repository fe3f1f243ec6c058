using Xunit;
using static BelneFen.Tests.Output;

namespace BelneFen.Tests
{
    /// <summary>
    /// The tutorial and its reminders (J28): level 1's script (levels/world_1/level_1.json) walks
    /// a new player through the introduction, Ready, placing a card, the first wave and
    /// harvesting; reminders come when the player waits; once level 1 is won the profile counts the
    /// tutorial as done and it does not come again.
    /// </summary>
    public class TutorialTests
    {
        [Fact]
        public void J28_TutorialWalksANewPlayerThroughLevelOneAndDoesNotComeBack()
        {
            using (HostRun run = new HostRun())
            {
                // Ready is out of reach while the introduction is up; waiting with coconuts brings
                // the card reminder; the card is refused off the glowing square; the tree is
                // harvested once the first wave is beaten; then the level is won. From Ready on,
                // the wave counter shows a head for the wave's raptors.
                string output = run.Run("wait 1;press start;press play_game;key KC_SPACE;wait 3;press dino_intro_continue;wait 3;"
                    + "press ready;screen;press introduction_continue;wait 2;press ready;wait 10;screen;"
                    + "click 430 654;click 50 30;click 40 30;click 30 30;wait 6;click 70 20;wait 20;"
                    + Commands.ClickAlongThePath + ";wait 1.5;" + Commands.SweepThePath + ";wait 6;screen");

                AssertInOrder(output,
                    "Starting scripted tutorial state: welcome",
                    "Starting scripted tutorial state: intro",
                    "No pressable widget ready",
                    "introduction_ui_title \"How to play\"",
                    "Starting scripted tutorial state: ready",
                    "Starting scripted tutorial state: place_card",
                    "    wave_head_0\n",
                    "text \"You have coconuts: pick a card from your hand.\"",
                    "Data point TowerPlaced,rambo,101,157,40300",
                    "Starting scripted tutorial state: wave",
                    "On Wave destroyed 0",
                    "Starting scripted tutorial state: harvest",
                    "Starting scripted tutorial state: done",
                    "Setting event: UNLOCKED_STORE as done!",
                    "LEVEL 1-1 COMPLETE!");
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "TowerPlaced"));
                Assert.Contains("tutorial_done", Saves.ReadFile(run, "save.json"));

                // A new start on the same save: the title no longer warns about the tutorial, and
                // level 1 again runs no script.
                output = run.Run("wait 1;press start;press challenges;screen");
                Assert.DoesNotContain("Finish the tutorial first?", output);
                output = run.Run("wait 1;press start;press play_game;wait 1;press levelbutton-world_1-0;wait 4;"
                    + "press loadout_card_0;press loadout_card_1;press loadout_card_1;press ready;wait 1");
                Assert.Contains("Starting Next Dino Wave", output);
                Assert.DoesNotContain("tutorial state", output);
            }
        }
    }
}
