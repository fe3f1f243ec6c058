/*
 * Shows the player's server inbox as a scrolling list of rows. On Enter, rows are built from inbox
 * messages already on the profile; otherwise the panel shows a loading state and requests
 * fetchMail, and a later fetchMail_response message builds or refreshes the list. Rows are widget
 * sets made from the inbox_widget_list config and found by name plus row index. Each row mirrors
 * the message at the same index, and _InboxMessageIDs keeps their IDs in row order so that server
 * replies can find their row. Pressing a row's action button sends processMail_request, shows the
 * row as processing, and marks it read when the reply arrives.
 */
using System;
using System.Collections.Generic;
using LitJson;

using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.Flow;

using BelneFen.Platforms;

namespace BelneFen.Panels
{
    public class InboxPanel : MenuPanel
    {
        /// <summary>
        /// The scene node that holds all rows; scrolling moves this node.
        /// </summary>
        private string _WidgetListNodeName = string.Empty;
        private SliderWidget _ScrollBar;
        /// <summary>
        /// The distance the row node can scroll; it is 0 when every row fits.
        /// </summary>
        private float _MaxSliderRange;
        
        /// <summary>
        /// One dictionary per row, mapping each configured widget name, such as icon, text or
        /// action_button, to that row's widget.
        /// </summary>
        private List<Dictionary<string, ButtonWidget>> _ListWidgets = new List<Dictionary<string, ButtonWidget>>();
        private List<string> _InboxMessageIDs = new List<string>();
        
        /// <summary>
        /// Positive values count down in Update to an unforced refresh; -1 means idle.
        /// </summary>
        private float _ResortTimer = -1;
        /// <summary>
        /// True while Enter is waiting for fetched messages. Slider updates are ignored until the
        /// list exists.
        /// </summary>
        private bool _PendingListInitialization;
        
        public InboxPanel(string aConfig) 
            : base(aConfig)
        {
        }

        public override void Enter()
        {
            base.Enter();

            _ListWidgets.Clear();
            _InboxMessageIDs.Clear();
            PlayerProfile.Instance.ClearReadMessages();

            _ScrollBar = FindAndAssertWidget("scroller") as SliderWidget;
            _ScrollBar.SetSliderPercent(0f);
            _ScrollBar.Disabled = true;
           
            FindAndAssertWidget("no_messages").Disabled = true;
            
            // A null message list on the profile means the inbox has not been fetched yet.
            _PendingListInitialization = PlayerProfile.Instance.InboxMessages == null;
            FindAndAssertWidget("loading_messages").Disabled = !_PendingListInitialization;
            if (!_PendingListInitialization) 
            {
                InitializeMessagesList(PlayerProfile.Instance.InboxMessages.Count);
            }
            else
            {
                // Skips a second fetch when one is already in flight.
                if (!GameDataServerProxy.Instance.HasPendingResponse("fetchMail"))
                {
                    FetchMessageData();
                }
            }
        }

        /// <summary>
        /// The reply only hands the messages to the profile. Building the list is left to the
        /// fetchMail_response case in HandleMessage.
        /// </summary>
        public void FetchMessageData()
        {
            JsonData fetchMailRequest = new JsonData(JsonType.Object);

            GameDataServerProxy.Instance.SendServerMessage(
                "fetchMail_request", fetchMailRequest, //  request
                delegate(Message aRequest, Message aResponse) 
                {
                    Logger.Trace(aResponse.ToString());
                    JsonData aJsonMessages = null;
                    aResponse.Data.SafeGet("messages", ref aJsonMessages);
                    PlayerProfile.Instance.ReadInboxMessages(aJsonMessages);
                }
            );
        }
        
        public void InitializeMessagesList(int numberItems)
        {
            _PendingListInitialization = false;
            FindAndAssertWidget("loading_messages").Disabled = true;
            
            _MaxSliderRange = 0;
            
            Logger.Log("Populating Inbox with " + numberItems +" entries!");
            JsonData widgetListData = null;
            _PanelData.SafeGet("inbox_widget_list", ref widgetListData);
            Logger.Assert(widgetListData != null, "Couldn't find data for creating widget list!");

            // Rows are later looked up by widget name plus row index, such as icon0 and icon1, so
            // the create_widget_list message must create them under those names.
            widgetListData["number"] = numberItems;
            Message recreateListMsg = new Message("create_widget_list", widgetListData);
            HandleMessage(recreateListMsg); 
            
            AdjustScrollBar(numberItems);
            
            //Create the list we need.
            _ListWidgets.Clear();

            JsonData widgets = widgetListData["widgets"];

            // Every row gets its dictionary first, so the loop over widget names can add to each
            // row in turn.
            for (int i = 0; i < numberItems; ++i)
            {
                _ListWidgets.Add(new Dictionary<string, ButtonWidget>());
            }   

            for (int i = 0; i < widgets.Count; ++i)
            {
                string widgetName = null;
                widgets[i].SafeGet("name", ref widgetName);
                Logger.Assert(widgetName != null, "Couldn't find name for the " + i + " widget in inbox_widget_list! ");
                
                for (int j = 0; j < numberItems; ++j)
                {
                    _ListWidgets[j].Add(widgetName, FindAndAssertWidget(widgetName+j));
                }
            }
            
            // The parent node of the first widget in row 0 is taken as the node that holds the
            // whole list for scrolling.
            if (numberItems > 0)
            {
                 Dictionary<string, ButtonWidget>.Enumerator aEnumerator = _ListWidgets[0].GetEnumerator();
                 if (aEnumerator.MoveNext())
                 {
                    _WidgetListNodeName = aEnumerator.Current.Value.GetParentNodeName();
                 }
                 else
                 {
                     Logger.Assert(numberItems == 0, "Didn't have any widgets in message list when we still had " + numberItems + " entries!");
                 }
            }

            FindAndAssertWidget("no_messages").Disabled = numberItems > 0;

            // The forced refresh fills every row and rebuilds the row-ordered ID list.
            RefreshMessageEntries(true);
        }

        /// <summary>
        /// The range is the total row height minus the visible area, floored at 0. Ten rows of 50
        /// in a 300-high area give 200, while five rows give 0 and disable the scroller.
        /// </summary>
        private void AdjustScrollBar(int numberItems)
        {
            //Update Scroller Size
            float scrollHeight = 0;
            float widgetSize = 0;
            
            _PanelData.SafeGet("scroll_area_height",ref scrollHeight);
            _PanelData["inbox_widget_list"].SafeGet("widget_box_height", ref widgetSize);
            _MaxSliderRange = Math.Max(0, numberItems * widgetSize - scrollHeight);
            _ScrollBar.Disabled = _MaxSliderRange <= 0;
        }

        /// <summary>
        /// A changed message count always forces a full rebuild, because row indices no longer
        /// match the stored IDs. If there are more messages than rows, the rows are recreated and
        /// that call does the refresh. Otherwise each row is updated, and on a rebuild its returned
        /// ID is recorded at the row's index. Finally the scrollbar is resized and the list is
        /// moved to match the current slider.
        /// </summary>
        private void RefreshMessageEntries(bool forceResort)
        {
            _ResortTimer = -1;
            if (_InboxMessageIDs.Count != PlayerProfile.Instance.InboxMessages.Count && !forceResort)
            {
                Logger.Warn("Messages were changed but we aren't forcing a resort!");
                forceResort = true;
            }
            bool bCleared = PlayerProfile.Instance.ClearReadMessages();

            if (bCleared || forceResort)
            {
                _InboxMessageIDs.Clear();
                if (PlayerProfile.Instance.InboxMessages.Count > _ListWidgets.Count)
                {
                    InitializeMessagesList(PlayerProfile.Instance.InboxMessages.Count);
                    return;
                }
                
                for (int i = 0; i < PlayerProfile.Instance.InboxMessages.Count; ++i)
                {
                    _InboxMessageIDs.Add(UpdateEntryInMessageList(i));
                }
            }
            else
            {
                for (int i = 0; i < PlayerProfile.Instance.InboxMessages.Count; ++i)
                {
                    UpdateEntryInMessageList(i);
                }
            }
            
            AdjustScrollBar(PlayerProfile.Instance.InboxMessages.Count);
            UpdateScrollPosition(_ScrollBar.Percent);
        }

        /// <summary>
        /// Reads the row's fields from the profile message at the same index, using defaults for
        /// missing ones. It sets the processing and completed overlays from the status and returns
        /// the message ID so callers can record row order.
        /// </summary>
        public string UpdateEntryInMessageList(int entryNum)
        {
            Logger.Assert(PlayerProfile.Instance.InboxMessages != null, "Inbox messages should be initialized by now!");
            JsonData infoNode = PlayerProfile.Instance.InboxMessages[entryNum];

            string messageId = null;
            string message = null;
            string messageType = "(unknown)";
            string messageText = "";
            string status = "unread";

            infoNode.SafeGet("messageType", ref messageType);
            infoNode.SafeGet("id", ref messageId);
            infoNode.SafeGet("script", ref message);
            infoNode.SafeGet("message", ref messageText);
            infoNode.SafeGet("status", ref status);
            
            _ListWidgets[entryNum]["processing_widget"].Disabled = status != "processing";
            _ListWidgets[entryNum]["completed_widget"].Disabled = status != "read";
            
            ButtonWidget iconWidget = _ListWidgets[entryNum]["icon"];
            
            ButtonWidget actionButton = _ListWidgets[entryNum]["action_button"];
            
            // The action, yes and no buttons start disabled; only the message types handled below
            // turn any of them back on.
            DisableActionButtons(entryNum);
            switch (messageType)
            {
                case "challengeResponse":
                    {
                        iconWidget.SetMaterial("Inbox_Message_Challenge", "");
                        actionButton.SetText("Collect Reward!");
                        // Unread and processing rows keep an enabled button, and
                        // ProcessMessageButton ignores presses on messages that are not unread.
                        actionButton.Disabled = status == "read"; //yes and no need processing.
                        
                        // The script field is read as 130-character name slots followed by a
                        // set-number suffix, which is either one number or two joined by an
                        // underscore. A 263-character script holds two names and the suffix 5_3,
                        // giving a distance of 5 and 3 other replies.
                        int numberNames = message.Length / 130;
                        string setNumberString = message.Substring(numberNames * 130);
                        int distanceSetNumber = 0;  //real data
                        int playerReplySetNumber = 0;  //"anonymous" player replies
                        
                        if (setNumberString.Contains("_"))
                        {
                            char[] delimiters = { '_' };
                            string[] parts = setNumberString.Split(delimiters, 2);
                            Logger.Assert(parts.Length == 2, "Expected message in the format #_#, got: " + setNumberString);
                            // A part that fails to parse leaves its number at 0.
                            int.TryParse(parts[0], out distanceSetNumber);
                            int.TryParse(parts[1], out playerReplySetNumber);
                        }
                        else
                        {
                            int.TryParse(setNumberString, out distanceSetNumber);
                        }

                        // Builds the names phrase with commas and a final "and", and every piece
                        // ends in a space. Names A and B with 3 other replies give a playerCount
                        // of 3 and "A, B and 3 others "; the same names with no replies give "A
                        // and B ".
                        string playerNames = "";
                        int playerCount = numberNames + (playerReplySetNumber > 0 ? 1 : 0);
                        for (int i = 0; i < numberNames; ++i)
                        {
                            string curName = message.Substring(i * 130, 130).Trim();
                            if (curName == "")
                            {
                                curName = "Unknown Player";
                            }
                            
                            if (i != 0 && i == (playerCount - 1))
                            {
                                playerNames += "and ";
                            }
                                
                            playerNames += curName;
                                
                            if (playerCount > 2 && i < playerCount - 2)
                            {
                                playerNames += ", ";
                            }
                            else
                            {
                                playerNames += " ";
                            }
                        }

                        if (playerReplySetNumber > 0)
                        {
                            playerNames += string.Format("and {0} other{1} ", playerReplySetNumber, playerReplySetNumber > 1 ? "s" : "");
                        }   

                        // With no names and no replies, a fixed phrase is used instead.
                        if (playerCount == 0)
                        {
                            playerNames = "A buncha ninjas ";
                        }

                        //Need to add number at end.
                        messageText = string.Format(messageText, playerNames, distanceSetNumber);
                        
                        break;
                    }
                default:
                    {
                        // Unknown types show only their text, with the icon hidden and all action
                        // buttons left disabled.
                        Logger.Warn("Don't know how to handle inbox message of type: "+messageType);
                        iconWidget.Disabled = true;
                        break;
                    }
            }
            
            ButtonWidget textWidget = _ListWidgets[entryNum]["text"];
            textWidget.SetText(messageText);
            return messageId;
        }
        
        private void DisableActionButtons(int widgetNum)
        {
            _ListWidgets[widgetNum]["action_button"].Disabled = true;
            _ListWidgets[widgetNum]["yes"].Disabled = true;
            _ListWidgets[widgetNum]["no"].Disabled = true;
        }
        
        //Change status to read, row bg and icon won't highlight, show or hide the 'completed' bg and icon.
        public void MarkMsgAsRead(Message responseMsg)
        {
            // The reply carries the messageID, and its row is found through the row-ordered ID
            // list, so that list must match the current rows.
            string messageID = null;
            responseMsg.Data.SafeGet("messageID", ref messageID);
            Logger.Assert(messageID != null, "Couldn't find messageID in inbox process mail request!");  

            JsonData msgInfo = PlayerProfile.Instance.GetInboxMessageByMsgID(messageID);
            msgInfo["status"] = "read";

            int widgetNum = _InboxMessageIDs.IndexOf(messageID);
            UpdateEntryInMessageList(widgetNum);
        }           

        /// <summary>
        /// Row widgets are named with a prefix plus a row number, so action_button3 maps to message
        /// 3. Returns true once the prefix matches and the suffix parses, which tells the caller to
        /// stop handling the press.
        /// </summary>
        private bool ProcessMessageButton(string widgetType, string name)
        {
            if(name.StartsWith(widgetType))
            {
                int widgetNum;
                if(!int.TryParse(name.Remove(0, widgetType.Length), out widgetNum))
                {
                    Logger.Warn(name + " does not match up with widget of type "+widgetType);
                    return false;
                }

                Logger.Assert(PlayerProfile.Instance.InboxMessages != null, "Inbox messages should be initialized by now!");
                JsonData msgInfo = PlayerProfile.Instance.InboxMessages[widgetNum];
                
                ProcessMessageButton(widgetType, msgInfo, widgetNum);
                return true;
            }

            return false;
        }
        
        private void ProcessMessageButton(string widgetType, JsonData msgInfo, int widgetNum)
        {
            string messageID = null;
            string status = "unread";
            msgInfo.SafeGet("id", ref messageID);
            Logger.Assert(messageID != null, "Must have an inbox message id in order to process inbox message!");
            msgInfo.SafeGet("status", ref status);

            // Only unread messages are sent. The status becomes processing right after the
            // request, so repeat presses before the reply do nothing.
            if (status != "unread")
            {
                return;
            }
            
            JsonData processMailRequest = new JsonData();
            processMailRequest["messageID"] = messageID;
            if (widgetType != "action_button") 
            { // action_button doesn't require additional data
                processMailRequest["button_choice"] = widgetType;
            }
            GameDataServerProxy.Instance.SendServerMessage(
                "processMail_request", processMailRequest, // request
                delegate(Message aRequest, Message aResponse) 
                {
                    // The profile applies the reply first; then the message is set to read and its
                    // row is redrawn.
                    PlayerProfile.Instance.ProcessInboxMessage(aResponse);
                    MarkMsgAsRead(aResponse);
                }
            );
            
            JsonData data = PlayerProfile.Instance.GetInboxMessageByMsgID(messageID);
            data["status"] = "processing";
            UpdateEntryInMessageList(widgetNum);
        }         
        
        public override void OnMouseWheel(int amt)
        {
            base.OnMouseWheel(amt);
            if (_ScrollBar != null)
            {
                // Each wheel unit moves the slider by 0.001 against the wheel's sign, so an amt of
                // 120 lowers the percent by 0.12.
                _ScrollBar.Percent += 0.001f * -amt;
            }
        }

        public override void HandleMessage(Message msg)
        {
            base.HandleMessage(msg);

            switch (msg.MessageType)
            {
                case "slider_update":
                {
                    if (_PendingListInitialization)
                    {
                        break;
                    }
                    
                    float sliderPercent = (float)(msg.Data["slider_amount"]);
                    UpdateScrollPosition(sliderPercent);
                    break;
                }
                case "fetchMail_response":
                {
                    // The first response builds the rows; later responses force a full refresh.
                    if(_PendingListInitialization)
                    {
                        _PendingListInitialization = false;
                        InitializeMessagesList(PlayerProfile.Instance.InboxMessages.Count);
                    }
                    else
                    {
                        RefreshMessageEntries(true);
                    }
                    break;
                }
            }
        }
    
        public override void OnAnimationEnded(string asAnimName, JsonData aData)
        {
            base.OnAnimationEnded(asAnimName, aData);
        }
        
        public override void Update(float t, float dt)
        {
            base.Update(t, dt);
            
            // A timer that is not positive is idle; RefreshMessageEntries sets it back to -1.
            if(_ResortTimer > 0)
            {
                _ResortTimer -= dt;
                if(_ResortTimer <= 0)
                {
                    RefreshMessageEntries(false);
                }
            }
        }
            
        public void UpdateScrollPosition(float sliderPercent)
        {
            Vector3 pos = GetNodeLocalPosition(_WidgetListNodeName); 
            // Moves the list node by the slider's fraction of the range, so 0.5 of a 200 range
            // puts it at Y 100.
            pos.Y = sliderPercent * _MaxSliderRange;            
    
            SetNodePosition(_WidgetListNodeName, pos);
        }

        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            // Row action buttons are checked first, because their names carry a row suffix that no
            // case below matches.
            if (ProcessMessageButton("action_button", name))
            {
               return;
            }
            switch (name)
            {
                case "back_button":
                    Interop.PlaySoundCue("screen_transition_back");
                    GotoPrevScreen();
                    break;
                default:
                    base.HandleWidgetPress(name, controllerNum, buttonNum);
                    break;
            }
        }
        
        public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
        {
            return base.HandleKeyPress(keyCode, ctrl, shift);
        }
    }
}
