/*
 * Static music controller that plays one looping cue at a time, tracked by its sound handle. It
 * turns playback time and tempo into a beat count so loop changes can land on bar boundaries.
 * Update must be called every frame, because it drives the bus fades, the beat-scheduled
 * transition and the time-delayed loop. Level music is picked from the current world and a counter
 * that moves to the next of three tracks on each level exit, unless a replay was requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AresInterop;

namespace BelneFen.GameComponents
{
    public class MusicMgr
    {
        /// <summary>
        /// One volume ramp on a named sound bus, running between 0.01 and 1.0, which may begin
        /// after a delay.
        /// </summary>
        public class BusFade
        {
            private string _busName;
            private float _duration;
            private bool _isFadeIn;
            private float _delay;
            private float _currentLevel;

            public BusFade(string busName, float duration, bool isFadeIn, float delay)
            {
                _busName = busName;
                _duration = duration;
                _isFadeIn = isFadeIn;
                _delay = delay;
                if (isFadeIn)
                {
                    // A fade-in starts at the 0.01 floor, because the ramp multiplies the level
                    // and could never rise from 0.
                    _currentLevel = 0.01f;
                }
                else
                {
                    _currentLevel = 1.0f;
                }
            }

            public void Update(float dt)
            {
                _delay -= dt;

				// During the delay nothing is written to the bus. Once the delay runs out it is
				// pinned to exactly 0, which IsDone relies on, and that same frame already applies
				// a step.
				if (_delay <= 0.0f)
				{
					_delay = 0.0f;
				}
				else
				{
					return;
				}

                float sign;

                if (_isFadeIn)
                {
                    sign = 1.0f;
                }
                else
                {
                    sign = -1.0f;
                }

                float deltaTimePercent = dt / _duration;

                // Each step multiplies the level by 100 to the power ±dt/duration, so a full
                // duration moves it 100-fold, from 0.01 to 1.0 or back. For example, with duration
                // 2 and dt 0.5 the factor is about 3.16, so a fade-in runs 0.01, 0.032, 0.1, 0.32,
                // 1.0. A duration of 0 gives an infinite exponent, so the level jumps straight to
                // its end value.
                float volMultiplier = (float)Math.Exp(sign * deltaTimePercent * Math.Log(100.0f));

                _currentLevel *= volMultiplier;

                if (_currentLevel >= 1.0f)
                {
                    _currentLevel = 1.0f;
                }
                else if (_currentLevel <= 0.01f)
                {
                    _currentLevel = 0.01f;
                }

                // The clamped level is written to parameter 0 of the bus on every active frame.
                Interop.SetSoundBusParameter(_busName, 0, _currentLevel);
            }

            public bool IsDone()
            {
                // A fade counts as done only after its delay is spent and the level sits at the
                // clamp it was heading for.
                return (_delay == 0.0f) && ((_isFadeIn && _currentLevel >= 1.0f) || (!_isFadeIn && _currentLevel <= 0.01f));
            }

            public void Reset()
            {
                // Sets the bus to full level whatever the fade's direction, so abandoned fades
                // leave the bus audible.
                Interop.SetSoundBusParameter(_busName, 0, 1.0f);
            }
        }

        /// <summary>
        /// Handle of the current loop, or -1 before any loop has been played.
        /// </summary>
        protected static int loop = -1;
        public static string currentLoop
        {
            get
            {
                // Reports an empty name once the tracked handle is no longer playing, so a loop
                // that has ended reports nothing.
                if (!Interop.IsSoundPlaying(loop))
                {
                    return "";
                }
                return _currentLoop;
            }
        }
        public static int currentLoopId
        {
            get
            {
                if (!Interop.IsSoundPlaying(loop))
                {
                    return -1;
                }
                return loop;
            }
        }
        protected static string _currentLoop;
        protected static float _beatsPerSecond = 2;
        /// <summary>
        /// Bar length in beats used to align scheduled transitions; PlayLoop resets it to 8 or the
        /// configured value.
        /// </summary>
        protected static int _introLoopBeats = 8;

        /// <summary>
        /// An empty name means no transition is pending.
        /// </summary>
        protected static string _transitionLoopName = "";
        protected static float _transitionBeat = 0.0f;

        protected static string _delayedLoopName = "";
        /// <summary>
        /// Seconds left before the delayed loop starts; this is only checked while a delayed loop
        /// name is set.
        /// </summary>
        protected static float _delayedLoopDelay = -1.0f;

        /// <summary>
        /// Selects one of the three level tracks and cycles through 0, 1 and 2.
        /// </summary>
        protected static int _levelCounter = 0;
        protected static bool _replayLevelMusic = false;

        protected static List<BusFade> _FadeList = new List<BusFade>();

        public static void Update(float dt)
        {
            foreach (BusFade f in _FadeList)
            {
                f.Update(dt);
            }

            // Finished fades are removed only after the loop above ends, so the list is not
            // changed while it is being walked.
            _FadeList.RemoveAll(item => item.IsDone());

            // The switch fires on the first Update whose beat passes the target, so its timing can
            // be up to one frame late.
            if (_transitionLoopName != "" && GetCurrentBeat() > _transitionBeat)
            {
                PlayLoop(_transitionLoopName);
                CancelScheduledTransition();
            }

            if (_delayedLoopName != "")
            {
                _delayedLoopDelay -= dt;
                if (_delayedLoopDelay < 0.0f)
                {
                    PlayLoop(_delayedLoopName);
                    CancelDelayedLoop();
                }
            }
        }

        public static void FadeOutMusic()
        {
            Interop.FadeSoundOut(loop, 0.5f, false);
        }

        public static void FadeInMusic()
        {
            Interop.FadeSoundIn(loop, 0.5f);
        }

        public static void PlayLoop(string loopName)
        {
            Interop.StopSound(loop);
            loop = Interop.PlaySoundCue(loopName);
            _currentLoop = loopName;
            // A tempo of 0 or less is only logged; the value is still used for the beat rate
            // below.
            float bpm = Interop.GetSoundTempo(loop);
            if (bpm <= 0.0f)
            {
                Logger.Warn("Sound tempo for file " + loopName + " is 0 or less.");
            }
            _introLoopBeats = 8;
            // Config must hold a sounds entry for every loop name played; intro_loop_beats
            // overrides the default bar length of 8.
            if (Config.Instance["sounds"][loopName].Contains("intro_loop_beats"))
            {
                _introLoopBeats = (int) Config.Instance["sounds"][loopName]["intro_loop_beats"];
            }
            // For example, 120 bpm gives 2 beats per second.
            _beatsPerSecond = bpm / 60.0f;
        }

        public static void StopLoop()
        {
            Interop.StopSound(loop);
        }

        public static string GetLevelLoopName()
        {
            // world_2 maps to desert, world_3 maps to ice, and every other world maps to jungle.
            string loopName = "jungle";
            if (GameState.Instance.CurrentWorld == "world_2")
            {
                loopName = "desert";
            }
            else if (GameState.Instance.CurrentWorld == "world_3")
            {
                loopName = "ice";
            }

            // A counter of 0 gives "jungle_loop", 1 gives "jungle_loop_two" and 2 or more gives
            // "jungle_loop_three".
            if (_levelCounter == 0)
            {
                return loopName + "_loop";
            }
            else if (_levelCounter == 1)
            {
                return loopName + "_loop_two";
            }
            else
            {
                return loopName + "_loop_three";
            }
        }

        public static void PlayLevelIntroMusic()
        {
            // For example, "desert_loop_two_intro".
            PlayLoop(GetLevelLoopName() + "_intro");
        }

        
        public static void ReplayLevelMusic()
        {
            // The flag is consumed at the next ExitLevel, so the counter stays put and the same
            // track plays again.
            _replayLevelMusic = true;
        }
        
        public static void StartLevel()
        {
            // The level loop takes over at the next bar boundary of whatever loop is playing,
            // normally the intro.
            ScheduleTransition(GetLevelLoopName());
        }

        public static void ExitLevel()
        {
            // Without a replay request the counter advances and wraps from 2 back to 0.
            if (!_replayLevelMusic)
            {
                _levelCounter += 1;
                if (_levelCounter >= 3)
                {
                    _levelCounter = 0;
                }
            }
            _replayLevelMusic = false;
            CancelScheduledTransition();
            ResetFades();
            CancelDelayedLoop();
        }

        public static void ScheduleTransition(string loopName)
        {
            _transitionLoopName = loopName;
            float currentBeat = GetCurrentBeat();
            // This finds the next bar boundary strictly after the current beat. With 8-beat bars,
            // beat 5.3 gives 8, beat 8.0 gives 16 and beat 0 gives 8, so the switch never lands on
            // the current beat.
            int nextBeat = (int) ((currentBeat + _introLoopBeats) / _introLoopBeats);
            _transitionBeat = (float) _introLoopBeats * (float) nextBeat;
        }

        public static void CancelScheduledTransition()
        {
            _transitionLoopName = "";
        }

        public static float GetCurrentBeat()
        {
            // Playback seconds of the tracked handle times beats per second; for example, 3.5 s at
            // 2 beats per second is beat 7.
            return Interop.GetSoundPlaybackTime(loop) * _beatsPerSecond;
        }

        public static void ResetFades()
        {
            foreach (BusFade f in _FadeList)
            {
                f.Reset();
            }

            _FadeList.Clear();
        }

        public static void FadeOutBus(string busName, float duration)
        {
            // Starts at once with no delay.
            _FadeList.Add(new BusFade(busName, duration, false, 0.0f));
        }

        public static void ScheduleDelayedFade(float delay, string busName, float duration, bool isFadeIn)
        {
            _FadeList.Add(new BusFade(busName, duration, isFadeIn, delay));
        }

        public static void ScheduleDelayedLoop(float delay, string loopName)
        {
            // Only one delayed loop can be pending; a new call replaces the name and the delay.
            _delayedLoopName = loopName;
            _delayedLoopDelay = delay;
        }

        public static void CancelDelayedLoop()
        {
            _delayedLoopName = "";
        }
    }
}
