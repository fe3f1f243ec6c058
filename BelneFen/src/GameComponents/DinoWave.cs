/*
 * Models one wave of dinos as an ordered array of groups built from JSON: either a "groups" array,
 * or a flat description turned into a delay group followed by one dino group. Construction also
 * tallies dinos per category and works out the coin range for the wave's last dino. Begin moves
 * the group index from -1 to 0, and after that OnDinoSpawned moves to the next group each time the
 * current one stops being active. StartNextGroup opens the gate and gives warning one group ahead
 * of a tension group. Update ticks only the current group, and ForceEndWave skips the rest.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.NativeComponents;
using LitJson;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
	public class DinoWave
	{
		private bool _Started;
        /// <summary>
        /// Counts of dinos still to come, keyed by the category from
        /// GetDinoCategoryFromConfigAddress, not by config address.
        /// </summary>
        private Dictionary<string, int> _DinosRemaining = new Dictionary<string, int>();

		/// <summary>
		/// -1 until Begin. StartNextGroup increments it before use, so the first group is index 0.
		/// </summary>
		private int _WaveNum = -1;
		private int _CurrentGroup = -1;
        private bool _RequirePrevComplete = true;

		private int _NumCoinsToDropMin;
		private int _NumCoinsToDropMax;

        private string _CardAward;

		private float _TotalWaveDuration, _TimeSinceStartOfWave;
		private DinoGroup[] _DinoGroups;
		private int _MaxGroups;

        private bool _RequireDinosDead = false;
        private bool _RequiresTriggeredStart = false;
		private bool _HasSpawnedDino = false;

        private string _BossEntranceSound;
        private float _BossFadeOutDelay;
        private float _BossLoopDelay;

        public int NumCoinsToDropMin { get { return _NumCoinsToDropMin; } set { _NumCoinsToDropMin = value; } }
        public int WaveNum { get { return _WaveNum; } }
        public int NumCoinsToDropMax { get { return _NumCoinsToDropMax; } set { _NumCoinsToDropMax = value; } }
		public float TimeSinceStartOfWave { get { return _TimeSinceStartOfWave; } }
		public float TotalWaveDuration { get { return _TotalWaveDuration; } }
        public Dictionary<string, int> DinosRemaining { get { return _DinosRemaining; } }
		public int TotalDinosRemaining
		{
			get
			{
                int total = 0;
				foreach( int value in _DinosRemaining.Values )
				{
					total += value;
				}
				return total;
			}
		}
		/// <summary>
		/// True from Begin until _CurrentGroup moves past the last group, by spawning or through
		/// ForceEndWave.
		/// </summary>
		public bool IsActive { get { return _Started && (_CurrentGroup < _MaxGroups); } }
		public int NumGroups { get { return _MaxGroups; } }
		public DinoGroup CurrentDinoGroup { get { return IsActive ? _DinoGroups[_CurrentGroup] : null; } }
		public string DinoType { get { return IsActive ? CurrentDinoGroup.DinoType : String.Empty; } }
        public bool RequirePrevComplete { get { return _RequirePrevComplete; } }
        public bool RequireDinosDead { get { return _RequireDinosDead; } }
        public bool RequiresTriggeredStart { get { return _RequiresTriggeredStart; } }
        
		public DinoWave( JsonData aData, int aiWaveNum )
		{
            _RequirePrevComplete = true;
            // Defaults to true when the key is absent; require_dinos_dead below also forces it
            // true.
            aData.SafeGet("require_prev_complete", ref _RequirePrevComplete);

            aData.SafeGet("require_dinos_dead", ref _RequireDinosDead);
            aData.SafeGet("require_triggered_start", ref _RequiresTriggeredStart);
			_WaveNum = aiWaveNum;

            if ( _RequireDinosDead )
			{
				_RequirePrevComplete = true;
			}

            // The groups must exist before DetermineAmountOfCoinsToDrop, which walks them to add
            // dino coin values.
            if ( aData.Contains("groups") )
			{
                SetupGroups(aData["groups"]);
			}
			else
			{
			    CreateGroups(aData);				
			}
           

            DetermineAmountOfCoinsToDrop(aData);
            
            aData.SafeGet("card_award", ref _CardAward);

            // Configure boss entrance
            aData.SafeGet("boss_entrance_sound", ref _BossEntranceSound);
            aData.SafeGet("boss_loop_delay", ref _BossLoopDelay);
            aData.SafeGet("boss_fade_out_delay", ref _BossFadeOutDelay);
        }

        /// <summary>
        /// Builds the coin range from the optional coin_to_drop pair, then, unless
        /// add_dino_coin_values is false, adds the coins_dropped of each dino in every group.
        /// Example: coin_to_drop [2,5] and a group of 3 dinos each dropping 4 add 12, so the range
        /// becomes 14 to 17.
        /// </summary>
        private void DetermineAmountOfCoinsToDrop(JsonData aData)
        {
            _NumCoinsToDropMin = 0;
            _NumCoinsToDropMax = 0;

            if (aData.Contains("coin_to_drop"))
            {
                JsonData dropValues = aData["coin_to_drop"];
                Logger.Assert(dropValues.IsArray && dropValues.Count == 2 && dropValues[0].IsInt && dropValues[1].IsInt, "coins_to_drop must be an array of two integers, a min and a max" + dropValues.ToJson());

                int min = (int)dropValues[0];
                int max = (int)dropValues[1];
                Logger.Assert(max >= min && min >= 0, "Invalid min/max values for coins_to_drop range" + dropValues.ToJson());

                _NumCoinsToDropMin = min;
                _NumCoinsToDropMax = max;
            }

			bool shouldAddDino = true;
			// Defaults to true, so dino coin values are added unless the wave turns this off.
			aData.SafeGet("add_dino_coin_values", ref shouldAddDino);
			if( shouldAddDino )
			{
				int totalDinoCoins = 0;

                JsonData dinoData = Config.Instance["entities"]["dinos"];
				JsonData configData = null;
                JsonData dinoState = null;

                foreach ( DinoGroup group in _DinoGroups )
                {
                    foreach (string type in group.GetDinoList())
                    {
                        Logger.Assert(dinoData.SafeGet(type, ref configData), "Couldn't find config for dino of type " + type);
                        Logger.Assert(configData.SafeGet("BelneFen.GameComponents.DinoState", ref dinoState), "Couldn't find DinoState component for dino of type " + group.DinoType);

                        int dinoCoins = 0;
                        dinoState.SafeGet("coins_dropped", ref dinoCoins);
                        // Each config type in a group counts once for every dino of that type in
                        // the group.
                        totalDinoCoins += dinoCoins * group.GetNumDinos(type);
                    }
                }

				// Adding the same total to both ends keeps the width of the configured range.
				_NumCoinsToDropMax += totalDinoCoins;
				_NumCoinsToDropMin += totalDinoCoins;
			}
        }

        /// <summary>
        /// Must run before Update, which indexes the current group. Zeroing the coins here applies
        /// a level rule against coin drops after construction has already computed them.
        /// </summary>
        public void Begin(bool abShouldShowSplosionPopup = true)
        {
            if (!LevelState.Instance.CanDropCoins)
            {
                _NumCoinsToDropMin = 0;
                _NumCoinsToDropMax = 0;
            }
            
            _Started = true;

            // Moves from -1 to the first group, notifies the HUD and opens the gate if needed.
            StartNextGroup(abShouldShowSplosionPopup);

            if( _BossEntranceSound != null )
            {
                StartBossEntranceSequence();
            }
        }

        /// <summary>
        /// Fades music on music_fade_bus after the fade-out delay and plays the entrance cue at
        /// once. At the loop delay it schedules the boss loop and a second fade that differs only
        /// in its last flag.
        /// </summary>
        private void StartBossEntranceSequence()
        {
            MusicMgr.ScheduleDelayedFade(_BossFadeOutDelay, "music_fade_bus", 4.0f, false);
            Interop.PlaySoundCue(_BossEntranceSound);

            MusicMgr.ScheduleDelayedLoop(_BossLoopDelay, "boss_loop");
            MusicMgr.ScheduleDelayedFade(_BossLoopDelay, "music_fade_bus", 4.0f, true);
        }

        /// <summary>
        /// Maps a config address to its dino category. "delay" and "splosion" pass through
        /// unchanged. Otherwise an optional "dinos/" prefix is dropped: "dinos/x" looks up "x"
        /// under entities/dinos and returns the type field of its DinoState component, or "(unknown
        /// dino type)" when that field is missing.
        /// </summary>
        public static string GetDinoCategoryFromConfigAddress(string configAddress)
        {
            if ( configAddress == "delay" || configAddress == "splosion" )
            {
                return configAddress;
            }
            //
            // splosions are considered dinos but have no config data, they are the only type of dinos that do not have a config address,
            // hence the special case
            //
            string type = configAddress.StartsWith("dinos/") ? configAddress.Remove(0, "dinos/".Length) : configAddress;

            JsonData dinos = Config.Instance["entities"]["dinos"];
            Logger.Assert(dinos.Contains(type), "Couldn't find dino for config type(" + type + "): " + configAddress);
            JsonData dino = dinos[type];
            Logger.Assert(dino.Contains("BelneFen.GameComponents.DinoState"), "Couldn't find DinoState component for entity: " + configAddress);

            string baseType = "(unknown dino type)";
            dino["BelneFen.GameComponents.DinoState"].SafeGet("type", ref baseType);
            return baseType;
        }

        private void SetupGroups( JsonData groupData )
        {
			// With null data the assert fires and the wave keeps zero groups.
			Logger.Assert(groupData != null, "Unable to locate spawns data in wave!");
			if( groupData == null )
			{
				return;
			}
			 
			_TotalWaveDuration = 0.0f;
			// The total duration is the sum of every group's duration, delay groups included.
			_MaxGroups = groupData.Count;
			_DinoGroups = new DinoGroup[ _MaxGroups ];
			
			for( int i = 0; i < _MaxGroups; ++i )
			{
				_DinoGroups[ i ] = new DinoGroup( groupData[ i ], this );
				_TotalWaveDuration += _DinoGroups[ i ].TotalDuration;

                List<string> dinoList = _DinoGroups[i].GetDinoList();
                foreach (string entityType in dinoList)
                {
                    // Different config addresses that share a category add into one entry.
                    string baseType = GetDinoCategoryFromConfigAddress(entityType);
                    if (!DinosRemaining.ContainsKey(baseType))
                    {
                        DinosRemaining[baseType] = 0;
                    }
                    DinosRemaining[baseType] += _DinoGroups[i].GetNumDinos(entityType);
                }
			}					
        }

        /// <summary>
        /// Turns the flat wave format into
        /// [["delay",1,time_before_wave],[dino_type,num_in_wave,time_between_dinos]] and passes it
        /// to SetupGroups like a "groups" array. Each of the four keys is asserted to be present.
        /// </summary>
        private void CreateGroups(JsonData waveData)
        {
            float delay = 0;
            int count = 0;
            float interval = 0;
            
            string type = String.Empty;

            Logger.Assert(waveData.SafeGet("time_before_wave", ref delay), "Could not get time_before_wave for wave! " + waveData.ToJson());
            Logger.Assert(waveData.SafeGet("num_in_wave", ref count), "Could not get num_in_wave for wave!" + waveData.ToJson());
            Logger.Assert(waveData.SafeGet("time_between_dinos", ref interval), "Could not get time_between_dinos for wave!" + waveData.ToJson());
            Logger.Assert(waveData.SafeGet("dino_type", ref type), "Could not get dino_type for wave!" + waveData.ToJson());

            JsonData delayGroup = new JsonData();
            delayGroup.Add("delay");
            delayGroup.Add(1);
            delayGroup.Add(delay);
            JsonData dinoGroup = new JsonData();
            dinoGroup.Add(type);
            dinoGroup.Add(count);
            dinoGroup.Add(interval);
            JsonData data = new JsonData();
            data.Add(delayGroup);
            data.Add(dinoGroup);
            SetupGroups(data);
           // The flat format always requires the previous wave to be complete, overriding any
           // require_prev_complete value read earlier.
           _RequirePrevComplete = true;
        }

		/// <summary>
		/// A random bonus from the wave's coin range is added to the dino's own base drop value.
		/// </summary>
		public int GetBonusForLastInWave( int baseDropValue )
		{
			return Utils.RandomInt( _NumCoinsToDropMin, _NumCoinsToDropMax ) + baseDropValue;
		}

        public string GetCardForLastInWave()
        {
            return _CardAward;
        }

        public void Update( float t, float dt )
		{
            // Clamped so the elapsed time never goes past the summed group durations.
            _TimeSinceStartOfWave = Math.Min( TotalWaveDuration, TimeSinceStartOfWave + dt );

		    // Once every group is done, Update only advances the clock.
		    if (_CurrentGroup < _MaxGroups)
		    {
		        _DinoGroups[_CurrentGroup].Update(t, dt);
			}
		}

		public void ForceEndWave()
		{
			// Starts the wave if needed so the group indices are valid. Then it clears every group
			// from the current one onward, subtracts their remaining dinos from DinosRemaining,
			// and moves the index past the end so IsActive turns false. Keys returned by
			// ClearDinos are used directly, so they must already be in DinosRemaining.
			if( !_Started )
			{
				Begin( true );
			}

			for( int i=_CurrentGroup; i<_MaxGroups; ++i )
			{
				Dictionary<string, int> clearRemaining = _DinoGroups[i].ClearDinos();
				foreach( string entityType in clearRemaining.Keys )
				{
                    DinosRemaining[entityType] -= clearRemaining[entityType];
				}
			}
			
			_CurrentGroup = _MaxGroups;
		}

		
		public DinoGroup GetGroup( int aiIndex )
		{
			return _DinoGroups[ aiIndex ];
		}

		/// <summary>
		/// Appends each config address from all groups to the caller's list, skipping ones already
		/// in it, so calls across several waves build a list without repeats.
		/// </summary>
		public void PopulateDinoList( ref List< string > dinoList )
		{
			if( _DinoGroups == null )
			{
				Logger.Warn( "DinoWave::PopulateDinoList has null for _DinoGroups!" );
				return;
			}
			
			foreach ( DinoGroup group in _DinoGroups )
			{
                List<string> dinosFromGroup = group.GetDinoList();
                foreach (string dino in dinosFromGroup)
                {
                    if (!dinoList.Contains(dino))
                    {
                        dinoList.Add(dino);
                    }
                }
			}
		}

        /// <summary>
        /// Orders groups by ascending SpawnTime.
        /// </summary>
        private int StartTimeSort( DinoGroup aFirst, DinoGroup aSecond )
        {
            if( aFirst.SpawnTime == aSecond.SpawnTime )
            {
                return 0;
            }

            return aFirst.SpawnTime < aSecond.SpawnTime ? -1 : 1;
        }

        /// <summary>
        /// Lists each dino type still to spawn once, ordered by that type's latest spawn time.
        /// Walking backward keeps each type at its last occurrence, and Reverse restores
        /// earliest-first order. Example: A at 1, B at 2 and A at 3 give A, B while walking back,
        /// reversed to B, A.
        /// </summary>
        public List< string > GetUnspawnedList()
        {
            List< string > dinoList = new List< string >();
            List<DinoGroup> dinoGroups = new List<DinoGroup>();

            for( int index = _CurrentGroup; index < _MaxGroups; ++index )
            {
                // Delay groups spawn no dinos, so they are left out.
                if( !_DinoGroups[index].IsDelayGroup )
                {
                    dinoGroups.Add( _DinoGroups[index] );
                }
            }

            if( dinoGroups.Count < 1 )
            {
                return dinoList;
            }

            dinoGroups.Sort( new Comparison< DinoGroup >( StartTimeSort ) );

            for( int i = dinoGroups.Count -1 ; i >= 0; --i )
            {
                string dinoType = dinoGroups[ i ].DinoType;
                if( !dinoList.Contains( dinoType ) )
                {
                    dinoList.Add( dinoType );
                }
            }

            dinoList.Reverse();

            return dinoList;
        }


		/// <summary>
		/// Called for each spawn. The gate is told about the first real dino once per wave. When
		/// the current group has finished, the next one starts, and the gate closes if the level
		/// has nothing left to spawn.
		/// </summary>
		public void OnDinoSpawned( bool delayGroup )
		{
			if( !delayGroup )
			{
				if( !_HasSpawnedDino )
				{
					LevelState.Instance.Gate.OnFirstDinoInWaveSpawn();
				}
				_HasSpawnedDino = true;
			}
			
			if( !_DinoGroups[ _CurrentGroup ].IsActive )
			{
                StartNextGroup();
				if( !LevelState.Instance.StillSpawningDinos() )
				{
					LevelState.Instance.Gate.Close();
				}
			}
		}


        /// <summary>
        /// Advances one group and tells the HUD which group just finished; that index is -1 on the
        /// first call from Begin.
        /// </summary>
        private void StartNextGroup( bool abShouldShowSplosionPopup = true )
        {
			++_CurrentGroup;

			Hud.Instance.OnDinoGroupFinished( this, _CurrentGroup - 1 );
			// Looks one group past the new current group, so a tension group's popup, gate rumble,
			// voice-over and splosion preparation start a full group before it spawns.
			int nextGroup = 1 + _CurrentGroup;

            if( nextGroup < _MaxGroups )
            {
				DinoGroup group = _DinoGroups[ nextGroup ];
				if( group != null && group.IsTensionGroup )
				{
                    // Begin can suppress the popup; the rumble, voice-over and preparation still
                    // run.
                    if( abShouldShowSplosionPopup )
					{
						AresInterop.Flow.Panel hud = Hud.Instance;
						var popup = hud.FindAndAssertWidget("splosion_popup");
						popup.SetState("start");
                		popup.SetDisabled( false );
					}
					
					LevelState.Instance.Gate.StartRumbleOpen( );
					GopherVO.Instance.CheckVOEvent( "avatar_splosionVO", false );
					group.PrepareSplosion();
				}
			}

            DinoGate gate = LevelState.Instance.Gate;
            // Delay groups leave the gate as it is; any other group opens it if it is closed.
            if( !gate.IsOpen && !_DinoGroups[ _CurrentGroup ].IsDelayGroup )
            {
                gate.Open();
            }
        }
    }
}
