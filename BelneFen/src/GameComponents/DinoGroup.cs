/*
 * Drives one timed group within a wave: it spawns dinos of one type at a fixed interval, counts
 * out a pause ("delay"), or launches several types at once from the path start ("splosion"). The
 * constructor reads the group's JSON array. Update counts _TimeTilNextDino down each frame and,
 * once it reaches zero and the gate is open (delay groups ignore the gate), spawns or launches.
 * Every spawn increments _DinosSpawned and calls the parent wave's OnDinoSpawned. PrepareSplosion
 * can place splosion dinos peeking behind the gate ahead of time, and LaunchSplosion then uses
 * those dinos instead of spawning new ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AresInterop;
using AresInterop.NativeComponents;
using Microsoft.Xna.Framework;
using BelneFen;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
	public class DinoGroup
	{
		private int _NumDinos;
		private float _TimeBetweenDinos;
		private string _DinoType;

		private float _TotalDuration;

		private int _DinosSpawned;
		/// <summary>
		/// Countdown to the next spawn. It starts at 0 for ordinary and splosion groups, so the
		/// first spawn happens on the first eligible update. It starts at the full interval for
		/// delay groups.
		/// </summary>
		private float _TimeTilNextDino;
		private bool _IsTensionGroup;

		/// <summary>
		/// Used by splosion groups only: maps each dino type, with any dinos/ prefix removed, to
		/// its count.
		/// </summary>
		protected Dictionary<String, int> _DinosForSplosion = new Dictionary<string, int>();
		/// <summary>
		/// Both are fractions of the path length, and each launch distance is drawn between them.
		/// Defaults are 0 and 0.33.
		/// </summary>
		protected float _MinSpawnDistance;
		protected float _MaxSpawnDistance = 0.33f;

		/// <summary>
		/// Dinos created by PrepareSplosion and later launched in place of fresh ones.
		/// </summary>
		protected List<DinoState> _PeekingDinos = new List<DinoState>();
		protected string _SplosionSound = "";
		protected string _SplosionEffect = "";
		protected float _SplosionLaunchSpeed = 2f;
		protected float _SplosionHeightMultiplier = 1f;
		protected bool _SplosionPeekEnabled = true;

		private DinoWave _ParentWave;

		public float SpawnTime { get { return _NumDinos * _TimeBetweenDinos; } }
		public float TotalDuration { get { return _TotalDuration; } }

		/// <summary>
		/// Elapsed group time: a full interval for each spawned dino plus progress into the current
		/// one. For example, with an interval of 2, one dino spawned and 0.5 left, this gives 2 +
		/// 1.5 = 3.5.
		/// </summary>
		public float TimeComplete
		{
			get
			{
				return (_DinosSpawned * _TimeBetweenDinos) + (_TimeBetweenDinos - _TimeTilNextDino);
			}
		}

		public bool IsActive
		{
			get
			{
				return _DinosSpawned < _NumDinos;
			}
		}
		public string DinoType { get { return _DinoType; } }
		public float TimeBetweenDinos { get { return _TimeBetweenDinos; } }

		public float DelayTimeRemaining
		{
			get
			{
				if ( IsDelayGroup )
				{
					return _TimeTilNextDino;
				}

				return 0;
			}
		}

		public int NumTotalDinos { get { return _NumDinos; } }
		public bool IsTensionGroup { get { return _IsTensionGroup; } }
		public bool IsDelayGroup { get { return _DinoType == "delay"; } }
		public bool IsSplosionGroup { get { return _DinoType == "splosion"; } }

		public DinoGroup( LitJson.JsonData data, DinoWave parent )
		{
			AresInterop.Logger.Assert( data.IsArray, "Group data needs to be an array!" );

			_DinoType = (string)data[ 0 ];

			if (_DinoType == "splosion")
			{
				AresInterop.Logger.Assert( data.Count == 2, "Group data needs to be an array of two values!" );

				// Splosion groups have no spawn interval, so their total comes from summing the
				// per-type counts below.
				_IsTensionGroup = true;
				_DinosForSplosion = ExtractDinoMapFromGroupConfig( data );

				foreach ( string dinoType in _DinosForSplosion.Keys )
				{
					_NumDinos += _DinosForSplosion[ dinoType ];
				}

				LitJson.JsonData gameConfig = Game.Instance.LevelConfig;
				LitJson.JsonData configData = data[ 1 ];

				gameConfig.SafeGet( "splosion_peek_enabled", ref _SplosionPeekEnabled );
				gameConfig.SafeGet( "splosion_sound", ref _SplosionSound );
				gameConfig.SafeGet( "splosion_effect", ref _SplosionEffect );

				// Level-wide values are read first and the group's own entries second, so group
				// settings override them.
				gameConfig.SafeGet( "splosion_min_distance", ref _MinSpawnDistance );
				gameConfig.SafeGet( "splosion_max_distance", ref _MaxSpawnDistance );
				configData.SafeGet( "min_distance", ref _MinSpawnDistance );
				configData.SafeGet( "max_distance", ref _MaxSpawnDistance );

				gameConfig.SafeGet( "splosion_launch_speed", ref _SplosionLaunchSpeed );
				gameConfig.SafeGet( "splosion_height_multiplier", ref _SplosionHeightMultiplier );
				configData.SafeGet( "launch_speed", ref _SplosionLaunchSpeed );
				configData.SafeGet( "height_multiplier", ref _SplosionHeightMultiplier );
			}
			else
			{
				AresInterop.Logger.Assert( data.Count >= 3, "Group data needs to be an array of three values!" );
				_NumDinos = (int)data[ 1 ];
				_TimeBetweenDinos = (float)data[ 2 ];
			}

			if ( _DinoType == "delay" )
			{
				_TimeTilNextDino = _TimeBetweenDinos;
			}

			_ParentWave = parent;

			if ( _NumDinos > 0 )
			{
				// The first spawn waits _TimeTilNextDino and each later spawn waits a full
				// interval. Five dinos every 2 gives 0 + 4 * 2 = 8; a delay group [delay, 1, 3]
				// gives 3 + 0 = 3.
				_TotalDuration = ( _TimeTilNextDino ) + ( _NumDinos - 1 ) * _TimeBetweenDinos;
			}

			// The prefix is stripped after the type checks above, and spawning adds it back
			// exactly once.
			if ( _DinoType.StartsWith( "dinos/" ) )
			{
				_DinoType = _DinoType.Remove( 0, "dinos/".Length ); //hack
			}
		}

		/// <summary>
		/// Every key other than the four tuning keys names a dino type, and its value is the count.
		/// Keys must stay distinct after the dinos/ prefix is removed, because Add throws on a
		/// repeat. Non-splosion arrays yield an empty map.
		/// </summary>
		public static Dictionary<String, int> ExtractDinoMapFromGroupConfig( LitJson.JsonData aGroupConfig )
		{
			AresInterop.Logger.Assert( aGroupConfig.IsArray && aGroupConfig.Count == 2, "Group data needs to be an array of two values!" );

			Dictionary<String, int> resultDinoMap = new Dictionary<string, int>();

			string groupType = (string)aGroupConfig[ 0 ];

			if ( groupType == "splosion" )
			{
				LitJson.JsonData configData = aGroupConfig[ 1 ];
				foreach ( string dinoOrConfigKey in ((IDictionary)configData).Keys )
				{
					if (dinoOrConfigKey == "min_distance" || dinoOrConfigKey == "max_distance" 
						|| dinoOrConfigKey == "launch_speed" || dinoOrConfigKey == "height_multiplier")
						continue;

					int quantity = (int)configData[dinoOrConfigKey];
					string dinoType = dinoOrConfigKey;
					if (dinoType.StartsWith("dinos/"))
					{
						dinoType = dinoType.Remove(0, "dinos/".Length); //hack
					}
					resultDinoMap.Add(dinoType, quantity);
				}
			}

			return resultDinoMap;
		}

		public void SpawnDino( string dinoType )
		{
			// Delay groups create no entity but still count a spawn and notify the wave, which is
			// how the pause ends.
			if (!IsDelayGroup)
			{
				AresInterop.Entity dinoEnt = Game.Instance.CreateEntityFromType( "dinos/" + dinoType );
				DinoState state = dinoEnt.As<DinoState>();
				state.WaveNum = _ParentWave.WaveNum;
				Transform dinoTrans = dinoEnt.As<Transform>();

				var pathIter = LevelState.Instance.Path[ 0 ];

				if ( state.SpawnAheadDist > 0 )
				{
					int nextPoint = 1;
					// Walks SpawnAheadDist grid cells from the first node, one cell per step. Each
					// step moves along X until the cell lines up with the next node, then along Y,
					// and advances to the following node whenever the current one is reached. For
					// example, with Path[0]=(0,0), Path[1]=(3,0) and a distance of 2, the walk
					// ends at (2,0) targeting node 1.
					for ( int distDispenced = state.SpawnAheadDist; distDispenced > 0; distDispenced-- )
					{
						var nextNode = LevelState.Instance.Path[ nextPoint ];
						if ( pathIter == nextNode )
						{
							nextNode = LevelState.Instance.Path[ ++nextPoint ];
						}

						if ( pathIter.X < nextNode.X )
						{
							pathIter.X = pathIter.X + 1;
						}
						else if ( pathIter.X > nextNode.X )
						{
							pathIter.X = pathIter.X - 1;
						}
						else if ( pathIter.Y < nextNode.Y )
						{
							pathIter.Y = pathIter.Y + 1;
						}
						else if ( pathIter.Y > nextNode.Y )
						{
							pathIter.Y = pathIter.Y - 1;
						}
					}

					state.SetTargetPathNode( nextPoint );
				}

				dinoTrans.Pos = LevelState.Instance.GridToPos( pathIter );
			}

			_DinosSpawned++;
			// The timer resets to the full interval. Any time spent past zero, including time
			// while the gate was shut, is not carried over.
			_TimeTilNextDino = _TimeBetweenDinos;
			_ParentWave.OnDinoSpawned( IsDelayGroup );
		}

		public void PrepareSplosion()
		{
			// With peeking disabled, no dinos are created here and LaunchSplosion spawns them all
			// at launch.
			if ( !_SplosionPeekEnabled )
			{
				return;
			}

			foreach ( string dinoType in _DinosForSplosion.Keys )
			{
				for ( int i = 0; i < _DinosForSplosion[ dinoType ]; i++ )
				{
					_PeekingDinos.Add( SpawnSplosionDino( dinoType ) );
				}
			}
		}

		private DinoState SpawnSplosionDino( string aDinoType )
		{
			AresInterop.Entity dinoEnt = Game.Instance.CreateEntityFromType( "dinos/" + aDinoType );
			DinoState state = dinoEnt.As<DinoState>();
			state.WaveNum = _ParentWave.WaveNum;

			if ( _SplosionPeekEnabled )
			{
				var gatePos = LevelState.Instance.Gate.Parent.As<Transform>().Pos;
				float peekAng = Utils.RandomFloat( -0.25f, 0.25f );
				peekAng *= Math.Abs(peekAng); //try to keep more of the dinos behind the gate offscreen
				// For example, 0.2 becomes 0.04: X shifts by -0.04 and the dino faces -10 * 0.04 =
				// -0.4 degrees. Offsets stay within ±0.0625.
				float dinoFaceAng = -5f * 2f * peekAng;
				gatePos.X -= peekAng;
				gatePos.Y += Utils.RandomFloat( 0f, 0.33f );
				gatePos.Z -= Utils.RandomFloat( 0.5f, 0.75f );
				dinoEnt.As<Transform>().Pos = gatePos;

				state.FaceTowardAngle( MathHelper.ToRadians( dinoFaceAng ) );
				state.SetAnimState( "splosion_peek" );
			}

			return state;
		}

		private void LaunchSplosion()
		{
			if ( !IsSplosionGroup )
			{
				return;
			}

			Interop.PlaySoundCue( _SplosionSound );
			Game.Instance.DoCameraShake();

			if ( _SplosionEffect != "" )
			{
				var ls = LevelState.Instance;
				var atStart = ls.Path[ 0 ];
				Vector3 worldPos = ls.GridToPos( atStart );
				var effectEnt = Game.Instance.CreateEntityFromType( _SplosionEffect );
				effectEnt.As<AresInterop.NativeComponents.ParticleComponent>().Start();
				effectEnt.As<AresInterop.NativeComponents.Transform>().Pos = worldPos;
			}

			float pathLen = GetPathLength();

			// Peeking dinos already exist from PrepareSplosion; otherwise the full set is spawned
			// and launched in the same frame.
			if ( _PeekingDinos.Count > 0 )
			{
				foreach ( DinoState dino in _PeekingDinos )
				{
					// For a path 30 long with fractions 0 and 0.33, each dino is sent between 0
					// and 9.9 back along the path.
					LaunchSplosionDino( dino, pathLen * _MinSpawnDistance, pathLen * _MaxSpawnDistance );
				}
			}
			else
			{
				foreach ( string dinoType in _DinosForSplosion.Keys )
				{
					for ( int i = 0; i < _DinosForSplosion[ dinoType ]; i++ )
					{
						LaunchSplosionDino( SpawnSplosionDino( dinoType ), pathLen * _MinSpawnDistance, pathLen * _MaxSpawnDistance );
					}
				}
			}
		}

		private void LaunchSplosionDino( DinoState aDino, float afMinDistance, float afMaxDistance )
		{
			aDino.SetAnimState( aDino.ChooseInitialAnimState() );

			float launchDistance = Utils.RandomFloat( afMinDistance, afMaxDistance );

			aDino.Parent.As<Transform>().Pos = LevelState.Instance.GridToPos( LevelState.Instance.Path[ 0 ] );

			// Each launched dino counts as a spawn, so launching the whole set brings
			// _DinosSpawned up to _NumDinos and ends IsActive.
			_DinosSpawned++;
			_ParentWave.OnDinoSpawned( IsDelayGroup );

			launchDistance *= -1f; //launching back along the path
			aDino.Knockback( launchDistance, _SplosionLaunchSpeed, _SplosionHeightMultiplier );
		}

		private float GetPathLength()
		{
			var ls = LevelState.Instance;
			var atStart = ls.Path[ 0 ];

			//iterate towards the end of the path
			Vector3 worldPos = ls.GridToPos( atStart );
			// Sums straight-line world distances between consecutive nodes from Path[1] to the
			// last node. A path of two nodes or fewer gives 0.
			float pathLen = 0;
			int iterator = 1;
			for ( int i = iterator+1; i < ls.Path.Length; i++ )
			{
				atStart = ls.Path[ iterator ];
				worldPos = ls.GridToPos( atStart );
				var nextStep = ls.Path[ i ];
				var next = ls.GridToPos( nextStep );
				pathLen += (next - worldPos).Length();
				iterator++;
			}

			return pathLen;
		}

		/// <summary>
		/// Stops the group. It returns, per category, how many dinos were never spawned, then sets
		/// _NumDinos to the spawned count so IsActive turns false. For example, a group of 5 with 2
		/// spawned adds 3 to its category; a finished group returns an empty map.
		/// </summary>
		public Dictionary<String, int> ClearDinos()
		{
			Dictionary<String, int> remainingDinos = new Dictionary<string, int>();

			if (_DinosSpawned >= _NumDinos)
				return remainingDinos;

			var dinoList = GetDinoList( );
			foreach(string dinoName in dinoList)
			{
				string dinoCategory = DinoWave.GetDinoCategoryFromConfigAddress( dinoName );
				if(!remainingDinos.ContainsKey(dinoCategory))
				{
					remainingDinos[dinoCategory] = 0;
				}

				remainingDinos[dinoCategory] += GetNumDinos( dinoName ) - _DinosSpawned;
			}

			_NumDinos = _DinosSpawned;

			return remainingDinos;
		}
		
		public void Update( float t, float dt )
		{
			if ( _DinosSpawned < _NumDinos )
			{
				_TimeTilNextDino -= dt;

				if ( _TimeTilNextDino <= 0 )
				{
					// While the gate is shut the countdown keeps going below zero, so the spawn
					// happens on the first update after the gate opens.
					if ( LevelState.Instance.Gate.IsOpen || IsDelayGroup )
					{
						if (IsSplosionGroup)
						{
							LaunchSplosion();
						}
						else
						{
							SpawnDino( _DinoType );
						}
					}
				}
			}
		}

		/// <summary>
		/// Delay groups return an empty list; splosion groups list every type in their map.
		/// </summary>
		public List<String> GetDinoList()
		{
			List<String> dinoList = new List<String>();
			if(_DinoType == "splosion")
			{
				foreach ( string dinoType in _DinosForSplosion.Keys )
				{
					dinoList.Add(dinoType);
				}
			}
			else if(_DinoType != "delay")
			{
				dinoList.Add(_DinoType);
			}

			return dinoList;
		}

		/// <summary>
		/// For a splosion group this is the named type's count, or 0 when the type is not in the
		/// group. For other groups it is the group total, and for delay groups it is 0.
		/// </summary>
		public int GetNumDinos(string asDinoConfigType = "")
		{
			if(_DinoType == "splosion")
			{
				if(_DinosForSplosion.ContainsKey(asDinoConfigType))
				{
					return _DinosForSplosion[asDinoConfigType];
				}
			}
			else if( _DinoType != "delay" )
			{
				return _NumDinos;
			}

			return 0;
		}
	}
}
