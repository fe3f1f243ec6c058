using System.Text.RegularExpressions;
using Xunit;
using static BelneFen.Tests.Output;

namespace BelneFen.Tests
{
    /// <summary>
    /// What the player sees and hears in a level: the HUD and messages (J20), pause (J21), sound
    /// and music (J32).
    /// </summary>
    public class HudTests
    {
        /// <summary>A player who has won level 1 (dinos now drop coins) and bought the fire ball.</summary>
        static void SaveAfterWinningLevelOne(HostRun aRun)
        {
            Saves.Write(aRun, Saves.WonLevelOne, Saves.TwoCardsAndFireBall);
        }

        /// <summary>Level 1 again from level select, with two cards, then three, in the hand.</summary>
        static readonly string ReplayLevelOne = Commands.FromLevelSelect(0) + "press loadout_card_0;press loadout_card_1;"
            + "press ready;screen;press loadout_card_0;press ready";

        [Fact]
        public void J20_TheHudShowsCoconutsCoinsAndMessages()
        {
            using (HostRun run = new HostRun())
            {
                SaveAfterWinningLevelOne(run);
                // The last raptor of the first wave drops the wave's three coins; a sweep along
                // the path picks them up.
                string[] screens = Regex.Split(run.Run(ReplayLevelOne + ";screen;" + Commands.DefendFromTheTurn.Replace("wait 40", "wait 14")
                    + ";screen;" + Commands.SweepThePath + ";wait 4;screen"), "\nscreen ");

                Assert.Contains("text \"Need 3 cards!\"", screens[1]);
                Assert.Contains("hand_count \"2/10\"", screens[1]);
                AssertInOrder(screens[2], "wave_current \"1\"", "wave_max \"2\"", "fossil_coins \"0\"", "pause_button \"Pause\"",
                    "steak_meter (hidden: Dynamite01 Dynamite02 BBQ)", "money_text \"10\"");
                Assert.Contains("wave_current \"2\"", screens[3]);
                Assert.Equal(3, Regex.Matches(screens[3], "level/_coin_template at").Count);
                Assert.Contains("fossil_coins \"0\"", screens[3]);
                Assert.Contains("fossil_coins \"3\"", screens[4]);
                Assert.DoesNotContain("_coin_template", screens[4]);
            }
        }

        [Fact]
        public void J21_PauseStopsTheLevelAndQuitReturnsToLevelSelect()
        {
            using (HostRun run = new HostRun())
            {
                SaveAfterWinningLevelOne(run);
                // Escape does nothing before the level has started.
                string output = run.Run(Commands.FromLevelSelect(0) + "key KC_ESCAPE;"
                    + "press loadout_card_0;press loadout_card_0;press loadout_card_1;press ready;wait 6;press pause_button;screen;wait 3;screen;"
                    + "press resume;wait 1;screen;key KC_ESCAPE;press quit;screen;press no;press quit;press yes;wait 1;screen");
                string[] screens = Regex.Split(output, "\nscreen ");

                // The pause button, then Escape: twice, not three times.
                Assert.Equal(2, Regex.Matches(output, "GotoScreen pause_screen").Count);
                AssertInOrder(screens[1], "pause_screen", "panel pause_panel", "level_name \"Level 1-1 Paused\"", "resume \"Resume\"");
                Assert.Matches(@"sounds .*ambience_world_1 \(paused\)", screens[1]);
                Assert.Matches(@"sounds .*jungle_loop \(paused\)", screens[1]);
                string raptor = Regex.Match(screens[1], @"dinos/raptor at \([^)]*\)").Value;
                Assert.NotEqual("", raptor);
                Assert.Contains(raptor, screens[2]);
                Assert.StartsWith("game", screens[3]);
                Assert.DoesNotContain(raptor, screens[3]);
                Assert.DoesNotContain("(paused)", screens[3]);
                Assert.Contains("popup_widget \"Quit this level?\"", screens[4]);
                AssertInOrder(screens[4], "Sound close_popup", "GotoScreen loading_levelselect", "GotoScreen levelselect");
                Assert.StartsWith("levelselect", screens[5]);
            }
        }

        [Fact]
        public void J32_MusicAndCuesFollowTheLevel()
        {
            using (HostRun run = new HostRun())
            {
                // The intro cutscene ends by itself; its music stops and the level's starts.
                string output = run.Run("wait 1;press start;press play_game;wait 7;screen;wait 3;press dino_intro_continue;wait 3;press introduction_continue;wait 2;press ready;wait 6;screen;"
                    + Commands.DefendFromTheTurn + ";" + Commands.ClickAlongThePath + ";screen;wait 1.5;screen");
                string[] screens = Regex.Split(output, "\nscreen ");

                Assert.Matches(@"sounds .*ambience_world_1", screens[1]);
                Assert.Matches(@"sounds .*jungle_loop_intro", screens[1]);
                Assert.DoesNotContain("intro_music", screens[1].Substring(screens[1].IndexOf("  sounds")));
                // Ready: the loop moves on from its intro at the next phrase.
                Assert.Matches(@"sounds .*jungle_loop(,|\n)", screens[2]);
                AssertInOrder(output, "Sound raptor_spawn", "Sound raptor_death");
                // The chest creaks while it opens; its win music replaces the level loop.
                Assert.Matches(@"sounds .*level_win_loop.*treasure_creak", screens[3]);
                Assert.DoesNotContain("treasure_creak", screens[4].Substring(screens[4].IndexOf("  sounds")));
                Assert.DoesNotMatch(@"sounds .*jungle_loop", screens[4]);
            }
        }
    }
}
