/*
 * Drives a beam tower. Dinos that enter the parent's collision volume become candidate targets.
 * Each frame, Update picks a target, turns the tower toward it and, once the aim is within an
 * angular limit, keeps a beam particle and a slowing effect on that dino while dealing damage on a
 * timer. Target choice looks at every other BeamBehavior so towers spread over different dinos,
 * and a tower that takes a dino another tower already holds flags that tower to retarget. A static
 * counter shared by all instances keeps one sustained firing sound playing while any beam fires.
 * Init must run before Update, and Die undoes Init's hookups and destroys the particle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using AresInterop;
using LitJson;

using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    /// <summary>
    /// Requires the parent entity to carry a TowerBase, a SimpleCollidable and an entity component
    /// for animation and node lookup, all read through Parent.As.
    /// </summary>
    public class BeamBehavior : AresScriptComponent
    {
        /// <summary>
        /// Dinos currently inside the parent's collision volume; the collision handlers add and
        /// remove them, and ChooseValidTarget picks from them.
        /// </summary>
        protected List<DinoState> _PossibleTargets;
        /// <summary>
        /// Targets held by other beam towers. It is rebuilt on each retarget pass and read by the
        /// sort comparison and by the retarget signalling.
        /// </summary>
        protected List<DinoState> _DinosTargetedByOthers;
        protected string _FireAnim;
        protected string _IdleAnim;
        protected DinoState _CurrentTarget;
        /// <summary>
        /// Set when the target leaves range, when it is named in a retarget_dinos message, when it
        /// is shared with another tower, or when another tower takes it. Any of these makes
        /// UpdateTarget choose again.
        /// </summary>
        protected bool _NeedsRetarget;
        /// <summary>
        /// Seconds since the last damage hit. StopFiring does not reset it, so partial progress
        /// carries over to the next target.
        /// </summary>
        protected float _DamageTimer;
        /// <summary>
        /// Seconds between damage hits, compared against _DamageTimer.
        /// </summary>
        protected float _RateOfFire;
        protected float _Damage;
        protected float _SlowRate;
        private float _MinRotationSpeed;
        private float _MaxAngularDistanceToTargetToFire;
        private string _RotateNode;
        protected TowerBase _ParentTower;
        private Entity _BeamParticle;
        private float _ParticleSpeed;
        protected string _ProjectileSpawn;
        protected Dinos.SlowComponent _DinoEffect;
        protected bool _IsFiring;       

        /// <summary>
        /// Seconds, read from fire_anim_delay, that a target must be held before the warm-up passed
        /// to FaceTarget reaches zero.
        /// </summary>
        private float _DefaultFireWarmupTime;
        /// <summary>
        /// Seconds a target has been held; StopFiring resets it to zero.
        /// </summary>
        private float _CurrentFireWarmupTime;

        /// <summary>
        /// Number of beams whose sound flag is set, shared across every instance. The sustained
        /// loop starts when the count rises to 1 and stops when it falls back to 0.
        /// </summary>
        public static int loopCounter = 0;
        /// <summary>
        /// Handle of the shared sustained loop, stored statically so whichever beam releases last
        /// can stop it.
        /// </summary>
        protected static int _beamLoop;
        protected bool _isLoopPlaying = false;


        public List<DinoState> PossibleTargets
        {
            get { return _PossibleTargets; }
        }

        public DinoState Target
        {
            get { return _CurrentTarget; }
        }
        /// <summary>
        /// Sets defaults first, then each SafeGet call may replace one of them from the matching
        /// creation-data key. The anims object, when present, must hold both a fire and an idle
        /// name.
        /// </summary>
        public BeamBehavior(Entity e, string data)
            : base(e, data)
        {
            _PossibleTargets = new List<DinoState>();
            _DinosTargetedByOthers = new List<DinoState>();

            //Setting defaults for many attributes
            _RateOfFire = 1;
            _Damage = 1;
            _SlowRate = .5f;
            _MinRotationSpeed = 360;
            _MaxAngularDistanceToTargetToFire = 7.5f;
            _BeamParticle = Entity.NullEntity;
            _ParticleSpeed = 1;
            _ProjectileSpawn = "";
            _DefaultFireWarmupTime = .25f;

            if (_CreationData.Contains("anims"))
            {
                _FireAnim = _CreationData["anims"]["fire"].ToString();
                _IdleAnim = _CreationData["anims"]["idle"].ToString();
            }

            _CreationData.SafeGet("rotate_node", ref _RotateNode);
            _CreationData.SafeGet("min_rotation_speed", ref _MinRotationSpeed);
            _CreationData.SafeGet("max_angular_distance_to_fire", ref _MaxAngularDistanceToTargetToFire);
            _CreationData.SafeGet("rate_of_fire", ref _RateOfFire);
            _CreationData.SafeGet("fire_anim_delay", ref _DefaultFireWarmupTime);
            _CreationData.SafeGet("damage", ref _Damage);
            _CreationData.SafeGet("slow_rate", ref _SlowRate);
            _CreationData.SafeGet("particle_speed", ref _ParticleSpeed);
            _CreationData.SafeGet("projectile_spawn", ref _ProjectileSpawn);
            
        }

        /// <summary>
        /// The parent tower starts disabled. From here on the collision handlers feed
        /// _PossibleTargets, so Die has to unhook them.
        /// </summary>
        public override void Init()
        {
            base.Init();

            _ParentTower = Parent.As<TowerBase>();
            _ParentTower.Enabled = false;

            var boundingBox = Parent.As<NativeComponents.SimpleCollidable>();
            boundingBox.EnterCollision += OnEnterCollision;
            boundingBox.LeaveCollision += OnLeaveCollision;

            _CurrentFireWarmupTime = 0;
        }


        /// <summary>
        /// Reverses Init: it unhooks collisions, stops firing and releases this beam's share of the
        /// sound loop so loopCounter stays balanced. It then destroys the particle only while a
        /// game instance exists.
        /// </summary>
        public void Die()
        {
            var boundingBox = Parent.As<NativeComponents.SimpleCollidable>();
            boundingBox.EnterCollision -= OnEnterCollision;
            boundingBox.LeaveCollision -= OnLeaveCollision;

            if (_IsFiring)
            {
                StopFiring();
            }
            if (_isLoopPlaying)
            {
                ReleaseLoop();
            }
            
            if(Game.Instance != null)
            {
                Game.Instance.DestroyEntity(_BeamParticle);
            }
        }
        

        /// <summary>
        /// Only entities carrying a DinoState become candidates; any other collider is ignored.
        /// </summary>
        void OnEnterCollision(uint aEntityId)
        {
            Entity e = new Entity(aEntityId);
            DinoState dinoBehavior = e.As<DinoState>();
            if(dinoBehavior != null)
            {
                _PossibleTargets.Add(dinoBehavior);
            }
        }

        /// <summary>
        /// Losing the current target only flags a retarget; the beam holds that target until the
        /// next UpdateTarget pass.
        /// </summary>
        void OnLeaveCollision(uint aEntityId)
        {
            Entity e = new Entity(aEntityId);
            DinoState dinoBehavior = e.As<DinoState>();
            if (dinoBehavior != null)
            {
                _PossibleTargets.Remove(dinoBehavior);
                if (dinoBehavior == _CurrentTarget)
                {
                    _NeedsRetarget = true;
                }
            }
        }

        /// <summary>
        /// Fills _DinosTargetedByOthers with all dinos in that other towers are targeting
        /// </summary>
        void UpdateListOfDinosTargetedByOthers()
        {
            // A fresh list on each call, so entries from earlier passes do not linger.
            _DinosTargetedByOthers = new List<DinoState>();
            BeamBehavior[] otherBehaviors = EntityManager.GetAllComponents<BeamBehavior>();
            foreach (var otherBehavior in otherBehaviors)
            {
                if(otherBehavior != this)
                {
                    if(otherBehavior.Target != null)
                    {
                        if(!_DinosTargetedByOthers.Contains(otherBehavior.Target))
                        {
                            _DinosTargetedByOthers.Add(otherBehavior.Target);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CheckTargetValidity may first drop an invulnerable target. A new choice is made only
        /// when there is no target, a retarget is flagged, or the target is freeze immune. Choosing
        /// a different dino stops firing at the old one, which also clears _CurrentTarget, so a
        /// null choice leaves the beam idle.
        /// </summary>
        void UpdateTarget()
        {
            DinoState previousTarget = _CurrentTarget;
            CheckTargetValidity();
            if (_CurrentTarget == null || _NeedsRetarget || _CurrentTarget.FreezeImmunity)
            {
                UpdateListOfDinosTargetedByOthers();
                DinoState newTarget = DinoState.ChooseValidTarget(ref _PossibleTargets, SortDinosByBBQDistAndBeingTargetedByNegativeEffects, false);
				if (newTarget != _CurrentTarget)
				{
					if(_CurrentTarget != null)
					{
						StopFiring();
					}

					if (newTarget != null)
					{
						_CurrentTarget = newTarget;
					}
				}
                // While the chosen dino is also held by another tower this stays true, so the
                // choice is repeated on the next frame.
                _NeedsRetarget = (_CurrentTarget != null && _DinosTargetedByOthers.Contains(_CurrentTarget));
            }

            // Only a change of target notifies the other towers, so a tower that has just taken a
            // shared dino asks its other holders to choose again.
            if (previousTarget != _CurrentTarget)
            {
                HaveOtherTowersCheckForRetarget(_CurrentTarget);
            }
        }

        /// <summary>
        /// Checks the list built on this pass before scanning every BeamBehavior, so the scan is
        /// skipped when nobody else holds the dino.
        /// </summary>
        void HaveOtherTowersCheckForRetarget(DinoState aTargetedDino)
        {
            if(aTargetedDino != null)
            {
                if(_DinosTargetedByOthers.Contains(aTargetedDino))
                {
                    BeamBehavior[] otherBehaviors = EntityManager.GetAllComponents<BeamBehavior>();
                    foreach (var otherBehavior in otherBehaviors)
                    {
                        if (otherBehavior != this)
                        {
                            if (otherBehavior.Target == aTargetedDino)
                            {
                                otherBehavior._NeedsRetarget = true;
                            }
                        }
                    }
                }
            }
        }   

        /// <summary>
        /// A comparison in the usual Comparison&lt;T&gt; sign convention, where a negative result
        /// ranks left ahead. Keys are checked in order: not freeze immune first, then not held by
        /// other towers, then the smaller GetDistanceFromGoal. Example: two susceptible, unshared
        /// dinos at distances 3 and 8 give -1, ranking the dino at 3 first.
        /// </summary>
        int SortDinosByBBQDistAndBeingTargetedByNegativeEffects(DinoState left, DinoState right)
        {            
            //Prefer dinos that are not immune to freezing
            if (left.FreezeImmunity != right.FreezeImmunity)
            {
                return left.FreezeImmunity ? 1 : -1;
            }

            //We also want to target dinos who are not being targeted by other towers first
            if(_DinosTargetedByOthers.Contains(left) != _DinosTargetedByOthers.Contains(right))
            {
                //If left is not being targeted by other towers and right is, prefer left because 
                //we want to return a negative number
                return _DinosTargetedByOthers.Contains(left) ? 1 : -1;
            }

            //If none of the above conditions were met, choose the dino that has made the least progress.
            //Though slower dinos may stay, have been chosen before, they will be far enough along the 
            //curve to be of lesser priority.
            float leftDistanceFromGoal = left.GetDistanceFromGoal();
            float rightDistanceFromGoal = right.GetDistanceFromGoal();

            if(leftDistanceFromGoal < rightDistanceFromGoal)
            {
                return -1;
            }

            if(leftDistanceFromGoal > rightDistanceFromGoal)
            {
                return 1;
            }

            return 0; //if all else is equal, return that the dinosaurs are sorted in the same order
        }

        /// <summary>
        /// Does nothing until the tower is placed. While a target is held, it advances the warm-up
        /// clock, turns the rotate node toward the target, and starts or stops firing as the aim
        /// enters or leaves the angular limit. The beam and damage advance only while firing, and
        /// any frame that ends without firing releases the sound loop.
        /// </summary>
        public override void Update(float t, float dt)
        {
            if (!_ParentTower.Placed)
                return;
            
            UpdateTarget();
                                    
            if (_CurrentTarget != null)
            {
                _CurrentFireWarmupTime += dt;

                Logger.Assert(_CurrentTarget.HasEntity, "Trying to target a dino that's already been removed from the game!");
                // Remaining warm-up, clamped at 0. With the default 0.25 s, a target held for 0.1
                // s gives 0.15, and from 0.25 s onward it gives 0.
                float warmupTime = Math.Max(0, _DefaultFireWarmupTime - _CurrentFireWarmupTime);
                ProjectileTowerBehavior.FaceTarget(dt, Parent.As<NativeComponents.OgreEntityComponent>(),
                    _RotateNode, _CurrentTarget.Parent.As<NativeComponents.Transform>(), _MinRotationSpeed, false, warmupTime);
                
				// Compares the absolute angle from the rotate node to the target with
				// max_angular_distance_to_fire (default 7.5). This test gates both starting and
				// stopping the beam.
				bool isWithinLobbingDegrees = (Math.Abs(ProjectileTowerBehavior.AngleToTarget(Parent.As<NativeComponents.OgreEntityComponent>(), _RotateNode, _CurrentTarget.Parent.As<NativeComponents.Transform>(), false)) <= _MaxAngularDistanceToTargetToFire);
				
				if (!_IsFiring && isWithinLobbingDegrees)
                {
					StartFiring(_CurrentTarget);
                }
				else if (_IsFiring && !isWithinLobbingDegrees)
				{
					StopFiring();
				}
				if (_IsFiring)
                {
                    UpdateBeam(dt);
                    DamageTarget(dt);
                }
            }

            // Stop playing the firing sound if we're not firing, and we've just started playing it
            if (!_IsFiring && _isLoopPlaying)
            {
                ReleaseLoop();
            }
        }

        /// <summary>
        /// Callers invoke this only while _isLoopPlaying is set, so each beam gives back exactly
        /// the one count it took in StartFiring.
        /// </summary>
        private void ReleaseLoop()
        {
            _isLoopPlaying = false;
            --loopCounter;

            // Stop the loop if we're the last active beam
            if (loopCounter == 0)
            {
                Interop.StopSound(_beamLoop);
                Interop.PlaySoundCue("beam_release");
            }
        }


        /// <summary>
        /// A retarget_dinos message carries a dino entity id, and it flags a retarget only when
        /// that id matches the current target's parent.
        /// </summary>
        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "retarget_dinos":
                    if (_CurrentTarget != null)
                    {
                        if((int)msg.Data["dino"] == _CurrentTarget.Parent._iId)
                        {
                            _NeedsRetarget = true;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// If this beam's sound flag is clear, it raises the shared counter; the first beam overall
        /// stops any old loop handle and starts beam_sustain, and each such beam plays beam_attack.
        /// It then applies dino_effect with zero damage and claims a SlowComponent on the dino so
        /// StopFiring can remove it. Finally it plays the fire animation and starts the particle at
        /// the projectile spawn node.
        /// </summary>
        public void StartFiring(DinoState target)
        {
            // Start playing the firing sound if we're not firing already
            if (!_isLoopPlaying)
            {
                _isLoopPlaying = true;
                ++loopCounter;

                // Start the active firing loop and the initial attack sound on first firing beam
                if (loopCounter == 1)
                {
                    Interop.StopSound(_beamLoop);
                    _beamLoop = Interop.PlaySoundCue("beam_sustain");
                }
                
                Interop.PlaySoundCue("beam_attack");
            }                
            
            _CurrentTarget = target;
            _CurrentTarget.OnHit(0, _ParentTower.Type, _CreationData["dino_effect"]);

            // Only the first component that still needs a source is claimed; _DinoEffect stays
            // null when none does.
            Dinos.SlowComponent[] effectCompArray = _CurrentTarget.Parent.AsAll<Dinos.SlowComponent>();
            if (effectCompArray != null)
            {
                Logger.Assert(effectCompArray != null, "Could not add slow component to dino!");
                _DinoEffect = null;
                foreach (var effectComp in effectCompArray)
                {
                    if (effectComp.NeedsSource)
                    {
                        effectComp.Source = this;
                        _DinoEffect = effectComp;
                        break;
                    }
                }
            }

            var OgreComp = Parent.As<NativeComponents.OgreEntityComponent>();
            OgreComp.PlayAnim(_FireAnim, true);

            // The particle entity is created once and reused across targets; StopFiring only fades
            // it, and Die destroys it.
            if (_BeamParticle.IsNull)
            {
                _BeamParticle = Game.Instance.CreateEntityFromType("weapons/buster_beam");
                Logger.Assert(_BeamParticle.As<NativeComponents.Transform>() != null && _BeamParticle.As<NativeComponents.ParticleComponent>() != null,
                    "Beam particle must have Transform and ParticleComponent");
            }
            
            _BeamParticle.As<NativeComponents.Transform>().Pos = Parent.As<NativeComponents.OgreEntityComponent>().FindNode(_ProjectileSpawn);
            _BeamParticle.As<NativeComponents.ParticleComponent>().Start();
            
            _IsFiring = true;
        }

        /// <summary>
        /// Undoes StartFiring's per-target state: warm-up, the claimed slow effect, the particle
        /// and the target. The sound flag is left for Update or Die to release.
        /// </summary>
        public void StopFiring()
        {
            _CurrentFireWarmupTime = 0;
            if (_DinoEffect != null)
            {
                _DinoEffect.Remove();
                _DinoEffect = null;
            }
            if (!_BeamParticle.IsNull)
            {
                _BeamParticle.As<NativeComponents.ParticleComponent>().StopFade();
            }
            
            _CurrentTarget = null;

            var OgreComp = Parent.As<NativeComponents.OgreEntityComponent>();
            OgreComp.PlayAnim(_IdleAnim, true);
            
            _IsFiring = false;
        }

        /// <summary>
        /// An invulnerable target is dropped through StopFiring, which nulls _CurrentTarget so
        /// UpdateTarget picks again.
        /// </summary>
        public void CheckTargetValidity()
        {
            if (_CurrentTarget != null)
            {
                if (!DinoState.IsNotInvulnerable(_CurrentTarget))
                {
                    StopFiring();
                }
            }
        }

        /// <summary>
        /// Turns the character_rotation node toward the target in the horizontal plane only,
        /// because Y is zeroed before normalizing.
        /// </summary>
        public void FaceTarget()
        {
            if (_CurrentTarget == null) return;

            var xform = _CurrentTarget.Parent.As<NativeComponents.Transform>();
            if (xform == null) return;

            Vector3 face = xform.Pos - Parent.As<NativeComponents.Transform>().Pos;
            face.Y = 0;
            face.Normalize();
            Parent.As<NativeComponents.OgreEntityComponent>().SetNodeFacing("character_rotation",
                face);
        }

        /// <summary>
        /// Moves the particle _ParticleSpeed * dt along the line to a point half the target's
        /// height above its position. When that step would reach or pass the end, the particle
        /// jumps back to the spawn node, so the beam cycles from spawn to target. Example: speed 1,
        /// dt 0.02 and distance 4 move it 0.02. A zero distance also takes the reset branch, so the
        /// division never divides by zero.
        /// </summary>
        void UpdateBeam(float dt)
        {
            NativeComponents.Transform xform = _BeamParticle.As<NativeComponents.Transform>();

            Vector3 end = _CurrentTarget.Parent.As<NativeComponents.Transform>().Pos;
            end.Y += .5f * _CurrentTarget.Height;
            
            Vector3 worldVector = end - xform.Pos;
            float distance = worldVector.Length();
            float frameMoveDistance = _ParticleSpeed * dt;

            if (frameMoveDistance >= distance)
            {
                xform.Pos = Parent.As<NativeComponents.OgreEntityComponent>().FindNode(_ProjectileSpawn);
                return;                
            }
            xform.Pos += worldVector * frameMoveDistance / distance;
        }

        /// <summary>
        /// Hits once each time the timer reaches _RateOfFire, and any overshoot is dropped.
        /// Example: with rate 1 and dt 0.3 it hits at 1.2 s and restarts from 0, not 0.2.
        /// </summary>
        void DamageTarget(float dt)
        {
            _DamageTimer += dt;
            if (_DamageTimer >= _RateOfFire)
            {
                _DamageTimer = 0;
                _CurrentTarget.OnHit(_Damage, _ParentTower.Type);
            }
        }

        /// <summary>
        /// Returns the component list of the same entity type that StartFiring creates for the beam
        /// particle.
        /// </summary>
        static string[] Load(string asType, string asData)
        {
            return EntityManager.LoadComponentsFromType("weapons/buster_beam");
        }
    }
}
