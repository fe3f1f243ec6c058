using System.Text.RegularExpressions;
using Xunit;
using static BelneFen.Tests.Output;

namespace BelneFen.Tests
{
    /// <summary>
    /// J24, J25, J27: challenges, codes and the inbox, played through the host against the seeded
    /// server stand-in (data/server.json: "ann" and "bob" challenged the player, "cy" made
    /// challenge 3, code DAA66D13; one mail pays 10 coins).
    /// </summary>
    public class ChallengeTests
    {
        // The tutorial is not done, so the title warns first; "yes" goes on to the challenges.
        const string ToChallenges = "wait 1;press start;press challenges;press popup_widget:yes;wait 1;";

        [Fact]
        public void TheFetchedChallengesAreListedAndAcceptingOneStartsItsLevel()
        {
            using (HostRun run = new HostRun())
            {
                string output = run.Run(ToChallenges + "screen;press challenge_widget1;save");
                Assert.Matches("challenge_widget0\\s+name_text \"bob\"\\s+level_text \"Level 1-1\"", output);
                Assert.Matches("challenge_widget1\\s+name_text \"ann\"\\s+level_text \"Level 1-2\"", output);
                // ann's loadout holds three cards.
                Assert.Contains("challenge_widget1_card_hand2", output);
                Assert.DoesNotContain("challenge_widget1_card_hand3", output);
                Assert.Contains("GotoScreen loading_game_screen", output);
                Assert.Contains("\"current_level\": \"level_2\"", Saves.ReadFile(run, "Zalravex.json"));
            }
        }

        [Fact]
        public void AWonChallengeIsPlayedWithItsCardsAndPaysItsReward()
        {
            using (HostRun run = new HostRun())
            {
                // bob's challenge: level 1 with two Rambos and a Slingshot (a new player's own
                // level 1 deals ten Rambos); the second and third cards are set, then the level won.
                string output = run.Run(ToChallenges + "press challenge_widget0;wait 4;press dino_intro_continue;wait 3;press ready;wait 1;"
                    + "click 482 654;click 40 30;click 640 654;click 30 10;" + Commands.WinLevelOne + ";wait 7;screen");

                AssertInOrder(output, "Starting the level! world: world_1 level: level_1", "TowerPlaced,rambo", "TowerPlaced,slingshot",
                    "Data point Level Complete,2,", "Game data server: completeChallenge_request -> {\"response\":10");
                AssertInOrder(output, "screen win_results_screen", "back_to_challenges \"Challenges\"", "name_text \"bob\"");
                // The chest's 5 coins and the reward's 10 are in the platform save.
                Assert.Equal(15, Saves.Read(run).GetProperty("coins").GetInt32());
            }
        }

        [Fact]
        public void AChallengeCodeIsCheckedByTheServer()
        {
            using (HostRun run = new HostRun())
            {
                string output = run.Run(ToChallenges + "press entercode_button;key KC_RETURN;screen;"
                    + "key KC_A;key KC_B;key KC_C;key KC_RETURN;screen;key KC_BACK;key KC_BACK;key KC_BACK;"
                    + "key KC_D;key KC_A;key KC_A;key KC_6;key KC_6;key KC_D;key KC_1;key KC_3;press okay;screen;"
                    + "press okay_done;wait 1;screen");
                string[] screens = Regex.Split(output, "\nscreen ");
                // An empty code is not sent, an unknown one is refused, a known one is added to the list.
                Assert.Contains("status \"Enter Challenge Code:\"", screens[1]);
                Assert.Contains("status \"Could not find challenge!\"", screens[2]);
                Assert.Contains("status \"Success!\"", screens[3]);
                Assert.StartsWith("challenges_screen", screens[4]);
                Assert.Matches("challenge_widget0\\s+name_text \"cy\"", screens[4]);
            }
        }

        [Fact]
        public void TheInboxCollectsAMailsCoinsOnce()
        {
            using (HostRun run = new HostRun())
            {
                string output = run.Run("wait 1;press start;press inbox;screen;press action_button0;press action_button0;screen;save");
                string[] screens = Regex.Split(output, "\nscreen ");
                Assert.Contains("text0 \"ann beat your challenge!\"", screens[1]);
                Assert.Contains("action_button0 \"Collect Reward!\"", screens[1]);
                Assert.Contains("completed_widget0 \"Done!\"", screens[2]);
                Assert.Contains("\"coins\": 10,", Saves.ReadFile(run, "Zalravex.json"));
            }
        }
    }
}
