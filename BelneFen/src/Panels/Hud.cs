/*
 * Drives the in-level heads-up display and its pregame loadout screen. Enter builds the widgets,
 * the card hand and, when needed, a LoadoutWindow, then plays the pregame intro. Animation-end
 * callbacks and the timers in Update move that intro forward until Game.Instance.CheckStartGame is
 * asked to begin play. During play, mouse and touch input picks a card from the CardHand and
 * carries it as the held card, with a matching carried block in Game, until it is either placed on
 * the grid or returned to the hand. The static Instance points at this panel from Enter until
 * Exit, and steak meter, wave, progress meter, money and level-end reward updates arrive through
 * its public methods.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using BelneFen.GameComponents;
using BelneFen.Panels.DinoStore;
using LitJson;
using Microsoft.Xna.Framework;
using AresInterop.Flow;

namespace BelneFen.Panels
{
    /// <summary>
    /// Serves both the pregame loadout and in-level play; Game.Instance.GameStarted decides which
    /// input handling applies to widget presses and clicks.
    /// </summary>
    public class Hud : MenuPanel
    {
        #region members

        // Indicates which hud elements are enabled
        public enum HUD_Elements 
        {
            None = 0,
            /// <summary>
            /// Each element is one bit, so several can be combined and toggled independently in
            /// _DisplayState.
            /// </summary>
            Coconuts = 1 << 0,
            Hand = 1 << 1,
            WaveCounter = 1 << 2,
            ProgressBar = 1 << 3,
            /// <summary>
            /// All combines Coconuts, Hand and ProgressBar but not WaveCounter, so the default
            /// _DisplayState keeps WC_Node hidden until a show command sets that bit.
            /// </summary>
            All = Coconuts | Hand | ProgressBar
        }

        /// <summary>
        /// Assigned in Enter before any widgets are created and cleared in Exit; the coordinate
        /// helpers also convert through it rather than through this.
        /// </summary>
        public static Hud Instance;

        /// <summary>
        /// Bit set of HUD_Elements stored as an int; ToggleHudElements edits it and
        /// UpdateDisplayElements applies it.
        /// </summary>
        private int _DisplayState = (int) HUD_Elements.All;

        private ButtonWidget _RotLabel;
        private ButtonWidget _ReturnCardIcon;
        private ButtonWidget _CancelButton;

        private string _SteakMeterAnimIn;
        private string _SteakMeterAnimIdle;
        private string _SteakMeterAnimOut;

        private CardHand _CardHand;
        private CardWidget _HeldCard;
        private ButtonWidget _CardHandWidget;
        /// <summary>
        /// Offsets that keep the rotate label and return icon displaced from the pointer while they
        /// follow it.
        /// </summary>
        private Vector3 _RotLabelOffset;
        private Vector3 _ReturnCardIconOffset;
        /// <summary>
        /// Touch index that picked up _HeldCard, or -1 when the mouse took it; only a release from
        /// the matching touch places the card.
        /// </summary>
        private int _HeldCardTouch = -1;
        /// <summary>
        /// Z value forced onto the held card so it sits at a fixed depth, read from
        /// held_card_depth.
        /// </summary>
        private float _HeldCardDepth;
        
        private ButtonWidget _CoconutsText;
        private ButtonWidget _CoinsText;
        private float _fShakeTime = 1.0f;	// Shake this long
        private int _iNumShakes = 4;	// For this many iterations
        private float _fShakeDist = 1.0f;
        /// <summary>
        /// Counts down from _fShakeTime after a failed purchase; while it is above zero,
        /// UpdateMoneyShake moves the coconut text.
        /// </summary>
        private float _fShakeRemaining;
        /// <summary>
        /// Resting X of the coconut text; stays null until UpdateMoneyShake first sees the widget,
        /// and OnWeaponBuyFail snaps the text back to it.
        /// </summary>
        private float? _fMoneyOriginalX = null;

        private LoadoutWindow _LoadoutWindow;

        private ButtonWidget _ProgressMeter;
        private ButtonWidget _ProgressMeterBar;
        private WaveDisplay _WaveDisplay;
        private ButtonWidget _SteakMeter;
        

        private ButtonWidget _ReadyButton;
        private ButtonWidget _BackButton;
        private ButtonWidget _StoreButton;
        private ButtonWidget _StoreButtonNewBadge;
        private ButtonWidget _StartBurst;
        private ParticleWidget _CoconutBagEffect;

        /// <summary>
        /// Tray head widgets that SetVisibleDinos has already set up, so each head is positioned
        /// only once.
        /// </summary>
        private List<ButtonWidget> _DinoHeads = new List<ButtonWidget>();

        private Vector4 _ReadyDarkColor = Vector4.One;
        private string _ReadyMeshName = string.Empty;

        private ButtonWidget _CardCount = null;
        /// <summary>
        /// Hand count seen at the last UpdateHandCount, compared with the new count to choose the
        /// grow or shrink animation.
        /// </summary>
        private int _PrevHandCount = 0;
        private string _CardIncreaseAnim = null;
        private string _CardDecreaseAnim = null;

        private string _MoreCardsMsg = "Need 3 cards!";
        private string _TooManyCardsMsg = "Too many cards!";
        private string _TooManyPowersMsg = "Too many powerups!";

        private ButtonWidget _FullShade;
        private ButtonWidget _LoadoutDinoTray;
        private bool _FinishedIntroAnim = false;
        /// <summary>
        /// These timers are decremented in Update; each one fires its action once, when it drops to
        /// zero or below, and is idle while not positive.
        /// </summary>
        private float _PreGameTimer = 0;
        private float _NewDinoPregameTimer = 0;
        private float _IncreaseHandSizeTimer = 0;
        private float _HandSizeResultsScreenDelay = 0;

        private bool _IsMouseOverTray = false;
        private string _TrayIdleMaterial;
        private string _TrayHoverMaterial;

        /// <summary>
        /// Left empty, no tension-group icons are created on the progress meter.
        /// </summary>
        private string _WaveSplosionIcon = "";
        private string _WaveSplosionMessage = "A Huge Wave Is Approaching!";
        private float _WaveSplosionDisplayTime = 3.0f;

        private ButtonWidget _BossSilhouetteWidget;

        /// <summary>
        /// Hand size whose tray node UpdateHandSize last showed, -1 until one is found; its
        /// two-digit form goes into VisibleHandSuffix for node names.
        /// </summary>
        private int _VisibleHandSize = -1;
        private string _VisibleHandSuffix = "";

        /// <summary>
        /// Filled in when the card_tray_in sequence ends, by converting the coconut text's UI
        /// position into world space.
        /// </summary>
        private Vector3 _CoconutBagPosition;
        #endregion

        #region properties
        public int HandCardCount
        {
            // Zero before SetupCardHand runs and after Exit drops the hand.
            get { return _CardHand == null ? 0 : _CardHand.CardCount; }
        }

        public Dictionary<string, int> CardHandList
        {
            get { return _CardHand.GetCardMakeup(); }
        }

        public bool FinishedIntroAnim
        {
            get { return _FinishedIntroAnim; }
        }

        public string WaveSplosionMessage
        {
            get { return _WaveSplosionMessage; }
        }

        public float WaveSplosionDisplayTime
        {
            get { return _WaveSplosionDisplayTime; }
        }

        public string VisibleHandSuffix
        {
            // Two-digit hand size used to build tray node and material names, such as
            // money_node05; UpdateHandSize sets it.
            get { return _VisibleHandSuffix; }
            set { _VisibleHandSuffix = value; }
        }

        public float UIExpectedWidth
        {
            // The width is 1280 for both aspect ratios; only the height changes, 960 on 4:3
            // screens and 720 otherwise.
            get { return Interop.Is4x3() ? 1280.0f : 1280.0f; }
        }
        public float UIExpectedHeight
        {
            get { return Interop.Is4x3() ? 960.0f : 720.0f; }
        }

        //gets the position of the point that the coconuts will arrive
        public Vector3 CoconutBagPosition
        {
            get { return _CoconutBagPosition; }
        }
        #endregion

        #region methods

        public Hud(string config)
            : base(config)
        {
            // Reads tuning values from the panel config; each field's initializer is the default
            // used when its key is absent.
            _fShakeTime = Config.ReadFloat(_PanelData, "shake_time", _fShakeTime);
            _iNumShakes = Config.ReadInt(_PanelData, "num_shakes", _iNumShakes);
            _fShakeDist = Config.ReadFloat(_PanelData, "shake_dist", _fShakeDist);

            _PanelData.SafeGet("equip_more_message", ref _MoreCardsMsg);
            _PanelData.SafeGet("hand_full_message", ref _TooManyCardsMsg);
            _PanelData.SafeGet("too_many_powerups", ref _TooManyPowersMsg);

            _PanelData.SafeGet("ready_mesh_name", ref _ReadyMeshName);
            Json.ReadVector4(_PanelData, "ready_dark_color", ref _ReadyDarkColor);

            _PanelData.SafeGet("wave_splosion_icon", ref _WaveSplosionIcon);
            _PanelData.SafeGet("wave_splosion_message", ref _WaveSplosionMessage);
            _PanelData.SafeGet("wave_splosion_display_time", ref _WaveSplosionDisplayTime);

            _PanelData.SafeGet("held_card_depth", ref _HeldCardDepth);

            _PanelData.SafeGet("tray_idle_material", ref _TrayIdleMaterial);
            _PanelData.SafeGet("tray_hover_material", ref _TrayHoverMaterial);
        }
        public override void Enter()
        {
            base.Enter();

            SetFocusSharing(true); //Need to do this so that mouse click events aren't ignored

            Instance = this;  // Done before any calls to Add, else Load() won't locate us

            //Hide the ready animation until appropriate.
            GetAnimSequence("ready_anim").DisableAllAnims(this);

            // Resets these sequences to their start so that later StartAnimSequence calls play
            // them from the beginning.
            GetAnimSequence("loadout_enter").ResetAllAnims(this, true);
            GetAnimSequence("card_tray_in").ResetAllAnims(this, true);
            GetAnimSequence("heads_in").ResetAllAnims(this, true);
            GetAnimSequence("wave_counter_in").ResetAllAnims(this, true);

            _RotLabel = FindWidget("RotateLabel") as ButtonWidget;
            _ReturnCardIcon = FindWidget("ReturnCardIcon") as ButtonWidget;
            if (_RotLabel != null)
            {
                Json.ReadVector3(_RotLabel.WidgetData, "location_offset", ref _RotLabelOffset);
            }
            if (_ReturnCardIcon != null)
            {
                Json.ReadVector3(_ReturnCardIcon.WidgetData, "location_offset", ref _ReturnCardIconOffset);
            }

            _CancelButton = FindWidget("cancel") as ButtonWidget;
            
            // Wave 0 only fills the counter text; SetWaveInfo passes waves above zero on to
            // _WaveDisplay.
            SetWaveInfo(0, LevelState.Instance.NumDinoWaves);
            OnPlayerMoneyChanged();

            // No card is held yet, so the return icon and rotation label are hidden and the cancel
            // button starts disabled.
            HideCardPlacementFeedback();

            _CardCount = FindAndAssertWidget("hand_count");

            _PanelData.SafeGet("hand_increase_anim", ref _CardIncreaseAnim);
            _PanelData.SafeGet("hand_decrease_anim", ref _CardDecreaseAnim);

            // The ready hit box is enabled again once the card_tray_in sequence ends.
            _ReadyButton = FindAndAssertWidget("ready");
            _ReadyButton.HitBoxEnabled = false; //certain game modes will show this button again

            _BackButton = FindAndAssertWidget("back");
            _BackButton.Disabled = false;
            _StoreButton = FindAndAssertWidget("dinostore");
            // The store stays disabled until the player has unlocked it; the badge also needs a
            // new item in the store.
            _StoreButton.Disabled = !PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_STORE);
            _StoreButtonNewBadge = FindAndAssertWidget("dinostore_badge");
            _StoreButtonNewBadge.Disabled = _StoreButton.Disabled || !PlayerProfile.Instance.HasNewItemInStore;
            _StartBurst = FindAndAssertWidget("start_burst");
            _StartBurst.Disabled = true;
            _CoinsText = FindAndAssertWidget("fossil_coins");
            _CoinsText.Disabled = true;

            _FullShade = FindAndAssertWidget("loadout_fullshade");
            _FullShade.Disabled = false;

            _LoadoutDinoTray = FindAndAssertWidget("loadout_dino_tray");

            _ProgressMeter = FindAndAssertWidget("progress_meter");
            // The bar is a child of the meter; UpdateProgressMeter scales it on X to show
            // progress.
            _ProgressMeterBar = _ProgressMeter.FindAndAssertWidget("bar") as ButtonWidget;
            _WaveDisplay = new WaveDisplay(this);

            _SteakMeter = FindAndAssertWidget("steak_meter");
            _SteakMeter.WidgetData.SafeGet("idle_anim_full_name", ref _SteakMeterAnimIdle);
            _SteakMeter.WidgetData.SafeGet("in_anim_full_name", ref _SteakMeterAnimIn);
            _SteakMeter.WidgetData.SafeGet("out_anim_full_name", ref _SteakMeterAnimOut);

            // In veggie mode the three steak icons take the replacement material, provided the
            // meter config names one.
            if (PlayerProfile.Instance.VeggieModeActive)
            {
                string veggieDecalMatName = null;
                if (_SteakMeter.WidgetData.SafeGet("veggie_material", ref veggieDecalMatName))
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        var steakIcon = _SteakMeter.FindWidget("steak_" + i) as ButtonWidget;
                        steakIcon.SetMaterial(veggieDecalMatName, "steak");
                    }
                }
            }

			// The dynamite and BBQ nodes mark lost steaks, so they start hidden and every steak
			// icon starts in its in state.
			_SteakMeter.SetNodeVisibility("Dynamite01", false);
            _SteakMeter.SetNodeVisibility("Dynamite02", false);
			_SteakMeter.SetNodeVisibility("BBQ", false);
			for (int i = 1; i <= 3; i++)
			{
				var steakIcon = _SteakMeter.FindAndAssertWidget("steak_" + i) as ButtonWidget;
				steakIcon.SetState("in");
			}

            _CardHandWidget = FindAndAssertWidget("cardhand");
            _CardHandWidget.Disabled = false;
            // Sizes the tray without showing it; this sets VisibleHandSuffix, which the attach
            // node names below depend on. For example, hand size 5 gives money_node05.
            UpdateHandSize(PlayerProfile.Instance.HandSize, false);
            JsonData moneyTextMessage = new JsonData(JsonType.Object);
            moneyTextMessage["style"] = "hud_money_text";
            moneyTextMessage["parent_widget"] = "cardhand";
            moneyTextMessage["attach"] = "money_node" + VisibleHandSuffix;

            // The money text is created through HandleMessage under the cardhand widget, so it is
            // then looked up from _CardHandWidget rather than from the panel.
            HandleMessage(new Message("create_widget", moneyTextMessage));

            _CoconutsText = _CardHandWidget.FindAndAssertWidget("money_text") as ButtonWidget;
            _CoconutsText.Disabled = true;

            JsonData coconutBagEffect = base.PanelData["coconut_bag_effect"].Clone(true);
            coconutBagEffect["attach"] = "money_node" + VisibleHandSuffix;
            HandleMessage(new Message("create_widget", coconutBagEffect));
            _CoconutBagEffect = _CardHandWidget.FindAndAssertWidget("coconut_bag_effect") as ParticleWidget;
            // The bag effect stays stopped until a resource_arrived message starts it.
            _CoconutBagEffect.Stop();

            Tutorial.InitTutorial();
			
            // A challenge level or an automatic equip counts as an imported layout; in that case
            // SetupLoadout is skipped and _LoadoutWindow stays null.
            bool hasImportedLayout = GameState.Instance.IsChallenge || CheckForAutoEquip();

            // The hand must exist before UpdateHandCount, which returns early while it is null.
            SetupCardHand();
            UpdateHandCount();
            SetupProgressMeterIcons();

            // The boss silhouette stays hidden until SetVisibleDinos shows a boss.
            SetNodeVisibility((string)_PanelData["boss_silhouette_hide_node"], true);
            _BossSilhouetteWidget = FindAndAssertWidget("boss_silhouette");
            _BossSilhouetteWidget.Disabled = true;

            if (!hasImportedLayout)
            {
                SetupLoadout();
            }

            // Starts pregame_in; OnAnimationEnded sets the intro timers when its last animation
            // ends.
            ShowPreGame();

            UpdateCoinsCount();
            UpdateDisplayElements();

            // Asks the game to check whether it can start, now that the panel exists; it is asked
            // again when pregame_out ends.
            if (Game.Instance != null)
                Game.Instance.CheckStartGame();
        }

        /// <summary>
        /// Shows one HandSizeNN_Node in the tray for the given size and records it in
        /// _VisibleHandSize and VisibleHandSuffix. A debug_hand_size entry in the card_hand config
        /// overrides the argument.
        /// </summary>
        private void UpdateHandSize(int handSize, bool abShowHand = true)
        {
            _CardHandWidget.SetNodeVisibility("Tray_Master_Node", abShowHand);
            var hudData = base.PanelData["card_hand"];
            hudData.SafeGet("debug_hand_size", ref handSize);
            
            _VisibleHandSize = -1;

            // Walks MIN_HAND to MAX_HAND and shows the node for the exact size; if
            // SetNodeVisibility does not report that node, each larger size stays a candidate
            // until one is recorded. Example: with sizes 3 to 8 and handSize 5, HandSize05_Node is
            // shown and recorded, and 6 to 8 are hidden; had 05 not been reported, HandSize06_Node
            // would be tried next.
            for (int i = GameConfig.Instance.MIN_HAND; i <= GameConfig.Instance.MAX_HAND; i++)
            {
                bool shouldBeVisible = i == handSize;
                shouldBeVisible |= i > handSize && _VisibleHandSize == -1;

                bool isVisible = _CardHandWidget.SetNodeVisibility("HandSize" + i.ToString("00") + "_Node", shouldBeVisible && abShowHand);
                if (shouldBeVisible && isVisible)
                {
                    _VisibleHandSize = i;
                }
            }

            // If no node was recorded, the suffix is formatted from -1 and becomes -01.
            VisibleHandSuffix = _VisibleHandSize.ToString("00");
        }

        public override void HandleMessage(Message msg)
        {
            // Every message reaches the base panel and PlayerStateLevel before the HUD's own cases
            // run.
            base.HandleMessage(msg);

            PlayerStateLevel.Instance.HandleMessage(msg);

            switch (msg.MessageType)
            {
                case "resource_arrived":
                    _CoconutBagEffect.Start();
                    break;
                case "gift_card_in_position":
                    OnGiftCardInPosition(msg.Data);
                    break;
                case "updateInventory_response":
                case "purchaseItem_response":
                    if (msg.IsError)
                    {
                        // if our API call didn't succeed, we need to reset the loadout
                        _LoadoutWindow.UpdateCardBank();
                    }
                    break;
                // After card intros, a plain card re-enables the loadout buttons, an outfit unlock
                // goes straight to results, and any other unlock starts the reward card effects.
                case "card_intros_finished":
                    if (!(bool)msg.Data["was_unlock"])
                    {
                        HideInfoWindow();
                    }
                    else if ((bool)msg.Data["is_outfit_unlock"])
                    {
                        FlowManager.GotoScreen("win_results_screen");
                    }
                    else
                    {
                        StartNewCardEffects();
                    }
                    break;
                case "gift_card_in_hand":
                    OnGiftCardInHand();
                    break;
                case "dino_intros_finished":
                    // The same message ends either the pregame intro, while it is still running,
                    // or a dino info window opened later from the loadout.
                    if (_FinishedIntroAnim)
                    {
                        HideInfoWindow();
                    }
                    else
                    {
                        HidePreGame();
                    }
                    break;
            }
        }

        public void OnGiftCardInPosition(JsonData aMsgData)
        {
            // Expects from_entity to be a positive id and arrive_data to be an object mapping
            // component names to their configs; each component is added to that entity.
            // WaitForCard is cleared even when arrive_data is absent.
            int id = 0;
            JsonData componentsData = null;

            aMsgData.SafeGet("from_entity", ref id);
            if (aMsgData.SafeGet("arrive_data", ref componentsData))
            {
                Logger.Assert(componentsData.IsObject && id > 0, "Invalid info for add_component message! " + aMsgData.ToString());

                foreach (string componentName in componentsData.Keys)
                {
                    var componentData = componentsData[componentName];
                    EntityManager.AddComponentFromConfig(new Entity((uint)id), componentName, componentData);
                }
            }
            Game.Instance.WaitForCard = false;
        }

        /// <summary>
        /// Should be called after a card shower that gives new cards; the newly
        /// unlocked card is added to the amount that are visible.
        /// </summary>
        public void UpdateLoadoutAfterPurchase(string asCardId)
        {
            _LoadoutWindow.AddMissingCardData(asCardId);
        }

        public void RefreshLoadoutAfterStore()
        {
            // Runs on return from the store: it replays the loadout card animations, refreshes the
            // coins, clears the new-item badge and restarts the intro music.
            _LoadoutWindow.StartUpEnterAnims();
            UpdateCoinsCount();
            _StoreButtonNewBadge.Disabled = true;
            UpdateLoadoutWidgetsStatus();
            MusicMgr.PlayLevelIntroMusic();
        }

        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            base.HandleWidgetPress(name, controllerNum, buttonNum);

            //Handle the buttons in the pregame
            if (!Game.Instance.GameStarted)
            {
                HandlePreGameWidgetPress(name);
            }
            else //handle buttons shown after game starts
            {
                if (name == "pause_button")
                {
                    PausePanel pausePanel = FlowManager.FindPanel("pause_panel") as PausePanel;
                    if (pausePanel != null)
                    {
                        pausePanel.Close();
                    }
                    else
                    {
                        FlowManager.GotoScreen("pause_screen");
                    }
                }
            }
        }

        public override bool HandleWidgetTouch(int touchIndex, string name)
        {
            base.HandleWidgetTouch(touchIndex, name);

            // Nothing is picked up while another card is already held; a touch on a hand card
            // starts a purchase with that touch index.
            if (_HeldCard != null)
            {
                return false;
            }

            for (int i = 0; i < _CardHand.CardCount; i++)
            {
                if (name == _CardHand[i].Name)
                {
                    AttemptPurchase(_CardHand[i], touchIndex);
                    return true;
                }
            }
            return false;
        }

		public override bool OnTouchEnded(int touchIndex, int x, int y)
		{
			//if the card is following the finger, resolve it.
			if (_HeldCard != null)
			{
                // Only the touch that picked up the card places it. The release point is cast into
                // the world and turned into a grid cell, and if Game refuses the block there, the
                // card goes back to the hand. Any touch end is consumed while a card is held.
                if (touchIndex == _HeldCardTouch)
                {
                    Vector3 insertPos = Game.Instance.CastAtWorld(x, y);
                    Point gridPos = LevelState.Instance.PosToGrid(insertPos);

                    if (!Game.Instance.HandleBlock(gridPos))
                    {
                        CancelTowerBuild();
                    }
			    }
			    return true;
			}
			return false;
		}

        public override bool OnLeftMouseClick(int x, int y)
        {
            base.OnLeftMouseClick(x, y);

            // Clicks are ignored while updates are paused, the game is paused or the game is over;
            // during play, a click on a card starts a mouse purchase with touch index -1.
            if (UpdatesPaused || Game.Instance.IsGameOver || Game.Instance.IsPaused)
            {
                return false;
            }

            if (!Game.Instance.IsGameOver && Game.Instance.GameStarted)
            {
                CardWidget hoverCard = _CardHand.HandleCardClick(x, y);

                if (hoverCard != null)
                {
                    AttemptPurchase(hoverCard, -1);
                    return true;
                }
            }
            return false;
        }

        public override void Exit()
        {
            // Drops the panel's references to the held card, hand and loadout and clears Instance
            // before base.Exit; the loadout cards are destroyed before the window reference is
            // dropped.
            _HeldCard = null;
            
            _CardHand = null;

            Instance = null;

            if (_LoadoutWindow != null)
            {
                _LoadoutWindow.DestroyCards();
            }
            _LoadoutWindow = null;

            _DinoHeads.Clear();

            Tutorial.CleanUpTutorial();
            
            base.Exit();
        }

        public void FindItemsToLoad()
        {
            // Lists assets to load ahead of use: the wave icon when one is configured, and the
            // three effect widgets that are created at run time.
            string iconFile = null;
            if (_PanelData.SafeGet("wave_splosion_icon", ref iconFile))
            {
                Load(iconFile);
            }

            LoadWidget("new_dino_pregame_effect");
            LoadWidget("coconut_bag_effect");
            LoadWidget("handsize_increase_effect");
        }

        // /// <summary>
        // /// Called by FlowManager, do not call directly
        // /// </summary>
        public override void Update(float t, float dt)
        {
            // Nothing advances while updates are paused, including the pregame and reward timers.
            if (UpdatesPaused)
            {
                return;
            }
            
            base.Update(t, dt);

            if (_CardHand != null)
            {
                _CardHand.Update(t, dt);
            }
            if (_LoadoutWindow != null)
            {
                _LoadoutWindow.Update(t, dt);
            }

            UpdateMoneyShake(t, dt);

            // Set when pregame_in ends; when this delay (default 1 second) expires,
            // SetVisibleDinos(false) brings in the dinos the player has not seen yet.
            if (_NewDinoPregameTimer > 0)
            {
                _NewDinoPregameTimer -= dt;
                if (_NewDinoPregameTimer <= 0)
                {
                    SetVisibleDinos(false);
                }
            }

            // When the pregame display time (default 2 seconds) runs out, the intro panel takes
            // over if the level has unseen dinos, and its dino_intros_finished message hides the
            // pregame later. Otherwise the pregame is hidden at once.
            if (_PreGameTimer > 0)
            {
                _PreGameTimer -= dt;
                if (_PreGameTimer <= 0)
                {
                    if (LevelState.Instance.HasUnseenDinosInLevel(0))
                    {
                        var unlockDinoPanel = FlowManager.FindPanel("loadout_dino_intro_panel") as UnlockDinoPanel;
                        unlockDinoPanel.SetupUnseenDinos();
                    }
                    else
                    {
                        HidePreGame();
                    }
                }
            }

            // Set by OnGiftCardInHand; when it expires, the tray grows one size and
            // IncreaseHandSize starts the results delay.
            if (_IncreaseHandSizeTimer > 0)
            {
                _IncreaseHandSizeTimer -= dt;
                if (_IncreaseHandSizeTimer <= 0)
                {
                    IncreaseHandSize();
                }
            }

            // Last step of the hand-size reward: the results screen opens once this delay ends.
            if (_HandSizeResultsScreenDelay > 0)
            {
                _HandSizeResultsScreenDelay -= dt;
                if (_HandSizeResultsScreenDelay <= 0)
                {
                    FlowManager.GotoScreen("win_results_screen");
                }
            }
        }

        public override void OnAnimationEnded(string asAnimName, JsonData aData)
        {
            base.OnAnimationEnded(asAnimName, aData);

            // Names starting with steak_meter are meter animations; only the configured in
            // animation triggers an action there.
            if (asAnimName.StartsWith("steak_meter"))
            {
                OnSteakMeterAnimEnded(asAnimName);
            }

            if (_LoadoutWindow != null)
            {
                // The end of the last animation in any loadout sequence ends the window's
                // transition, which ToggleLoadout waits for; after loadout_enter, the card
                // animations also start.
                if (GetLastAnimInSequence("loadout_show").CheckAnimationEndedMsg(asAnimName, aData) || 
                    GetLastAnimInSequence("loadout_hide").CheckAnimationEndedMsg(asAnimName, aData) ||
                    GetLastAnimInSequence("loadout_enter").CheckAnimationEndedMsg(asAnimName, aData) ||
                    GetLastAnimInSequence("loadout_exit").CheckAnimationEndedMsg(asAnimName, aData))
                {
                    _LoadoutWindow.InTransition = false;

                    if (GetLastAnimInSequence("loadout_enter").CheckAnimationEndedMsg(asAnimName, aData))
                    {
                        _LoadoutWindow.StartUpEnterAnims();
                    }
                }
            }

            // pregame_in, pregame_out and card_tray_in are checked in turn, and each one drives
            // the next intro step.
            if (GetLastAnimInSequence("pregame_in").CheckAnimationEndedMsg(asAnimName, aData))
            {
                // Both timers start together, so unseen dinos appear after new_dino_pregame_delay
                // while the whole intro waits for pregame_display_time.
                _NewDinoPregameTimer = Json.ReadFloat(_PanelData, "new_dino_pregame_delay", 1.0f);
                _PreGameTimer = Json.ReadFloat(_PanelData, "pregame_display_time", 2.0f);

                SetVisibleDinos();
            }
            else if (GetLastAnimInSequence("pregame_out").CheckAnimationEndedMsg(asAnimName, aData))
            {
                // Marks the intro as done, so a later dino_intros_finished closes an info window
                // instead of the pregame; then the game is asked to try starting.
                _FinishedIntroAnim = true;
                Game.Instance.CheckStartGame();
            }
            else if (GetLastAnimInSequence("card_tray_in").CheckAnimationEndedMsg(asAnimName, aData))
            {
                // Store the current coordinate of the tray's hole
                _CoconutBagPosition = UIPointToWorldPos(_CoconutsText.GetWorldPosition());

                // The ready button takes clicks only once the tray has arrived.
                _ReadyButton.HitBoxEnabled = true;
            }
        }

        public void ToggleHudElements(string asCommand)
        {
            // Takes commands such as hide_coconuts or show_hand: anything starting with hide
            // clears bits, and anything else sets them. The element name starts at character 5, so
            // prefix and separator must total exactly five characters. Enum.Parse ignores case
            // here and throws when the name is not an element. Example: hide_hand clears bit 2.
            bool hide = asCommand.StartsWith("hide");
            var elementToToggle = (HUD_Elements)System.Enum.Parse(typeof(HUD_Elements), asCommand.Substring(5), true);

            if (hide)
            {
                _DisplayState &= ~((int)elementToToggle);
            }
            else
            {
                _DisplayState |= (int)elementToToggle;
            }

            UpdateDisplayElements();
        }

        public bool IsElementEnabled(HUD_Elements element)
        {
            // True only when every bit of the element is set, so None, which has no bits, always
            // counts as enabled, and All needs all three of its bits.
            return (_DisplayState & (int) element) == (int) element;
        }

        public void UpdateDisplayElements()
        {
            // Coconuts and the progress bar also need the game to have started, so during the
            // loadout they stay hidden whatever their bits say.
            bool showCoconuts = ((_DisplayState & (int) HUD_Elements.Coconuts) != 0) && Game.Instance.GameStarted;
            bool showHand = ((_DisplayState & (int) HUD_Elements.Hand) != 0);
            bool showWaveCounter = ((_DisplayState & (int)HUD_Elements.WaveCounter) != 0);
            bool showProgressBar = ((_DisplayState & (int) HUD_Elements.ProgressBar) != 0) && Game.Instance.GameStarted;

			SetNodeVisibility("WC_Node", showWaveCounter);

			// Reshowing the tray also recomputes VisibleHandSuffix, which the slot and coconut
			// node names below use.
			UpdateHandSize(PlayerProfile.Instance.HandSize, showHand);
			
			_CardHandWidget.SetNodeVisibility("Slot_HandSize" + VisibleHandSuffix, showCoconuts);
			_CardHandWidget.SetNodeVisibility("Coco_HandSize" + VisibleHandSuffix, showCoconuts);
            _CoconutsText.Disabled = !showCoconuts;

            if (_CardHand != null)
            {
                _CardHand.ToggleCardsVisibility(showHand);

                // Card hit boxes are active during play, or before it only while the loadout
                // window has focus.
                if (showHand)
				{
					_CardHand.SetCardHitBoxesEnabled(Game.Instance.GameStarted || _LoadoutWindow!= null && _LoadoutWindow.IsInFocus);
				}
			}
            _ProgressMeter.Disabled = !showProgressBar;
        }
    

                
        public void ShowPauseButton(bool aShow)
        {
            // Does nothing when the panel has no pause_button widget.
            ButtonWidget pauseButton = FindWidget("pause_button") as ButtonWidget;
            if (pauseButton != null)
            {
                pauseButton.Disabled = !aShow;
            }
        }


        /// <summary>
        /// Updates the UI for the steak meter to reflect the current state
        /// </summary>
        /// <param name="aiNumberOfSteaksLeft"></param>
        public void OnSteaksLeftChange(int aiNumberOfSteaksLeft)
		{
            // Instantly Reset all to missed
            for (int i = 1; i < 3-aiNumberOfSteaksLeft; i++)
			{
                // The loop runs while i < 3 minus the steaks left: with 2 left it runs zero times,
                // with 1 left it disables steak_1, and with 0 left steak_1 and steak_2.
                ButtonWidget iconWidget = _SteakMeter.FindWidget("steak_" + i) as ButtonWidget;
                iconWidget.Disabled = true;
            }

            // Two steaks left replays the meter's in state, whose end OnSteakMeterAnimEnded
            // handles; fewer show the loss directly.
            if (aiNumberOfSteaksLeft == 2)
            {
                _SteakMeter.SetState("in");
            }
            else
            {
                _SteakMeter.SetNodeVisibility("Dynamite01", true);
                // These checks read LevelState.Instance.NumSteaksLeft rather than the argument, so
                // it must already hold the new count. With 1 left Dynamite02 is shown and steak_2
                // falls; with 0 left BBQ is shown and steak_3 falls.
                if (LevelState.Instance.NumSteaksLeft == 1)
                {
                    _SteakMeter.SetNodeVisibility("Dynamite02", true);
                }
                else if (LevelState.Instance.NumSteaksLeft == 0)
                {
                    _SteakMeter.SetNodeVisibility("BBQ", true);
                }

                var steakLostIcon = _SteakMeter.FindAndAssertWidget("steak_" + (3 - LevelState.Instance.NumSteaksLeft)) as ButtonWidget;
                steakLostIcon.SetState("fall");
            }
        }

        /// <summary>
        /// Allows HUD to notice when a steak meter item has completed its in animation. 
        /// That way the "fall" idle animation can be run by the children, while the meter itself moves by. 
        /// The meter should not play it's own idle animation.
        /// When an animation is name_in, this is run at start of IN and OUT
        /// </summary>
        /// <param name="asAnimName"></param>
        public void OnSteakMeterAnimEnded(string asAnimName)
        {
            // Three steaks is a full meter; any fewer means at least one was lost.
            bool weLostASteak = LevelState.Instance.NumSteaksLeft < 3;

            if (asAnimName == _SteakMeterAnimIn)
            {
                if (weLostASteak)
                {
                    _SteakMeter.SetNodeVisibility("Dynamite01", true);

                    // The falling icon is numbered 3 minus the steaks left; for example, 2 left
                    // gives steak_1.
                    var steakLostIcon = _SteakMeter.FindAndAssertWidget("steak_" + (3 - LevelState.Instance.NumSteaksLeft)) as ButtonWidget;
                    steakLostIcon.SetState("fall");
                }

                // Either way, the meter itself switches to stay_idle once its in animation ends.
                _SteakMeter.SetState("stay_idle");
            }
        }

        public void HandleSteakMeterEvent(string asAnimName)
        {
            switch (asAnimName)
            {
                case "veggie_01":
                case "steak_01":
                case "veggie_02":
                case "steak_02":
                case "veggie_03":
                case "steak_03":
                 
                break;
            }
        }


        private void HandlePreGameWidgetPress(string name)
        {
            // Pregame-only handler, asserted to run before the game starts.
            Logger.Assert(!Game.Instance.GameStarted,
                          "HandlePreGameWidgetPress should not be called once the game has started!");

            //Check to see if we're hitting a card in the tray
            if ((_CardHand.HoverCard != null) && (name == _CardHand.HoverCard.Name))
            {
                // A press on the tray card under the pointer unequips it, and this takes priority
                // over every named button.
                UnequipCard(_CardHand.HoverCard);
            }
            else
            {
                // These name checks use Contains, so any widget whose name includes infobutton_ or
                // dinohead_ goes to those handlers.
                if (name.Contains("infobutton_"))
                {
                    OnInfoPressed(name);
                }
                else if (name.Contains("dinohead_"))
                {
                    OnDinoPressed(name);
                }
                else
                {
                    switch (name)
                    {
                        case "ready":
                            OnReadyPressed(false);
                            break;
                        case "dinostore":
                        {
                            // Saves the current hand to the profile's StoredLoadout, which
                            // HandleStoredLoadout reads to re-equip cards.
                            StoreLoadoutInfo();
                            Tutorial.CheckTutorialEvent("go_to_store");
                            Interop.StopAllSounds();
                            Interop.PlaySoundCue("screen_transition");
                            DinoStorePanel.AddStoreToScreen();
                            break;
                        }
                        case "back":
                        {
                            Interop.StopAllSounds();
                            Interop.PlaySoundCue("screen_transition");
                            // The target is chosen in order: the title screen by default, then
                            // level select once it is unlocked, then the challenges screen for a
                            // challenge, which also leaves the game state.
                            string nextScreen = "loading_title_screen";
                            if (PlayerProfile.Instance.UnlockedLevelSelect)
                            {
                                nextScreen = "loading_levelselect";
                            }
                            if (GameState.Instance.IsChallenge)
                            {
                                GameState.Instance.LeaveGame();
                                nextScreen = "loading_challenges_screen";
                            }
                            FlowManager.GotoScreen(nextScreen);
                            break;
                        }
                        case "show_hide_loadout":
                            ToggleLoadout();
                            break;
                    }
                }
            }
        }

        private bool CheckForAutoEquip()
        {
            // Returns true when a level-specific loadout was equipped, or when the loadout feature
            // is still locked outside a challenge and the tower deck is filled up to the hand
            // size; false leaves the player to build a loadout.
            bool hasLoadout = PlayerProfile.Instance.EquipAutomaticLevelLoadout();

            //If we're here, then we don't have an "auto-equipped" loadout, and we might be trying to import an older one
            if (!hasLoadout && !PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_LOADOUT) && !GameState.Instance.IsChallenge)
            {
                PlayerProfile.Instance.AutoEquipTowerDeck(PlayerProfile.Instance.HandSize);
                hasLoadout = true;
            }

            return hasLoadout;
        }

        private void SetupCardHand()
        {
            //build our hand
            if (PlayerProfile.Instance.TowerDeck.Count > 0)
            {
                // Expands TowerDeck's id-to-count pairs into one CardInfo per copy; for example,
                // {A:2, B:1} gives A, A, B. An empty deck creates an empty hand.
                List<CardInfo> initData = new List<CardInfo>();

                foreach (KeyValuePair<string, int> cardEntry in PlayerProfile.Instance.TowerDeck)
                {
                    CardInfo cardInfo = CardManager.Instance.GetCardByID(cardEntry.Key);
                    for (int i = 0; i < cardEntry.Value; i++)
                    {
                        initData.Add(cardInfo);
                    }
                }
                _CardHand = new CardHand(this, initData);
            }
            else
            {
                _CardHand = new CardHand(this, null);
            }

            // Hit boxes start off; UpdateDisplayElements, EnterLoadout and ExitLoadout turn them
            // on when cards may be picked.
            _CardHand.SetCardHitBoxesEnabled(false); //#4194: Must initialize hitboxes off so that they are updated later
        }

        private void SetupLoadout()
        {
            // The window is always created here, but its card bank is filled only outside
            // challenges, once the loadout is unlocked and the tutorial does not skip the pregame.
            // A tutorial-required card is equipped only when no stored loadout exists.
            _LoadoutWindow = new LoadoutWindow(this);

            //If player has already seen loadout, make the loadout tray visible
			if (!GameState.Instance.IsChallenge && PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_LOADOUT) && !Tutorial.Instance.ShouldSkipPregame)
            {
                _LoadoutWindow.UpdateCardBank();
                bool hasLoadout = HandleStoredLoadout();
                if (!hasLoadout && Tutorial.Instance.RequiredCardTypeForLoadout != string.Empty)
                {
                    EquipCard(_LoadoutWindow.GetStackByID(Tutorial.Instance.RequiredCardTypeForLoadout));
                }
            }
        }

        /// <summary>
        /// Adds a card to the hand, if the player's purchased one
        /// </summary>
        /// <param name="card"></param>
        public bool EquipCard(CardWidget card)
        {
            bool didSucceed = false;

            // The hand may not exceed the profile's hand size; with a full hand, only the refusal
            // sound plays and failure is reported.
            if (_CardHand.CardCount >= PlayerProfile.Instance.HandSize)
            {
                Interop.PlaySoundCue("neg_click");
            }
			else
			{
				CardWidget cardCreated = _CardHand.CreateCard(CardManager.Instance.GetCardByID(card.CardInfo.ID));
                // The new card starts at the bank card's position, expressed relative to the
                // card_hand node.
                cardCreated.Position = card.WorldPosition - GetNodeWorldPosition("card_hand");
                didSucceed = true;
            }

            // Counter, bank colors and ready button are refreshed whether or not the equip
            // succeeded.
            UpdateLoadoutWidgetsStatus();

            if (didSucceed)
            {
                Tutorial.CheckTutorialEvent("equip_card");
                Tutorial.CheckTutorialEvent("equip_card_" + card.CardID);
            }
            else
            {
                Tutorial.CheckTutorialEvent("failed_card_equip");
            }

            return didSucceed;
        }

        private void UnequipCard(CardWidget card)
        {
            // Unequipping is blocked in challenges and before the loadout is unlocked.
            if (GameState.Instance.IsChallenge || !PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_LOADOUT))
            {
                return;
            }

            // The tutorial-required card can leave the hand only when another copy stays. With two
            // copies either one may be removed; with one, a message explains why it must stay.
            if (Tutorial.Instance.RequiredCardTypeForLoadout == card.CardID)
            {
                bool alreadyEquipped = false;
                for (int i = 0; i < _CardHand.CardCount; i++)
                {
                    alreadyEquipped = alreadyEquipped || (_CardHand[i] != card && _CardHand[i].CardID == card.CardID);
                }

                if (!alreadyEquipped)
                {
                    Interop.PlaySoundCue("neg_click");
                    MessagesPanel.Standard.DisplayMessage(Tutorial.Instance.GetTutString("unequip_required_loadout_card_" + card.CardID), "text", 2f, false, true, false, false);
                    return;
                }
            }
            Interop.PlaySoundCue("unequip_card");
            _CardHand.RemoveCard(card);
            RemoveWidget(card);
            UpdateLoadoutWidgetsStatus();

            Tutorial.CheckTutorialEvent("unequip_card");

            if (HandCardCount <= 0)
            {
                // NOTE: Passing 0,0 will force the tray to change immediately
                UpdateTrayHover(0, 0);
            }
        }

        /// <summary>
        /// Updates the _CardCount node, and the appearance of cards in the Loadout Window
        /// </summary>
        public void UpdateLoadoutWidgetsStatus()
        {
            // UpdateHandCount sets _PrevHandCount to the current count before the colors are
            // updated, so the flag passed is true exactly when the hand is full.
            UpdateHandCount();

            if (_LoadoutWindow != null)
            {
                _LoadoutWindow.UpdateCardBankColors(_CardHand, _PrevHandCount == PlayerProfile.Instance.HandSize);
            }

            UpdateReadyButton();
        }
        private void OnReadyPressed(bool abIsQuickStart)
        {
            // A quick start, used when the tutorial skips the pregame, bypasses the tutorial gate,
            // the minimum hand check and the start sound.
            if (!abIsQuickStart)
            {
                // Can't progress until tutorial says we can
                if (!Tutorial.Instance.CanPressLoadoutReadyButton)
                {
                    Interop.PlaySoundCue("neg_click");
                    return;
                }
                else if (_CardHand.CardCount < GameConfig.Instance.MIN_HAND)
                {
                    Interop.PlaySoundCue("neg_click");
                    MessagesPanel.Standard.DisplayMessage(_MoreCardsMsg, "text", 2f, false, true, false, false);
                    return;
                }
                else
                {
                    Interop.PlaySoundCue("loadout_start_game");
                }
            }
            // Removes the shade, recolors cards by affordability and shows the starting coconuts,
            // then closes the loadout before the level launches.
            _FullShade.Disabled = true;
            _CardHand.UpdateModColors(false);

            _CoconutsText.SetText(PlayerStateLevel.Instance.NumNuts.ToString());
            ExitLoadout();
            LaunchLevel();
        }

        private void LaunchLevel()
        {
            var bbqs = EntityManager.GetAllComponents<BBQ>();
            Logger.Assert(bbqs != null, "Couldn't find the BBQ!");
            // Only the first BBQ component found plays its intro.
            BBQ bbq = bbqs[0];
            bbq.PlayIntroAnim();

            LevelState.Instance.StartLevel();
            // Display flags are applied again once the level has started.
            UpdateDisplayElements();
            Tutorial.CheckTutorialEvent("ready_button_pressed");
        }

        public void StoreLoadoutInfo()
        {
            JsonData loadout = new JsonData(JsonType.Object);
            // Counts the hand's cards by id; for example, hand A, B, A gives {A:2, B:1}. The same
            // object becomes the profile's StoredLoadout and the challenge creation loadout.
            for (int index = 0; index < _CardHand.CardCount; index++)
            {
                CardWidget card = _CardHand[index];
                string cardId = card.CardInfo.ID;
                if (loadout.Contains(cardId))
                {
                    loadout[cardId] = (int)loadout[cardId] + 1;
                }
                else
                {
                    loadout[cardId] = 1;
                }
            }
            PlayerProfile.Instance.StoredLoadout = loadout;
            LevelState.Instance.InfoForChallengeCreation["loadout"] = loadout;
        }

        private void UpdateHandCount()
        {
            if (_CardHand == null)
            {
                return;
            }

            // Shows count over limit. In a challenge the limit shown is the count itself, e.g.
            // 4/4; otherwise it is the profile hand size, e.g. 3/5.
            string handText = _CardHand.CardCount + "/" + (GameState.Instance.IsChallenge ? _CardHand.CardCount : PlayerProfile.Instance.HandSize);
            _CardCount.SetText(handText);

            // Growth or shrink since the last call plays the matching sequence when the panel
            // defines it; an unchanged count plays nothing.
            if (_CardHand.CardCount > _PrevHandCount && HasAnimSequence("card_hand_increase"))
            {
                StartAnimSequence("card_hand_increase", false);
            }
            else if (_CardHand.CardCount < _PrevHandCount && HasAnimSequence("card_hand_decrease"))
            {
                StartAnimSequence("card_hand_decrease", false);
            }

            _PrevHandCount = _CardHand.CardCount;

            // Raises one tutorial event per count, such as card_count_3.
            Tutorial.CheckTutorialEvent("card_count_" + _CardHand.CardCount);
        }

        private void UpdateReadyButton()
        {
            if ((_ReadyButton == null) || (_CardHand == null))
            {
                return;
            }

            // While the hand is under MIN_HAND or the tutorial blocks it, the button is dimmed
            // with the configured dark color and its burst is hidden; otherwise the ready
            // animation plays at full color.
            if (_CardHand.CardCount < GameConfig.Instance.MIN_HAND || !Tutorial.Instance.CanPressLoadoutReadyButton)
            {
                GetAnimSequence("ready_anim").DisableAllAnims(this);
                _ReadyButton.SetModColor(_ReadyMeshName, _ReadyDarkColor);
                _StartBurst.Disabled = true;
            }
            else
            {
                StartAnimSequence("ready_anim", false);
                _ReadyButton.SetModColor(_ReadyMeshName, Vector4.One);
                _StartBurst.Disabled = false;
            }
        }

        // Used in engine_shell.lua to remove coconut preview widgets
        public void RequestRemoveWidget(ButtonWidget widget)
        {
            RemoveWidget(widget);
        }

        public void ExitLoadout()
        {
            ButtonWidget readyButton = FindWidget("ready") as ButtonWidget;
            if (readyButton != null)
                readyButton.HitBoxEnabled = false;

            // The loadout hand counter is hidden for play.
            _CardCount.Disabled = true;

            if (_LoadoutWindow != null)
            {
                _LoadoutWindow.Exit();
            }

            if (!Tutorial.Instance.ShouldSkipPregame)
            {
                StartAnimSequence("heads_out");
            }

            // Focus sharing, turned off by EnterLoadout, is restored for play so that mouse clicks
            // reach this panel.
            SetFocusSharing(true);

            // Cards become pickable for play.
            _CardHand.SetCardHitBoxesEnabled(true);

            StartAnimSequence("wave_counter_in");

            StartAnimSequence("nav_out");

            _LoadoutDinoTray.Disabled = true;

            _StartBurst.Disabled = true;
        }

        public void EnterLoadout()
        {
            SetFocusSharing(false);
            StartAnimSequence("card_tray_in", false);
            // The coin counter shows when the level can drop coins or the store is unlocked.
            if (LevelState.Instance.CanDropCoins || PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_STORE))
            {
                _CoinsText.Disabled = false;
                _CoinsText.SetState("enter");
            }

            Tutorial.CheckTutorialEvent("enter_loadout");

            // Every dino in the level is marked as seen once the loadout opens.
            List<string> dinoIds = LevelState.Instance.DinoCategoryList;
            foreach (string dinoId in dinoIds)
            {
                PlayerProfile.Instance.MarkDinoAsSeen(dinoId);
            }

            // When the tutorial skips the pregame, the loadout buttons are disabled, an empty hand
            // is filled automatically, and the level starts with a quick start.
            if (Tutorial.Instance.ShouldSkipPregame)
            {
                _ReadyButton.Disabled = true;
                _BackButton.Disabled = true;
                _StoreButton.Disabled = true;
                _StoreButtonNewBadge.Disabled = true;
                _CardCount.Disabled = true;

                if ((_CardHand == null) || (_CardHand.CardCount == 0))
                {
                    // SetupCardHand runs again after the auto-equip so the new tower deck becomes
                    // the hand.
                    PlayerProfile.Instance.AutoEquipTowerDeck(PlayerProfile.Instance.HandSize);
                    SetupCardHand();
                }

                OnReadyPressed(true);
            }
            else
            {
                StartAnimSequence("heads_in", false);

                // The window enters only when one was created and the loadout is unlocked.
                if (_LoadoutWindow != null && PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_LOADOUT))
                {
                    _LoadoutWindow.Enter();
                    _CardHand.SetCardHitBoxesEnabled(true);
                }
                UpdateLoadoutWidgetsStatus();
            }
        }

        private void ToggleLoadout()
        {   
            // Ignored when there is no window or while a show or hide sequence runs;
            // OnAnimationEnded clears InTransition.
            if (_LoadoutWindow == null || _LoadoutWindow.InTransition)
            {
                return;
            }

            _LoadoutWindow.ToggleHidden();

            // Navigation buttons take clicks only while the window is shown; the store also needs
            // to be unlocked.
            _ReadyButton.HitBoxEnabled = !_LoadoutWindow.IsHidden;
            _BackButton.HitBoxEnabled = !_LoadoutWindow.IsHidden;
            _StoreButton.HitBoxEnabled = !_LoadoutWindow.IsHidden
                && PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_STORE);

            _LoadoutWindow.SetHitBoxesEnabled(!_LoadoutWindow.IsHidden);

            Tutorial.CheckTutorialEvent("toggle_blinds_" + (_LoadoutWindow.IsHidden ? "off" : "on"));

            ButtonWidget toggleButton = FindAndAssertWidget("show_hide_loadout");

            toggleButton.SetMaterial(_LoadoutWindow.IsHidden ? "Shell_Buttons_scroll" : "Shell_Buttons", "Buy_Coins_Btn");

            if (!_LoadoutWindow.IsHidden)
            {
                // Each time the window is shown, num_toggled_loadout in the profile is updated
                // with 1.
                PlayerProfile.Instance.UpdateProperty("num_toggled_loadout", 1);
            }

            _CoinsText.SetState(_LoadoutWindow.IsHidden ? "exit" : "enter");
        }

        public void ShowPreGame()
        {
            SetLevelTitle();
            StartAnimSequence("pregame_in", false);

            Interop.PlaySoundCue("loadout_intro");
        }
        
        public void HidePreGame()
        {
            StartAnimSequence("pregame_out");
        }

        public void SetLevelTitle()
        {
            ButtonWidget title = FindWidget("title") as ButtonWidget;
            Logger.Assert(title != null, "Unable to find widget named title in HUD config");

            if (title == null)
            {
                return;
            }

            // A challenge uses the configured challenge_title, falling back to Challenge Level;
            // other levels use the level's display name.
            if (GameState.Instance.IsChallenge)
            {
                string titleText = Json.ReadString(_PanelData, "challenge_title", "Challenge Level");
                title.SetText(titleText);
            }
            else
            {
                title.SetText(GameState.Instance.LevelDisplayName);
            }
        }

        /// <summary>
        /// Called with true when pregame_in ends and with false after new_dino_pregame_delay, so
        /// seen dinos animate in first and unseen ones follow with a particle effect. It also sets
        /// up the loadout tray heads from dino_node_mappings entries of the form [dino id, pregame
        /// sequence, tray head widget, effect attach node].
        /// </summary>
        private void SetVisibleDinos(bool abAlreadySeenDinosOnly = true)
        {
            List<string> dinoIds = LevelState.Instance.DinoCategoryList;
            JsonData dinoMap = _PanelData["dino_node_mappings"];
            Logger.Assert(dinoMap != null && dinoMap.IsArray, "dino_node_mappings cannot be found in hud.txt or is not a proper array!");
            if ((dinoMap == null) || (!dinoMap.IsArray))
            {
                return;
            }

            Vector3 headSpacing = new Vector3();
            Json.ReadVector3(_PanelData["loadout_window"], "head_spacing", ref headSpacing);

            int dinoSlot = 0;

            // The new-dino sound plays only on the unseen pass, and only if the level has unseen
            // dinos.
            if (!abAlreadySeenDinosOnly && LevelState.Instance.HasUnseenDinosInLevel(0))
            {
                Interop.PlaySoundCue("new_dino_pregame_sound");
            }

            for (int x = 0; x < dinoMap.Count; x++)
            {
                JsonData pair = dinoMap[x];
                // Entries that are not four-element arrays are skipped after the assert.
                bool arrayFormatOk = pair.IsArray && pair.Count == 4;
                Logger.Assert(arrayFormatOk, "Each mapping must be an array with format [type, pregame node, tray head node]");
                if (arrayFormatOk)
                {
                    string dinoId = (string)pair[0];

                    //If there's just one boss in the level, only show show him
                    bool canShowInList = !LevelState.Instance.HasBossInLevel || LevelState.Instance.IsDinoABoss(dinoId);

                    //Check that this dino exists in the level, and that it should be in tray
                    bool isValidPregameDino = canShowInList && dinoIds.Contains(dinoId);
                    // Tray heads also need the loadout unlocked; the pregame animations below do
                    // not.
                    bool showDino = isValidPregameDino && PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_LOADOUT);

                    //only set up the hitboxes for a dino head once, no matter how many times this is called
                    var trayHeadWidget = FindAndAssertWidget((string)pair[2]);
                    // On later calls, an already registered head is enabled when showDino is true
                    // and otherwise keeps its current state.
                    if (_DinoHeads.Contains(trayHeadWidget))
                    {
                        //Narrowly change from enabled to disabled, but never change from disabled to enabled
                        trayHeadWidget.Disabled = !showDino && trayHeadWidget.Disabled;
                    }
                    else
                    {
                        // On first registration the head is enabled or disabled. Shown heads are
                        // laid out in order at headSpacing times their slot, so slot 2 with
                        // spacing (120,0,0) lands at (240,0,0), and dino_sunburst with the same
                        // slot number marks dinos seen fewer than two times.
                        _DinoHeads.Add(trayHeadWidget);
                        trayHeadWidget.Disabled = !showDino;

                        if (showDino)
                        {
                            if (PlayerProfile.Instance.NumTimesDinoSeen(dinoId) < 2)
                            {
                                ButtonWidget sunburstWidget = FindAndAssertWidget("dino_sunburst" + dinoSlot);
                                sunburstWidget.Disabled = false;
                            }

                            trayHeadWidget.Position = headSpacing * dinoSlot;
                            dinoSlot++;
                        }
                    }

                    //Always refresh the pregame panel widget state
                    if (isValidPregameDino && PlayerProfile.Instance.HasSeenDino(dinoId) == abAlreadySeenDinosOnly)
                    {
                        // A boss among the animated dinos reveals the silhouette widget and node.
                        if (LevelState.Instance.IsDinoABoss(dinoId))
                        {
                            SetNodeVisibility((string)_PanelData["boss_silhouette_hide_node"], false);
                            _BossSilhouetteWidget.Disabled = false;
                        }

                        StartAnimSequence((string)pair[1]);

                        // Unseen dinos get a particle effect named after the dino and attached at
                        // the entry's fourth node.
                        if (!abAlreadySeenDinosOnly)
                        {
                            JsonData effectData = new JsonData(JsonType.Object);
                            effectData["style"] = "new_dino_pregame_effect";
                            effectData["attach"] = (string)pair[3];
                            effectData["name"] = "new_dino_particle_" + dinoId;
                            
                            HandleMessage(new Message("create_widget", effectData));
                        }

                    }
                }
            }

            // The whole tray stays hidden until the loadout is unlocked.
            _LoadoutDinoTray.Disabled = !PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_LOADOUT);
        }

        public void HideInfoWindow()
        {
            // Re-enables the loadout buttons; the store and badge follow the same unlock and
            // new-item rules as in Enter.
            _ReadyButton.Disabled = false;
            _BackButton.Disabled = false;
            _StoreButton.Disabled = !PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_STORE);
            _StoreButtonNewBadge.Disabled = _StoreButton.Disabled || !PlayerProfile.Instance.HasNewItemInStore;
        }

        private void OnInfoPressed(string widgetName)
        {
            // Ignored while the window is hidden. Names must hold exactly one underscore with a
            // number after it, so infobutton_12 opens card 12 in the card panel; other names
            // return after the assert, and a non-numeric suffix makes int.Parse throw.
            if (_LoadoutWindow.IsHidden)
            {
                return;
            }
            string[] splitName = widgetName.Split(new char[] { '_' });
            Logger.Assert(splitName.Length == 2, "Info buttons should have a name in the format info_x");
            if (splitName.Length != 2)
            {
                return;
            }
            int cardNumber = int.Parse(splitName[1]);

            var unlockCardPanel = FlowManager.FindPanel("win_get_card_panel") as UnlockCardPanel;
            unlockCardPanel.ShowForCard(CardManager.Instance.GetCard(cardNumber));
        }

        private void OnDinoPressed(string widgetName)
        {
            // Everything after the first underscore is the dino name: dinohead_raptor gives
            // raptor, and dinohead_big_rex gives big_rex.
            int firstIndex = widgetName.IndexOf('_');
            Logger.Assert(firstIndex > 0, "Dino head buttons should have a name in the format dinohead_name");
            if (firstIndex <= 0)
            {
                return;
            }
            string dinoName = widgetName.Substring(firstIndex + 1);
            var unlockDinoPanel = FlowManager.FindPanel("loadout_dino_intro_panel") as UnlockDinoPanel;
            unlockDinoPanel.ShowForDino(dinoName);
        }

        private void SetDinoHeadHitBoxesEnabled(bool enabled)
        {
            foreach (ButtonWidget head in _DinoHeads)
            {
                head.SetHitBoxEnabled(enabled);
            }
        }

        /// <summary>
        /// Gets the config data from the player profile and equips all the cards in the loadout based on that
        /// </summary>
        private bool HandleStoredLoadout()
        {
            // Equips each stored card id as many times as its count and skips ids the bank lacks;
            // EquipCard refuses once the hand is full. Returns true whenever a stored loadout
            // exists, even if nothing was equipped.
            if (PlayerProfile.Instance.StoredLoadout == null)
            {
                return false;
            }

            foreach (string cardId in PlayerProfile.Instance.StoredLoadout.Keys)
            {
                CardWidget img = _LoadoutWindow.GetStackByID(cardId);
                if (img != null)
                {
                    for (int i = 0; i < (int)PlayerProfile.Instance.StoredLoadout[cardId]; i++)
                    {
                        EquipCard(img);
                    }
                }
            }
            return true;
        }

        public void CancelTowerBuild(bool showCard = true)
        {
			// Returns the held card to the hand in its put-down state with its hit box back, and
			// removes the carried block Game made for it; with no held card, nothing happens.
			// OnLevelFinished passes false so the card goes back hidden.
			if (_HeldCard != null)
			{
                _HeldCard.SetState("card_being_putdown");
                _HeldCard.HitBoxEnabled = true;
                _HeldCard.SetShowing(showCard);
				_CardHand.ReplaceCard(_HeldCard);
				_HeldCard = null;
                Game.Instance.DestroyCarriedBlock();
			}
        }

        public void RewardCard(CardInfo info)
        {
            // Adds a card to the hand during play and recolors the cards by affordability.
            _CardHand.CreateCard(info);
            _CardHand.UpdateModColors(false);
        }

        /// <summary>
        /// creates indicator widgets for the progress meter
        /// </summary>
        public void SetupProgressMeterIcons()
        {
            FixedWaveDinoSpawner spawner = LevelState.Instance.Spawner;
            Logger.Assert(spawner != null, "Can't setup icons for progress meter until the dino spawner is initialized!");

            // Icons are placed along the meter by time: x = icon X offset + start time *
            // distance_to_end / total duration. Example: distance 100 and a 200-second total put a
            // group starting at 50 seconds at X offset + 25.
            float totalDuration = spawner.TotalDinoSpawningDuration;
            float distanceToEnd = 100f;
            _ProgressMeter.WidgetData.SafeGet("distance_to_end", ref distanceToEnd);

            Vector3 iconOffsets = Vector3.Zero;
            Json.ReadVector3(_ProgressMeter.WidgetData, "icon_offsets", ref iconOffsets);

            JsonData dinoInfo = Config.Instance["dino_info"];

            // timeCounter starts at the wave's start time and advances by each group's duration,
            // so it holds each group's start time.
            for (int waveIdx = 0; waveIdx < spawner.NumWaves; ++waveIdx)
            {
                float timeCounter = spawner.WaveStartTime(waveIdx);

                DinoWave wave = spawner.GetWave(waveIdx);
                for (int groupIdx = 0; groupIdx < wave.NumGroups; ++groupIdx)
                {
                    DinoGroup group = wave.GetGroup(groupIdx);

                    // Only tension groups get an icon, and only when wave_splosion_icon is
                    // configured.
                    if (group.IsTensionGroup && (_WaveSplosionIcon != null) && (_WaveSplosionIcon != ""))
                    {
                        // Named group_{wave}-{group}, the form OnDinoGroupFinished looks up to
                        // stop and start icons.
                        string widgetName = string.Format("group_{0}-{1}", waveIdx, groupIdx);

                        JsonData iconData = new JsonData(JsonType.Object);
                        iconData["style"] = (JsonData)"progress_meter_dino_head";
                        iconData["parent_widget"] = (JsonData)_ProgressMeter.Name;
                        iconData["name"] = (JsonData)widgetName;
                        iconData["model"] = (JsonData)_WaveSplosionIcon;

                        JsonData posData = new JsonData(JsonType.Array);
                        posData.Add(iconOffsets.X + ((timeCounter * distanceToEnd) / totalDuration));
                        posData.Add(iconOffsets.Y);
                        posData.Add(iconOffsets.Z);

                        iconData["location_offset"] = posData;

                        HandleMessage(new Message("create_widget", iconData));
                    }

                    timeCounter += group.TotalDuration;
                }
            }
        }

        /// <summary>
        /// stops what is going on with the icon, and sets up the icon of the start of the next group if needed
        /// </summary>
        /// <param name="wave"></param>
        /// <param name="finishedGroup"></param>
        public void OnDinoGroupFinished(DinoWave wave, int finishedGroup)
        {
            // Icons are found by wave.WaveNum and group index, matching the names built in
            // SetupProgressMeterIcons; groups without an icon are skipped.
            _WaveDisplay.OnGroupFinished(wave);
            ButtonWidget currentIcon = _ProgressMeter.FindWidget(String.Format("group_{0}-{1}", wave.WaveNum, finishedGroup)) as ButtonWidget;
            if (currentIcon != null)
            {
                currentIcon.SetState("stop");
            }

            ButtonWidget iconToStart = _ProgressMeter.FindWidget(String.Format("group_{0}-{1}", wave.WaveNum, finishedGroup + 1)) as ButtonWidget;
            if (iconToStart != null)
            {
                iconToStart.SetState("start");
            }
        }

        /// <summary>
        /// updates the fill amount for the bar of the progress meter.
        /// it currently measures progress in terms of time passed since the start of the wave, divided by estimated wave duration.
        /// This is inaccurate in that it doesn't consider how fast the dino's actually moving at any given group.
        /// The amount the meters scale to is occording to L_0's max scale
        /// </summary>
        public void UpdateProgressMeter()
        {
            // Progress is the active wave's start time plus its time elapsed, over the total
            // spawning duration; it stays zero before any wave is active.
            FixedWaveDinoSpawner spawner = LevelState.Instance.Spawner;
            if (spawner != null)
            {
                float maxDuration = spawner.TotalDinoSpawningDuration;
                float currentDuration = 0f;

                int activeWaveNum = spawner.LatestActiveWaveNum;
                if (activeWaveNum >= 0)
                {
                    DinoWave wave = spawner.GetWave(activeWaveNum);
                    currentDuration = wave.TimeSinceStartOfWave + spawner.WaveStartTime(activeWaveNum);
                }

                float maxScale = 1f;
                _ProgressMeterBar.WidgetData.SafeGet("max_scale", ref maxScale);

                Vector3 scale = _ProgressMeterBar.GetScale();
                // The bar scales on X only, and a zero total draws it full. Example: 60 of 240
                // seconds with max_scale 2 gives 0.5.
                scale.X = maxScale * (maxDuration <= 0 ? 1f : currentDuration / maxDuration);
                _ProgressMeterBar.SetScale(scale);

                // Only update the percentage bar text if it's visible
                if (_ProgressMeter.WidgetData.Contains("label_font"))
                {
                    // Truncates to tenths of a percent: a ratio of 0.4567 becomes 456 tenths,
                    // shown as 45.6%.
                    float fillAmount = ((int)((currentDuration / maxDuration) * 1000.0f)) * 0.1f;
                    _ProgressMeter.SetText(fillAmount + "%");
                }
            }

        }

        public void UpdateMoneyShake(float t, float dt)
        {
            // Records the text's resting X on first sight. During a shake it offsets the text by a
            // sine wave with _iNumShakes cycles over _fShakeTime; 1 second and 4 shakes give a
            // 0.25-second period, so 0.0625 seconds in the offset is sin(π/2) = 1.
            if (!_fMoneyOriginalX.HasValue)
            {
                if (_CoconutsText != null)
                {
                    _fMoneyOriginalX = _CoconutsText.Position.X;
                }
            }

            if (_fShakeRemaining > 0f)
            {
                _fShakeRemaining -= dt;
                if (_fShakeRemaining < 0f)
                {
                    _fShakeRemaining = 0f;
                }

                float fDeltaOff = 1.0f; 
                float fTimeIter = _fShakeTime - _fShakeRemaining;

                float fModTime = _fShakeTime / (float)_iNumShakes;
                float fNewOffset = fDeltaOff * (float)Math.Sin((fTimeIter / fModTime) * Math.PI * 2.0);

                if (_CoconutsText != null)
                {
                    Vector3 newPos = _CoconutsText.Position;
                    // The offset is added to the current position each frame, not to the stored X,
                    // so displacement builds across frames; OnWeaponBuyFail resets to the stored X
                    // before each shake.
                    newPos.X += fNewOffset;
                    _CoconutsText.Position = newPos;

                    // When the time runs out, the text returns to its normal state.
                    if (_fShakeRemaining <= 0f)
                    {
                        _CoconutsText.SetState("normal");
                    }
                }

            }
        }

        /// <summary>
        /// handles the held card , aka the one in the air.
        /// </summary>
        /// <param name="absX"></param>
        /// <param name="absY"></param>
        public void UpdateHeldCard(int absX, int absY)
        {
            //The player's holding onto something, it should have moved, along with the tower definition
            if (_HeldCard != null)
            {
                // The pointer's panel position at depth 0.1 is made relative to the card's parent
                // node, and then Z is forced to the held card depth.
                Vector3 insertPos = GetWorldPosition(absX, absY, 0.1f) - GetNodeWorldPosition(_HeldCard.ParentNode);
                insertPos.Z = _HeldCardDepth;
                _HeldCard.Position = insertPos;
            }
        }

        /// <summary>
        /// Plays the money shake and error animation if the amount player had is not enough to buy the item
        /// </summary>
        public void OnWeaponBuyFail()
        {
            // Restarts the shake at full length and snaps the text to its recorded X; this relies
            // on UpdateMoneyShake having stored that X on an earlier frame.
            _fShakeRemaining = _fShakeTime;

            if (_CoconutsText != null)
            {
                Vector3 newPos = _CoconutsText.Position;
                newPos.X = _fMoneyOriginalX.Value;
                _CoconutsText.Position = newPos;
                _CoconutsText.SetState("error");
            }

            Tutorial.CheckTutorialEvent("failed_card_purchase");
            StartAnimSequence("not_enough_money", false);
            Interop.PlaySoundCue("neg_click");
        }

        /// <summary>
        /// once card has sucessfully been bought, this is called to get rid of the picked up card object
        /// </summary>
        public void OnCardBought()
        {
            // The held card's widget is removed from the panel rather than returned to the hand;
            // then the money display and card colors are refreshed.
            if (_HeldCard != null)
            {
                RemoveWidget(_HeldCard);
                _HeldCard = null;
            }

            OnPlayerMoneyChanged();
        }

        /// <summary>
        /// Sets the number displayed in the loadout window based on how much money the player has,
        /// also updates the cost of the cards based on user's money
        /// </summary>
        public void OnPlayerMoneyChanged()
        {
            if (_CoconutsText != null)
            {
                _CoconutsText.SetText(PlayerStateLevel.Instance.NumNuts.ToString());
            }
            // money_change plays even before the text widget exists.
            StartAnimSequence("money_change", false);
            if (_CardHand != null)
            {
                _CardHand.UpdateModColors(false);
            }
        }
        public void UpdateCoinsCount()
        {
            // Shows the coins collected in this level plus the coins already in the profile.
            _CoinsText.SetText((PlayerStateLevel.Instance.CoinsCollected + PlayerProfile.Instance.FossilCoins).ToString());
        }

        public void SetCarryingBlock(bool bCarrying)
        {
            // Reports the card as out of bounds, so the held card and return icon show and the
            // rotation label hides.
            UpdateCardPlacementFeedback(bCarrying, true);
        }

        public void HideCardPlacementFeedback()
        {
            UpdateCardPlacementFeedback(false, false);
        }

        public void UpdateCardPlacementFeedback(bool bHoldingCard, bool bOutOfBounds)
        {
            // Holding in bounds hides the card and return icon and shows the rotation label, for
            // tower cards only. Holding out of bounds shows the card and return icon. Not holding
            // hides all three and disables the cancel button.
            if (_ReturnCardIcon != null)
            {
                _ReturnCardIcon.Disabled = !(bHoldingCard && bOutOfBounds);
            }
            if (_HeldCard != null)
            {
                _HeldCard.SetShowing(bHoldingCard && bOutOfBounds);
            }
            if (_RotLabel != null)
            {
                _RotLabel.Disabled = !bHoldingCard || bOutOfBounds || _HeldCard == null || _HeldCard.CardInfo.Type != CardType.Tower;
            }
            if (_CancelButton != null)
            {
                _CancelButton.SetState(bHoldingCard ? "enabled" : "disabled");
            }
        }

        public Vector3 WorldPosToUIPoint(Vector3 worldPos)
        {
            // Both conversions go through the static Instance rather than this; world to UI uses
            // depth 0, and UI to world uses depth 15.
            Vector3 result = FlowManager.ConvertCoords(worldPos, Game.Instance, Instance, 0);
            return result;
        }

        public Vector3 UIPointToWorldPos(Vector3 uiPos)
        {
            Vector3 result = FlowManager.ConvertCoords(uiPos, Instance, Game.Instance, 15f);
            return result;
        }

        public Vector3 GridPointToUIPoint(Point gridPos)
        {
            // Grid cell to world position, then to a UI point.
            Vector3 cardPos = LevelState.Instance.GridToPos(gridPos);
            return WorldPosToUIPoint(cardPos);
        }

        public override void OnMouseMove(int deltaX, int deltaY, int absX, int absY)
        {
            base.OnMouseMove(deltaX, deltaY, absX, absY);
            if (UpdatesPaused || Game.Instance.IsGameOver || Game.Instance.IsPaused)
            {
                return;
            }
            
            // Without a held card the pointer only updates the hovered card; with one, the held
            // card follows the pointer.
            if (_HeldCard == null)
            {
                _CardHand.UpdateHoverCard(absX, absY);                
            }
            else
            {
                UpdateHeldCard(absX, absY);
            }

            // The tray hover, rotation label and return icon follow the pointer in both cases.
            UpdateTrayHover(absX, absY);
            UpdateRotationLabel(absX, absY);
            UpdateReturnCardIcon(absX, absY);
        }

        public override bool OnTouchMoved(int touchIndex, int deltaX, int deltaY, int absX, int absY)
        {
            // Unlike OnMouseMove, the pause checks come before the base call, and no hover card is
            // updated.
            if (UpdatesPaused || Game.Instance.IsGameOver || Game.Instance.IsPaused)
            {
                return false;
            }

            base.OnTouchMoved(touchIndex, deltaX, deltaY, absX, absY);

            if (_HeldCard != null)
            {
                UpdateHeldCard(absX, absY); 
            }
            
            UpdateRotationLabel(absX, absY);
            UpdateReturnCardIcon(absX, absY);

            return true;
        }

        /// <summary>
        /// Empties the hand when the mouse/finger touch the tray
        /// </summary>
        private void UpdateTrayHover(int absX, int absY)
        {
            // The hover material shows only while the hand has cards, and the material is set only
            // when that state changes.
            bool isMouseOverTray = _CardHandWidget.IsMouseOver(absX, absY) && HandCardCount > 0;
            if (_IsMouseOverTray != isMouseOverTray)
            {
                // The material slot name uses the visible hand suffix, such as CardHand05.
                _CardHandWidget.SetMaterial(isMouseOverTray ? _TrayHoverMaterial : _TrayIdleMaterial, "CardHand" + VisibleHandSuffix);
            }

            _IsMouseOverTray = isMouseOverTray;
        }

        private void UpdateRotationLabel(int nMouseX, int nMouseY)
        {
            if (_RotLabel != null)
            {
                // Follows the pointer at depth 0.1 plus the configured offset.
                _RotLabel.Position = GetWorldPosition(nMouseX, nMouseY, 0.1f) + _RotLabelOffset;
            }
        }
        private void UpdateReturnCardIcon(int nMouseX, int nMouseY)
        {
            if (_ReturnCardIcon != null)
            {
                _ReturnCardIcon.Position = GetWorldPosition(nMouseX, nMouseY, 0.1f) + _ReturnCardIconOffset;
            }
        }

        public void SetWaveInfo(int nCurrentWave, int nMaxWaves)
        {
            // nCurrentWave counts from 1: wave 3 uses spawner index 2, and 0 only sets the text.
            var waveInfoCurrentWave = FindWidget("wave_current") as ButtonWidget;
            if (waveInfoCurrentWave != null)
            {
                waveInfoCurrentWave.SetText(nCurrentWave.ToString());
                waveInfoCurrentWave.Disabled = false;
            }
            var waveInfoMaxWave = FindWidget("wave_max") as ButtonWidget;
            if (waveInfoMaxWave != null)
            {
                waveInfoMaxWave.SetText(nMaxWaves.ToString());
                waveInfoMaxWave.Disabled = false;
            }
            if (nCurrentWave > 0)
            {
                _WaveDisplay.SetNewWave(LevelState.Instance.Spawner.GetWave(nCurrentWave - 1));
            }
        }

        #region purchase methods

        //checks if the cost of the hoveredcard is less than balance' and updates accordingly
        public void AttemptPurchase(CardWidget hoverCard, int aTouch)
        {
            // A card can be taken only when the level's coconuts cover its cost and the tutorial
            // allows its type; a tutorial refusal plays the negative sound without the money
            // shake.
            if (PlayerStateLevel.Instance.NumNuts >= hoverCard.CardInfo.CoconutCost)
            {
                if (Tutorial.Instance != null && !Tutorial.Instance.CanSelectCardType(hoverCard.CardID))
                {
                    Interop.PlaySoundCue("neg_click");
                    return;
                }

                // Let's buy this please
                _HeldCardTouch = aTouch;
                _HeldCard = hoverCard;
                _HeldCard.HitBoxEnabled = false;
                _HeldCard.SetState("card_being_held");
                _CardHand.RemoveCard(hoverCard);
                Interop.PlaySoundCue("click");
				float defRot = Config.ReadFloat(_PanelData, "card_held_rot", 0.2f);
                _HeldCard.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, defRot);
                Vector3 heldScale = Config.ReadVector(_PanelData["held_card_scale"]);
                _HeldCard.Scale = heldScale;

                Game.Instance.InstantiateCarriedBlock(_HeldCard.CardInfo, aTouch);

                Vector3 pos = _HeldCard.Position;
                pos.Z = _HeldCardDepth; //Bring the held card closer to the camera in $3d mode
                _HeldCard.Position = pos;
                return;
            }

            // There's no money :c
            OnWeaponBuyFail();
        }
        #endregion

        public void OnLevelFinished()
        {
            // Any held card goes back hidden, and the play widgets leave before the reward flow
            // starts.
            CancelTowerBuild(false);

            StartAnimSequence("wave_counter_out", false);
            FindAndAssertWidget("pause_button").Disabled = true;
            _CoinsText.SetState("exit");

            var cardCollectables = EntityManager.GetAllComponents<CardCollectableComponent>();
            if (cardCollectables != null)
            {
                // Only the first card collectable found is used.
                CardCollectableComponent card = cardCollectables[0];
                // Normal cards, and hand-size cards while the hand is still at its starting size,
                // are hidden and handed to the card panel; other hand-size cards go straight to
                // StartNewCardEffects.
                if (!card.CardType.IsHandSizeUpgrade || PlayerProfile.Instance.HandSize == GameConfig.Instance.STARTING_HAND_SIZE)
                {
                    Utils.ToggleEntityVisibility(card.Parent, false);

                    var unlockCardPanel = FlowManager.FindPanel("win_get_card_panel") as UnlockCardPanel;
                    unlockCardPanel.SetupWithCardCollectables(); //fix number of bars if handsize increases
                }
                else
                {
                    StartNewCardEffects();
                }
            }
            else
            {
                string unlockCardId = null;
                
                //@HACK #4587 going back to normal order of code logic only works if you win a level for the first time.
                //If you lose the handsize card for example, then go back and win, it's too late and won't be unlocked
                if (Game.Instance.IsWin && !PlayerProfile.Instance.HasBeatenCurrentLevel() && 
                    Game.Instance.LevelConfig.SafeGet("show_card_panel_on_unlock", ref unlockCardId))
                {
                    var unlockCardPanel = FlowManager.FindPanel("win_get_card_panel") as UnlockCardPanel;
                    Logger.Assert(unlockCardPanel != null, "Couldn't find card panel!");
                    Logger.Assert(unlockCardId != null, "Card didn't exist!");
                    unlockCardPanel.ShowForOutfit(unlockCardId);
                }
                else
                {
                    FlowManager.GotoScreen("win_results_screen");
                }
            }
        }

        private void StartNewCardEffects()
        {
            // Collects the first card collectable. A hand-size card stays visible and the counter
            // shows the new hand size; for any other card, its entity is destroyed and the results
            // screen opens.
            var cardCollectables = EntityManager.GetAllComponents<CardCollectableComponent>();
            Logger.Assert(cardCollectables != null && cardCollectables.Length > 0, "Trying to collect a card without having one!");
            var card = cardCollectables[0];
            card.Collect();

            if (card.CardType.IsHandSizeUpgrade)
            {
                Utils.ToggleEntityVisibility(card.Parent, true);
                string handText = _CardHand.CardCount + "/" + PlayerProfile.Instance.HandSize;
                _CardCount.SetText(handText);
                _CardCount.Disabled = false;
            }
            else
            {
                Game.Instance.DestroyEntity(card.Parent);
                FlowManager.GotoScreen("win_results_screen");
            }
        }

        private void OnGiftCardInHand()
        {
            // Starts the hand-size reward. The counter already shows the hand size plus one, so 4
            // cards with a hand of 5 shows 4/6; then increase_hand_size_delay (default 1 second)
            // runs before the tray grows.
            string handText = _CardHand.CardCount + "/" + (PlayerProfile.Instance.HandSize + 1);
            _CardCount.SetText(handText);

            //Enlarge slot as pickup appears
            _IncreaseHandSizeTimer = Json.ReadFloat(_PanelData, "increase_hand_size_delay", 1.0f);

            JsonData effectData = base.PanelData["handsize_increase_effect"].Clone(true);
            HandleMessage(new Message("create_widget", effectData));
            
            Interop.PlaySoundCue("hand_size_sfx");
        }

        private void IncreaseHandSize()
        {
            // Shows the tray one size larger than the profile's hand size, then waits
            // post_increase_results_delay (default 2 seconds) before the results screen.
            this.UpdateHandSize(PlayerProfile.Instance.HandSize + 1);

            //Wait a few seconds and show the results screen
            _HandSizeResultsScreenDelay = Json.ReadFloat(_PanelData, "post_increase_results_delay", 2.0f);
        }


        #endregion
    }
}
