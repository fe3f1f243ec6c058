/*
 * Runs a mine that sets off a chain of blasts along the level path when a dino touches it. When a
 * DinoState first enters the mine's collider, Detonate shakes the camera, plays the explode
 * animation and uses up a steak unless mines are immortal, then fires the first blast. Update
 * fires each later blast after explosion_delay. SetupExplosions has to run before a detonation,
 * because it fills _Explosions. It walks the path backwards from the mine's tile and creates one
 * MineExplosion entity per tile, with damage, knockback and particle scale all shrinking with the
 * blast index. Each MineExplosion tracks the dinos inside its own collider and skips any dino
 * already in the mine's shared HitDinos list. It destroys its entity once its particles have
 * stopped.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.Panels;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents
{
    public class MineExplosion : AresScriptComponent
    {
        #region fields

        /// <summary>
        /// The mine entity whose Mine component and HitDinos list Explode uses. Explode asserts
        /// that this component exists.
        /// </summary>
        private Entity _MineEntity;
        private bool _Exploded;
        private float _Damage = 1.0f;
        private int _Index = -1;
        /// <summary>
        /// Mine sets this to its knockback minus the blast index, with a floor of 0.
        /// </summary>
        private float _KnockbackAmount = 1.0f;

        /// <summary>
        /// DinoStates currently overlapping this blast's collider, kept up to date by the enter and
        /// leave handlers.
        /// </summary>
        private List<DinoState> _Targets = new List<DinoState>();

        #endregion

        #region properties

        public bool Exploded
        {
            get { return _Exploded; }
        }

        public Entity MineEntity
        {
            set { _MineEntity = value; }
            get { return _MineEntity; }
        }

        public float KnockbackAmount
        {
            set { _KnockbackAmount = value; }
            get { return _KnockbackAmount; }
        }

        public float Damage
        {
            set { _Damage = value; }
            get { return _Damage; }
        }

        /// <summary>
        /// This is the blast's position in the mine's chain, 0 for the first. The sound cue uses
        /// Index + 1, so index 2 plays "mine_explode_3".
        /// </summary>
        public int Index
        {
            set { _Index = value; }
            get { return _Index; }
        }

        #endregion

        #region public methods

        public MineExplosion(Entity e, string data) : base(e, data)
        {
        }

        public override void Init()
        {
            base.Init();
            var station = Parent.As<SimpleCollidable>();
            // Die removes these same two handlers.
            station.EnterCollision += OnEnterCollision;
            station.LeaveCollision += OnLeaveCollision;
        }

        public void Die()
        {
            var station = Parent.As<SimpleCollidable>();
            station.EnterCollision -= OnEnterCollision;
            station.LeaveCollision -= OnLeaveCollision;
        }

        public override void Update(float t, float dt)
        {
            if (_Exploded)
            {
                // After exploding, the entity stays until its particle system finishes and then
                // destroys itself.
                if (!Parent.As<ParticleComponent>().IsActive())
                {
                    Game.Instance.DestroyEntity(Parent);
                }
            }
        }

        #endregion

        #region message handlers

        public override void HandleMessage(Message msg)
        {
        }

        private void OnEnterCollision(uint aEntityId)
        {
            Entity entity = new Entity(aEntityId);
            var dinoState = entity.As<DinoState>();
            // Only dinos are tracked. Other entities entering the collider are ignored.
            if (dinoState != null)
            {
                _Targets.Add(dinoState);
            }
        }

        private void OnLeaveCollision(uint aEntityId)
        {
            Entity entity = new Entity(aEntityId);
            var dinoState = entity.As<DinoState>();
            if (dinoState != null)
            {
                _Targets.Remove(dinoState);
            }
        }

        #endregion

        #region implementation

        public void Explode()
        {
            var mineComponent = MineEntity.As<Mine>();
            Logger.Assert(mineComponent != null, "Couldn't find parent Mine component for MineExplosion!");

            if (mineComponent != null)
            {
                foreach (DinoState target in _Targets)
                {
                    // Invalid dino states are skipped, and so are dinos already damaged by an
                    // earlier blast of the same mine.
                    if (!(DinoState.IsStateInvalid(target) || mineComponent.HitDinos.Contains(target)))
                    {
                        target.OnHit(_Damage, "mine", null, true);
                        // Only dinos that survive the hit are knocked back.
                        if (target.Health > 0)
                        {
                            target.Knockback(_KnockbackAmount);
                        }
                        // Recording the dino here makes every later blast of this mine pass over
                        // it.
                        mineComponent.HitDinos.Add(target);
                    }
                }
                this.Parent.As<ParticleComponent>().Start();
                Interop.PlaySoundCue("mine_explode_" + (Index + 1));
                _Exploded = true;
                PlayerProfile.Instance.SetProperty("mine_exploded");
            }
        }

        #endregion
        
    }
    public class Mine : AresScriptComponent
    {
        #region Config items

        private int _NumExplosions;

        private float _BaseDamage;

        /// <summary>
        /// This is the fraction of damage lost per blast: blast n deals base * (1 - falloff)^n.
        /// </summary>
        private float _DamageFalloff;

        private float _ScaleFalloff;

        private float _MinScaleAmount;

        private float _ExplosionDelay;

        private float _KnockbackAmount;

        #endregion

        /// <summary>
        /// Index into _Explosions of the next blast to fire.
        /// </summary>
        private int _ExplosionIndex;

        /// <summary>
        /// Shared with every MineExplosion of this mine. It lists the dinos that its blasts have
        /// already damaged.
        /// </summary>
        public List<DinoState> HitDinos;

        private bool _Triggered;

        private float _NextExplosionTimer;

        /// <summary>
        /// Filled by SetupExplosions. SetOffNextExplosion reads it from the moment of detonation.
        /// </summary>
        private MineExplosion[] _Explosions; 

        public bool Triggered
        {
            get { return _Triggered; }
        }

        public Mine(Entity e, string data) : base(e, data)
        {
            // Defaults that the creation data below can override.
            _NumExplosions = 1;
            _BaseDamage = 1;
            _DamageFalloff = 0.1f;
            _ScaleFalloff = 0.1f;
            _MinScaleAmount = 0.1f;
            _ExplosionDelay = 0.5f;
            _KnockbackAmount = 1.0f;
            HitDinos = new List<DinoState>();

            _CreationData.SafeGet("num_explosions", ref _NumExplosions);
            _CreationData.SafeGet("knockback_amount", ref _KnockbackAmount);
            _CreationData.SafeGet("damage", ref _BaseDamage);
            _CreationData.SafeGet("explosion_delay", ref _ExplosionDelay);
            _CreationData.SafeGet("damage_falloff", ref _DamageFalloff);
            _CreationData.SafeGet("scale_falloff", ref _ScaleFalloff);
            _CreationData.SafeGet("min_scale_amount", ref _MinScaleAmount);
        }

        public override void Init()
        {
            base.Init();
            var station = Parent.As<SimpleCollidable>();
            station.EnterCollision += OnEnterCollision;
        }
        public void Die()
        {
            var station = Parent.As<SimpleCollidable>();
            station.EnterCollision -= OnEnterCollision;
        }

        private void OnEnterCollision(uint aEntityId)
        {
            Entity entity = new Entity(aEntityId);
            var dinoState = entity.As<DinoState>();
            // Checking _Triggered stops other dinos from detonating the mine again while its chain
            // is running.
            if (dinoState != null && !_Triggered)
            {
                Detonate();
            }
        }

        public override void Update(float t, float dt)
        {
            if (Triggered)
            {
                // The timer is positive only after a blast has fired. With a delay of 0.5 and
                // three blasts, they fire at detonation and then roughly 0.5 s and 1.0 s later.
                if (_NextExplosionTimer > 0.0f)
                {
                    _NextExplosionTimer -= dt;
                    if (_NextExplosionTimer <= 0.0f)
                    {
                        SetOffNextExplosion();
                    }
                }
            }
        }

        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "AnimationEnded":
                    this.OnAnimationEnded(msg.Data);
                    break;
            }
        }

        private void OnAnimationEnded(JsonData data)
        {
            if ((string)(data["anim_name"]) == "explode")
            {
                // Only the mine model is hidden here. Blasts still pending keep firing.
                Parent.As<AresInterop.NativeComponents.OgreEntityComponent>().SetVisible(false);
            }
        }

        public void Detonate()
        {
            _Triggered = true;
            Game.Instance.DoCameraShake();

            // Immortal mines skip the explode animation and the steak cost, so they stay visible.
            if (!GameState.Instance.ImmortalMines)
            {
                Parent.As<AresInterop.NativeComponents.OgreEntityComponent>().PlayAnim("explode", false);
                LevelState.Instance.NumSteaksLeft = LevelState.Instance.NumSteaksLeft - 1;
            }

            PlayerProfile.Instance.UpdateProperty("num_mines_exploded", 1);
            // The first blast fires at once, in the same frame as the detonation.
            SetOffNextExplosion();
        }

        private void SetOffNextExplosion()
        {
            // This guard stops indexing past the end, for example when the array is empty because
            // no path tile matched the mine.
            if (_ExplosionIndex >= _Explosions.Length)
            {
                return;
            }
            _Explosions[_ExplosionIndex].Explode();
            _ExplosionIndex++;
            _NextExplosionTimer = _ExplosionDelay;
            // After the last blast an immortal mine becomes visible again and re-arms with its
            // index reset and a fresh set of blasts. Otherwise the mine entity is destroyed.
            if (_ExplosionIndex >= _Explosions.Length)
            {
                if (GameState.Instance.ImmortalMines)
                {
                    this.Parent.As<AresInterop.NativeComponents.OgreEntityComponent>().SetVisible(true);
                    _Triggered = false;
                    _ExplosionIndex = 0;
                    // A fresh set of explosion entities is created for the next trigger. The old
                    // ones destroy themselves once their particles end.
                    SetupExplosions();
                    return;
                }
                // Remove mine when it's explosions are over
                Game.Instance.DestroyEntity(Parent);
            }
        }

        public void SetupExplosions()
        {
            SetExplosionObjects(_NumExplosions);
        }

        private void SetExplosionObjects(int numExplosionObjects)
        {
            // The walk starts at the last path segment, from Path[Length-2] to Path[Length-1], and
            // moves toward the start of the path.
            int currIndex = LevelState.Instance.Path.Length - 2;
            int addedObjects = 0;
            _Explosions = new MineExplosion[numExplosionObjects];
            bool didReachMine = false;

            // Make center spot explode, don't just start at current index
            Point mineEntityGridPos = LevelState.Instance.PosToGrid(this.Parent.As<AresInterop.NativeComponents.Transform>().Pos);
 
            //Reconstruct Path, working backwards from the last index, find initial end points
            for (; currIndex >= 0; --currIndex)
            {
                Point endPoint = LevelState.Instance.Path[currIndex + 1];
                Point startPoint = LevelState.Instance.Path[currIndex];
                
                // Segments are axis-aligned. If the X values differ the walk runs along X,
                // otherwise along Y.
                bool onXAxis = endPoint.X != startPoint.X;
                int endIndex = onXAxis ? endPoint.X : endPoint.Y;
                int startIndex = onXAxis ? startPoint.X : startPoint.Y;

                // Each step moves from the segment's end toward its start. For an end X of 5 and a
                // start X of 2 it visits 5, 4, 3. Tile 2 is then visited as the end of the earlier
                // segment.
                int iter = endIndex > startIndex ? -1 : 1;

                // Starting at certain path segment when want to make sure align with mine pos (not start at new segment)
                int beginningIter = currIndex == LevelState.Instance.Path.Length - 2 ? endIndex + iter : endIndex;
                for (int i = beginningIter; i != startIndex; i += iter)
                {
                    Point explosionGridPos = new Point(onXAxis ? i : endPoint.X, onXAxis ? endPoint.Y : i);

                    // No blast is added until the walk reaches the mine's tile. From then on, each
                    // tile visited toward the path start gets one.
                    if (explosionGridPos == mineEntityGridPos)
                    {
                        didReachMine = true;
                    }

                    if (didReachMine)
                    {
                        // Setup properties for explosion point
                        string configPath = addedObjects == 0 ? "level/mine_explosion_first" : "level/mine_explosion";
                        
                        // Add explosions starting at mine
                        Entity mineExplosionPoint = Game.Instance.CreateEntityFromType(configPath);
                        MineExplosion mineExplosionComp = mineExplosionPoint.As<MineExplosion>();
                        Logger.Assert(mineExplosionComp != null, "Error while attempting to create mine_explosion object from config!");

                        _Explosions[addedObjects] = mineExplosionPoint.As<MineExplosion>();
                        mineExplosionPoint.As<AresInterop.NativeComponents.Transform>().Pos = LevelState.Instance.GridToPos(explosionGridPos);
                        // With base damage 10 and falloff 0.1 the blasts deal 10, 9, 8.1 and so
                        // on.
                        mineExplosionComp.Damage = _BaseDamage * (float)Math.Pow(1 - _DamageFalloff, addedObjects);
                        // Knockback drops by 1 per blast and never goes below 0. A knockback of 2
                        // gives 2, 1, 0, 0.
                        mineExplosionComp.KnockbackAmount = Math.Max(0, _KnockbackAmount - addedObjects);

                        // Adjust particle component of explosion
                        string explosionParticleStr = "level/mine_explosion_particles";
                        _CreationData.SafeGet("explosion_particles", ref explosionParticleStr);
                        JsonData explosionData = Config.GetObjectFromPath(explosionParticleStr, Config.Instance["entities"]).Clone(true);

                        // Particle scale shrinks geometrically down to a floor. With falloff 0.1
                        // and a minimum of 0.5, blast 6 gets 0.531 and blast 7 is floored from
                        // 0.478 to 0.5.
                        var scaleRatio = Math.Max((float)Math.Pow(1 - _ScaleFalloff, addedObjects), _MinScaleAmount);
                        JsonData particleData = null;
                        if (explosionData.SafeGet("ParticleComponent", ref particleData))
                        {
                            float scale = 1.0f;
                            if (particleData.IsArray)
                            {
                                // Every particle system in the array is scaled. The scale is reset
                                // to 1 for each entry, so an entry without "scale" ends up at
                                // exactly scaleRatio.
                                for (int p = 0; p < particleData.Count; ++p)
                                {
                                    scale = 1;
                                    particleData[p].SafeGet("scale", ref scale);
                                    particleData[p]["scale"] = scale * scaleRatio;
                                }
                            }
                            else if (particleData.IsObject)
                            {
                                particleData.SafeGet("scale", ref scale);
                                particleData["scale"] = scale * scaleRatio;
                            }
                        }

                        // Add particle component and map to explosion component
                        EntityManager.AddComponentsFromConfig(mineExplosionPoint._iId, explosionData.ToJson(true));

                        mineExplosionComp.Index = addedObjects;
                        mineExplosionComp.MineEntity = this.Parent;

                        ++addedObjects;
                        --numExplosionObjects;
                    }

                    // Once the requested count is reached, the inner loop breaks and the check
                    // after it returns, leaving the array full.
                    if (numExplosionObjects <= 0)
                    {
                        break;
                    }
                }
                if (numExplosionObjects <= 0)
                {
                    return;
                }
            }
            // If the path runs out first, the array is cut down to the blasts actually created.
            // This can be zero when the mine's tile was never reached.
            Array.Resize(ref _Explosions, addedObjects);
        }

        /// <summary>
        /// Parses the mine's creation data and gathers component lists for its
        /// "explosion_particles" type plus both explosion entity types.
        /// </summary>
        private static string[] Load(string asType, string asData)
        {
            List<string> componentsToLoad = new List<string>();

            // Load each explosion separately due to backwards compatibility until explosion components are updated
            JsonData data = JsonMapper.ToObject(asData);

            string explosionTarget = null;
            if (data.SafeGet("explosion_particles", ref explosionTarget))
            {
                componentsToLoad.AddRange(EntityManager.LoadComponentsFromType(explosionTarget));
            }

            // Load starting and normal entities separately
            componentsToLoad.AddRange(EntityManager.LoadComponentsFromType("level/mine_explosion"));
            componentsToLoad.AddRange(EntityManager.LoadComponentsFromType("level/mine_explosion_first"));

            return componentsToLoad.ToArray();
        }
    }

}
