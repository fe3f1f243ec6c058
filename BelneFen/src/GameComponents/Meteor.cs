/*
 * Moves a meteor entity in a straight line toward Target at a fixed speed each frame. On arrival
 * it shakes the camera, starts an explosion particle, plays an impact sound and damages nearby
 * dinos. After impact it stops moving and waits for its Ogre entity to finish animating before
 * destroying its own entity, while a game over destroys it at once. Init caches the transform and
 * render component that Update relies on, so Init must run before the first Update, and on
 * destruction the DinoTarget dino, if still valid, stops being marked as targeted by a meteor.
 */
using System;

using AresInterop;
using AresInterop.NativeComponents;

using Microsoft.Xna.Framework;
using VectorInt = Microsoft.Xna.Framework.Point;

using BelneFen.Panels;


namespace BelneFen.GameComponents
{
    public class Meteor : AresScriptComponent
    {
        #region Properties

        public Vector3 Target
        {
            get
            {
                return _Target;
            }
            set
            {
                _Target = value;
            }
        }

        public float Damage
        {
            get
            {
                return _Damage;
            }
            set
            {
                _Damage = value;
            }
        }

        public DinoState DinoTarget
        {
            get
            {
                return _DinoTarget;
            }
            set
            {
                _DinoTarget = value;
            }
        }
        
        #endregion

        #region Constructors

        /// <summary>
        /// Each of speed, damage and range is optional in the creation data; a missing key keeps
        /// the field default of 1.
        /// </summary>
        public Meteor( Entity e, string data )
            : base( e, data )
        {
            if( _CreationData.Contains( "speed" ) )
            {
                _Speed = (float)_CreationData[ "speed" ];
            }

            if( _CreationData.Contains( "damage" ) )
            {
                _Damage = (float)_CreationData[ "damage" ];
            }

            if( _CreationData.Contains( "range" ) )
            {
                _Range = (float)_CreationData[ "range" ];
            }
        }

        #endregion

        #region Methods

        public override void Init()
        {
            base.Init();

            _OgreEnt = Parent.As<OgreEntityComponent>();
            _ParentTrans = Parent.As<Transform>();
        }

        public override void Update( float t, float dt )
        {
            if ( Game.Instance.IsGameOver )
            {
                KillMyself();
                return;
            }

            // After impact the meteor stays where it is, and the entity is only destroyed once its
            // animation has finished.
            if ( _StruckGround == true )
            {
                if ( _OgreEnt.IsAnimating() == false )
                    KillMyself();
                return;
            }

            Vector3 diff = _Target - _ParentTrans.Pos;

            // With speed 4 and dt 0.25 the meteor moves 1 unit this frame. If the target is 1 unit
            // or less away, the meteor does not step onto it and detonates where it is. This check
            // also keeps a zero-length diff away from the division below, provided dt and speed
            // are not negative.
            float distMoved = dt * _Speed;

            // Are we moving more than the distance to the target?
            if ( diff.Length() <= distMoved )
            {
                OnHitTarget();
                return;
            }

            _ParentTrans.Pos += diff * distMoved / diff.Length();
        }

        public override void HandleMessage( Message msg )
        {
        }

        public void OnHitTarget()
        {
            _StruckGround = true;

            Game.Instance.DoCameraShake();

            // start explosion
            Entity particle = Game.Instance.CreateEntityFromType("weapons/meteor_explosion");
            particle.As<Transform>().Pos = Parent.As<Transform>().Pos;
            ParticleComponent pc = particle.As<ParticleComponent>();
            pc.Start();

            Interop.PlaySoundCue("meteor_impact");

            DinoState[] dinos = EntityManager.GetAllComponents<DinoState>();

            if ( dinos == null )
                return;

            int numHit = 0;
            foreach ( DinoState dino in dinos )
            {
                // The squared distance is compared with twice _Range, and a dino only counts
                // towards numHit when OnHit returns true.
                float distance = ( dino.Parent.As<Transform>().Pos - _ParentTrans.Pos ).LengthSquared();

                if ( distance <= _Range * 2.0f && dino.OnHit( _Damage, "meteor" ) == true)
                    ++numHit;
            }
            
            // 10 kills with a single meteor strike
            if (numHit >= 10)
			{
                PlayerProfile.Instance.SetProperty("10_dead_by_meteor");
			}
        }
        
        void KillMyself()
        {
            if ( DinoState.IsStateInvalid( _DinoTarget ) == false )
                _DinoTarget.TargetedByMeteor = false;

            Game.Instance.DestroyEntity( Parent );
        }

        #endregion

        #region Variables

        Vector3 _Target = Vector3.Zero;
        float _Speed = 1.0f;
        float _Damage = 1.0f;
        float _Range = 1.0f;

       
        DinoState _DinoTarget = null;

        bool _StruckGround = false;

        OgreEntityComponent _OgreEnt;
        Transform _ParentTrans;

        #endregion
    }
}
