/*
 * Shows a full-screen intro for a collected or looked-up card, or for an outfit described in the
 * store config, and reports back when it is dismissed. Enter loads the title strings and hides the
 * panel. ShowForCard, ShowForOutfit and SetupWithCardCollectables fill the shared ShowWithInfo
 * layout and start the "in" sequence, whose end plays the preview sounds. Pressing
 * card_intro_continue fades those sounds and plays "out"; the end of "out" hides the panel and
 * queues card_intros_finished. An optional delay, counted down in Update, keeps the continue
 * button disabled at first.
 */
using System.Collections.Generic;
using AresInterop;
using AresInterop.Flow;
using Microsoft.Xna.Framework;

namespace BelneFen.Panels
{
    public class UnlockCardPanel : MenuPanel
    {
        private string _NewCardText = "New Card!";
        private string _OldCardText = "Card Info";
        private string _OutfitText = "OUTFIT!";

        /// <summary>
        /// Seconds left before the continue button appears; a negative value means no countdown is
        /// running.
        /// </summary>
        private float _ButtonTimer;
        private ButtonWidget _ContinueButton;

        /// <summary>
        /// Both flags feed card_intros_finished; _IsShowingOutfit also chooses which title widget
        /// is shown.
        /// </summary>
        private bool _IsShowingNewCard;
        private bool _IsShowingOutfit;

        private LitJson.JsonData _PreviewAudio;
        /// <summary>
        /// Handles of sounds started by PlayPreviewAudio, kept so they can be faded out on
        /// dismissal or when new preview audio starts.
        /// </summary>
        private List<int> _PlayedAudio = new List<int>();

        public UnlockCardPanel(string config)
            : base(config)
        {}

        public override void HandleMessage(Message msg)
        {
 	        base.HandleMessage(msg);
        }

        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            base.HandleWidgetPress(name, controllerNum, buttonNum);

            if (name == "card_intro_continue")
            {
                // Stops whatever sequence is running so "out" starts at once, even in the middle
                // of "in".
                ResetAllAnimSequences(true);
                StartAnimSequence("out");

                foreach (int audioId in _PlayedAudio)
                {
                    Interop.FadeSoundOut(audioId, 0.1f, true);
                }
                _PlayedAudio.Clear();

                Interop.PlaySoundCue("loadout_info_exit");
            }
        }

        public override void OnAnimationEnded(string asAnimName, LitJson.JsonData aData)
        {
            base.OnAnimationEnded(asAnimName, aData);

            // End of "out": the panel hides itself and tells listeners whether this was an unlock;
            // was_unlock is true for a new card or for any outfit.
            if (GetLastAnimInSequence("out").CheckAnimationEndedMsg(asAnimName, aData))
            {
                Hide();

				LitJson.JsonData data = new LitJson.JsonData();
				data["was_unlock"] = _IsShowingNewCard || _IsShowingOutfit;
				data["is_outfit_unlock"] = _IsShowingOutfit;
				Switchboard.QueueMessage(new Message("card_intros_finished", data));
            }
			
			// Preview sounds wait until the "in" sequence has finished.
			if(GetLastAnimInSequence("in").CheckAnimationEndedMsg(asAnimName, aData))
			{
				PlayPreviewAudio(_PreviewAudio);
			}
        }

        public override void Enter()
        {
            base.Enter();

            _PanelData.SafeGet("new_card_text", ref _NewCardText);
            _PanelData.SafeGet("old_card_text", ref _OldCardText);
            _PanelData.SafeGet("outfit_text", ref _OutfitText);

            _ContinueButton = FindAndAssertWidget("card_intro_continue");

            // -1 turns the countdown off until SetupWithCardCollectables loads a delay.
            _ButtonTimer = -1f;

            Hide();
        }

        public void SetupWithCardCollectables()
        {
            var collectables = EntityManager.GetAllComponents<GameComponents.CardCollectableComponent>();
            Logger.Assert(collectables != null && collectables.Length > 0, "Bringing up UnlockCardPanel without having a card to collect!");

            // Only the first collectable component is shown, and always as a new card.
            ShowForCard(collectables[0].CardType, true);

            // From here Update enables the button once the delay runs out.
            _PanelData.SafeGet("show_button_delay", ref _ButtonTimer);
            _ContinueButton.Disabled = true;
        }

        public void ShowForCard(CardInfo info, bool isNewCard = false)
        {
            Show();

            _IsShowingNewCard = isNewCard;
            _IsShowingOutfit = false;
            _PreviewAudio = info.PreviewSoundData;

            string cardMat = info.MaterialName;
            // When intros should not show the card's own material, the card image is hidden and
            // the preview material moves to the centered slot.
            if (!info.ShouldShowCardMaterialForIntros)
            {
                cardMat = null;
            }

            ShowWithInfo(info.Name, info.CardDesc, info.PreviewMaterial, cardMat, null, isNewCard ? _NewCardText : _OldCardText, isNewCard);
		}
		
		public void ShowForOutfit(string outfitName)
		{
			// look up the store info
			_IsShowingOutfit = true;
			// The flag is set before ShowWithInfo because it reads the flag to pick the outfit
			// title; name, desc and material come from store.info under the outfit name.
			LitJson.JsonData data = null;
			Config.Instance["store"]["info"].SafeGet(outfitName, ref data);
			Logger.Assert(data != null, "Couldn't find info for " + outfitName);
			
			string desc = null;
			string name = null;
			string cardMat = null;
			
			data.SafeGet("desc", ref desc);
			data.SafeGet("name", ref name);
			data.SafeGet("material", ref cardMat);
			
			Logger.Assert(desc != null, "Couldn't find desc stuff for " + outfitName);
			Logger.Assert(name != null, "Couldn't find name stuff for " + outfitName);
			Logger.Assert(cardMat != null, "Couldn't find mat stuff for " + outfitName);
			
			_PreviewAudio = null;
			// preview_sounds may be one cue name or an array, as PlayPreviewAudio accepts.
			data.SafeGet("preview_sounds", ref _PreviewAudio);
			
			ShowWithInfo(name, desc, null, null, cardMat, _OutfitText, true);
		}
		
		public void ShowWithInfo(string asName, string asDesc, string asPrevMat, string asCardMat, string asOutfitMat, string asTitleName, bool abIsFancy)
		{
			Show();
			// abIsFancy swaps the burst decoration for the plain card shade.
			SetNodeVisibility("Burst", abIsFancy);
			SetNodeVisibility("Plane001", abIsFancy);
			SetNodeVisibility("card_shade", !abIsFancy);
			
			Interop.PlaySoundCue("loadout_info_enter");

            // Both titles get the same text; the outfit flag decides which one is disabled.
            ButtonWidget title = FindAndAssertWidget("ui_title");
            title.Disabled = _IsShowingOutfit;
			title.SetText(asTitleName);

            ButtonWidget outfitTitle = FindAndAssertWidget("ui_title_outfit");
            outfitTitle.Disabled = !_IsShowingOutfit;
            outfitTitle.SetText(asTitleName);
			
			ButtonWidget description = FindAndAssertWidget("card_description");
			description.SetText(asDesc);
			
			ButtonWidget cardName = FindAndAssertWidget("card_name");
			cardName.SetText(asName);
		
			ButtonWidget cardImage = FindAndAssertWidget("card_image");
			cardImage.Disabled = asCardMat == null;
			if(asCardMat != null)
			{
				cardImage.SetMaterial(asCardMat);
				
				Vector4 color = Vector4.One;
				if (Json.ReadVector4(_PanelData, "bright_card_color", ref color))
				{
					cardImage.SetModColor(color);
				}
			}
			
			ButtonWidget extraImage = FindAndAssertWidget("extra_image");
			ButtonWidget extraCenteredImage = FindAndAssertWidget("centered_extra_image");
			// The preview image goes beside the card image when both are shown, centered when
			// there is no card image, and both slots are hidden when there is no preview.
			if(asPrevMat != null)
			{
				if(asCardMat != null)
				{
					extraImage.SetMaterial(asPrevMat);
					extraImage.Disabled = false;
					
					extraCenteredImage.Disabled = true;
				}
				else
				{
					extraCenteredImage.SetMaterial(asPrevMat);
					extraCenteredImage.Disabled = false;
					
					extraImage.Disabled = true;
				}
			}
			else
			{
				extraImage.Disabled = true;
				extraCenteredImage.Disabled = true;
			}

			ButtonWidget outfitsImage = FindAndAssertWidget("outfit_image");
			outfitsImage.Disabled = asOutfitMat == null;
			if(asOutfitMat != null)
			{
				outfitsImage.SetMaterial(asOutfitMat);

				Vector4 color = Vector4.One;
				if (Json.ReadVector4(_PanelData, "bright_card_color", ref color))
				{
					outfitsImage.SetModColor(color);
				}
			}

			StartAnimSequence("in");
        }
		
		/// <summary>
		/// Earlier sounds are faded out over 0.1 first, so previews never stack; a value that is
		/// neither a string nor an array asserts.
		/// </summary>
		private void PlayPreviewAudio(LitJson.JsonData aPreviewAudio)
		{
			// stop any audio that we have
			foreach(int audioId in _PlayedAudio)
			{
				Interop.FadeSoundOut(audioId, 0.1f, true);
			}
			_PlayedAudio.Clear();
			
			// play any new audio
			if(aPreviewAudio == null)
				return;
			
			if(aPreviewAudio.IsString)
			{
				_PlayedAudio.Add(Interop.PlaySoundCue((string)aPreviewAudio));
			}
			else if(aPreviewAudio.IsArray)
			{
				for(int audioIndex = 0; audioIndex < aPreviewAudio.Count; ++audioIndex)
				{
					_PlayedAudio.Add(Interop.PlaySoundCue((string)aPreviewAudio[audioIndex]));
				}
			}
			else 
				Logger.Assert(false, "Invalid format for preview audio! " + LitJson.JsonData.WriteJson(aPreviewAudio, true));
		}
		
		public override void  Update(float t, float dt)
		{
			base.Update (t, dt);
			
			// Example: a delay of 1.5 with dt 0.5 reads 1.0, 0.5 and 0.0, then -0.5 on the fourth
			// frame, which enables the button and plays bounce_enter once.
			if (_ButtonTimer >= 0f)
			{
				_ButtonTimer -= dt;

				if (_ButtonTimer < 0f)
				{
					_ContinueButton.Disabled = false;
					_ContinueButton.SetState("bounce_enter");
				}
			}
		}
	}
}
