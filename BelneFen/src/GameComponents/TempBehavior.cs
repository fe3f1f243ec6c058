/*
 * A tower's shooting behaviour: it tracks dinos that enter and leave the parent's collision
 * volume, picks a target each frame and fires a projectile at it on a timer. Init must run before
 * Update, because it looks up the parent's tower, mesh and collidable components and subscribes to
 * collision events. Die undoes those subscriptions. The collision handlers add and remove entries
 * in the shared candidate list. Update passes that list to DinoState.ChooseValidTarget, ordered by
 * SortDinosByBBQDist, and calls OnFire once enough time has built up. The static Load resolves
 * which components the configured projectile type needs.
 */
using System;
using System.Collections.Generic;  
using System.Linq;
using LitJson;
using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    public class TempBehavior : AresScriptComponent
    {
        /// <summary>
        /// Seconds of accumulated dt needed between shots, despite the config key name
        /// "rate_of_fire". The tower's multiplier scales it at the moment of checking.
        /// </summary>
        protected float _FireDelay = 1.0f; //how fast it fires
        /// <summary>
        /// Grows by dt on every update while the tower is placed, and OnFire resets it to zero.
        /// </summary>
        protected float _FireTimer;
        /// <summary>
        /// Filled and emptied by the collision handlers. It is passed by ref to ChooseValidTarget,
        /// so that call may change or replace the list.
        /// </summary>
        protected List<DinoState> _PossibleTargets = new System.Collections.Generic.List<DinoState>(); //candidate targets
        protected DinoState _CurrentTarget;
        protected TowerBase _ParentTower; //the tower we're attached to
        protected OgreEntityComponent _OgreEnt;
        protected string _ProjectileType = "";

        public List<DinoState> PossibleTargets
        {
            get { return _PossibleTargets; }
        }

        public DinoState Target
        {
            get { return _CurrentTarget;  }
        }

        /// <summary>
        /// Both keys are optional. Without them the delay stays 1.0 and the projectile type stays
        /// an empty string.
        /// </summary>
        public TempBehavior(Entity e, string data) :
            base(e, data)
        {
            if (_CreationData.Contains("rate_of_fire"))
            {
                _FireDelay = (float)_CreationData["rate_of_fire"];
            }
            if (_CreationData.Contains("projectile"))
            {
                _ProjectileType = (string)_CreationData["projectile"];
            }
        }

        /// <summary>
        /// The parent must carry a SimpleCollidable, because it is dereferenced without a check.
        /// Presetting the timer to the full delay lets the first valid target be shot on the first
        /// eligible update.
        /// </summary>
        public override void Init()
        {
            //find the component that we're attached to
            base.Init();
            _ParentTower = Parent.As<TowerBase>();
            _OgreEnt = Parent.As<OgreEntityComponent>();
            SimpleCollidable parentCollidable = Parent.As<SimpleCollidable>();
            parentCollidable.EnterCollision += this.OnEnterCollision;
            parentCollidable.LeaveCollision += this.OnLeaveCollision;
            _FireTimer = _FireDelay; //start just about to fire
        }

        /// <summary>
        /// Removes the same handlers that Init added, so later collisions no longer touch this
        /// behaviour's lists.
        /// </summary>
        public void Die()
        {
            SimpleCollidable parentCollidable = Parent.As<SimpleCollidable>();
            parentCollidable.EnterCollision -= this.OnEnterCollision;
            parentCollidable.LeaveCollision -= this.OnLeaveCollision;
        }

     
        /// <summary>
        /// Only entities that have a DinoState component become candidates. Anything else entering
        /// the volume is ignored.
        /// </summary>
        private void OnEnterCollision(UInt32 aEntityId)
        {
            Entity e = new Entity(aEntityId);

            DinoState dino = e.As<DinoState>();
            if (dino != null)
            {
                _PossibleTargets.Add(dino);
            }
        }

        /// <summary>
        /// If the leaving dino is the current target, the target is also cleared, so nothing is
        /// fired at a dino that has left range.
        /// </summary>
        private void OnLeaveCollision(UInt32 aEntityId)
        {
            Entity e = new Entity(aEntityId);

            DinoState dino = e.As<DinoState>();
            if (dino != null)
            {
                _PossibleTargets.Remove(dino);
                if (dino == _CurrentTarget)
                {
                    _CurrentTarget = null;
                }
            }
        }
        
        /// <summary>
        /// While the tower is still being placed, this returns early, so neither targeting nor the
        /// timer advances. Once placed, the target is re-chosen every frame rather than kept.
        /// </summary>
        public override void Update(float t, float dt)
        {

            if (this._ParentTower.Placed == false)
                return; //placing

            _CurrentTarget = DinoState.ChooseValidTarget(ref _PossibleTargets, SortDinosByBBQDist, false);

            // The timer keeps advancing even with no target. When a dino arrives after a quiet
            // spell, it is shot at once.
            _FireTimer += dt; 
            if (_CurrentTarget != null)
            {
                Logger.Assert(_CurrentTarget.HasEntity, "Trying to target a dino that's already been removed from the game!");
                //fire!

                //check if we should allow fireing
                float rateOfFire = (this._FireDelay * this._ParentTower.GetRateOfFireMultiplier());

                // A disabled tower skips firing but keeps accumulating time, so it may shoot
                // immediately when re-enabled.
                if (this._ParentTower.Enabled && _FireTimer >= rateOfFire)
                {
                    this.OnFire(_CurrentTarget);
                }
            }
        }

        public override void HandleMessage(Message msg)
        {
            
        }

        /// <summary>
        /// Resets the timer first, then spawns an entity of the configured projectile type. It
        /// hands the projectile the target and places it at the tower. It faces the projectile
        /// toward the dino's position at this moment.
        /// </summary>
        public void OnFire(DinoState dino)
        {
            Logger.Warn("OnFire");
            this._FireTimer = 0f; //reset

            Entity bullet = Game.Instance.CreateEntityFromType(_ProjectileType);
            Projectile proj = bullet.As<Projectile>();
            proj.Target = dino;

            Vector3 myPos = this.Parent.As<Transform>().Pos;
            Vector3 dinoPos = dino.Parent.As<Transform>().Pos;

            bullet.As<Transform>().Pos = myPos;

            Vector3 dir = dinoPos - myPos;
            dir.Normalize();
            bullet.As<Transform>().RotateToDir(dir);

            
        }

        /// <summary>
        /// Ascending comparison by distance from goal. For example, left 3.0 and right 5.0 return
        /// -1, so the dino nearer the goal sorts first.
        /// </summary>
        private static int SortDinosByBBQDist(DinoState left, DinoState right)
        {
            float leftBBQDist = left.GetDistanceFromGoal();
            float rightBBQDist = right.GetDistanceFromGoal();

            if (leftBBQDist < rightBBQDist)
            {
                return -1;
            }
            else if (leftBBQDist > rightBBQDist)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

      
        /// <summary>
        /// Parses the creation data and returns the component list for the type named under
        /// "projectile", so the projectile's components are known before any tower fires.
        /// </summary>
        public static string[] Load(string asType, string asData)
        {
            JsonData json = JsonMapper.ToObject(asData);
            return EntityManager.LoadComponentsFromType((string)json["projectile"]);
        }
    }        
}
