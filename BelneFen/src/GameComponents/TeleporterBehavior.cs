/*
 * Drives a tower that lifts nearby dinos out of play and, after set delays, drops them at the
 * first path node so they walk the path again. Collision events from the parent's SimpleCollidable
 * keep a list of dinos near the tower. Update runs a state machine of Idle, Charging, ReadyToFire
 * and Firing, in which the charge and fire steps end through AnimationEnded messages. While
 * Firing, each eligible dino in range is lifted 1000 units and queued. The same Update then
 * advances each queued dino's timer to spawn destination particles, move the dino to the path
 * start and release it. Init must run first, and nothing happens until the tower is placed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using AresInterop;

namespace BelneFen.GameComponents
{
    public class TeleporterBehavior : AresScriptComponent
    {
        /// <summary>
        /// The cycle runs Idle, Charging, ReadyToFire, Firing and back to Idle. Charging and Firing
        /// are left only through AnimationEnded messages, and OnTowerPlaced jumps straight to
        /// ReadyToFire.
        /// </summary>
        public enum FireState
        {
            Idle,
            Charging,       // play/update 'charging anim'
            ReadyToFire,    // play/update 'charged idle anim'
            Firing,
            Count
        }

        /// <summary>
        /// One queued dino, plus the time summed from dt since MoveDinoAway lifted it. Update
        /// compares this time against the three delay fields.
        /// </summary>
        protected class TeleportingDinoInfo
        {
            public DinoState DinoBeingTeleported;
            public float TeleportTime;
        }

        /// <summary>
        /// Dinos whose colliders overlap the tower's, filled by OnEnterCollision and emptied by
        /// OnLeaveCollision. GetDinosInRange skips entries whose state has become invalid.
        /// </summary>
        protected List<DinoState> _PossibleTargets = new List<DinoState>();
        /// <summary>
        /// Dinos lifted out of play and waiting to be dropped at the path start. An entry leaves
        /// once its dino is released or found invalid.
        /// </summary>
        protected List<TeleportingDinoInfo> _TeleportingDinos = new List<TeleportingDinoInfo>();

        protected TowerBase _ParentTower = null;

        protected AresInterop.NativeComponents.OgreEntityComponent _OgreEnt;

        protected string _FireAnim = "";
        protected string _IdleAnim = "";
        protected string _ChargeAnim = null;
        /// <summary>
        /// Stays null unless the anims object names it, in which case SetReadyToFire plays no
        /// charged idle animation.
        /// </summary>
        protected string _ChargeIdleAnim = null;

        FireState _CurrentFireState = FireState.Idle;
        public FireState CurrentFireState
        {
            get { return _CurrentFireState; }
            set { _CurrentFireState = value; }
        }

        /// <summary>
        /// Distance from the tower's grid centre at which a ReadyToFire tower starts firing.
        /// _DinoFiringRange is the distance used on each Firing frame to pick which dinos are
        /// lifted.
        /// </summary>
        protected float _StartFiringRange = 0.25f;
        protected float _DinoFiringRange = 0.25f;
        protected float _RateOfFire = 1.0f;
        /// <summary>
        /// These two delays, with _DestinationParticleDelay below, are thresholds on each queued
        /// dino's TeleportTime. At their default of 1.0 all three steps land on the same frame, in
        /// the order particles, move, release.
        /// </summary>
        protected float _DinoTeleportDelay = 1.0f;
        protected float _AllowDinoToMoveDelay = 1.0f;

        protected string _ParticleEvent;

        /// <summary>
        /// Counts up only while Idle and is reset when firing starts, so the wait of _RateOfFire
        /// seconds begins when the tower returns to Idle after its fire animation.
        /// </summary>
        protected float _FireTimer;
        float _DestinationParticleDelay = 1.0f;

        /// <summary>
        /// Null until OnTowerPlaced creates the portal effect; once it is set, HandleMessage
        /// forwards every message to it.
        /// </summary>
        Entity _PortalEffectEntity = Entity.NullEntity;


        public List<DinoState> PossibleTargets
        {
            get { return _PossibleTargets; }
        }

        /// <summary>
        /// Reads tuning values and animation names from the creation JSON. The field initializers
        /// serve as defaults for keys that are absent.
        /// </summary>
        public TeleporterBehavior(Entity e, String data)
            : base(e, data)
        {
            _CreationData.SafeGet("rate_of_fire", ref _RateOfFire);
            _CreationData.SafeGet("destination_particle_delay", ref _DestinationParticleDelay);
            _CreationData.SafeGet("dino_teleport_delay", ref _DinoTeleportDelay);
            _CreationData.SafeGet("allow_dino_to_move_delay", ref _AllowDinoToMoveDelay);

            _CreationData.SafeGet("max_fire_distance", ref _DinoFiringRange);
            _CreationData.SafeGet("start_fire_distance", ref _StartFiringRange);

            _CreationData.SafeGet("create_particle_event", ref _ParticleEvent);

            LitJson.JsonData animData = null;

            // Animation names sit in a nested "anims" object. Without it the fire and idle names
            // stay empty and the charge names stay null.
            if (_CreationData.SafeGet("anims", ref animData))
            {
                animData.SafeGet("charge", ref _ChargeAnim);
                animData.SafeGet("charged_idle", ref _ChargeIdleAnim);
                animData.SafeGet("fire", ref _FireAnim);
                animData.SafeGet("idle", ref _IdleAnim);
            }
        }

        /// <summary>
        /// Fetches sibling components from the parent entity and subscribes to its collision
        /// events, which are the only source for _PossibleTargets.
        /// </summary>
        public override void Init()
        {
            base.Init();

            _ParentTower = base.Parent.As<TowerBase>();

            _OgreEnt = base.Parent.As<AresInterop.NativeComponents.OgreEntityComponent>();


            // track dinos entering and leaving range
            AresInterop.NativeComponents.SimpleCollidable lCollidableComp = base.Parent.As<AresInterop.NativeComponents.SimpleCollidable>();

            lCollidableComp.EnterCollision += new AresInterop.NativeComponents.CollisionEventHandler(OnEnterCollision);
            lCollidableComp.LeaveCollision += new AresInterop.NativeComponents.CollisionEventHandler(OnLeaveCollision);
        }


        public void Die()
        {
            AresInterop.NativeComponents.SimpleCollidable lCollidableComp = base.Parent.As<AresInterop.NativeComponents.SimpleCollidable>();

            // C# delegate removal matches by target and method, so these new delegate instances
            // unsubscribe the handlers added in Init.
            lCollidableComp.EnterCollision -= new AresInterop.NativeComponents.CollisionEventHandler(OnEnterCollision);
            lCollidableComp.LeaveCollision -= new AresInterop.NativeComponents.CollisionEventHandler(OnLeaveCollision);
        }


        /// <summary>
        /// Keeps only entities that have a DinoState. List.Add does not check for duplicates.
        /// </summary>
        private void OnEnterCollision(UInt32 aEntityId)
        {
            Entity lEntity = new Entity(aEntityId);

            DinoState lDinoState = lEntity.As<DinoState>();

            if (lDinoState != null)
            {
                _PossibleTargets.Add(lDinoState);
            }
        }

        /// <summary>
        /// Remove takes out only the first matching entry, and entities without a DinoState are
        /// ignored.
        /// </summary>
        private void OnLeaveCollision(UInt32 aEntityId)
        {
            Entity lEntity = new Entity(aEntityId);

            DinoState lDinoState = lEntity.As<DinoState>();

            if (lDinoState != null)
            {
                _PossibleTargets.Remove(lDinoState);
            }
        }

        /// <summary>
        /// Comparison for List.Sort that puts preferred targets first: non-abducted, then
        /// non-immune, then not knocked back, then higher Health. For example, with Health 50 on
        /// the left and 30 on the right it returns -1, so the 50 dino sorts first. Dinos equal on
        /// every key give 0.
        /// </summary>
        private static int SortDinosByBestTargetForTeleporter(DinoState left, DinoState right)
        {
            // Prefer non abducted dinos
            if (left.IsAbducted != right.IsAbducted)
            {
                // left is preferable :)
                // AKA - sort abducted dinos to the end
                if (left.IsAbducted == false)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }

            // Prefer non-immune dinos
            if (left.TeleportImmunity != right.TeleportImmunity)
            {
                // left is preferable :)
                // AKA - sort immune dinos to the end
                if (left.TeleportImmunity == false)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }


            // Prefer non-knock back dinos
            if (left.IsBeingKnockedBack != right.IsBeingKnockedBack)
            {
                // left is preferable :)
                // AKA - sort knocked back dinos to the end
                if (left.IsBeingKnockedBack == false)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }

            if (left.Health < right.Health)
            {
                return 1;
            }
            else if (left.Health > right.Health)
            {
                return -1;
            }



            return 0;
        }

        /// <summary>
        /// Straight-line distance from the dino's transform to the tower's grid cell as converted
        /// by GridToPos, not to the tower's own transform. Both firing ranges are compared against
        /// this value.
        /// </summary>
        private float DistanceToTeleporterCenter(DinoState aDino)
        {
            AresInterop.NativeComponents.Transform lTransformComp = aDino.Parent.As<AresInterop.NativeComponents.Transform>();
            Vector3 vecTowerPos = LevelState.Instance.GridToPos(_ParentTower.GridLocation);

            return (vecTowerPos - lTransformComp.Pos).Length();
        }


        /// <summary>
        /// Entered from Idle once _FireTimer reaches _RateOfFire. Update has no Charging case, so
        /// only the charge animation's AnimationEnded message moves the state on.
        /// </summary>
        private void StartCharging()
        {
            CurrentFireState = FireState.Charging;
            // play charge anim

            _OgreEnt.PlayAnim(_ChargeAnim, false);
        }

        /// <summary>
        /// Sends the end of the charge animation to ReadyToFire, and the end of the fire animation
        /// back to Idle with the idle animation. Other animation names are ignored.
        /// </summary>
        private void OnAnimationEnded(LitJson.JsonData data)
        {
            String lAnimName = (String)data["anim_name"];


            if (lAnimName == _ChargeAnim)
            {
                SetReadyToFire();
            }
            else if (lAnimName == _FireAnim)
            {
                CurrentFireState = FireState.Idle;

                // Back to idle
                _OgreEnt.PlayAnim(_IdleAnim, true);

            }
        }

        /// <summary>
        /// Reached when the charge animation ends, or directly from OnTowerPlaced, so a newly
        /// placed tower needs no charge before its first shot.
        /// </summary>
        private void SetReadyToFire()
        {
            CurrentFireState = FireState.ReadyToFire;

            // play charged idle
            if (_ChargeIdleAnim != null)
            {
                _OgreEnt.PlayAnim(_ChargeIdleAnim, true);
            }
        }

        public override void Update(float t, float dt)
        {
            // Until the tower is placed, and while the game is over, nothing runs, including the
            // queued-dino timers, so lifted dinos stay lifted.
            if (_ParentTower.Placed  == false
                || Panels.Game.Instance.IsGameOver == true)
            {
                return;
            }

            switch (CurrentFireState)
            {
                // Wait RoF time, start charging
                case FireState.Idle:
                    _FireTimer += dt;

                    if (_FireTimer >= _RateOfFire)
                    {
                        StartCharging();
                    }

                    break;

                // Waiting for a target!
                case FireState.ReadyToFire:
                    {
                        // Any eligible dino within _StartFiringRange triggers the shot. This list
                        // is then discarded, and _DinoFiringRange decides which dinos are lifted.
                        List<DinoState> lPossibleTeleporterDinos = GetDinosInRange(_StartFiringRange);

                        if (lPossibleTeleporterDinos.Count > 0)
                        {
                            StartTeleportation();
                        }
                    }

                    break;

                // teleport dinos in range
                case FireState.Firing:
                    {
                        // Runs every frame until the fire animation ends, so dinos that enter
                        // _DinoFiringRange during the animation are lifted too.
                        PerformTeleportation(dt);
                    }

                    break;
            }


            // Handle the 'Back from purgatory'
            for (Int32 i = _TeleportingDinos.Count - 1; i >= 0; --i)
            {
                // The loop runs from the end so that removals inside it do not skip entries still
                // to be visited.
                TeleportingDinoInfo lDinoInfo = _TeleportingDinos[i];

                if (DinoState.IsStateInvalid(lDinoInfo.DinoBeingTeleported) == true)
                {
                    _TeleportingDinos.Remove(lDinoInfo);
                    continue;
                }

                // Each flag records whether its threshold was already passed before this frame's
                // dt is added, so each event fires at most once, on the frame TeleportTime crosses
                // it. For example, with delay 1.0, time 0.98 and dt 0.033, the flag is false, time
                // becomes 1.013 and the event fires; on the next frame the flag is true.
                bool lbHasAppearanceParticlesBeenTriggered = lDinoInfo.TeleportTime >= _DestinationParticleDelay;
                bool lbHasDinoBeenTeleported = lDinoInfo.TeleportTime >= _DinoTeleportDelay;


                // A dino queued by the Firing case earlier in this same Update already receives
                // this frame's dt.
                lDinoInfo.TeleportTime += dt;

                if (lbHasAppearanceParticlesBeenTriggered == false
                    && lDinoInfo.TeleportTime >= _DestinationParticleDelay)
                {
                    SpawnDestinationParticles();
                }

                if (lbHasDinoBeenTeleported == false
                    && lDinoInfo.TeleportTime >= _DinoTeleportDelay)
                {
                    TeleportDinoToBeginning(lDinoInfo.DinoBeingTeleported);
                }

                // Dino should have spawned out in front of us!
                if (lDinoInfo.TeleportTime >= _AllowDinoToMoveDelay)
                {
                    AllowDinoToMove(lDinoInfo.DinoBeingTeleported);
                    _TeleportingDinos.Remove(lDinoInfo);
                }
            }
        }


        /// <summary>
        /// Builds a fresh list from _PossibleTargets of dinos that are valid, not abducted, not
        /// teleport-immune and within the given distance of the tower's grid centre.
        /// </summary>
        private List<DinoState> GetDinosInRange(float afDistanceToUse)
        {
            List<DinoState> lpossibleTeleporterDinos = new List<DinoState>();

            // Select Dinos that are close to us
            foreach (DinoState lPossibleTarget in _PossibleTargets)
            {
                // if the dude is in range
                if (DinoState.IsStateInvalid(lPossibleTarget) == false
                    && lPossibleTarget.IsAbducted == false
                    && lPossibleTarget.TeleportImmunity == false
                    && DistanceToTeleporterCenter(lPossibleTarget) <= afDistanceToUse)
                {
                    lpossibleTeleporterDinos.Add(lPossibleTarget);
                }
            }

            return lpossibleTeleporterDinos;
        }


        /// <summary>
        /// Handles 'starting' to teleport, not logic each frame
        /// </summary>
        private void StartTeleportation()
        {
            CurrentFireState = FireState.Firing;
            _FireTimer = 0.0f;

            // play fire anim
            _OgreEnt.PlayAnim(_FireAnim, false);

            // The firing sound is optional and is read from the creation data on every shot.
            if (_CreationData.Contains("start_firing_sound") == true)
            {
                Interop.PlaySoundCue((String)_CreationData["start_firing_sound"]);
            }
        }

        /// <summary>
        /// Handles the actual teleportation over time between 'Start Anim', and 'Actually Move Dino'
        /// </summary>
        /// <param name="dt"></param>
        private void PerformTeleportation(float dt)
        {
            // Each Firing frame lifts every eligible dino within _DinoFiringRange. A lifted dino
            // is 1000 units up, far outside the default 0.25 range, so it is not picked again on
            // later frames.
            List<DinoState> lPossibleTeleporterDinos = GetDinosInRange(_DinoFiringRange);

            foreach (DinoState lDino in lPossibleTeleporterDinos)
            {
                MoveDinoAway(lDino);
            }
        }

        /// <summary>
        /// Prepares a dino for being "thrown" back to the beginning of the level
        /// </summary>
        /// <param name="aDino"></param>
        private void MoveDinoAway(DinoState aDino)
        {
            if (DinoState.IsStateInvalid(aDino))
                return;

            // TeleportTime starts at zero and is advanced by Update's purgatory loop. Start
            // particles spawn at the tower, not at the dino.
            TeleportingDinoInfo lTeleportingDino = new TeleportingDinoInfo();
            lTeleportingDino.DinoBeingTeleported = aDino;
            lTeleportingDino.TeleportTime = 0.0f;

            // Do the start with particles
            SpawnStartParticles();

            // freeze the dino!
            aDino.StartTeleport(this);

            // move that dino away until he's ready
            AresInterop.NativeComponents.Transform lDinoTransform = aDino.Parent.As<AresInterop.NativeComponents.Transform>();
            // Subtracting a vector whose Y is -1000 raises the dino by 1000 units. It stays there
            // until TeleportDinoToBeginning sets its position outright.
            lDinoTransform.Pos -= new Vector3(0.0f, -1000.0f, 0.0f);

            // Add it to the list of people!
            _TeleportingDinos.Add(lTeleportingDino);
        }

        /// <summary>
        /// Spawns the optional start effect at the tower's transform position; nothing happens when
        /// teleporter_start_particle is absent.
        /// </summary>
        private void SpawnStartParticles()
        {
            String lsTempParticleName = null;
            if (_CreationData.SafeGet("teleporter_start_particle", ref lsTempParticleName) == true)
            {
                Entity lNewEffect = Panels.Game.Instance.CreateEntityFromType(lsTempParticleName);

                AresInterop.NativeComponents.Transform lEffectTransformComp = lNewEffect.As<AresInterop.NativeComponents.Transform>();
                lEffectTransformComp.Pos = base.Parent.As<AresInterop.NativeComponents.Transform>().Pos;
            }
        }

        /// <summary>
        /// Spawns the optional destination effect at Path[0], the same spot where
        /// TeleportDinoToBeginning drops the dino.
        /// </summary>
        private void SpawnDestinationParticles()
        {
            String lsTempParticleName = null;
            if (_CreationData.SafeGet("teleporter_dest_particle", ref lsTempParticleName) == true)
            {
                Entity lNewEffect = Panels.Game.Instance.CreateEntityFromType(lsTempParticleName);

                AresInterop.NativeComponents.Transform lEffectTransformComp = lNewEffect.As<AresInterop.NativeComponents.Transform>();
                lEffectTransformComp.Pos = LevelState.Instance.GridToPos(LevelState.Instance.Path[0]);
            }
        }

        /// <summary>
        /// Replaces the lifted position with Path[0] and targets path node 1, so the dino walks the
        /// whole path again. A dino whose state became invalid is skipped.
        /// </summary>
        private void TeleportDinoToBeginning(DinoState aDino)
        {
            if (DinoState.IsStateInvalid(aDino))
                return;

            AresInterop.NativeComponents.Transform lDinoTransform = aDino.Parent.As<AresInterop.NativeComponents.Transform>();
            lDinoTransform.Pos = LevelState.Instance.GridToPos(LevelState.Instance.Path[0]);
            aDino.SetTargetPathNode(1);
            aDino.UpdateRotation(0, true);
        }

        /// <summary>
        /// Calls StopTeleport to pair with the StartTeleport from MoveDinoAway or OnDinoChangeForm.
        /// Invalid dinos are skipped, though Update still drops their entries.
        /// </summary>
        private void AllowDinoToMove(DinoState aDino)
        {
            if (DinoState.IsStateInvalid(aDino))
            {
                return;
            }

            aDino.StopTeleport();
        }

        public override void HandleMessage(AresInterop.Message msg)
        {
            // Forwarding runs before the switch, so the portal created by OnTowerPlaced does not
            // receive that same message.
            if (_PortalEffectEntity.IsNull == false)
            {
                _PortalEffectEntity.SendMessage(msg.MessageType, msg.Data);
            }

            switch (msg.MessageType)
            {
                case "OnTowerPlaced":
                    {
                        // Portal particles are set up first, and the tower then enters ReadyToFire
                        // without charging.
                        SetupPortalParticles();
                        SetReadyToFire();
                        break;
                    }

                case "AnimationEnded":
                    {
                        OnAnimationEnded(msg.Data);
                        break;
                    }
            }
        }

        /// <summary>
        /// Get the node to start teleporting from
        /// </summary>
        /// <param name="aGridPos"></param>
        /// <returns></returns>
        public int GetPathNode(Vector2 aGridPos)
        {
            // Adding 0.5 and truncating rounds non-negative coordinates to the nearest cell index.
            // A coordinate counts as aligned when it lies within 0.001 of that index.
            int lintX = (int)(aGridPos.X + 0.5f);
            int lintY = (int)(aGridPos.Y + 0.5f);

            bool lbXAligned = Math.Abs(aGridPos.X - lintX) < 0.001f;
            bool lbYAligned = Math.Abs(aGridPos.Y - lintY) < 0.001f;

            AresInterop.Logger.Assert(lbXAligned
                                      || lbYAligned,
                                      "Teleporter not near the center of a path square! " + aGridPos);

            // Scans each segment from Path[i-1] to Path[i] and returns i, the index of the
            // segment's end, for the first segment the position lies on. For example, position (3,
            // 4.5) with Path[0] at (3,2) and Path[1] at (3,7): X is aligned and Y is not, 2-4.5 is
            // negative while 7-4.5 is positive, the XOR is true, and 1 is returned.
            for (int i = 1; i < LevelState.Instance.Path.Length; ++i)
            {
                Point lvecPathStart = LevelState.Instance.Path[i - 1];
                Point lvecPathEnd = LevelState.Instance.Path[i];

                bool lbIsOnPath = false;

                // A segment with both ends in the position's column runs along Y. The position is
                // on it when it sits on an endpoint cell or strictly between the endpoints.
                if (lbXAligned &&
                    lvecPathStart.X == lintX &&
                    lvecPathEnd.X == lintX)
                {
                    {
                        if (lbYAligned &&
                            (lvecPathStart.Y == lintY
                             || lvecPathEnd.Y == lintY))
                        {
                            lbIsOnPath = true;
                        }
                        else
                        {
                            // between the two nodes when they lie on opposite sides
                            lbIsOnPath = (lvecPathStart.Y - aGridPos.Y > 0) ^ (lvecPathEnd.Y - aGridPos.Y > 0);
                        }
                    }
                }
                else if (lbYAligned &&
                         lvecPathStart.Y == lintY &&
                         lvecPathEnd.Y == lintY)
                {
                    // The same test, for a segment that runs along X in the position's row.
                    if (lbXAligned &&
                        (lvecPathStart.X == lintX
                         || lvecPathEnd.X == lintX))
                    {
                        lbIsOnPath = true;
                    }
                    else
                    {
                        // between the two nodes when they lie on opposite sides
                        lbIsOnPath = (lvecPathStart.X - aGridPos.X > 0) ^ (lvecPathEnd.X - aGridPos.X > 0);
                    }
                }

                if (lbIsOnPath == true)
                {
                    return i;
                }
            }

            // Reached when no segment contains the position, so callers must handle -1, as
            // SetupPortalParticles does.
            AresInterop.Logger.Assert(false, "Couldn't find where teleporter is on the path! " + aGridPos);
            return -1;
        }

        /// <summary>
        /// Creates the optional portal effect and turns it to face from the tower toward the end
        /// node of the segment the tower sits on. It then places the effect at the tower plus
        /// teleporter_portal_offset, rotated by the tower's rotation. If GetPathNode returns -1,
        /// the effect keeps its created transform but still receives forwarded messages.
        /// </summary>
        private void SetupPortalParticles()
        {
            String lsTempParticleName = null;
            if (_CreationData.SafeGet("teleporter_portal_particle", ref lsTempParticleName) == false)
            {
                return;
            }

            Vector3 vecTowerPos = base.Parent.As<AresInterop.NativeComponents.Transform>().Pos;

            // Create our start effect
            _PortalEffectEntity = Panels.Game.Instance.CreateEntityFromType(lsTempParticleName);

            AresInterop.NativeComponents.Transform lStartEffectTransformComp = _PortalEffectEntity.As<AresInterop.NativeComponents.Transform>();

            int lintClosestPathIndex = GetPathNode(LevelState.Instance.PosToGridVector2(vecTowerPos));

            if (lintClosestPathIndex >= 0)
            {
                Vector3 vecClosestPathPos = LevelState.Instance.GridToPos(LevelState.Instance.Path[lintClosestPathIndex]);
                Vector3 vecStartDir = vecClosestPathPos - vecTowerPos;
                vecStartDir.Normalize();
                lStartEffectTransformComp.RotateToDir(vecStartDir);

                Vector3 vecStartOffset = Vector3.Zero;
                // When teleporter_portal_offset is missing the offset stays zero, which puts the
                // effect at the tower's position.
                AresInterop.Json.ReadVector3(_CreationData, "teleporter_portal_offset", ref vecStartOffset);
                lStartEffectTransformComp.Pos = vecTowerPos + Utils.RotateByQuat(vecStartOffset, base.Parent.As<AresInterop.NativeComponents.Transform>().Rot);
            }
        }

        /// <summary>
        /// When a queued dino is replaced by a new DinoState, the entry is pointed at the new one
        /// and StartTeleport is called on it. TeleportTime is kept, so the remaining delays carry
        /// on from where they were.
        /// </summary>
        public void OnDinoChangeForm(DinoState aOldDino, DinoState aNewDino)
        {
            // If we're in the middle of moving this dude, start moving the new dude!
            for (Int32 i = _TeleportingDinos.Count - 1; i >= 0; --i)
            {
                TeleportingDinoInfo lDinoInfo = _TeleportingDinos[i];

                if (lDinoInfo.DinoBeingTeleported == aOldDino)
                {
                    lDinoInfo.DinoBeingTeleported = aNewDino;

                    aNewDino.StartTeleport(this);
                }
            }
        }

        /// <summary>
        /// Static loader that parses the creation JSON. It collects, in order, the strings that
        /// EntityManager.LoadComponentsFromType returns for the particle types under
        /// teleporter_start_particle and teleport_dest_particle.
        /// </summary>
        public static String[] Load(String asType, String asData)
        {
            List<String> lanmResult = new List<String>();

            LitJson.JsonData lJson = LitJson.JsonMapper.ToObject(asData);

            String lsTempStr = null;

            if (lJson.SafeGet("teleporter_start_particle", ref lsTempStr))
            {
                lanmResult.AddRange(AresInterop.EntityManager.LoadComponentsFromType(lsTempStr));
            }

            if (lJson.SafeGet("teleport_dest_particle", ref lsTempStr))
            {
                lanmResult.AddRange(AresInterop.EntityManager.LoadComponentsFromType(lsTempStr));
            }

            return lanmResult.ToArray();
        }
    }
}
