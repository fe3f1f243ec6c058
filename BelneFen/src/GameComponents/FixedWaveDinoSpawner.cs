/*
 * Runs a fixed sequence of dino waves read from the "waves" array of the creation data.
 * _CurrentWaveIndex starts at -1, and each StartNextWave call moves it forward. Update runs only
 * while spawners are active and dt is positive; it counts down to the next wave, applies
 * CanNextWaveStart's rules, starts the wave, fires the gate's first-wave hook after a computed
 * delay, and updates every active wave. An index at or past the wave count means every wave has
 * started. The static Load reads the same config to preload the treasure assets and each distinct
 * dino type.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    public class FixedWaveDinoSpawner : AresScriptComponent
    {
        /// <summary>
        /// -1 means no wave has started yet. Values at or past _DinoWaves.Length mean every wave
        /// has started.
        /// </summary>
        int _CurrentWaveIndex = -1;
        /// <summary>
        /// Update lowers this only while waves remain, and StartNextWave resets it to 0. After
        /// that, the next wave waits only on CanNextWaveStart.
        /// </summary>
        float _TimeUntilNextWave = 0.0f;

        DinoWave[] _DinoWaves;

        int _TreasureCoins;
        int _TreasureMegaCoins;
        string _TreasureCard;

        // Time after start of my waves to open the gate
        float _GateStartDelay = 0f;

        public string CurrentDinoType
        {
            get 
            { 
                if (CurrentWave == null)
                {
                    return string.Empty;
                }
                return CurrentWave.DinoType; 
            }
        }

		/// <summary>
		/// Returns null both before the first wave and after the last one.
		/// </summary>
		public DinoWave CurrentWave
		{
			get
			{
				if (_CurrentWaveIndex < 0 || _CurrentWaveIndex >= _DinoWaves.Length)
				{
					return null;
				}
				return _DinoWaves[_CurrentWaveIndex];
			}
		}

        /// <summary>
        /// Clamps to the last index once every wave has started; it is still -1 before the first
        /// wave.
        /// </summary>
        public int LatestActiveWaveNum
        {
            get
            {
                if (_CurrentWaveIndex >= _DinoWaves.Length)
                {
                    return _DinoWaves.Length - 1 ;
                }
                return _CurrentWaveIndex;
            }
        }
        /// <summary>
        /// Expects at least one wave, since it asks for index NumWaves - 1. The result is the last
        /// wave's start time plus its duration.
        /// </summary>
        public float TotalDinoSpawningDuration
        {
            get 
            {
                return GetWave(NumWaves - 1).TotalWaveDuration + WaveStartTime(NumWaves - 1);
            }
        }

        /// <summary>
        /// Sums over every wave, including those not yet started.
        /// </summary>
        public int NumDinosRemaining
        {
            get
            {
                int totalNum = 0;
                foreach (DinoWave wave in _DinoWaves)
                {
                    totalNum += wave.TotalDinosRemaining;
                }

                return totalNum;
            }
        }

        public int NumWaves
        {
            get
            {
                return _DinoWaves.Length;
            }
        }

        /// <summary>
        /// Stays true while waves remain to start or while any started wave is still active.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return _CurrentWaveIndex < _DinoWaves.Length || AreWavesActive() ;
            }
        }
        public bool HasStarted
        {
            get
            {
                return _CurrentWaveIndex >= 0;
            }
        }

        public bool AllDinosSpawned
        {
            get
            {
                return _CurrentWaveIndex >= _DinoWaves.Length;
            }
        }
        
        public int TreasureCoins
        {
            get
            {
                return _TreasureCoins;
            }
        }

        public int TreasureMegaCoins
        {
            get
            {
                return _TreasureMegaCoins;
            }
        }

        public string TreasureCard
        {
            get
            {
                return _TreasureCard;
            }
        }

        #region AresComponent Methods
        public FixedWaveDinoSpawner(Entity e, string data)
            : base(e, data)
        {
            // current wave is -1 until first one starts
            _CurrentWaveIndex = -1;

            // A missing key leaves the default: 0 for counts, null for the card.
            _CreationData.SafeGet("treasure_coins", ref _TreasureCoins);
            _CreationData.SafeGet("treasure_card", ref _TreasureCard);
            _CreationData.SafeGet("treasure_megacoins", ref _TreasureMegaCoins);

            // On a replay, "treasure_megacoins_on_replay" replaces the megacoin count, but only
            // when that key is present.
            if (PlayerProfile.Instance.HasBeatenCurrentLevel())
            {
                _CreationData.SafeGet("treasure_megacoins_on_replay", ref _TreasureMegaCoins);
            }

            // Read the waves
            LitJson.JsonData theWaves = _CreationData["waves"];
            // The "waves" key is required. Each DinoWave gets its own config and its index.
            _DinoWaves = new DinoWave[theWaves.Count];
            for(int curWave = 0; curWave < theWaves.Count; ++curWave)
            {
                _DinoWaves[curWave] = new DinoWave(theWaves[curWave], curWave);
            }
        }

        /// <summary>
        /// Grabs nth wave.
        /// </summary>
        public DinoWave GetWave(int waveNum)
        {
            Logger.Assert(waveNum >= 0 && waveNum < _DinoWaves.Length,
                "Wave number index out of bounds! " + waveNum);

            return _DinoWaves[waveNum];
        }

        /// <summary>
        /// Called on creation from Ares
        /// </summary>
        public override void Init()
        {
            _TimeUntilNextWave = 0.0f;
            // Publishes the wave count to the level state.
            LevelState.Instance.NumDinoWaves = NumWaves;
        }

        /// <summary>
        /// Called every frame from Ares
        /// </summary>
        public override void Update(float t, float dt)
        {
            // Don't update unless we're actually updating
            if (dt <= 0 || !LevelState.Instance.SpawnersActive)
            {
                return;
            }

            if (_DinoWaves != null)
            {
                // Once every wave has started, the countdown and gate timing stop, but active
                // waves still update below.
                if (_CurrentWaveIndex < _DinoWaves.Length)
                {
                    _TimeUntilNextWave -= dt;

                    // Both the timer and the gating rules must agree, and at most one wave starts
                    // per frame.
                    if (_TimeUntilNextWave < 0 && CanNextWaveStart())
                    {
                        StartNextWave(true);
                    }

                    // Counts the gate delay down after a start. The hook fires only when the delay
                    // first drops below zero while the index is 0, so only for the first wave. A
                    // delay of 0 fires on the same frame.
                    if (HasStarted && _GateStartDelay >= 0)
                    {
                        _GateStartDelay -= dt;
                        if (_GateStartDelay < 0 && _CurrentWaveIndex == 0)
                        {
                            LevelState.Instance.Gate.OnFirstWaveStart();
                        }
                    }
                }

                // Every active wave updates, so earlier waves keep running after later ones begin.
                foreach (DinoWave wave in _DinoWaves)
                {
                    if (wave.IsActive)
                    {
                        wave.Update(t, dt);
                    }
                }

                
            }

            Hud.Instance.UpdateProgressMeter();
        }

        public override void HandleMessage(Message msg)
        {

        }
        #endregion // AresComponent Methods

        #region Utilities

        /// <summary>
        /// Past the end this returns true, which lets Update push the index to Length so all dinos
        /// count as spawned. A next wave that requires a triggered start returns false, so only an
        /// outside StartNextWave call can start it. Otherwise the first wave starts at once, and
        /// later waves may wait for the current wave to end or for every dino to be dead.
        /// </summary>
        bool CanNextWaveStart()
        {
            if ((_CurrentWaveIndex + 1) < 0 || (_CurrentWaveIndex + 1) >= _DinoWaves.Length)
            {
                // Don't worry whether next wave can start 
                //now since we've already played through all the waves
                return true;
            }

            // Check if next wave wants to wait for triggered start
            if (_DinoWaves[_CurrentWaveIndex + 1].RequiresTriggeredStart)
            {
                return false;
            }

            if (_CurrentWaveIndex == -1)
            {
                return true;
            }

            // Check if next wave needs current wave to be done
            if (_DinoWaves[_CurrentWaveIndex + 1].RequirePrevComplete && _DinoWaves[_CurrentWaveIndex].IsActive)
            {
                return false;
            }

            if (_DinoWaves[_CurrentWaveIndex + 1].RequireDinosDead && !LevelState.Instance.AllDinosDead(false))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Also runs when no wave is left; then it only moves the index and tells the tutorial.
        /// </summary>
        public void StartNextWave(bool abShouldShowSplosionPopup = true)
        {
            _CurrentWaveIndex++;

            Tutorial.Instance.OnWaveStart(_CurrentWaveIndex);

            // Start the next wave
            if (_CurrentWaveIndex < _DinoWaves.Length)
            {
                Logger.Trace("Starting Next Dino Wave");
                _DinoWaves[_CurrentWaveIndex].Begin(abShouldShowSplosionPopup);
                // The HUD shows a 1-based number, so index 2 of 5 waves shows as wave 3 of 5.
                Hud.Instance.SetWaveInfo(_CurrentWaveIndex + 1, NumWaves);

                // Cache out gate rumble timing
                _GateStartDelay = 0;
                DinoGroup firstGroup = CurrentWave.CurrentDinoGroup;
                if (firstGroup != null)
                {
                    // Example: a first group with 5 s of delay left and a max rumble delay of 2 s
                    // gives a gate delay of 3 s. Negative results clamp to 0.
                    _GateStartDelay = Math.Max(0f, firstGroup.DelayTimeRemaining - LevelState.Instance.Gate.MaxRumbleDelay);
                }
                
            }

            // Grab the wave data if we have not hit the end of the waves
            if (_CurrentWaveIndex + 1 < _DinoWaves.Length)
            {
                // Resets the countdown only when another wave remains.
                _TimeUntilNextWave = 0.0f;
            }
        }

        bool AreWavesActive()
        {
            for (int i = 0; i < _DinoWaves.Length; ++i)
            {
                if (_DinoWaves[i].IsActive)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Combines the remaining counts of all waves by dino type and skips zero entries. For
        /// example, {a:2} and {a:3, b:0} give {a:5}.
        /// </summary>
        public Dictionary<string, int> GetAllPendingDinosToKill()
        {
            Dictionary<string, int> dinosLeft = new Dictionary<string, int>();
            // Get the dinos left to kill in each wave
            for (int waveNum = 0; waveNum < _DinoWaves.Length; ++waveNum)
            {
                foreach (KeyValuePair<string, int> dinoData in _DinoWaves[waveNum].DinosRemaining)
                {
                    if (dinoData.Value == 0)
                    {
                        continue;
                    }

                    // Add to list of dinos left to kill
                    if (dinosLeft.ContainsKey(dinoData.Key))
                    {
                        dinosLeft[dinoData.Key] += dinoData.Value;
                    }
                    else
                    {
                        dinosLeft.Add(dinoData.Key, dinoData.Value);
                    }

                }
            }

            return dinosLeft;
        }
        /// <summary>
        /// Wave 0 starts at 0. A wave that requires the previous one to finish starts at the
        /// previous start plus the previous duration; any other wave shares the previous wave's
        /// start. For example, with durations 10 and 20, where wave 1 requires completion and wave
        /// 2 does not, both wave 1 and wave 2 start at 10. Triggered starts and the all-dinos-dead
        /// rule are not part of this estimate.
        /// </summary>
        public float WaveStartTime(int waveNum)
        {
            if (waveNum <= 0)
            {
                return 0;
            }

            if (GetWave(waveNum).RequirePrevComplete)
            {
                return GetWave(waveNum - 1).TotalWaveDuration + WaveStartTime(waveNum - 1);
            }
            else
            {
                return WaveStartTime(waveNum - 1);
            }
        }

        /// <summary>
        /// Moves the index to Length, so Update starts no more waves and AllDinosSpawned turns
        /// true.
        /// </summary>
        public void StopAllWaves()
        {
            for (int waveNum = 0; waveNum < _DinoWaves.Length; ++waveNum)
            {
                _DinoWaves[waveNum].ForceEndWave();
            }

            _CurrentWaveIndex = _DinoWaves.Length;
        }

        /// <summary>
        /// Ends the waves below aiWave (clamped to the wave count). The index only ever moves
        /// forward: it becomes aiWave without Begin being called on that wave, so the next
        /// StartNextWave goes to aiWave + 1.
        /// </summary>
        public void StopAllWavesBefore(int aiWave)
        {
            for (int waveNum = 0; waveNum < Math.Min(_DinoWaves.Length, aiWave); ++waveNum)
            {
                _DinoWaves[waveNum].ForceEndWave();
            }

            if (_CurrentWaveIndex < aiWave)
            {
                _CurrentWaveIndex = aiWave;
            }
        }

        static void DinoLoaderHelper(string type, ref List<string> loadedAssets, ref List<string> loadedDinos)
        {
            // loadedDinos makes each type load only once, and "delay" entries load nothing.
            if (!loadedDinos.Contains(type) && type != "delay")
            {
                // load the assets for this type
                loadedAssets.AddRange(EntityManager.LoadComponentsFromType(type));
                
                // Preload the packet group of the dino based on it's config directory
                DinoWave.GetDinoCategoryFromConfigAddress(type);

                loadedDinos.Add(type);
            }
        }

		/// <summary>
		/// Parses the raw config on its own. Treasure assets are added only when the megacoin
		/// count, with the same replay override the constructor uses, is positive.
		/// </summary>
		private static string[] Load(string asType, string asData)
		{
			LitJson.JsonData creationData = LitJson.JsonMapper.ToObject(asData);

            List<string> loadedDinos = new List<string>();
            List<string> loadedAssets = new List<string>();

            // preload treasure assets
            int treasureMegacoins = 0;
            creationData.SafeGet("treasure_megacoins", ref treasureMegacoins);
            if (PlayerProfile.Instance.HasBeatenCurrentLevel())
            {
                creationData.SafeGet("treasure_megacoins_on_replay", ref treasureMegacoins);
            }
            if (treasureMegacoins > 0)
            {
                loadedAssets.AddRange(EntityManager.LoadComponentsFromType("level/treasure_for_megacoins"));
                loadedAssets.AddRange(EntityManager.LoadComponentsFromType("level/megacoin"));
            }

            // preload all the waves' dino ents
			LitJson.JsonData theWaves = creationData["waves"];

            // A wave either lists "groups", whose entries start with a type string, or names one
            // "dino_type". Splosion groups expand to the types they contain, each prefixed with
            // "dinos/".
            foreach (LitJson.JsonData wave in theWaves)
            {
                if (wave.Contains("groups"))
                {
                    // wave contains group of dinos
                    foreach (LitJson.JsonData group in wave["groups"])
                    {
                        // Grab the dino type 
                        string dinoType = (string)group[0];

                        if (dinoType == "splosion")
                        {
                            // The group has a splosion wave in it
                            Dictionary<string, int> dinosFromSplosion = DinoGroup.ExtractDinoMapFromGroupConfig(group);
                            foreach (string splosionType in dinosFromSplosion.Keys)
                            {
                                DinoLoaderHelper("dinos/" + splosionType, ref loadedAssets, ref loadedDinos);
                            }
                        }
                        else if (dinoType != "delay")
                        {
                            DinoLoaderHelper(dinoType, ref loadedAssets, ref loadedDinos);
                        }
                    }
                }
                else
                {
                    string dinoType = (string)wave["dino_type"];
                    DinoLoaderHelper(dinoType, ref loadedAssets, ref loadedDinos);                    
                }
            }
			return loadedAssets.ToArray();
		}

        /// <summary>
        /// Appends the dinos of each wave to dinoList. It only logs a warning when the waves were
        /// never read.
        /// </summary>
        public void PopulateDinoList(ref List<string> dinoList)
        {
            if(_DinoWaves == null)
            {
                Logger.Warn("FixedWaveSpawner::PopulateDinoList has null for _DinoWaves!");
                return;
            }

            foreach(DinoWave wave in _DinoWaves)
            {
                wave.PopulateDinoList(ref dinoList);
            }
        }

        #endregion // Utilities
    }
}
