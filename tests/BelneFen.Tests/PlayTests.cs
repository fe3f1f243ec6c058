using System.Text.RegularExpressions;
using Xunit;
using static BelneFen.Tests.Output;

namespace BelneFen.Tests
{
    /// <summary>
    /// Playing level 1 of world 1 from the host's start: dino waves and the HUD's wave count (J11),
    /// coconuts and coins (J12), playing a card onto the grid (J13) and towers attacking (J14).
    /// </summary>
    public class PlayTests
    {
        /// <summary>
        /// A player who has won level 1 and owns every tower card and the Fire Ball; level select
        /// then opens level 1 straight onto its loadout.
        /// </summary>
        static void SaveWithAllCards(HostRun aRun)
        {
            Saves.Write(aRun, Saves.RaptorMet, "[\"tower_rambo\", \"tower_slingshot\", \"tower_mammoth\", \"tower_stomper\", \"tower_snowflake\", \"tower_drummer\", \"tower_teleporter\", \"tower_meteor\", \"tower_snowball\", \"tower_prospector\", \"POWER_FireBall\"]");
        }

        /// <summary>Into level 1 with the three loadout cards given (by card index), Ready, then 2 s.</summary>
        static string StartLevelOne(int aiCard1, int aiCard2, int aiCard3)
        {
            return Commands.FromLevelSelect(0)
                + "press loadout_card_" + aiCard1 + ";press loadout_card_" + aiCard2 + ";press loadout_card_" + aiCard3
                + ";press ready;wait 2;";
        }

        [Fact]
        public void J11_WavesSpawnWalkThePathAndTheHudCountsThem()
        {
            using (HostRun run = new HostRun())
            {
                SaveWithAllCards(run);
                string output = run.Run(StartLevelOne(0, 1, 2) + "screen;wait 9;screen");

                // Wave 1 of 2 (three raptors after a 3 s delay), then wave 2 of 2; the raptors walk
                // from the gate down column 2 and along row 4.
                AssertInOrder(output,
                    "Starting Next Dino Wave",
                    "wave_current \"1\"", "wave_max \"2\"",
                    "Starting Next Dino Wave",
                    "progress_meter \"", "wave_current \"2\"", "wave_max \"2\"",
                    "dinos/raptor at (8.5, 0, 4)", "dinos/raptor at (5.45, 0, 4)", "dinos/raptor at (2.4, 0, 4)");
            }
        }

        [Fact]
        public void J12_CoconutsAndCoinsAreCollectedWithAClickAndCounted()
        {
            using (HostRun run = new HostRun())
            {
                SaveWithAllCards(run);
                // Click the coconut tree at (7, 2): three harvests fly to the bag. Then the
                // prospector (2 coconuts) at (6, 2) digs up a coin, which a click collects.
                string output = run.Run(StartLevelOne(0, 1, 9) + "screen;click 70 20;wait 3;screen;"
                    + "click 692 654;click 60 20;wait 2;click 60 20;wait 3;screen");

                AssertInOrder(output,
                    "money_text \"10\"", "level/coconut_tree at (7, 0, 2)",
                    "Sound harvest_1", "Sound harvest_3", "got resource_arrived",
                    "money_text \"13\"",
                    "TowerPlaced,prospector", "Sound prospector_coin", "Sound coin_collect", "got coin_arrived",
                    "fossil_coins \"1\"", "money_text \"11\"");
                Assert.DoesNotContain("level/coconut_tree at (7, 0, 2)", output.Substring(output.IndexOf("money_text \"13\"")));
            }
        }

        [Fact]
        public void J13_ACardPlacesItsTowerOnAFreeCellAndPaysItsCost()
        {
            using (HostRun run = new HostRun())
            {
                SaveWithAllCards(run);
                // Hand: Rambo (3), Mammoth (5), Fire Ball (4); 10 coconuts. Rambo taken off the
                // grid goes back to the hand; it is refused on the boulder at (4, 1) and on the
                // path at (2, 2), then stands at (4, 3) and shoots arrows; Mammoth is refused over
                // Rambo and stands at (7, 5); 2 coconuts are too few for Fire Ball.
                string output = run.Run(StartLevelOne(0, 2, 10)
                    + "click 482 654;click 1200 300;wait 1;click 482 654;click 40 10;click 20 20;screen;click 40 30;wait 2;"
                    + "click 535 654;click 40 30;click 70 50;wait 2;click 587 654;screen");

                AssertInOrder(output,
                    "Sound click", "Sound click",
                    "money_text \"10\"", "weapons/tower_rambo at (2, 0, 2)",
                    "TowerPlaced,rambo,101,", ",40300",
                    "TowerPlaced,mammoth,101,", ",70500", "of 4 with null",
                    "Sound neg_click",
                    "money_text \"2\"", "card_2",
                    "weapons/tower_rambo at (4, 0, 3)", "weapons/tower_mammoth at (7, 0, 5)");
                Assert.Equal(2, Regex.Matches(output, "TowerPlaced").Count);
            }
        }

        [Fact]
        public void J14_TowersStompAndBeamTheDinos()
        {
            using (HostRun run = new HostRun())
            {
                SaveWithAllCards(run);
                // The Stomper at (3, 1) stomps and shocks the dinos beside it, the Snowflake at
                // (3, 3) turns its turret to a dino beside it and beams it: a slow, then damage.
                string output = run.Run(StartLevelOne(0, 3, 4)
                    + "click 587 654;click 30 10;click 640 654;click 30 30;click 587 654;click 30 50;wait 10;screen");

                AssertInOrder(output,
                    "TowerPlaced,stomper", "TowerPlaced,snowflake", "TowerPlaced,rambo",
                    "of 3 with {\"BelneFen.GameComponents.ShockComponent\"", "Changing anim state from walk to shock",
                    "of 0 with {\"BelneFen.GameComponents.Dinos.SlowComponent\"", "of 1 with null",
                    "Changing anim state from shock to walk", "Sound dino_death", "On Wave destroyed 0");
                Assert.DoesNotContain("Unhandled exception", output);
            }
        }

        [Fact]
        public void J14_TeleporterBesideThePathSendsADinoBackToTheGate()
        {
            using (HostRun run = new HostRun())
            {
                SaveWithAllCards(run);
                // The teleporter needs the path cell below it: over the bottom row (5, 7) that
                // cell is off the grid, so it is refused there; above (5, 4) it stands.
                string output = run.Run(StartLevelOne(0, 6, 7) + "click 587 654;click 50 70;screen;click 50 30;wait 9;screen");

                AssertInOrder(output,
                    "weapons/tower_teleporter at (5, 0, 8)",
                    "TowerPlaced,teleporter,101,", ",50300",
                    "raptor: Changing anim state from walk to teleport",
                    "raptor: Changing anim state from teleport to walk",
                    "weapons/tower_teleporter at (5, 0, 4)");
            }
        }

        [Fact]
        public void J14_ATeleporterFiringAgainStillSendsBackTheDinoItTookBefore()
        {
            using (HostRun run = new HostRun())
            {
                SaveWithAllCards(run);
                // Dinos come back 10 s after they go, longer than the teleporter takes to fire again.
                string output = run.Run(StartLevelOne(0, 6, 7) + "click 587 654;click 50 30;wait 20", "pc",
                    "entities/weapons/tower_teleporter/BelneFen.GameComponents.TeleporterBehavior/allow_dino_to_move_delay=10");

                AssertInOrder(output, "raptor: Changing anim state from walk to teleport", "raptor: Changing anim state from walk to teleport",
                    "raptor: Changing anim state from teleport to walk");
            }
        }
    }
}
