using System;
using AresInterop;
using AresInterop.Flow;
using AresInterop.NativeComponents;
using BelneFen.Panels;
using Microsoft.Xna.Framework;
using LitJson;
using System.Collections.Generic;

namespace BelneFen.GameComponents
{
    /// <summary>
    /// Creates resources ie trees
    /// </summary>
    public class ResourceSpawner : AresScriptComponent
    {
        Random _Random;

        private int _TotalResourcesToSpawn;
        private int _MaxResources;
        private string _ResourceType;

        private float _MinTimeBetweenResources;
        private float _MaxTimeBetweenResources;
        private float _NewResourceTimer;
        private bool _IsActive;

        /// <summary>
        /// Determines if this spawner is done spawning resources for its level
        /// </summary>
        private bool AtResourceLimit
        {
            get
            {
                // A negative _MaxResources disables the on-map cap, so only the level total below
                // can stop spawning.
                if (_MaxResources >= 0 && LevelState.Instance.NumberResources >= _MaxResources)
                    return true;

                // Harvested resources still count against the level total, so harvesting never
                // frees up another spawn once the total is reached.
                int numAttempted = LevelState.Instance.NumberResources + LevelState.Instance.NumberResourcesHarvested;
                // A negative _TotalResourcesToSpawn, the default set in the constructor, means the
                // level has no total limit.
                return _TotalResourcesToSpawn >= 0 && numAttempted >= _TotalResourcesToSpawn;
            }
        }


        public bool IsMoneyTreeSpawner { get { return _ResourceType == "level/money_tree"; } }

        public bool IsActive
        {
            get
            {
                return _IsActive;
            }
            set
            {
                _IsActive = value;
            }
        }


        #region Methods

        public ResourceSpawner(Entity e, string data)
            :
            base(e, data)
        {
            _TotalResourcesToSpawn = -1;
            _IsActive = true;

            _CreationData.SafeGet("active", ref _IsActive);

            _MinTimeBetweenResources = Json.ReadFloat(_CreationData, "resource_spawn_min", 10.0f);
            _MaxTimeBetweenResources = Json.ReadFloat(_CreationData, "resource_spawn_max", 10.0f);
            _MaxResources = Json.ReadInt(_CreationData, "max_resources", 5);

            Logger.Assert(_CreationData.SafeGet("resource_to_spawn", ref _ResourceType), "Must specify resource to spawn!");
            
            _CreationData.SafeGet("total_resources_for_level", ref _TotalResourcesToSpawn);

            _NewResourceTimer = 0.0f;
        }

        public override void Init()
        {
            Logger.Assert(LevelState.Instance != null, "LevelState not initialized before ResourceSpawner!");

            // Seeding from the level's own random source keeps spawn positions repeatable for a
            // given level seed, as long as spawners initialise in the same order.
            SetRandomSeed(LevelState.Instance.LevelRandom.Next());

            SpawnInitialResources();

            ResetTimer();
        }

        public void SetRandomSeed(int aRandomSeed)
        {
            _Random = new System.Random(aRandomSeed);

            Logger.Trace("ResourceSpawner(" + (IsMoneyTreeSpawner ? " Money Tree" : "Coconuts") + ") random seed: " + aRandomSeed);
        }

        /// <summary>
        /// 1 - ResourceSpawner.Update
        /// Spawns resources on timer
        /// </summary>
        public override void Update(float t, float dt)
        {
            // Don't run in paused menus
            if (!Game.Instance.GameStarted || Game.Instance.IsGameOver || Game.Instance.IsPaused || Hud.Instance.HandCardCount < 1)
                return;

            // A negative dt is skipped entirely, so the timer can only count down.
            if (dt >= 0.0f && IsActive && !AtResourceLimit)
            {
                _NewResourceTimer -= dt;

                if (_NewResourceTimer <= 0.0f)
                {
                    // Only one resource spawns per frame even if dt covers several intervals,
                    // because the timer is reset once after each spawn.
                    SpawnResource();
                    ResetTimer();
                }
            }
        }

        /// <summary>
        /// 2 - ResourceSpawner.SpawnResource
        /// Handles adding a new resource to the map.  Will make sure to find an empty space that no
        /// Avatar occupies or is moving to
        /// </summary>
        private void SpawnResource(bool playSound = true)
        {
            LevelState ls = LevelState.Instance;

            // Create a temp resource at the first position.  Then test for available spaces relative to
            // the avatars and grid
            Entity res = Game.Instance.CreateEntityFromType(_ResourceType);
            Resource resComp = res.As<Resource>();
            Transform resTransform = res.As<Transform>();

            
            List<Vector3> goodLocations = new List<Vector3>();

            for (int x = 0; x < LevelState.Instance.LevelBounds.X; ++x)
            {
                for (int y = 0; y < LevelState.Instance.LevelBounds.Y; ++y)
                {
                    Point gridLoc = new Point(x, y);

                    Vector3 pos = ls.GridToPos(gridLoc);

                    // The temporary resource is moved to each cell because CanPlaceObject tests
                    // the resource's current position.
                    resTransform.Pos = pos;

                    bool[] openSpots;
                    bool badLoc = Avatar.ApplyToAllAvatars(delegate (Avatar avatar)
                    {
                        // Cells that an avatar is walking toward are excluded as well, so a tree
                        // never appears under an avatar that is about to arrive.
                        return gridLoc == avatar.GridPos || (avatar.IsMoving && gridLoc == LevelState.Instance.PosToGrid(avatar.MoveTarget, false));
                    }, false);

                    if (LevelState.Instance.CanPlaceObject(resComp, false, out openSpots) && !badLoc)
                        goodLocations.Add(pos);
                }
            }

            // Check if spawning in good location is possible
            if (goodLocations.Count == 0)
            {
                // When no cell is free, the temporary entity is destroyed and the counter is not
                // changed, so this call spawns nothing.
                Game.Instance.DestroyEntity(res);
                return;
            }

            // Set good spawn location
            if (playSound)
                resComp.PlaySpawnSound();

            // The cell is chosen uniformly from every valid cell using this spawner's own seeded
            // generator.
            resTransform.Pos = goodLocations[_Random.Next(goodLocations.Count)];

            // Place resouce int he world
            LevelState.Instance.NumberResources++;
            ls.PlaceOnGrid(resComp);

            // Trigger tutorial if enabled
            if (Tutorial.Instance != null)
                Tutorial.Instance.OnTreeSpawn();
        }

        /// <summary>
        /// 3 - ResourceSpawner.ResetTimer
        /// Called to reset the timer. Picks a new timer length as well (between min and max)
        /// Essentially done whenever a new resource is spawned and whenever this spawner starts running
        /// </summary>
        private void ResetTimer()
        {
            // The new duration is added rather than assigned, so any overshoot past zero from the
            // last frame is carried into the next interval. With a timer at -0.3 and a draw of 10,
            // the next spawn comes after 9.7 seconds.
            _NewResourceTimer += Utils.RandomFloat(_MinTimeBetweenResources, _MaxTimeBetweenResources, _Random);
        }

        /// <summary>
        /// 4 - ResourceSpawner.HandleMessage
        /// Message should be "spawn_trees", data will be in format { "num_trees": int }.
        /// Spawns num_trees additional trees... there is still a restraint on how many trees can be placed,
        /// so spawning may fail
        /// </summary>
        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "spawn_trees":
                    // Money tree spawners ignore this message, so only the other resource types
                    // respond to it.
                    if (!IsMoneyTreeSpawner)
                    {
                        int numTrees = 1;
                        msg.Data.SafeGet("num_trees", ref numTrees);

                        // Each spawn may fail silently when the grid is full, so fewer than
                        // num_trees resources can appear. The limit check in AtResourceLimit does
                        // not apply to this path.
                        for (int i = 0; i < numTrees; ++i)
                            SpawnResource();
                    }
                    break;
            }
        }
        #endregion

        #region Functions

        /// <summary>
        /// 1 - ResourceSpawner.Load
        /// </summary>
        public static string[] Load(string asType, string asData)
        {
            // Actually load in the different trees that we might want to use...
            JsonData configObj = JsonMapper.ToObject(asData);

            List<string> componentsList = new List<string>();

            if (configObj.IsArray) // Dealing with collection of references spawners
            {
                for (int i = 0; i < configObj.Count; i++)
                {
                    JsonData refConfig = configObj[i];
                    componentsList.AddRange(AresInterop.EntityManager.LoadComponentsFromType((string)refConfig["resource_to_spawn"]));
                }
                
            }
            else // Dealing with single lone wolf spawner
            {
                componentsList.AddRange(AresInterop.EntityManager.LoadComponentsFromType((string)configObj["resource_to_spawn"]));
            }

            return componentsList.ToArray();
        }

        // ResourceSpawner.SpawnInitialResources
        private void SpawnInitialResources()
        {
            if (!_CreationData.Contains("initial_resource"))
                return;

            LevelState ls = LevelState.Instance;

            JsonData initialResources = _CreationData["initial_resource"];
            // An integer value means "spawn this many at random free cells, without sound".
            // Otherwise the value is a list of [x, y] grid points.
            if (initialResources.IsInt)
            {
                for (int i = 0; i < (int)initialResources; ++i)
                    SpawnResource(false);
            }
            else
            {
                // Only the first element is checked to be an array, so the remaining entries are
                // assumed to be points too.
                Logger.Assert(initialResources.IsArray && initialResources[0].IsArray, "initial_resource improperly formatted - it should be an array of points!");

                for (int i = 0; i < initialResources.Count; ++i)
                {
                    JsonData gridPos = initialResources[i];

                    Entity res = Game.Instance.CreateEntityFromType(_ResourceType);
                    Resource resComp = res.As<Resource>();
                    Vector3 pos = ls.GridToPos((int)gridPos[0], (int)gridPos[1]);
                    res.As<Transform>().Pos = pos;

                    bool[] openSpots;

                    // Preset points skip the avatar check that random spawns perform, and an
                    // occupied point is dropped rather than moved elsewhere.
                    if (ls.CanPlaceObject(resComp, false, out openSpots))
                    {
                        ls.NumberResources++;
                        ls.PlaceOnGrid(resComp);
                        // Starting resources begin fully grown, unlike those spawned on the timer.
                        resComp.ForceFullGrown();
                    }
                    else
                    {
                        Game.Instance.DestroyEntity(res);
                    }
                }

            }
        }
        #endregion
    }
}
