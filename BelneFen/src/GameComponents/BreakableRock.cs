/*
 * Drives one breakable rock on the level grid, from placement and idle through hover, selection,
 * breaking and the final explosion. Settings are read from creation data in the constructor, and
 * Init then places the rock and starts its idle animation. StartBreaking begins the break. The
 * rock then breaks either when a countdown in Update runs out or, with no timer, when its start
 * animation ends or a named animation event arrives. Break records the rock type with
 * PlayerStateLevel, drops loot, leaves the grid and plays the explode animation. The entity is
 * destroyed at once, or when HandleMessage sees the next AnimationEnded while IsBroken is set.
 */
using System.Collections.Generic;
using System.Linq;
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.Panels;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents
{
    public class BreakableRock : GridObject
    {
        #region Data Members

        /// <summary>
        /// Seconds left before a timed break, reduced by Update only while breaking. StopBreaking
        /// does not reset it, so a restarted break resumes from whatever time remained.
        /// </summary>
        protected float _TimeToBreak;
        protected int _iCurrentAnimIndex;

        /// <summary>
        /// True only when creation data supplies time_to_break. When false, the break waits on the
        /// start animation or on _sEventToTriggerBreak instead.
        /// </summary>
        protected bool _bUseTimer;
        protected bool _bRequiresAvatar;
        protected Vector3 _AvatarFacingDirection;

        /// <summary>
        /// Set when creation data gives a grid_location, so that Init places the rock rather than
        /// the constructor.
        /// </summary>
        protected bool _bShouldPlace;
        protected bool _bStartedBreaking;
        /// <summary>
        /// Animation event name that triggers Break in non-timer mode; it is compared against the
        /// event_name of AnimationEvent messages.
        /// </summary>
        protected string _sEventToTriggerBreak;
        protected float _fRotationVariation;
        protected string _sStartMessage;
        protected string _sStopMessage;

        protected bool _bShouldRotateAvatarFacing;

        protected string _sMouseoverType;
        /// <summary>
        /// Name of the last animation started through PlayAnim, cleared when its AnimationEnded
        /// arrives. Break reads it to decide whether destruction has to wait for an animation.
        /// </summary>
        protected string _sLastPlayingAnim;
        protected string _sCrackedMaterial;
        protected string _sHoverAnim;
        protected string _RockType;
        /// <summary>
        /// Seconds left on the selection flash; when it falls to zero in Update, the Flash material
        /// suffix is removed.
        /// </summary>
        protected float _fFlashTimer;

        protected string _sIdleAnim;
        protected string _sRockStartBreakAnim;
        protected string _sRockExplodeAnim;
        protected string _sRockClickAnim;
        protected bool _bWaitForStartAnim;

        protected string _sAvatarStartBreakAnim;
        protected string _sAvatarBreakLoopAnim;
        protected string _sAvatarFinishBreakAnim;
        protected bool _bCanQueueCollection;

        protected string _sBreakingSound;
        protected string _sFinishBreakingSound;
        protected string _sStartAnimSound;
        protected string _sAvatarVOSound;

        #endregion

        #region Properties

        public bool IsBroken { get; set; }
        public bool PerformDrop { get; set; }

        public string RockType
        {
            get { return _RockType; }
        }

        public string MouseoverType
        {
            get { return _sMouseoverType; }
        }

        public string HoverAnim
        {
            get { return _sHoverAnim; }
        }

        public bool RequiresAvatar
        {
            get { return _bRequiresAvatar; }
        }

        public Vector3 AvatarFacingDirection
        {
            get { return _AvatarFacingDirection; }
        }

        public bool ShouldRotateAvatarFacing
        {
            get { return _bShouldRotateAvatarFacing; }
        }

        public bool CanQueueCollection
        {
            get { return _bCanQueueCollection; }
        }

        public bool WaitForStartAnim
        {
            get { return _bWaitForStartAnim; }
        }

        /// <summary>
        /// True from StartBreaking until StopBreaking. While set, the hover and unhover animations
        /// are suppressed.
        /// </summary>
        public bool IsBreaking
        {
            get { return _bStartedBreaking; }
        }

        public string StartLoopAnim
        {
            get { return _sAvatarStartBreakAnim; }
        }

        public string BreakLoopAnim
        {
            get { return _sAvatarBreakLoopAnim; }
        }

        public string FinishLoopAnim
        {
            get { return _sAvatarFinishBreakAnim; }
        }

        public string BreakingSound
        {
            get { return _sBreakingSound; }
        }

        public string FinishBreakingSound
        {
            get { return _sFinishBreakingSound; }
        }

        public string AvatarVOSound
        {
            get { return _sAvatarVOSound; }
        }
        #endregion

        /// <summary>
        /// Defaults are assigned first and then overwritten by any keys present in the creation
        /// data, so a missing key keeps its default. For example, requires_avatar stays true and
        /// avatar_facing_direction stays -Z.
        /// </summary>
        public BreakableRock(Entity e, string data)
            : base(e, data)
        {
            _TimeToBreak = 2f;
            _iCurrentAnimIndex = -1;
            _bUseTimer = true;
            _bRequiresAvatar = true;
            _AvatarFacingDirection = -Vector3.UnitZ;
            _sMouseoverType = string.Empty;
            _sHoverAnim = string.Empty;
            _RockType = "Some Rock";
            _bWaitForStartAnim = true;
            IsBroken = false;
            PerformDrop = true;

            // Only the grid point is stored here; Place runs in Init, after the component is fully
            // constructed.
            if (_CreationData.Contains("grid_location"))
            {
                var grid = _CreationData["grid_location"];
                _GridLocation = Config.ReadPoint(grid);
                _bShouldPlace = true;
            }

            _CreationData.SafeGet("cracked_material", ref _sCrackedMaterial);
            _CreationData.SafeGet("mouseover_type_material", ref _sMouseoverType);
            _CreationData.SafeGet("hover_anim", ref _sHoverAnim);

            // SafeGet's return value, which reports whether the key was present, becomes the timer
            // flag. Without the key the 2-second default is left in place, but the timer is not
            // used.
            _bUseTimer = _CreationData.SafeGet("time_to_break", ref _TimeToBreak);
            _CreationData.SafeGet("start_break_msg", ref _sStartMessage);
            _CreationData.SafeGet("stop_break_msg", ref _sStopMessage);
            _CreationData.SafeGet("should_rotate_avatar_facing", ref _bShouldRotateAvatarFacing);
            Json.ReadVector3(_CreationData, "avatar_facing_direction", ref _AvatarFacingDirection);

            _CreationData.SafeGet("requires_avatar", ref _bRequiresAvatar);

            _CreationData.SafeGet("rotation_variation", ref _fRotationVariation);

            _CreationData.SafeGet("start_break_anim", ref _sAvatarStartBreakAnim);
            _CreationData.SafeGet("loop_break_anim", ref _sAvatarBreakLoopAnim);
            _CreationData.SafeGet("finish_break_anim", ref _sAvatarFinishBreakAnim);

            _CreationData.SafeGet("break_event_name", ref _sEventToTriggerBreak);

            _CreationData.SafeGet("wait_for_avatar_first_anim", ref _bWaitForStartAnim);
            _CreationData.SafeGet("can_queue_collection", ref _bCanQueueCollection);

            _CreationData.SafeGet("start_anim", ref _sRockStartBreakAnim);
            _CreationData.SafeGet("idle_anim", ref _sIdleAnim);
            _CreationData.SafeGet("death_anim", ref _sRockExplodeAnim);

            _CreationData.SafeGet("breaking_loop_sound", ref _sBreakingSound);
            _CreationData.SafeGet("breaking_finish_sound", ref _sFinishBreakingSound);
            _CreationData.SafeGet("start_anim_sound", ref _sStartAnimSound);

            _CreationData.SafeGet("rock_click_anim", ref _sRockClickAnim);
            _CreationData.SafeGet("rock_type", ref _RockType);

            _CreationData.SafeGet("avatar_vo_sound", ref _sAvatarVOSound);
        }

        /// <summary>
        /// Places the rock first so it is on the grid before its idle animation starts; with no
        /// idle_anim, nothing is played.
        /// </summary>
        public override void Init()
        {
            if (_bShouldPlace)
            {
                Place(_GridLocation);
            }

            if (_sIdleAnim != null)
                PlayAnim(_sIdleAnim);
        }

        public override void HandleMessage(Message msg)
        {
            // Once broken, any animation end, normally the explode animation, is the signal to
            // destroy the entity.
            if (msg.MessageType == "AnimationEnded" && IsBroken)
            {
                Game.Instance.DestroyEntity(Parent);
            }
            else if (msg.MessageType == "AnimationEnded")
            {
                // Clearing the tracked name only when it matches keeps a newer animation tracked
                // if an older one reports ending late.
                string animName = (string)msg.Data["anim_name"];
                if (animName == _sLastPlayingAnim)
                    _sLastPlayingAnim = null;

                // In non-timer mode, the end of the rock's start animation is what breaks it.
                if (!_bUseTimer && animName == _sRockStartBreakAnim)
                    Break();
            }
            else if (!_bUseTimer && msg.MessageType == "AnimationEvent" && (string)msg.Data["event_name"] == _sEventToTriggerBreak)
            {
                // An animation event can break the rock before the start animation finishes; it
                // applies only in non-timer mode and only when the event name matches.
                Break();
            }
            else
            {
                // AnimationEnded messages never reach the base class. Every other message,
                // including unmatched animation events, is passed on.
                base.HandleMessage(msg);
            }
        }

        public override void OnPlaced()
        {
            base.OnPlaced();

            // Rotate randomly
            if (_fRotationVariation > 0f)
            {
                // The assert guards that only an upright rock gets the random yaw, because the new
                // rotation replaces the transform's whole rotation.
                var transform = Parent.As<Transform>();
                Logger.Assert(_CurrentRotation == Rotation.Up, "Modifying rotation for an object not in it's natural orientation! + " + _CurrentRotation);
                // The angle is the variation in degrees times a factor from
                // Utils.RandomFloat(-0.5, 0.5), converted to radians. If the factor stays in that
                // range, a rotation_variation of 30 gives a yaw between -15 and +15 degrees around
                // Y.
                transform.Rot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, Utils.RandomFloat(-0.5f, 0.5f) * _fRotationVariation * MathHelper.Pi / (180f));

            }
        }

        /// <summary>
        /// Converts the grid point to a world position through LevelState, then registers this rock
        /// in the level grid.
        /// </summary>
        public void Place(Point aGridPosition)
        {
            _GridLocation = aGridPosition;
            var transform = Parent.As<Transform>();
            Vector3 pos = LevelState.Instance.GridToPos(_GridLocation);
            transform.Pos = pos;


            LevelState.Instance.PlaceOnGrid(this);
        }

        public override void Update(float t, float dt)
        {
            base.Update(t, dt);

            // Break if necessary
            if (_bStartedBreaking && _bUseTimer && IsBroken == false)
            {
                // The countdown runs only after StartBreaking, in timer mode, before the break.
                // For example, time_to_break 1.5 with dt 0.5 breaks the rock on the third update.
                _TimeToBreak -= dt;
                if (_TimeToBreak <= 0f)
                {
                    Break();
                }
            }

            // Check the flashing
            if (_fFlashTimer > 0)
            {
                _fFlashTimer -= dt;
                if (_fFlashTimer <= 0f)      // Check to change it back
                {
                    // Reverses the swap SelectForBreaking made by dropping the Flash suffix from
                    // the material names.
                    Parent.As<OgreEntityComponent>().SwapMaterialSuffix("Flash", "");
                }
            }
        }

        /// <summary>
        /// Reads the loot key from the raw JSON and returns the component dependencies of that loot
        /// entity type. If loot is missing or is random, it returns an empty array.
        /// </summary>
        static private string[] Load(string asType, string asData)
        {
            List<string> deps = new List<string>();

            // Load pops if loot is set
            var jsonData = LitJson.JsonMapper.ToObject(asData);

            string loot = null;
            if (jsonData.SafeGet("loot", ref loot))
            {
                if (loot != "random")
                {
                    deps.AddRange(EntityManager.LoadComponentsFromType(loot));
                }
            }

            return deps.ToArray();
        }

        #region Behavior
        /// <summary>
        /// The start message and start sound fire on every call. The cracked material is applied
        /// only when a start animation plays or the timer is in use.
        /// </summary>
        public void StartBreaking()
        {
            _bStartedBreaking = true;

            // Send back the start message
            if (_sStartMessage != null)
            {
                Entity e = Parent;
                e.SendMessage(_sStartMessage);
            }

            // PlayAnim returns false only when no start_anim is configured.
            bool bStartAnim = PlayAnim(_sRockStartBreakAnim);
            // Without a start animation and without a timer, nothing else would end the break, so
            // the rock breaks right away.
            if (!bStartAnim && _bUseTimer == false)
            {
                // break immediately if there's no animation
                Break();
            }
            else
            {
                // Set the cracked material if necessary
                if (_sCrackedMaterial != null)
                {
                    // Swaps the whole entity material; nothing in this component restores it,
                    // because the rock is on its way to breaking.
                    Parent.As<OgreEntityComponent>().SetMaterial(_sCrackedMaterial);
                }
            }


            // Play the start sound
            if (_sStartAnimSound != null)
            {
                // The start sound plays even when the rock has already broken immediately above.
                Interop.PlaySoundCue(_sStartAnimSound);
            }
        }

        /// <summary>
        /// Has no effect once the rock is broken, so a stop after the break cannot send the stop
        /// message or clear the breaking state.
        /// </summary>
        public void StopBreaking()
        {
            if (IsBroken)
                return;

            // Clearing this pauses the countdown in Update and lets hover animations play again.
            _bStartedBreaking = false;

            // Send back the stop message
            if (_sStopMessage != null)
            {
                Parent.SendMessage(_sStopMessage);
            }

        }

        /// <summary>
        /// Every tracked animation goes through here, so HandleMessage and Break can tell whether
        /// an animation is still pending. A null name plays nothing, returns false and leaves the
        /// tracked name unchanged.
        /// </summary>
        public bool PlayAnim(string asAnimName, bool abLoop = false)
        {
            if (asAnimName == null)
                return false;

            _sLastPlayingAnim = asAnimName;
            Parent.As<OgreEntityComponent>().PlayAnim(asAnimName, abLoop);
            return true;
        }

        /// <summary>
        /// Can be reached from the timer, an animation end, an animation event or StartBreaking
        /// itself. Each call records the rock type, drops loot and removes the rock from the grid.
        /// </summary>
        public void Break()
        {
            IsBroken = true;

            // PlayerStateLevel stores each rock type only once, however many rocks of that type
            // break.
            PlayerStateLevel.Instance.OnBreakRock(_RockType);

            // Basically the explosion
            // Drop loot if necessary
            if (PerformDrop)
            {
                string pop = null;

                if (_CreationData.Contains("loot"))
                {
                    _CreationData.SafeGet("loot", ref pop);
                    // Random loot becomes a null type, which is then handed to LevelState.DropLoot
                    // to resolve.
                    if (pop == "random")
                        pop = null;
                }

                // A loot value under level/ is created as a separate entity at the rock rather
                // than dropped as normal loot.
                if (pop != null && pop.StartsWith("level/"))
                {
                    DropSpecialObject(pop);
                }
                else
                {
                    LevelState.Instance.DropLoot(_GridLocation, pop);
                }
            }

            // Send a message on break
            Tutorial.Instance.OnRockBroken();
            // Removed from the grid before the explode animation, so the cell is freed while the
            // animation still plays.
            LevelState.Instance.RemoveFromGrid(this);

            // If death_anim is null, an earlier tracked animation may still be pending. In that
            // case, destruction waits for its AnimationEnded through the IsBroken branch of
            // HandleMessage.
            PlayAnim(_sRockExplodeAnim, false);

            // If no explode animation, just destroy the entity immediately
            if (_sLastPlayingAnim == null)
                Game.Instance.DestroyEntity(Parent);
        }

        /// <summary>
        /// The new entity copies the rock's position and rotation. If creation data names a
        /// spawn_node, the position is moved to that node of the rock's mesh.
        /// </summary>
        private void DropSpecialObject(string asEntityType)
        {
            Entity e = Game.Instance.CreateEntityFromType(asEntityType);
            Transform et = e.As<Transform>();
            var t = Parent.As<Transform>();

            // Move it where the rock is
            et.Pos = t.Pos;
            et.Rot = t.Rot;

            string spawnNode = null;
            if (_CreationData.SafeGet("spawn_node", ref spawnNode))
            {
                et.Pos = Parent.As<OgreEntityComponent>().FindNode(spawnNode);
            }
        }

        /// <summary>
        /// The click animation bypasses PlayAnim, so it is not tracked and its end does not affect
        /// breaking.
        /// </summary>
        public void SelectForBreaking()
        {
            if (_sRockClickAnim != null)
            {
                Entity e = Parent;
                e.As<OgreEntityComponent>().PlayAnim(_sRockClickAnim);
            }

            // Set the material!
            bool bOldTime = _fFlashTimer <= 0;
            // Reloading flash_time restarts the flash on each selection. For example, with 0.3
            // configured and 0.1 left, the timer goes back to 0.3. Without the key, the timer
            // keeps its current value.
            _CreationData.SafeGet("flash_time", ref _fFlashTimer);
            if (_fFlashTimer > 0f)            // Check if the rock wants to flash when selected
            {
                if (bOldTime)           // Don't swap the material again if it's already flashing
                {
                    // Adds the Flash suffix only when the rock was not already flashing, so the
                    // suffix is never applied twice.
                    Parent.As<OgreEntityComponent>().SwapMaterialSuffix("", "Flash");
                }
            }
        }

        /// <summary>
        /// Returns the rock to its idle animation if one is configured.
        /// </summary>
        public void CancelForBreaking()
        {
            if (_sIdleAnim != null)
                PlayAnim(_sIdleAnim);
        }

        /// <summary>
        /// Hover and idle animations are skipped during or after a break so they cannot cut off the
        /// break animations.
        /// </summary>
        public void HandleHover()
        {
            if (IsBroken || _bStartedBreaking)
                return;

            // The hover animation also bypasses PlayAnim and is not tracked.
            if (HoverAnim != string.Empty)
            {
                Parent.As<OgreEntityComponent>().PlayAnim(HoverAnim);
            }
        }

        public void UnHover()
        {
            if (IsBroken || _bStartedBreaking)
                return;

            if (_sIdleAnim != null)
                PlayAnim(_sIdleAnim);
        }

        #endregion
    }
}
