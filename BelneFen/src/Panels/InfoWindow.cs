/*
 * Controls the HUD's info window, which shows the name, description, image and preview of either a
 * card or a dino. The constructor looks up every widget once. SetCard or SetDino fills the widgets
 * and chooses which image widget is enabled, and Show and Hide play the in and out sequences and
 * toggle the shade. Preview sound data is kept from the last SetCard or SetDino; PlayPreviewSounds
 * starts those cues, and StopPreviewSounds, also called by Hide, stops every handle it started.
 */
using System.Collections.Generic;
using System.Linq;
using AresInterop;
using AresInterop.Flow;

namespace BelneFen.Panels
{
    public class InfoWindow
    {
        #region Data Members
        Hud _Parent;

        private ButtonWidget _Name;
        private ButtonWidget _Desc;
        private ButtonWidget _Preview;
        private CardWidget _CardImage;
        private ButtonWidget _DinoImage;
        private ButtonWidget _Shade;

        private bool _Visible;
        /// <summary>
        /// Sound cue data from the last card or dino shown: null, a single string, or a JSON array
        /// of strings.
        /// </summary>
        private LitJson.JsonData _PreviewSoundData;
        #endregion

        #region Properties

        public bool Visible
        {
            get { return _Visible; }
            set { _Visible = value; }
        }

        /// <summary>
        /// Handles of preview sounds started since the last stop; StopPreviewSounds stops them all
        /// and empties the list.
        /// </summary>
        private List<int> _PlayingPreviewSounds = new List<int>();

        /// <summary>
        /// All widgets are found by name on the parent HUD, which asserts that they exist.
        /// </summary>
        public InfoWindow(Hud aParent)
        {
            _Parent = aParent;

            _Name = _Parent.FindAndAssertWidget("info_name");
            _Desc = _Parent.FindAndAssertWidget("info_description");
            _Preview = _Parent.FindAndAssertWidget("info_art");
            _CardImage = _Parent.FindAndAssertWidget("info_card") as CardWidget;
            _DinoImage = _Parent.FindAndAssertWidget("info_dino");
            _Shade = _Parent.FindAndAssertWidget("info_shade");
        }

        #endregion

        #region Commands

        public void Show()
        {
            // A second Show while visible only logs a warning, so the in sequence and enter sound
            // do not repeat.
            if (_Visible)
            {
                Logger.Warn("Attempting to show Dino Info while window is already up. Ignoring...");
                return;
            }

            _Parent.StartAnimSequence("info_in");
            _Visible = true;
            _Shade.Disabled = false;

            Interop.PlaySoundCue("loadout_info_enter");

        }

        /// <summary>
        /// Has no visibility guard, so it plays the out sequence and exit sound even when already
        /// hidden. It also stops any preview sounds still playing.
        /// </summary>
        public void Hide()
        {
            _Parent.StartAnimSequence("info_out");
            _Visible = false;
            _Shade.Disabled = true;

            Interop.PlaySoundCue("loadout_info_exit");

            StopPreviewSounds();
        }

        /// <summary>
        /// Each call adds new handles without stopping earlier ones, so repeated calls can overlap
        /// until StopPreviewSounds runs.
        /// </summary>
        public void PlayPreviewSounds()
        {
            var sounds = GetPreviewSounds();

            for (int i = 0; i < sounds.Length; i++)
            {
                _PlayingPreviewSounds.Add(Interop.PlaySoundCue(sounds[i]));
            }
        }

        public void StopPreviewSounds()
        {
            foreach (var playing in _PlayingPreviewSounds)
            {
                Interop.StopSound(playing);
            }
            _PlayingPreviewSounds.Clear();
        }

        /// <summary>
        /// Normalizes the stored preview data to an array of cue names.
        /// </summary>
        public string[] GetPreviewSounds()
        {
            // With no data, it returns an empty array, so PlayPreviewSounds plays nothing.
            if (_PreviewSoundData == null) return new string[0];

            // A single string becomes a one-element array.
            if (_PreviewSoundData.IsString)
            {
                return new string[] { (string)_PreviewSoundData };
            }

            // Otherwise the data is read as an array, and each element is cast to a string.
            string[] toreturn = new string[_PreviewSoundData.Count];

            for (int i = 0; i < _PreviewSoundData.Count; i++)
            {
                toreturn[i] = (string)_PreviewSoundData[i];
            }

            return toreturn;
        }

        /// <summary>
        /// Shows the card image and hides the dino image before filling the text.
        /// </summary>
        public void SetCard(CardInfo card)
        {
            _CardImage.Disabled = false;
            _DinoImage.Disabled = true;

            _Name.SetText(card.Name);
            _Desc.SetText(card.CardDesc);

            // With no preview material, the preview widget keeps whatever material it last had.
            if (card.PreviewMaterial != null)
            {
                _Preview.SetMaterial(card.PreviewMaterial, string.Empty);
            }

            // The card material is drawn on the shared card mesh from CardManager. The card's
            // preview sound data then replaces the previous data, even when it is null.
            _CardImage.SetMaterial(card.MaterialName, CardManager.Instance.CardMeshName);

            // Used for playing back custom sounds
            _PreviewSoundData = card.PreviewSoundData;
            
            
        }

        /// <summary>
        /// Shows the dino image and hides the card image, then fills the widgets from the dino_info
        /// config entry for that dino type.
        /// </summary>
        public void SetDino(string dinoType)
        {
            _CardImage.Disabled = true;
            _DinoImage.Disabled = false;

            LitJson.JsonData toRead = Config.Instance["dino_info"][dinoType];
            Logger.Assert(toRead != null, "Could not find data for dino " + dinoType + " in dino_info.txt");

            // Returns early when the entry is missing, leaving the previous name, description,
            // materials and sound data in place.
            if (toRead == null)
                return;

            // Missing keys fall back to the placeholder strings Name and Description, and to empty
            // material names.
            _Name.SetText(AresInterop.Json.ReadString(toRead, "name", "Name"));
            _Desc.SetText(AresInterop.Json.ReadString(toRead, "desc", "Description"));
            _DinoImage.SetMaterial(AresInterop.Json.ReadString(toRead, "image", string.Empty));
            _Preview.SetMaterial(AresInterop.Json.ReadString(toRead, "preview", string.Empty));

            // Clears the sound data when the dino has no preview_sounds, so sounds from an earlier
            // card or dino are not replayed.
            _PreviewSoundData = (toRead.Contains("preview_sounds")) ? toRead["preview_sounds"] : null;
        }
        #endregion

    }
}
