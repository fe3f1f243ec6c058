/*
 * Drives a marker that hovers above the targeted dino and plays focus animations on its own Ogre
 * entity. UpdateTarget is the entry point: a new valid target shows the marker and starts the
 * start-focus clip, and an invalid one starts the lose-focus clip. AnimationEnded messages then
 * chain the clips: after start-focus the in-focus clip loops if a target is still held, and after
 * lose-focus the marker hides if none is. Init must run before UpdateTarget, because it caches the
 * components used there.
 */
using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.NativeComponents;

namespace BelneFen.GameComponents
{
    public class DinoReticle : AresScriptComponent
    {
        private string _StartFocus;
        private string _InFocusLoop;
        private string _LoseFocus;

        private OgreEntityComponent _OgreEnt;
        private Transform _Trans;

        private DinoState _TargetDino;

        public DinoReticle( Entity e, string asData ) : base( e, asData )
        {
            _CreationData.SafeGet( "start_focus_anim", ref _StartFocus );
            _CreationData.SafeGet( "loop_anim", ref _InFocusLoop );
            _CreationData.SafeGet( "lose_focus_anim", ref _LoseFocus );
        }

        public override void Init()
        {
            _OgreEnt = Parent.As<OgreEntityComponent>();
            _Trans = Parent.As<Transform>();
            Logger.Assert( _Trans != null && _OgreEnt != null, "Entity for \"focused_dino_marker\" must have Transform and OgreEntityComponent!" );

            _OgreEnt.SetVisible( false );
        }

        public override void Update( float t, float dt )
        {
            if( !DinoState.IsStateInvalid( _TargetDino ) )
            {
                // Follows the target every frame, raised by its Height. Example: a target at (3,
                // 0, 5) with Height 2 puts the marker at (3, 2, 5).
                _Trans.Pos = _TargetDino.Parent.As<Transform>().Pos + ( _TargetDino.Height * Vector3.UnitY );
            }
        }

        public override void HandleMessage( Message msg )
        {
            switch( msg.MessageType )
            {
                case "AnimationEnded":
                {
                    OnAnimationEnded( (string)msg.Data[ "anim_name" ] );
                }
                break;
            }
        }

        public void OnAnimationEnded( string asAnimName )
        {
            if( asAnimName == _StartFocus )
            {
                if( !DinoState.IsStateInvalid( _TargetDino ) )
                {
                    // Loop
                    _OgreEnt.PlayAnim( _InFocusLoop, true );
                }
            }
            else if( asAnimName == _LoseFocus )
            {
                if( DinoState.IsStateInvalid( _TargetDino ) )
                {
                    _OgreEnt.SetVisible( false );
                }
            }
        }

        public void UpdateTarget( DinoState dino )
        {
            // Passing the same valid target again changes nothing, so the start-focus clip is not
            // restarted.
            if( DinoState.IsStateInvalid( dino ) )
            {
                // set invisible
                _OgreEnt.PlayAnim( _LoseFocus, false );
            }
            else if( dino != _TargetDino )
            {
                // set visible
                _OgreEnt.SetVisible( true );

                _OgreEnt.PlayAnim( _StartFocus, false );
            }

            // Stored even when invalid, so the later animation-end checks see that the target was
            // lost.
            _TargetDino = dino;
        }
    }

}
