/*
 * Runs a grid-placed tower from placement to landing and keeps the modifiers its turrets read.
 * Init creates a drummer effect entity and any child turret entities, attaches them to named
 * points on this entity and links each child's ProjectileTowerBehavior back to this tower.
 * OnPlaced starts a timed drop that Update animates by lowering the model offset, ending in
 * OnFinishDrop and ForceDropFinish, which set Placed and send "OnTowerPlaced" to the entity.
 * Active TowerEffects are summed into the damage and rate-of-fire multipliers that turrets query.
 * The static Load lists the assets a tower type needs.
 */
using System;
using System.Collections.Generic;
using BelneFen.Panels;
using AresInterop;
using AresInterop.NativeComponents;
using LitJson;
using Microsoft.Xna.Framework;

//------------------------------------------------------------------------------
/// <summary>Base class for tower AI</summary>
//------------------------------------------------------------------------------
namespace BelneFen.GameComponents
{
    public class TowerBase : GridObject
    {
        public bool Enabled { get { return _Enabled; } set { _Enabled = value; } }
        public bool Placed { get { return _Placed; } set { _Placed = value; } }
        public bool CanEnhance { get { return _CanEnhance; } set { _CanEnhance = value; } }
        /// <summary>
        /// True while the drop animation is still running; the timer is only set by StartDrop.
        /// </summary>
        public bool IsDropping { get { return _DropTimer > 0.0f; } }
        public float DropTimeRemaining { get { return _DropTimer; } }
        public float DropTimeElapsed { get { return GameConfig.Instance.DROP_TIME - _DropTimer; } }
        public List<Entity> ChildTurrets { get { return this._ChildTurrets; } }

        /// <summary>
        /// Recomputed on each read: the creation data's "footprint_type" overrides the default
        /// path.
        /// </summary>
        public String FootprintType { get { String vFootPrintType = "entities/weapons/tower_footprint"; _CreationData.SafeGet("footprint_type", ref vFootPrintType); return vFootPrintType; } }
        public JsonData FootprintInfo { get { return this._FootprintInfo; } }
        public string Type { get { return this._Type; } }

        protected bool _Placed = false;
        protected float _DropTimer;

        protected JsonData _FootprintInfo;
        protected String _Type;

        /// <summary>
        /// Enabled and CanEnhance default to true, and "can_enhance" may override the latter. The
        /// lists are created here so effects and children can be added before Init.
        /// </summary>
        public TowerBase(Entity e, String data) : base(e, data) { Enabled = true; CanEnhance = true; this._ChildTurrets = new List<Entity>(); this._ActiveEffects = new List<TowerEffect>(); _CreationData.SafeGet("can_enhance", ref _CanEnhance); _CreationData.SafeGet("footprint_info", ref this._FootprintInfo); _CreationData.SafeGet("type", ref this._Type); }

        protected bool _Enabled;
        protected bool _CanEnhance;
        protected List<Entity> _ChildTurrets;
        protected List<TowerEffect> _ActiveEffects;
        protected int _DinosKilled = 0;

        private AresInterop.NativeComponents.Transform _ParentTrans;

        protected AresInterop.NativeComponents.ParticleComponent _DrummerEffect;
        protected AresInterop.NativeComponents.Transform _DrummerEffectTrans;

        public override void Init() 
        {
            base.Init();
            this._ParentTrans = Parent.As<AresInterop.NativeComponents.Transform>();

            // One effect entity is created per tower; ForceDropFinish moves it to the tower's
            // position when the drop ends.
            Entity projectileEnt = BelneFen.Panels.Game.Instance.CreateEntityFromType("weapons/drummer_effect");
            this._DrummerEffect = projectileEnt.As<AresInterop.NativeComponents.ParticleComponent>();
            this._DrummerEffectTrans = projectileEnt.As<AresInterop.NativeComponents.Transform>();

            JsonData vChildTurrets = null;
            if (this._CreationData.SafeGet("child_turrets", ref vChildTurrets))
            {
                for (int i = 0; i < vChildTurrets.Count; i++)
            {
                    // Each "child_turrets" entry is an array holding the entity type followed by
                    // the name of the attach point on this entity.
                    String childType = (String)vChildTurrets[i][0];
                    Entity child = BelneFen.Panels.Game.Instance.CreateEntityFromType(childType);
                    this._ChildTurrets.Add(child);
            
            String childAttachPoint = (String)vChildTurrets[i][1];
            AresInterop.NativeComponents.OgreEntityComponent[] childOgreComps = child.AsAll<AresInterop.NativeComponents.OgreEntityComponent>();
            Logger.Assert(childOgreComps != null, "Child turrets must have an OgreEntityComponent!");
            // Every Ogre component on the child is attached to the same point, so multi-part
            // turrets stay together.
            foreach (AresInterop.NativeComponents.OgreEntityComponent ogreComp in childOgreComps)
                    {
                ogreComp.SetAttachPoint(Parent, childAttachPoint);
                    }
            
            // The link is needed because the turret reads Placed, Enabled and the multipliers from
            // its ParentTower.
            ProjectileTowerBehavior turretBehavior = child.As<ProjectileTowerBehavior>();
            if (turretBehavior != null)
                    {
                turretBehavior.ParentTower = this;
                    }
                }
            }
        }

        public void Die()
        {
            //Only need to do this when we've had a level state, i.e. not in the store panel!
            if(Game.Instance != null) {
                foreach (Entity child in ChildTurrets)
                {
                    BelneFen.Panels.Game.Instance.DestroyEntity(child);
                }
                this._ChildTurrets.Clear();
            }
        }

        /// <summary>
        /// During a drop the remaining fraction r = timer / DROP_TIME gives a height of DROP_HEIGHT
        /// * DROP_TIME * (1 - (1 - r)^2). With DROP_TIME 1 and 0.75 seconds left this is 0.9375 of
        /// full height, and it reaches 0 exactly when the timer runs out.
        /// </summary>
        public override void Update(float t, float dt)
        {
            if (this._DropTimer > 0.0f)
            {
                this._DropTimer -= dt;
                // Clamping at zero makes an overshooting last frame land at offset 0 rather than
                // below it.
                float timeWithFactor = Math.Max(0, this._DropTimer);
                float percentComplete = 1.0f - (timeWithFactor / GameConfig.Instance.DROP_TIME);
                percentComplete = (1.0f - (percentComplete * percentComplete)); //For a quadratic curve

                AresInterop.NativeComponents.OgreEntityComponent ogre = Parent.As<AresInterop.NativeComponents.OgreEntityComponent>();
                Vector3 offset = ogre.Offset;
                offset.Y = GameConfig.Instance.DROP_HEIGHT * GameConfig.Instance.DROP_TIME * percentComplete;
                ogre.Offset = offset;

                if (this._DropTimer <= 0.0f)
                {
                    OnFinishDrop();
                }
            }
        }

        public override void HandleMessage(Message msg)
        {
            if (msg.MessageType == "PowerUpPickUp")
            {
                PlayAnimFromConfig("pick_up_powerup", false);
            }
        }

        public override void OnPlaced() 
        { 
            StartDrop();
            // The last value packs the placement into one number: grid (3, 7) with rotation 90
            // gives 30000 + 700 + 90 = 30790.
            WebManager.LogDataPoint("TowerPlaced", this.Type, GameState.GetCurrentLevelID(),
                                    BelneFen.Panels.Game.Instance.ElapsedGameTimeDeciSeconds, 
                                    (this._GridLocation.X * 10000) + (this._GridLocation.Y * 100) + ((int)this.Rotation));
        }

        public void OnFinishDrop() 
        {
            // Placed is set before the tutorial is told, so the tutorial sees a finished tower.
            ForceDropFinish();

            if (BelneFen.Panels.Tutorial.Instance != null)
            {
                BelneFen.Panels.Tutorial.Instance.OnTowerPlaced(this);
            }

            PlayAnimFromConfig("placed", true);

            //Power-up towers don't shake, sorry
            if (this.Parent.As<PowerUp>() == null)
            {
                BelneFen.Panels.Game.Instance.DoCameraShake();
            }

            Interop.PlaySoundCue("weapon_landed");
            // The landing cue always plays; only the voice-over can be suppressed by
            // SkipPlacementSounds.
            if (!this._skipPlacementSounds)
            {
                this.PlayVoiceOver();
            }
        }

        /// <summary>
        /// Ends the drop at once. Because it zeroes the timer, Update stops animating. The
        /// "OnTowerPlaced" it sends is what PowerUp.HandleMessage listens for.
        /// </summary>
        public void ForceDropFinish()
        {
            this._DropTimer = 0.0f;
            this._Placed = true;

            this._DrummerEffectTrans.Pos = Parent.As<AresInterop.NativeComponents.Transform>().Pos;

            Parent.SendMessage("OnTowerPlaced");
        }

        public void PlayVoiceOver() 
        {
            if (this._CreationData.Contains("placement_vo"))
                GopherVO.Instance.PlayTowerVoiceOver((String)this._CreationData["placement_vo"]);
        }

        /// <summary>
        /// Starts at 1 and adds every effect's DamageAdjust, so adjustments of +0.5 and -0.2 give
        /// 1.3.
        /// </summary>
        public float GetDamageMultiplier()
        {
            float damageMult = 1.0f;
            for (int i = 0; i < this._ActiveEffects.Count; ++i)
            {
                damageMult += this._ActiveEffects[i].DamageAdjust;
            }
            return damageMult;
        }

        /// <summary>
        /// Summed the same way. ProjectileTowerBehavior multiplies its delay by this value, so a
        /// larger total means slower fire.
        /// </summary>
        public float GetRateOfFireMultiplier()
        {
            float fireRateMult = 1.0f;
            for (int i = 0; i < this._ActiveEffects.Count; ++i)
            {
                fireRateMult += this._ActiveEffects[i].FireRateAdjust;
            }
            return fireRateMult;
        }

        public void AddEffect(TowerEffect effect)
        {
            this._ActiveEffects.Add(effect);
            UpdateTowerEffects();
        }

        public void RemoveEffect(TowerEffect effect)
        {
            // Removes one matching effect; an effect that is not in the list leaves the
            // multipliers unchanged.
            this._ActiveEffects.Remove(effect);
            UpdateTowerEffects();
        }

        /// <summary>
        /// The timer starts at the full drop time, which places the model at full height on the
        /// next Update.
        /// </summary>
        public void StartDrop()
        {
            _DropTimer = GameConfig.Instance.DROP_TIME;

            PlayAnimFromConfig("start_drop", false);
        }

        public void UpdateTowerEffects()
        {
        }

        public void SetGridTargetsVisibility(bool abIsVisible, float fFadeTime)
        {
            GridTargetIndicator targetIndic = this.Parent.As<GridTargetIndicator>();
            if (targetIndic != null)
            {
                targetIndic.SetVisible(abIsVisible, fFadeTime);
            }
        }

        public void TrackKill(DinoState aDino)
        {
            _DinosKilled++;
            // Only "laser" towers count toward this. The profile property is set on the 21st kill
            // and again on each kill after it.
            if(_Type == "laser" && _DinosKilled > 20)
            {
                PlayerProfile.Instance.SetProperty("20_dead_by_laser");
            }
        }

        public void PlayGameOverAnim(bool isWin)
        {
            PlayAnimFromConfig(isWin ? "win_anim" : "lose_anim", true);
        }

        /// <summary>
        /// An "anims" entry may be a name, played with loopDefault, or a two-element array of name
        /// and loop flag. An unrecognised shape logs a warning, and a missing entry does nothing.
        /// </summary>
        private void PlayAnimFromConfig(string animName, bool loopDefault)
        {
            if (_CreationData.Contains("anims") && _CreationData["anims"].Contains(animName)) {
                JsonData anim = _CreationData["anims"][animName];
                if (anim.IsString) {
                    AresInterop.NativeComponents.OgreEntityComponent spinnyOgreComponent = Parent.As<AresInterop.NativeComponents.OgreEntityComponent>();
                    spinnyOgreComponent.PlayAnim((string)anim, loopDefault);
                } else if (anim.IsArray && anim.Count == 2) {
                    AresInterop.NativeComponents.OgreEntityComponent spinnyOgreComponent = Parent.As<AresInterop.NativeComponents.OgreEntityComponent>();
                    spinnyOgreComponent.PlayAnim((string)anim[0], (bool)anim[1]);
                } else {
                    Logger.Warn("Animation data for " + animName + " is in an unrecognized format!");
                }
            }
        }

        public static string[] Load(string asType, string asData)
        {
            List<string> vLoadFiles = new List<string>();
            // The drummer effect is always listed because Init creates it for every tower.
            vLoadFiles.AddRange(EntityManager.LoadComponentsFromType("weapons/drummer_effect"));

            JsonData vCreationConfig = JsonMapper.ToObject(asData);
            if (vCreationConfig.Contains("sound_package"))
            {
                vLoadFiles.Add((string)vCreationConfig["sound_package"]);
            }

            JsonData vFootprintInfo = null;
            vCreationConfig.SafeGet("footprint_info", ref vFootprintInfo);
            if (vFootprintInfo != null)
            {
                string vMesh = null;
                vFootprintInfo.SafeGet("mesh", ref vMesh);
                // "model" is read after "mesh", so it takes precedence when both are present.
                vFootprintInfo.SafeGet("model", ref vMesh);
                if (vMesh != null)
                {
                    vLoadFiles.Add(vMesh);
                }
            }

            JsonData vChildTurrets = null;
            if (vCreationConfig.SafeGet("child_turrets", ref vChildTurrets))
            {
                Utils.LoadAttachedObjects(vChildTurrets, ref vLoadFiles);
            }

            return vLoadFiles.ToArray();
        }

        /// <summary>
        /// Must be set before the drop finishes to suppress the placement voice-over.
        /// </summary>
        protected bool _skipPlacementSounds = false;

        public void SkipPlacementSounds()
        {
            _skipPlacementSounds = true;
        }

        /// <summary>
        /// The base state is nested under "base", and Deserialize reads the same key, so the two
        /// must change together.
        /// </summary>
        public override JsonData Serialize()
        {
            JsonData vSerialized = new JsonData();
            vSerialized["base"] = base.Serialize();
            return vSerialized;
        }

        public override void Deserialize(JsonData aData)
        {
            base.Deserialize(aData["base"]);
        }
    }
}
