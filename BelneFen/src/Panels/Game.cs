/*
 * Runs one level of a grid-based tower-defence game inside a panel. The constructor reads the
 * level's JSON config and picks the scene and camera. Enter builds the entities, starts the level
 * paused as not started, and creates the grid highlight and a collision test square. Mouse, touch,
 * gesture and key handlers then decide, in a fixed priority, between carrying and placing a card's
 * block, collecting items, hovering and harvesting trees, hovering towers and rocks, and moving
 * the avatar. All pause changes go through one flags field and UpdatePauseState, and the
 * properties derived from it gate almost every handler. Path-square highlighting is kept as a set
 * of modified grid points that each update compares against. Update advances game time, fades path
 * highlights and counts down the end-of-level delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LitJson;
using AresInterop;
using AresInterop.Flow;
using AresInterop.NativeComponents;
using BelneFen.GameComponents;
using Microsoft.Xna.Framework;

namespace BelneFen.Panels 
{
    /// <summary>
    /// Panel for the running level; only one is expected at a time, reachable through the static
    /// Instance.
    /// </summary>
    public class Game : Panel 
    {
        #region Static Interface

        /// <summary>
        /// Set in Enter and cleared in Exit, so it is null before the panel is entered and after it
        /// leaves; later steps of Enter and CheckStartGame go through it rather than through this.
        /// </summary>
        public static Game Instance;

        #endregion

        #region Members

        /// <summary>
        /// Level JSON loaded in the constructor from GameState's level path; its "scene",
        /// "camera_name", optional overrides and sub-paths ("/level_entity", "/entities", "/load",
        /// "/required_archives") drive setup and loading.
        /// </summary>
        private JsonData _LevelConfig;

        // config path for current level
        private string _LevelConfigPath;
        /// <summary>
        /// Index of the touch that picked up the carried block; OnTouchMoved moves the block only
        /// for this touch and OnGesture ignores swipes from it. -1 until a block is created.
        /// </summary>
        private int _BlockTouch = -1;   

        /// <summary>
        /// Non-null while a placeable block is being carried; this switches clicks, mouse moves and
        /// rotation into placement mode. DestroyCarriedBlock, PurchaseCurrentCard and KillLastDino
        /// clear it.
        /// </summary>
        private GridObject _CurBlock;
        /// <summary>
        /// Card being played; it is set even for non-placeable cards, for which no block is created
        /// and _CurBlock stays null.
        /// </summary>
        private CardInfo _CurrentCard;

        /// <summary>
        /// Independent pause reasons stored as bits in one value; several can be set at once, and
        /// the properties below each test a different subset.
        /// </summary>
        [Flags]
        public enum PauseFlags
        {
            None = 0x0,
            PauseMenu = 0x1,
            DebugPause = 0x2,
            MessagesPanelPause = 0x4,
            GameOver = 0x8,
            GameNotStarted = 0x10,
            CutsceneUp = 0x20,
            IntroPopup = 0x40,
        }

        bool            _bIsWin;
        bool            _bWaitForCard;
        PauseFlags      _PauseState;
        /// <summary>
        /// Seconds left before Hud.OnLevelFinished after game over; KillLastDino sets it negative
        /// so the countdown in Update does not run until OnGameOver sets it again.
        /// </summary>
        float           _EndDelayTimer;
        /// <summary>
        /// Advances only while IsPaused is false; since IsPaused ignores GameNotStarted, time also
        /// runs before the game starts.
        /// </summary>
        float           _ElapsedGameTime;
        /// <summary>
        /// Ground plane y = 0 (normal up, D = 0) that screen clicks are cast onto to find world and
        /// grid positions.
        /// </summary>
        Plane           _YPlane;
        /// <summary>
        /// Raised plane used only for hover collection; Enter rebuilds it at the configured height
        /// above _YPlane.
        /// </summary>
        Plane           _HoverYPlane;
        /// <summary>
        /// Resource currently given OnEnterHover; kept so that it gets exactly one OnExitHover when
        /// the hover moves away or highlighting is destroyed.
        /// </summary>
        Resource        _HoverTree;
        GridHighlight   _Highlight;
        Point           _LastMousePos;
        /// <summary>
        /// Grid points whose path squares currently carry the highlight material;
        /// UpdatePathMaterials compares new sets against it so only changed squares get a material
        /// call.
        /// </summary>
        List<Point>     _ModifiedPathSquares;
        /// <summary>
        /// Entity moved onto each path square in TestAffectedSquares to test collision against a
        /// tower's collidables.
        /// </summary>
        Entity          _TestSquare;
        /// <summary>
        /// Default path material restored on un-highlighted squares; the level config's
        /// "path_material" can replace it.
        /// </summary>
        string          _PathMaterial = "Path_Mat";
        /// <summary>
        /// Fade time for tower target indicators and hover path highlights; the level config's
        /// "tower_click_highlight_fade_time" can replace it.
        /// </summary>
        float           _DefaultClickHighlightFadeTime = 0.5f;
        /// <summary>
        /// Countdown in seconds; while positive Update decrements it, and when it reaches zero all
        /// path highlights are cleared. Zero means highlights stay until changed explicitly.
        /// </summary>
        float           _PathClickHighlightFadeTime;
        bool            _MouseIsDown = false;
        /// <summary>
        /// Tower whose targets are shown while the mouse is held, so they can be hidden when the
        /// hover leaves or input stops.
        /// </summary>
        TowerBase       _LastTowerHovered = null;
        BreakableRock   _LastRockHovered = null;

        #endregion

        #region Properties

        public JsonData LevelConfig { get { return _LevelConfig; } }

        public bool IsWin { get { return _bIsWin; } }

        public bool WaitForCard 
        { 
            get { return _bWaitForCard; } 
            set { _bWaitForCard = value; } 
        }

        /// <summary>
        /// Truncates toward zero, e.g. 12.37 s becomes 123.7 and then 123.
        /// </summary>
        public int ElapsedGameTimeDeciSeconds { get { return (int)(_ElapsedGameTime * 10.0f); } }

        public GridObject CurrentBlock { get { return _CurBlock; } }

        public CardInfo CurrentCard 
        { 
            get { return _CurrentCard; } 
            set { _CurrentCard = value; }
        }
   
        public PauseFlags PauseState { get { return _PauseState; } }

        /// <summary>
        /// True once the GameNotStarted bit is cleared, whatever other flags are set.
        /// </summary>
        public bool GameStarted { get { return (_PauseState & PauseFlags.GameNotStarted) == 0; } }
        public bool IsGameOver { get { return ((_PauseState & PauseFlags.GameOver) == PauseFlags.GameOver); } }
        public bool IsMessagesPanelPaused { get { return ((_PauseState & PauseFlags.MessagesPanelPause) != 0); } }
        /// <summary>
        /// True when any flag other than GameOver is set, so items can still be collected after
        /// game over but not while paused or before the start. Example: GameOver alone gives false,
        /// GameOver|PauseMenu gives true.
        /// </summary>
        public bool IsItemCollectionOff { get { return ((_PauseState & (~PauseFlags.GameOver)) != 0); } }
        /// <summary>
        /// True for any flag at all, including GameOver and GameNotStarted, so the avatar takes no
        /// clicks before the start or after the end.
        /// </summary>
        public bool IsAvatarInputOff { get { return (_PauseState != PauseFlags.None); } }

        public bool MouseIsDown
        {
            get { return _MouseIsDown; }
            set { _MouseIsDown = value; }
        }

        /// <summary>
        /// Ignores GameOver and GameNotStarted; e.g. with only GameNotStarted set this is false and
        /// components keep updating while the level waits to start.
        /// </summary>
        public bool AreComponentsPaused { get { return (((int)_PauseState & ~(int)PauseFlags.GameOver & ~(int)PauseFlags.GameNotStarted) != 0); } }   
        /// <summary>
        /// GameOver counts as paused here; only GameNotStarted is ignored.
        /// </summary>
        public bool IsPaused { get { return ((_PauseState & ~PauseFlags.GameNotStarted) != 0); } }

        #endregion

        #region Panel Interface

        /// <summary>
        /// Reads the level path from GameState, loads its config, chooses the scene and camera
        /// (with 4:3 overrides), applies optional material and fade settings, and can force the
        /// previous level's scene to unload before recording this level as the previously loaded
        /// one.
        /// </summary>
        public Game(string config)
            : base(config)
        {
            _YPlane = new Plane(0.0f, 1.0f, 0.0f, 0.0f);
            _HoverYPlane = new Plane(0.0f, 1.0f, 0.0f, 0.0f);
            _LastMousePos = new Point(0, 0);
            _ModifiedPathSquares = new List<Point>();
            _TestSquare = Entity.NullEntity;

            Logger.Trace("Current Level Is " + GameState.Instance.LevelConfigPath);
            _LevelConfigPath = GameState.Instance.LevelConfigPath;

            _LevelConfig = Config.GetObjectFromPath(_LevelConfigPath);
    		if (_LevelConfig == null) {
                Logger.Error("Can't find levelData");
    	    }
    		
            string scene = (string)_LevelConfig["scene"];
            string cameraName = (string)_LevelConfig["camera_name"];
            // The 4:3 scene and the 4:3 camera are overridden independently; a level may supply
            // either, both or neither.
            if (Interop.Is4x3()) {
                // does this level supply a 4:3 scene override?
                int lastIdx = scene.LastIndexOf('.');
                // Strips the extension at the last '.', e.g. "levels/beach.scene" becomes
                // "levels/beach" and then "levels/beach_4x3.scene"; the override is used only if
                // that file exists.
                string override4x3Scene = scene.Remove(lastIdx);
                override4x3Scene += "_4x3.scene";

                // if so, use it
                if (Interop.CheckFileExists(override4x3Scene)) {
                    scene = override4x3Scene;
                }

                // does this scene supply a 4:3 camera name override?
                if (_LevelConfig.Contains("4x3_camera_name")) {
                    cameraName = (string)_LevelConfig["4x3_camera_name"];
                }
            }

            SetScene(scene);
            SetCamera(cameraName);

            // The field initializers give the values used when the config does not set these keys.
            _LevelConfig.SafeGet("path_material", ref _PathMaterial);
            _LevelConfig.SafeGet("tower_click_highlight_fade_time", ref _DefaultClickHighlightFadeTime);

            // force unloading of previous level?
            if (GameState.Instance.ForceWorldUnload) {
                Logger.Trace("Previous Level Is " + GameState.Instance.PrevLevelConfigPath);
                string prevLevelConfigPath = GameState.Instance.PrevLevelConfigPath;
                var prevlevelData = Config.GetObjectFromPath(prevLevelConfigPath);
    		    if (prevlevelData != null) {
    			    FlowManager.ForceResourceUnload((string)prevlevelData["scene"]);
    		    }
                else {
                    Logger.Warn("Can't find levelData for previous level to unload");
                }
            }
            // Records the current world and level as the loaded ones; this happens whether or not
            // an unload was forced.
            GameState.Instance.PreviousLoadedWorld = GameState.Instance.CurrentWorld;
            GameState.Instance.PreviousLoadedLevel = GameState.Instance.CurrentLevel;
        }

        /// <summary>
        /// XOR flips the given bits and the result reports whether any of them are now set.
        /// Example: state None, toggle DebugPause gives DebugPause and true; toggling again gives
        /// None and false.
        /// </summary>
        public bool TogglePause(PauseFlags pauseType)
        {
            UpdatePauseState(PauseState ^ pauseType);
            return ((PauseState & pauseType) != 0);
        }

        /// <summary>
        /// Adds the given bits without touching others, so several pause reasons can overlap.
        /// </summary>
        public void PauseGame(PauseFlags pauseType)
        {
            UpdatePauseState(PauseState | pauseType);
        }

        /// <summary>
        /// Clears only the given bits; the game stays paused if another reason is still set.
        /// </summary>
        public void UnpauseGame(PauseFlags pauseType)
        {
            UpdatePauseState(PauseState & ~pauseType);
        }

        /// <summary>
        /// Clears every reason, including GameNotStarted and GameOver.
        /// </summary>
        public void UnpauseAll()
        {
            UpdatePauseState(PauseFlags.None);
        }

        /// <summary>
        /// Single path for every pause change: it stores the flags, then pushes the derived states
        /// to the interop layer, the HUD and the messages panel, and drops tower and rock hovers
        /// when avatar input goes off so their highlights do not stay on screen.
        /// </summary>
        private void UpdatePauseState(PauseFlags newState, bool force = false)
        {
            _PauseState = newState;

            // Component updates follow AreComponentsPaused, so game over and not-started alone
            // leave components running.
            Interop.SetPauseComponentUpdates(AreComponentsPaused);

            // translate pause flags into the Ogre components that care about time
            if (Hud.Instance != null) Hud.Instance.UpdatesPaused = false;
            if (MessagesPanel.HasStandardPanel) MessagesPanel.Standard.UpdatesPaused = IsMessagesPanelPaused;

            if (IsAvatarInputOff)
            {
                UnHoverLastTower();
                UnHoverLastRock();
            }
        }

        /// <summary>
        /// Order matters: Instance is set before anything below calls through it, the scene is
        /// added before entities and the static geometry is built after both, and pause flags are
        /// reset before the start check.
        /// </summary>
        public override void Enter()
        {
            base.Enter();

            Instance = this;

            _ElapsedGameTime = 0.0f;

            // create the hover plane
            // slightly above the regular plane
            _HoverYPlane = new Plane(_YPlane.Normal, _YPlane.D - GameConfig.Instance.COIN_COLLECT_PLANE_HEIGHT);
            
            // load in the scene geometry
            AddSceneAsStaticGeometry();

            // create the level global stuff
            CreateEntityFromConfigPath(_LevelConfigPath + "/level_entity");

            // then build the level from the entity list
            CreateEntitiesFromList(_LevelConfigPath + "/entities");

            // build it
            BuildStaticGeometry();

            // Clears any leftover flags from a previous level and then marks the game not started;
            // nothing in Enter clears GameNotStarted again.
            UnpauseAll();
            PauseGame(PauseFlags.GameNotStarted);

            // check to see if we should start quitting
            CheckStartGame();

            // Create highlighting component
            Entity highlighterEntity = Instance.CreateEntityFromType("level/grid_highlight");
            // Component pulled from the created entity; if the type lacks it the assert fires and
            // _Highlight stays null, which the hover code checks before use.
            _Highlight = highlighterEntity.As<GridHighlight>();
            Logger.Assert(_Highlight != null, "Unable to create highlight component from level/grid_highlight!");

            // create a test square for testing collisions
            _TestSquare = Instance.CreateEntityFromType("level/test_square_collision");
            // The test square needs a SimpleCollidable because TestAffectedSquares collides it
            // against towers.
            Logger.Assert((!_TestSquare.IsNull) && (_TestSquare.As<SimpleCollidable>() != null), "Couldn't find a SimpleCollidable for \"level/test_square_collision\"");


        }

        public override void Exit()
        {
            base.Exit();

            // Clearing the static reference lets other code detect that no level is running.
            Instance = null;

            MusicMgr.ExitLevel();
        }

        /// <summary>
        /// Queues loading of what Enter later creates from the same config paths, plus the panel's
        /// optional "splosion_effect" entity and the level's "/load" entry, which may be one string
        /// or an array loaded in order.
        /// </summary>
        public void FindItemsToLoad()
        {
            // load up the scene
            Load((string)_LevelConfig["scene"]);

            // load all the objects for the level
            LoadEntityFromConfigPath(_LevelConfigPath + "/level_entity");

            // load the list of entities
            LoadEntitiesFromList(_LevelConfigPath + "/entities");

            string splosionEntity = null;
            if (_PanelData.SafeGet("splosion_effect", ref splosionEntity))
            {
                LoadEntityFromConfigPath("entities/" + splosionEntity);
            }

            // load objects in the /load
            // if the config path returns a string, then load it
            // if the config path returns an array of strings, then load them all in the order provided
            JsonData loadConfig = Config.GetObjectFromPath(_LevelConfigPath + "/load");
            if (loadConfig != null)
            {
                if (loadConfig.IsString)
                    Load((string)loadConfig);
                else if (loadConfig.IsArray)
                {
                    for (int i = 0; i < loadConfig.Count; ++i)
                        Load((string)loadConfig[i]);
                }                    
            }
        }

        /// <summary>
        /// Returns the "/required_archives" entry as an array: a single string becomes a
        /// one-element array, and a missing entry or any other JSON type gives null.
        /// </summary>
        public string[] GetRequiredArchives()
        {
            string[] returnList = null;
            JsonData loadConfig = Config.GetObjectFromPath(_LevelConfigPath + "/required_archives");
            if (loadConfig != null)
            {                
                if (loadConfig.IsString) 
                    returnList = new string[] { (string)loadConfig };
                else if (loadConfig.IsArray)
                {
                    returnList = new string[loadConfig.Count];
                    for(int i = 0; i < loadConfig.Count; ++i)
                    {
                        returnList[i] = (string)loadConfig[i];
                    }
                }                    
            }

            return returnList;
        }

        /// <summary>
        /// Starts the loadout only while GameNotStarted is set and the HUD, the standard messages
        /// panel and this panel have all entered and the HUD's intro animation has finished;
        /// otherwise it does nothing, so it can be called again from each of those points. It does
        /// not clear GameNotStarted itself.
        /// </summary>
        public void CheckStartGame()
        {
            Logger.Log("Checking starting game.");

            if (!GameStarted)
            {
                // are all the components we need entered?
                bool bCanStart = (Hud.Instance != null) && (Hud.Instance.Entered);
                bCanStart = bCanStart && (MessagesPanel.Standard != null) && (MessagesPanel.Standard.Entered);
                // Hud.Instance is known non-null here because bCanStart already required it.
                bCanStart = bCanStart && (Game.Instance != null) && (Game.Instance.Entered) && Hud.Instance.FinishedIntroAnim;

                if (bCanStart)
                {
                    Logger.Log("Finished startup!.");
                    Hud.Instance.EnterLoadout();
                }
            }
        }

        /// <summary>
        /// Marks the button held so that press-and-hold over a tower shows its targets at once,
        /// before any mouse move.
        /// </summary>
        public override bool OnLeftMouseDown(int x, int y)
        {            
            MouseIsDown = true;
            CheckTowerHover(x, y);

            return base.OnLeftMouseDown(x, y);
        }

        /// <summary>
        /// Handles a click in priority order, returning at the first handler that consumes it:
        /// collectables, then, if the avatar takes input, block placement, dino chase, ray-picked
        /// tree, tree on the grid cell, breakable rock, and finally moving the avatar to the cell.
        /// </summary>
        public override bool OnLeftMouseUp(int x, int y)
        {
            MouseIsDown = false;
            UnHoverLastTower();

            // All three are true for any flag other than GameOver or GameNotStarted (e.g.
            // PauseMenu); GameOver alone or GameNotStarted alone passes through to the checks
            // below.
            if ((IsItemCollectionOff) && (IsAvatarInputOff) && (IsPaused)) return true;

            Vector3 worldPos = CastAtPlane(x, y, _YPlane);

            // Collection is tried when it is allowed and either the avatar is locked out or no
            // block is carried. Example: after game over only collectables react, because avatar
            // input is off.
            if ((!IsItemCollectionOff)
                && ((IsAvatarInputOff) || (_CurBlock == null)))
            {
                if (CheckCollectables(false, x, y))
                    return true;
            }

            if (!IsAvatarInputOff)
            {
                // Cast point is turned into a grid cell whose bounds handling depends on whether a
                // block is carried.
                Point gridPos = LevelState.Instance.PosToGrid(worldPos, (_CurBlock == null));

                // When a block is carried this places it or returns the card; if it returns false
                // the block stays carried and the rest of this branch is skipped.
                if(HandleBlock(gridPos))
                    return true;

                if (_CurBlock == null)
                {
                    if (HandleDinoClick(x, y))
                        return true;

                    if (HandleResourceClick(x, y))
                    {
                        GopherVO.Instance.CheckVOEvent("avatar_gatherCoconutsVO");
                        return true;
                    }

                    if (GatherResource(gridPos))
                    {
                        GopherVO.Instance.CheckVOEvent("avatar_gatherCoconutsVO");
                        return true;
                    }

                    // Rocks can be broken only after the player profile unlocks it; otherwise the
                    // click falls through to moving the avatar.
                    if (PlayerProfile.Instance.CanBreakRocks)
                    {
                        if (BreakRock(gridPos))
                            return true;
                    }

                    ClickGridSquare(gridPos);
                }
            }

            // Stored so that keyboard rotation and newly carried blocks use the last clicked
            // position.
            _LastMousePos.X = x;
            _LastMousePos.Y = y;

            return base.OnLeftMouseUp(x, y);
        }

        /// <summary>
        /// Rotates the carried block; ignored before the start or while paused, returning false
        /// without calling the base handler.
        /// </summary>
        public override bool OnRightMouseClick(int x, int y)
        {
            if ((!GameStarted) || (IsPaused)) return false;

            if (_CurBlock != null)
            {
                RotateCurrentBlock(x, y);
            }

            _LastMousePos.X = x;
            _LastMousePos.Y = y;

            return base.OnRightMouseClick(x, y);
        }

        /// <summary>
        /// Game over swallows every key. Cheats are checked before normal keys, and Space and the
        /// right arrow rotate the carried block right, the left arrow left, around the last pointer
        /// position.
        /// </summary>
        public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
        {           
            // lock the game out
            if (IsGameOver)
                return true;

            // see if we're cheating
            if (CheckCheat(keyCode, ctrl, shift))
                return true;

            switch (keyCode) {
                case (int)Scancodes.SC_ESCAPE:
                    // Escape opens the pause screen only after the game has started.
                    if(Instance.GameStarted)
                        FlowManager.GotoScreen("pause_screen");
                    break;

                case (int)Scancodes.SC_X:
                    if (ctrl)
                        Interop.SerializeGameState();
                    break;

                case (int)Scancodes.SC_SPACE:
                    RotateCurrentBlock(_LastMousePos.X, _LastMousePos.Y, true);
                    break;

                case (int)Scancodes.SC_LEFTARROW:
                    RotateCurrentBlock(_LastMousePos.X, _LastMousePos.Y, false);
                    break;

                case (int)Scancodes.SC_RIGHTARROW:
                    RotateCurrentBlock(_LastMousePos.X, _LastMousePos.Y, true);
                    break;
            }
            return base.HandleKeyPress(keyCode, ctrl, shift);
        }

        /// <summary>
        /// Debug keys active only when CHEATS_ENABLED; each handled key returns true so
        /// HandleKeyPress stops, except Space.
        /// </summary>
        public bool CheckCheat(int keyCode, bool ctrl, bool shift)
        {
            if (!GameConfig.Instance.CHEATS_ENABLED)
                return false;

            switch (keyCode) {
                case (int)Scancodes.SC_K: // kill all dinos
                    LevelState.Instance.DestroyDinos(true);
                    return true;

                // Stops every wave up to and including the current one, e.g. current wave 3 calls
                // StopAllWavesBefore(4); with no current wave all waves stop.
                case (int)Scancodes.SC_S: // finish the wave
                    if (LevelState.Instance.Spawner.CurrentWave != null)
                    {
                        LevelState.Instance.Spawner.StopAllWavesBefore(LevelState.Instance.Spawner.CurrentWave.WaveNum + 1);
                    }
                    else
                    {
                        LevelState.Instance.Spawner.StopAllWaves();
                    }
                    return true;

                case (int)Scancodes.SC_W:
                    LevelState.Instance.OnWin();
                    return true;

                case (int)Scancodes.SC_L:
                    LevelState.Instance.OnLose();
                    return true;

                case (int)Scancodes.SC_C:
                    PlayerStateLevel.Instance.NumNuts += 10;
                    return true;

                case (int)Scancodes.SC_I:
                    GameState.Instance.ImmortalMines = !GameState.Instance.ImmortalMines;
                    return true;

                // Detonates the last mine in the returned array if it has not triggered yet; with
                // no mines it calls LevelState's OnBBQHit instead.
                case (int)Scancodes.SC_E:
                    Mine[] mines = EntityManager.GetAllComponents<Mine>();
                    if ((mines != null) && (mines.Length > 0))
                    {
                        if (!mines[mines.Length-1].Triggered)
                            mines[mines.Length - 1].Detonate();
                    }
                    else
                    {
                        LevelState.Instance.OnBBQHit();
                    }
                    return true;

                case (int)Scancodes.SC_H:
                    // Damage is 10 unless the "gameconfig" entry supplies "damage_cheat_amount".
                    float fDmg = 10.0f;
                    Config.Instance["gameconfig"].SafeGet("damage_cheat_amount", ref fDmg);
                    DamageAllDinos(fDmg);
                    return true;

                case (int)Scancodes.SC_D:
                    // Drops 5 coins at the world position of grid cell (5, 3).
                    TreasureBox.DropCoinsSomewhere(5, LevelState.Instance.GridToPos(5, 3), "_coin_template");
                    return true;

                // Breaks instead of returning true, so Space also reaches the rotate case in
                // HandleKeyPress after shaking the camera.
                case (int)Scancodes.SC_SPACE:
                    DoCameraShake();
                    break;

                case (int)Scancodes.SC_P: // toggle debug pause
                    TogglePause(PauseFlags.DebugPause);
                    return true;
                case (int)Scancodes.SC_T:
                    LevelState.Instance.Parent.SendMessage("spawn_trees");
                    return true;
                case (int)Scancodes.SC_N:
                    Tutorial.Instance.TriggerReminderMessage(ReminderType.TR_ROTATE_CARD);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Two modes. Hover tests the segment the pointer swept across the raised plane, only for
        /// items that allow hover collection, and can collect several items in one move. Click
        /// casts a camera ray and returns after the first item collected. Returns whether anything
        /// was collected; false when collection is off or no collectables exist.
        /// </summary>
        public bool CheckCollectables(bool abIsHover, int aiMouseX, int aiMouseY, int aiMouseDeltaX = 0, int aiMouseDeltaY = 0)
        {
            CollectableComponent[] cCollectables = EntityManager.GetAllComponents<CollectableComponent>();
            if (IsItemCollectionOff || (cCollectables == null))
            {
                return false;
            }

            bool bCollectedSomething = false;
            Vector3 pos = CastAtPlane(aiMouseX, aiMouseY, _YPlane);
            // Previous position is the current one minus the move delta, e.g. absX 104 with deltaX
            // 4 gives 100.
            Vector3 posPrev = CastAtPlane(aiMouseX - aiMouseDeltaX, aiMouseY - aiMouseDeltaY, _YPlane);
            Vector3 posHover = abIsHover ? CastAtPlane(aiMouseX, aiMouseY, _HoverYPlane) : pos;
            Vector3 posPrevHover = abIsHover ? CastAtPlane(aiMouseX - aiMouseDeltaX, aiMouseY - aiMouseDeltaY, _HoverYPlane) : posPrev;
            // Only click mode uses the ray; hover mode leaves it default.
            Ray mouseRay = new Ray();
            if (!abIsHover)
                mouseRay = GetRayFromScreenPos(aiMouseX, aiMouseY);
            
            for (int i = 0; i < cCollectables.Length; ++i)
            {
                CollectableComponent cComp = cCollectables[i];

                if (abIsHover && !cComp.CanCollectFromHover)
                    continue;

                if (cComp.IsCollected)
                    continue;

                Entity entityCollectable = cComp.Parent;
                Transform transformCollectable = entityCollectable.As<Transform>();
                bool collisionFound = false;
                SimpleCollidable[] cCollidables = cComp.Parent.AsAll<SimpleCollidable>();
                if (cCollidables != null)
                {
                    for (int c = 0; c < cCollidables.Length; ++c)
                    {
                        SimpleCollidable col = cCollidables[c];

                        // After a hit the remaining collidables of this item are skipped, and
                        // non-clickable ones never count.
                        if ((collisionFound) || (!col.CanBeClicked))
                            continue;

                        if ((abIsHover) && (col.TestSegmentIntersect(posPrevHover, posHover)))
                        {
                            collisionFound = true;
                        }
                        else if (!abIsHover && col.TestRayIntersection(mouseRay.Position, mouseRay.Direction))
                        {
                            collisionFound = true;
                        }
                    }
                }
                else // no collidables to search on, fall back on IsInside
                {
                    if (cComp.IsInside(pos))
                        collisionFound = true;
                }

                if (collisionFound)
                {
                    cComp.Collect();
                    bCollectedSomething = true;
                    if (!abIsHover)
                        return true;
                }
            }
            return bCollectedSomething;
        }

        /// <summary>
        /// Hover collection runs first, before the pause and start checks, because
        /// CheckCollectables applies its own rule. Then a carried block follows the pointer;
        /// otherwise tree hover, the grid highlight, and tower and rock hovers are updated.
        /// </summary>
        public override void OnMouseMove(int deltaX, int deltaY, int absX, int absY)
        {
            CheckCollectables(true, absX, absY, deltaX, deltaY);

            if ((!GameStarted) || (IsPaused)) return;
            
            _LastMousePos.X = absX;
            _LastMousePos.Y = absY;

            if (_CurBlock != null)
            {
                UpdateBlockPosition(absX, absY);
            }
            else
            {
                Vector3 posAtPlane = CastAtPlane(absX, absY, _YPlane);
                Point hoverGridPos = LevelState.Instance.PosToGrid(posAtPlane);

                // ask for active avatar for a highlit or targeted resource to override our normal behavior
                var hoverTree = GetMouseOverTree(absX, absY);
                if (hoverTree == null)
                {
                    hoverTree = LevelState.Instance.GetObjectAt(hoverGridPos) as Resource;
                }

                // A tree being consumed counts as no hover. Entering a new tree calls OnEnterHover
                // on it before OnExitHover on the old one; staying on the same tree does nothing.
                if ((hoverTree != null) && (!hoverTree.IsBeingConsumed))
                {                    
                    if (hoverTree != _HoverTree)
                    {
                        hoverTree.OnEnterHover();
                        if (_HoverTree != null)
                        {
                            _HoverTree.OnExitHover();
                        }

                        _HoverTree = hoverTree;
                    }
                }
                else
                {
                    if (_HoverTree != null)
                    {
                        _HoverTree.OnExitHover();
                    }

                    _HoverTree = null;
                }

                if (_Highlight != null)
                {
                    // The highlight snaps to the hovered tree's cell when there is one, otherwise
                    // to the cell under the pointer.
                    _Highlight.GridPos = (_HoverTree != null) ? _HoverTree.GridLocation : hoverGridPos;
                }

                CheckTowerHover(hoverGridPos);
                CheckRockHover(hoverGridPos);                    
            }
        }

        /// <summary>
        /// Screen-coordinate entry used on mouse down; does nothing unless the button is held and
        /// no block is carried.
        /// </summary>
        private void CheckTowerHover(int mouseX, int mouseY)
        {
            if ((!_MouseIsDown) || (_CurBlock != null)) return;

            Vector3 posAtPlane = CastAtPlane(mouseX, mouseY, _YPlane);
            Point hoverGridPos = LevelState.Instance.PosToGrid(posAtPlane);

            CheckTowerHover(hoverGridPos);
        }

        /// <summary>
        /// Rock hover runs only while the game is active; moving to a different rock unhovers the
        /// old one first, and any non-rock cell clears the hover.
        /// </summary>
        private void CheckRockHover(Point gridPos)
        {
            if (IsPaused || !GameStarted || IsAvatarInputOff) return;
            
            GridObject obj = LevelState.Instance.GetObjectAt(gridPos);
            if (obj is BreakableRock)
            {
                BreakableRock rock = (obj as BreakableRock);
                if (rock != _LastRockHovered)
                {
                    if (_LastRockHovered != null)
                    {
                        UnHoverLastRock();                        
                    }

                    rock.HandleHover();
                    _LastRockHovered = rock;
                }
            }
            else UnHoverLastRock();                
        }

        /// <summary>
        /// Safe to call with nothing hovered; always leaves no rock recorded.
        /// </summary>
        private void UnHoverLastRock()
        {
            if (_LastRockHovered != null)
            {
                _LastRockHovered.UnHover();                
            }

            _LastRockHovered = null;
        
        }

        /// <summary>
        /// Shows a tower's targets only while the button is held in an active game; each call over
        /// a tower also raises the click-tower voice event, and any other cell clears the tower
        /// hover.
        /// </summary>
        private void CheckTowerHover(Point gridPos)
        {
            if ((IsPaused) || (!GameStarted) || (IsAvatarInputOff)) return;            
            
            if (!_MouseIsDown) { return; }
            
            if (HandleTowerHover(gridPos))
            {
                GopherVO.Instance.CheckVOEvent("avatar_clickTowerVO");
                return;
            }
            
            UnHoverLastTower();
        }

        /// <summary>
        /// Hiding the targets also resets the path squares, since HandleTowerHover highlighted them
        /// for this tower.
        /// </summary>
        private void UnHoverLastTower()
        {
            if (_LastTowerHovered != null)
            {
                _LastTowerHovered.SetGridTargetsVisibility(false, _DefaultClickHighlightFadeTime);
                TurnOffPathMaterials();
            }

            _LastTowerHovered = null;
        }

        /// <summary>
        /// The carried block follows only the touch that picked it up; other touches and paused or
        /// unstarted states return false so other handlers can use them.
        /// </summary>
        public override bool OnTouchMoved(int touchIndex, int deltaX, int deltaY, int absX, int absY)
        {
            CheckCollectables(true, absX, absY, deltaX, deltaY);

            if ((IsPaused) || (!GameStarted)) return false;

            if ((_CurBlock != null) && (_BlockTouch == touchIndex))
            {
                _LastMousePos.X = absX;
                _LastMousePos.Y = absY;
                UpdateBlockPosition(absX, absY);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A two-finger swipe from a touch other than the one holding the block rotates it: a right
        /// swipe passes true, a left swipe false, and other directions are ignored.
        /// </summary>
        public override void OnGesture(int touchIndex, GestureType type, GestureDirection direction)
        {
            Logger.Trace("Got gesture: {0}, {1}, {2}", touchIndex, type, direction);

            if (((type == GestureType.TWO_FINGER_SWIPE) && (_CurBlock != null) &&
                    (touchIndex != _BlockTouch)))
            {
                if ((direction == GestureDirection.SWIPE_LEFT) ||
                    (direction == GestureDirection.SWIPE_RIGHT))
                {
                    RotateCurrentBlock(_LastMousePos.X, _LastMousePos.Y, direction == GestureDirection.SWIPE_RIGHT);
                }
            }
        }

        /// <summary>
        /// Sets GameOver (so IsPaused becomes true while components keep updating), stores the
        /// result and starts the end delay that Update counts down. A loss also fades the music and
        /// plays the lose cues. Towers play their end animation, 20 or more nuts sets the
        /// "over_20_coconuts" profile property, then achievements are checked and stats committed.
        /// </summary>
        public void OnGameOver(bool isWin)
        {
            PauseGame(PauseFlags.GameOver);
            _bIsWin = isWin;
            _EndDelayTimer = GameConfig.Instance.WIN_LOSE_DELAY;
            if (!isWin)
            {
                MusicMgr.FadeOutMusic();

                Interop.PlaySoundCue("lose_music");
                Interop.PlaySoundCue("lose_sfx");
                Interop.PlaySoundCue("lose_voice");
            }

            Hud.Instance.ShowPauseButton(false);
            DestroyHighlighting();

            TowerBase[] towers = EntityManager.GetAllComponents<TowerBase>();
            if (towers != null)
            {
                foreach (TowerBase tower in towers)
                {
                    tower.PlayGameOverAnim(isWin);
                }
            }

            if (PlayerStateLevel.Instance.NumNuts >= 20)
            {
                PlayerProfile.Instance.SetProperty("over_20_coconuts");
            }

            LevelState.Instance.CheckAllLevelAchievements();

            AresPlatform.CommitStats();
        }

        /// <summary>
        /// Ends the level as a win without starting the end delay: the build is cancelled, the
        /// carried-block reference dropped and the timer set negative, so Update does not call
        /// OnLevelFinished until OnGameOver runs.
        /// </summary>
        public void KillLastDino()
        {
            PauseGame(PauseFlags.GameOver);
            _bIsWin = true;
            Hud.Instance.CancelTowerBuild(false);
           _CurBlock = null;

            _EndDelayTimer = -1.0f;

            Tutorial.Instance.OnAllDinosKilled();
            MessagesPanel.Standard.HideMessage(true);
            DestroyHighlighting();
        }

        /// <summary>
        /// Destroys the grid highlight entity and ends any tree hover; after this OnMouseMove skips
        /// the highlight because _Highlight is null.
        /// </summary>
        public void DestroyHighlighting()
        {
            if (_Highlight != null)
            {
                DestroyEntity(_Highlight.Parent);
                _Highlight = null;
            }

            if (_HoverTree != null)
            {
                _HoverTree.OnExitHover();
                _HoverTree = null;
            }
        }

        /// <summary>
        /// Moves the carried block to the grid cell under the pointer, refreshes its placement
        /// validity and indicators, and highlights path squares its collidables would affect, but
        /// only when the block is in bounds and its footprint is valid. With no block it just hides
        /// the HUD's placement feedback.
        /// </summary>
        private void UpdateBlockPosition(int absX, int absY)
        {
            // Remove whatever highlights we previously produced
            if (_CurBlock == null)
            {
                Hud.Instance.HideCardPlacementFeedback();
                return;
            }

            Transform aTransform = _CurBlock.Parent.As<Transform>();
            if (aTransform == null) return;

            // Cast onto a fresh y = 0 plane, not the hover plane, so the block sits on the ground.
            Plane plane = new Plane(0.0f, 1.0f, 0.0f, 0.0f);
            Vector3 posAtPlane = CastAtPlane(absX, absY, plane);
            // Not clamped: off the grid the block is out of bounds, its card shows again and a
            // click there puts the card back in the hand.
            Point gridPos = LevelState.Instance.PosToGrid(posAtPlane, true);
            _CurBlock.SetPosition(gridPos);

            // True exactly when CanPlaceObject returned no point-hit array, the same case
            // HandleBlock handles by cancelling the build.
            bool bOutOfBounds = UpdateBlockValidity();

            var gti = _CurBlock.Parent.As<GridTargetIndicator>();
            if (gti != null)
            {
                gti.IsOutOfBounds = bOutOfBounds;
            }

            var range = _CurBlock.Parent.As<RangeIndicator>();
            if (range != null)
            {
                range.Visible = !bOutOfBounds;                
            }

            FootprintComponent partFoot = _CurBlock.Parent.As<FootprintComponent>();
            bool bPathChange = !bOutOfBounds && partFoot.ValidLocation;
            if(!bPathChange)
            {
                TurnOffPathMaterials();
            }
            else
            {                
                UpdatePathMaterials(TestAffectedSquares(_CurBlock));
            }
        }

        /// <summary>
        /// Returns true when no block is carried or CanPlaceObject reports no point hits; the hit
        /// array, possibly null, goes to the footprint so it can mark each point, and the HUD gets
        /// the same result.
        /// </summary>
        public bool UpdateBlockValidity()
        {
            bool valid = true;
            if (_CurBlock != null)
            {
                bool[] pointHits = null;                
                LevelState.Instance.CanPlaceObject(_CurBlock, true, out pointHits);
                valid = (pointHits == null);
                Hud.Instance.UpdateCardPlacementFeedback(true, valid);

                FootprintComponent aComp = _CurBlock.Parent.As<FootprintComponent>();
                if (aComp != null)
                {
                    aComp.UpdateValid(pointHits);
                }
            }

            return valid;
        }

        /// <summary>
        /// Returns the path-node cells that the object would touch. The object's own collidables,
        /// plus those of a tower's child turrets, are collected, then the test square is moved onto
        /// every path node and the cell is recorded if any collidable hits it. Cost is every cell
        /// times the collidables, e.g. a 10 by 8 grid scans 80 cells.
        /// </summary>
        public List<Point> TestAffectedSquares(GridObject aGridObject)
        {
            List<Point> returnResults = new List<Point>();

            List<SimpleCollidable> testCollidables = new List<SimpleCollidable>();
            // add all static collidables to test
            SimpleCollidable[] cTestCollidables = aGridObject.Parent.AsAll<SimpleCollidable>();
            if (cTestCollidables != null)
            {                
                testCollidables.AddRange(cTestCollidables);
            }

            // if there are collidables on children (i.e. a turret) then add those too
            if (aGridObject is TowerBase)
            {                
                foreach (Entity child in (aGridObject as TowerBase).ChildTurrets)
                {
                    cTestCollidables = child.AsAll<SimpleCollidable>();
                    if (cTestCollidables != null)
                    {
                        testCollidables.AddRange(cTestCollidables);
                    }
                }
                
            }

            SimpleCollidable testCollidable = _TestSquare.As<SimpleCollidable>();
            Transform testTransform = _TestSquare.As<Transform>();
            Logger.Assert(testCollidable != null, "Couldn't find SimpleCollidable to test for range indicator!");

            // Point is a struct, so Add stores a copy and advancing the loop does not change
            // points already in the list.
            Point gridPos = new Point();            
            for (gridPos.X = 0; gridPos.X < LevelState.Instance.LevelBounds.X; ++gridPos.X)
            {
                for (gridPos.Y = 0; gridPos.Y < LevelState.Instance.LevelBounds.Y; ++gridPos.Y)
                {
                    GridObject aObject = LevelState.Instance.GetObjectAt(gridPos);
                    if ((aObject != null) && (aObject.IsPathNode))
                    {
                        testTransform.Pos = LevelState.Instance.GridToPos(gridPos);
                        bool colliding = false;
                        // The loop stops at the first collision, so each cell is added at most
                        // once.
                        for (int i = 0; (i < testCollidables.Count) && (!colliding); ++i)
                        {
                            SimpleCollidable col = testCollidables[i];
                            if (col.TestCollision(testCollidable))
                            {
                                colliding = true;
                                returnResults.Add(gridPos);
                            }
                        }
                    }
                }
            }

            return returnResults;
        }

        /// <summary>
        /// Marks every path node as modified and then turns them all off, which sets every path
        /// square to the default material once.
        /// </summary>
        public void InitPathMaterials()
        {
            Point testPoint = new Point();
            for (testPoint.X = 0; testPoint.X < LevelState.Instance.LevelBounds.X; ++testPoint.X)
            {
                for (testPoint.Y = 0; testPoint.Y < LevelState.Instance.LevelBounds.Y; ++testPoint.Y)
                {
                    GridObject aObject = LevelState.Instance.GetObjectAt(testPoint);
                    if ((aObject != null) && (aObject.IsPathNode))
                    {
                        _ModifiedPathSquares.Add(testPoint);
                    }
                }
            }

            TurnOffPathMaterials();            
        }

        /// <summary>
        /// Skips the material pass when nothing is highlighted, but always stops any pending fade.
        /// </summary>
        private void TurnOffPathMaterials()
        {
            if (_ModifiedPathSquares.Count > 0)
            {
                UpdatePathMaterials(new List<Point>());
            }

            _PathClickHighlightFadeTime = 0.0f;
        }

        /// <summary>
        /// Compares the new active set against _ModifiedPathSquares. Example: modified {A,B},
        /// active {B,C}: A gets the default material and is dropped, B is left alone, C gets the
        /// highlight and is added, leaving {B,C}. It removes entries from aActivePoints, so callers
        /// pass lists they do not reuse.
        /// </summary>
        private void UpdatePathMaterials(List<Point> aActivePoints, float fFadeTime = 0.0f)
        {
            List<Point> offList = new List<Point>();

            foreach (Point aPoint in _ModifiedPathSquares)
            {
                if (aActivePoints.Contains(aPoint))
                {
                    aActivePoints.Remove(aPoint);
                }
                else
                {
                    offList.Add(aPoint);
                }
            }

            // Removals are gathered in offList first because _ModifiedPathSquares cannot be
            // changed while the foreach above enumerates it.
            foreach (Point aPoint in offList)
            {
                UpdateMaterialForPathSquare(aPoint, _PathMaterial);
                _ModifiedPathSquares.Remove(aPoint);
            }

            foreach (Point aPoint in aActivePoints)
            {
                UpdateMaterialForPathSquare(aPoint, "Path_Mat_Highlight");
                _ModifiedPathSquares.Add(aPoint);
            }

            // A fade time of zero keeps the highlight until the next update; a positive one lets
            // Update clear it.
            _PathClickHighlightFadeTime = fFadeTime;
        }

        private void UpdateMaterialForPathSquare(Point aPoint, string asMaterial)
        {
            // Empty cells are skipped; an occupied cell must have an OgreEntityComponent to
            // receive the material.
            GridObject aObject = LevelState.Instance.GetObjectAt(aPoint);

            if (aObject != null)
            {
                OgreEntityComponent cOgreComp = aObject.Parent.As<OgreEntityComponent>();
                Logger.Assert(cOgreComp != null, "Couldn't find OgreEntityComponent for path square " + aObject + " at " + aPoint);
                cOgreComp.SetMaterial(asMaterial);
            }
        }

        /// <summary>
        /// Per-frame order: base panel, music, voice events, tutorial, game time, path-highlight
        /// fade, end-of-level delay, then the optional frame-rate throttle.
        /// </summary>
        public override void Update(float t, float dt)
        {
            base.Update(t, dt);

            MusicMgr.Update(dt);

            if (GopherVO.Instance != null)
                GopherVO.Instance.Update(dt);

            if (Tutorial.Instance != null)
                Tutorial.Instance.Update(dt);

            // deal with keeping track of elapsed time
            if (!IsPaused)
                _ElapsedGameTime += dt;

            // fading path squares?
            if (_PathClickHighlightFadeTime > 0.0f)
            {
                _PathClickHighlightFadeTime -= dt;
                if (_PathClickHighlightFadeTime <= 0.0f)
                {
                    UpdatePathMaterials(new List<Point>());
                }
            }

            // if win/lose, wait for a second so player can see that he lined up the last dino
            if (IsGameOver && (_EndDelayTimer > 0.0f) && !WaitForCard)
            {
                if (!IsWin || (EntityManager.GetAllComponents<CollectableComponent>() == null))
                {
                    // collectables go away, then wait for a sec
                    _EndDelayTimer -= dt;

                    if (_EndDelayTimer <= 0.0f)
                    {
                        Logger.Trace("GAMEOVERNOW");
                        Hud.Instance.OnLevelFinished();
                    }
                }
            }

            if (GameConfig.Instance.FRAMERATE_KILLER_ENABLED)
            {
                Logger.Log("FRAMERATE_KILLER_ENABLED");
                // Deliberately sleeps 100 ms per frame while the setting is on.
                System.Threading.Thread.Sleep(100);
            }
        }

        #endregion

        #region Card Placement

        /// <summary>
        /// Drops any carried block first, so choosing the same card again just puts it back. A
        /// placeable card creates its tower entity, adds footprint components from the tower's
        /// FootprintType config and remembers the touch; any card becomes current and the HUD shows
        /// carrying.
        /// </summary>
        public void InstantiateCarriedBlock(CardInfo aNewCard, int aTouchIndex)
        {
            CardInfo prevCard = _CurrentCard;
            DestroyCarriedBlock();

            // prevCard was read before DestroyCarriedBlock cleared _CurrentCard, so this compares
            // against the card that was held.
            if (prevCard == aNewCard)
            {
                return;
            }

            if (aNewCard.IsPlaceable)
            {
                Entity aBlockEntity = Instance.CreateEntityFromType(aNewCard.TowerType);

                JsonData footprintConfig = Config.GetObjectFromPath(aBlockEntity.As<TowerBase>().FootprintType);
                EntityManager.AddComponentsFromConfig(aBlockEntity._iId, footprintConfig.ToJson());

                _CurBlock = aBlockEntity.As<TowerBase>();
                Tutorial.Instance.OnTowerCreated(aNewCard);
                _BlockTouch = aTouchIndex;
            }

            _CurrentCard = aNewCard;
            Hud.Instance.SetCarryingBlock(true);        
    
            // Places the new block under the last pointer position right away, before the next
            // move event.
            UpdateBlockPosition(_LastMousePos.X, _LastMousePos.Y);
        }

        /// <summary>
        /// Does nothing when no block is carried; otherwise destroys the block entity and resets
        /// the HUD, tutorial, card and path highlights.
        /// </summary>
        public void DestroyCarriedBlock()
        {
            if (_CurBlock == null) return;

            Instance.DestroyEntity(_CurBlock.Parent);
            _CurBlock = null;
            Hud.Instance.SetCarryingBlock(false);
            Tutorial.Instance.OnTowerDestroyed();

            _CurrentCard = null;

            TurnOffPathMaterials();
        }

        /// <summary>
        /// Returns false with no block so normal click handling runs. With no point hits the build
        /// is cancelled and the click consumed; a valid footprint buys the card. Otherwise it
        /// returns false and the block stays carried.
        /// </summary>
        public bool HandleBlock(Point gridPos)
        {
            if (_CurBlock == null) return false;

            bool[] pointHits = null;
            
            LevelState.Instance.CanPlaceObject(_CurBlock, true, out pointHits);
            if (pointHits == null)
            {
                Hud.Instance.CancelTowerBuild(true);
                return true;
            }

            FootprintComponent partFoot = _CurBlock.Parent.As<FootprintComponent>();
            if ((partFoot != null) && (partFoot.ValidLocation))
            {
                PurchaseCurrentCard();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expects both a carried block and a current card. Buys the card and sends "CardPurchased"
        /// to the block; a placeable card is put on the grid, every avatar checks whether it must
        /// move, and the tutorial is told. Carrying state and path highlights are then reset.
        /// </summary>
        public void PurchaseCurrentCard()
        {                                   
            PlayerStateLevel.Instance.BuyCard(_CurrentCard);

            _CurBlock.Parent.SendMessage("CardPurchased");

            if (_CurrentCard.IsPlaceable)
            {
                Interop.PlaySoundCue("place_weapon");
                LevelState.Instance.PlaceOnGrid(_CurBlock);
                Avatar.ApplyToAllAvatars((Avatar.AvatarVoidFunction)delegate(Avatar x) { x.CheckForDisplacement(); });

                Tutorial.Instance.OnTowerStartPlace();
            }

            Hud.Instance.SetCarryingBlock(false);
            _CurBlock = null;
            _CurrentCard = null;

            TurnOffPathMaterials();
        }

        /// <summary>
        /// Plays the shake only if this panel defines the "camera_shake" sequence.
        /// </summary>
        public void DoCameraShake()
        {
            if (HasAnimSequence("camera_shake"))
                StartAnimSequence("camera_shake");
        }

        /// <summary>
        /// Ignored with no block or for Power cards. Rotation is followed by a position update so
        /// validity, indicators and path highlights match the new orientation.
        /// </summary>
        public void RotateCurrentBlock(int x, int y, bool abRotateRight = true)
        {
            if ((_CurBlock == null) || (_CurrentCard.Type == CardType.Power))
            {
                return;
            }

            if (_CurBlock != null)
            {
                _CurBlock.Rotate(abRotateRight);
                UpdateBlockPosition(x, y);

                if (_CurrentCard.Type == CardType.Tower)
                {
                    Tutorial.Instance.OnTowerRotated(_CurBlock.Parent.As<TowerBase>());
                }
            }
        }

        #endregion

        #region Mouse Click Processing

        /// <summary>
        /// Returns the first resource hit by the camera ray that no avatar is already harvesting,
        /// or null when picking is disabled or nothing is hit.
        /// </summary>
        private Resource GetMouseOverTree(int mouseX, int mouseY)
        {
            if (!GameConfig.Instance.USE_RESOURCE_PICKING)
                return null;

            var trees = EntityManager.GetAllComponents<Resource>();        
            if (trees != null)
            {
                Ray mouseRay = GetRayFromScreenPos(mouseX, mouseY);
                Avatar.AvatarBoolFunction activeAvatarCheck = null;

                for (int i = 0; i < trees.Length; ++i)
                {
                    if (trees[i].DoesRayIntersect(mouseRay))
                    {
                        // see if someone wants it highlighted or targeted
                        if (activeAvatarCheck == null)
                            activeAvatarCheck = (x => x.IsHarvestingResource(trees[i]));
                        if (Avatar.ApplyToAllAvatars(activeAvatarCheck, false))
                            continue;
                        return trees[i];                        
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first dino with a clickable collidable hit by the camera ray, in the order
        /// EntityManager returns them.
        /// </summary>
        private DinoState GetMouseOverDino(int mouseX, int mouseY)
        {
            DinoState[] dinos = EntityManager.GetAllComponents<DinoState>();
            if (dinos != null)
            {
                Ray mouseRay = GetRayFromScreenPos(mouseX, mouseY);
                for (int i = 0; i < dinos.Length; ++i)
                {
                    SimpleCollidable[] cCollidables = dinos[i].Parent.AsAll<SimpleCollidable>();
                    if (cCollidables != null)
                    {
                        foreach (SimpleCollidable col in cCollidables)
                        {
                            if ((col.CanBeClicked) && (col.TestRayIntersection(mouseRay.Position, mouseRay.Direction)))
                            {
                                return dinos[i];
                            }
                        }
                    }
                    
                }
            }
            return null;
        }

        /// <summary>
        /// A ray-picked tree is harvested either by the level's avatar or directly, depending on
        /// HARVEST_WITH_AVATAR.
        /// </summary>
        public bool HandleResourceClick(int mouseX, int mouseY)
        {
            var tree = GetMouseOverTree(mouseX, mouseY);
            if (tree == null)
                return false;

            if (GameConfig.Instance.HARVEST_WITH_AVATAR)
            {
                LevelState.Instance.Avatar.HarvestResource(tree);
            }
            else
            {
                tree.SelectForHarvesting();
                tree.StartHarvest();
            }
            return true;
        }

        /// <summary>
        /// Sends the level's avatar after the dino under the pointer; returns false when none is
        /// hit.
        /// </summary>
        public bool HandleDinoClick(int mouseX, int mouseY)
        {
            var dino = GetMouseOverDino(mouseX, mouseY);
            if (dino == null)
                return false;

            LevelState.Instance.Avatar.ChaseDino(dino);
            return true;
        }

        /// <summary>
        /// Grid-cell counterpart of HandleResourceClick; a resource already being consumed is not
        /// clicked again and the click falls through.
        /// </summary>
        public bool GatherResource(Point gridPos)
        {
            LevelState level = LevelState.Instance;
            Resource atPoint = level.GetObjectAt(gridPos) as Resource;
            if ((atPoint != null) && (!atPoint.IsBeingConsumed))
            {
                if (GameConfig.Instance.HARVEST_WITH_AVATAR)
                {
                    level.Avatar.HarvestResource(atPoint);
                }
                else
                {
                    atPoint.SelectForHarvesting();
                    atPoint.StartHarvest();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Already broken rocks are ignored. Rocks that need the avatar play its voice event and
        /// send the avatar; others start breaking at once.
        /// </summary>
        public bool BreakRock(Point gridPos)
        {
            LevelState level = LevelState.Instance;
            BreakableRock atPoint = level.GetObjectAt(gridPos) as BreakableRock;
            if ((atPoint != null) && (!atPoint.IsBroken))
            {
                if (atPoint.RequiresAvatar)
                {
                    GopherVO.Instance.CheckVOEvent(atPoint.AvatarVOSound);
                    level.Avatar.StartBreakRock(atPoint);
                }
                else
                {
                    atPoint.StartBreaking();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shows the tower's targets and highlights the path squares it affects with the default
        /// fade time, hiding the previous tower's targets if a different tower was hovered.
        /// </summary>
        public bool HandleTowerHover(Point gridPos)
        {
            LevelState level = LevelState.Instance;
            TowerBase tower = level.GetObjectAt(gridPos) as TowerBase;
            if (tower != null)
            {
                tower.SetGridTargetsVisibility(true, _DefaultClickHighlightFadeTime);
                UpdatePathMaterials(TestAffectedSquares(tower), _DefaultClickHighlightFadeTime);

                if ((_LastTowerHovered != null) && (_LastTowerHovered != tower))
                {
                    _LastTowerHovered.SetGridTargetsVisibility(false, _DefaultClickHighlightFadeTime);
                }

                _LastTowerHovered = tower;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Casts onto the y = 0 ground plane.
        /// </summary>
        public Vector3 CastAtWorld(int x, int y)
        {
            return CastAtPlane(x, y, _YPlane);
        }
        /// <summary>
        /// Fallback at the end of click handling: the avatar walks to the world position of the
        /// clicked cell.
        /// </summary>
        private void ClickGridSquare(Point gridPos)
        {
            Vector3 pos = LevelState.Instance.GridToPos(gridPos);

            // move the avatar there
            LevelState.Instance.Avatar.MoveToTarget(pos);
        }

        /// <summary>
        /// Used by the damage cheat; each dino is hit with the source "cheat".
        /// </summary>
        private void DamageAllDinos(float fValue)
        {
            DinoState[] dinos = EntityManager.GetAllComponents<DinoState>();

            if (dinos == null)
                return;

            foreach (DinoState dino in dinos)
            {
                dino.OnHit(fValue, "cheat");
            }
        }

        /// <summary>
        /// The avatar is assumed to exist at index 0. Entries in the towers and dinos arrays are
        /// separated by commas.
        /// </summary>
        public string Serialize()
        {
            // Writes JSON by hand as {"avatar": ..., "towers": [...], "dinos": [...]}. Each
            // entity's own serialized JSON is inserted; arrays are empty when no component exists.
            // A separator goes before every element that is not array[0], e.g. three towers give
            // "t1, t2, t3".
            StringBuilder serializeString = new StringBuilder();

            serializeString.Append(@"{ ""avatar"": ");
            Avatar aAvatar = EntityManager.GetAllComponents<Avatar>()[0];
            serializeString.Append(EntityManager.SerializeEntity(aAvatar.Parent._iId));
            serializeString.Append(@", ""towers"": [");

            TowerBase[] cTowers = EntityManager.GetAllComponents<TowerBase>();
            if (cTowers != null)
            {
                foreach (TowerBase tower in cTowers)
                {
                    if (tower != cTowers[0])
                        serializeString.Append(@", ");
                    serializeString.Append(EntityManager.SerializeEntity(tower.Parent._iId));
                }
            }
            serializeString.Append(@"]");
            serializeString.Append(@", ""dinos"": [");

            DinoState[] cDinos = EntityManager.GetAllComponents<DinoState>();
            if (cDinos != null)
            {
                foreach (DinoState dino in cDinos)
                {
                    if (dino != cDinos[0])
                        serializeString.Append(@", ");
                    serializeString.Append(EntityManager.SerializeEntity(dino.Parent._iId));
                }
            }
            serializeString.Append(@"]");
            serializeString.Append(@"}");

            return serializeString.ToString();
        }

        /// <summary>
        /// Parses the string with LitJson and writes the avatar data back into the existing avatar
        /// entity. Each saved tower is created from its data, placed on the grid and forced to
        /// finish its drop, and then the pause screen is opened.
        /// </summary>
        public void Deserialize(string asData)
        {
            // avatar
            JsonData levelData = JsonMapper.ToObject(asData);

            Avatar aAvatar = EntityManager.GetAllComponents<Avatar>()[0];
            EntityManager.DeserializeEntity(aAvatar.Parent._iId, levelData["avatar"].ToJson());

            foreach (JsonData towerData in levelData["towers"])
            {
                string entityType = (string)towerData["entity_type"];
                uint towerId = CreateAndDeserializeEntity(towerData.ToJson());

                Entity tower = new Entity(towerId);
                TowerBase aTower = tower.As<TowerBase>();
                LevelState.Instance.PlaceOnGrid(aTower);
                aTower.ForceDropFinish();
            }

            FlowManager.GotoScreen("pause_screen");
        }

        #endregion
    }
}
