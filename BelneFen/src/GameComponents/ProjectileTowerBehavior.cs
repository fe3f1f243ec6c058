/*
 * Drives a turret that aims at and shoots dinos inside its parent's collision trigger. The
 * trigger's enter and leave events keep a list of candidate dinos. Each update, while the owning
 * tower is placed, a target is chosen from that list, a model node is turned toward it, and once
 * the fire timer passes the delay scaled by the tower's rate-of-fire multiplier the fire animation
 * starts. The projectile itself is spawned only when an animation event named by "fire_event"
 * arrives, so firing is tied to the animation. Init subscribes to the trigger, and Die must be
 * called to unsubscribe.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.Panels;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents
{
    public class ProjectileTowerBehavior : AresScriptComponent
    {
        /// <summary>
        /// Dinos currently inside the trigger. UpdateCurrentTarget may prune invalid entries.
        /// </summary>
        public List<DinoState> PossibleTargets { get { return _PossibleTargets; } }
        /// <summary>
        /// Settable so that TowerBase.Init can link child turrets, whose own entity has no tower,
        /// to the tower they are attached to.
        /// </summary>
        public TowerBase ParentTower { get { return _ParentTower; } set { _ParentTower = value; } }
        public DinoState Target { get { return _CurrentTarget; } }

        private float _FireTimer = 0;
        /// <summary>
        /// Seconds between shots, read from "rate_of_fire" and later scaled by the tower's
        /// multiplier.
        /// </summary>
        private float _FireDelay = 1;
        /// <summary>
        /// Extra time, from "fire_anim_delay", that FaceTarget is told it has before a shot once
        /// the fire timer is ready.
        /// </summary>
        private float _DefaultFireWarmupTime = 0.5f;
        /// <summary>
        /// Counts up only while the fire timer is ready and a target exists; StartFiring resets it.
        /// </summary>
        private float _CurrentFireWarmupTime = 0;
        private string _FireAnim = "";
        private string _IdleAnim = "";
        private string _RotateNode = "";
        /// <summary>
        /// When set, every aim direction is reversed before use.
        /// </summary>
        private bool _RotateHack = false;
        private List<DinoState> _PossibleTargets = new List<DinoState>();
        private DinoState _CurrentTarget = null;

        private string _ProjectileType = "";
        private string _ProjectileSpawn = "";
        private string _FireEvent = "";
        private TowerBase _ParentTower = null;

        private AresInterop.NativeComponents.OgreEntityComponent _OgreEnt;

        private bool _SnapToFacing = false;
        /// <summary>
        /// In random mode a fresh non-stealth target is drawn after each shot instead of the one
        /// nearest the goal.
        /// </summary>
        private bool _TargetRandomDino = false;
        private bool _AvoidTargetSlowDino = false;
        /// <summary>
        /// Turning speed floor in degrees per second that FaceTarget applies.
        /// </summary>
        private float _MinRotationSpeed = 360.0f;

        public ProjectileTowerBehavior(Entity e, string data) : base(e, data) 
        {
            this._CreationData.SafeGet("rotation_hack", ref _RotateHack);
            this._CreationData.SafeGet("min_rotation_speed", ref _MinRotationSpeed);
            this._CreationData.SafeGet("rate_of_fire", ref _FireDelay);
            this._CreationData.SafeGet("fire_anim_delay", ref _DefaultFireWarmupTime);
            this._CreationData.SafeGet("projectile", ref this._ProjectileType);
            this._CreationData.SafeGet("projectile_spawn", ref this._ProjectileSpawn);
            this._CreationData.SafeGet("rotate_node", ref this._RotateNode);
            this._CreationData.SafeGet("fire_event", ref _FireEvent);

            this._CreationData.SafeGet("use_snap_facing", ref _SnapToFacing);
            this._CreationData.SafeGet("target_random_dino", ref _TargetRandomDino);
            this._CreationData.SafeGet("avoid_target_slow", ref _AvoidTargetSlowDino);

            LitJson.JsonData tempData = null;
            if (this._CreationData.SafeGet("anims", ref tempData))
            {
                tempData.SafeGet("fire", ref this._FireAnim);
                tempData.SafeGet("idle", ref this._IdleAnim);
            }
        }
        
        public override void Init()
        {
            base.Init();
            this._ParentTower = Parent.As<TowerBase>();
            this._OgreEnt = Parent.As<AresInterop.NativeComponents.OgreEntityComponent>();

            // The parent must carry a SimpleCollidable, since its trigger is the only source of
            // candidate targets.
            AresInterop.NativeComponents.SimpleCollidable triggerComp = Parent.As<AresInterop.NativeComponents.SimpleCollidable>();
            triggerComp.EnterCollision += new CollisionEventHandler(OnEnterCollision);
            triggerComp.LeaveCollision += new CollisionEventHandler(OnLeaveCollision);

            // Starting the timer at the full delay makes the first shot available as soon as a
            // target appears, provided the multiplier is 1 or less.
            this._FireTimer = _FireDelay;
            this._CurrentFireWarmupTime = 0.0f;
        }

        /// <summary>
        /// Unsubscribes the handlers that Init added. Without this call the trigger keeps calling
        /// into this component.
        /// </summary>
        public void Die()
        {
            AresInterop.NativeComponents.SimpleCollidable triggerComp = Parent.As<AresInterop.NativeComponents.SimpleCollidable>();
            triggerComp.EnterCollision -= OnEnterCollision;
            triggerComp.LeaveCollision -= OnLeaveCollision;
        }

        /// <summary>
        /// Entities without a DinoState are ignored. A target is picked at once only when none is
        /// held, so a dino entering range does not replace the current target.
        /// </summary>
        private void OnEnterCollision(uint aEntityId)
        {
            Entity enemy = new Entity(aEntityId);
            DinoState vDino = enemy.As<DinoState>();
            if (vDino != null)
            {
                this._PossibleTargets.Add(vDino);
                if (Target == null)
                {
                    UpdateCurrentTarget();
                }
            }
        }

        /// <summary>
        /// Losing the current target here leaves the next Update or OnFire to choose another.
        /// </summary>
        private void OnLeaveCollision(uint aEntityId)
        {
            Entity enemy = new Entity(aEntityId);
            DinoState vDino = enemy.As<DinoState>();
            if (vDino != null)
            {
                this._PossibleTargets.Remove(vDino);
                if (vDino == Target)
                {
                    this._CurrentTarget = null;
                }
            }
        }

        /// <summary>
        /// Chooses the target in one of three modes and sends "TargetsAvailable" to the parent only
        /// when the turret goes from no target to having one.
        /// </summary>
        private void UpdateCurrentTarget()
        {
            bool vWasTargetted = !(Target == null);

            if(_TargetRandomDino)
            {
                // Random mode prunes invalid dinos from the shared list itself and keeps the
                // current target while it is still a non-stealth candidate.
                _PossibleTargets.RemoveAll(DinoState.IsStateInvalid);
                List<DinoState> vNonStealthTargets = _PossibleTargets.FindAll(DinoState.IsNonStealth);

                // if our current target is invalid or stealth, get a new target for the next swarm robbit
                if (Target == null || !vNonStealthTargets.Contains(Target))
                {
                    if (vNonStealthTargets.Count > 0)
                    {
                        _CurrentTarget = vNonStealthTargets[Utils.RandomInt(0, vNonStealthTargets.Count)];
                    }
                    else
                    {
                        _CurrentTarget = null;
                    }
                }
            }
            else if (this._AvoidTargetSlowDino)
            {
                // Uses a comparer that puts dinos neither freeze-immune nor already slowed first,
                // then orders by distance to the goal.
                this._CurrentTarget = DinoState.ChooseValidTarget(ref this._PossibleTargets, SortDinosBySlowAndBBQDist, false);
            }
            else
            {
                this._CurrentTarget = DinoState.ChooseValidTarget(ref this._PossibleTargets, SortDinosByBBQDist, false);
            }

            if (Target != null && !vWasTargetted)
            {
                Parent.SendMessage("TargetsAvailable");
            }
        }

        /// <summary>
        /// Nothing happens until the tower has finished dropping.
        /// </summary>
        public override void Update(float t, float dt)
        {
            if (!_ParentTower.Placed)
            {
                return;
            }

            UpdateCurrentTarget();

            _FireTimer += dt;

            // The multiplier scales the delay, so it lengthens the gap between shots: a delay of 1
            // with two effects of +0.25 gives 1.5 seconds.
            float fireRate = _FireDelay * _ParentTower.GetRateOfFireMultiplier();

            if (_SnapToFacing)
            {
                SnapToTarget();
            }
            else if(Target != null)
            {
                if (_FireTimer >= fireRate)
                {
                    _CurrentFireWarmupTime += dt;
                }

                // Time left before a shot, built from the unscaled delay plus the remaining
                // warm-up. With a delay of 1, a timer of 0.7, a warm-up of 0.5 and none of it
                // accrued, the result is 0.3 + 0.5 = 0.8 seconds, and the turn is paced to finish
                // in that time.
                float fTimeUntilFire = Math.Max(0.0f, this._FireDelay - _FireTimer) + Math.Max(0.0f, _DefaultFireWarmupTime - _CurrentFireWarmupTime);
                FaceTarget(dt, this._OgreEnt, _RotateNode, Target.Parent.As<Transform>(), _MinRotationSpeed, false, fTimeUntilFire, _RotateHack);
            }

            if (Target != null)
            {
                Logger.Assert(Target.HasEntity, "Trying to target a dino that's already been removed from the game!");
                // A disabled tower keeps aiming but does not start firing.
                if (_ParentTower.Enabled && _FireTimer >= fireRate)
                {
                    StartFiring();
                }
            }
        }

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
            }
        }

        private void OnAnimationEvent(LitJson.JsonData data)
        {
            string eventName = (string)data["event_name"];
            if (eventName == _FireEvent)
            {
                OnFire();
            }
        }

        /// <summary>
        /// Any animation that ends sends the model back to the idle animation.
        /// </summary>
        private void OnAnimationEnded(LitJson.JsonData data)
        {
            _OgreEnt.PlayAnim(_IdleAnim, false);
        }
            
        /// <summary>
        /// Called from the fire animation event. An invalid target is replaced first, and the shot
        /// is dropped if no replacement exists.
        /// </summary>
        public void OnFire()
        {
            if (DinoState.IsStateInvalid(Target))
            {
                UpdateCurrentTarget();

                if (Target == null)
                {
                    return;
                }
            }

            Entity projectileEnt = BelneFen.Panels.Game.Instance.CreateEntityFromType(_ProjectileType);
            Projectile vProjectile = projectileEnt.As<Projectile>();
            vProjectile.Target = this.Target;
            vProjectile.FiredBy = this._ParentTower;

            // The projectile starts at the world position of the "projectile_spawn" node and is
            // then turned to face the target.
            projectileEnt.As<Transform>().Pos = _OgreEnt.FindNode(_ProjectileSpawn);

            // Damage is scaled by the tower's effects, so 10 base damage with a multiplier of 1.2
            // becomes 12.
            vProjectile.Damage *= _ParentTower.GetDamageMultiplier();

            Vector3 vDir = (Target.Parent.As<Transform>().Pos - projectileEnt.As<Transform>().Pos);
            vDir.Normalize();
            projectileEnt.As<Transform>().RotateToDir(vDir);

            if (this._CreationData.Contains("fire_sound"))
            {
                Interop.PlaySoundCue((string)this._CreationData["fire_sound"]);
            }

            if(_TargetRandomDino)
            {
                _CurrentTarget = null;
            }
        }

        /// <summary>
        /// Only resets the timers and starts the fire animation. The projectile comes later, from
        /// OnFire, when the animation raises the fire event.
        /// </summary>
        public void StartFiring()
        {
            this._FireTimer = 0.0f;
            this._CurrentFireWarmupTime = 0.0f;
            _OgreEnt.PlayAnim(_FireAnim, false);

            if (this._CreationData.Contains("start_firing_sound"))
            {
                Interop.PlaySoundCue((string)this._CreationData["start_firing_sound"]);
            }
        }
        
        /// <summary>
        /// Sorts in ascending order of distance to the goal, so the dino closest to the goal comes
        /// first.
        /// </summary>
        private static int SortDinosByBBQDist(DinoState left, DinoState right)
        {
            float leftDistance = left.GetDistanceFromGoal();
            float rightDistance = right.GetDistanceFromGoal();

            if (leftDistance < rightDistance)
            {
                return -1;
            }
            else if (leftDistance > rightDistance)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        private static int SortDinosBySlowAndBBQDist(DinoState left, DinoState right)
        {
            // Here "slow" is true for a dino that is not freeze-immune and has no SlowComponent
            // yet.
            bool isLeftSlow = !left.FreezeImmunity && (left.Parent.As<GameComponents.Dinos.SlowComponent>() == null);
            bool isRightSlow = !right.FreezeImmunity && (right.Parent.As<GameComponents.Dinos.SlowComponent>() == null);

            if (isLeftSlow != isRightSlow)
            {
                // always prefer not slow dinos
                return isLeftSlow ? -1 : 1;
            }

            float leftDistance = left.GetDistanceFromGoal();
            float rightDistance = right.GetDistanceFromGoal();

            if (leftDistance < rightDistance)
            {
                return -1;
            }
            else if (leftDistance > rightDistance)
            {
                return 1;
            }
            else 
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Returns the signed yaw in degrees from the node's current facing to the target, ignoring
        /// height. For example, a desired angle of 170 with a current angle of -170 gives 340,
        /// which the loop folds to -20.
        /// </summary>
        public static float AngleToTarget(AresInterop.NativeComponents.OgreEntityComponent aOgreEnt, string asRotateNode, Transform targetTrans, bool abUseRotateHack = false)
        {
            //Find the direction we want to face in local space
            Vector3 towardsDino = (targetTrans.Pos - aOgreEnt.FindNode(asRotateNode));
            if (abUseRotateHack)
            {
                towardsDino = -towardsDino;
            }
            towardsDino.Y = 0.0f;
            towardsDino.Normalize();

            //Find how much we need to rotate to get to that direction
            Vector3 curFacing = aOgreEnt.GetNodeFacing(asRotateNode);
            // The angle is measured around Y, with 0 along +Z and positive toward -X: the opposite
            // sign of Quaternion.CreateFromAxisAngle about UnitY, which FaceTarget undoes.
            float curAngle = MathHelper.ToDegrees((float)System.Math.Atan2(-curFacing.X, curFacing.Z));
            float desiredAngle = MathHelper.ToDegrees((float)System.Math.Atan2(-towardsDino.X, towardsDino.Z));
            float angleToTurn = desiredAngle - curAngle;
            while (System.Math.Abs(angleToTurn) > 180.001) //deal with floating point errors
            {
                angleToTurn -= System.Math.Sign(angleToTurn) * 360; //This handles the looping around to make it predictable
            }

            return angleToTurn;
        }

        //Face a certain direction!
        public static void FaceTarget(float dt, AresInterop.NativeComponents.OgreEntityComponent aOgreEnt, string asRotateNode, Transform targetTrans, float afMinAngularVelocity, bool abUseConstantVelocity = false, float afTimeUntilCanFire = 0, bool abUseRotateHack = false)
        {
            // A zero dt would make the speed below divide by zero.
            if (targetTrans == null || dt == 0) 
            {
                return;
            }

            //Find the direction we want to face in local space
            Vector3 towardsDino = (targetTrans.Pos - aOgreEnt.FindNode(asRotateNode));
            if (abUseRotateHack) 
            {
                towardsDino = -towardsDino;
            }
            towardsDino.Y = 0.0f;
            towardsDino.Normalize();

            //Find how much we need to rotate to get to that direction
            Vector3 curFacing = aOgreEnt.GetNodeFacing(asRotateNode);
            float curAngle = MathHelper.ToDegrees((float)System.Math.Atan2(-curFacing.X, curFacing.Z));
            float desiredAngle = MathHelper.ToDegrees((float)System.Math.Atan2(-towardsDino.X, towardsDino.Z));
            float angleToTurn = desiredAngle - curAngle;
            while (System.Math.Abs(angleToTurn) > 180.001) //deal with floating point errors
            {
                angleToTurn -= System.Math.Sign(angleToTurn) * 360; //This handles the looping around to make it predictable
            }

            float angularVelocity = 0.0f;

            if (abUseConstantVelocity)
            {
                // Constant mode turns at the given speed in the direction of the turn, whatever
                // the remaining time.
                angularVelocity = afMinAngularVelocity * System.Math.Sign(angleToTurn);
            }
            else
            {
                afTimeUntilCanFire = System.Math.Max(0.0f, afTimeUntilCanFire);
                if (afTimeUntilCanFire == 0.0f)
                {
                    // With no time left the speed is the whole angle over one frame, so the turn
                    // completes this frame unless the floor is higher.
                    angularVelocity = angleToTurn / dt;
                }
                else
                {
                    angularVelocity = angleToTurn / afTimeUntilCanFire;
                }
                // The speed is raised to at least the floor. Turning 90 degrees with 0.5 seconds
                // left gives 180, which a floor of 360 lifts to 360; at a dt of 0.1 that is 36
                // degrees this frame.
                angularVelocity = System.Math.Max(afMinAngularVelocity, System.Math.Abs(angularVelocity)) * System.Math.Sign(angleToTurn);
            }

            float amountToRotate = angularVelocity * dt;
            //It turns out that this can happen because of floating point innaccuracy (I think)
            if (System.Math.Abs(amountToRotate) > System.Math.Abs(angleToTurn)) 
            {
                amountToRotate = angleToTurn;
            }
   
            curAngle += amountToRotate;

            // Rotate turret by that much
            Quaternion newDirQuat = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathHelper.ToRadians(-curAngle));
            Vector3 newDir = Vector3.Transform(Vector3.UnitZ, newDirQuat);
            aOgreEnt.SetNodeFacing(asRotateNode, newDir);
        }

        /// <summary>
        /// Points the node straight at the target in one step, with the same flattening and
        /// reversal as FaceTarget. It is used instead of FaceTarget when "use_snap_facing" is set.
        /// </summary>
        public void SnapToTarget()
        {
            if(Target == null)
            {
                return;
            }

            Transform targetTrans = Target.Parent.As<Transform>();
            if (targetTrans == null)
            {
                return;
            }

            Vector3 towardsDino = (targetTrans.Pos - _OgreEnt.FindNode(_RotateNode));
            if (_RotateHack)
            {
                towardsDino = -towardsDino;
            }
            towardsDino.Y = 0.0f;
            towardsDino.Normalize();

            _OgreEnt.SetNodeFacing(_RotateNode, towardsDino);
        }

        /// <summary>
        /// Preloads the components of the entity type named by "projectile" so that OnFire can
        /// spawn it.
        /// </summary>
        public static string[] Load(string asType, string asData)
        {
            LitJson.JsonData creationConfig = LitJson.JsonMapper.ToObject(asData);

            return EntityManager.LoadComponentsFromType((String)creationConfig["projectile"]);
        }
    }
}
