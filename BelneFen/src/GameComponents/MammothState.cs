/*
 * Moves a mammoth along the level path toward index 0 and kills the dinos it touches until its
 * kill budget runs out. Init starts it at the last path node and subscribes to collision entry,
 * and StartPathing can instead start it at the node nearest its position. Each Update sets
 * velocity from the stored direction and turns toward the current node. Once the mammoth is within
 * 0.2 units of that node on the ground plane, MoveToNextPathNode steps down one index and
 * recomputes the direction, destroying the entity after index 0.
 */
using System;
using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.NativeComponents;

namespace BelneFen.GameComponents
{
    public class MammothState : AresScriptComponent
    {
        private float _FacingAngle = 0.0f;
        private float _WalkSpeed = 1.0f;
        private float _TurnSpeed = 50.0f;
        private int _CurrentPathNode = -1;
        private Vector3 _Direction = Vector3.Zero;
        private int _KillsLeft = 10;  // How many dinos can this mammoth kill before disappearing.

        /// <summary>
        /// Each value keeps the field's default when the creation data lacks the key.
        /// </summary>
        public MammothState( Entity e, string data ) : base( e, data)
        {
            _WalkSpeed = Json.ReadFloat( _CreationData, "walk_speed", 1.0f );
            _TurnSpeed = Json.ReadFloat( _CreationData, "turn_speed", 50.0f );
            _KillsLeft = Json.ReadInt( _CreationData, "num_kills", 10 );
        }

        public override void Init()
        {
            // Pathing counts down toward index 0, so the walk begins at the last node.
            _CurrentPathNode = LevelState.Instance.Path.Length - 1;
            SimpleCollidable Collidable = Parent.As< SimpleCollidable >();
            Collidable.EnterCollision += OnEnterCollision;
        }

        /// <summary>
        /// Detaches the handler added in Init so no more dinos are hit; it does not destroy the
        /// entity.
        /// </summary>
        public void Die()
        {
            SimpleCollidable Collidable = Parent.As<SimpleCollidable>();
            Collidable.EnterCollision -= OnEnterCollision;
        }

        private void OnEnterCollision( uint aEntityId )
        {
            Entity OtherEnt = new Entity( aEntityId );
            DinoState Dino = OtherEnt.As< DinoState >();
            // Only entities with a DinoState count; each hit deals the dino's full current health
            // and spends one kill.
            if( Dino != null )
            {
                // Kill the dino do a dino computation.
                Dino.OnHit( Dino.Health, "mammoth", null, true );

                // Decrement kills left.
                _KillsLeft--;
                // With num_kills of 3, the third dino drops the count to 0 and the mammoth
                // destroys itself.
                if( _KillsLeft < 1 )
                {
                    // We've collided with our max number of dinos. Just destroy ourselves.
                    Panels.Game.Instance.DestroyEntity( Parent );
                }
            }
        }

        public override void Update(float t, float dt)
        {
            // Check if we've reached the next node in our path.
            Transform transform = Parent.As<Transform>();
            Vector3 NewPos = transform.Pos;

            SimpleMovable Movable = Parent.As< SimpleMovable >(); 
            // Velocity is set before the arrival test, so on the frame a node is reached the
            // mammoth still moves along the old direction.
            Movable.Velocity = _Direction * _WalkSpeed;

            LevelState Level = LevelState.Instance;
            if( Level.Path != null )
            {
                Point CurrentNode = Level.Path[ _CurrentPathNode ];
                Vector3 CurrentNodePos = Level.GridToPos( CurrentNode );

                // Test the distance on the flattened plane.
                NewPos.Y = 0.0f;
                CurrentNodePos.Y = 0.0f;

                float Dist = ( CurrentNodePos - NewPos ).Length();
                // Arrival means within 0.2 world units, ignoring height.
                if( Dist < 0.2f )
                {
                    MoveToNextPathNode( Level.Path );

                    // Did we run out of nodes?
                    if( _CurrentPathNode < 0 )
                        return;
                }

                Vector3 NextNodePos = Level.GridToPos( Level.Path[ _CurrentPathNode ] );

                // Orient to face next node.
                RotateToDirection( dt, NextNodePos - NewPos, false );
            }
        }

        public override void HandleMessage(Message msg)
        {
            // Any AnimationEnded message restarts the walk clip as a loop, but only when the
            // creation data defines anims.walk.
            if( msg.MessageType == "AnimationEnded" &&
                _CreationData.Contains( "anims" ) &&
                _CreationData["anims"].Contains( "walk" ) )
            {
                string WalkAnim = (string)_CreationData["anims"]["walk"];

                // Restart the walk animation.
                OgreEntityComponent ogreEnt = Parent.As<OgreEntityComponent>();
                ogreEnt.PlayAnim( WalkAnim, true );
            }
        }

        /// <summary>
        /// Turns _FacingAngle toward the yaw of direction, taken as Atan2(X, Z) so zero faces +Z.
        /// The difference is wrapped into (-PI, PI] so the shorter way round is taken, then capped
        /// at dt * _TurnSpeed radians unless instant is set. Example: facing 0, target 3 radians,
        /// turn speed 50 and dt 0.016 give a step of 0.8.
        /// </summary>
        private void RotateToDirection( float dt, Vector3 direction, bool instant )
        {
            if( dt <= 0 && !instant )
                return;

            // Compute the current angle.
            float CurrentAngle = _FacingAngle;

            // Compute the desired angle.
            float DesiredAngle = (float)Math.Atan2( direction.X, direction.Z );

            // See how far are we from the desired angle.
            float AngleDiff = DesiredAngle - CurrentAngle;

            // Normalize the angle to the +-PI range.
            while( AngleDiff <= -MathHelper.Pi )
                AngleDiff += MathHelper.TwoPi;

            while( AngleDiff > MathHelper.Pi )
                AngleDiff -= MathHelper.TwoPi;

            if( !instant )
            {
                // Go towards the desired angle using a turn speed.
                AngleDiff = Math.Sign( AngleDiff ) * Math.Min( Math.Abs( AngleDiff ), dt * _TurnSpeed );
            }

            // Accumulate this angle difference.
            _FacingAngle = CurrentAngle + AngleDiff;

            Transform trans = Parent.As<Transform>();
            trans.Rot = Quaternion.CreateFromAxisAngle( Vector3.UnitY, _FacingAngle );
        }

        private void MoveToNextPathNode( Point[] points )
        {
            Transform transform = Parent.As<Transform>();
            Vector3 NewPos = transform.Pos;

            _CurrentPathNode--;

            Logger.Trace( "New Path Node " + _CurrentPathNode );

            // Running past index 0 ends the walk; Update sees the negative index and returns
            // before reading the path.
            if( _CurrentPathNode < 0 )
            {
                // Destroy the mammoth... we're done walking.
                Panels.Game.Instance.DestroyEntity( Parent );
                return;
            }

            Point NextNode = points[ _CurrentPathNode ];
            Vector3 NextNodePos = LevelState.Instance.GridToPos( NextNode );

            // Calculate direction.
            _Direction = NextNodePos - NewPos;
            _Direction.Y = 0.0f;
            // A zero vector is left unnormalized, which avoids dividing by zero when the mammoth
            // already stands on the node.
            if( _Direction.LengthSquared() != 0.0f )
                _Direction.Normalize();
        }

        /// <summary>
        /// Picks the path node nearest the mammoth by full 3D distance and heads straight toward
        /// it; later steps still continue toward lower indices from there.
        /// </summary>
        public void StartPathing()
        {
            // Find the closest path node.
            int ClosestNode = -1;
            float MinDist = float.MaxValue;

            for( int i = 0; i < LevelState.Instance.Path.Length; i++ )
            {
                Point nextNode = LevelState.Instance.Path[ i ];
                Vector3 nextNodePos = LevelState.Instance.GridToPos( nextNode );
                
                Vector3 Dist = nextNodePos - Parent.As< Transform >().Pos;
                float len = Dist.Length();
                if( len < MinDist )
                {
                    MinDist = len;
                    ClosestNode = i;
                }
            }

            _CurrentPathNode = ClosestNode;

            // Get direction.
            Vector3 NewPos = Parent.As< Transform >().Pos;
            Point NextNode = LevelState.Instance.Path[ _CurrentPathNode ];
            Vector3 NextNodePos = LevelState.Instance.GridToPos( NextNode );
            _Direction = NextNodePos - NewPos;
            _Direction.Y = 0.0f;
            if( _Direction.LengthSquared() != 0.0f )
                _Direction.Normalize();
        }
    }
}
