using LitJson;
using AresInterop;
using AresInterop.Flow;
using BelneFen;
using BelneFen.Panels;

namespace BelneFen
{
    public class GameState
    {
        public static GameState Instance = new GameState();
        public string CurrentWorld
        {
            get { return _CurrentWorld; }
            set { _CurrentWorld = value; }
        }
        private string _CurrentWorld = "base";

        public string CurrentLevel
        {
            get { return _CurrentLevel; }
            set { _CurrentLevel = value; }
        }
        private string _CurrentLevel = "level_1";

        public string PreviousLoadedWorld { get; set; }
        public string PreviousLoadedLevel { get; set; }

        public bool ForceWorldUnload
        {
            // False before any level has been loaded, so the first load never forces an unload;
            // afterwards true only when the world has changed.
            get { return (PreviousLoadedWorld != null && _CurrentWorld != PreviousLoadedWorld); }
        }
        public string LevelConfigPath
        {
            get { return "levels/" + CurrentWorld + "/" + CurrentLevel; }
        }

        public string PrevLevelConfigPath
        {
            get { return "levels/" + PreviousLoadedWorld + "/" + PreviousLoadedLevel; }
        }

        public JsonData LevelConfig
        {
            // Config lookups through Instance, not this object, so a second GameState still reads
            // the singleton's level.
            get { return Config.Instance["levels"][Instance.CurrentWorld][Instance.CurrentLevel]; }
        }

        public string LevelDisplayName
        {
            get { return GetLevelDisplayName(CurrentWorld, CurrentLevel); }
        }

        public bool IsChallenge
        {
            get { return CurrentChallenge != null; }
        }

        public string CurrentChallenge
        {
            get { return _CurrentChallenge; }
        }

        private string _CurrentChallenge;

        public bool ImmortalMines;
        public bool ShowDinoDamage;

        /// <summary>
        /// Parse the level name from worldName and levelName to display to the user.
        /// </summary>
        /// <param name="worldName">Name of the world name (for example, world_9 would be 9)</param>
        /// <param name="levelName">Name of the level name (for exmample, cave_3 would be 3)</param>
        /// <returns>The display level name ("2-2")</returns>
        public static string GetLevelDisplayName(string worldName, string levelName)
        {
            var worldString = "?";
            var levelString = "?";

            // A world without the "world_" prefix shows as "?", for example "base" gives "Level
            // ?-2".
            if (worldName.StartsWith("world_"))
            {
                worldString = worldName.Substring("world_".Length);
            }

            var levelNameParts = levelName.Split('_');

            Logger.Assert(levelNameParts.Length == 2, "Names should be in the format (description)_(number)! Example: level_2 or ice_12");

            // Release builds can still get odd names past the assert; "ice_12" gives "12", while
            // "level" gives "?" and "a_b_3" gives "b".
            if (levelNameParts.Length >= 2)
            {
                levelString = levelNameParts[1];
            }

            return string.Format("Level {0}-{1}", worldString, levelString);
        }

        /// <summary>
        /// Convert current world, level into a number. These numbers should be consistent with those returned by GetLevelID
        /// </summary>
        /// <returns>Current ID for this level</returns>
        public static int GetCurrentLevelID()
        {
            return GetLevelID(Instance._CurrentWorld, Instance._CurrentLevel);
        }

        /// <summary>
        /// A level ID can be used to uniquely identify a level based on the world number and the within-world number
        /// as world * 100 + level. The identifier for level 2-10 is 210. Useful for telemetry, leaderboards etc.
        /// </summary>
        /// <param name="worldName">Name of the world name (for example, world_9 would be 9)</param>
        /// <param name="levelName">Name of the level name (for exmample, cave_3 would be 3)</param>
        /// <returns>The level ID number as described above</returns>
        public static int GetLevelID(string worldName, string levelName)
        {
            int worldID = 0;
            int levelID = 0;

            if (worldName.StartsWith("world_"))
            {
                // A failed parse leaves 0, so "base" with "level_4" gives ID 4.
                int.TryParse(worldName.Substring("world_".Length), out worldID);
            }

            var levelNameParts = levelName.Split('_');

            Logger.Assert(levelNameParts.Length == 2, "Names should be in the format (description)_(number)! Example: level_2 or ice_12");

            if (levelNameParts.Length >= 2)
            {
                int.TryParse(levelNameParts[1], out levelID);
            }

            // For example world_2 and level_10 give 2*100+10 = 210; a level number of 100 or more
            // runs into the next world's range.
            return (worldID*100) + levelID;
        }

        private void LeaveChallengeMode()
        {
            if (IsChallenge)
            {
                Instance._CurrentChallenge = null;
                // Leaving a challenge moves the profile's selection on, but only when a challenge
                // was active.
                PlayerProfile.Instance.SelectNextLevel();               
            }
        }

        public void LeaveGame()
        {
            LeaveChallengeMode();
            PlayerProfile.Instance.StoredLoadout = null;
            PlayerProfile.Instance.TowerDeck.Clear();
        }

        public void StartChallenge(string challengeID)
        {
            // Restarting the same challenge is allowed; starting a different one without leaving
            // the first one fails the assert.
            Logger.Assert(_CurrentChallenge == null || _CurrentChallenge == challengeID, "Starting a challenge when we haven't left the old one yet!");

            _CurrentChallenge = challengeID;
            // The loadout is taken from ChallengeManager's current info, which must already be set
            // to this challenge.
            PlayerProfile.Instance.EquipChallengeLoadout(ChallengeManager.Instance.CurrentChallengeInfo);

            string level = GameState.Instance.CurrentLevel;
            string world = GameState.Instance.CurrentWorld;

            // The challenge info may override world and level; missing keys keep the current ones.
            ChallengeManager.Instance.CurrentChallengeInfo.SafeGet("level", ref level);
            ChallengeManager.Instance.CurrentChallengeInfo.SafeGet("world", ref world);

            GameState.Instance.CurrentLevel = level;
            GameState.Instance.CurrentWorld = world;
            
            // title loop isn't playing in game
            if (Interop.IsSoundPlaying(TitlePanel.TitleLoop))
            {
                Interop.StopSound(TitlePanel.TitleLoop);
            }

            FlowManager.GotoScreen("loading_game_screen");
        }

        /// <summary>
        /// Get the next level in the current progression and start playing it if possible.
        /// 
        /// For now just increments level ID, but could be a lookup in the config.
        /// </summary>
        public void GotoNextLevel()
        {
            // Captured before LeaveGame, which may call SelectNextLevel and change the selection
            // this config comes from.
            var levelConfig = LevelConfig;

            Instance.LeaveGame();
            
            // A victory cutscene replaces the move to the next level entirely.
            if (levelConfig.Contains("victory_cutscene"))
            {
                FlowManager.GotoScreen((string)levelConfig["victory_cutscene"]);
                return;
            }

            bool incrementLevel = false;

            if (CurrentLevel.StartsWith("level_"))
            {
                var levelID = -1;

                // Only "level_N" names move forward, to "level_N+1" and only if the world's config
                // has it; otherwise the player goes back to level select.
                if (int.TryParse(CurrentLevel.Substring("level_".Length), out levelID))
                {
                    levelID++;
                    var newLevelName = "level_" + levelID;

                    if (Config.Instance["levels"][CurrentWorld].Contains(newLevelName))
                    {
                        CurrentLevel = newLevelName;
                        incrementLevel = true;
                    }
                }
            }

            if (incrementLevel)
            {
                GoToLevelFirstScreen();
            }
            else
            {
                PlayerProfile.Instance.SelectNextLevel();
                FlowManager.GotoScreen("loading_levelselect");
            }
        }

        public void GoToLevelFirstScreen()
        {
            // The intro cinematic plays before the first level until the profile records that it
            // has been seen.
            if (!PlayerProfile.Instance.HasDoneEvent(PlayerEvents.HAS_PLAYED_INTRO_ANIM))
            {
                FlowManager.GotoScreen("cinematic_screen_intro");
            }
            else
            {
                FlowManager.GotoScreen("loading_game_screen");
            }
        }

        public void Reset()
        {
            CurrentWorld = (string)(Config.Instance["first_world"]);
            CurrentLevel = (string)(Config.Instance["first_level"]);
            _CurrentChallenge = null;                 
        }        

        public JsonData Serialize()
        {
            var data = new JsonData(JsonType.Object);
            data["current_world"] = CurrentWorld;
            data["current_level"] = CurrentLevel;

            return data;
        }

        public void Deserialize(JsonData aData)
        {
            // Missing keys or non-string values throw; the challenge state is not restored.
            CurrentWorld = (string)aData["current_world"];
            CurrentLevel = (string)aData["current_level"];
        }
    }
}
