/*
 * Shows one short text message at a time on a chosen text widget, with show and hide scene
 * animations named in the panel config. Callers use DisplayMessage or DisplayStaticMessage
 * directly, often through the Standard lookup. They can also send a "displayMessage" message,
 * whose data HandleMessage turns into a DisplayMessage call. A message ends when its display time
 * runs out in Update, when a click is allowed to dismiss it, or when HideMessage is called. Hiding
 * also lifts the MessagesPanelPause flag and tells the tutorial which message closed.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.Flow;
using LitJson;

namespace BelneFen.Panels
{
    public class MessagesPanel : MenuPanel
    {
        /// <summary>
        /// Filled in Enter from text_widget_names. DisplayMessage disables all of these before
        /// enabling the one it will use.
        /// </summary>
        private List<ButtonWidget> _AllTextWidgets = new List<ButtonWidget>();
        private ButtonWidget _ActiveTextWidget = null;
        private string _LastMessage = "";
        /// <summary>
        /// Seconds left before the message hides itself. A value of zero or below never counts
        /// down, so such a message stays until clicked or hidden.
        /// </summary>
        private float _MessageUpTime;
        private bool _MessageUp = false;
        /// <summary>
        /// When set, a left mouse up while a message is up hides it.
        /// </summary>
        private bool _CanClickThrough = false;
        /// <summary>
        /// When set, the display time is ignored and the message stays until it is clicked away or
        /// hidden in code.
        /// </summary>
        private bool _RequireClickThrough = false;
        /// <summary>
        /// OnLeftMouseUp returns this value after a dismissing click, instead of passing the click
        /// to the base panel.
        /// </summary>
        private bool _EatInput = false;
        private bool _HandleDLCMessages = false;
        private string _ShowAnim;
        private string _HideAnim;
        
        public bool IsStaticMessageUp
        {
            get { return _RequireClickThrough && _MessageUp; }
        }
        
        public bool IsMessageUp
        {
            get { return _MessageUp; }
        }

        public static MessagesPanel Standard
        {
            get
            {
                // A missing panel gives a warning and null, and a panel of another type also gives
                // null through the as cast.
                if (FlowManager.FindPanel("messages_panel") == null)
                {
                    Logger.Warn("Trying to get standard MessagesPanel but messages_panel does not exist!");
                    return null;
                }
                
                return FlowManager.FindPanel("messages_panel") as MessagesPanel;
            }
            
        }
        
        public static bool HasStandardPanel
        {
            get
            {
                return (FlowManager.FindPanel("messages_panel") != null);
            }
        }
        
        public MessagesPanel(string aConfig) : base(aConfig)
        {
            // Both animation names are required config, since every show and hide plays them.
            Logger.Assert(_PanelData.SafeGet("show_anim", ref _ShowAnim), "Messages panel must have show_anim field!");
            Logger.Assert(_PanelData.SafeGet("hide_anim", ref _HideAnim), "Messages panel must have hide_anim field!");
            
            _PanelData.SafeGet("handle_dlc_messages", ref _HandleDLCMessages);
        }
        
        public override void Enter()
        {
            base.Enter();
            
            SetFocusSharing(true);
            
            _AllTextWidgets.Clear();
           
            JsonData textWidgetNames = null;
            if (_PanelData.SafeGet("text_widget_names", ref textWidgetNames))
            {
                for (int i = 0; i < textWidgetNames.Count; i++)
                {
                    var textWidget = FindAndAssertWidget((string)textWidgetNames[i]);
                    _AllTextWidgets.Add(textWidget );
                    textWidget.Disabled = true;
                }
            }

            _ActiveTextWidget = FindAndAssertWidget("text");
            _ActiveTextWidget.Disabled = false;
            
            // Forced so the panel is made invisible even when no message is up, in which case the
            // rest of the hide is skipped.
            HideMessage(true);

            if (Game.Instance != null)
            {
                Game.Instance.CheckStartGame();
            }
        }

        public override void Exit()
        {
            base.Exit();
        }

        public override void Update(float t, float dt)
        {
            base.Update(t, dt);
            
            // While the game holds the messages panel pause, the display time does not run down.
            if (!_MessageUp || (Game.Instance != null && Game.Instance.IsMessagesPanelPaused))
            {
                return;
            }
            
            // hide message if its up time has expired...
            if (_MessageUpTime > 0 && !_RequireClickThrough)
            {
            	_MessageUpTime -= dt;
            	if (_MessageUpTime <= 0)
            	{
                	HideMessage();
            	}
            }
        }

        public override bool OnLeftMouseUp(int x, int y)
        {
            if (_CanClickThrough && IsMessageUp)
            {
                HideMessage();
                return _EatInput;
            }

            return base.OnLeftMouseUp(x, y);
        }
        
        public void DisplayMessage(string szMessage, string asTextType, float fDisplayTime, bool bPauseGame = false, bool bClickThrough = false, bool bReqClick = false, bool eatInput = false )
        {
            if (szMessage == String.Empty)
            {
                Logger.Warn("MessagePanel::DisplayMessage was given a blank message - ignoring");
                return;
            }

            // Repeating the message already on screen is ignored, so it does not restart its
            // animation or reset its time.
            if (szMessage == _LastMessage && IsMessageUp)
            {
                return;
            }

            _MessageUp = true;
            SetPanelVisible(true);

            foreach (ButtonWidget widget in _AllTextWidgets)
            {
                widget.Disabled = true;
            }

            // A new widget is only looked up when the requested name differs from the current one.
            if (asTextType != _ActiveTextWidget.Name)
            {
                _ActiveTextWidget = FindAndAssertWidget(asTextType);
            }
            _ActiveTextWidget.Disabled = false;
            
            _ActiveTextWidget.SetState("show");
            _ActiveTextWidget.SetText(szMessage);
            _LastMessage = szMessage;
            PlayOgreSceneAnim(_ShowAnim, true);

            if (bPauseGame && Game.Instance != null)
            {
                Game.Instance.PauseGame(Game.PauseFlags.MessagesPanelPause);
            }

            _CanClickThrough = bClickThrough;
            _RequireClickThrough = bReqClick;
            _EatInput = eatInput;
            
            // A click-required message gets a nominal 1 second, which Update never counts down
            // because _RequireClickThrough is set.
            _MessageUpTime = _RequireClickThrough ? 1.0f : fDisplayTime;
        }

        public void DisplayStaticMessage(string szMessage, string asTextWidget = "text" , bool bPauseGame = false, bool eatInput = true)
        {
            // Static messages need a click: both click-through flags are set, so they stay until
            // clicked or hidden in code.
            DisplayMessage(szMessage, asTextWidget, 1.0f, bPauseGame, true, true, eatInput );
        }

        public void HideMessage(bool bForceHide = false)
        {
            if (bForceHide)
            {
                SetPanelVisible(false);
            }
            
            // Without force, a hide when no message is up does nothing, so the pause flag and the
            // tutorial are left untouched.
            if (!IsMessageUp)
            {
                return;
            }
            
            _RequireClickThrough = false;
            _MessageUpTime = 0.0f;
            _MessageUp = false;

            PlayOgreSceneAnim(_HideAnim, true);

            if (_ActiveTextWidget != null)
            {
                _ActiveTextWidget.SetState("hide");
            }

            if (Game.Instance != null)
            {
                Game.Instance.UnpauseGame(Game.PauseFlags.MessagesPanelPause);
            }
            
            if(Tutorial.Instance != null)
            {
                Tutorial.Instance.OnPopupHidden(_LastMessage);
            }
        }

        public override void HandleMessage(Message msg)
        {
            base.HandleMessage(msg);
            
            switch (msg.MessageType)
            {
                case "displayMessage":
                    HandleDisplayMessage(msg);
                    break;
            }
        }

        private void HandleDisplayMessage(Message msg)
        {
            // Missing text gives an empty string, which DisplayMessage ignores. A missing duration
            // gives -1, so the message never times out and stays until hidden, or until clicked
            // when click_through is set.
            string text = "";
            string widgetName = "text";
            float time = -1.0f;
            bool pause = false;
            bool clickThrough = false;

            msg.Data.SafeGet("text", ref text);
            msg.Data.SafeGet("duration", ref time);
            msg.Data.SafeGet("pause", ref pause);
            msg.Data.SafeGet("click_through", ref clickThrough);
            msg.Data.SafeGet("widget_name", ref widgetName);
            
            DisplayMessage(text, widgetName, time, pause, clickThrough, false, false );
        }
    }
}
