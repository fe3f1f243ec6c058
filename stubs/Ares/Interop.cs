// Stand-in for the Ares engine's interop calls: sound cues "play" for the length config gives
// them (sounds/<cue>/length, else one second) and keep their state; no audio device. Game-state
// serialization goes to a file through AresPlatform.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;

namespace AresInterop
{
    public static class Interop
    {
        class Sound
        {
            public string Cue;
            public float Played, Length, Volume = 1.0f, FadeLeft = -1;
            public bool Loop, StopAfterFade, Paused;
        }

        static readonly Dictionary<int, Sound> s_Sounds = new Dictionary<int, Sound>();
        static readonly Dictionary<string, float> s_BusParameters = new Dictionary<string, float>();
        static int s_NextSound = 1;
        static string s_SerializationName;
        static Func<JsonData> s_Serialize;
        static Action<JsonData> s_Deserialize;

        static JsonData CueData(string asCue)
        {
            return Config.GetObjectFromPath("sounds/" + asCue.Split(':')[0]);
        }

        public static bool SoundExists(string asCue)
        {
            return asCue != null && CueData(asCue) != null;
        }

        /// <summary>Starts the cue and returns its handle; a cue that config does not describe plays for the default length.</summary>
        public static int PlaySoundCue(string asCue)
        {
            if (asCue == null)
                return -1;
            JsonData data = CueData(asCue);
            Sound sound = new Sound { Cue = asCue, Length = Json.ReadFloat(data, "length", 1.0f) };
            if (data != null)
                data.SafeGet("loop", ref sound.Loop);
            s_Sounds[s_NextSound] = sound;
            Logger.Trace("Sound " + asCue + " playing as " + s_NextSound);
            return s_NextSound++;
        }

        public static bool IsSoundPlaying(int aiHandle) { return s_Sounds.ContainsKey(aiHandle); }

        public static void StopSound(int aiHandle) { s_Sounds.Remove(aiHandle); }

        /// <summary>Stops every sound but the one handle given (-1 keeps none).</summary>
        public static void StopAllSounds(int aiExcept = -1)
        {
            foreach (int handle in s_Sounds.Keys.Where(h => h != aiExcept).ToList())
                s_Sounds.Remove(handle);
        }

        /// <summary>Pauses the sounds playing now (cues started later play on), or resumes every paused one.</summary>
        public static void PauseAllSounds(bool abPaused)
        {
            foreach (Sound sound in s_Sounds.Values)
                sound.Paused = abPaused;
        }

        /// <summary>The cues playing, in the order they started; a paused one is marked so.</summary>
        public static IEnumerable<string> PlayingCues()
        {
            return s_Sounds.OrderBy(p => p.Key).Select(p => p.Value.Cue + (p.Value.Paused ? " (paused)" : ""));
        }

        public static void SetSoundVolume(int aiHandle, float afVolume)
        {
            Sound sound;
            if (s_Sounds.TryGetValue(aiHandle, out sound))
                sound.Volume = afVolume;
        }

        public static void FadeSoundOut(int aiHandle, float afTime, bool abStop)
        {
            Sound sound;
            if (s_Sounds.TryGetValue(aiHandle, out sound))
            {
                sound.FadeLeft = afTime;
                sound.StopAfterFade = abStop;
            }
        }

        public static void FadeSoundIn(int aiHandle, float afTime)
        {
            Sound sound;
            if (s_Sounds.TryGetValue(aiHandle, out sound))
                sound.Volume = 1.0f;
        }

        public static float GetSoundPlaybackTime(int aiHandle)
        {
            Sound sound;
            return s_Sounds.TryGetValue(aiHandle, out sound) ? sound.Played : 0.0f;
        }

        /// <summary>Beats per minute from sounds/<cue>/tempo, 120 by default.</summary>
        public static float GetSoundTempo(int aiHandle)
        {
            Sound sound;
            return s_Sounds.TryGetValue(aiHandle, out sound) ? Json.ReadFloat(CueData(sound.Cue), "tempo", 120.0f) : 0.0f;
        }

        /// <summary>Keeps the value; a change is logged, as a mixer's level would be heard.</summary>
        public static void SetSoundBusParameter(string asBus, int aiIndex, float afValue)
        {
            float old;
            if (!s_BusParameters.TryGetValue(asBus + "/" + aiIndex, out old) || old != afValue)
                Logger.Trace("Sound bus " + asBus + " " + aiIndex + " = " + afValue);
            s_BusParameters[asBus + "/" + aiIndex] = afValue;
        }

        /// <summary>Advances playing sounds but paused ones: each ends after its length unless it loops; fades run out.</summary>
        public static void UpdateSounds(float dt)
        {
            foreach (KeyValuePair<int, Sound> pair in s_Sounds.Where(p => !p.Value.Paused).ToList())
            {
                Sound sound = pair.Value;
                sound.Played += dt;
                if (sound.FadeLeft >= 0)
                {
                    sound.FadeLeft -= dt;
                    if (sound.FadeLeft <= 0)
                    {
                        sound.FadeLeft = -1;
                        sound.Volume = 0;
                        if (sound.StopAfterFade)
                            s_Sounds.Remove(pair.Key);
                    }
                }
                if (!sound.Loop && sound.Played >= sound.Length)
                    s_Sounds.Remove(pair.Key);
            }
        }

        public static void RegisterSerialization(string asName, Func<JsonData> aSerialize, Action<JsonData> aDeserialize)
        {
            s_SerializationName = asName;
            s_Serialize = aSerialize;
            s_Deserialize = aDeserialize;
        }

        /// <summary>Writes the registered game state through the platform's save folder.</summary>
        public static void SerializeGameState()
        {
            if (s_Serialize == null)
                return;
            AresPlatform.WriteFile(s_SerializationName + ".json", s_Serialize().ToJson(true));
            Logger.Log("Game state saved");
        }

        /// <summary>At start, hands a saved game state, where there is one, to the registered reader.</summary>
        public static void DeserializeGameState()
        {
            if (s_Deserialize == null)
                return;
            string saved = AresPlatform.ReadFile(s_SerializationName + ".json");
            if (string.IsNullOrEmpty(saved))
                return;
            s_Deserialize(JsonMapper.ToObject(saved));
            Logger.Log("Game state loaded");
        }

        public static bool IsNaclBuild()
        {
            return (AresPlatform.GetCurrentPlatform() & AresPlatform.PlatformEnum.kNacl) != 0;
        }

        /// <summary>The current resolution is 4:3.</summary>
        public static bool Is4x3()
        {
            ResolutionInfo resolution = AresPlatform.GetResolutionIndex();
            return resolution.Width * 3 == resolution.Height * 4;
        }

        /// <summary>A file of the game's data folder.</summary>
        public static bool CheckFileExists(string asPath)
        {
            return Config.DataFolder != null && File.Exists(Path.Combine(Config.DataFolder, asPath));
        }

        public static void SetPauseComponentUpdates(bool abPaused)
        {
            EntityManager.UpdatesPaused = abPaused;
        }
    }
}
