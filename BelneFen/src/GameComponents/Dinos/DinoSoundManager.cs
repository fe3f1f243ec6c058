/*
 * Keeps one SpeciesSoundManager per species name, creating each the first time that name is used,
 * and drives all of them from a single Update. Dino arrivals, removals and approaches are routed
 * to the matching species manager. When a species manager reports a removal, every species manager
 * is asked to try increasing its chatter. Approach events also fire a shared voice-over cue,
 * throttled by a countdown so it plays at most once per approach delay.
 */
using System;
using System.Collections.Generic;
using AresInterop;


namespace BelneFen.GameComponents.Dinos
{
    class DinoSoundManager
    {
        public static DinoSoundManager Instance;

        public float WeightCap
        {
            get { return _WeightCap; }
        }
        private float _WeightCap;

        public float ApproachDelay
        {
            get { return _ApproachTimeDelay; }
        }
        /// <summary>
        /// Seconds left before another approach voice-over may fire; set to the approach delay when
        /// the cue fires and counted down in Update.
        /// </summary>
        private float _CurrentVODelay;

        /// <summary>
        /// Summed afresh on every read across all species managers; it is 0 when no species has
        /// been seen yet.
        /// </summary>
        public float TotalWeight
        {
            get
            {
                float total = 0;
                foreach (SpeciesSoundManager speciesMan in _SpeciesManagers.Values)
                {
                    total += speciesMan.Weight;
                }

                return total;
            }
        }

        private Dictionary<String, SpeciesSoundManager> _SpeciesManagers = new Dictionary<string, SpeciesSoundManager>();
        /// <summary>
        /// The 5.0 default is overwritten by the constructor with the configured value.
        /// </summary>
        private float _ApproachTimeDelay = 5.0f;

        public DinoSoundManager()
        {
            // The dino_sound config section must hold both total_weight_cap and approach_delay.
            _WeightCap = (float) Config.Instance["dino_sound"]["total_weight_cap"];
            _ApproachTimeDelay = (float) Config.Instance["dino_sound"]["approach_delay"];
        }

        public void Update(float t, float dt)
        {
            foreach (SpeciesSoundManager manager in _SpeciesManagers.Values)
            {
                manager.Update(t, dt);
            }

            // The countdown stops once it reaches zero or below, so it can end slightly negative,
            // which still counts as ready.
            if (_CurrentVODelay > 0)
            {
                _CurrentVODelay -= dt;
            }
        }

        public void AddDino(string species)
        {
            GetSpeciesManager(species).AddDino();
        }

        public void RemoveDino(string species)
        {
            // A true result prompts every species manager, including the one that just lost a
            // dino, to try increasing chatter.
            if (GetSpeciesManager(species).RemoveDino())
            {
                foreach (SpeciesSoundManager manager in _SpeciesManagers.Values)
                {
                    manager.TryIncreaseChatter();
                }
            }
        }

        public void ApproachBbq(string species)
        {
            GetSpeciesManager(species).ApproachBbq();
            // With an approach delay of 5, the first approach fires the cue and sets the countdown
            // to 5; approaches during the next 5 seconds of Update time reach only the species
            // manager.
            if (_CurrentVODelay <= 0)
            {
                GopherVO.Instance.CheckVOEvent("avatar_approachTNTVO", false);
                _CurrentVODelay = _ApproachTimeDelay;
            }
        }

        /// <summary>
        /// Any unseen species name gets a new manager here, so RemoveDino or ApproachBbq on an
        /// unseen name also creates one.
        /// </summary>
        public SpeciesSoundManager GetSpeciesManager(string species)
        {
            SpeciesSoundManager output;
            if (!_SpeciesManagers.TryGetValue(species, out output))
            {
                output = new SpeciesSoundManager(species);
                _SpeciesManagers.Add(species, output);
            }

            return output;
        }
    }
}
