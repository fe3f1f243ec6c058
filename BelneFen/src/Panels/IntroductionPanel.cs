/*
 * Shows a popup that introduces a card or other item and pauses the game while it is open. Enter
 * finds the continue button and hides the panel. ShowForCard and ShowForData gather a title, name,
 * description and image material and pass them to ShowForInformation. That method shows the panel,
 * pauses with the IntroPopup flag, fills the widgets and plays the "in" sequence. Pressing
 * continue plays the "out" sequence, and only when its last animation ends is the panel hidden,
 * the game unpaused and the tutorial told the introduction finished.
 */
using LitJson;
using AresInterop;
using AresInterop.Flow;
using BelneFen.Platforms;

namespace BelneFen.Panels
{
    // Standard introduction panel
    // Once it's visible, it will pause the game, and will unpause it when the panel's closed
    public class IntroductionPanel : MenuPanel
    {
        /// <summary>
        /// Countdown in seconds for enabling the continue button. Update only runs it while it is
        /// zero or above, and Enter sets it to -1 so it sits idle.
        /// </summary>
        private float _ButtonTimer = 0.0f;
        private ButtonWidget _ContinueButton = null;

        public IntroductionPanel(string config) : base(config) 
        {
        }
        
        public override void HandleMessage(Message msg)
        {
            base.HandleMessage(msg);
        }
        
        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            base.HandleWidgetPress(name, controllerNum, buttonNum);

            if(name == "introduction_continue")
            {
                ResetAllAnimSequences(true);
                StartAnimSequence("out", false);
                
                Interop.PlaySoundCue("loadout_info_exit");
            }
        }

        public override void OnAnimationEnded(string asAnimName, JsonData aData)
        {
            base.OnAnimationEnded(asAnimName, aData);

            // Only the end message of the last animation in "out" closes the popup, so hiding and
            // unpausing wait for the exit animation to finish.
            if(GetLastAnimInSequence("out").CheckAnimationEndedMsg(asAnimName, aData))
            {
                Hide();
                
                if(Game.Instance != null)
                {
                    Game.Instance.UnpauseGame(Game.PauseFlags.IntroPopup);
                }
                
                Tutorial.CheckTutorialEvent("introduction_finished");
            }
        }
        
        public override void Enter()
        {
            base.Enter();

            _ContinueButton = FindAndAssertWidget("introduction_continue");
            
            _ButtonTimer = -1.0f;

            Hide();
        }
        
        public void ShowForCard(string title, CardInfo info)
        {
            // Cards always use the narrow layout with the smaller preview image.
            ShowForInformation(title, info.Name, info.CardDesc, info.PreviewMaterial, false);
        }
        
        public void ShowForData(string title, JsonData introData)
        {
            bool isWidePanel = false;

            string intro_name = null;
            string intro_desc = null;
            string intro_material = null;

            string cardID = null;
            // A card_template entry gives a default name, description and material from that card.
            // The explicit intro_name, intro_desc and intro_material keys are read after it, so
            // they override those defaults.
            if(introData.SafeGet("card_template", ref cardID))
            {
                var card = CardManager.Instance.GetCardByID(cardID);
                intro_name = card.Name;
                intro_desc = card.CardDesc;
                intro_material = card.PreviewMaterial;
            }

            // When the data has intro_title, it replaces the title passed in.
            introData.SafeGet("intro_title", ref title);
            introData.SafeGet("is_wide_panel", ref isWidePanel);

            introData.SafeGet("intro_name", ref intro_name);
            introData.SafeGet("intro_desc", ref intro_desc);
            
            introData.SafeGet("intro_material", ref intro_material);
                        
                        
            // Each of the three values must come from the card template or from the explicit keys.
            Logger.Assert(intro_name != null && intro_desc != null && intro_material != null,
                "Can't show intro panel for " + title + " without a name, description, and material!");
                
            ShowForInformation(title, intro_name, intro_desc, intro_material, isWidePanel);
        }
        
        public void ShowForInformation(string title, string name, string description, string imageMaterial, bool isWidePanel)
        {
            Show();

            Interop.PlaySoundCue("loadout_info_enter");
            
            if(Game.Instance != null)
            {
                Game.Instance.PauseGame(Game.PauseFlags.IntroPopup);
            }

            ButtonWidget titleW = FindAndAssertWidget("introduction_ui_title");
            titleW.SetText(title);

            ButtonWidget descriptionW = FindAndAssertWidget("introduction_description");
            descriptionW.SetText(description);

            ButtonWidget nameW = FindAndAssertWidget("introduction_name");
            nameW.SetText(name);
            
            ButtonWidget widePreviewImage = FindAndAssertWidget("introduction_image");
            ButtonWidget smallPreviewImage = FindAndAssertWidget("smaller_introduction_image");

            // isWidePanel picks which of the two preview widgets shows the material, and the other
            // is disabled so only one image is visible.
            ButtonWidget activePreviewImage = (isWidePanel ? widePreviewImage : smallPreviewImage);
            ButtonWidget disabledPreviewImage = (isWidePanel ? smallPreviewImage : widePreviewImage);
                            
            activePreviewImage.Disabled = false;
            disabledPreviewImage.Disabled = true;

            // A null material leaves whatever material the active image widget already had.
            if(imageMaterial != null)
            {
                activePreviewImage.SetMaterial(imageMaterial, null);
            }
            
            StartAnimSequence("in", false);
        }
        
        public override void Update(float t, float dt)
        {
            base.Update(t, dt);
            if (_ButtonTimer >= 0)
            {
                _ButtonTimer -= dt;
                // Crossing below zero enables the continue button once and starts its bounce_enter
                // state. After that the timer stays negative and this branch is skipped.
                if (_ButtonTimer < 0)
                {
                    _ContinueButton.Disabled = false;
                    _ContinueButton.SetState("bounce_enter");
                }
            }
        }
    }
}
