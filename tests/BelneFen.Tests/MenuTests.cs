/*
 * Drives the game host with semicolon-separated command scripts and checks its log and screen
 * dumps for the title, the menu, options, credits, save loading and the jump and viewer screens.
 * Each test opens a HostRun, sometimes seeds its save folder through Saves, then calls Run. The
 * output is split on "\nscreen " to get one piece per screen dump. Several tests call Run more
 * than once on one HostRun, so later runs find the save and option files that earlier runs left in
 * run.SaveFolder.
 */
using System.IO;
using Xunit;
using static BelneFen.Tests.Output;

namespace BelneFen.Tests
{
    /// <summary>The start and the menu screens (J1, J2, J4, J22, J29, J33), through the host.</summary>
    public class MenuTests
    {
        [Fact]
        public void BootEntersTheTitleLoggedIn()
        {
            using (HostRun run = new HostRun())
            {
                string output = run.Run("wait 1;screen;press start;screen");
                // screens[0] is the log before the first dump, screens[1] is the title after one
                // second, and screens[2] is what Start brings up.
                string[] screens = output.Split("\nscreen ");

                Assert.Contains("[log] GotoScreen title_screen", output);
                Assert.Contains("[log] Creating a fresh save profile.", output);
                Assert.Contains("[log] Login Succeeded!", output);
                // Logged in, the title shows Start; Start brings up the menu.
                Assert.Contains("    start \"Start\"", screens[1]);
                Assert.DoesNotContain("play_game", screens[1]);
                Assert.Contains("    play_game \"Play\"", screens[2]);
                Assert.True(File.Exists(Path.Combine(run.SaveFolder, "save.json")));
            }
        }

        [Fact]
        public void TitleButtonsGoWhereTheTitleSendsThem()
        {
            using (HostRun run = new HostRun())
            {
                // play_game is pressed before Start, and the second challenges press follows the
                // credits and its back button.
                string output = run.Run("press play_game;wait 1;press start;press facebook;press twitter;press options;key KC_ESCAPE;"
                    + "press challenges;press no;press credits;press back_button;wait 1;press challenges;press yes");

                // Before Start the title offers only Start, so the host reports the Play button as
                // not pressable.
                Assert.Contains("No pressable widget play_game", output);
                Assert.Contains("[log] Open link https://www.facebook.com/ExampleStudio", output);
                Assert.Contains("[log] Open link https://twitter.com/ExampleStudio", output);
                Assert.Contains("> screen: title_screen+options_panel", output);
                // This is a fresh Run on the same host, still with no level beaten, so Challenges
                // first asks about the tutorial.
                Assert.Contains("    popup_widget \"Finish the tutorial first?", run.Run("wait 1;press start;press challenges;screen"));
                Assert.Contains("> screen: credits_screen", output);
                Assert.Contains("GotoScreen loading_challenges_screen", output);

                // Once level 1 is beaten with 5 coins, each menu button is checked in its own Run,
                // and each Run needs the wait and Start to reach the menu again.
                Saves.Write(run, Saves.BeatLevelOne, aiCoins: 5);
                Assert.Contains("GotoScreen loading_levelselect_from_title", run.Run("wait 1;press start;press play_game"));
                Assert.Contains("GotoScreen loading_levelselect\n", run.Run("wait 1;press start;press levelselect"));
                Assert.Contains("GotoScreen loading_dinostore", run.Run("wait 1;press start;press dinostore"));
                Assert.Contains("GotoScreen loading_challenges_screen", run.Run("wait 1;press start;press challenges"));
                Assert.Contains("GotoScreen inbox_screen", run.Run("wait 1;press start;press inbox"));
                // Exit ends the script: the output closes on the exit command, and the screen
                // command after it gives no title dump.
                string exit = run.Run("wait 1;press start;press exit;screen");
                Assert.Contains("[log] Exit game", exit);
                Assert.EndsWith("> exit\n", exit);
                Assert.DoesNotContain("screen title_screen", exit);
            }
        }

        [Fact]
        public void ASaveCutShortStartsAFreshProfile()
        {
            using (HostRun run = new HostRun())
            {
                // The save is cut off inside a string, so it is not valid JSON, and the host
                // starts a fresh profile instead.
                Saves.WriteFile(run, "save.json", "{\"dlc\": [], \"progress\": \"{\\\"save_ver");
                string output = run.Run("wait 1;press start;screen");

                Assert.Contains("[log] Creating a fresh save profile.", output);
                Assert.Contains("    play_game \"Play\"", output);
            }
        }

        [Fact]
        public void SavedGameStateComesBackAfterTheProfile()
        {
            using (HostRun run = new HostRun())
            {
                Saves.Write(run, Saves.BeatLevelOne, aiCoins: 5);
                // The save command writes the game state file next to save.json, so its current
                // level can be read back.
                string first = run.Run("wait 1;save");
                string saved = Saves.ReadFile(run, "Zalravex.json");
                Assert.Contains("[trace] Reading Save Data", first);
                Assert.Contains("\"current_level\": \"level_2\"", saved);

                // Started on a screen before the title, only the saved game state is read.
                File.Delete(Path.Combine(run.SaveFolder, "save.json"));
                string second = run.Run("save", "pc", "first_screen=jump_screen");
                string again = Saves.ReadFile(run, "Zalravex.json");
                Assert.Contains("[log] Game state loaded", second);
                Assert.Contains("\"current_level\": \"level_2\"", again);
                Assert.Contains("\"coins\": 5", again);
            }
        }

        [Fact]
        public void OptionsAreKeptAcrossARestart()
        {
            using (HostRun run = new HostRun())
            {
                // apply_res is pressed once before any change and once after scroll_rt and
                // fullscreen, so only the second press is applied.
                string output = run.Run("wait 1;press start;press options;press apply_res;press toggle_music;press scroll_rt;press fullscreen;"
                    + "press apply_res;click 690 220;screen;key KC_ESCAPE");

                // The first apply_res is refused, and the second applies 1600x900 in full screen.
                Assert.Contains("No pressable widget apply_res", output);
                Assert.Contains("[log] Resolution 1600x900 full screen", output);
                Assert.Contains("    music_slider 25%", output);
                Assert.Contains("> screen: title_screen\n", output);

                // A new Run reads back what the escaped options left behind: music toggled off
                // gives the music bus 0, and full screen and the resolution stay as set.
                string restart = run.Run("wait 1;press start;press options;screen");
                Assert.Contains("[trace] Sound bus music_bus 0 = 0", restart);
                Assert.Contains("    toggle_music \"Music\" (hidden: placement_node)", restart);
                Assert.Contains("    fullscreen \"Full screen\"\n", restart);
                Assert.Contains("    resolution \"1600 x 900\"", restart);
            }
        }

        [Fact]
        public void CreditsScrollAndGoBack()
        {
            using (HostRun run = new HostRun())
            {
                // The second visit to credits is clicked on its scroll bar at once, then given 11
                // seconds, longer than the 10 that took the first scroll to the end.
                string output = run.Run("wait 1;press start;press credits;wait 1;screen;wait 10;screen;press link_http://www.game.example;press back_button;"
                    + "wait 1;press credits;click 1220 360;wait 11;screen");

                // After one second the scroll bar stands at 15%, and ten seconds later at 100%.
                AssertInOrder(output, "    scroll_bar 15%", "    scroll_bar 100%");
                Assert.Contains("    credit_line_ 1 \"Game design and programming\"", output);
                Assert.Contains("[log] Open link http://www.game.example", output);
                Assert.Contains("> screen: title_screen", output);
                // A click on the bar stops the scroll where it lands.
                Assert.Contains("    scroll_bar 50%", output);
            }
        }

        [Fact]
        public void JumpAndViewerScreensDoWhatTheirPanelsDo()
        {
            using (HostRun run = new HostRun())
            {
                // The extra arguments start the host on jump_screen instead of the title, and its
                // title button leads through the title's loading screen.
                string jump = run.Run("press title;wait 1", "pc", "first_screen=jump_screen");
                Assert.Contains("[log] GotoScreen loading_title_screen", jump);
                Assert.Contains("> screen: title_screen", jump);

                // On jump_screen, exit does not close the game: it opens game_retention_panel, and
                // that panel leaves the game button unpressable.
                string closed = run.Run("press exit;screen;press game", "pc", "first_screen=jump_screen");
                Assert.Contains("screen jump_screen\n  panel game_retention_panel\n", closed);
                Assert.Contains("No pressable widget game", closed);

                // The viewer screen creates its model entity as soon as it opens, before any
                // command but the dump.
                string viewer = run.Run("screen", "pc", "first_screen=viewer_screen");
                Assert.Contains("[trace] viewer_panel created entity 1 entities/viewer/model", viewer);
            }
        }
    }
}
