/*
 * Pause menu panel: entering it pauses the game and all sounds and shows the level name, and
 * leaving it unpauses the game. Resume and Escape go back and resume sounds. Restart and quit take
 * two steps: the button stores the action in _QueuedAction and opens a shared confirmation popup,
 * and the popup's yes message later carries out the stored action after banking the coins
 * collected.
 */
using AresInterop;
using AresInterop.Flow;

namespace BelneFen.Panels
{
    public class PausePanel : AresInterop.Flow.MenuPanel
    {
        string _QuitPopUpText;
        string _RetryPopUpText;

        /// <summary>
        /// Set by the restart or quit button and read when the popup's yes arrives. It is not
        /// cleared afterwards.
        /// </summary>
        string _QueuedAction;

        public PausePanel(string aConfig) : base(aConfig)
        {
            // Both confirmation texts start as a generic question that the panel data can
            // override.
            _QuitPopUpText = "Are you sure?";
            _RetryPopUpText = "Are you sure?";

            _PanelData.SafeGet("quit_pop_up_confirmation_text", ref _QuitPopUpText);
            _PanelData.SafeGet("retry_pop_up_confirmation_text", ref _RetryPopUpText);
        }

        public override void Enter()
        {
            base.Enter();

            // The PauseMenu flag set here is released in Exit.
            Game.Instance.PauseGame(Game.PauseFlags.PauseMenu);
            SetFocusSharing(true);
            ResetAllAnimSequences(true);
            StartAnimSequence("show", false);

            Interop.PauseAllSounds(true);
            Interop.PlaySoundCue("open_popup");

            ButtonWidget lText = FindWidget("level_name") as ButtonWidget;

            AresInterop.Logger.Assert(lText != null, "Pause panel must have a widget named level_name!");

            if (lText != null)
            {
                // The format string gets the level's display name as {0}; for example, with the
                // default text and the name "Level 3" the label reads "Level 3 Paused".
                string sDatafileText = "{0} Paused";
                _PanelData.SafeGet("pause_text", ref sDatafileText);

                lText.SetText(string.Format(sDatafileText, GameState.Instance.LevelDisplayName));
            }
        }

        public override void Exit()
        {
            // Guarded so Exit leaves the game alone when Game.Instance is null. Sound is resumed
            // by Close or Escape, not here.
            if (Game.Instance != null)
            {
                Game.Instance.UnpauseGame(Game.PauseFlags.PauseMenu);
            }

            base.Exit();
        }

        public override void HandleMessage(AresInterop.Message msg)
        {
            base.HandleMessage(msg);

            // A yes from the confirmation popup runs the action stored by HandleWidgetPress. An
            // unset or unknown action matches no case.
            if (msg.MessageType == "ButtonWidget.popup_widget:yes.Pressed")
            {
                switch (_QueuedAction)
                {
                    // quitting game
                    case "quit":
                    {
                        // Coins gathered this level are added to the profile and saved before
                        // leaving, so they are kept after quitting.
                        PlayerProfile.Instance.UpdateAndCollectGainedCoins(GameComponents.PlayerStateLevel.Instance.CoinsCollected);
                        PlayerProfile.Instance.Persist();
                        
                        GameState.Instance.LeaveGame();

                        // Players who have unlocked level select return there; everyone else
                        // returns to the title screen.
                        if (PlayerProfile.Instance.UnlockedLevelSelect)
                        {
                            FlowManager.GotoScreen("loading_levelselect");
                        }
                        else
                        {
                            FlowManager.GotoScreen("title_screen");
                        }

                        Interop.StopAllSounds(-1);
                        Interop.PlaySoundCue("screen_transition");
                        break;
                    }
                    // retry/restart the level
                    case "restart":
                    {
                        // Restarting banks and saves coins the same way quitting does.
                        PlayerProfile.Instance.UpdateAndCollectGainedCoins(GameComponents.PlayerStateLevel.Instance.CoinsCollected);
                        PlayerProfile.Instance.Persist();

                        Interop.StopAllSounds(-1);
                        Interop.PlaySoundCue("screen_transition");

                        // NOTE: need to start level music before we go to the retry screen
                        //  because of async level loading.
                        GameComponents.MusicMgr.ReplayLevelMusic();
                        FlowManager.GotoScreen("retry_level_screen");
                        break;
                    }
                }
            }
            // No only plays the close sound, and _QueuedAction stays set.
            if (msg.MessageType == "ButtonWidget.popup_widget:no.Pressed")
            {
                Interop.PlaySoundCue("close_popup");
            }
        }

        /// <summary>
        /// Returns to the previous screen and resumes the sounds paused in Enter. Escape does the
        /// same inline.
        /// </summary>
        public void Close()
        {
            GotoPrevScreen();
            Interop.PlaySoundCue("close_popup");
            Interop.PauseAllSounds(false);
        }

        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            switch (name)
            {
                case "resume":
                {
                    Close();
                    break;
                }
                case "restart":
                {
                    // Stores the action and asks for confirmation through the shared popup panel.
                    // The yes reply is handled in HandleMessage.
                    _QueuedAction = name;

                    Interop.PlaySoundCue("open_popup");

                    Panels.DinoStore.StorePopupPanel pnlQueryPopUp = FlowManager.FindPanel("pause_confirmation_popup_panel") as Panels.DinoStore.StorePopupPanel;
                    pnlQueryPopUp.Popup(_RetryPopUpText, true);
                    break;
                }
                case "options":
                {
                    Interop.PlaySoundCue("open_popup");

                    // Options open as a panel added on top of the pause menu.
                    FlowManager.AddPanel("options_panel");
                    break;
                }
                case "quit":
                {
                    _QueuedAction = name;

                    Interop.PlaySoundCue("open_popup");

                    Panels.DinoStore.StorePopupPanel pnlQueryPopUp = FlowManager.FindPanel("pause_confirmation_popup_panel") as Panels.DinoStore.StorePopupPanel;
                    pnlQueryPopUp.Popup(_QuitPopUpText, true);
                    break;
                }
                default:
                {
                    base.HandleWidgetPress(name, controllerNum, buttonNum);
                    break;
                }
            }
        }

        public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
        {
            switch (keyCode)
            {
                // esc - close us
                case 1: // escape
                {
                    // After Escape is handled here, the key still goes to the base handler, and
                    // its result is returned.
                    GotoPrevScreen();
                    Interop.PlaySoundCue("close_popup");
                    Interop.PauseAllSounds(false);
                    break;
                }
            }

            return base.HandleKeyPress(keyCode, ctrl, shift);
        }
    }
}
