/*
 * Periodically drops coins from a placed tower. Update accumulates frame time and, once the timer
 * reaches the configured cooldown scaled by the tower's rate-of-fire multiplier, plays a one-shot
 * spawn animation and resets the timer. Coins spawn either right away or when the animation raises
 * the configured event, and the end of the spawn animation returns the model to a looping idle.
 * Init must run before Update or HandleMessage, because both read the parent tower and entity it
 * caches. The static Load reads the coin type from the raw creation data so the coin's components
 * can be loaded as well.
 */
using System;
using System.Collections.Generic;

using AresInterop;
using AresInterop.NativeComponents;
using LitJson;

namespace BelneFen.GameComponents
{
    /// <summary>
    /// { "Name":"prospector.tower",
    ///   "Properties":{
    ///     "spawn_coin_sound": { "Description":"", "Hot":true },
    ///     "anims":{
    ///         "spawn_coin": { "Description":"", "Hot":true },
    ///         "idle": { "Description":"", "Hot":true }
    ///     },
    ///     "coin_spawn_cooldown": "Number",
    ///     "coin_spawn_location": "",
    ///     "min_coins": "Number",
    ///     "max_coins": "Number",
    ///     "coin_spawn_event": "",
    ///     "coin_type": ""
    ///   }
    /// }
    /// </summary>
    public class ProspectorBehavior : AresScriptComponent
    {
        /// <summary>
        /// Seconds since the last spawn animation started; it keeps growing while the tower is
        /// disabled, so spawning resumes at once when it is re-enabled.
        /// </summary>
        protected float _CoinSpawnTimer;
        protected int _MinNumCoins;
        protected int _MaxNumCoins;
        protected string _CoinSpawnEvent;
        protected bool _FireAtAnimStart;

        protected TowerBase _ParentTower;
        protected OgreEntityComponent _OgreEnt;

        public ProspectorBehavior(Entity e, string data) : base(e, data)
        {
            // Defaults, which are used when the creation data omits the matching key.
            _CoinCooldown = 1.0f;
            _CoinSpawnLocation = "";
            _CoinType = "_coin_template";

            _CoinSpawnAnim = "";
            _IdleAnim = "";
            _EndFireEvent = "";

            //Load stuff out of the creation data
            _CreationData.SafeGet("coin_spawn_cooldown", ref _CoinCooldown);
            _CreationData.SafeGet("min_coins", ref _MinNumCoins);
            _CreationData.SafeGet("max_coins", ref _MaxNumCoins);
            // If this key is absent, the field stays null and coins spawn as soon as the animation
            // starts instead of waiting for an animation event.
            _CreationData.SafeGet("coin_spawn_event", ref _CoinSpawnEvent);
            _CreationData.SafeGet("coin_spawn_location", ref _CoinSpawnLocation);
            _CreationData.SafeGet("coin_type", ref _CoinType);

            JsonData anims = null;
            if (_CreationData.SafeGet("anims", ref anims))
            {
                anims.SafeGet("spawn_coin", ref _CoinSpawnAnim);
                anims.SafeGet("idle", ref _IdleAnim);
            }
        }

        protected float _CoinCooldown;
        protected string _CoinSpawnLocation;
        protected string _CoinType;

        protected string _CoinSpawnAnim;
        protected string _IdleAnim;
        protected string _EndFireEvent;

        public override void Init()
        {
            base.Init();

            // Cached once here; Update and HandleMessage use them without null checks.
            _ParentTower = Parent.As<TowerBase>();
            _OgreEnt = Parent.As<OgreEntityComponent>();

            // Starting at the full cooldown means the first spawn happens on the first update
            // after the tower is placed and enabled.
            _CoinSpawnTimer = _CoinCooldown;
        }

      
        public void Die()
        {
            
        }

        public override void Update(float t, float dt)
        {
            if (!_ParentTower.Placed || Panels.Game.Instance.IsGameOver)
                return;

            _CoinSpawnTimer += dt;

            // For example, a cooldown of 2 with a multiplier of 0.5 gives a spawn every 1 second.
            float cooldown = _CoinCooldown * _ParentTower.GetRateOfFireMultiplier();

            if (_ParentTower.Enabled && (_CoinSpawnTimer >= cooldown))
                PlayCoinSpawnAnim();
        }

        public override void HandleMessage(AresInterop.Message msg)
        {
            if (!_ParentTower.Placed || Panels.Game.Instance.IsGameOver)
                return;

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

        private void OnAnimationEvent(JsonData data)
        {
            var eventName = (string)data["event_name"];

            // A non-null spawn event means coins come from this handler rather than from
            // PlayCoinSpawnAnim.
            if (_CoinSpawnEvent != null && eventName == _CoinSpawnEvent)
                SpawnCoins();
        }

        private void OnAnimationEnded(JsonData data)
        {
            var animName = (string)data["anim_name"];

            // Only the spawn animation's end switches back to the looping idle, so other
            // animations are left alone.
            if (animName == _CoinSpawnAnim)
                _OgreEnt.PlayAnim(_IdleAnim, true);
        }

        public void SpawnCoins()
        {
            if (_CreationData.Contains("spawn_coin_sound"))
                Interop.PlaySoundCue((string)_CreationData["spawn_coin_sound"]);
            // The count is drawn from min_coins to max_coins, with max plus one passed as the
            // upper argument; coins drop at the named node.
            TreasureBox.DropCoinsSomewhere(
                    Utils.RandomInt(_MinNumCoins, _MaxNumCoins + 1),
                    _OgreEnt.FindNode(_CoinSpawnLocation),
                    _CoinType
                );
        }

        public void PlayCoinSpawnAnim()
        {
            // Resetting here means the cooldown counts from the start of the animation, not from
            // when the coins appear.
            _CoinSpawnTimer = 0;
            _OgreEnt.PlayAnim(_CoinSpawnAnim, false);

            if (_CoinSpawnEvent == null)
                SpawnCoins();
        }


        #region Load/Save

        /// <summary>
        /// Returns the components of "level/" plus coin_type, or an empty array if coin_type is
        /// absent.
        /// </summary>
        private static string[] Load(string asType, string asData)
        {
            //We need to load the coin entities themselves
            JsonData data = JsonMapper.ToObject(asData);

            var components = new List<string>();

            string coinType = null;
            if (data.SafeGet("coin_type", ref coinType))
                components.AddRange(EntityManager.LoadComponentsFromType("level/" + coinType));
            
            return components.ToArray();
        }

        #endregion
    }
}
