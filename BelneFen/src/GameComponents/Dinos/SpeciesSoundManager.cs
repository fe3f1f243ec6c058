/*
 * Controls one species' dino sounds from the dino_sound config: spawn cues rolled by the time
 * since the last one, looping chatter whose tier rises and falls with the number of live dinos, an
 * excited barbecue-approach mode, and death cues. The owner calls AddDino, RemoveDino, ApproachBbq
 * and Update. Tier rises are limited by a shared weight budget read from DinoSoundManager, and
 * Weight reports this species' share of it. The active tier indexes whichever tier table matches
 * the excited flag. The list of playing sound handles is capped by the live dino count and pruned
 * on each Update.
 */
using System.Collections.Generic;
using AresInterop;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents.Dinos
{
    class SpeciesSoundManager
    {
        private string _Species;

        /// <summary>
        /// _Count is the number of dinos alive now and also caps concurrent sounds in PlayCue.
        /// _CountAddedTotal only grows and is used to detect the species' first dino.
        /// </summary>
        private int _Count;
        private int _CountAddedTotal;

        private string _SpawnCue = "";
        private string _ChatterCue = "";
        private string _BbqApproachCue = "";
        private string _DeathCue = "";

        private SpawnTier[] _SpawnTiers;
        private ChatterTier[] _ChatterTiers;
        private ChatterTier[] _BbqApproachTiers;

        /// <summary>
        /// Starts high so that the first dino's spawn roll uses the highest tier whose MinimumTime
        /// it has passed.
        /// </summary>
        private float _SpawnTimer = 100.0f;
        private float _ChatterTimer;             
        private float _BbqApproachTimer;

        /// <summary>
        /// -1 means no chatter. Any other value is an index into the table returned by
        /// ChatterTierSet, so it must be rebuilt whenever _Excited changes.
        /// </summary>
        private int _CurrentChatterTier = -1;
        private bool _Excited;

        private List<int> _PlayingSounds = new List<int>();

        /// <summary>
        /// This species' contribution to the shared chatter weight; it is 0 while the species has
        /// no tier.
        /// </summary>
        public float Weight 
        {
            get
            {
                if (_CurrentChatterTier == -1)
                {
                    return 0.0f;
                }

                return CurrentChatterTier().Weight;
            }
        }

        public SpeciesSoundManager(string species)
        {
            _Species = species;
            JsonData dinoNode = Config.Instance["dino_sound"][species];

            dinoNode.SafeGet("spawn_cue", ref _SpawnCue);
            dinoNode.SafeGet("chatter_cue", ref _ChatterCue);
            dinoNode.SafeGet("bbq_approach_cue", ref _BbqApproachCue);
            dinoNode.SafeGet("death_cue", ref _DeathCue);

            // Each spawn tier is a two-element array of minimum seconds since the last spawn cue
            // and a probability. If spawn_tiers is missing, the array is empty and spawn cues
            // never play.
            JsonData spawnTiersNode = null;
            dinoNode.SafeGet("spawn_tiers", ref spawnTiersNode);

            if (spawnTiersNode != null)
            {
                Logger.Assert(spawnTiersNode.IsArray, "bad spawn tier data for species " + species);
                _SpawnTiers = new SpawnTier[spawnTiersNode.Count];
                for (int i = 0; i < spawnTiersNode.Count; ++i)
                {
                    Logger.Assert(spawnTiersNode[i].IsArray && spawnTiersNode[i].Count == 2, "bad spawn tier data for species " + species);
                    SpawnTier newTier = new SpawnTier();
                    _SpawnTiers[i] = newTier;

                    newTier.MinimumTime = (float)(spawnTiersNode[i][0]);
                    newTier.Probability = (float)(spawnTiersNode[i][1]);
                }
            }
            else
            {
                _SpawnTiers = new SpawnTier[0];
            }

            ReadChatterData(dinoNode, "chatter_tiers", out _ChatterTiers);
            ReadChatterData(dinoNode, "bbq_approach_tiers", out _BbqApproachTiers);
        }

        /// <summary>
        /// Each tier holds dinos_required, weight and chatter_interval. The interval is either
        /// [min, max] seconds or a single number used as both bounds. A missing tag gives an empty
        /// table, so that mode never chatters.
        /// </summary>
        private void ReadChatterData(JsonData data, string tag, out ChatterTier[] tiers)
        {
            JsonData chatterTiersNode = null;
            data.SafeGet(tag, ref chatterTiersNode);

            if (chatterTiersNode != null)
            {
                Logger.Assert(chatterTiersNode.IsArray, "bad chatter tier data for species " + _Species + " with tag " + tag);
                tiers = new ChatterTier[chatterTiersNode.Count];
                for (int i = 0; i < chatterTiersNode.Count; ++i)
                {
                    ChatterTier newTier = new ChatterTier();
                    tiers[i] = newTier;

                    newTier.DinosRequired = (int)(chatterTiersNode[i]["dinos_required"]);
                    newTier.Weight = (float)(chatterTiersNode[i]["weight"]);

                    if (chatterTiersNode[i]["chatter_interval"].IsArray)
                    {
                        newTier.ChatterIntervalMin = (float)(chatterTiersNode[i]["chatter_interval"][0]);
                        newTier.ChatterIntervalMax = (float)(chatterTiersNode[i]["chatter_interval"][1]);
                    }
                    else
                    {
                        newTier.ChatterIntervalMin = (float)(chatterTiersNode[i]["chatter_interval"]);
                        newTier.ChatterIntervalMax = newTier.ChatterIntervalMin;
                    }
                }
            }
            else
            {
                tiers = new ChatterTier[0];
            }
        }

        public void Update(float t, float dt)
        {
            // Counts the seconds since the last spawn cue; AddDino reads it and resets it.
            _SpawnTimer += dt;

            if (_CurrentChatterTier >= 0)
            {
                // When the countdown runs out, the cue for the current mode plays and a fresh
                // interval is drawn from the current tier.
                _ChatterTimer -= dt;
                if (_ChatterTimer <= 0.0f)
                {
                    if (_Excited)
                    {
                        PlayCue(_BbqApproachCue);
                    }
                    else
                    {
                        PlayCue(_ChatterCue);
                    }
                    ResetChatterTimer(true);
                }
            }

            // Excitement lasts only while ApproachBbq keeps refreshing its 0.25-second timer. Once
            // the timer lapses, the tier is rebuilt from the calm table.
            if (_Excited)
            {
                _BbqApproachTimer -= dt;
                if (_BbqApproachTimer <= 0.0f)
                {
                    _BbqApproachTimer = 0.0f;
                    SetExcited(false);
                }
            }

            // Walks backwards so that RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = _PlayingSounds.Count - 1; i >= 0; --i )
            {
                int cue = _PlayingSounds[i];

                if (!Interop.IsSoundPlaying(cue))
                {
                    _PlayingSounds.RemoveAt(i);
                }
            }
        }

        public bool AddDino()
        {
            // Fires the species intro voice line only for the first dino this manager ever adds,
            // and only if the profile has not yet seen the species.
            if (_CountAddedTotal == 0 && !PlayerProfile.Instance.HasSeenDino(_Species))
            {
                GopherVO.Instance.CheckVOEvent("avatar_dinoIntroVO_" + _Species, false);
            }

            ++_Count;
            ++_CountAddedTotal;

            // Uses the probability of the last tier whose MinimumTime has been reached. The break
            // expects tiers in ascending time order. For example, with tiers [[0, 0.1], [5, 0.5]],
            // a timer of 7 gives 0.5 and a timer of 3 gives 0.1.
            float spawnRollProb = 0.0f;
            for (int i = 0; i < _SpawnTiers.Length; ++i)
            {
                if (_SpawnTimer < _SpawnTiers[i].MinimumTime)
                {
                    break;
                }

                spawnRollProb = _SpawnTiers[i].Probability;
            }

            // A successful roll restarts the timer, which drops the next roll back to the lower
            // tiers.
            if (spawnRollProb > 0 && Utils.RandomFloat(0f, 1f) <= spawnRollProb)
            {
                PlayCue(_SpawnCue);
                _SpawnTimer = 0.0f;
            }

            // Returns true when the added dino raised the chatter tier by one step.
            return TryIncreaseChatter();
        }

        /// <summary>
        /// Without force, a new interval replaces the remaining time only when it is shorter.
        /// Climbing a tier can therefore speed chatter up but never delays the next line.
        /// </summary>
        public void ResetChatterTimer(bool force)
        {
            Logger.Assert(_CurrentChatterTier >= 0, "Bad call to ResetChatterTimer");
            float candidateTimer = Utils.RandomFloat(CurrentChatterTier().ChatterIntervalMin, CurrentChatterTier().ChatterIntervalMax);
            if (force || candidateTimer < _ChatterTimer)
            {
                _ChatterTimer = candidateTimer;
            }
        }

        public bool RemoveDino()
        {
            --_Count;

            // When the last dino leaves, its sounds are stopped, but its death cue still
            // plays.
            if (_Count == 0)
            {
                foreach (int cue in _PlayingSounds)
                {
                    Interop.StopSound(cue);
                }
                _PlayingSounds.Clear();

                // The departing dino still counts toward the limit for its own death cue.
                ++_Count;
                PlayCue(_DeathCue);
                --_Count;
            }
            else
            {
                PlayCue(_DeathCue);
            }

            // Drops at most one tier per call, and only when the current tier needs more dinos
            // than remain. A true result tells the caller that the tier went down.
            if (_CurrentChatterTier == -1)
            {
                return false;
            }

            if (CurrentChatterTier().DinosRequired <= _Count)
            {
                return false;
            }

            --_CurrentChatterTier;
            return true;
        }

        /// <summary>
        /// Climbs one tier when enough dinos are alive and the shared budget allows it. The budget
        /// swaps this species' current weight for the next tier's: a total of 3, own weight 1 and
        /// next weight 2 give 4, which passes a cap of 4. The first step from -1 skips the cap, so
        /// a silent species can always start chatter once it has enough dinos.
        /// </summary>
        public bool TryIncreaseChatter()
        {
            if (_CurrentChatterTier == ChatterTierSet().Length - 1)
            {
                return false;
            }

            ChatterTier nextTier = ChatterTierSet()[_CurrentChatterTier + 1];
            if (nextTier.DinosRequired > _Count)
            {
                return false;
            }

            float sumWeight = DinoSoundManager.Instance.TotalWeight + nextTier.Weight - Weight;
            if (_CurrentChatterTier != -1 && sumWeight > DinoSoundManager.Instance.WeightCap)
            {
                return false;
            }

            ++_CurrentChatterTier;
            ResetChatterTimer(_CurrentChatterTier == 0);
            return true;
        }

        /// <summary>
        /// Does nothing when dino sound is disabled or the cue is empty; empty is the default for
        /// any cue missing from config. Sounds are capped at one per live dino. At the cap,
        /// interrupt stops the oldest handle and the cue plays anyway; without interrupt the cue is
        /// dropped.
        /// </summary>
        public void PlayCue(string cue, bool interrupt)
        {
            if (!GameConfig.Instance.DINO_SOUND_ENABLED)
            {
                return;
            }

            if (cue != "")
            {
                bool success = true;
                if (_PlayingSounds.Count >= _Count)
                {
                    if (interrupt && _PlayingSounds.Count > 0)
                    {
                        Interop.StopSound(_PlayingSounds[0]);
                    }
                    else
                    {
                        success = false;
                    }
                }

                if (success)
                {
                    _PlayingSounds.Add(Interop.PlaySoundCue(cue));
                }
            }
        }

        public void PlayCue(string cue)
        {
            PlayCue(cue, false);
        }

        private ChatterTier[] ChatterTierSet()
        {
            if (_Excited)
            {
                return _BbqApproachTiers;
            }
            else
            {
                return _ChatterTiers;
            }
        }

        private ChatterTier CurrentChatterTier()
        {
            Logger.Assert(_CurrentChatterTier >= 0, "Bad call to CurrentChatterTier");
            return ChatterTierSet()[_CurrentChatterTier];
        }

        public void ApproachBbq()
        {
            _BbqApproachTimer = 0.25f;

            if (!_Excited)
            {
                SetExcited(true);
            }
        }

        /// <summary>
        /// Switching tables invalidates the old index, so the tier restarts at -1 and climbs as far
        /// as the dino count and budget allow. Entering excitement with a tier plays the approach
        /// cue at once, interrupting if needed, and forces a new chatter interval.
        /// </summary>
        private void SetExcited(bool e)
        {
            _Excited = e;
            _CurrentChatterTier = -1;
            while (TryIncreaseChatter()) { }

            if (e && _CurrentChatterTier >= 0)
            {
                PlayCue(_BbqApproachCue, true);
                ResetChatterTimer(true);
            }
        }

        private class SpawnTier
        {
            public float MinimumTime;
            public float Probability;
        }
        private class ChatterTier
        {
            public int DinosRequired;
            public float Weight;
            public float ChatterIntervalMin;
            public float ChatterIntervalMax;
        }
    }
}
