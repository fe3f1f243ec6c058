/*
 * Runs a level's tutorial: timed reminder messages plus an optional scripted tutorial state.
 * InitTutorial builds the single Instance from the "tutorial" config and then applies the level
 * config. CleanUpTutorial drops it. Game code reports actions through the On… methods. Each one
 * typically zeroes the matching reminder's timer, hides that reminder if it is showing, re-runs
 * ChooseReminder and forwards a named event to the scripted state. Update advances the script and,
 * when no message is up and the game isn't paused, the current reminder's timer. When that timer
 * passes the reminder's wait time, the message is shown and the wait grows by half. A forced
 * message blocks reminder selection until a tick passes with nothing displayed.
 */
using System;
using Microsoft.Xna.Framework;
using LitJson;
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.GameComponents;
using BelneFen.Panels;
using AresInterop.Flow;
using CommandStream = AresInterop.NativeComponents.CommandStream;

namespace BelneFen.Panels
{
    public class Tutorial
    {
        /// <summary>
        /// The "tutorial" config section. It also supplies every message string through
        /// GetTutString.
        /// </summary>
        private JsonData _TutData;
        /// <summary>
        /// Indexed by ReminderType cast to int. The length equals TR_NO_REMINDER's value, so that
        /// member serves both as the count and as the "none" sentinel, and every real reminder type
        /// must come before it.
        /// </summary>
        private TutorialReminder[] _Reminders;
        /// <summary>
        /// The reminder whose timer UpdateReminders advances. TR_NO_REMINDER means none.
        /// </summary>
        private ReminderType _CurrentReminder;
        private bool _AllowReminders;
        private float _ReminderDuration;
        private int _MinCoconutsForTakeCardReminder;
        private int _MinTreesForHarvestReminder;
        private bool _CanPressLoadoutReadyButton;
        private TutorialScriptState _ScriptedState;
        private Rotation _RequiredRotation;
        private Point _RequiredPlacement;
        private string _RequiredTowerBuildType;
        private string _RequiredTowerSelectType;
        private string _RequiredLoadoutCard;
        /// <summary>
        /// Array of thresholds indexed by the profile's "rotate_message_tier", clamped to its last
        /// entry. The constructor asserts that it exists and is an array.
        /// </summary>
        private  JsonData _RotateCardReqs;
        /// <summary>
        /// Set by ShowForcedMessage. While it is true, ChooseReminder and TriggerReminderMessage
        /// return immediately. ClearHelpMessage clears it, and so does the first reminder tick with
        /// no message up and the game unpaused.
        /// </summary>
        private bool _ForcedMessage;
        /// <summary>
        /// True from OnTowerCreated until OnTowerStartPlace or OnTowerDestroyed. ChooseReminder
        /// uses it to choose between the card reminders and the board reminders.
        /// </summary>
        private bool _HoldingCard;
        private bool _HoldingCardIsPowerUp;
        private bool _HoldingCardHasBeenRotated;
        private bool _ShouldSkipPregame;
        /// <summary>
        /// Null before InitTutorial and after CleanUpTutorial. CheckTutorialEvent checks for this,
        /// but most instance callers must not run in those windows.
        /// </summary>
        public static Tutorial Instance;

        public Point RequiredPlacement
        {
            get { return _RequiredPlacement;  }
            set { _RequiredPlacement = value; }
        }

        public String RequiredTowerBuildType
        {
            get { return _RequiredTowerBuildType;  }
            set { _RequiredTowerBuildType = value; }
        }

        public String RequiredCardTypeForSelecting
        {
            get { return _RequiredTowerSelectType;  }
            set { _RequiredTowerSelectType = value; }
        }

        public Rotation RequiredRotation
        {
            get { return _RequiredRotation;  }
            set { _RequiredRotation = value; }
        }

        public String RequiredCardTypeForLoadout
        {
            get         { return _RequiredLoadoutCard; }
            set         { _RequiredLoadoutCard = value; }
        }

        public bool ShouldSkipPregame
        {
            get         { return _ShouldSkipPregame; }
            set         { _ShouldSkipPregame = value; }
        }

        /// <summary>
        /// Acts only on a real change. Turning reminders on re-picks one. Turning them off hides
        /// the message through TriggerReminderMessage, which does nothing while a forced message is
        /// active.
        /// </summary>
        public bool AllowReminders
        {
            get { return _AllowReminders;  }
            set
            {
                if (_AllowReminders != value)
                {
                    _AllowReminders = value;
                    if (_AllowReminders)
                    {
                        ChooseReminder();
                    }
                    else
                    {
                        Logger.Log("hiding message");
                        TriggerReminderMessage(ReminderType.TR_NO_REMINDER);
                    }
                }
            }
        }

        public bool CanPressLoadoutReadyButton
        {
            get         { return _CanPressLoadoutReadyButton;}
            // The Hud refresh happens only when the value actually changes.
            set
            {
                if (value != _CanPressLoadoutReadyButton)
                {
                    _CanPressLoadoutReadyButton = value;
                    Hud.Instance.UpdateLoadoutWidgetsStatus();
                }
            }
        }

        public bool ShouldRunTutorial
        {
            // The full tutorial runs only on a level the player hasn't beaten, and never in
            // challenge mode.
            get
            {
                return !PlayerProfile.Instance.HasBeatenCurrentLevel() && !GameState.Instance.IsChallenge;
            }
        }    

        ////////// ////////// ////////// ////////// //////////
        ////////// ////////// ////////// ////////// //////////

        public Tutorial()
        {
            _TutData = Config.Instance["tutorial"];

            // One slot per reminder type. The constructor fills each slot in the loop below, so
            // lookups by type never hit a null entry.
            _Reminders = new TutorialReminder[(int)ReminderType.TR_NO_REMINDER];
            _CurrentReminder = ReminderType.TR_NO_REMINDER;

            _AllowReminders = true;

            // These assignments are the starting values. The SafeGet reads from the tutorial
            // config, and later from the level config, may overwrite them.
            _ReminderDuration = 3.0f;
            
            _MinCoconutsForTakeCardReminder = 4;
            _MinTreesForHarvestReminder = 4;

            _CanPressLoadoutReadyButton = true;

            _RequiredPlacement = new Point();
            _RequiredLoadoutCard = string.Empty;

            Logger.Assert(_TutData != null, "Could not find Tutorial json data!");

            _TutData.SafeGet("reminder_message_duration", ref _ReminderDuration);
            _TutData.SafeGet("rotate_card_reminder_chart",  ref _RotateCardReqs);
            Logger.Assert(_RotateCardReqs != null && _RotateCardReqs.IsArray, "\"rotate_card_reminder_chart\" must be specified in tutorial.txt as an array of integer values!");
           

            for (int i = 0; i < (int)ReminderType.TR_NO_REMINDER; i++)
            {
                _Reminders[i] = new TutorialReminder((ReminderType)i);
            }
        }
        
        ////////// ////////// ////////// ////////// //////////
        ////////// ////////// ////////// ////////// //////////

        public static void InitTutorial()
        {
            // The constructor has to read the tutorial config before the level pass, which needs
            // Game.Instance's level config. That is why the game must exist first.
            Instance = new Tutorial();

            Logger.Assert(Game.Instance != null, "Can't initialize tutorial until the game is created!");
            Instance.InitTutorialForLevel(Game.Instance.LevelConfig);
        }

        /// <summary>
        /// Picks the tutorial name from "tutorial" on a first play, or from "second_time_tutorial"
        /// otherwise. For example, on a beaten level whose "second_time_tutorial" is "intro2", the
        /// name is "intro2" and the per-reminder times below are loaded. If the key is absent, the
        /// name stays "none" and those times are skipped.
        /// </summary>
        private void InitTutorialForLevel(JsonData levelConfig)
        {
            String         levelType    = "none";
            JsonData        scriptedData = null;

            bool            firstTime       = ShouldRunTutorial;
            levelConfig.SafeGet("tutorial_scripts",         ref scriptedData);

            if (firstTime)
            {
                levelConfig.SafeGet("tutorial",             ref levelType);
            }
            else
            {
                levelConfig.SafeGet("second_time_tutorial", ref levelType);
                firstTime = levelType != "none";
            }

            // A scripted state starts only when "tutorial_scripts" holds an entry under the chosen
            // name.
            if (scriptedData != null && scriptedData.Contains(levelType))
            {
                SetScriptedState(levelType);
            }

            levelConfig.SafeGet("min_coconuts_for_take_card_reminder",     ref _MinCoconutsForTakeCardReminder);
            levelConfig.SafeGet("min_trees_for_harvest_reminder",          ref _MinTreesForHarvestReminder);

            // Every reminder first gets a wait of -1, and the rotate reminder then gets 0.01. Only
            // on a tutorial run do the level's "…_reminder_time" keys replace these.
            for (int i = 0; i < (int)ReminderType.TR_NO_REMINDER; i++)
            {
                _Reminders[i].ResetWaitTime(-1);
            }
            _Reminders[(int)ReminderType.TR_ROTATE_CARD].ResetWaitTime(0.01f);

            if (firstTime)
            {
                // One variable is reused for all six reads. A wait is applied only when SafeGet
                // reports that its key was found.
                float   reminderTime = -1f;
                if (levelConfig.SafeGet("harvest_reminder_time",        ref reminderTime))
                    _Reminders[(int)ReminderType.TR_HARVEST].ResetWaitTime(reminderTime);

                if (levelConfig.SafeGet("break_rocks_reminder_time",    ref reminderTime))
                    _Reminders[(int)ReminderType.TR_BREAK_ROCKS].ResetWaitTime(reminderTime);

                if (levelConfig.SafeGet("get_card_reminder_time",       ref reminderTime))
                    _Reminders[(int)ReminderType.TR_GET_CARD].ResetWaitTime(reminderTime);

                if (levelConfig.SafeGet("place_card_reminder_time",     ref reminderTime))
                    _Reminders[(int)ReminderType.TR_PLACE_CARD].ResetWaitTime(reminderTime);

                if (levelConfig.SafeGet("rotate_card_reminder_time",    ref reminderTime))
                    _Reminders[(int)ReminderType.TR_ROTATE_CARD].ResetWaitTime(reminderTime);

                if (levelConfig.SafeGet("pickup_treasure_reminder_time",ref reminderTime))
                    _Reminders[(int)ReminderType.TR_PICKUP_TREASURE].ResetWaitTime(reminderTime);
            }

            // Clears the held-card flag before choosing, so the first choice is based on board
            // state, not on the card branch.
            _HoldingCard = false;
            ChooseReminder();
        }

        public static void CleanUpTutorial()
        {
            // Drops the scripted state and then the singleton. Instance must still be set here,
            // since it is dereferenced directly.
            if (Instance._ScriptedState != null)
            {
                Instance._ScriptedState = null;
            }

            Instance = null;
        }

        public void Update(float dt)
        {
            // The script advances every frame. Reminders advance only when a standard messages
            // panel exists, because UpdateReminders asserts that one does.
            if (_ScriptedState != null)
            {
                _ScriptedState.Update(dt);
            }

            if (MessagesPanel.HasStandardPanel)
            {
                UpdateReminders(dt);
            }
        }

        /// <summary>
        /// Reminder time builds up only while nothing is displayed and the game runs, so a long
        /// popup does not count toward a reminder.
        /// </summary>
        private void UpdateReminders(float dt)
        {
            Logger.Assert(MessagesPanel.HasStandardPanel, "Can't display reminders if there isn't a messages panel!");

            if (MessagesPanel.Standard.IsMessageUp || Game.Instance.IsPaused)
            {
                return;
            }

            // The forced flag is released only once the game is running with no message shown. The
            // reminder is then re-chosen.
            if (_ForcedMessage) //at least one tick or two with no message up. so that other things can override this one (like Hud clicking on something).
            {
                _ForcedMessage = false;
                ChooseReminder();
            }

            if (MessagesPanel.HasStandardPanel 
                && AllowReminders
                && _CurrentReminder != ReminderType.TR_NO_REMINDER)
            {
                TutorialReminder currentReminder = _Reminders[(int)_CurrentReminder];
                if (currentReminder.Enabled)
                {
                    currentReminder.CurrentTimer += dt;
                    if (currentReminder.CurrentTimer > currentReminder.WaitTime)
                    {
                        // The rotate reminder stays up until dismissed. All other reminders vanish
                        // after _ReminderDuration seconds.
                        if (_CurrentReminder == ReminderType.TR_ROTATE_CARD)
                        {
                            MessagesPanel.Standard.DisplayMessage(
                                                GetTutString(currentReminder.ReminderMessage), 
                                                "rotate_text",
                                                -1,     //forever, until dismissed
                                                false, false, false, false);       
                        }
                        else
                        {
                            MessagesPanel.Standard.DisplayMessage(
                                    GetTutString(currentReminder.ReminderMessage), 
                                    "text",
                                    _ReminderDuration,
                                    false, false, false, false);
                        }
                        // Each showing stretches the next wait by half. For example, a wait of 10
                        // seconds becomes 15 and then 22.5.
                        currentReminder.ResetWaitTime(currentReminder.WaitTime * 1.5f);
                    }
                }
            }
        }


        /// <summary>
        /// A null requirement allows any card. Otherwise only an exact match with the required card
        /// type passes.
        /// </summary>
        public bool CanSelectCardType(String asCardType)
        {
            if (RequiredCardTypeForSelecting != null)
            {
                Logger.Log("Trying to equip card of type " + asCardType + " when we can only equip " + RequiredCardTypeForSelecting);
                return RequiredCardTypeForSelecting == asCardType;
            }

            return true;
        }

        /// <summary>
        /// Static so that game code can report events whether or not a tutorial or script is
        /// active. Without one, the event is dropped.
        /// </summary>
        public static void CheckTutorialEvent(String asEventName)
        {
            if (Instance != null && Instance._ScriptedState != null)
            {
                Instance._ScriptedState.CheckEventTrigger(asEventName);
            }
        }
        
        /// <summary>
        /// Asking for the state that is already running does nothing, so it is not restarted.
        /// Otherwise the old state is exited before the new one starts. An unknown name leaves no
        /// state and asserts, unless the name is "none".
        /// </summary>
        public void SetScriptedState(String newState)
        {
            if (_ScriptedState != null && _ScriptedState.ScriptType == newState)
            {
                return;
            }

            JsonData stateData = null;
            if (Game.Instance.LevelConfig.Contains("tutorial_scripts"))
            {
                Game.Instance.LevelConfig["tutorial_scripts"].SafeGet(newState, ref stateData);
            }

            if (_ScriptedState != null)
            {
                _ScriptedState.ExitState();
            }

            _ScriptedState = null;

            if (stateData == null )
            {
                Logger.Assert(newState == "none", "Couldn't find tutorial scripting state called " + newState);
            }
            else
            {
                _ScriptedState = new TutorialScriptState(newState, stateData);
                _ScriptedState.StartState();
            }
        }

        /// <summary>
        /// Returns an empty string when the key is missing or isn't a string, so a bad key shows a
        /// blank message.
        /// </summary>
        public String GetTutString(String name)
        {
            string toReturn = string.Empty;
            if (_TutData.Contains(name) && _TutData[name].IsString)
            {
                toReturn = (string)_TutData[name];
            }
            return toReturn;
        }

        /// <summary>
        /// Makes reminderType current and marks the message as forced. A positive delayTime shows a
        /// message that lasts that long. Zero or less shows a static message instead.
        /// </summary>
        public void ShowForcedMessage(String msgName, float delayTime, ReminderType reminderType = ReminderType.TR_NO_REMINDER,bool pauseGame = false, bool clickThrough = false)
        {
            Logger.Assert( MessagesPanel.Standard != null, "MessagePanel not initialized yet when trying to create tutorial message: " + msgName);
            
            _CurrentReminder = reminderType;
            _ForcedMessage = true;

            if (delayTime > 0)
            {
                MessagesPanel.Standard.DisplayMessage(  GetTutString(msgName), 
                                                        "text", 
                                                        delayTime, 
                                                        pauseGame,
                                                        clickThrough, false, false);
            }
            else
            {
                MessagesPanel.Standard.DisplayStaticMessage(GetTutString(msgName), "text", pauseGame, true);
            }
        }

        /// <summary>
        /// Also clears the forced flag, which lets ChooseReminder and TriggerReminderMessage act
        /// again.
        /// </summary>
        public void ClearHelpMessage()
        {
            _ForcedMessage = false;
            if (MessagesPanel.HasStandardPanel)
            {
                MessagesPanel.Standard.HideMessage(false);
            }
        }

        /// <summary>
        /// With the default duration of 0, a triggered reminder goes down ShowForcedMessage's
        /// static-message path. It also becomes a forced message, which blocks further choosing.
        /// </summary>
        public void TriggerReminderMessage(ReminderType type, float duration=0)
        {
            if (_ForcedMessage)
            {
                return;
            }

            if (type == ReminderType.TR_NO_REMINDER)
            {
                _CurrentReminder = type;
                ClearHelpMessage();
                return;
            }                                    

            TutorialReminder reminder   = _Reminders[(int)type];
            ShowForcedMessage(reminder.ReminderMessage, duration, type);
        }
            
        /// <summary>
        /// The order of checks decides priority. With no game or game over, only the treasure
        /// reminder applies. While holding a card, rotate is chosen first and place second. With an
        /// empty hand, break-rocks is chosen. Otherwise get-card comes first, then harvest.
        /// coconutsJustHarvested counts nuts not yet added to the player's total.
        /// </summary>
        public void ChooseReminder(int coconutsJustHarvested = 0)
        {
            if (_ForcedMessage)
            {
                return;
            }

            ReminderType current = _CurrentReminder;
            _CurrentReminder = ReminderType.TR_NO_REMINDER;

            if (Game.Instance == null || Game.Instance.IsGameOver)
            {
                if (_Reminders[(int)ReminderType.TR_PICKUP_TREASURE].Enabled)
                {
                    _CurrentReminder = ReminderType.TR_PICKUP_TREASURE;
                }
            }
            else if (_HoldingCard)
            {
                bool rotateReady                    = _Reminders[(int)ReminderType.TR_ROTATE_CARD].Enabled && !_HoldingCardHasBeenRotated &&
                                                      !_HoldingCardIsPowerUp;
                if (rotateReady)    //show the rotate reminder immediately, unless they have already rotated, too
                {
                    //verify that we have dropped enough cards to show this message
                        int reminderTier            = Math.Min(_RotateCardReqs.Count-1, PlayerProfile.Instance.GetIntProperty("rotate_message_tier"));
                        int nUnrotatedNeeded        = (int)_RotateCardReqs[reminderTier];
                    rotateReady                         = PlayerProfile.Instance.GetIntProperty("unrotated_placements") >= nUnrotatedNeeded;
                }


                if (rotateReady)
                {
                    _CurrentReminder = ReminderType.TR_ROTATE_CARD;
                }
                else if (_Reminders[(int)ReminderType.TR_PLACE_CARD].Enabled)        //show the reminder to place a card otherwise
                {
                    _CurrentReminder = ReminderType.TR_PLACE_CARD;
                }
            }
            else
            {
                // A missing Hud counts as an empty hand.
                bool lHandEmpty = Hud.Instance == null || Hud.Instance.HandCardCount <= 0;
                if (lHandEmpty)
                {
                    // A non-null result is taken to mean rocks remain on the board.
                    if (EntityManager.GetAllComponents<BreakableRock>() != null)
                    {
                        if (_Reminders[(int)ReminderType.TR_BREAK_ROCKS].Enabled)
                        {
                            _CurrentReminder = ReminderType.TR_BREAK_ROCKS;
                        }
                    }
                }
                else //if they have cards, we check...
                {
                    // For example, 3 banked nuts plus 1 just harvested, against a minimum of 4,
                    // gives 4 ≥ 4, so the get-card reminder wins.
                    bool lHasEnoughCoconuts     = PlayerStateLevel.Instance.NumNuts + coconutsJustHarvested >= _MinCoconutsForTakeCardReminder;
                    if (lHasEnoughCoconuts && _Reminders[(int)ReminderType.TR_GET_CARD].Enabled)
                    {
                        _CurrentReminder        = ReminderType.TR_GET_CARD;
                    }
                    else if (_Reminders[(int)ReminderType.TR_HARVEST].Enabled)        //if they're asking for a tree, let's be sure they aren't already using all the trees in the world
                    {
                        Resource[] lActiveResources = EntityManager.GetAllComponents<Resource>();
                        // Two checks apply: the total number of trees, then the number of free
                        // ones. For example, with a minimum of 4 and 5 trees, of which 2 are being
                        // consumed, only 3 are free, so no harvest reminder is chosen.
                        if (lActiveResources != null && lActiveResources.Length >= _MinTreesForHarvestReminder)
                        {
                            int availableResourceCount  = 0;
                            for (int i=0; i < lActiveResources.Length; i++)
                            {
                                bool available          = !lActiveResources[i].IsBeingConsumed && !lActiveResources[i].ResourceHarvested;
                                if (available)
                                {
                                    ++availableResourceCount;
                                }
                            }

                            if (availableResourceCount >= _MinTreesForHarvestReminder)
                            {
                                _CurrentReminder    = ReminderType.TR_HARVEST;
                            }
                        }
                    }
                }
            }


            // The old message is hidden only when the choice actually changed, so the same
            // reminder isn't cut off mid-display.
            if (AllowReminders && current != _CurrentReminder)
            {
                ClearHelpMessage();
            }
        }

        /// <summary>
        /// The held-card fields are set before ChooseReminder runs, so the choice takes the card
        /// branch. For a power-up card, the rotate reminder is never chosen.
        /// </summary>
        public void OnTowerCreated(CardInfo aCard)
        {
            _Reminders[(int)ReminderType.TR_GET_CARD].CurrentTimer        = 0;
            if (_CurrentReminder == ReminderType.TR_GET_CARD)
            {
                ClearHelpMessage();
            }

            _HoldingCard = true;
            _HoldingCardIsPowerUp = aCard.Type == CardType.Power;
            _HoldingCardHasBeenRotated = false;


            TutorialReminder reminder   = _Reminders[(int)ReminderType.TR_ROTATE_CARD];
            reminder.CurrentTimer       = reminder.WaitTime;            //if they pick up a card for the first time, skip the question about rotating and ask them about placing.


            ChooseReminder();
            CheckTutorialEvent("on_tower_created");
        }

        public void OnTowerRotated(TowerBase aCard)
        {
            // Power-up cards play no part in rotation tracking.
            if (_HoldingCardIsPowerUp)
            {
                return;
            }

            Logger.Assert(_HoldingCard, "Got rotate message when we aren't holding a card yet!");
            if (aCard.Type != "rambo")
            {
                PlayerProfile.Instance.UpdateProperty("rotate_non_stump_gunner", 1);
            }

            _HoldingCardHasBeenRotated  = true;

            //kill the unrotated dropped messages
            PlayerProfile.Instance.UpdateProperty("unrotated_placements", -PlayerProfile.Instance.GetIntProperty("unrotated_placements"));

            _Reminders[(int)ReminderType.TR_ROTATE_CARD].CurrentTimer    = 0;            //reset the timer, this is just a helpful message


            // The tier rises only when the player rotated while the rotate reminder was current.
            // Later rotate reminders then need the next chart threshold.
            if (_CurrentReminder == ReminderType.TR_ROTATE_CARD)
            {
                PlayerProfile.Instance.UpdateProperty("rotate_message_tier", 1);
                ClearHelpMessage();
            }

            ChooseReminder();
            CheckTutorialEvent("on_tower_rotated");
        }

        public void OnTowerDestroyed()
        {
            _HoldingCard = false;
            ChooseReminder();
            CheckTutorialEvent("on_tower_destroyed");
        }

        /// <summary>
        /// Each placement of an unrotated, non-power-up card raises the counter that the rotate
        /// chart checks. No reminder is re-chosen here.
        /// </summary>
        public void OnTowerStartPlace()
        {
            //number of unrotated-toward-dino placements for which we haven't displayed a card.
            if (!_HoldingCardHasBeenRotated && !_HoldingCardIsPowerUp)
            {
                PlayerProfile.Instance.UpdateProperty("unrotated_placements", 1);
            }

            _HoldingCard = false;
            CheckTutorialEvent("on_tower_start_place");
        }

        public void OnTowerPlaced(TowerBase tower)
        {
            _Reminders[(int)ReminderType.TR_PLACE_CARD].CurrentTimer      = 0;
            if (_CurrentReminder == ReminderType.TR_PLACE_CARD)
            {
                ClearHelpMessage();
            }
            ChooseReminder();           
            // The build requirement is cleared after the placement, so later towers are
            // unrestricted.
            RequiredTowerBuildType = null;
            CheckTutorialEvent("on_tower_placed");
        }

        /// <summary>
        /// Restarts the harvest timer and re-chooses. Harvesting may have dropped the number of
        /// free trees or raised the nut count.
        /// </summary>
        public void OnTreeHarvested()
        {
            _Reminders[(int)ReminderType.TR_HARVEST].CurrentTimer = 0;
            if (_CurrentReminder == ReminderType.TR_HARVEST)
            {
                ClearHelpMessage();
            }
            ChooseReminder();
            CheckTutorialEvent("on_tree_harvested");
        }

        public void OnTreeSpawn()
        {
            // A new tree can change the free-tree count, so the reminder is re-chosen.
            ChooseReminder();
            CheckTutorialEvent("on_tree_spawned");
        }

        public void OnRockBroken()
        {
            // Restarts the break-rocks timer, hides that reminder if shown, and re-chooses, since
            // the board may now be free of rocks.
            _Reminders[(int)ReminderType.TR_BREAK_ROCKS].CurrentTimer      = 0; 
            if (_CurrentReminder == ReminderType.TR_BREAK_ROCKS)
            {
                ClearHelpMessage();
            }
            ChooseReminder();
            CheckTutorialEvent("on_rock_broken");
                        
        }

        /// <summary>
        /// Only forwards the dismissal to the script as "on_popup_dismissed".
        /// </summary>
        public void OnPopupHidden(string asLastMessage)
        {
            CheckTutorialEvent("on_popup_dismissed");
        }

        public void OnLevelStart()
        {
            CheckTutorialEvent("on_level_start");
        }

        public void OnWaveStart(int waveNumber)
        {
            CheckTutorialEvent("on_wave_start");
        }

        public void OnDinoKilled()
        {
            CheckTutorialEvent("on_dino_killed");
        }

        public void OnAllDinosKilled()
        {
            // Clearing first also resets the forced flag. Without that, the TR_NO_REMINDER trigger
            // and the re-choice that follow would both be skipped.
            ClearHelpMessage();
            TriggerReminderMessage(ReminderType.TR_NO_REMINDER);
            ChooseReminder();
            CheckTutorialEvent("on_all_dinos_killed");
        }

        /// <summary>
        /// Exposes the raw "tutorial" section so other code can read tutorial settings.
        /// </summary>
        public JsonData ConfigData
        {
            get
            {
                return _TutData;
            }
        }
    }

}
