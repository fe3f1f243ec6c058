/*
 * Drives a rolling snowball that moves along its velocity, rotated by its own orientation, and
 * grows each frame up to a cap. Each dino it collides with is abducted onto the ball and hidden,
 * and a parts entity made from that dino is attached to the ball and rescaled as it grows. Grid
 * cells are tracked so that, once the ball has entered a path cell, leaving the path calls
 * Explode. Explode drops the dinos at the last cell with stun and knockback, can spawn an entity,
 * and destroys the parts and the ball. Init subscribes to collisions and Die unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AresInterop;
using AresInterop.NativeComponents;

using Microsoft.Xna.Framework;
using VectorInt = Microsoft.Xna.Framework.Point;

using BelneFen.Panels;

namespace BelneFen.GameComponents
{
	public class RollingSnowball : AresScriptComponent
	{
		#region Constructors

		public RollingSnowball( Entity e, string data )
			: base( e, data )
		{
			if ( _CreationData.Contains( "velocity" ) )
			{
				Json.ReadVector3( _CreationData, "velocity", ref _Velocity );
			}

			if(_CreationData.Contains( "parts_offset" ))
				Json.ReadVector3( _CreationData, "parts_offset", ref _PartsOffset );

			_CreationData.SafeGet( "parts_scale", ref _PartsScale );
			_CreationData.SafeGet( "dino_explode_backward_dist", ref _DinoBounceBackwardDist );
			_CreationData.SafeGet( "dino_explode_forward_dist", ref _DinoBounceForwardDist );
			_CreationData.SafeGet( "dino_stun_time", ref _DinoStunTime );
			_CreationData.SafeGet( "scale_start", ref _CurScaleValue );
			_CreationData.SafeGet( "max_scale", ref _MaxScale );
			_CreationData.SafeGet( "scale_mult", ref _ScaleMult );
			_CreationData.SafeGet( "spawn_on_explode", ref _SpawnOnExplode );
			_CreationData.SafeGet( "roll_sound", ref _RollSound );
			_CreationData.SafeGet( "explode_sound", ref _ExplodeSound );
		}

		#endregion

		#region Methods

		public override void Init()
		{
			base.Init();

			_Transform = Parent.As<Transform>();

			SimpleCollidable coll = Parent.As<SimpleCollidable>();
			Debug.Assert(coll != null);
			coll.EnterCollision += OnEnterCollision;

			// Seeds the last grid cell so that the first Update only reacts once the ball crosses
			// into a different cell.
			_LastGridPos = LevelState.Instance.PosToGrid( _Transform.Pos );

			if(_RollSound.Length > 0)
				_CurrentRollSound = Interop.PlaySoundCue(_RollSound);
		}

		public void Die()
		{
			SimpleCollidable coll = Parent.As<SimpleCollidable>();
			Debug.Assert(coll != null);
			coll.EnterCollision -= OnEnterCollision;
		}

		public override void Update( float t, float dt )
		{
			Vector3 pos = _Transform.Pos;

			Vector3 vel = Utils.RotateByQuat(_Velocity, _Transform.Rot);
			
			pos += vel * dt;

			_Transform.Pos = pos;

			// Growth is per second rather than per frame. With scale_start 1 and scale_mult 2 the
			// scale is 2^0.5 ≈ 1.41 after half a second and 2 after one second, however the frames
			// split that time. With every default at 2, the capped CurrentScale stays 2.
			_CurScaleValue *= (float)Math.Pow(_ScaleMult,dt);
			
            OgreEntityComponent render = Parent.As<OgreEntityComponent>();
            render.SetScale( CurrentScale * Vector3.One );
			float offsetLen = _PartsOffset.Length();

			foreach( Entity ent in _DinoParts )
			{
				// Parts are scaled by _PartsScale divided by CurrentScale. Each part's offset
				// keeps its direction while its length becomes the parts_offset length times
				// CurrentScale, so as the ball grows the parts shrink in local scale and move
				// outward.
				ent.As<OgreEntityComponent>().Scale = ( _PartsScale / CurrentScale ) * Vector3.One;

				Transform trans = ent.As<Transform>();
				Vector3 partDir = trans.Pos;
				partDir.Normalize();

				trans.Pos = partDir * ( offsetLen * CurrentScale);

			}

            VectorInt posInt = LevelState.Instance.PosToGrid(pos);
			
			// The path test runs only when the grid cell changes. Entering a path cell marks the
			// ball as having been on the path, and a later step into a non-path cell explodes it.
			// Non-path cells crossed before the ball first reaches the path are ignored.
			if ( posInt != _LastGridPos )
			{
				GridObject gridObj = LevelState.Instance.GetObjectAt( posInt );
				bool onPathNow = ( gridObj != null && gridObj.IsPathNode );

				// We just went off the path and have been there.
				if ( _HasBeenOnPath != onPathNow )
				{
					if ( onPathNow )
					{
						_HasBeenOnPath = true;
					}
					else
					{
						Explode();
					}
				}
					
				_LastGridPos = posInt;
			}
		}
		
        public override void HandleMessage( Message msg )
        {
        }
		
		void OnEnterCollision( uint aEntityId )
		{
			Entity other = new Entity( aEntityId );

			DinoState state = other.As<DinoState>();

			if (state != null)
				TrapDino( state );
		}

		public void TrapDino( DinoState dino )
		{
			// A dino is skipped when its state is invalid, it is already abducted or invulnerable,
			// or this ball already holds it. It is only trapped if OnSnowballHit accepts the hit.
			if ( DinoState.IsStateInvalid(dino) || dino.IsAbducted || dino.IsInvulnerable || _TrappedDinos.Contains( dino ) )
				return;

            if ( dino.OnSnowballHit(this) == true )
            {
                _TrappedDinos.Add( dino );

                dino.Abduct( Parent.As<Transform>() );
			    dino.SetVisible( false );

		        AddParts( dino.CreateDinoParts() );
            }
		}

		void AddParts( Entity aEntity )
		{
			if ( aEntity.IsNull )
				return;

			// W stays 1 from Identity while X, Y and Z are random in [-1, 1], so normalizing gives
			// the part a random orientation. With parts_offset (0, 1, 0) and CurrentScale 2, the
			// part sits 2 units from the bone.
			Quaternion rot = Quaternion.Identity;

			rot.X = Utils.RandomFloat( -1.0f, 1.0f );
			rot.Y = Utils.RandomFloat( -1.0f, 1.0f );
			rot.Z = Utils.RandomFloat( -1.0f, 1.0f );
			rot.Normalize();

			OgreEntityComponent oec = aEntity.As<OgreEntityComponent>();
            oec.SetAttachPoint( Parent, "anim_bone" );
            oec.Scale = (_PartsScale / CurrentScale) * Vector3.One;
			_DinoParts.Add( aEntity );

			// Generate a random offset.

			Vector3 offset = Utils.RotateByQuat(_PartsOffset, rot);

			Transform trans = aEntity.As<Transform>();
			trans.Rot = rot;

			trans.Pos = offset * CurrentScale;
		}

		/// <summary>
		/// Lists the components needed by the spawn_on_explode type after dropping the first
		/// "entities/".Length characters of its path. With no such key, or a null value, the
		/// returned array is empty.
		/// </summary>
		static string[] Load( string asType, string asData )
		{
			List<string> loads = new List<string>();

			LitJson.JsonData data = LitJson.JsonMapper.ToObject( asData );

			string spawnOnExplode = null;
			if (data.SafeGet("spawn_on_explode", ref spawnOnExplode) && spawnOnExplode != null)
			{
				loads.AddRange( EntityManager.LoadComponentsFromType(spawnOnExplode.Substring("entities/".Length)) );
			}
		
			return loads.ToArray();
		}

		public void Explode()
		{
			Vector3 worldPos = LevelState.Instance.GridToPos( _LastGridPos );

			bool hitBackwards = false;
			// Being on the first path cell counts as hitting backwards, which shifts the knockback
			// range. With backward 2 and forward 0, the distance is drawn from [-2, 0] instead of
			// [0, 2].
			if (LevelState.Instance.Path[0].Equals(_LastGridPos))
				hitBackwards = true;

			if (_TrappedDinos.Count > 0)
				GopherVO.Instance.CheckVOEvent("avatar_snowballSuccessVO");
			else
				GopherVO.Instance.CheckVOEvent("avatar_snowballFailVO");

			foreach ( DinoState dino in _TrappedDinos )
			{
                // Each valid dino is moved to the centre of the last grid cell, shown and released
                // from abduction before it is stunned and knocked back.
                if (DinoState.IsStateInvalid(dino))
                    continue;

				dino.Parent.As<Transform>().Pos = worldPos;

				// Get out of the snowball story
				dino.SetVisible(true);
				dino.StopAbduction();
				
				dino.Stun( _DinoStunTime );

				if (hitBackwards)
					dino.Knockback(Utils.RandomFloat(-(_DinoBounceBackwardDist + _DinoBounceForwardDist), 0));
				else
					dino.Knockback(Utils.RandomFloat(-_DinoBounceForwardDist, _DinoBounceBackwardDist));
			}

			if ( _SpawnOnExplode != null )
			{
				Entity spawnedEntity = Game.Instance.CreateEntityFromConfigPath( _SpawnOnExplode );
				Transform trans = spawnedEntity.As<Transform>();
				trans.Pos = worldPos;
			}
			
			foreach ( Entity ent in _DinoParts )
			{
				Game.Instance.DestroyEntity( ent );
			}

			_TrappedDinos.Clear();

			Game.Instance.DestroyEntity( Parent );

			if ( _ExplodeSound.Length > 0 )
				Interop.PlaySoundCue( _ExplodeSound );

			Interop.StopSound(_CurrentRollSound);
		}

		#endregion

		#region Properties

		float CurrentScale
		{
			get { return Math.Min(_CurScaleValue, _MaxScale); }
		}
		
		#endregion

		#region Variables

		List<DinoState> _TrappedDinos		= new List<DinoState>();
		List<Entity> _DinoParts				= new List<Entity>();
		VectorInt _LastGridPos				= VectorInt.Zero;
		bool _HasBeenOnPath					= false;

		Vector3 _Velocity					= new Vector3( 3.0f, 0.0f, 0.0f );
		Vector3 _PartsOffset				= Vector3.UnitY;

		float _PartsScale					= 1.0f;

		float _DinoBounceBackwardDist		= 2.0f;
		float _DinoBounceForwardDist		= 0.0f;
		float _DinoStunTime					= 2.0f;

		float _CurScaleValue				= 2.0f;
		float _ScaleMult					= 2.0f;
		float _MaxScale						= 2.0f;

		string _SpawnOnExplode				= null;
		string _RollSound					= string.Empty;
		string _ExplodeSound				= string.Empty;

		int _CurrentRollSound				= -1;

		Transform _Transform				= null;
		#endregion
	}
}
