using Xunit;
using static BelneFen.Tests.Output;

namespace BelneFen.Tests
{
    /// <summary>
    /// From the title into a level: cutscene (J6), level loading (J7), level select (J8), the
    /// level built from its data (J9) and the pregame loadout up to Ready (J10).
    /// </summary>
    public class LevelFlowTests
    {
        /// <summary>
        /// The profile a player has after winning level 1 of world 1 (level 2 open, level 3 still
        /// locked, the intro seen, the raptor met once) and buying two more cards in the store.
        /// </summary>
        static void SaveAfterLevelOne(HostRun aRun)
        {
            Saves.Write(aRun, Saves.RaptorMet, "[\"tower_rambo\", \"tower_slingshot\", \"tower_mammoth\", \"POWER_FireBall\"]");
        }

        [Fact]
        public void J6_IntroCutscenePlaysThenEndsIntoTheLevel()
        {
            using (HostRun run = new HostRun())
            {
                string output = run.Run("wait 1;press start;press play_game;wait 3;screen;wait 4;screen");

                AssertInOrder(output,
                    "> screen: cinematic_screen_intro",
                    "screen cinematic_screen_intro\n  panel cutscene_intro",
                    "Setting event: HAS_PLAYED_INTRO_ANIM as done!",
                    "GotoScreen loading_game_screen",
                    "screen game");
            }
        }

        [Fact]
        public void J7_LoadingPanelPlaysItsMusicAndHandsOnToTheGame()
        {
            using (HostRun run = new HostRun())
            {
                // A key skips the cutscene on to the level's loading screen.
                string output = run.Run("wait 1;press start;press play_game;key KC_SPACE;screen");

                AssertInOrder(output,
                    "GotoScreen loading_game_screen",
                    "Enter Panel: level_loading_panel",
                    "Sound loading_music playing",
                    "GotoScreen game",
                    "Exit Panel: level_loading_panel",
                    "screen game\n  panel game\n  panel hud");
            }
        }

        [Fact]
        public void J8_LevelSelectRefusesALockedLevelAndStartsAnOpenOne()
        {
            using (HostRun run = new HostRun())
            {
                SaveAfterLevelOne(run);
                // Level 3 is locked: pressing it or clicking on it does nothing.
                string output = run.Run("wait 1;press start;press levelselect;wait 1;press levelbutton-world_1-2;click 840 260;screen;"
                    + "press levelbutton-world_1-1;wait 1;screen");

                AssertInOrder(output,
                    "GotoScreen levelselect",
                    "No pressable widget levelbutton-world_1-2",
                    "screen levelselect",
                    "levelbutton-world_1_LEVELNUM \"World 1 - Level 3\"",
                    "GotoScreen loading_game_screen",
                    "title \"Level 1-2\"");
            }
        }

        [Fact]
        public void J9_LevelIsBuiltFromItsData()
        {
            using (HostRun run = new HostRun())
            {
                string output = run.Run("wait 1;press start;press play_game;key KC_SPACE;screen");

                // Path from (2, 0) down, across and down to the BBQ at (9, 7); gate off the grid
                // above the path's start; boulders, avatar spawn and two mines before the BBQ.
                AssertInOrder(output,
                    "entity 1 levels/world_1/level_1/level_entity at (5.5, 0, 3.5)",
                    "level/path_node at (2, 0, 0)",
                    "level/path_turn at (2, 0, 4)",
                    "level/path_turn at (9, 0, 4)",
                    "level/path_end at (9, 0, 7)",
                    "level/boulder at (4, 0, 1)",
                    "level/boulder at (11, 0, 2)",
                    "level/_dino_gate_template at (2, 0, -1)",
                    "level/bbq at (9, 0, 7)",
                    "avatar/avatar at (5, 0, 6)",
                    "level/mine at (9, 0, 6)",
                    "level/mine at (9, 0, 5)");
                Assert.DoesNotContain("Couldn't place", output);
                Assert.Contains("hand_count \"10/10\"", output);
            }
        }

        [Fact]
        public void J10_LoadoutFillsTheHandAndReadyStartsTheFirstWave()
        {
            using (HostRun run = new HostRun())
            {
                SaveAfterLevelOne(run);
                string output = run.Run(Commands.FromLevelSelect(1)
                    + "press ready;press loadout_card_0;press loadout_card_0;press loadout_card_1;wait 1;screen;"
                    + "click 483 652;screen;press loadout_card_10;press ready;wait 4;click 30 60;wait 3;screen");

                AssertInOrder(output,
                    "hand_count \"3/10\"",
                    "text \"Need 3 cards!\"",
                    "hand_count \"2/10\"",
                    "Starting the level! world: world_1 level: level_2",
                    "Starting Next Dino Wave",
                    "money_text \"8\"",
                    "avatar/avatar at (3, 0, 6)",
                    "dinos/raptor at");
            }
        }
    }
}
