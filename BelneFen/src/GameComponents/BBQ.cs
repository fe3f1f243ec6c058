/*
 * Tracks a barbecue's steaks for a level and drives its animations, voice lines and particles. The
 * constructor reads optional animation names from the "anims" object. Init caches the mesh
 * component, subscribes to collisions and publishes the starting count to LevelState. A dino
 * collision while steaks remain reports a hit to LevelState. OnMineExplode then reads the count
 * back from LevelState, plays the loss voice line and animation for that count, and in a challenge
 * may end the level as lost. Animation messages finish the intro, which starts particles, or are
 * forwarded to the HUD steak meter.
 */
using AresInterop;
using AresInterop.NativeComponents;
using LitJson;

using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    public class BBQ
        : AresScriptComponent
    {
        /// <summary>
        /// OnMineExplode's switch covers counts 0 to 2, which are the counts below this starting
        /// value.
        /// </summary>
        private const int NUM_STEAKS = 3;

        public BBQ(Entity e, string data)
            : base(e, data)
        {
            _NumSteaksLeft = NUM_STEAKS;

            // Empty defaults stay when "anims" or an entry is absent; an empty intro name makes
            // PlayIntroAnim finish the intro at once.
            _IntroAnim = string.Empty;
            _SteakDieOne = string.Empty;
            _SteakDieTwo = string.Empty;
            _SteakDieThree = string.Empty;

            JsonData anims = null;
            if (_CreationData.SafeGet("anims", ref anims))
            {
                anims.SafeGet("intro", ref _IntroAnim);
                anims.SafeGet("lose_steak_1", ref _SteakDieOne);
                anims.SafeGet("lose_steak_2", ref _SteakDieTwo);
                anims.SafeGet("lose_steak_3", ref _SteakDieThree);
            }
        }

        /// <summary>
        /// Local copy of the count; LevelState holds the shared value, which is written in Init and
        /// OnMineExplode and re-read in OnMineExplode.
        /// </summary>
        private int _NumSteaksLeft;

        private string _IntroAnim;
        private string _SteakDieOne;
        private string _SteakDieTwo;
        private string _SteakDieThree;

        public bool FinishedIntroAnim
        {
            get { return _FinishedIntroAnim; }
        }
        private bool _FinishedIntroAnim;

        private OgreEntityComponent _OgreEnt;

        /// <summary>
        /// Uses _OgreEnt, so Init must have run first. The intro's end comes back later as an
        /// AnimationEnded message whose name matches _IntroAnim.
        /// </summary>
        public void PlayIntroAnim()
        {
            if (_IntroAnim != string.Empty)
            {
                _FinishedIntroAnim = false;
                _OgreEnt.PlayAnim(_IntroAnim, false);
            }
            else
            {
                OnFinishIntroAnim();
            }
        }

        public override void Init()
        {
            base.Init();
            _OgreEnt = Parent.As<OgreEntityComponent>();

            SimpleCollidable col = Parent.As<SimpleCollidable>();
            // Die removes this handler with a new delegate; C# delegate removal matches on target
            // and method, so the fresh instance removes this subscription.
            col.EnterCollision += new CollisionEventHandler(OnEnterCollision);

            LevelState.Instance.NumSteaksLeft = _NumSteaksLeft;
        }

        public void Die()
        {
            SimpleCollidable col = Parent.As<SimpleCollidable>();
            col.EnterCollision -= new CollisionEventHandler(OnEnterCollision);
        }

        private void OnEnterCollision(uint aEntityId)
        {
            Entity other = new Entity(aEntityId);
            // Only entities that carry a DinoState count as hits; any other collider gives null
            // and is ignored.
            DinoState dino = other.As<DinoState>();

            // Once no steaks remain, further dino collisions are not reported.
            if (dino != null && _NumSteaksLeft > 0)
            {
                LevelState.Instance.OnBBQHit();
            }
        }

        public void OnMineExplode()
        {
            // The count is taken from LevelState rather than decremented here.
            _NumSteaksLeft = LevelState.Instance.NumSteaksLeft;
            Logger.Assert(_NumSteaksLeft >= 0, "Lost over 3 steaks!");

            // Counts outside 0 to 2 return before any voice line or animation; for example, 3
            // means no steak has been lost yet.
            if (_NumSteaksLeft < 0 || _NumSteaksLeft >= 3) 
            {
                return; // lost too many steaks
            }

            var category = PlayerProfile.Instance.VeggieModeActive ? "avatar_veggieLostVO" : "avatar_steakLostVO";
            
            GopherVO.Instance.CheckVOEvent(category, false); 
            
            // The mapping is inverted: 2 left plays "lose_steak_1" with voice suffix "3", 1 left
            // plays "lose_steak_2" with suffix "2", and 0 left plays "lose_steak_3" with suffix
            // "1".
            switch (_NumSteaksLeft)
            {
                case 0:  // you just lost the last steak, and will die
                    GopherVO.Instance.CheckVOEvent(category + "1", false);   
                    _OgreEnt.PlayAnim(_SteakDieThree, false);
                    break;
                case 1: // you have 1 steak left
                    GopherVO.Instance.CheckVOEvent(category + "2", false);
                    _OgreEnt.PlayAnim(_SteakDieTwo, false);
                    break;
                case 2: // you have 2 steaks left
                    GopherVO.Instance.CheckVOEvent(category + "3", false);
                    _OgreEnt.PlayAnim(_SteakDieOne, false);
                    break;
            }

            LevelState.Instance.NumSteaksLeft = _NumSteaksLeft;

            if (GameState.Instance.IsChallenge)
            {
                // Defaults to 0 when the challenge has no "numSteaks" entry; since the count here
                // is 0 to 2, that never triggers a loss. With "numSteaks": 2 and 1 steak left,
                // OnLose is called.
                var numSteaksForLose = 0;

                var challengeInfo = ChallengeManager.Instance.CurrentChallengeInfo;
                challengeInfo.SafeGet("numSteaks", ref numSteaksForLose);

                if (_NumSteaksLeft < numSteaksForLose)
                {
                    LevelState.Instance.OnLose();
                }
            }
        }

        public override void Update(float t, float dt)
        {
        }

        public override void HandleMessage(AresInterop.Message msg)
        {
            switch (msg.MessageType)
            {
                case "AnimationEnded":
                    OnAnimationEnded(msg.Data);
                    break;
                case "AnimationEvent":
                    OnAnimationEvent(msg.Data);
                    break;
                default:
                    break;
            }
        }

        private void OnFinishIntroAnim()
        {
            // Sets the value that FinishedIntroAnim returns; the particle component is optional
            // and is started only if present.
            _FinishedIntroAnim = true;
            ParticleComponent particles = Parent.As<ParticleComponent>();

            if (particles != null)
            {
                particles.Start();
            }

            Logger.Assert(Game.Instance != null, "Couldn't find instance of Game when BBQ finished Intro!");
        }

        public void OnAnimationEvent(JsonData data)
        {
            string eventName = null;

            if (!data.SafeGet("event_name", ref eventName))
            {
                Logger.Error("Couldn't find animation event name for AnimationEvent message in BBQ component!");
                return;
            }

            // The event name is passed to the HUD unchanged.
            Hud.Instance.HandleSteakMeterEvent(eventName);
        }

        public void OnAnimationEnded(JsonData data)
        {
            string animName = null;
            if (!data.SafeGet("anim_name", ref animName))
            {
                Logger.Error("Couldn't find animation name for AnimationEnded message in BBQ component!");
                return;
            }

            // Only the end of the intro animation matters here; the endings of steak-loss
            // animations are ignored.
            if (animName == _IntroAnim)
            {
                OnFinishIntroAnim();
            }
        }
    }
}
