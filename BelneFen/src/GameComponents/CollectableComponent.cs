/*
 * Runs a pickup item. The constructor reads its hitbox, animation, lifetime and blink settings
 * from the JSON creation data, and Init reads its sounds. Collect marks the item collected and
 * plays a collect animation if one is set, or runs OnCollectFinish at once. When a collect
 * animation plays, OnCollectFinish runs later, once the AnimationEnded message reaches
 * OnAnimationEnded; it adds and removes components, sends messages and may destroy the entity.
 * Update either collects on its first call when auto-collect is on, or, after a
 * finished_pop_to_location message sets the landed flag, counts down the lifetime, blinks
 * visibility and finally destroys the entity. A static field keeps the last collect sound handle
 * across all instances.
 */
using System;
using System.Linq;
using AresInterop;
using LitJson;
using Microsoft.Xna.Framework;
using AresInterop.NativeComponents;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    public class CollectableComponent : AresScriptComponent
    {
        public bool IsCollected
        {
            get
            {
                return _IsCollected;
            }
        }

        public bool HasLanded
        {
            get
            {
                return _HasLanded;
            }
        }

        /// <summary>
        /// Needs both the config flag and a landing, so an item that is still popping out can't be
        /// hover-collected.
        /// </summary>
        public bool CanCollectFromHover
        {
            get
            {
                return _CanCollectFromHover && _HasLanded;
            }
        }        

        /// <summary>
        /// Offsets on the XZ plane from the entity position, with X as left and Y as top. It stays
        /// at its default when the config has no "hitbox" key.
        /// </summary>
        RectangleF _Hitbox;
        bool _IsCollected;
        bool _AutoCollect;
        bool _HasLanded;
        bool _CanCollectFromHover = false;
        /// <summary>
        /// Counts up only after landing and only before collection (see Update).
        /// </summary>
        float _CurLifetime;
        /// <summary>
        /// Defaults to -1, which means no expiry: Update counts down only while this is greater
        /// than zero. RemoveTimer sets it to 0 for the same effect.
        /// </summary>
        float _MaxLifetime;
        float _BlinkThreshold;
        float _BlinkRate;
        float _FastBlinkThreshold;
        float _FastBlinkRate;
        /// <summary>
        /// Counts down through zero into negative values. The window below -_BlinkMatSwapTime and
        /// above -(_BlinkMatSwapTime + _BlinkInvisTime) is the hidden phase of each blink.
        /// </summary>
        float _TimeTilNextBlink;
        float _BlinkMatSwapTime;
        float _BlinkInvisTime;

        OgreEntityComponent _OgreEnt;

        string _SpawnAnim;
        string _CollectAnim;
        string _IdleAnim;
        string _LandAnim;

        /// <summary>
        /// Shared by every collectable, so each new collect sound can find the one played before
        /// it. It is -1 until the first collect sound plays.
        /// </summary>
        static int _CurrentCollectSound = -1;
        string _CollectSoundName = "";
        string _LandSoundName = "";

        public CollectableComponent(Entity e, string aData)
            : base(e, aData)
        {
            _AutoCollect = true;
            _MaxLifetime = -1.0f;
            _BlinkThreshold = 1.0f;
            _BlinkRate = 1.0f;
            _FastBlinkThreshold = -1.0f;
            _FastBlinkRate = -1.0f;
            // A tiny positive value, so the first blink cycle starts almost as soon as the item
            // enters its blink window.
            _TimeTilNextBlink = 0.0001f;
            _BlinkMatSwapTime = 0.5f;
            _BlinkInvisTime = 0.01f;

            // The array order is [left, right, top, bottom]. For example, [-1, 1, -2, 2] gives a
            // rect at (-1, -2) with width 2 and height 4.
            if (_CreationData.Contains("hitbox"))
            {
                LitJson.JsonData hitbox = _CreationData["hitbox"];
                float left = (float)hitbox[0];
                float right = (float)hitbox[1];
                float top = (float)hitbox[2];
                float bottom = (float)hitbox[3];
                _Hitbox = new RectangleF(left, top, right - left, bottom - top);
            }

            // Anim 
            if (_CreationData.Contains("anims"))
            {
                LitJson.JsonData animInfo = _CreationData["anims"];
                animInfo.SafeGet("spawn", ref _SpawnAnim);
                animInfo.SafeGet("collect", ref _CollectAnim);
                animInfo.SafeGet("idle", ref _IdleAnim);
                animInfo.SafeGet("on_land", ref _LandAnim);
            }

            _CreationData.SafeGet("auto_collect", ref _AutoCollect);
            _CreationData.SafeGet("collect_on_hover", ref _CanCollectFromHover);
            _CreationData.SafeGet("max_lifetime", ref _MaxLifetime);
            _CreationData.SafeGet("blink_rate", ref _BlinkRate);
            _CreationData.SafeGet("blink_threshold", ref _BlinkThreshold);

            // If the fast blink rate isn't set, just use the normal blink rate
            if (!_CreationData.SafeGet("fast_blink_rate", ref _FastBlinkRate))
            {
                _FastBlinkRate = _BlinkRate;
            }
            _CreationData.SafeGet("fast_blink_threshold", ref _FastBlinkThreshold);
            _CreationData.SafeGet("time_for_blink_mat_swap", ref _BlinkMatSwapTime);
            _CreationData.SafeGet("time_for_blink_invis", ref _BlinkInvisTime);

            // Detailed Assertions
            if (_MaxLifetime >= 0.0f)
            {
                Logger.Assert(_BlinkRate > 0.0f, "Blink threshold must be positive!");
                Logger.Assert(_FastBlinkRate > 0.0f, "Fast blink threshold must be positive!");
            }
        }

        public override void Init()
        {
            // May be null. Collect and the blink code in Update check for that; the spawn, land
            // and idle animation calls do not.
            _OgreEnt = Parent.As<OgreEntityComponent>();

            // The spawn cue plays at once. The collect and land cue names are only stored, and an
            // empty name (the default) means no sound.
            if (_CreationData.Contains("sounds"))
            {
                LitJson.JsonData sounds = _CreationData["sounds"];
                if (sounds.Contains("spawn"))
                {
                    Interop.PlaySoundCue((string)sounds["spawn"]);
                }
                sounds.SafeGet("collect", ref _CollectSoundName);
                sounds.SafeGet("land", ref _LandSoundName);
            }

            // Trigger spawn animation
            if (_SpawnAnim != null)
            {
                _OgreEnt.PlayAnim(_SpawnAnim, false);
            }
        }

        /// <summary>
        /// Tests only on the XZ plane, so aPos.Y is ignored. For example, an entity at (5, 0, 3)
        /// with hitbox left -1 and top -2 moves the rect origin to (4, 1).
        /// </summary>
        public bool IsInside(Vector3 aPos)
        {
            // Check the hitbox
            Transform transform = Parent.As<Transform>();
            Vector3 entPos = transform.Pos;
            RectangleF rect = _Hitbox;
            rect.Location = new Vector2(entPos.X + _Hitbox.X, entPos.Z + _Hitbox.Y);
            Vector2 vec2 = new Vector2(aPos.X, aPos.Z);
            if (rect.Contains(vec2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Safe to call more than once: later calls return at once, so the collect effects run only
        /// once.
        /// </summary>
        public void Collect()
        {
            if (_IsCollected)
            {
                return;
            }

            _IsCollected = true;
            // Forces visibility so that an item collected during the hidden phase of a blink is
            // not left invisible.
            if (_OgreEnt != null)
            {
                _OgreEnt.SetVisible(true);
            }

            // Trigger collect animation if there is one to play
            if (_OgreEnt != null && _CollectAnim != "" && _CollectAnim != null)
            {
                _OgreEnt.PlayAnim(_CollectAnim, false);
            }
            else
            {
                OnCollectFinish();
            }

            if (_CollectSoundName != "")
            {
                // The "level_win" cue also starts the looping win music.
                if (_CollectSoundName == "level_win")
                {
                    MusicMgr.PlayLoop("level_win_loop");
                }
                // Reads the previous handle before the static field is overwritten. If the new cue
                // reports that it is playing, the previous handle (still -1 on the very first
                // collect) is turned down to 0.1.
                int prevCollectSound = _CurrentCollectSound;
                _CurrentCollectSound = Interop.PlaySoundCue(_CollectSoundName);

                // Lower the previous sound's volume while the new one is playing
                if (Interop.IsSoundPlaying(_CurrentCollectSound))
                {
                    Interop.SetSoundVolume(prevCollectSound, 0.1f);
                }
            }
        }

        /// <summary>
        /// Runs once per collection. The entity is destroyed only near the end, after the component
        /// changes and messages, all of which use Parent.
        /// </summary>
        private void OnCollectFinish()
        {
            // Adding new components
            if (_CreationData.Contains("on_collect"))
            {
                EntityManager.AddComponentsFromConfig(Parent._iId, _CreationData["on_collect"].ToJson());
            }

            // Removing components
            if (_CreationData.Contains("on_collect_remove_components"))
            {
                // Accepts either one component name or an array of names; any other JSON type
                // removes nothing.
                LitJson.JsonData toRemove = _CreationData["on_collect_remove_components"];
                // string case - single remove
                if (toRemove.IsString)
                {
                    EntityManager.RemoveEntityComponent(Parent._iId, (string)toRemove);
                }
                else if (toRemove.IsArray)
                {
                    for (int i = 0; i < toRemove.Count; ++i)
                    {
                        EntityManager.RemoveEntityComponent(Parent._iId, (string)toRemove[i]);
                    }
                }
            }

            // Sending messages
            if (_CreationData.Contains("on_collect_message"))
            {
                string theMsg = (string)_CreationData["on_collect_message"];
                Parent.SendMessage(theMsg);
            }

            // Sending default messages
            Parent.SendMessage("on_collect");

            // Removing pop to location
            if (Parent.As<BelneFen.GameComponents.PopToLocationComponent>() != null)
            {
                // The assert that follows checks that the component is really gone.
                EntityManager.RemoveEntityComponent<BelneFen.GameComponents.PopToLocationComponent>(Parent._iId);
            }
            Logger.Assert(Parent.As<BelneFen.GameComponents.PopToLocationComponent>() == null,
                "Couldn't remove PopToLocationComponent!");

            // When present, "destroy_on_collect" must be a JSON boolean for this cast.
            if (_CreationData.Contains("destroy_on_collect") && (bool)_CreationData["destroy_on_collect"])
            {
                Game.Instance.DestroyEntity(Parent);
            }

            Tutorial.CheckTutorialEvent("item_collected");
        }

        /// <summary>
        /// Creates the level-end card entity, adds aPos to the position it got from its config
        /// (rather than replacing that position), and sets its card type from asCardType.
        /// </summary>
        private void DropCard(string asCardType, Vector3 aPos)
        {
            Entity card = Game.Instance.CreateEntityFromConfigPath("entities/level/level_end_pickup_card");
            if (!card.IsNull)
            {
                Transform trans = card.As<Transform>();
                Vector3 curPos = trans.Pos;
                trans.Pos = curPos + aPos; 
                BelneFen.GameComponents.CardCollectableComponent cardCollectable = card.As<BelneFen.GameComponents.CardCollectableComponent>();
                Logger.Assert(cardCollectable != null, "Dropped a card that's not a card!");
                cardCollectable.CardType = CardManager.Instance.GetCardByID(asCardType);
            }
        }

        public override void Update(float t, float dt)
        {
            // Auto-collect items are collected on their first Update and return early, so they
            // never reach the lifetime code.
            if (_AutoCollect && !_IsCollected)
            {
                Collect();
                return;
            }

            // The lifetime clock starts only after landing, so time spent popping out does not
            // count.
            if (_MaxLifetime > 0.0f && _HasLanded && !_IsCollected)
            {
                // Check the max lifetime
                _CurLifetime += dt;
                float _TimeLeft = _MaxLifetime - _CurLifetime;

                // Destroy the collectable after max lifetime
                if (_TimeLeft <= 0.0f)
                {
                    Game.Instance.DestroyEntity(Parent._iId);
                    return;
                }

                // Blink out!
                if (_TimeLeft < _BlinkThreshold && _OgreEnt != null)
                {
                    // Visibility before this frame's step. With swap 0.5, invis 0.01 and rate 1,
                    // the timer resets to 1.0, stays visible down to -0.5, is hidden between -0.5
                    // and -0.51, is visible again, and resets below -1.01. One cycle therefore
                    // lasts 1/rate + 2*swap + invis.
                    bool wasVisible = _TimeTilNextBlink > -_BlinkMatSwapTime ||
                        _TimeTilNextBlink < -(_BlinkMatSwapTime + _BlinkInvisTime);

                    _TimeTilNextBlink -= dt;
                    if (_TimeTilNextBlink < -(2.0f * _BlinkMatSwapTime + _BlinkInvisTime))
                    {
                        // The fast rate applies once the time left drops below the fast threshold.
                        // Its default of -1 never triggers here, because the time left is positive
                        // at this point.
                        _TimeTilNextBlink = 1.0f / 
                            (_TimeLeft < _FastBlinkThreshold ? _FastBlinkRate : _BlinkRate);
                    }

                    bool isVisible = _TimeTilNextBlink > -_BlinkMatSwapTime ||
                        _TimeTilNextBlink < -(_BlinkMatSwapTime + _BlinkInvisTime);

                    // SetVisible is called only when the phase changes, not on every frame.
                    if (isVisible != wasVisible)
                    {
                        _OgreEnt.SetVisible(isVisible);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the item and sets the lifetime to 0, which turns off the lifetime and blink branch
        /// of Update for good. It requires _OgreEnt to be set.
        /// </summary>
        public void RemoveTimer()
        {
            _OgreEnt.SetVisible(true);
            _MaxLifetime = 0f;
        }

        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "AnimationEnded":
                    OnAnimationEnded((string)msg.Data["anim_name"]);
                    break;
                // Landing plays the land cue, starts the lifetime countdown and allows hover
                // collection.
                case "finished_pop_to_location":
                    if (_LandSoundName != "")
                    {
                        Interop.PlaySoundCue(_LandSoundName);
                    }
                    _HasLanded = true;
                    Tutorial.CheckTutorialEvent("coin_landed");

                    // Prefers the land animation, which plays once; OnAnimationEnded then moves on
                    // to the idle loop. Without a land animation, idle loops straight away.
                    if (!_IsCollected)
                    {
                        // Play land animation if one exists
                        if (_LandAnim != null)
                        {
                            _OgreEnt.PlayAnim(_LandAnim, false);
                        }
                        else if (_IdleAnim != null)
                        {
                            _OgreEnt.PlayAnim(_IdleAnim, true);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Matches the ended animation against the configured names in order, so the collect
        /// animation wins if one name is used for several roles.
        /// </summary>
        private void OnAnimationEnded(string asAnimName)
        {
            if (asAnimName == _CollectAnim)
            {
                OnCollectFinish();
            }
            else if (asAnimName == _SpawnAnim && _IdleAnim != null)
            {
                _OgreEnt.PlayAnim(_IdleAnim, true);
            }
            else if (asAnimName == _LandAnim && _IdleAnim != null)
            {
                _OgreEnt.PlayAnim(_IdleAnim, true);
            }
        }
    }
}
