/*
 * Deals area damage from a tower to every dino inside its collision volumes. Collision callbacks
 * keep a list of targets. Update advances a fire timer and, once it reaches the scaled rate of
 * fire with a non-stealth target present, PlayFireAnim starts the fire animation. Damage lands in
 * OnFire, which runs at animation start or when the animation reports the configured fire event,
 * and the end of the fire animation resets the timer and any firing window. With use_fire_duration
 * set, dinos that enter during that window are hit too, each at most once. Particles for each grid
 * square are created when the tower is placed and started on each fire event.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.NativeComponents;
using LitJson;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    public class AreaAttackBehavior : AresScriptComponent
    {
		/// <summary>
		/// Seconds counted since the last PlayFireAnim or the end of the fire animation, compared
		/// in Update against the scaled rate of fire.
		/// </summary>
		protected float _FireTimer;
        /// <summary>
        /// Set true only by OnFire, and only when use_fire_duration is on; it marks the window in
        /// which dinos that newly enter are hit as well.
        /// </summary>
        protected bool _IsFiring;

        protected bool _UseFireDuration;
		protected bool _ForceStopFiring;
		protected bool _FireAtAnimStart;

	    protected float _RateOfFire;
	    protected float _Damage;
		
        protected string _FireAnim;
        protected string _IdleAnim;
        protected string _CooldownAnim;
        protected string _FireEvent;
        protected string _EndFireEvent;

        protected List< DinoState > _ValidTargets;
        /// <summary>
        /// Dinos already hit in the current firing window. Consulted only when _UseFireDuration is
        /// set, and cleared when a window opens or the fire animation ends.
        /// </summary>
        protected List< DinoState > _HitDinos;

        protected TowerBase _ParentTower;
        protected OgreEntityComponent _OgreEnt;
		protected ParticleComponent _ParticleSys;

        /// <summary>
        /// One particle per grid square the tower affects, filled by SetupPathParticles after
        /// placement.
        /// </summary>
        protected List< ParticleComponent > _ParticlesAtPaths;
        
        private string _PerPathParticle;
        
        /// <summary>
        /// Passes the target list by ref to DinoState.ChooseValidTarget before checking it, so
        /// reading this property may change _ValidTargets. Dinos that are all stealthed do not
        /// count as a target.
        /// </summary>
        public bool HasTarget { get { DinoState.ChooseValidTarget( ref _ValidTargets, null, true ); return _ValidTargets.Exists( DinoState.IsNonStealth ); } }
        public bool IsFiring { get { return _IsFiring; } }

        public AreaAttackBehavior( Entity e, string data ) : base( e, data )
        {
            _RateOfFire = 1.0f;
            _FireAnim = "";
            _IdleAnim = "";
            _CooldownAnim = "";
            _FireEvent = "";
            _EndFireEvent = "";
            
            _ValidTargets = new List<DinoState>();
            _HitDinos = new List<DinoState>();
            
            _ParticlesAtPaths = new List< ParticleComponent >();
            
            _CreationData.SafeGet("rate_of_fire", ref _RateOfFire);
            _CreationData.SafeGet("damage", ref _Damage);
            _CreationData.SafeGet("fire_event", ref _FireEvent);
            _CreationData.SafeGet("end_fire_event", ref _EndFireEvent);
            _CreationData.SafeGet("use_fire_duration", ref _UseFireDuration);
			_CreationData.SafeGet("force_stop_firing", ref _ForceStopFiring);
			_CreationData.SafeGet("fire_at_anim_start", ref _FireAtAnimStart);
            _CreationData.SafeGet("area_particle_effect", ref _PerPathParticle);

			if( _CreationData.Contains( "anims" ) )
			{
                _CreationData[ "anims" ].SafeGet("fire", ref _FireAnim);
                _CreationData[ "anims" ].SafeGet("idle", ref _IdleAnim);
                _CreationData[ "anims" ].SafeGet("cooldown", ref _CooldownAnim);
			}
        }

        public override void Init()
        {
            base.Init();
            _ParentTower = Parent.As<TowerBase>();
            _OgreEnt = Parent.As<OgreEntityComponent>();
            _ParticleSys = Parent.As< ParticleComponent >();

            SimpleCollidable[] collidables = Parent.AsAll<SimpleCollidable>();
            foreach (SimpleCollidable col in collidables)
            {
                col.EnterCollision += OnEnterCollision;
                col.LeaveCollision += OnLeaveCollision;
            }
            
            // Starts the timer at the unscaled rate, so with a multiplier of 1 or less the tower
            // can fire on its first eligible update instead of waiting a full cycle.
            _FireTimer = _RateOfFire;
            _IsFiring = false;
            _HitDinos.Clear();
        }

        /// <summary>
        /// Removes the collision handlers added in Init; without this call the collidables keep
        /// calling into this component.
        /// </summary>
        public void Die()
        {
            SimpleCollidable[] collidables = Parent.AsAll<SimpleCollidable>();
            foreach (SimpleCollidable col in collidables)
            {
                col.EnterCollision -= OnEnterCollision;
                col.LeaveCollision -= OnLeaveCollision;
            }
        }

        /// <summary>
        /// Hits the arriving dino at once only while a firing window is open; otherwise it waits in
        /// the target list for the next OnFire.
        /// </summary>
        private void OnEnterCollision(uint aEntityId)
        {
            Entity entity = new Entity(aEntityId);
            DinoState dinoSTate = entity.As<DinoState>();
            if (dinoSTate != null)
            {
                _ValidTargets.Add(dinoSTate);

                if (IsFiring)
                {
                    HitDino(dinoSTate);
                }
            }
        }

        private void OnLeaveCollision(uint aEntityId)
        {
            Entity entity = new Entity(aEntityId);
            DinoState dinoSTate = entity.As<DinoState>();
            if (dinoSTate != null)
            {
                _ValidTargets.Remove(dinoSTate);
            }
        }

        public override void Update(float t, float dt)
        {
			// While the game is over, the particles are faded every frame and the return below
			// stops all other work.
			if( BelneFen.Panels.Game.Instance.IsGameOver )
			{
				if( _ParticlesAtPaths != null )
				{
					foreach( ParticleComponent aParticle in _ParticlesAtPaths )
					{
						aParticle.StopFade( );
					}
				}
			}
            // Nothing fires until the tower is placed.
            if (!_ParentTower.Placed || BelneFen.Panels.Game.Instance.IsGameOver)
            {
                return;
            }
			// With force_stop_firing, an open firing window ends as soon as no target remains,
			// switching to idle and fading the particles. The fire timer does not advance during
			// the window.
			if( IsFiring && _ForceStopFiring )
			{
				if( !HasTarget )
				{
                    _OgreEnt.PlayAnim(_IdleAnim, true);
                    _IsFiring = false;

					foreach( ParticleComponent aParticle in _ParticlesAtPaths )
					{
						aParticle.StopFade( );
					}
				}
			}
			else
			{
				// wasFiring and isFiring compare the timer before and after adding dt. Example:
				// rate 1.0 with multiplier 0.5 gives fireTime 0.5; a timer of 0.48 plus dt 0.03
				// reaches 0.51, so the threshold is crossed this frame.
				float fireTime = _RateOfFire * _ParentTower.GetRateOfFireMultiplier();
				bool wasFiring = _ParentTower.Enabled && (_FireTimer >= fireTime);
				_FireTimer += dt;
	            bool isFiring = _ParentTower.Enabled && (_FireTimer >= fireTime);
	
	            // PlayFireAnim resets the timer to zero. With no target the timer keeps growing,
	            // so the tower fires on the first frame a target appears.
	            if (isFiring && HasTarget)
	            {
	                PlayFireAnim();
	            }
	            //End cooldown anim
	            else if (isFiring && !wasFiring && _CooldownAnim != string.Empty)
	            {
	                // Only on the frame the threshold is first crossed with no target, and only
	                // when a cooldown animation exists, is the looping cooldown replaced by idle.
	                _OgreEnt.PlayAnim(_IdleAnim, true);
	            }
			}
        }

        /// <summary>
        /// Animation messages drive firing. OnTowerPlaced builds the per-square particles once the
        /// tower's affected area is known.
        /// </summary>
        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
            case "AnimationEvent":
                OnAnimationEvent(msg.Data);
                break;
            case "AnimationEnded":
                OnAnimationEnded(msg.Data);
                break;
            case "OnTowerPlaced":
                SetupPathParticles();
    			break;
            }
        }

        private void OnAnimationEvent(JsonData data)
        {
            string eventName = (string)data["event_name"];
            // Damage and the particle start are both tied to the configured animation event name.
            if (eventName == _FireEvent)
            {
                OnFire();
                
                if (_ParticleSys != null)
                {
                    _ParticleSys.Start();
                }
                foreach (ParticleComponent particle in _ParticlesAtPaths)
                {
					
                    particle.Start();
                }
            }
        }

        private void OnAnimationEnded(JsonData data)
        {
            string animName = (string)data["anim_name"];
            if (animName == _FireAnim)
            {
                // After the fire animation, the cooldown animation loops if one is configured,
                // otherwise idle does.
                if( _CooldownAnim != string.Empty )
                {
                    _OgreEnt.PlayAnim( _CooldownAnim, true );
                }
                else
                {
                    _OgreEnt.PlayAnim(_IdleAnim, true);
                }

                // Closing the window here resets the timer, so the next cycle counts from the end
                // of the animation rather than from PlayFireAnim.
                if (IsFiring)
                {
                    _FireTimer = 0.0f;
                    _IsFiring = false;

                    _HitDinos.Clear();
                }
            }
        }

        public void OnFire()
        {
            // Opens a firing window and forgets earlier hits, so every dino can be hit once again.
            if (_UseFireDuration)
            {
                _IsFiring = true;
                _HitDinos.Clear();
            }
            
            foreach (DinoState dino in _ValidTargets)
            {
                HitDino(dino);
            }

            // fire_sound is read by indexer and cast, so it must be a string when present.
            if( _CreationData.Contains( "fire_sound" ) )
            {
                Interop.PlaySoundCue( (string)_CreationData[ "fire_sound" ] );
            }
        }

        public void HitDino(DinoState dino )
        {
            //verify dead dino is not hit
            if (dino.Parent.As<Transform>() == null)
            {
                return;
            }

            // In duration mode a dino already in _HitDinos is skipped, so one that enters during
            // the window after OnFire is not hit twice.
            if (_UseFireDuration)
            {
                if (_HitDinos.Contains(dino))
                {
                    return;
                }
                _HitDinos.Add(dino);
            }

			// The tower type goes in as the effect type, along with optional dino_effect data. A
			// true result from OnHit means the hit killed the dino, and the kill is credited to
			// the tower.
			string effectType = _ParentTower.Type;
            JsonData dinoEffectData = null;
			_CreationData.SafeGet( "dino_effect", ref dinoEffectData );
			bool killed = dino.OnHit( _Damage, effectType, dinoEffectData, true );
			if ( killed )
			{
			 	_ParentTower.TrackKill( dino );
			}
        }

        public void PlayFireAnim()
        {
            // Resets the cycle first, so Update does not ask for another shot while the animation
            // runs.
            _FireTimer = 0.0f;
            _OgreEnt.PlayAnim(_FireAnim, false);

			if( _FireAtAnimStart )
			{
				OnFire();
			}

            if( _CreationData.Contains( "start_firing_sound" ) )
            {
                Interop.PlaySoundCue( (string)_CreationData["start_firing_sound"] );
            }
        }
        
        private void SetupPathParticles()
        {
            // With no area_particle_effect configured, no per-square particles are made.
            if (_PerPathParticle == null || _PerPathParticle == "")
            {
                return;
            }
            
            List< Point > affectedGridArea = Game.Instance.TestAffectedSquares( _ParentTower );
            foreach( Point pos in affectedGridArea )
            {
                // Each particle entity is placed at the world position of its grid square.
                // Entities without a ParticleComponent are still created but are not tracked.
                Entity particleEntity = Game.Instance.CreateEntityFromType( _PerPathParticle );
                Transform trans = particleEntity.As< Transform >();
                trans.Pos = LevelState.Instance.GridToPos(pos);
                
                ParticleComponent particle = particleEntity.As<ParticleComponent>();
                if (particle != null)
                {
                    _ParticlesAtPaths.Add(particle);
                }
            }
        }
        
		/// <summary>
		/// Parses the creation data and returns the component list of the area_particle_effect
		/// type, so that type loads with the tower; the array is empty when none is configured.
		/// </summary>
		public static string[] Load( string asType, string asData )
		{
			List<string> components = new List< string >();

			JsonData creationData = LitJson.JsonMapper.ToObject( asData );

			string particleEffectName = null;
			if( creationData.SafeGet( "area_particle_effect", ref particleEffectName ) )
			{
				components.AddRange( EntityManager.LoadComponentsFromType( particleEffectName ) );
			}
			
			return components.ToArray();
		}    
    }
}
