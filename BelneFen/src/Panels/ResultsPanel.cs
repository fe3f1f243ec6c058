/*
 * End-of-level results screen that shows the steak rating, the coin counter and the buttons for
 * the win, lose or challenge case. Enter does all the bookkeeping at once: it picks which buttons
 * to show, works out steaks from untriggered mines, records progress, coins and challenge data,
 * then starts the intro. A small state machine follows. Intro waits for the enter animation to
 * end, Steaks drops one grillable per timer tick, and Done starts the balloons and fireworks.
 * Buttons accept input only after the "show_buttons" sequence ends, and HandleWidgetPress sends
 * each press to another screen or to challenge creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AresInterop;
using BelneFen.GameComponents;
using BelneFen.Panels.Challenges;
using AresInterop.Flow;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen.Panels
{
    public class ResultsPanel : MenuPanel
    {
        /// <summary>
        /// Sound id passed to StopAllSounds on a button press, so that sound keeps playing; being
        /// static, it is shared by every panel instance.
        /// </summary>
        public static int MusicToBePreserved = -1;

        /// <summary>
        /// Mask tested against the current platform value in RequestCreateChallenge; a platform
        /// with any of these bits set goes to the challenge friends screen.
        /// </summary>
        private const int ChallengeFriendsPlatforms = 0x10201;

        public enum AnimState
        {
            Intro,
            Steaks,
            Done,
        }
        /// <summary>
        /// Enter calls StartIntro, which moves this to Intro whatever its starting value.
        /// </summary>
        public AnimState _eScreenAnim = AnimState.Steaks;
        private int _iSteaks = 0;
        /// <summary>
        /// Number of the last grillable dropped; Update increments it before use, so from the 0 set
        /// in Enter the first drop is Grillable_1.
        /// </summary>
        private int _iCurrentSteakAnim = -1;
        private float _fSteakTimer = 0;
        /// <summary>
        /// Seconds between drops, from "steak_wait_time".
        /// </summary>
        private float _fSteakWaitTime = 0.5f;
        private ButtonWidget _MoneyCounterWidget = null;
        private ButtonWidget _NextLevelSunburstWidget = null;
        private ButtonWidget _GopherWidget;
        /// <summary>
        /// StartBalloons fills {0} with the balloon index 1 or 2; the default gives attach names
        /// "1" and "2".
        /// </summary>
        private string _sBalloonAttachName = "{0}";

        /// <summary>
        /// Sound ids from PlaySoundCue, kept so StartExit can stop them.
        /// </summary>
        private List<int> _loops = new List<int>();
        /// <summary>
        /// Buttons shown at once but made clickable only in FinishShowButtons.
        /// </summary>
        private List<ButtonWidget> _ButtonWidgetsToEnable = new List<ButtonWidget>();

        public ResultsPanel(string aConfig)
            : base(aConfig)
        {
            Logger.Trace("Creating results panel.");
            _PanelData.SafeGet("steak_wait_time", ref _fSteakWaitTime);
            _PanelData.SafeGet("balloon_attach_node_format", ref _sBalloonAttachName);
        }

        public override void Enter()
        {
            base.Enter();

            JsonData allButtons = _PanelData["all_buttons"];
            string winLoseKey = (Game.Instance.IsWin ? "win_buttons" : "lose_buttons");
            if (GameState.Instance.IsChallenge)
            {
                // A lost challenge, for example, reads "challenge_lose_buttons".
                winLoseKey = "challenge_" + winLoseKey;
            }
            JsonData buttonsToEnable = _PanelData[winLoseKey];
            for (int i = 0; i < allButtons.Count; i++)
            {
                ButtonWidget button = FindAndAssertWidget( (string) allButtons[i] );
                // A button listed in the chosen key is shown with its hit box off until
                // FinishShowButtons; every other button in all_buttons is disabled.
                bool shouldEnable = ((System.Collections.IList)buttonsToEnable).Contains(allButtons[i]);
                if (shouldEnable)
                {
                    button.Disabled = false;
                    button.HitBoxEnabled = false;
                    _ButtonWidgetsToEnable.Add(button);
                }
                else
                {
                    button.Disabled = true;
                }
            }

            _NextLevelSunburstWidget = FindAndAssertWidget("next_level_rays");
            _NextLevelSunburstWidget.Disabled = true;

                            // Hide the challenge buttons if challenges are off or in the very first level
            if( !GameConfig.Instance.CHALLENGES_ENABLED ||
                ( GameState.Instance.CurrentLevel == "level_1"
                    && GameState.Instance.CurrentWorld == "world_1"
                    && !GameState.Instance.IsChallenge ) )
            {
                FindAndAssertWidget("build_info").Disabled = true;
                FindAndAssertWidget("create_challenge").Disabled = true;
            }

            if (!PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_STORE))
            {
                FindAndAssertWidget("store").Disabled = true;
            }

            if (!PlayerProfile.Instance.HasDoneEvent(PlayerEvents.CAN_GET_COINS_FROM_DINOS))
            {
                FindAndAssertWidget("money_counter").Disabled = true;
            }

            // Grillables exist only on a win; on a loss _iSteaks is 0, so Update never looks them
            // up.
            if (Game.Instance.IsWin)
                CreateGrillables( PlayerProfile.Instance.VeggieModeActive );

            // The steak count must be set first: numSteaks, the gopher pose, the data point, the
            // VO event and level progress all read _iSteaks.
            CalculateResultsValues();
            EncodeChallengeResults();
            _GopherWidget = FindAndAssertWidget("gopher_widget");
            // let the gopher hold the steaks
            if (_iSteaks > 0)
            {
                // For example, 2 steaks reads "gopher_pose_2_material".
                _GopherWidget.SetMaterial( (string)_PanelData["gopher_pose_" + _iSteaks + "_material"],
                                                       (string)_PanelData["gopher_mesh"] );
            }

            // The second value is the challenge name during a challenge, or otherwise a tag such
            // as "3_steak".
            WebManager.LogDataPoint( Game.Instance.IsWin ? "Level Complete" : "Level Failed",
                                     GameState.Instance.IsChallenge ? GameState.Instance.CurrentChallenge :
                                     _iSteaks + "_steak",
                                     GameState.GetCurrentLevelID(),
                                     Game.Instance.ElapsedGameTimeDeciSeconds,
                                     PlayerStateLevel.Instance.CoinsCollected);

            // Runs before the counter text is read from FossilCoins below.
            PlayerProfile.Instance.UpdateAndCollectGainedCoins(PlayerStateLevel.Instance.CoinsCollected);

            if (!GameState.Instance.IsChallenge)
            {
                bool hasPersistedProfile = false;
                if (Game.Instance.IsWin)
                {
                    JsonData unlocks = null;
                    if (Game.Instance.LevelConfig.SafeGet("unlocked_items", ref unlocks))
                    {
                        for (int i = 0; i < unlocks.Count; i++)
                        {
                            PlayerProfile.Instance.ObtainStoreItem((string)unlocks[i]);
                        }
                    }

                    hasPersistedProfile = PlayerProfile.Instance.UpdateLevelProgress(GameState.Instance.CurrentWorld,
                                                           GameState.Instance.CurrentLevel,
                                                           _iSteaks);
                }
                // Persist runs unless UpdateLevelProgress returned true, so on a loss it always
                // runs.
                if (!hasPersistedProfile)
                    PlayerProfile.Instance.Persist();
            }
            else
            {
                // Challenges skip unlocks and level progress; only the attempt and its outcome are
                // recorded.
                ChallengeManager.Instance.AttemptedChallenge(GameState.Instance.CurrentChallenge, Game.Instance.IsWin);
            }

            // Animations and the steak counters are reset before StartIntro, so entering the panel
            // again replays the steaks from the first one.
            ResetAllAnimSequences(true);
            _iCurrentSteakAnim = 0;
            _fSteakTimer = 0;

            StartIntro();

            _MoneyCounterWidget = FindAndAssertWidget("money_counter");
            _MoneyCounterWidget.SetText(PlayerProfile.Instance.FossilCoins.ToString());

            ButtonWidget completeWidget = FindWidget("complete") as ButtonWidget;
            Logger.Assert( completeWidget != null, "Loadout must have a widget named complete!");
            if (completeWidget != null)
            {
                // Fallback when the panel data lacks the key; {0} becomes the level display name,
                // and the result is upper-cased.
                string endText = "{0} ENDED";
                if (Game.Instance.IsWin)
                {
                    _PanelData.SafeGet("complete_text", ref endText);
                }
                else
                {
                    _PanelData.SafeGet("lose_text", ref endText);
                }

                completeWidget.SetText(string.Format(endText, GameState.Instance.LevelDisplayName).ToUpper());
            }

            if (HasAnimSequence("show_buttons"))
            {
                StartAnimSequence("show_buttons");
            }
            else
            {
                // Without a "show_buttons" sequence, the buttons become clickable at once.
                FinishShowButtons();
            }
        }

        public override void OnAnimationEnded(string asAnimName, LitJson.JsonData aData)
        {
            base.OnAnimationEnded( asAnimName, aData );

            string enterAnim = Game.Instance.IsWin ? "enter" : "enter_lose";
            // Only the end of the enter sequence's last animation moves Intro on; the state check
            // keeps a later match from restarting the steaks.
            if (_eScreenAnim == AnimState.Intro
                && HasAnimSequence(enterAnim)
                && GetLastAnimInSequence(enterAnim).CheckAnimationEndedMsg(asAnimName, aData))
            {
                StartSteaks();
            }

            if (HasAnimSequence("show_buttons")
                && GetLastAnimInSequence("show_buttons").CheckAnimationEndedMsg(asAnimName, aData)) 
            {
                // Also triggered by the end of the show_buttons sequence, as the other path for
                // enabling buttons.
                FinishShowButtons();
            }
        }

        public override void StartExit()
        {
            base.StartExit();

            // Stop all sounds created by this panel if on an exit animation, that way,
            // the screen isn't confused as to what music should be playing
            foreach (int loop in _loops)
            {
                Interop.StopSound(loop);
            }
        }

        public override bool CanExit()
        {
            return base.CanExit();
        }


        public override void Update(float t, float dt)
        {
            base.Update( t, dt );

            switch( _eScreenAnim )
            {
                
                case AnimState.Intro:                    
                    break;
                case AnimState.Steaks:
                    // The timer starts at 0, so the first drop happens on the first Steaks frame.
                    // With 2 steaks and 0.5 seconds, drop 1 comes at once, drop 2 after 0.5
                    // seconds, and Done after another 0.5 seconds.
                    _fSteakTimer -= dt;
                    if( _fSteakTimer <= 0 )
                    {
                        _iCurrentSteakAnim++;
                        _fSteakTimer = _fSteakWaitTime;

                        if( _iCurrentSteakAnim <= _iSteaks)
                        {
                            FindAndAssertWidget("Grillable_" + _iCurrentSteakAnim).SetState("fall");
                            if( HasAnimSequence("steak_impact") ) StartAnimSequence( "steak_impact" ); 
                            // Each drop plays a cue numbered by its steak, for example
                            // "results_star_2", and keeps its id so exit can stop it.
                            _loops.Add( Interop.PlaySoundCue("results_star_" + _iCurrentSteakAnim) );
                        }
                        else
                        {
                            // Done is set before StartBalloons, so this branch runs once.
                            _eScreenAnim = AnimState.Done;
                            StartBalloons();
                        }
                    }
                    break;
                case AnimState.Done:
                    break;
                default:
                    break;
            }
            
        }
		
        public override void HandleMessage(Message msg)
        {
            base.HandleMessage( msg );
        }
        
        public override bool HandleButtonPress(int controllerNumber, int playerNumber, int buttonNumber)
        {
            return base.HandleButtonPress(controllerNumber, playerNumber, buttonNumber);
        }
        
        public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
        {
            return base.HandleKeyPress(keyCode, ctrl, shift);
        }
        
        public override bool OnLeftMouseClick(int x, int y)
        {
            return base.OnLeftMouseClick(x, y);
        }

        public override void HandleWidgetPress( string name, int controllerNum, int buttonNum )
        {
            // Presses that lead away stop all sounds except MusicToBePreserved and play the
            // transition cue; create_challenge and unknown names skip both.
            bool bPlayClickerSound = true;
            switch (name)
            {
                case "retry":
                case "retry2":
                    MusicMgr.ReplayLevelMusic();
                    FlowManager.GotoScreen("retry_level_screen");
                    break;
                case "level_select":
                    FlowManager.GotoScreen("loading_levelselect");                    
                    break;
                case "back_to_challenges":
                    FlowManager.GotoScreen("loading_challenges_screen");
                    break;
                case "create_challenge":
                    RequestCreateChallenge();
                    bPlayClickerSound = false;
                    break;
                case "quit":
                    FlowManager.GotoScreen("loading_title_screen");
                    break;
                case "store":
                    DinoStore.DinoStorePanel.AddStoreToScreen();
                    break;
                case "next":

                    // Go back to challenge list instead of going to next challenge
                    if (GameState.Instance.IsChallenge)
                    {
                        // The game is left before the screen change because the challenge list is
                        // shown directly rather than through a loading screen.
                        GameState.Instance.LeaveGame();
                        FlowManager.GotoScreen("challenges_screen");
                    }
                    else
                    {
                        GameState.Instance.GotoNextLevel();
                    }
                        
                    break;
                default:
                    bPlayClickerSound = false;
                    break;
            }
            
            if (bPlayClickerSound)
            {
                Interop.StopAllSounds(MusicToBePreserved);
                Interop.PlaySoundCue("screen_transition");
            }
        }

        private void CreateGrillables(bool abIsVeggieMode)
        {
            JsonData data = new JsonData(JsonType.Object);
            data["style"] = "results_grillable";
            data["material"] = new JsonData(JsonType.Object);
            data["material"]["Steak_01"] = (abIsVeggieMode ? "results3_veggie" : "results3_steak");
            // Three widgets, Grillable_1 to Grillable_3, are always created at "steak_offset_1" to
            // "steak_offset_3"; Update drops only the first _iSteaks of them. The same data object
            // is reused, with location_offset and name overwritten each time.
            for (int i = 1; i <= 3; i++)
            {
                data["location_offset"] = _PanelData["steak_offset_" + i];
                data["name"] = "Grillable_" + i;
                HandleMessage( new Message("create_widget", data) );
            }
        }

        ///<summary>
        ///   Sends the challenge information to the server to create a new challenge.
        ///   
        ///  On the OSX clients the challenge friends screen is shown and receives the
        ///  challenge ID; on other platforms the challenge link is passed to the browser
        ///  and shown to the user.
        ///</summary>
        public void RequestCreateChallenge()
        {
            ButtonWidget button = FindAndAssertWidget("create_challenge");
            // The button is disabled before the request is sent.
            button.Disabled = true;

            JsonData data = new JsonData(JsonType.Object);
            Logger.Log("Created Challenge:  " + LevelState.Instance.InfoForChallengeCreation.ToJson(true));
            data["challengeData"] = LevelState.Instance.InfoForChallengeCreation.ToJson(true);

            // The platform value is ANDed with the mask, and any shared bit picks the friends
            // screen path.
            if (((int)AresPlatform.GetCurrentPlatform() & ChallengeFriendsPlatforms) != 0)
            {
                FlowManager.GotoScreen("challenge_friends_screen");
                GameDataServerProxy.Instance.SendServerMessage( "storeChallenge_request", data, delegate (Message aRequest, Message aResponse) {
                    // The panel is looked up when the response arrives; if it cannot be found, the
                    // response is dropped.
                    ChallengeFriendsPanel challengeFriendsPanel = FlowManager.FindPanel( "challenge_friends_panel" ) as ChallengeFriendsPanel;
                    if( challengeFriendsPanel == null )
                        return;
                    if( !aResponse.IsError ) {
                        string chalID = aResponse.Data["response"].ToString();
                        challengeFriendsPanel.ChallengeID = chalID;
                        challengeFriendsPanel.CryptChallengeID = (string)aResponse.Data["cryptId"];
                    }
                    else
                    {
                        challengeFriendsPanel.SetChallengeError( "Could not create challenge" );
                    }
                } );
           }
           else
           {
                GameDataServerProxy.Instance.SendServerMessage("storeChallenge_request", data, delegate(Message aRequest, Message aResponse)
                {
                    ButtonWidget challengeLinkWidget = FindAndAssertWidget("challenge_link");
                    if (!aResponse.IsError)
                    {
                        string challengeLink = "";
                        Config.Instance["web"].SafeGet("run_site", ref challengeLink);
                        string chalID = aResponse.Data["response"].ToString();
                        // The link is run_site followed by "\index.html?challenge=" and the id, so
                        // id 42 ends in "?challenge=42".
                        challengeLink += "\\index.html?challenge=";
                        challengeLink += chalID;
                        Logger.Log("Challenge link: " + challengeLink);
                        JsonData challengeData = new JsonData();
                        challengeData["challengeLink"] = challengeLink;
                        Message message = new Message("setChallengeLink", challengeData);
                        WebManager.SendBrowserRequest(message);
                        challengeLinkWidget.SetText("Created Challenge: " + chalID);
                    }
                    else
                    {
                        challengeLinkWidget.SetText("Error creating challenge!");
                    }

                    // Enabled after both success and error, so the result text becomes visible.
                    challengeLinkWidget.Disabled = false;
                });
            }
        }

        public void StartIntro()
        {
            Logger.Trace("Starting Results Intro");
            _eScreenAnim = AnimState.Intro;
            string enterAnim = Game.Instance.IsWin ? "enter" : "enter_lose";
            // Without an enter sequence for this outcome, the panel goes straight to steaks.
            if (HasAnimSequence(enterAnim))
            {
                StartAnimSequence(enterAnim);
            }
            else
            {
                StartSteaks();
            }

            string suffix = (PlayerProfile.Instance.VeggieModeActive) ? "veggies" : "steaks";
            // The event key joins steak count and mode, for example
            // "avatar_resultsScreenVO2steaks" or "avatar_resultsScreenVO2veggies".
            GopherVO.Instance.CheckVOEvent("avatar_resultsScreenVO" + _iSteaks + suffix);
        }

        public void StartSteaks()
        {
            Logger.Trace("Starting Results Steaks");
            _eScreenAnim = AnimState.Steaks;
        }

        public void StartBalloons()
        {
            Logger.Trace("Starting Balloons");
            _MoneyCounterWidget.SetState("enter");

            // On a loss, only the money counter enters.
            if( Game.Instance.IsWin ) {
                _GopherWidget.PlayAnimation( (string)_PanelData["gopher_animation"], true );
                for( int i = 1; i <= 2; i++ )
                {
                    JsonData data = new JsonData(JsonType.Object);
                    // Two balloon widgets, balloons1 and balloons2, are styled by steak count, for
                    // example "results_balloons_3_steak".
                    data["style"] = string.Format( "results_balloons_{0}_steak", _iSteaks );
                    data["name"] = string.Format( "balloons{0}", i );
                    data["attach"] = string.Format( _sBalloonAttachName, i );
                    HandleMessage( new Message( "create_widget", data ) );
                }

                // fireworks if get 3 steaks!
                if( _iSteaks == 3 )
                {
                    if( HasAnimSequence( "well_done" ) ) StartAnimSequence( "well_done" );
                    _loops.Add( Interop.PlaySoundCue("results_firework") );
                    JsonData fireworksData = new JsonData(JsonType.Object);
                    fireworksData["style"] = "results_fireworks";
                    HandleMessage( new Message( "create_widget", fireworksData ) );
                }
            }
        }

        public void FinishShowButtons()
        {
            Logger.Trace("Finishing Results Buttons");
            foreach (ButtonWidget buttonWidget in _ButtonWidgetsToEnable)
            {
                buttonWidget.HitBoxEnabled = true;
            }
            // The sunburst is shown together with the clickable buttons.
            _NextLevelSunburstWidget.Disabled = false;
        }
        
        public void CalculateResultsValues()
        {
            int minesSet = 0;
            Mine[] allMines = EntityManager.GetAllComponents<Mine>();
            if (allMines != null)
            {
                for (int i = 0; i < allMines.Length; i++)
                {
                    // Each untriggered mine counts once.
                    if (!allMines[i].Triggered)
                        ++minesSet;
                }
            }

            if (Game.Instance.IsWin)
            {
                // A win gives one steak plus one per untriggered mine, so 2 untriggered mines give
                // 3; a loss always gives 0.
                _iSteaks = minesSet + 1;
            }
            else
            {
                _iSteaks = 0;
            }
        }

        public void EncodeChallengeResults()
        {
            Logger.Assert( LevelState.Instance != null, "LevelState not instantiated in ResultsPanel!" );

            // Writes numSteaks into the shared challenge-creation data, which
            // RequestCreateChallenge later serializes and sends.
            LevelState.Instance.InfoForChallengeCreation["numSteaks"] = _iSteaks;
            string challengeInfo = LevelState.Instance.InfoForChallengeCreation.ToJson(true);

            Logger.Log("Challenge info:\n" + challengeInfo);

            ChallengeWidget challengeWidget = FindWidget("build_info") as ChallengeWidget;
            // The widget shows the current challenge's info while in a challenge, and otherwise
            // this level's new data.
            if (challengeWidget != null && !challengeWidget.Disabled)
            {
                // just display the data
                challengeWidget.SetChallengeInfo( "none",
                                                  GameState.Instance.IsChallenge ?
                                                  ChallengeManager.Instance.CurrentChallengeInfo :
                                                  LevelState.Instance.InfoForChallengeCreation,
                                                  false, false );
            }
        }

        public static void RestartMusic()
        {
            // Plays the win loop only after a win; otherwise nothing starts.
            if (Game.Instance.IsWin)
            {
                MusicMgr.PlayLoop("level_win_loop");
            }
        }
    }
}
