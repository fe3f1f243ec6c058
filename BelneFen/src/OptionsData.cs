using LitJson;
using AresInterop;

using BelneFen.Platforms;

namespace BelneFen
{
    /// <summary>
    /// Singleton object that holds the logic for Options and their implementation
    /// </summary>
    public class OptionsData
    {
        public static OptionsData s_Instance;

        /// <summary>
        /// Allow singleton patter for data that should always be accessible
        /// </summary>
        public static OptionsData Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    // Lazily created on first access; s_Instance is a public field, so other code
                    // can replace or clear it.
                    s_Instance = new OptionsData();
                }
                return s_Instance;
            }
        }

        /// <summary>
        /// Members representing options that can be set by the player
        /// </summary>
        private bool _MusicAudible = true;
        public bool MusicAudible 
        { 
            get { return _MusicAudible; }
            set
            {
                _MusicAudible = value;
                // Every setter applies the bus levels at once, but nothing is saved until Persist
                // is called.
                ApplyAudioOptions();
            }
        }

        public bool SFXAudible 
        {
            get { return _SFXAudible; }
            set
            {
                _SFXAudible = value;
                ApplyAudioOptions();
            }
        }
        private bool _SFXAudible = true;
        

        public bool VoiceAudible
        {
            get { return _VoiceAudible; }
            set
            {
                _VoiceAudible = value;
                ApplyAudioOptions();
            }
        }
        private bool _VoiceAudible = true;

        private ResolutionInfo _Resolution;
        
        /// <summary>
        /// Set all options back to their default arguments
        /// </summary>
        public void ResetToDefaults()
        {
            // This writes the fields directly, so no bus levels change here; ApplyAudioOptions
            // must be called for defaults to be heard.
            _MusicAudible = true;
            _SFXAudible = true;
            _VoiceAudible = true;
        }
        
        /// <summary>
        /// Read the blob that has been stored in the database into memory for playing
        /// </summary>
        /// <param name="aOptions"></param>
        public void ReadOptionsData(JsonData aOptions)
        {
            // Defaults come first, so a key missing from the stored blob means "on" instead of
            // keeping an earlier value.
            ResetToDefaults();

            // Reading by ref into the fields skips the setters, so loading options does not apply
            // audio by itself.
            aOptions.SafeGet("music_on", ref _MusicAudible);
            aOptions.SafeGet("sfx_on", ref _SFXAudible);
            aOptions.SafeGet("voice_fx_on", ref _VoiceAudible);

            // The resolution is read from the platform, not from the blob, and Persist never
            // writes it.
            _Resolution = AresPlatform.GetResolutionIndex();
        }

        /// <summary>
        /// Persist Options to configs or server
        /// </summary>
        public void Persist()
        {
            JsonData options = new JsonData(JsonType.Object);
            options["music_on"] = _MusicAudible;
            options["sfx_on"] = _SFXAudible;
            options["voice_fx_on"] = _VoiceAudible;

            Logger.Trace("Updated Options:  " + options.ToJson(true));

            ZalravexPlatform.Instance.PersistOptions(options);
        }

        /// <summary>
        /// Set the volume levels used to play audio with the current setting
        /// </summary>
        public void ApplyAudioOptions()
        {
            Interop.SetSoundBusParameter("music_bus", 0, _MusicAudible ? 1.0f : 0.0f);
            Interop.SetSoundBusParameter("voice_bus", 0, _VoiceAudible ? 1.0f : 0.0f);
            Interop.SetSoundBusParameter("default_bus", 0, _SFXAudible ? 1.0f : 0.0f);
            // Cutscene audio stays on while any one category is enabled and is muted only when all
            // three are off.
            Interop.SetSoundBusParameter("cutscene_bus", 0, (_MusicAudible || _VoiceAudible || _SFXAudible) ? 1.0f : 0.0f);
        }
    }
}
