/*
 * Drives a tower that launches meteors at dinosaurs inside its collision volume. Collision enter
 * and leave events keep a list of candidate dinos. Update advances a fire timer, and once it
 * reaches the rate-of-fire delay, BeginFiring picks a target, plays the fire animation and resets
 * the timer. The projectile is only spawned in OnFire, when the animation raises "meteor_fire",
 * and it is aimed at the target's last known path position. When exactly two meteor towers exist
 * they are paired, and one holds off while the other's timer is still within a configured delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.Panels;
using Microsoft.Xna.Framework;


namespace BelneFen.GameComponents
{
    public class MeteorBehavior : AresScriptComponent
    {
        /// <summary>
        /// Seconds since this tower last started firing; the paired tower reads it through
        /// FireTimer.
        /// </summary>
        protected float _FireTimer = 0.0f;
        public float FireTimer { get { return _FireTimer; } }
        /// <summary>
        /// Base seconds between shots, from "rate_of_fire"; Update scales it by the tower's
        /// multiplier.
        /// </summary>
        protected float _FireDelay = 1.0f;
        protected Vector3 _ProjectileOffset = Vector3.Zero;
        /// <summary>
        /// Point each meteor is sent to; it keeps its value when the target is lost, so a shot
        /// still goes to the last place seen.
        /// </summary>
        protected Vector3 _LastValidDinoPos = Vector3.Zero;
        protected string _FireAnim;
        protected string _ProjectileType = "";
        protected DinoState _CurrentTarget;
        /// <summary>
        /// Dinos currently inside the collision volume; _CurrentTarget is chosen from this list.
        /// </summary>
        protected List<DinoState> _PossibleTargets = new List<DinoState>();
        /// <summary>
        /// True from BeginFiring until OnFire; while it is set, Update keeps refreshing the aim
        /// during the fire animation.
        /// </summary>
        protected bool _IsFiring = false;
        protected TowerBase _ParentTower;
        private OgreEntityComponent _OgreEnt;
        /// <summary>
        /// Paired tower, set by NotifyOtherMeteorTowers; null unless exactly two meteor towers
        /// exist.
        /// </summary>
        private MeteorBehavior _OtherMeteorTower;
        /// <summary>
        /// Seconds the paired tower's timer must exceed before this tower may start firing.
        /// </summary>
        private float _FireDelayFromOtherTower;
        
        public MeteorBehavior( Entity e, string data )
            : base( e, data )
        {
            _CreationData.SafeGet("rate_of_fire", ref _FireDelay);
            _CreationData.SafeGet("projectile", ref _ProjectileType);
            LitJson.JsonData anim = null;
            if( _CreationData.SafeGet("anims", ref anim) )
            {
                anim.SafeGet("fire", ref _FireAnim);
            }
            Json.ReadVector3(_CreationData, "projectile_spawn", ref _ProjectileOffset);
            _CreationData.SafeGet("fire_delay_from_other_meteor", ref _FireDelayFromOtherTower);
        }

        public override void Init()
        {
            base.Init();

            _ParentTower = Parent.As<TowerBase>();            

            _OgreEnt = Parent.As<OgreEntityComponent>();
            
            // Starting at the full delay lets a newly placed tower fire as soon as a dino is in
            // range.
            _FireTimer = _FireDelay;

            SimpleCollidable collidable = Parent.As<SimpleCollidable>();
            // Die removes these same handlers.
            collidable.EnterCollision += OnEnterCollision;
            collidable.LeaveCollision += OnLeaveCollision;            
        }

        public void Die()
        {
            SimpleCollidable collidable = Parent.As<SimpleCollidable>();
            collidable.EnterCollision -= OnEnterCollision;
            collidable.LeaveCollision -= OnLeaveCollision;
        }

        private void OnEnterCollision(uint aEntityId)
        {            
            // Colliding entities without a DinoState are ignored.
            DinoState dino = new Entity(aEntityId).As<DinoState>();
            if (dino != null)
            {
                _PossibleTargets.Add(dino);
            }
        }

        private void OnLeaveCollision(uint aEntityId)
        {
            DinoState dino = new Entity(aEntityId).As<DinoState>();
            if (dino != null)
            {
                _PossibleTargets.Remove(dino);
            }
        }

        public override void Update( float t, float dt )
        {
            // The timer is frozen while the tower is unplaced or the game is over.
            if (!_ParentTower.Placed || Game.Instance.IsGameOver)
                return;
            // Only gain timer when placed and game not over

            _FireTimer += dt;
            if (_IsFiring)
            {
                UpdateTarget();
            }
            // With _FireDelay 2 and a multiplier of 0.5 the delay is 1 second; the timer keeps
            // growing past it while no dino is in range, so firing starts as soon as one enters.
            float checkFireDelay = _FireDelay * _ParentTower.GetRateOfFireMultiplier();
            if (_ParentTower.Enabled && _FireTimer >= checkFireDelay )
            {                
                // Tried every frame once the delay has passed; the timer is reset only when
                // BeginFiring actually fires.
                BeginFiring();
            }
        }

        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "AnimationEvent":
                    OnAnimationEvent( msg.Data );
                    return;
                case "AnimationEnded":
                    OnAnimationEnded( msg.Data );
                    return;
                case "OnTowerPlaced":

                    // On placement the towers are re-paired and a shot is tried at once, without
                    // the timer check in Update.
                    NotifyOtherMeteorTowers();
                    
                    BeginFiring();                    
                    return;
            }
        }
        
        private void NotifyOtherMeteorTowers()
        {
            // Notify other MeteorBehaviors that this one has been placed

            MeteorBehavior[] allMeteors = EntityManager.GetAllComponents<MeteorBehavior>();
            // Other tower needs to know they exist
            if (allMeteors.Length != 2)
            {
                // With zero, one, or three or more meteor towers, every pairing is cleared, so the
                // staggering applies only to exactly two.
                foreach(MeteorBehavior m in allMeteors)
                {
                    m.SetOtherTower(null);
                }
                return;
            }

            // The list includes this component, so each of the two is pointed at the other.
            allMeteors[0].SetOtherTower(allMeteors[1]);
            allMeteors[1].SetOtherTower(allMeteors[0]);
        }

        public void SetOtherTower(MeteorBehavior otherMeteorTower)
        {
            _OtherMeteorTower = otherMeteorTower;
        }

        private void OnAnimationEvent( LitJson.JsonData data )
        {
            switch( (string)data["event_name"] )
            {
                case "meteor_fire":
                    OnFire();                    
                    break;
            }
        }

        private void OnAnimationEnded( LitJson.JsonData data )
        {

            // Any animation that ends returns the tower to idle, not only the fire animation.
            _OgreEnt.PlayAnim("idle", false);            
        }
        
        public void OnFire()
        {
            // The target is checked again just before the spawn, since it may have left range
            // during the animation.
            UpdateTarget();

            Entity proj = Game.Instance.CreateEntityFromType( "weapons/meteor" );
            Meteor meteor = proj.As<Meteor>();
            meteor.Target = _LastValidDinoPos;
            
            // Make projectiles appear to come from the tower's eyes (slightly above them)
            Vector3 spawnPos = Parent.As<Transform>().Pos;
            spawnPos = spawnPos + _ProjectileOffset;
            proj.As<Transform>().Pos = spawnPos;

            if( _CurrentTarget != null )
            {
                // DinoTarget is set only when a target still exists; otherwise the meteor is aimed
                // at a point only.
                _CurrentTarget.TargetedByMeteor = true;
                meteor.DinoTarget = _CurrentTarget;
            }
            

            // Clearing this ends the per-frame aim refresh in Update.
            _IsFiring = false;            
        }

        public void UpdateTarget()
        {
            // The current target is kept while it is valid and still in range; otherwise a new one
            // is chosen, with the list sorted by AvatarWeapon.SortDinosByBBQDist, and passing it
            // by ref lets ChooseValidTarget change it.
            if (DinoState.IsStateInvalid(_CurrentTarget) || !_PossibleTargets.Contains(_CurrentTarget))
            {
                _CurrentTarget = DinoState.ChooseValidTarget(ref _PossibleTargets, AvatarWeapon.SortDinosByBBQDist, false);
            }
            
            // With no target, the previous position is kept.
            if ( _CurrentTarget != null ) 
                _LastValidDinoPos = _CurrentTarget.PathPosition;
        }

        public void BeginFiring()
        {
            UpdateTarget();

            // Stop firing if there's no target (there are no dinos in range)
            if (_CurrentTarget == null)
                return;            
            
            if (_OtherMeteorTower != null)
            {                               

                // If only one of the towers fires, do delay from other
                if (_OtherMeteorTower.FireTimer <= _FireDelayFromOtherTower )
                {
                    return;
                }                
            }

            Interop.PlaySoundCue("meteor_fire");
            // The timer is reset when the animation starts, not when the projectile spawns.
            _FireTimer = 0.0f;            
            _OgreEnt.PlayAnim(_FireAnim, false);
            _IsFiring = true;
            
        }

        public static string[] Load(string asType, string asData)
        {
            // Loads the components for the "weapons/meteor" type whatever asType and asData are.
            return EntityManager.LoadComponentsFromType("weapons/meteor");
        }
    }
}
