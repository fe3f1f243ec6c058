/*
 * Checks, over several runs of the game host on one save folder, that progress in the save unlocks
 * features and that platform awardments are given once and never again. Each test makes a HostRun,
 * may first seed save.json through Saves.Write, and drives the game with a script of
 * semicolon-separated commands. It then checks the printed output and the files left in the save
 * folder. Later runs in a test start from whatever earlier runs saved, so the order of runs within
 * a test matters.
 */
using System.Text.RegularExpressions;
using Xunit;
using static BelneFen.Tests.Output;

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
                // With no save written yet, the title offers neither the store nor level select.
                string output = run.Run("wait 1;press start;screen");
                Assert.DoesNotContain("dinostore \"Dino Store\"", output);
                Assert.DoesNotContain("levelselect \"Level Select\"", output);

                // The save must be written between runs, so the next run loads level 1-1 as beaten
                // with 150 coins.
                Saves.Write(run, Saves.BeatLevelOne, aiCoins: 150);
                output = run.Run("wait 1;press start;screen;press dinostore;wait 3;"
                    + "press header_mode:master:expand_from_small;press header_mode:master:buy_button");
                Assert.Contains("Setting event: UNLOCKED_STORE as done!", output);
                Assert.Contains("levelselect \"Level Select\"", output);
                Assert.Contains("dinostore \"Dino Store\"", output);
                Assert.Contains("Awardment 1 awarded", output);
                Assert.Contains("Awardment 2 awarded", output);
                string platform = Saves.ReadFile(run, "platform.json");
                // The pattern allows any whitespace between the items, so pretty-printed JSON
                // matches, but only the ids 1 then 2.
                Assert.Matches("\"awardments\": \\[\\s*1,\\s*2\\s*\\]", platform);

                output = run.Run("wait 1;press start;screen;press dinostore;wait 3;"
                    + "press header_clothing:master:expand_from_small;press header_clothing:master:buy_button");
                Assert.Contains("levelselect \"Level Select\"", output);
                // This run buys clothing instead of the mode. No "Awardment" line at all shows
                // that 1 and 2, already in platform.json, are not given again.
                Assert.DoesNotContain("Awardment", output);
                // The Cowboy Hat, put on by its purchase, is worn in the save.
                Assert.Contains("\"active_clothing\": \"outfit_cowboy\"", Saves.Read(run).GetProperty("progress").GetString());
            }
        }

        [Fact]
        public void WinningLevelOneUnlocksOnceAndTheUnlocksSurviveARestart()
        {
            using (HostRun run = new HostRun())
            {
                // The new raptor's card is looked at once, before Ready.
                string output = run.Run(Commands.NewPlayerReady.Replace("press dino", "screen;press dino") + ";" + Commands.WinLevelOne + ";wait 7;screen");
                // Assert.Single fails on zero matches as well as on two, so the card must appear
                // exactly once over the whole run.
                Assert.Single(Regex.Matches(output, "ui_title \"New Dino!\""));
                AssertInOrder(output, "Awardment 1 awarded", "Awardment 4 awarded", "Setting event: UNLOCKED_STORE as done!",
                    "Setting event: UNLOCKED_LEVEL_SELECT as done!", "screen win_results_screen", "complete \"LEVEL 1-1 COMPLETE!\"");
                Assert.Matches("\"awardments\": \\[\\s*1,\\s*4\\s*\\]", Saves.ReadFile(run, "platform.json"));

                // Started again: the title offers the store (with new items) and level select,
                // level 2 is open, level 1 opens on its loadout; no new dino, no awardment again.
                string[] screens = Regex.Split(run.Run("wait 1;press start;screen;press levelselect;wait 1;screen;press levelbutton-world_1-0;wait 4;screen"), "\nscreen ");
                AssertInOrder(screens[1], "levelselect \"Level Select\"", "dinostore \"Dino Store\"", "dinostore_badge \"New!\"");
                Assert.Contains("levelbutton-world_1-1 (hidden: medal_1 medal_2 medal_3 lock)", screens[2]);
                // The trailing newline makes the hidden list end at medal_3, so world_1-2's lock
                // is visible while world_1-1's lock is hidden.
                Assert.Contains("levelbutton-world_1-2 (hidden: medal_1 medal_2 medal_3)\n", screens[2]);
                Assert.Contains("loadout_card_1_name \"Slingshot\"", screens[3]);
                Assert.DoesNotContain("New Dino!", screens[3]);
                Assert.DoesNotContain("Awardment", string.Concat(screens));
            }
        }


        [Fact]
        public void NewDinoShowsOnceAndACardBoughtFromTheLoadoutIsDealt()
        {
            using (HostRun run = new HostRun())
            {
                // The saved purchases already hold two cards, so the Fire Ball bought here is a
                // third.
                Saves.Write(run, Saves.IntroPlayed, Saves.TwoCards, 150);
                string output = run.Run(Commands.ReachLoadout + "screen;press dino_intro_continue;wait 2;press dinostore;wait 3;"
                    + "press header_card:master:expand_from_small;press header_card:master:buy_button;press done_button;wait 1;screen");
                Assert.Contains("ui_title \"New Dino!\"", output);
                Assert.Contains("> screen: store_to_game", output);
                Assert.Contains("loadout_card_10_name \"Fire Ball\"", output);
                // Coins fall from the saved 150 to 70, so this purchase cost 80.
                Assert.Contains("fossil_coins \"70\"", output);

                // Same save again: the loadout now leads straight to the game screen with no intro
                // card, and the bought card is still dealt.
                output = run.Run(Commands.ReachLoadout + "screen");
                Assert.Contains("> screen: game", output);
                Assert.DoesNotContain("New Dino!", output);
                Assert.Contains("loadout_card_10_name \"Fire Ball\"", output);
            }
        }
    }
}
