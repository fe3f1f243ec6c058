/*
 * Starts the host from a save with the intro played and two cards owned. It presses through to the
 * loadout, opens the second card's info and then the raptor's info, and checks each panel's title,
 * name and description.
 */
using Xunit;

namespace BelneFen.Tests
{
    /// <summary>J30: the loadout's info button and dino head open a card's and a dino's data from config.</summary>
    public class InfoTests
    {
        [Fact]
        public void CardAndDinoInfoShowTheirConfig()
        {
            using (HostRun run = new HostRun())
            {
                Saves.Write(run, Saves.IntroPlayed, Saves.TwoCards);
                string output = run.Run(Commands.ReachLoadout + "press dino_intro_continue;wait 2;"
                    + "press infobutton_1;wait 1;screen;press card_intro_continue;wait 2;press dinohead_raptor;wait 1;screen");

                // These checks search the whole output rather than one split screen, so they don't
                // tie a text to the screen that printed it.
                Assert.Contains("ui_title \"Card Info\"", output);
                Assert.Contains("card_name \"Slingshot\"", output);
                Assert.Contains("card_description \"Flings rocks down a straight line.\"", output);
                Assert.Contains("ui_title \"Dino Info\"", output);
                Assert.Contains("dino_intro_name \"Raptor\"", output);
                Assert.Contains("dino_intro_description \"Quick, hungry and not very tough.\"", output);
            }
        }
    }
}
