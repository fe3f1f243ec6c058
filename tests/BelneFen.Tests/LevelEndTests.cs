using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using static BelneFen.Tests.Output;

namespace BelneFen.Tests
{
    /// <summary>
    /// Playing level 1 of world 1 to its end: the avatar (J15), damage, death and drops (J16),
    /// steaks, mines and the BBQ (J17), losing and retrying (J18), the results (J19).
    /// </summary>
    public class LevelEndTests
    {
        /// <summary>The save's progress, a JSON text of its own.</summary>
        internal static JsonElement SavedProgress(HostRun aRun, out int aiCoins)
        {
            JsonElement save = Saves.Read(aRun);
            aiCoins = save.GetProperty("coins").GetInt32();
            return JsonDocument.Parse(save.GetProperty("progress").GetString()).RootElement;
        }

        [Fact]
        public void J15_TheAvatarAttacksTheDinoItIsSentAt()
        {
            using (HostRun run = new HostRun())
            {
                // A boulder's cell is refused; then a click on the first raptor, still walking
                // down the path's first stretch.
                string[] screens = Regex.Split(run.Run(Commands.NewPlayerReady + ";wait 5;click 40 10;screen;click 20 15;wait 3;screen"), "\nscreen ");

                Assert.Contains("avatar/avatar at (5, 0, 6)", screens[1]);
                string raptor = Regex.Match(screens[1], @"entity (\d+) dinos/raptor at \(2, 0, 1\.5").Groups[1].Value;
                Assert.NotEqual("", raptor);
                AssertInOrder(screens[1] + screens[2], "Change focus from null to " + raptor, "Sound basic_fire", "Dino damage to #" + raptor + " of 5");
                Assert.DoesNotContain("avatar/avatar at (5, 0, 6)", screens[2]);
            }
        }

        [Fact]
        public void J16_RocksKillRaptorsAndTheLastLeavesATreasureChestOfCoins()
        {
            using (HostRun run = new HostRun())
            {
                string output = run.Run(Commands.NewPlayerReady + ";" + Commands.DefendFromTheTurn + ";screen;" + Commands.ClickAlongThePath + ";wait 1.5;screen;"
                    + Commands.SweepThePath + ";wait 1;screen");
                string[] screens = Regex.Split(output, "\nscreen ");

                // Raptors have 10 health and a rock does 5: two hits each, seven raptors.
                Assert.Equal(7, Regex.Matches(output, @"Sound dino_death playing").Count);
                Assert.True(Regex.Matches(output, @"Dino damage to #\d+ of 5").Count >= 14);
                Assert.Contains("On Wave destroyed 1", screens[0]);
                Assert.Matches(@"entity \d+ level/treasure at", screens[1]);
                Assert.DoesNotContain("dinos/raptor", screens[1]);
                // Opened: it creaks and pays out the level's five treasure coins.
                Assert.Contains("Sound treasure_creak", screens[1] + screens[2]);
                Assert.Equal(5, Regex.Matches(screens[2], @"level/treasure_coin at").Count);
                Assert.DoesNotContain("treasure_coin", screens[3]);
            }
        }

        [Fact]
        public void J16_AGopherWithAJackhammerBreaksARockForItsLoot()
        {
            using (HostRun run = new HostRun())
            {
                // Level 2 has a breakable rock beside the gopher; the store's jackhammer lets it dig.
                Saves.Write(run, Saves.WonLevelOne, "[\"tower_rambo\", \"tower_slingshot\", \"POWER_FireBall\", \"jackhammer\"]");
                // A click on the rock before Ready does nothing.
                string[] screens = Regex.Split(run.Run(Commands.FromLevelSelect(1) + "click 70 40;press loadout_card_0;"
                    + "press loadout_card_0;press loadout_card_1;press ready;wait 1;screen;click 70 40;wait 4;screen;click 70 30;click 70 50;wait 4;screen"), "\nscreen ");

                AssertInOrder(screens[1], "level/breakable_rock at (7, 0, 4)", "avatar/avatar at (7, 0, 5)",
                    "Sound rock_breaking_loop", "Sound rock_break", "Sound coin_land");
                Assert.DoesNotContain("breakable_rock", screens[2]);
                Assert.Contains("entities/level/_coin_template at (7, 0, 4)", screens[2]);
                Assert.Contains("fossil_coins \"1\"", screens[3]);
            }
        }

        [Fact]
        public void J16_AFirstWinsTreasureHoldsTheLevelsCard()
        {
            using (HostRun run = new HostRun())
            {
                Saves.Write(run, Saves.WonLevelOne, Saves.TwoCards);
                // Level 2 defended from the corner of its second and third stretches; its chest
                // is opened by a click along the path.
                string path = "click 10 0;click 10 10;click 10 20;click 10 30;click 10 40;click 10 50;click 20 50;click 30 50;click 40 50;click 50 50;"
                    + "click 50 40;click 50 30;click 50 20;click 60 20;click 70 20;click 80 20;click 90 20;click 100 20;click 100 30;click 100 40;"
                    + "click 100 50;click 100 60;click 100 70";
                string[] screens = Regex.Split(run.Run(Commands.FromLevelSelect(1) + "press loadout_card_0;"
                    + "press loadout_card_0;press loadout_card_1;press ready;wait 1;click 50 40;wait 45;" + path + ";wait 6;screen;"
                    + "press card_intro_continue;wait 2;save"), "\nscreen ");

                AssertInOrder(screens[0], "Sound treasure_creak", "gift_card_in_position");
                Assert.DoesNotContain("treasure_coin", screens[0]);
                AssertInOrder(screens[1], "panel win_get_card_panel", "ui_title \"New Card!\"", "GotoScreen win_results_screen");
                string save = Saves.ReadFile(run, "save.json");
                Assert.Contains("tower_mammoth", save);
            }
        }

        [Fact]
        public void J16_TheFireBallPowerUpArmsTheGopherForItsTime()
        {
            using (HostRun run = new HostRun())
            {
                Saves.Write(run, "{\"save_version\": 1, \"world_1\": [3, 0], \"flags\": [\"HAS_PLAYED_INTRO_ANIM\"], \"seen_dinos\": {\"raptor\": 1}}", Saves.TwoCardsAndFireBall);
                // The Fire Ball card, third in the hand, dropped at (4, 3): the gopher fetches it.
                string[] screens = Regex.Split(run.Run(Commands.FromLevelSelect(0) + "press loadout_card_0;"
                    + "press loadout_card_1;press loadout_card_10;press ready;wait 2;click 692 654;click 40 30;wait 3;screen;wait 12;screen"), "\nscreen ");

                AssertInOrder(screens[0], "TowerPlaced,fireball", "Activating power up POWER_FireBall", "Sound avatar_powerup_get");
                Assert.Contains("avatar/fireball at", screens[1]);
                // Fire balls hit for 10 while it lasts; it warns before it ends, then rocks hit for 5 again.
                AssertInOrder(screens[1], "Dino damage to #", " of 10 ", "Sound powerup_begin_stop_sfx", " of 5 ");
                Assert.DoesNotContain("avatar/fireball", screens[2]);
            }
        }

        [Fact]
        public void J16_APterodactylDropsRaptorsThatCountInItsWave()
        {
            using (HostRun run = new HostRun())
            {
                // Level 1 with one wave of a single pterodactyl (level 3 sends one last).
                string output = run.Run(Commands.NewPlayerReady + ";click 30 30;wait 25;screen", "pc",
                    "levels/world_1/level_1/level_entity/BelneFen.GameComponents.FixedWaveDinoSpawner/waves="
                    + "[{\"groups\": [[\"delay\", 1, 1.0], [\"dinos/pterodactyl\", 1, 1.0]]}]");

                AssertInOrder(output, "pterodactyl: Changing anim state from fly to drop_raptors", "raptor: Changing anim state from walk to fall_from_sky",
                    "raptor: Changing anim state from walk to fall_from_sky", "raptor: Changing anim state from fall_from_sky to walk");
                // The wave ends, and the chest comes, only with the dropped raptors dead too.
                Assert.Equal(3, Regex.Matches(output.Substring(0, output.IndexOf("On Wave destroyed 0")), "Sound dino_death playing").Count);
                Assert.Matches(@"entity \d+ level/treasure at", output);
            }
        }

        [Fact]
        public void J16_ADinoSpawnedOnDeathKeepsItsWaveGoing()
        {
            using (HostRun run = new HostRun())
            {
                // One gliding pterodactyl that leaves a raptor where it falls.
                string pterodactyl = "entities/dinos/pterodactyl/BelneFen.GameComponents.DinoState/";
                string output = run.Run(Commands.NewPlayerReady + ";click 30 30;wait 30", "pc",
                    "levels/world_1/level_1/level_entity/BelneFen.GameComponents.FixedWaveDinoSpawner/waves="
                    + "[{\"groups\": [[\"delay\", 1, 1.0], [\"dinos/pterodactyl\", 1, 1.0]]}]",
                    pterodactyl + "starting_anim_state=glide", pterodactyl + "spawn_dinos_on_death={\"raptor\": 1}");

                Assert.Single(Regex.Matches(output, "On Wave destroyed 0"));
                Assert.Equal(2, Regex.Matches(output.Substring(0, output.IndexOf("On Wave destroyed 0")), "Sound dino_death playing").Count);
            }
        }

        [Fact]
        public void J17_EachMineCostsASteakAndTheBbqTheLast()
        {
            using (HostRun run = new HostRun())
            {
                // Nobody defends: each mine blows up the first raptor on it, the third raptor reaches the BBQ.
                string output = run.Run(Commands.NewPlayerReady + ";wait 8" + string.Concat(System.Linq.Enumerable.Repeat(";wait 1;screen", 20)));

                AssertInOrder(output,
                    "steak_meter (hidden: Dynamite01 Dynamite02 BBQ)\n    steak_1\n    steak_2\n    steak_3",
                    "Sound mine_explode_1",
                    "steak_meter (hidden: Dynamite02 BBQ)\n    steak_2\n    steak_3",
                    "Sound mine_explode_1",
                    "steak_meter (hidden: BBQ)\n    steak_3",
                    "Sound lose_music",
                    "Data point Level Failed,0_steak,101,");
                Assert.Equal(2, Regex.Matches(output, @"Dino damage to #\d+ of 10").Count);
                Assert.Contains("\\\"num_mines_exploded\\\": 2", output);
            }
        }

        [Fact]
        public void ACutsceneAfterAWaveHandsTheLevelBack()
        {
            using (HostRun run = new HostRun())
            {
                // The intro cinematic shown over the level once the first wave is beaten: it runs
                // its 6 seconds with the level paused, then the level goes on.
                string[] screens = Regex.Split(run.Run(Commands.NewPlayerReady + ";click 30 30;wait 15;screen;wait 8;screen", "pc",
                    "levels/world_1/level_1/intermediary_cutscene={\"trigger_wave\": 1, \"cutscene\": \"cutscene_intro\"}"), "\nscreen ");

                Assert.StartsWith("game+cutscene_intro", screens[1]);
                Assert.StartsWith("game\n", screens[2]);
                Assert.Matches(@"sounds .*jungle_loop", screens[2]);
                Assert.NotEqual(Regex.Match(screens[1], @"dinos/raptor at \([^)]*\)").Value, Regex.Match(screens[2], @"dinos/raptor at \([^)]*\)").Value);
            }
        }

        [Fact]
        public void J18_ALostLevelEndsOnItsResultsAndRetryStartsItAgain()
        {
            using (HostRun run = new HostRun())
            {
                // Next is no button of a lost level.
                string[] screens = Regex.Split(run.Run(Commands.NewPlayerReady + ";wait 35;screen;press next;press retry2;wait 2;screen"), "\nscreen ");

                Assert.StartsWith("win_results_screen", screens[1]);
                Assert.Contains("complete \"LEVEL 1-1 LOST\"", screens[1]);
                Assert.Contains("retry2 \"Try Again\"", screens[1]);
                Assert.DoesNotContain("next \"Next\"", screens[1]);
                AssertInOrder(screens[1], "No pressable widget next", "GotoScreen retry_level_screen", "Enter Panel: retry_level_panel",
                    "GotoScreen game");
                Assert.StartsWith("game", screens[2]);
                AssertInOrder(screens[2], "title \"Level 1-1\"", "hand_count \"10/10\"", "ready \"Ready\"");
                Assert.Contains("steak_meter (hidden: Dynamite01 Dynamite02 BBQ)", screens[2]);
                Assert.DoesNotContain("dinos/raptor", screens[2]);
            }
        }

        [Fact]
        public void J19_AWonLevelsResultsCountTheSteaksAndBankTheCoins()
        {
            using (HostRun run = new HostRun())
            {
                // Next is pressed once before the results' buttons have come in.
                string output = run.Run(Commands.NewPlayerReady + ";" + Commands.WinLevelOne
                    + ";wait 3;press next;wait 4;screen;save;press next;wait 1;screen");
                string[] screens = Regex.Split(output, "\nscreen ");

                Assert.Contains("No pressable widget next", screens[0]);
                Assert.Matches(@"Data point Level Complete,3_steak,101,\d+,5", screens[0]);
                Assert.StartsWith("win_results_screen", screens[1]);
                AssertInOrder(screens[1], "complete \"LEVEL 1-1 COMPLETE!\"", "next \"Next\"", "retry \"Retry\"", "Grillable_1", "Grillable_2", "Grillable_3");
                int coins;
                JsonElement progress = SavedProgress(run, out coins);
                Assert.Equal(5, coins);
                Assert.Equal(3, progress.GetProperty("world_1")[0].GetInt32());
                Assert.Contains("UNLOCKED_LEVEL_SELECT", progress.GetProperty("flags").ToString());
                // Next leads on to level 2.
                AssertInOrder(screens[1], "GotoScreen loading_game_screen", "GotoScreen game");
                Assert.Contains("title \"Level 1-2\"", screens[2]);
            }
        }

        [Fact]
        public void J19_AWonLevelCanBeSentToFriendsAsAChallenge()
        {
            using (HostRun run = new HostRun())
            {
                // Level 1 won: level 2 is played from level select and won at once with the cheat key.
                Saves.Write(run, Saves.WonLevelOne, Saves.TwoCardsAndFireBall);
                Saves.WriteFile(run, "platform.json", "{\"friends\": [{\"id\": \"ann\", \"name\": \"ann\"}]}");
                string output = run.Run(Commands.FromLevelSelect(1) + "press loadout_card_0;press loadout_card_1;"
                    + "press loadout_card_0;press ready;wait 2;key SC_W;wait 6;screen;press create_challenge;wait 3;press send;wait 3;screen",
                    "pc", "gameconfig/cheats_enabled=true");
                string[] screens = Regex.Split(output, "\nscreen ");

                Assert.Contains("create_challenge \"Create Challenge\"", screens[1]);
                Assert.Contains("level_text \"Level 1-2\"", screens[1]);
                AssertInOrder(screens[1], "Created Challenge:", "\"level\": \"level_2\"", "storeChallenge_request", "GotoScreen challenge_friends_screen",
                    "Populating Friend List with 1 entries!", "Game data server: steamChallengeFriends_request -> {\"msg_id\"");
                // The server stand-in stored the challenge under the code shown, and took it for the
                // friend without an error.
                string code = Regex.Match(screens[1], "storeChallenge_request -> {\"response\":\"\\d+\",\"cryptId\":\"(\\w+)\"").Groups[1].Value;
                Assert.Contains("challenge_code \"" + code + "\"", screens[2]);
                Assert.Contains("success_text \"Challenge sent!\"", screens[2]);
            }
        }
    }
}
