/*
 * Checks the dino store from a seeded save: purchases take coins, an item that costs too much is
 * refused, and buying coins is disabled. A second run on the same save folder checks that the
 * coins and purchases were saved.
 */
using System.Text.Json;
using Xunit;

namespace BelneFen.Tests
{
    /// <summary>J23: the dino store, reached from the title with a PC save that has coins and level 1-1 beaten.</summary>
    public class StoreTests
    {
        [Fact]
        public void BuyingTakesCoinsTooFewIsRefusedAndPurchasesSurviveRestart()
        {
            using (HostRun run = new HostRun())
            {
                Saves.Write(run, Saves.BeatLevelOne, aiCoins: 150);
                // The three buys run in order: mode, card, upgrade. Starting from 150, the first
                // two leave 20 coins, so the upgrade is refused and hand_size never enters the
                // purchases.
                string output = run.Run("wait 1;press start;press dinostore;wait 3;"
                    + "press header_mode:master:expand_from_small;press header_mode:master:buy_button;"
                    + "press header_card:master:expand_from_small;press header_card:master:buy_button;"
                    + "press header_upgrade:master:expand_from_small;press header_upgrade:master:buy_button;"
                    + "press buy_coins;wait 2;screen");

                Assert.Contains("> screen: dinostore_screen", output);
                Assert.Contains("card_name \"Bigger Hand\"", output);
                Assert.Contains("card_name \"Fire Ball\"", output);
                Assert.Contains("dino_coins \"20\"", output);
                Assert.Contains("Shopkeep_Text \"You need more coins for that one.\"", output);
                // Pressing buy_coins only logs an assert line; the coin count stays at 20.
                Assert.Contains("[assert] Purchasing coins disabled!", output);
                JsonElement save = Saves.Read(run);
                Assert.Equal(20, save.GetProperty("coins").GetInt32());
                string purchases = save.GetProperty("storePurchases").GetString();
                Assert.Contains("veggiemode", purchases);
                Assert.Contains("POWER_FireBall", purchases);
                Assert.DoesNotContain("hand_size", purchases);

                // After the restart, the saved 20 coins show again. The bought items read "Sold",
                // and the bought item in use reads "On".
                output = run.Run("wait 1;press start;press dinostore;screen");
                Assert.Contains("dino_coins \"20\"", output);
                Assert.Contains("sold_button \"Sold\"", output);
                Assert.Contains("equipped_button \"On\"", output);
            }
        }

        [Fact]
        public void HandSizeEntryBuysItsNextTier()
        {
            using (HostRun run = new HostRun())
            {
                // With 400 coins the upgrade is affordable. Buying it stores hand_size_1, and the
                // same entry then offers the next tier.
                Saves.Write(run, Saves.BeatLevelOne, aiCoins: 400);
                string output = run.Run("wait 1;press start;press dinostore;wait 3;"
                    + "press header_upgrade:master:expand_from_small;press header_upgrade:master:buy_button;screen");

                Assert.Contains("card_name \"Even Bigger Hand\"", output);
                Assert.Contains("hand_size_1", Saves.Read(run).GetProperty("storePurchases").GetString());
            }
        }
    }
}
