/*
 * Runs the title screen: it shows the logo and the menu, plays the title music and effects, and
 * waits for the platform to log the player in and load save data. UpdateWidgetStatus decides which
 * buttons are enabled, where the menu buttons sit and what loading text shows. It is called from
 * Enter, when the show delay runs out, after the start press, after cheat keys and on a
 * Platform.PlayerStatusChanged message. HandleWidgetPress ignores every press until save data has
 * loaded, and CanExit holds the screen until then and until the proceed sound ends. A challenges
 * press before the tutorial is done opens a warning popup, whose yes and no buttons come back
 * through HandleMessage.
 */
using System;
using System.Linq;
using AresInterop;
using AresInterop.Flow;
using LitJson;
using Microsoft.Xna.Framework;
using BelneFen.Platforms;
using BelneFen.Panels.DinoStore;


namespace BelneFen.Panels
{
    public class TitlePanel : MenuPanel
    {

        /// <summary>
        /// Sound handle of the title music. It is shared by every title panel and by
        /// StartTitleLoop, so the loop keeps playing across screens and is only restarted when it
        /// has stopped.
        /// </summary>
        public static int TitleLoop = 0;
        
        /// <summary>
        /// Handle of the last screen_transition sound started by the start or play_game press;
        /// CanExit waits until it stops playing.
        /// </summary>
        private int _proceedSound = 0;
        
        /// <summary>
        /// True once the player is past the start prompt. Enter seeds it from whether save data has
        /// loaded, the start press sets it, and UpdateWidgetStatus clears it while the user is not
        /// logged in.
        /// </summary>
        private bool _HasStarted = false;
        /// <summary>
        /// Set only while the tutorial warning popup is open, so HandleMessage knows to route the
        /// popup's button messages.
        /// </summary>
        private bool _InTutorialWarning = false;
        
        private ButtonWidget _LoadingTextWidget = null;
        
        /// <summary>
        /// Seconds before the menu replaces the start button, read from button_show_delay. While it
        /// is zero or above, the start button counts as active.
        /// </summary>
        private float _ButtonTimer = 0;

        private bool _SocialButtonsShown = false;
        private ButtonWidget _FacebookButton = null;
        private ButtonWidget _TwitterButton = null;
        private ButtonWidget _OptionsButton = null;
        
        public TitlePanel(string aConfig) : base(aConfig)
        {
            _TitleSFX = -1;

            // When Interop.IsNaclBuild() is true, each "exit" entry in menu_buttons is replaced by
            // "updates" in the panel data itself. Layout and presses then use the updates button
            // in its place.
            if (_PanelData.Contains("menu_buttons") && _PanelData["menu_buttons"].IsArray && Interop.IsNaclBuild())
            {
                JsonData exitDataToBeReplaced = "exit";
                JsonData buttonData = _PanelData["menu_buttons"];
                for (int i = 0; i < buttonData.Count; i++)
                {
                    if (exitDataToBeReplaced.Equals(buttonData[i]))
                    {
                        buttonData[i] = "updates";
                    }
                }
            }
            
            // Without button_show_delay the timer stays 0, so the first Update drops it below zero
            // and refreshes the widgets.
            _PanelData.SafeGet("button_show_delay", ref _ButtonTimer);
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so after construction this holds
        /// -1 until Enter starts title_sfx.
        /// </summary>
        private int _TitleSFX = 0;
        
        public override void Enter()
        {
            base.Enter();
            ChallengeManager.Instance.UpdateDeveloperChallengeStatus();
            
            // For NaCl build, we need to make sure we've retrieved the audio options or
            // we'll never hear any sound when the first title screen loads...
            OptionsData.Instance.ApplyAudioOptions();

            // widgets:
            _LoadingTextWidget = FindWidget("loading_text") as ButtonWidget;
            _FacebookButton = FindAndAssertWidget("facebook");
            _TwitterButton = FindAndAssertWidget("twitter");
            _OptionsButton = FindAndAssertWidget("options");

            // When save data has already loaded, the start prompt is skipped: the logo sequence is
            // reset and replayed, and the bbq or bbq_veggie sequence starts at once.
            _HasStarted = ZalravexPlatform.Instance.HasLoadedSaveData;
            
            ResetAllAnimSequences(true);
            if (_HasStarted)
            {
                GetAnimSequence("show_logo").ResetAllAnims(this , true);
                StartAnimSequence("show_logo", false);
                StartAnimSequence(PlayerProfile.Instance.VeggieModeActive ? "bbq_veggie" : "bbq", false);
            }
            else
            {
                StartAnimSequence("show_logo", false);
            }

            GameState.Instance.LeaveGame();

            // Always respawn the title loop when we hit this screen, since it will stop for other scenarios
            // (done this way so we can still hear the music while the challenge popups are up)
            if (!Interop.IsSoundPlaying(TitleLoop))
            {
                TitleLoop = Interop.PlaySoundCue("title_loop");
            }

            _TitleSFX = Interop.PlaySoundCue("title_sfx");

            Logger.Trace("About to check login.");
                        
            // Player info is requested only when the platform is not ready yet.
            if (!ZalravexPlatform.Instance.IsReady)
            {
                ZalravexPlatform.Instance.PreparePlayerInfo();
            }
            
            UpdateWidgetStatus();
        }

        
        public override bool CanExit()
        {
            // The title screen cannot be left while the proceed sound is still playing or before
            // save data has loaded.
            return base.CanExit() && !Interop.IsSoundPlaying(_proceedSound) && ZalravexPlatform.Instance.HasLoadedSaveData;
        }

        public override void Exit()
        {
            // We always want the sounds to stop when we leave this screen...
            Interop.StopSound(_TitleSFX);
            base.Exit();
        }

        public static void StartTitleLoop()
        {
            if (!Interop.IsSoundPlaying(TitleLoop))
            {
                TitleLoop = Interop.PlaySoundCue("title_loop");
            }
        }

        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            // No menu press does anything until save data is loaded.
            if (!ZalravexPlatform.Instance.HasLoadedSaveData)
            {
                return;
            }
            
            switch (name)
            {
                case "start":
                    // The start press works only once: it plays the transition sound, hides the
                    // logo and refreshes the widgets so the menu can appear.
                    if (false == _HasStarted)
                    {
                        _proceedSound = Interop.PlaySoundCue("screen_transition");
                        GetAnimSequence("show_logo").ResetAllAnims(this , true);
                        StartAnimSequence("hide_logo", false);
                        _HasStarted = true;
                        UpdateWidgetStatus();
                    }
                    break;

                case "play_game":
                    _proceedSound = Interop.PlaySoundCue("screen_transition");
                    // With level select unlocked the player goes to level select; otherwise the
                    // title music stops and the first level starts.
                    if (PlayerProfile.Instance.UnlockedLevelSelect)
                    {
                        FlowManager.GotoScreen("loading_levelselect_from_title");
                    }
                    else
                    {
                        Interop.StopSound(TitleLoop);
                        GameState.Instance.GoToLevelFirstScreen();
                    }
                    break;

                case "options":
                    // Options screen no longer inherits from transition screen - it's a popup...
                    Interop.PlaySoundCue("open_popup");
                    FlowManager.AddPanel("options_panel");
                    break;

                case "facebook":
                    OpenFacebookPage();
                    break;

                case "twitter":
                    OpenTwitterPage();
                    break;

                case "worldselect":
                    Interop.PlaySoundCue("screen_transition");
                    FlowManager.GotoScreen("loading_worldselect");
                    break;

                case "levelselect":
                    Interop.PlaySoundCue("screen_transition");
                    FlowManager.GotoScreen("loading_levelselect");
                    break;

                case "dinostore":
                    Interop.StopSound(TitleLoop);
                    Interop.PlaySoundCue("screen_transition");
                    FlowManager.GotoScreen("loading_dinostore");
                    break;

                case "challenges":
                     if (!PlayerProfile.Instance.IsTutorialComplete)
                     {
                         // If they haven't finished the tutorial, show the tutorial warning
                         string tutorialWarningMessage = (string)_PanelData["tutorial_warning_message"];
                         Interop.PlaySoundCue("open_popup");
                         // _InTutorialWarning is set only if the popup panel exists, so without a
                         // title_popup the press just plays the open sound.
                         var popupPanel = FlowManager.FindPanel("title_popup") as StorePopupPanel;
                         if (popupPanel != null)
                         {
                             _InTutorialWarning = true;
                             popupPanel.Popup(tutorialWarningMessage, true);
                         }
                     }
                     else
                     {
                         Interop.PlaySoundCue("screen_transition");
                         FlowManager.GotoScreen("loading_challenges_screen");
                     }
                    break;
                
                case "inbox":
                    Interop.PlaySoundCue("screen_transition");
                    FlowManager.GotoScreen("inbox_screen");
                    break;

                case "credits":
                    Interop.PlaySoundCue("screen_transition");
                    FlowManager.GotoScreen("credits_screen");
                    break;

                case "exit":
                    Interop.PlaySoundCue("screen_transition");
                    AresPlatform.ExitGame();
                    break;

                case "updates":
                     Interop.PlaySoundCue("screen_transition");
                     OpenUpdatesPage();
                     break;

                default:
                    return;
            }
        }

        private void SetSocialButtonsEnabled(bool abSocialButtonsEnabled)
        {
            _OptionsButton.Disabled = !abSocialButtonsEnabled;
            _FacebookButton.Disabled = !abSocialButtonsEnabled;
            _TwitterButton.Disabled = !abSocialButtonsEnabled;
        }

        private void SetSocialButtonsHitboxEnabled(bool abSocialButtonHitboxesEnabled)
        {
            _OptionsButton.HitBoxEnabled = abSocialButtonHitboxesEnabled;
            _FacebookButton.HitBoxEnabled = abSocialButtonHitboxesEnabled;
            _TwitterButton.HitBoxEnabled = abSocialButtonHitboxesEnabled;
        }

        private void HandleTutorialWidgetPress(string asWidgetName)
        {
            // These strings are the message types of the popup's no and yes buttons. No just ends
            // the warning state, while yes also goes on to the challenges screen.
            if(asWidgetName == "ButtonWidget.popup_widget:no.Pressed")
            {
                _InTutorialWarning = false;
            }

            if (asWidgetName == "ButtonWidget.popup_widget:yes.Pressed")
            {
                 _InTutorialWarning = false;
                Interop.PlaySoundCue("screen_transition");
                FlowManager.GotoScreen("loading_challenges_screen");
            }
        }

        public override void Update(float t, float dt)
        {
            // The delay counts down before base.Update runs. The refresh happens once, on the
            // frame the timer first goes below zero.
            if (_ButtonTimer >= 0)
            {
                _ButtonTimer -= dt;
                if (_ButtonTimer < 0)
                {
                    UpdateWidgetStatus();
                }
            }
            
            base.Update(t, dt);
        }
        
        public void UpdateWidgetStatus()
        {
            // This relies on the UserState enum order: any state before Ready counts as not logged
            // in, so the loading text below shows for each of them.
            bool bUserNotLoggedIn = ZalravexPlatform.Instance.CurrentUserState < ZalravexPlatform.UserState.Ready;
            // Losing the login returns the screen to its not-started state.
            _HasStarted = _HasStarted && !bUserNotLoggedIn;
            
            // The start button stays active until the player has pressed it and the show delay has
            // run out. Every other menu button is disabled while it is active.
            bool bStartButtonActive = !_HasStarted || _ButtonTimer >= 0;
            
            JsonData menuButtons = _PanelData["menu_buttons"];
            
            Microsoft.Xna.Framework.Vector3 initialOffset = Microsoft.Xna.Framework.Vector3.Zero;
            Microsoft.Xna.Framework.Vector3 offsetPerButton = Microsoft.Xna.Framework.Vector3.Zero;
            Microsoft.Xna.Framework.Vector3 badgeOffset = Microsoft.Xna.Framework.Vector3.Zero;
            Json.ReadVector3(_PanelData, "initial_offset", ref initialOffset);
            Json.ReadVector3(_PanelData, "badge_offset", ref badgeOffset);
            Json.ReadVector3(_PanelData, "offset_per_button", ref offsetPerButton);
            
            // Starts at -1, so after the loop it holds the number of enabled menu buttons minus
            // one, which the layout below uses to center them.
            int numActiveButtons = -1;
            int realButtonIndex = 0;
            for (int i = 0; i < menuButtons.Count; i++)
            {
                string buttonName = (string)menuButtons[i];

                // Every name in menu_buttons must have a widget here. A badge widget named with
                // the _badge suffix is optional, except for challenges and dinostore.
                ButtonWidget widget = FindWidget(buttonName) as ButtonWidget;
                ButtonWidget badgeWidget = FindWidget(buttonName + "_badge") as ButtonWidget;
                
                switch (buttonName)
                {
                    case "worldselect":
                    case "levelselect":
                        widget.Disabled = bStartButtonActive || !PlayerProfile.Instance.UnlockedLevelSelect;
                        break;

                    case "challenges":
                        widget.Disabled = bStartButtonActive || !GameConfig.Instance.CHALLENGES_ENABLED;
                       
                        Logger.Assert(badgeWidget != null, "Couldn't find challenges_badge!");
                        // The challenges badge shows only when the button is enabled and there is
                        // at least one unattempted challenge.
                        badgeWidget.Disabled = widget.Disabled || ChallengeManager.Instance.UnattemptedChallengeList.Count <= 0;
                        break;

                    case "dinostore":
                        widget.Disabled = bStartButtonActive || !PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_STORE);
                        
                        Logger.Assert(badgeWidget != null, "Couldn't find dinostore_badge!");
                        // The store badge shows only when the store button is enabled and the
                        // profile reports a new store item.
                        badgeWidget.Disabled = widget.Disabled || !PlayerProfile.Instance.HasNewItemInStore;
                        break;

                    default:
                        widget.Disabled = bStartButtonActive;
                        break;
                }
                
                if (!widget.Disabled)
                {
                    numActiveButtons++;
                }
            }
            
            for (int i = 0; i < menuButtons.Count; i++)
            {
                string buttonName = (string)menuButtons[i];
                
                ButtonWidget widget = FindAndAssertWidget(buttonName);                
                ButtonWidget badgeWidget = FindWidget(buttonName + "_badge") as ButtonWidget;

                if (!widget.Disabled)
                {
                    // Enabled buttons are spaced by offset_per_button around initial_offset. With
                    // three enabled buttons numActiveButtons is 2, so indexes 0, 1 and 2 give
                    // factors -1, 0 and 1 and the middle button sits on initial_offset. Disabled
                    // buttons keep their old position and take no slot.
                    Vector3 pos = initialOffset + (realButtonIndex - numActiveButtons * 0.5f) * offsetPerButton;
                    
                    // A special_offset in the widget's own data shifts just that button, and its
                    // badge moves with it.
                    if (widget.WidgetData.Contains("special_offset"))
                    {
                        Vector3 specialOffset = Vector3.Zero;
                        Json.ReadVector3(widget.WidgetData, "special_offset", ref specialOffset);
                        
                        pos = pos + specialOffset;
                    }
                    
                    widget.SetPosition(pos);
                    if (badgeWidget != null)
                    {
                        // The badge is placed by badge_offset relative to its button, after any
                        // special offset.
                        badgeWidget.SetPosition(pos + badgeOffset);
                    }
                    
                    realButtonIndex++;
                }
            }

            ButtonWidget inboxWidget = FindAndAssertWidget("inbox");
            // The inbox is not part of the menu layout; it follows the same challenges switch as
            // the challenges button.
            inboxWidget.Disabled = bStartButtonActive || !GameConfig.Instance.CHALLENGES_ENABLED;
            
            ButtonWidget badgeInboxWidget = FindAndAssertWidget("inbox_badge");
            badgeInboxWidget.Disabled = inboxWidget.Disabled || !PlayerProfile.Instance.HasNewInboxMessages;

            // The donate widget is optional and, like the menu, stays hidden while the start
            // button is active.
            ButtonWidget donateButtonWidget = FindWidget("donate") as ButtonWidget;
            if (donateButtonWidget != null)
            {
                donateButtonWidget.Disabled = bStartButtonActive;
            }
            
            ButtonWidget startButtonWidget = FindWidget("start") as ButtonWidget;
            if (startButtonWidget != null)
            {
                // The start button only shows while logged in and not yet started.
                startButtonWidget.Disabled = bUserNotLoggedIn || _HasStarted;
            }          
            
            // The options, Facebook and Twitter buttons are turned off and lose their hit boxes
            // while the start button is active.
            SetSocialButtonsEnabled(!bStartButtonActive);
            SetSocialButtonsHitboxEnabled(!bStartButtonActive);
            
            if(_LoadingTextWidget != null)
            {
                // The loading text's state from the previous refresh is used to spot the moment
                // login completes.
                bool wasLoadingDataTextActive = !_LoadingTextWidget.Disabled;

                // The bbq and show_start sequences start only on that change from loading to
                // logged in, so later refreshes do not restart them.
                if (!bUserNotLoggedIn && wasLoadingDataTextActive)
                {
                    StartAnimSequence(PlayerProfile.Instance.VeggieModeActive ? "bbq_veggie" : "bbq", false);
                    StartAnimSequence("show_start", false);
                }

                // The loading text is visible exactly while the user is not logged in.
                _LoadingTextWidget.Disabled = !bUserNotLoggedIn;

                // Update the loading text if we have one defined...
                string textConfigName = null;
                // Each loading state picks a text key from the widget's data. Other states, or a
                // missing key, keep the current text.
                switch(ZalravexPlatform.Instance.CurrentUserState)
                {
                    case ZalravexPlatform.UserState.NotLoggedIn:
                        textConfigName = "login_text";
                        break;
                    case ZalravexPlatform.UserState.LoadingSaveData:
                        textConfigName = "save_data_text";
                        break;
                    case ZalravexPlatform.UserState.ResettingUser:
                        textConfigName = "character_reset_text";
                        break;
                    case ZalravexPlatform.UserState.LoadingChallenge:
                        textConfigName = "fetch_challenge_text";
                        break;
                }

                string msg = null;
                if(textConfigName != null && _LoadingTextWidget.WidgetData.SafeGet(textConfigName, ref msg))
                {
                    _LoadingTextWidget.SetText(msg);
                }
            }
        }

        public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
        {
            // Debug keys act only when cheats are enabled in the game config. All but the space
            // case return true, so the base panel does not see them.
            if (GameConfig.Instance.CHEATS_ENABLED)
            {
                switch (keyCode)
                {
                // DELETE
                    case 46:
                        // Resetting save data needs the platform to be ready, and the widgets are
                        // then refreshed to match the reset profile.
                        if (ZalravexPlatform.Instance.IsReady)
                        {
                            PlayerProfile.Instance.ResetSaveDataToInitialConfiguration();
                            UpdateWidgetStatus();
                        }
                        return true;
                
                    // U (UNLOCK ALL)
                    case 22:
                        // Unlocking needs loaded save data. The widgets are refreshed afterwards,
                        // since level select may now be unlocked.
                        if (ZalravexPlatform.Instance.HasLoadedSaveData)
                        {
                            PlayerProfile.Instance.UnlockAllLevels(GameState.Instance.CurrentWorld, -1);
                            UpdateWidgetStatus();
                        }
                        return true;
                        
                    // N (UNLOCK NEXT)
                    case 78:
                        if (ZalravexPlatform.Instance.HasLoadedSaveData)
                        {
                            PlayerProfile.Instance.UnlockNextLevel();
                            UpdateWidgetStatus();
                        }
                        return true;

                    // SPACE
                    case 31:
                        // Setting the delay to 0 lets the next Update drop it below zero and bring
                        // up the menu at once; the key still goes on to the base panel.
                        _ButtonTimer = 0;
                        break;

                    default:
                        break;
                }
            }
            
            return base.HandleKeyPress(keyCode, ctrl, shift);
        }

        private void OpenFacebookPage()
        {
            string url = "https://www.facebook.com/ExampleStudio";
            // The config key facebook_page overrides the built-in address when present.
            Config.Instance.SafeGet("facebook_page", ref url);
            Utils.OpenWebPage(url);
        }

        private void OpenTwitterPage()
        {
            string url = "https://twitter.com/ExampleStudio";
            // The config key twitter_page overrides the built-in address when present.
            Config.Instance.SafeGet("twitter_page", ref url);
            Utils.OpenWebPage(url);
        }

        private void OpenUpdatesPage()
        {
            string url = "http://www.game.example";
            // The config key updates_page overrides the built-in address. This is the target of
            // the updates button that replaces exit.
            Config.Instance.SafeGet("updates_page", ref url);
            Utils.OpenWebPage(url);
        }

        private void OpenContactPage()
        {
            string url = "http://www.game.example";
            Config.Instance.SafeGet("contact_page", ref url);
            Utils.OpenWebPage(url);
        }

        public override void HandleMessage(Message msg)
        {
            base.HandleMessage(msg);
            
            // While the tutorial warning is open, any ButtonWidget message is checked for the
            // popup's yes or no press.
            if(_InTutorialWarning && msg.MessageType.StartsWith("ButtonWidget"))
            {
                HandleTutorialWidgetPress(msg.MessageType);
            }
            
            switch (msg.MessageType)
            {
                // A player status change from the platform refreshes the widgets.
                case "Platform.PlayerStatusChanged":
                    UpdateWidgetStatus();
                    break;
            }
        }
    }
}
