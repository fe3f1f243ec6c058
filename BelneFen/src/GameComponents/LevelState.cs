/*
 * Holds the single live level. It reads the grid size, avatar spawn and dino path nodes from
 * creation data, and Init then builds the scene: it fills a two-dimensional GridObject array,
 * draws path tiles, places configured objects, rocks and the dino gate, puts the BBQ on the last
 * path node, and adds the avatar and the mines along the path. Placement goes through
 * CanPlaceObject and PlaceOnGrid, which turn world positions into cells with PosToGrid and
 * GridToPos and keep every footprint cell pointing at its object. A seeded System.Random drives
 * loot drops so they repeat for a given seed, and challenge data carries that seed. Update
 * animates mines by dino distance, while OnWin/OnLose, the achievement checks and the static Load
 * prefetch cover the rest of the level's life.
 */
using AresInterop;
using AresInterop.Flow;
using AresInterop.NativeComponents;
using BelneFen.GameComponents.Dinos;
using BelneFen.Panels;
using LitJson;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents
{
    // Level state component handles level logic:
    // - stores a grid of GridObjects by placing tiles on the grid
    // - Validates placement of grid objects
    // - Provides methods to check grid positions
    public class LevelState : AresScriptComponent
    {
        #region Members

        // grid of objects which can be moved
        private GridObject[,] _Grid;

        // Path nodes representing the dino path
        private Point[] _PathNodes;
        /// <summary>
        /// Entry i holds the Manhattan path length from node i to the last node, where the BBQ
        /// sits. CalculateBBQDistForPathPoints sizes and fills it, so once the constructor has run
        /// it has exactly one entry per path node.
        /// </summary>
        private List<float> _DistToGoalAtPathPoint;

        // Bounds of the level (maximum x, maximum y).
        // Note: all levels should start at (0,0).
        Point _LevelBounds;
        /// <summary>
        /// Shared level generator, rebuilt on every SetRandomSeed call; every caller draws from and
        /// advances one common sequence.
        /// </summary>
        public System.Random LevelRandom { get { return _LevelRandom; } }

        // Avatars and spawn locations
        protected Avatar _Avatar;
        /// <summary>
        /// Grid cell where Init places the avatar, read from the avatar_spawn pair in creation
        /// data.
        /// </summary>
        protected Point _AvatarSpawn;


        /// <summary>
        /// Number of mines SpawnMines lays along the path; it starts at 2 and is replaced by the
        /// optional mines value in creation data.
        /// </summary>
        protected int _NumMines;
        private System.Random _LevelRandom;
        /// <summary>
        /// Seed behind _LevelRandom and the base of every DropLoot seed; it holds -1 only until the
        /// constructor calls SetRandomSeed.
        /// </summary>
        private int _RandomSeed;

        // List of resources which may spawn in the level
        protected int _NumberResources;
        protected int _NumberResourcesHarvested;

        protected int _NumDinoWaves;

        /// <summary>
        /// Built by InitChallengeCreationData with version, level, world and random_seed; it stays
        /// null until then, and the assert there expects it to still be null.
        /// </summary>
        private JsonData _InfoForChallengeCreation = null;

        // Whether coins may be dropped as loot in this level
        public bool CanDropCoins;

        /// <summary>
        /// Read by other components through SpawnersActive; Init clears it and StartLevel sets it
        /// again.
        /// </summary>
        private bool _SpawnersActive;

        // The singleton instance
        private static LevelState s_Instance;
        #endregion

        #region Accessors

        // Returns the data for the current challenge level.
        // Use this to save off what the challenge was for posting.
        public JsonData InfoForChallengeCreation { get { return _InfoForChallengeCreation; } set { _InfoForChallengeCreation = value; } }

        public FixedWaveDinoSpawner Spawner
        {
            // Looks up the FixedWaveDinoSpawner on the same entity as this component on every
            // read, rather than caching a reference.
            get { return Parent.As<FixedWaveDinoSpawner>(); }
        }

        // Gets the singleton instance of the level state
        public static LevelState Instance
        {
            get
            {
                Logger.Assert(s_Instance != null, "Attempting to get instance of LevelState before it has been initialized!");
                return s_Instance;
            }
        }

        /// <summary>
        /// Lets callers test for a live level without tripping the assert in Instance; false before
        /// construction and after Die.
        /// </summary>
        public static bool Exists { get { return s_Instance != null; } }

        public int NumDinoWaves { get { return _NumDinoWaves; } set { _NumDinoWaves = value; } }
        public Point[] Path { get { return _PathNodes; } }
        public Point LevelBounds { get { return _LevelBounds; } }
        public Avatar Avatar { get { return _Avatar; } }
        public int NumberResources { get { return _NumberResources; } set { _NumberResources = value; } }
        public int NumberResourcesHarvested { get { return _NumberResourcesHarvested; } set { _NumberResourcesHarvested = value; } }
        public bool SpawnersActive
        {
            get { return _SpawnersActive; }
            set { _SpawnersActive = value; }
        }

        // A reference to the dino gate object, the first dino path node.
        private GameComponents.DinoGate _DinoGate;
        /// <summary>
        /// Assigned by SetupDinoGate during Init from the created gate entity.
        /// </summary>
        public GameComponents.DinoGate Gate { get { return _DinoGate; } set { _DinoGate = value; } }

        private List<string> _DinoEntityList;
        public List<string> DinoEntityList { get { return _DinoEntityList; } }
        public List<float> DistToGoalAtPathPoint { get { return _DistToGoalAtPathPoint; } }

        public List<string> DinoCategoryList
        {
            get
            {
                // Builds a new list on every read, keeping each category once in the order it is
                // first met; entries whose categories are A, B, A give [A, B].
                List<string> categories = new List<string>();
                string category;
                foreach (string configAddress in _DinoEntityList)
                {
                    category = DinoWave.GetDinoCategoryFromConfigAddress(configAddress);
                    if (!categories.Contains(category))
                    {
                        categories.Add(category);
                    }
                }

                return categories;
            }
        }

        /// <summary>
        /// Recomputed at the end of Init from DinoCategoryList through IsDinoABoss.
        /// </summary>
        private bool _HasBossInLevel = false;
        public bool HasBossInLevel { get { return _HasBossInLevel; } }

        /// <summary>
        /// The setter acts only on a real change. Any new value below 3 calls OnMineExplode on the
        /// first BBQ component found and passes the value to the HUD, while a change to 3 or more
        /// only updates the field. OnBBQHit sets 0, for example, which runs the BBQ and HUD calls
        /// before OnLose.
        /// </summary>
        public int NumSteaksLeft { get { return _NumSteaksLeft; }
                                   set { if (_NumSteaksLeft != value)
                                         {
                                             _NumSteaksLeft = value;
                                             if (_NumSteaksLeft < 3)
                                             {
                                                 GameComponents.BBQ[] bbqArray = (GameComponents.BBQ[])EntityManager.GetAllComponents<GameComponents.BBQ>();
                                                 if (bbqArray != null)
                                                 {
                                                     bbqArray[0].OnMineExplode();
                                                 }
                                                Panels.Hud.Instance.OnSteaksLeftChange(value);
                                             }
                                         }
                                       }
                                }

        public int RandomSeed { get { return _RandomSeed; } }

        /// <summary>
        /// Backing field for NumSteaksLeft; the constructor and Init write it directly so the
        /// setter's BBQ and HUD calls do not fire while loading.
        /// </summary>
        private int _NumSteaksLeft;
        #endregion

        #region Init

        // Construction
        public LevelState(Entity e, string aData)
            : base(e, aData)
        {
            // The constructor runs in a fixed order. The singleton is set before
            // InitChallengeCreationData, which reads LevelState.Instance. Path nodes are parsed
            // before CalculateBBQDistForPathPoints. A fresh seed is chosen before a challenge can
            // replace it with its saved one.
            _DistToGoalAtPathPoint = new List<float>();
            // A second construction only logs an error and still replaces the stored instance.
            if (s_Instance != null)
            {
                Logger.Error("Second instance of LevelState being initalized!?");
            }
            s_Instance = this;
            _NumMines = 2;
            _RandomSeed = -1;
            _SpawnersActive = true;
            _NumSteaksLeft = 3;

            _DinoEntityList = new List<string>();

            CanDropCoins = true;

            _DynamiteShakeDistances = new List<float>();

            GopherVO.Init();

            // Grid
            JsonData gridSize = _CreationData["grid_size"];
            // grid_size is [width, height]. These values become the exclusive bounds used by every
            // range check and the dimensions of _Grid.
            _LevelBounds = new Point( (int) gridSize[0], (int) gridSize[1] );

            // Level objects
            JsonData gridObjs = _CreationData["avatar_spawn"];
            _AvatarSpawn = new Point( (int) gridObjs[0], (int) gridObjs[1] );

            // Path
            JsonData path = _CreationData["path_nodes"];
            _PathNodes = new Point[path.Count]; 

            for(int i = 0; i < path.Count; ++i)
            {
                // Each node is an [x, y] pair. DrawPath, SpawnMines and CheckGauntletAchievement
                // step one cell at a time along a single axis between consecutive nodes.
                _PathNodes[i] = new Point((int)path[i][0], (int)path[i][1]);
            }

            CalculateBBQDistForPathPoints();

            // Number of mines
            _CreationData.SafeGet("mines", ref _NumMines);

            // Takes its seed from an unseeded System.Random, so normal levels differ from run to
            // run.
            SetRandomSeed();

            // Overrides the true set above: coins drop only once the player profile has recorded
            // the CAN_GET_COINS_FROM_DINOS event.
            CanDropCoins = PlayerProfile.Instance.HasDoneEvent(PlayerEvents.CAN_GET_COINS_FROM_DINOS);

            if(GameState.Instance.IsChallenge)
            {
                // Challenge runs reuse the saved seed, so DropLoot gives the same loot at the same
                // cells as when the challenge was created.
                LoadChallengeLevel(ChallengeManager.Instance.CurrentChallengeInfo);
            }
            // Runs after any challenge load, so the recorded random_seed is the one actually in
            // use.
            InitChallengeCreationData();
        }
 
        public void InitChallengeCreationData()
        {
            // Calling this twice without clearing _InfoForChallengeCreation trips this assert.
            Logger.Assert(_InfoForChallengeCreation == null, "Trying to initialize challenge data when we already have old data!");
            _InfoForChallengeCreation = new JsonData();
            InfoForChallengeCreation["version"] = 1;
            InfoForChallengeCreation["level"] = GameState.Instance.CurrentLevel;
            InfoForChallengeCreation["world"] = GameState.Instance.CurrentWorld;
            // Reads through Instance, which already refers to this object because the constructor
            // assigned s_Instance before calling here.
            InfoForChallengeCreation["random_seed"] = LevelState.Instance.RandomSeed;
        }

        public void LoadChallengeLevel(JsonData challengeData)
        {
            Logger.Assert(challengeData != null, "Given null challenge data!");
            // Only random_seed is taken from the challenge data; it rebuilds _LevelRandom with
            // that seed.
            SetRandomSeed((int)challengeData["random_seed"]);
        }

        private void CalculateBBQDistForPathPoints()
        {
            // The sum runs backwards from the BBQ, so each entry adds one segment length to the
            // entry after it. Nodes (0,0), (0,3), (2,3) give 5, 2, 0.
            Logger.Assert(_PathNodes.Length > 0, "Must have path nodes!");

            // Init the data to 0
            _DistToGoalAtPathPoint = new List<float>();
            // The zero fill comes first so the last entry, the BBQ node, stays 0 and the index i +
            // 1 below is always valid.
            for (int i = 0; i < _PathNodes.Length; ++i )
            {
                _DistToGoalAtPathPoint.Add(0);
            }

            // Calculate the lengths
            for(int i = _PathNodes.Length - 2; i >= 0; --i)
            {

                // Manhattan length of segment i; for an axis-aligned segment only one of the two
                // deltas is nonzero.
                float deltaX = System.Math.Abs(Path[i].X - Path[i + 1].X);
                float deltaY = System.Math.Abs(Path[i].Y - Path[i + 1].Y); 
                float dist = deltaX + deltaY;
                _DistToGoalAtPathPoint[i] = _DistToGoalAtPathPoint[i + 1] + 1f * dist;
            }
        }

        /// <summary>
        /// Order matters here. The grid array must exist before anything calls PlaceOnGrid, and
        /// path tiles go on the grid before configured objects so placement checks see them. The
        /// dino list is built last, after the level entities have been created.
        /// </summary>
        public override void Init()
        {
            // Reset through the field, not the setter, so no BBQ or HUD call fires while loading.
            _NumSteaksLeft = 3;
            // Generate the grid
            ResetGrid();

            // Draw the grid and the dino path
            if (GameConfig.Instance.DRAW_GRID)
            {
                DrawGrid();
            }

            // Each path tile is registered in _Grid through PlaceOnGrid, so later placement
            // checks, the gauntlet check and LineOfSightPathPoints find path-node objects on those
            // cells.
            DrawPath();
            PlaceGridObjects();
            PlaceRocks();

            // The gate entity comes from the dino_gate template and is moved to the scene node of
            // the same name.
            SetupDinoGate();

            PlaceDynamicEntities();

            JsonData shakeData = null;
            // dynamite_shake_distance is optional. Its values drive the staged mine animation in
            // CheckDinosNearDynamite; without it the mines never change animation there.
            if( Panels.Game.Instance.LevelConfig.SafeGet("dynamite_shake_distance", ref shakeData) )
            {
                Logger.Assert(shakeData.IsArray, "Level dynamite shake distance must be an array of values.");
                foreach( JsonData jd in shakeData )
                {
                    _DynamiteShakeDistances.Add( (float) jd );
                }
            }

            AresInterop.Interop.PlaySoundCue("ambience_" + GameState.Instance.CurrentWorld);

            MusicMgr.PlayLevelIntroMusic();
            BeamBehavior.loopCounter = 0;

            // Spawn the BBQ target
            const string bbqSpawnPoint = "level/bbq";
            // Veggie mode swaps in level/veggie_bbq; otherwise the level/bbq type is used.
            Entity bbqEntity = Panels.Game.Instance.CreateEntityFromType(PlayerProfile.Instance.VeggieModeActive ? "level/veggie_bbq" : bbqSpawnPoint);
            Transform bbqTransform = bbqEntity.As<Transform>();

            // move the BBQ to the last path location
            Point bbqLocation = _PathNodes[_PathNodes.Length - 1];
            // The BBQ sits on the final path node, the same cell IsBBQLocation tests and the one
            // whose _DistToGoalAtPathPoint entry is 0.
            bbqTransform.Pos = GridToPos(bbqLocation);

            // Init avatar spawn
            GameComponents.Avatar.GopherTargets.Clear();
            // GopherTargets is a static list on Avatar; it is emptied before this level's avatar
            // is created.
            Entity avatarEntity = Panels.Game.Instance.CreateEntityFromType("avatar/avatar");
            Transform avatarTransform = avatarEntity.As<Transform>();
            avatarTransform.Pos = GridToPos(_AvatarSpawn);

            // Stored here; PlaceGridObjects calls made after this point use it for
            // CheckForDisplacement.
            _Avatar = avatarEntity.As<Avatar>();

            // Spawn mines
            SpawnMines(_NumMines);

            // Spawners stay inactive until the level is started
            SpawnersActive = false;

            // A new sound manager replaces the static instance. Update calls it every frame, so
            // Update depends on Init having run.
            Dinos.DinoSoundManager.Instance = new Dinos.DinoSoundManager();

            // Every FixedWaveDinoSpawner in the entity manager appends to the same list through
            // PopulateDinoList.
            _DinoEntityList = GenerateDinoList();

            _HasBossInLevel = false;
            // A single boss category is enough to set the flag; the loop does not stop early.
            foreach ( string categoryName in DinoCategoryList )
            {
                if (IsDinoABoss(categoryName))
                {
                    _HasBossInLevel = true;
                }
            }
        }
        
        private void SetRandomSeed()
        {
            // The unseeded generator only draws a seed. The overload below then rebuilds
            // _LevelRandom from that seed, so the level's sequence can be reproduced from
            // RandomSeed.
            _LevelRandom = new System.Random();
            SetRandomSeed(_LevelRandom.Next());
        }
        private void SetRandomSeed(int aRandomSeed)
        {
            Logger.Trace("ResourceSpawner(" + GetType().ToString() + ") random seed: " + aRandomSeed);
            // Both fields change together, so RandomSeed always names the seed of the current
            // _LevelRandom.
            _RandomSeed = aRandomSeed;
            _LevelRandom = new System.Random(aRandomSeed);
        }

        // Called when the player explicitly starts the level after loading
        public void StartLevel()
        {
            // The HUD must exist because StartLevel stores the loadout and shows the pause button
            // through it.
            Logger.Assert(Hud.Instance != null, "HUD must be initialized before starting the level!");

            Hud.Instance.StoreLoadoutInfo();

            Hud.Instance.ShowPauseButton(true);

            Logger.Log("Starting the level! world: " + GameState.Instance.CurrentWorld + " level: " + GameState.Instance.CurrentLevel);
            // Spawners become active here, before the GameNotStarted pause flag is lifted below.
            SpawnersActive = true;

            Panels.Tutorial.Instance.OnLevelStart();
            Panels.Game.Instance.UnpauseGame(Panels.Game.PauseFlags.GameNotStarted);

            MusicMgr.StartLevel();
        }
        #endregion

        #region Update/Messaging

        // Update all unit components
        public override void Update(float t, float dt)
        {
            // Relies on Init having created DinoSoundManager.Instance.
            Dinos.DinoSoundManager.Instance.Update(t, dt);
            CheckDinosNearDynamite();
        }

        private void CheckDinosNearDynamite()
        {
            // Mines change animation by how close the leading dino is. Entries rejected by
            // DinoState.IsStateInvalid are dropped first. With fewer than two valid dinos the
            // distance stays float.MaxValue and no stage matches. Otherwise the distance of the
            // first dino after sorting is reduced by one per steak beyond the first, so with 3
            // steaks a dino 7 from the goal counts as 5.
            GameComponents.DinoState[] dinoStateArray = (GameComponents.DinoState[])EntityManager.GetAllComponents<GameComponents.DinoState>();
            if (dinoStateArray != null)
            {
                List<DinoState> dinosInLevel = new List<DinoState>(dinoStateArray);
                dinosInLevel.RemoveAll(DinoState.IsStateInvalid);

                // Find out which dinos are close to the BBQ
                float distToBBQ = float.MaxValue;
                if (dinosInLevel.Count > 1)
                {
                    dinosInLevel.Sort(AvatarWeapon.SortDinosByBBQDist);
                    DinoState firstDino = dinosInLevel[0];
                    distToBBQ = firstDino.GetDistanceFromGoal() - ((float)(LevelState.Instance.NumSteaksLeft - 1) * 1f);
                }

                // color the mines based on the distance of the closest dino
                int stage = _DynamiteShakeDistances.Count;
                foreach (float distance in _DynamiteShakeDistances)
                {
                    if (distToBBQ <= distance)
                    {
                        PlayMineAnimation("idle_" + stage.ToString("00"));
                        break;
                    }
                    --stage;
                }

                // When leaving threat range, return to default
                if( stage <= 0 && _DynamiteShakeDistances.Count > 0 && _LastThreatenDistance <= _DynamiteShakeDistances[_DynamiteShakeDistances.Count-1] )
                {
                    // Fires only when no stage matched and the previous frame's distance was
                    // within the last entry. With [2, 4, 6], a move from 5 to 7 plays default
                    // once, and later frames at 7 do not repeat it.
                    PlayMineAnimation("default");
                }
                // Remembered for the next frame's exit check above.
                _LastThreatenDistance = distToBBQ;
            }
        }

        private void PlayMineAnimation(string asAnimName)
        {
            // Applies to every mine that is not yet triggered and has an OgreEntityComponent;
            // triggered mines keep their current animation.
            Mine[] mines = (Mine[])EntityManager.GetAllComponents<Mine>();
            if(mines != null)
            {
                foreach(Mine mine in mines)
                {
                    if( !mine.Triggered )
                    {
                        var oec = mine.Parent.As<OgreEntityComponent>();
                        if(oec != null)
                        {
                            oec.PlayAnim( asAnimName, true );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Distance measured in the previous frame; starts at 0.
        /// </summary>
        private float _LastThreatenDistance = 0.0f;
        /// <summary>
        /// Filled once in Init from dynamite_shake_distance in config order, and that order decides
        /// which stage each distance reaches.
        /// </summary>
        private List<float> _DynamiteShakeDistances;
        // Handle any messages
        public override void HandleMessage(Message msg)
        {
         
        }

        public void Die() 
        {
            // Clears the singleton, so Exists turns false and a later level can be constructed
            // without the second-instance error.
            s_Instance = null;
        }

        private List<string> GenerateDinoList()
        {   
            List<string> dinoList = new List<string>();

            // Returns an empty list when no spawner components exist.
            FixedWaveDinoSpawner[] spawners = (FixedWaveDinoSpawner[])EntityManager.GetAllComponents<FixedWaveDinoSpawner>();
            if (spawners != null)
            {
                foreach (FixedWaveDinoSpawner spawner in spawners)
                {
                    spawner.PopulateDinoList(ref dinoList);
                }
            }

            return dinoList;
        }

        public bool DropLoot(Point gridPos, string spawnLoot)
        {
            // The seed mixes the level seed with the cell, so a cell's drop is fixed for a given
            // level seed no matter when it happens. Seed 1000 at (3,2) gives 1000 + 3 + 200 =
            // 1203. Cells (100,0) and (0,1) share a seed.
            int gridSeed = RandomSeed + gridPos.X + (100 * gridPos.Y);
            System.Random lootSpawnChooser = new System.Random((int)gridSeed);

            // Pull up a random loot if the user did not specify one and one could be dropped
            if (spawnLoot == null)
            {
                // Set up the default loot table
                JsonData lootTable = Config.Instance["gameconfig"]["default_loot_table"];
                // A rock_loot_table path in creation data replaces the default table from
                // gameconfig.
                if (_CreationData.Contains("rock_loot_table"))
                    lootTable = Config.GetObjectFromPath((string)_CreationData["rock_loot_table"]);

                // Calculate the weighted sum
                float weightedSum = 0;
                // The table maps loot config paths to weights, and both loops walk the keys in the
                // same dictionary order.
                var keys = ((System.Collections.IDictionary)lootTable).Keys;
                foreach ( string loot in keys )
                {
                    weightedSum += (float)lootTable[loot];
                }

                // Find out which gem was chosen
                float randVal = (float)(lootSpawnChooser.NextDouble() * weightedSum);
                foreach (string loot in keys )
                {
                    // Subtracting weights picks a key with a chance proportional to its weight.
                    // With {A:1, B:3} the sum is 4; a draw of 2.5 leaves 1.5 after A and -1.5
                    // after B, so B is chosen. If no key brings the value to 0 or below, spawnLoot
                    // stays null and nothing drops.
                    randVal -= (float)lootTable[loot];
                    if (randVal <= 0)
                    {
                        spawnLoot = loot;
                        break;
                    }
                }
            }

            // When coins are disabled, any loot path containing coin becomes none, even one the
            // caller named explicitly.
            if (!CanDropCoins && spawnLoot != null && spawnLoot.Contains("coin"))
            {
                spawnLoot = "none";
            }

            bool spawnedCard = false;

            // Both none and null mean no drop, and the method then returns false.
            if (spawnLoot != "none" && spawnLoot != null)
            {
                Entity collectable = Panels.Game.Instance.CreateEntityFromConfigPath(spawnLoot);
                if (!collectable.IsNull)
                {
                    Transform transform = collectable.As<Transform>();
                    Vector3 pos = transform.Pos;
                    // The entity's starting position is kept as an offset and added to the cell's
                    // world position.
                    transform.Pos = pos + GridToPos(gridPos);

                    CardCollectableComponent cardCollComp = collectable.As<CardCollectableComponent>();
                    if (cardCollComp != null)
                    {
                        // The card choice reuses the cell-seeded generator, so the selected
                        // equipped card also repeats per cell. The return value only reports
                        // whether a card collectable was made.
                        spawnedCard = true;
                        // Pick one of the equipped cards that is found in the level for the collectable to be
                        cardCollComp.CardType = PlayerProfile.Instance.SelectRandomEquippedCard(lootSpawnChooser);
                    }

                    PopToLocationComponent popComp = collectable.As<PopToLocationComponent>();
                    if (popComp != null)
                    {
                        // The pop animation starts from the final world position set above.
                        popComp.SetStartingLocation(transform.Pos);
                    }
                }
            }

            return spawnedCard;
        }
        #endregion

        #region Grid
        
        // Returns true if this point is on the grid
        public bool WithinBounds(Point gridLoc)
        {
            // Upper bounds are exclusive: for grid_size [5, 4] the valid cells are x 0..4 and y
            // 0..3. IsInLevelBounds applies the same test.
            if (gridLoc.X >= 0 && gridLoc.X < _LevelBounds.X &&
                gridLoc.Y >= 0 && gridLoc.Y < _LevelBounds.Y)
            {
                return true;
            }
            return false;
        }

        public GridObject GetObjectAt(Point point)
        {
            // An off-grid point returns null, the same as an empty cell, so callers cannot tell
            // the two apart.
            if (point.X >= 0 && point.X < _LevelBounds.X &&
                point.Y >= 0 && point.Y < _LevelBounds.Y)
            {
                return _Grid[point.X, point.Y];
            }
            return null;
        }

        // Returns the grid position of a world position, clamped to the grid unless out of bounds is allowed
        public Point PosToGrid(Vector3 point, bool allowOutOfBounds = false)
        {
            return PosToGrid(point, Vector2.Zero, allowOutOfBounds);
        }

        public Vector2 PosToGridVector2(Vector3 point)
        {
            // Returns continuous grid coordinates in which each cell centre is a whole number. The
            // level entity's position is the grid centre: for width 5 with the level at world x 0
            // the origin is -2, so world x 0.4 maps to 2.4. World Z maps to grid Y and world Y is
            // ignored.
            float scale = 1.0f;

            Vector3 levelOrigin = Vector3.Zero;
            Transform transform = Parent.As<Transform>();
            if (transform != null)
            {
                levelOrigin = transform.Pos;
            }
            else
            {
                // In this branch the asserted condition is false, so it reports the missing
                // Transform, and the conversion then continues from a zero origin.
                Logger.Assert(transform != null, "Couldn't find a Transform for the LevelState!");
            }

            levelOrigin.X -= (float)(scale * (_LevelBounds.X - 1) * .5f);
            levelOrigin.Z -= (float)(scale * (_LevelBounds.Y - 1) * .5f);

            point -= levelOrigin;

            Vector2 pointXY = new Vector2(point.X / scale, point.Z / scale);
            return pointXY;
        }

        public Point PosToGrid(Vector3 point, Vector2 offset, bool allowOutOfBounds)
        {
            Vector2 pointXY = PosToGridVector2(point) + offset;
            // Adding 0.5 and flooring rounds to the nearest cell centre: 2.4 gives 2, 2.5 gives 3
            // and -0.6 gives -1.
            int x = (int)Math.Floor((double)(pointXY.X + 0.5f));
            int y = (int)Math.Floor((double)(pointXY.Y + 0.5f));

            if (!allowOutOfBounds)
            {
                // Clamping snaps off-grid positions to the nearest edge cell, so -1 becomes 0.
                // CanPlaceObject passes allowOutOfBounds true to detect off-grid anchors instead.
                x = Math.Min(Math.Max(0, x), _LevelBounds.X - 1);
                y = Math.Min(Math.Max(0, y), _LevelBounds.Y - 1);
            }

            return new Point(x, y);
        } 

        // Retrieves the position based on grid location
        public Vector3 GridToPos(Point pos)
        {
            return GridToPos(pos.X, pos.Y);
        }

        // Calculates the grid to position
        public Vector3 GridToPos(int x, int y)
        {
            // Maps whole cells back to world positions, matching PosToGridVector2: width 5 with
            // the level at x 0 maps cell 0 to -2 and cell 4 to 2. Without a Transform it returns
            // Vector3.Zero.
            float scale = 1.0f;

            Transform transform = Parent.As<Transform>();
            if (transform == null) return Vector3.Zero;

            Vector3 levelOrigin = transform.Pos;

            Vector3 pos = Vector3.Zero;

            levelOrigin.X -= (float)(scale * (_LevelBounds.X - 1) * .5f);
            // Grid Y maps onto world Z, as in PosToGridVector2; pos.Y stays 0.
            levelOrigin.Z -= (float)(scale * (_LevelBounds.Y - 1) * .5f);

            pos.X = (float)(x * scale + levelOrigin.X);
            pos.Z = (float)(y * scale + levelOrigin.Z);

            return pos;
        }
        #endregion

        #region Level Setup

        // Resets the grid.
        private void ResetGrid()
        {
            // The array is rebuilt empty. Any GridObject components already in the entity manager
            // are then validated and registered at their current positions; those that fail stay
            // off the grid but are not destroyed.
            _Grid = new GridObject[_LevelBounds.X, _LevelBounds.Y];
            GridObject[] gridComps = (GridObject[])EntityManager.GetAllComponents<GridObject>();

            if (gridComps != null)
            {
                bool[] validLocs;
                foreach (GridObject gridComp in gridComps)
                {
                    // Checked as a building, so cells held by objects with CanBuildOnTopOf pass,
                    // and PlaceOnGrid then replaces those objects.
                    if (CanPlaceObject(gridComp, true, out validLocs))
                    {
                        PlaceOnGrid(gridComp);
                    }
                    else
                    {
                        Logger.Warn("Could not place grid object!");
                    }
                }
            }
        }

        // Visualize the entire grid of level following connectivity
        private void DrawGrid()
        {
            // One template entity is copied as static geometry onto every cell where x + y is
            // even, which forms a checkerboard, and the template is destroyed afterwards.
            // grid_checkerboard in creation data may name a different entity type.
            const string planeEntityName = "level/grid_plane";
            string usedEntityName = planeEntityName;
            _CreationData.SafeGet("grid_checkerboard", ref usedEntityName);
            Entity tile = Panels.Game.Instance.CreateEntityFromType(usedEntityName);

            // Lookup the scale the tile is meant to have from its creation data.  Use this to set spacing on the grid.
            JsonData creationData = Config.GetObjectFromPath("entities/" + usedEntityName);
            // Scale and rotation come from the entity's config because AddAsStaticGeometry takes
            // them as explicit arguments.
            Vector3 pieceScale = Config.ReadVector(creationData["OgreEntityComponent"]["scale"]);
            Vector3 pieceEuler = Config.ReadVector(creationData["Transform"]["rotation"]);
            Quaternion pieceRot = Quaternion.CreateFromYawPitchRoll(pieceEuler.X, pieceEuler.Y, pieceEuler.Z);

            for (int x = 0; x < _LevelBounds.X; ++x)
            {
                for (int y = 0; y < _LevelBounds.Y; ++y)
                {
                    if ((x+y) % 2 == 0)
                    {
                        // no need for rotating the grid plane.. know what you are doing!
                        Vector3 pos = GridToPos(x, y);
                        pos.Y += 0.001f;  // Note: Without this, the grid plane positions end up outside of the static geometry bounds.

                        Panels.Game.Instance.AddAsStaticGeometry(tile, pos, pieceRot, pieceScale);
                    }
                }
            }

            Panels.Game.Instance.DestroyEntity(tile);
        }

        // Place an OgreEntityComponent to represent path objects
        private void DrawPath()
        {
            // Each node gets a turn piece, the cells between nodes get straight pieces, and the
            // final node gets path_end. The normalized vector only steps one cell when a segment
            // is axis-aligned. For (1,1) to (1,4), vec is (0,1): (1,1) gets the node piece, (1,2)
            // and (1,3) get straight pieces, and (1,4) is left for the next node.
            const string pathEntityName = "level/path_node";
            const string pathTurnEntityName = "level/path_turn";
            const string pathEndEntityName = "level/path_end";
            Vector2 prevVec = new Vector2(0, 0);
            Vector2 vec = new Vector2(0,0);
            Point anchor;
            for (int i = 0; i < _PathNodes.Length - 1; ++i)
            {
                Point p1 = _PathNodes[i];
                Point p2 = _PathNodes[i + 1];
                anchor = p1;

                vec.X = p2.X - p1.X;
                vec.Y = p2.Y - p1.Y;
                vec.Normalize();

                // vertical is true when the segment changes X; straight pieces then use
                // Rotation.Up, otherwise Rotation.Right.
                bool vertical = p1.X != p2.X;

                // Place the first one.
                if (i == 0 && !vertical)
                {
                    // Node 0 gets a straight piece only when the first segment changes Y. If it
                    // changes X, prevVec is still zero, so the warning branch below runs and
                    // places a turn piece with Rotation.Up.
                    PlacePathAt(pathEntityName, anchor, Rotation.Right);
                }
                else
                {
                    Rotation rotation = Rotation.Up;
                    // The turn rotation depends on the incoming and outgoing directions. Moving +X
                    // and then turning to +Y gives Rotation.Down, while +X and then -Y gives
                    // Rotation.Left.
                    if (prevVec.X > 0)
                    {
                        rotation = vec.Y > 0 ? Rotation.Down : Rotation.Left;
                    }
                    else if (prevVec.X < 0)
                    {
                        rotation = vec.Y > 0 ? Rotation.Right : Rotation.Up;
                    }
                    else if (prevVec.Y > 0)
                    {
                        rotation = vec.X > 0 ? Rotation.Up : Rotation.Left;
                    }
                    else if (prevVec.Y < 0)
                    {
                        rotation = vec.X > 0 ? Rotation.Right : Rotation.Down;
                    }
                    else
                    {
                        Logger.Warn("Path Nodes not properly formatted!");
                    }
                    PlacePathAt(pathTurnEntityName, anchor, rotation);
                }
                anchor.X += (int)vec.X;
                anchor.Y += (int)vec.Y;

                // The loop ends only when it lands exactly on p2, so p2 must lie a whole number of
                // unit steps from p1.
                for (; anchor != p2; anchor.X += (int)vec.X, anchor.Y += (int)vec.Y)
                {
                    PlacePathAt(pathEntityName, anchor, vertical ? Rotation.Up : Rotation.Right);
                }
                // Kept so the next node and the end piece know the incoming direction.
                prevVec = vec;
            }

            Point finalPos = _PathNodes[_PathNodes.Length - 1];
            Rotation finalRotation = Rotation.Up;

            // The end piece's rotation follows the last segment's direction; a final segment
            // moving -X keeps Rotation.Up.
            if (prevVec.X > 0)
            {
                finalRotation = Rotation.Down;
            }
            else if (prevVec.Y > 0)
            {
                finalRotation = Rotation.Left;
            }
            else if (prevVec.Y < 0)
            {
                finalRotation = Rotation.Right;
            }

            PlacePathAt(pathEndEntityName, finalPos, finalRotation);
            Panels.Game.Instance.InitPathMaterials();
        }

        // Breakable rocks that appear at random places around a level.
        private void PlaceRocks()
        {
            // rocks is an optional array of grid points. Each one creates a level/breakable_rock,
            // and BreakableRock.Place handles its positioning from there.
            if (!_CreationData.Contains("rocks")) return;

            JsonData rocksConfig = _CreationData["rocks"];

            for (int i = 0; i < rocksConfig.Count; ++i)
            {
                Point pos = Config.ReadPoint(rocksConfig[i]);

                Entity rock = Panels.Game.Instance.CreateEntityFromType("level/breakable_rock");
                BreakableRock bRock = rock.As<BreakableRock>();
                bRock.Place(pos);
            }
        }

        // Instantiate all the level's GridObjects from config
        private void PlaceGridObjects()
        {
            // The default is an empty object, so a level without spawn_grid_obj places nothing;
            // the assert rejects an array given in its place.
            JsonData gridConfig = new JsonData(JsonType.Object);
            _CreationData.SafeGet("spawn_grid_obj", ref gridConfig);

            Logger.Assert(gridConfig.IsObject, "spawn_grid_obj must be a Json Object! (the one with {}'s)");

            PlaceGridObjects(gridConfig);
        }

        public void PlaceGridObjects(JsonData gridConfig)
        {
            // A null config is ignored.
            if (gridConfig == null) return;

            Logger.Assert(gridConfig.IsObject, "PlaceGridObjects must be given a Json Object {}, given: " + gridConfig.ToJson());
            // Keys are entity types, and a key without a slash gets the level/ prefix. Each value
            // is a list of [x, y] or [x, y, rotation] entries, so a key name with
            // [[2,3],[4,1,"left"]] creates two level/name entities, the second facing Left.
            foreach (string key in ((System.Collections.IDictionary)gridConfig).Keys)
            {
                JsonData listOfObjects = gridConfig[key];

                string gridObjName = key;
                if (!key.Contains("/"))
                {
                    gridObjName = "level/" + key;
                }

                for (int i = 0; i < listOfObjects.Count; ++i)
                {
                    Vector3 offset = Vector3.Zero;
                    Point targetLocation = Config.ReadPoint(listOfObjects[i]);

                    Entity gridEntity = Panels.Game.Instance.CreateEntityFromType(gridObjName);

                    Transform transform = gridEntity.As<Transform>();
                    GridObject gridComponent = gridEntity.As<GridObject>();
                    // Tries GridObject, then BreakableRock, Resource and TowerBase in turn; only
                    // the tower branch also turns off placement sounds.
                    if (gridComponent == null) gridComponent = gridEntity.As<BreakableRock>();
                    if (gridComponent == null) gridComponent = gridEntity.As<Resource>();
                    if (gridComponent == null)
                    {
                        TowerBase tower = gridEntity.As<TowerBase>();
                        if (tower != null)
                        {
                            gridComponent = tower;
                            tower.SkipPlacementSounds();
                        }
                    }
                    Logger.Assert(gridComponent != null, "Entity is not a grid object! " + gridObjName);

                    if (listOfObjects[i].Count > 2)
                    {
                        // Enum.Parse with ignoreCase true accepts any casing of a Rotation name
                        // and throws on a name that is not defined.
                        gridComponent.SetRotation((Rotation)Enum.Parse(typeof(Rotation), (string)listOfObjects[i][2], true));
                    }
                    else
                    {
                        gridComponent.SetRotation(Rotation.Up);
                    }

                    // The object's Offset is rotated by its current orientation and added to the
                    // cell centre. CanPlaceObject and PlaceOnGrid subtract the same rotated offset
                    // to recover the cell.
                    Matrix rotationMatrix = Matrix.CreateFromQuaternion(transform.Rot);
                    offset = Vector3.Transform(gridComponent.Offset, rotationMatrix);
                    gridComponent.GridLocation = targetLocation;
                    Vector3 pos = GridToPos(targetLocation);
                    transform.Pos = pos + offset;

                    bool[] validLocs;
                    if (CanPlaceObject(gridComponent, true, out validLocs))
                    {
                        PlaceOnGrid(gridComponent);
                    }
                    else
                    {
                        Logger.Warn("Couldn't place " + gridObjName + " at " + targetLocation.ToString());
                        // A failed placement destroys the new entity, so no object is left in the
                        // scene without a grid entry.
                        Panels.Game.Instance.DestroyEntity(gridComponent.Parent);
                    }
                }
            }

            if (_Avatar != null)
            {
                // Runs once after all objects are placed. On the first Init this happens before
                // the avatar exists, so _Avatar is still null there.
                _Avatar.CheckForDisplacement();
            }
        }

        // Creates a path entity and places it on the map.
        private void PlacePathAt(string asEntityType, Point gridPos, Rotation rot = Rotation.Up)
        {
            // Path pieces go through PlaceOnGrid like any other grid object, so an occupant with
            // CanBuildOnTopOf on that cell would be destroyed.
            Entity pathEntity = Panels.Game.Instance.CreateEntityFromType(asEntityType);
            GridObject pathGridComponent = pathEntity.As<GridObject>();
            Transform transform = pathEntity.As<Transform>();
            transform.Pos = GridToPos(gridPos);

            // Rotate this so that it is facing the correct way.
            pathGridComponent.SetRotation(rot);

            // Setup the path so that it can be tracked for gameplay
            PlaceOnGrid(pathGridComponent);
        }

        public bool IsBBQLocation(Point gridPos)
        {
            // The BBQ cell is the last path node, so at least one node must exist.
            return gridPos == _PathNodes[_PathNodes.Length - 1];
        }

        public bool IsInLevelBounds(Point gridPos)
        {
            return (gridPos.X >= 0 && gridPos.Y >= 0 && gridPos.X < _LevelBounds.X && gridPos.Y < _LevelBounds.Y);
        }

        public bool CanPlaceObject(GridObject aGridObject, bool isBuilding, out bool[] validLocs)
        {
            // validLocs runs parallel to GetFootprintAt's point list so the caller can mark each
            // cell; it is null when there is no Transform or the anchor cell is off the grid. The
            // anchor is found by removing the rotated Offset from the world position, as
            // PlaceOnGrid does.
            bool isValidPlacement = true;
            Transform transform = aGridObject.Parent.As<Transform>();
            if (transform == null)
            {
                validLocs = null;
                return false;
            }

            Vector3 pos = transform.Pos;

            Matrix rotationMatrix = Matrix.CreateFromQuaternion(transform.Rot);
            Vector3 offset = Vector3.Transform(aGridObject.Offset, rotationMatrix);
            pos -= offset;

            // Kept unclamped so an off-grid anchor fails here instead of snapping to an edge cell.
            Point gridLoc = PosToGrid(pos, true);

            if (!IsInLevelBounds(gridLoc))
            {
                validLocs = null;
                return false;
            }

            Point[] points = aGridObject.GetFootprintAt(gridLoc);

            validLocs = new bool[points.Length];

            for (int i = 0; i < points.Length; ++i)
            {
                if (!IsInLevelBounds(points[i]))
                {
                    isValidPlacement = false;
                    validLocs[i] = false;
                }
                else
                {
                    // The object's own cells never block it, so an object already placed can be
                    // re-checked where it stands.
                    GridObject obj = _Grid[points[i].X, points[i].Y];
                    validLocs[i] = true;

                    if (obj != null && obj != aGridObject)
                    {
                        // When building, only occupants marked CanBuildOnTopOf can be covered;
                        // when not building, any other occupant blocks the cell.
                        if (isBuilding && !obj.CanBuildOnTopOf)
                        {
                            isValidPlacement = false;
                            validLocs[i] = false;
                        }
                        else if (!isBuilding)
                        {
                            isValidPlacement = false;
                            validLocs[i] = false;
                        }
                    }
                }
            }

            // These cells must be path tiles, and the BBQ tile counts as invalid; a cell off the
            // grid holds nothing. Any failure marks only validLocs[0].
            Point[] footprintPathAvailability = aGridObject.GetRequiredFootprintPathAt(gridLoc);
            if (footprintPathAvailability != null)
            {
                for (int i = 0; i < footprintPathAvailability.Length; i++)
                {
                    var curGridObject = GetObjectAt(footprintPathAvailability[i]);
                    if ((IsBBQLocation(footprintPathAvailability[i]) || curGridObject == null) || (curGridObject != null && !curGridObject.IsPathNode))
                    {
                        isValidPlacement = false;
                        // the validLocs[0] corresponds to the bottom left corner of the footprint, which we'll treat as the "center"
                        Logger.Assert(validLocs.Length > 0, "Trying to access 0 length validLocs");
                        validLocs[0] = false;
                    }
                }
            }

            // The tutorial rule applies only to placements that are otherwise valid and only when
            // the tutorial names a required tower type. The tower type, anchor cell and rotation
            // must then all match.
            if( isValidPlacement && Panels.Tutorial.Instance != null && Panels.Tutorial.Instance.RequiredTowerBuildType != null )
            {
                // On tutorial levels, restrict placement to the us pointing to a grid location with a specific tower
                var aTower = aGridObject as GameComponents.TowerBase;
                isValidPlacement = (aTower != null) && (Panels.Tutorial.Instance.RequiredTowerBuildType == aTower.Type) && 
                                    (Panels.Tutorial.Instance.RequiredPlacement == gridLoc) &&
                                    (Panels.Tutorial.Instance.RequiredRotation == aTower.Rotation);

                if (!isValidPlacement)
                {
                    validLocs[0] = isValidPlacement;    // Trying to place a nonvalid object replaces the card!
                }
            }

            return isValidPlacement;
        }

        public void PrintGrid()
        {
            // Logs one row per y, with o for an occupied cell and . for an empty one. Bounds (3,2)
            // with one object at (1,0) print .o. and then ...
            for (int y = 0; y < _LevelBounds.Y; ++y)
            {
                string row = "";
                for (int x = 0; x < _LevelBounds.X; ++x)
                {
                    if (_Grid[x, y] != null)
                        row = row + 'o';
                    else
                        row = row + '.';
                }
                Logger.Log(row);
            }
        }

        // Removes the specified object from the grid (NOT destroying the entity)
        public void RemoveFromGrid(GridObject aGridObject)
        {
            // Remove from any previous location
            if (aGridObject.GridLocation.X >= 0 && aGridObject.GridLocation.Y >= 0)
            {
                // Clears the footprint computed at the stored location, so the footprint must not
                // have changed since placement. (-1,-1) marks an object that is off the grid, and
                // a second removal clears nothing.
                Point[] points = aGridObject.GetFootprintAt(aGridObject.GridLocation);

                for (int i = 0; i < points.Length; ++i)
                {
                    _Grid[points[i].X, points[i].Y] = null;
                }
            }
            aGridObject.GridLocation = new Point(-1, -1);
            // OnRemoved and UpdateBlockValidity run even when the object was not on the grid.
            aGridObject.OnRemoved();

            Panels.Game.Instance.UpdateBlockValidity();
        }

        // Place an object on the grid by its position, with proper validation of built
        // objects on the ground, avatar on the ground, etc.
        public void PlaceOnGrid(GridObject aGridObject)
        {
            // Removing first clears the object's old cells, so a move leaves no stale entries.
            // This happens even when the Transform check below returns early, which leaves the
            // object off the grid.
            RemoveFromGrid(aGridObject);

            Transform transform = aGridObject.Parent.As<Transform>();
            if (transform == null) 
                return;

            Vector3 pos = transform.Pos;

            Matrix rotationMatrix = Matrix.CreateFromQuaternion(transform.Rot);
            Vector3 offset = Vector3.Transform(aGridObject.Offset, rotationMatrix);
            pos -= offset;

            // No validation happens here; ResetGrid and PlaceGridObjects call CanPlaceObject
            // first, and the clamped conversion would snap an off-grid position onto an edge cell.
            Point gridLoc = PosToGrid(pos);

            // Check to see if any object is there before we replace us
            Point[] feetLocs = aGridObject.GetFootprintAt(gridLoc);

            Point next;
            for (int i = 0; i < feetLocs.Length; ++i)
            {
                next.X = feetLocs[i].X;
                next.Y = feetLocs[i].Y;

                // If a grid object is currently placed at this location, destroy it.
                GridObject destroyableObj = GetObjectAt(next);
                // An occupant with CanBuildOnTopOf is replaced: a resource starts its harvest,
                // then the occupant is removed and destroyed. Any other occupant is overwritten in
                // that cell without being removed.
                if (destroyableObj != null && destroyableObj.CanBuildOnTopOf)
                {
                    Resource r = destroyableObj as Resource;
                    if (r != null)
                    {
                        r.StartHarvest();
                    }

                    RemoveFromGrid(destroyableObj);
                    Panels.Game.Instance.DestroyEntity(destroyableObj.Parent);
                }

                _Grid[next.X, next.Y] = aGridObject;
            }
            aGridObject.GridLocation = gridLoc;
            aGridObject.OnPlaced();

            // Runs after every placement, including each path tile drawn during Init.
            CheckGauntletAchievement();
        }

        private bool CheckIsGridIsPathOrWeapon(Point aGridLoc)
        {
            // Cells off the grid count as covered, so path cells on the level edge do not fail the
            // check.
            if (aGridLoc.X < 0 || aGridLoc.X >= _LevelBounds.X || aGridLoc.Y < 0 || aGridLoc.Y >= _LevelBounds.Y)
                return true;

            GridObject obj = _Grid[aGridLoc.X, aGridLoc.Y];

            if (obj == null)
                return false;

            if (obj.IsPathNode)
                return true;

            if (obj is TowerBase)
                return true;

            return false;
        }
        #endregion

        // Deploys mines in the level.
        private void SpawnMines(int numMines)
        {
            if (numMines < 1)
                return;

            // Walks the segments from the BBQ end backwards, laying one mine per cell from the
            // node nearer the BBQ toward the earlier node, and skips the BBQ cell itself on the
            // last segment. For a last segment (2,3) to (5,3) with 2 mines: start 5, end 2, step
            // -1, so mines go at (4,3) and (3,3).
            int pathLength = _PathNodes.Length - 2;
            for (int i = pathLength; i >= 0; --i)
            {
                Point p1 = _PathNodes[i + 1];
                Point p2 = _PathNodes[i];

                // Here vertical means both nodes share an X, so the walk runs along Y.
                bool vertical = p1.X == p2.X;
                int start = vertical ? p1.Y : p1.X;
                int end = vertical ? p2.Y : p2.X;

                Point entry;

                int increment = (start > end) ? -1 : 1;
                // The end node of each segment is excluded, and the next segment walked covers it
                // as its start. A path with a single node makes pathLength -1 and lays no mines.
                for (int j = (i == pathLength) ? start + increment : start; j != end; j += increment)
                {
                    entry.X = vertical ? p1.X : j;
                    entry.Y = vertical ? j : p1.Y;

                    Entity mineEntity = Panels.Game.Instance.CreateEntityFromType("level/mine");
                    Transform spawnPosition = mineEntity.As<Transform>();
                    spawnPosition.Pos = GridToPos(entry);

                    Mine mineObject = mineEntity.As<Mine>();
                    mineObject.SetupExplosions();

                    numMines--;

                    if (numMines <= 0)
                        break;
                }

                if (numMines <= 0)
                    return;
            }
        }
        public void OnBBQHit()
        {
            // Immediately set steaks to 0 to prevent further DestroyDinos() calls via target's SteakMask
            LevelState.Instance.NumSteaksLeft = 0;
            // OnLose stops spawners, removes all dinos and reports the loss, after the steak
            // change above has made its BBQ and HUD calls.
            OnLose();
        }
        public void DestroyDinos(bool killThemProperly = false)
        {
            // Dinos with negative health are skipped. With killThemProperly, each dino first gets
            // a death message, and any whose health is still zero or above is destroyed outright;
            // otherwise entities are destroyed with no message.
            DinoState[] dinoArray = (DinoState[])EntityManager.GetAllComponents<DinoState>();
            if (dinoArray != null)
            {
                Message deathMessage = new Message("death");
                foreach (DinoState dState in dinoArray)
                {
                    if (dState.Health >= 0f)
                    {
                        if (killThemProperly)
                        {
                            dState.HandleMessage(deathMessage);
                            Logger.Assert(dState.Health <= 0f, "Could not destroy dino.  He was too powerful!");

                            if (dState.Health >= 0f)
                            {
                                Panels.Game.Instance.DestroyEntity(dState.Parent);
                            }
                        }
                        else
                        {
                            Panels.Game.Instance.DestroyEntity(dState.Parent);
                        }
                    }
                }
            }
        }

        public void ForceDinoFormChange()
        {
            DinoState[] dinoArray = (DinoState[])EntityManager.GetAllComponents<DinoState>();
            if (dinoArray != null)
            {
                foreach (DinoState dState in dinoArray)
                {
                    // Every DinoState is told to change form, with no health or validity filter.
                    dState.ChangeIntoSecondForm();
                }
            }
        }


        /// <summary>
        /// Removes the FixedWaveDinoSpawner component from this level's own entity, the one the
        /// Spawner property reads.
        /// </summary>
        public void KillSpawners()
        {
            EntityManager.RemoveEntityComponent<FixedWaveDinoSpawner>(Parent._iId);
        }

        public void OnWaveDestroyed(int waveNum)
        {
            // waveNum is compared with trigger_wave after adding 1, so trigger_wave 1 fires when
            // waveNum 0 is destroyed, and the tutorial event then reads wave_1_defeated.
            Logger.Log("On Wave destroyed " + waveNum);

            // Is this level requesting a dialogue wave between waves?
            JsonData intermediateCutscene = null;
            Panels.Game.Instance.LevelConfig.SafeGet("intermediary_cutscene", ref intermediateCutscene);
            if (intermediateCutscene != null)
            {
                Logger.Assert(intermediateCutscene.Contains("trigger_wave") && intermediateCutscene.Contains("cutscene"), "\"intermediary_cutscene\" must include a \"trigger_wave\" and \"cutscene\"!");
                int trigWave = (int)intermediateCutscene["trigger_wave"];
                if (trigWave == waveNum+1)
                {
                    // The game is paused under the CutsceneUp flag before the cutscene panel is
                    // added.
                    Panels.Game.Instance.PauseGame(Panels.Game.PauseFlags.CutsceneUp);
                    string curCutscene = (string)intermediateCutscene["cutscene"];
                    FlowManager.AddPanel(curCutscene);
                }

            }
            Panels.Tutorial.CheckTutorialEvent("wave_" + (waveNum + 1) + "_defeated");
        }

        public void OnWin()
        {
            // Win and lose share one teardown order: stop spawning, remove dinos without death
            // messages, then report the result.
            KillSpawners();
            DestroyDinos();
            Panels.Game.Instance.OnGameOver(true);
        }
        public void OnLose()
        {
            KillSpawners();
            DestroyDinos();
            Panels.Game.Instance.OnGameOver(false);
        }

        public void CheckAllLevelAchievements()
        {
            // Each key of the level's achievements object is a profile property; it is set only
            // when the profile does not already hold it and its criteria pass.
            JsonData achievements = null;

            if(Panels.Game.Instance.LevelConfig.SafeGet( "achievements", ref achievements ) )
            {
                foreach( string key in ((System.Collections.IDictionary)achievements).Keys )
                {
                    if( !PlayerProfile.Instance.GetBoolProperty(key) && CheckLevelAchievement(achievements[key]) )
                    {
                        Logger.Trace( "Earned achievement: " + key );
                        PlayerProfile.Instance.SetProperty(key);
                    }
                }
            }
        }

        public bool CheckLevelAchievement( JsonData data )
        {
            // Fails on the first unmet rule: fewer steaks left than steaks (default 1), a broken
            // real_rock when can_break_rocks is false, a used card outside can_only_use, a used
            // card listed in cannot_use, or more cards used than max_cards. A card counts as used
            // when its count in the hand differs from its count in the loadout.
            JsonData loadout = PlayerProfile.Instance.StoredLoadout; // This is a loadout since we are checking endgame
            Dictionary<string, int> handDeck = Panels.Hud.Instance.CardHandList; // This is the hand deck info, captured after the first wave

            // Default to 1 available steak
            int requiredSteaks = 1;
            data.SafeGet( "steaks", ref requiredSteaks );
            if(LevelState.Instance.NumSteaksLeft < requiredSteaks)
            {
                return false; // Not enough steaks left to not be attacked
            }
            bool requireMines = true;
            data.SafeGet( "can_break_rocks", ref requireMines );
            if(!requireMines && PlayerStateLevel.Instance.BrokenRocks.Contains("real_rock") )
            {
                return false; // Needed not to break rocks, but did
            }
            JsonData canOnlyUse = null;
            if(data.SafeGet( "can_only_use", ref canOnlyUse ))
            {
                // Check all cards in loadout are either unused or on the only use list
                foreach( string key in ((System.Collections.IDictionary)loadout).Keys )
                {
                    // With loadout {A:2, B:1}, hand {A:2} and can_only_use [A], B is not allowed
                    // and is missing from the hand, so it counts as used and the check fails.
                    if( !((System.Collections.IList)canOnlyUse).Contains( (JsonData)key ) && (!handDeck.ContainsKey(key) || handDeck[key] != (int)loadout[key]) )
                    {
                        return false; // There was no card in the deck of the right kind on first wave
                    }
                }
            }
            JsonData cannotUse = null;
            if( data.SafeGet( "cannot_use", ref cannotUse ) )
            {
                for( int i = 0; i < cannotUse.Count; ++i )
                {
                    string item = (string)cannotUse[i];
                    if( loadout.Contains( item ) )
                    {
                        if( !handDeck.ContainsKey( item ) || handDeck[item] != (int)loadout[item] )
                        {
                            return false; // There was a card of the forbidden type
                        }
                    }
                }
            }
            int maxCards = -1; // no cards allowed
            if( data.SafeGet( "max_cards", ref maxCards ) )
            {
                // Cards used is the loadout total minus the hand count: loadout {A:2, B:1} with 1
                // card in hand gives 2, which fails max_cards 1.
                int numLoadoutCards = 0;
                foreach( string key in ((System.Collections.IDictionary)loadout).Keys )
                {
                    numLoadoutCards += (int)loadout[key];
                }
                if( numLoadoutCards - Panels.Hud.Instance.HandCardCount > maxCards )
                    return false; // too many cards used

            }
            return true;
        }


        private void CheckGauntletAchievement()
        {   
            // Grants dino_gauntlet when every orthogonal neighbour of each path cell is a path
            // tile, a TowerBase or off the grid. Cells are walked from each node up to but not
            // including the next, so the final BBQ node is never checked, and both loops stop at
            // the first failure.
            bool dinoGauntlet = true;
            // check each path node and its immediate neighbors on the perpendicular to each path segment's normal
            for (int i = 0; i < _PathNodes.Length-1 && dinoGauntlet != false; ++i)
            {
                Point prev = _PathNodes[i];
                Point next = _PathNodes[i + 1];
                Point moveVec = prev;
                Vector2 dir = Vector2.Zero;
                dir.X = next.X - prev.X;
                dir.Y = next.Y - prev.Y;
                dir.Normalize();

                // iterate through points from p1->p2
                while (moveVec != next && dinoGauntlet != false)
                {
                    dinoGauntlet &= CheckIsGridIsPathOrWeapon(new Point(moveVec.X - 1, moveVec.Y));
                    dinoGauntlet &= CheckIsGridIsPathOrWeapon(new Point(moveVec.X + 1, moveVec.Y));
                    dinoGauntlet &= CheckIsGridIsPathOrWeapon(new Point(moveVec.X, moveVec.Y - 1));
                    dinoGauntlet &= CheckIsGridIsPathOrWeapon(new Point(moveVec.X, moveVec.Y + 1));

                    // move to next pos
                    moveVec.X += (int)dir.X;
                    moveVec.Y += (int)dir.Y;
                }
            }

            if (dinoGauntlet)
            {
                PlayerProfile.Instance.SetProperty("dino_gauntlet");
            }
        }

        // True if any spawner in the level is still active and able to generate dinos
        public bool StillSpawningDinos()
        {
            // Having no spawner components at all counts as not spawning.
            FixedWaveDinoSpawner[] spawnerArray = (FixedWaveDinoSpawner[])EntityManager.GetAllComponents<FixedWaveDinoSpawner>();
            if (spawnerArray != null)
            {
                foreach (FixedWaveDinoSpawner spawner in spawnerArray)
                {
                    if (spawner.IsActive)
                        return true;
                }
            }
            return false;
        }


        public bool AllDinosDead(bool reqInactiveSpawners)
        {
            // With reqInactiveSpawners false, active spawners are ignored and only existing
            // DinoState components decide the result.
            if (reqInactiveSpawners && StillSpawningDinos())
                return false;

            return !EntityManager.AnyComponentsExist<DinoState>();
        }

        public Point[] LineOfSightPathPoints(Point origin)
        {
            // Returns up to four cells: the nearest path tile in the -X, +X, -Y and +Y directions,
            // in that order. The scan starts at the origin, so an origin on the path is returned
            // for all four directions. Origin (3,3) with path tiles at (0,3) and (3,5) gives
            // [(0,3), (3,5)].
            List<Point> results = new List<Point>();

            Point test;

            for( int x = origin.X; x >= 0; --x )
            {
                test.X = x;
                test.Y = origin.Y;
                GridObject obj = GetObjectAt( test );
                if(obj != null && obj.IsPathNode )
                {
                    results.Add(test);
                    break;
                }
            }

            for( int x = origin.X; x < _LevelBounds.X; ++x )
            {
                test.X = x;
                test.Y = origin.Y;
                GridObject obj = GetObjectAt( test );
                if(obj != null && obj.IsPathNode )
                {
                    results.Add(test);
                    break;
                }
            }

            for( int y = origin.Y; y >= 0; --y )
            {
                test.X = origin.X;
                test.Y = y;
                GridObject obj = GetObjectAt( test );
                if(obj != null && obj.IsPathNode )
                {
                    results.Add(test);
                    break;
                }
            }

            for( int y = origin.Y; y < _LevelBounds.Y; ++y )
            {
                test.X = origin.X;
                test.Y = y;
                GridObject obj = GetObjectAt( test );
                if(obj != null && obj.IsPathNode )
                {
                    results.Add(test);
                    break;
                }
            }

            return results.ToArray();
        }

        private void SetupDinoGate()
        {
            // dino_gate in creation data may name a different template. The entity is placed at
            // the scene node named dino_gate and must carry a DinoGate component.
            const string dinoGateSpawnPoint = "level/_dino_gate_template";
            string gateTemplate = dinoGateSpawnPoint;
            _CreationData.SafeGet("dino_gate", ref gateTemplate);
            Entity gateEntity = PlaceEntityHelper(gateTemplate, "dino_gate");
            _DinoGate = gateEntity.As<DinoGate>();
            Logger.Assert( _DinoGate != null, "Was not able to create DinoGate object from the dino gate entity! " + gateTemplate );
        }

        private void PlaceDynamicEntities()
        {
            JsonData entityConfig = null;
            // Each entry is either a type name, created at its default transform, or [type,
            // attach_point], placed at that scene node's world position and orientation.
            if( _CreationData.SafeGet("spawn_entities", ref entityConfig) && entityConfig != null )
            {
                Logger.Assert( entityConfig != null && entityConfig.IsArray, "Entities list is not an array!\n" + entityConfig.ToJson() );
                for(int i = 0; i < entityConfig.Count; ++i)
                {
                    if( entityConfig[i].IsString )
                    {
                        PlaceEntityHelper((string)entityConfig[i], null);
                    }
                    else if( entityConfig[i].IsArray )
                    {
                        Logger.Assert(entityConfig[i].Count == 2 && entityConfig[i][0].IsString && entityConfig[i][1].IsString,
                                        "Entity description should be [<entity_type>, <attach_point>] or just the entity name! " + entityConfig[i].ToJson());
                        PlaceEntityHelper( (string)entityConfig[i][0], (string)entityConfig[i][1] );
                    }
                    else
                    {
                        Logger.Assert( entityConfig[i].IsString || entityConfig[i].IsArray,
                                        "Entity description should be [<entity_type>, <attach_point>] or just the entity name! " + entityConfig[i].ToJson());
                    }
                }
            }
        }

        private Entity PlaceEntityHelper(string asEntityName, string asAttachPoint)
        {
            Entity returnEntity = Panels.Game.Instance.CreateEntityFromType(asEntityName);
            // Without an attach point the entity keeps the transform it was created with.
            if(asAttachPoint != null)
            {
                Transform gateTrans = returnEntity.As<Transform>();
                gateTrans.Pos = Panels.Game.Instance.GetNodeWorldPosition(asAttachPoint);
                gateTrans.Rot = Panels.Game.Instance.GetNodeWorldOrientation(asAttachPoint);
            }
            return returnEntity;
        }

        public static string[] Load(string asType, string asData)
        {
            // Static prefetch: collects what EntityManager.LoadComponentsFromType returns for the
            // entity types Init may create, reading the raw level JSON. It covers the fixed level
            // types, the gate template, spawn_grid_obj keys with the same level/ prefix rule,
            // rocks, spawn_entities entries and the tower type of each purchased card.
            JsonData leveldata = JsonMapper.ToObject(asData);

            List<string> prefetchResults = new List<string>();

            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("avatar/avatar"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/bbq"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/path_node"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/path_turn"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/path_end"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/mine"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/_coin_template"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/level_end_pickup_card"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/treasure"));
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/movement_feedback"));

            // DinoGate
            JsonData gateLocation = null;
            const string dinoGateSpawnPoint = "level/_dino_gate_template";
            string gateTemplate = dinoGateSpawnPoint;
            leveldata.SafeGet("dino_gate", ref gateTemplate);
            prefetchResults.AddRange(EntityManager.LoadComponentsFromType(gateTemplate));

            if( leveldata.SafeGet("spawn_grid_obj", ref gateLocation ) && gateLocation != null)
            {
                foreach(string entityName in ((System.Collections.IDictionary)gateLocation).Keys)
                {
                    string entityString = entityName.Contains("/") ? entityName : "level/" + entityName;
                    prefetchResults.AddRange(EntityManager.LoadComponentsFromType(entityString));
                }
            }


            if( leveldata.Contains("rocks") )
            {
                prefetchResults.AddRange(EntityManager.LoadComponentsFromType("level/breakable_rock"));
            }

            // gateLocation is reset to null and reused for the spawn_entities list.
            gateLocation = null;
            if( leveldata.SafeGet("spawn_entities", ref gateLocation) && gateLocation != null)
            {
                for( int i = 0; i < gateLocation.Count; ++i )
                {
                    if( gateLocation[i].IsString )
                    {
                        prefetchResults.AddRange(EntityManager.LoadComponentsFromType( (string)gateLocation[i]) );
                    }
                    else if( gateLocation[i].IsArray &&
                             gateLocation[i].Count > 0 &&
                             gateLocation[i][0].IsString )
                    {
                        prefetchResults.AddRange(EntityManager.LoadComponentsFromType( (string)gateLocation[i][0]) );
                    }
                }
            }
            
            JsonData purchasedItems = PlayerProfile.Instance.PurchasedItems;
            for( int i = 0; i < purchasedItems.Count; ++i )
            {
                string id = (string)purchasedItems[i];
                CardInfo card = CardManager.Instance.GetCardByID(id);
                // Only cards with a non-empty TowerType add a load.
                if( card != null && card.TowerType != string.Empty )
                {
                    prefetchResults.AddRange( EntityManager.LoadComponentsFromType( card.TowerType ) );
                }

            }
            return prefetchResults.ToArray();
        }

        public bool HasUnseenDinosInLevel(int aiMaxTimesSeen = 0)
        {
            // Forwards DinoEntityList, which Init fills; before Init it is the empty list created
            // in the constructor.
            return PlayerProfile.Instance.HasUnseenDinoCategoryInList(DinoEntityList, aiMaxTimesSeen);
        }

        public List<string> GetUnseenDinoCategoriesInLevel(int aiMaxTimesSeen = 0)
        {
            return PlayerProfile.Instance.GetUnseenDinoCategoriesInList(DinoEntityList, aiMaxTimesSeen);
        }

        public bool IsDinoABoss(string asDinoCategory)
        {
            // A category missing from dino_info, or one without is_boss, counts as not a boss.
            if (!Config.Instance["dino_info"].Contains(asDinoCategory))
                return false;

            var dinoInfo = Config.Instance["dino_info"][asDinoCategory];
            if (!dinoInfo.Contains("is_boss"))
                return false;

            return (bool)dinoInfo["is_boss"];
        }
    }
}
