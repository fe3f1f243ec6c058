/*
 * Shows a scrollable list of the player's challenges, with one ChallengeWidget per id. The entries
 * are ordered unattempted, then attempted, then completed, all taken from ChallengeManager. Enter
 * either builds the list at once or, when ChallengeManager is still processing its first request,
 * waits for "processInitialChallenge_success". Enter then asks the server for details of ids not
 * yet cached. Server responses arrive through HandleMessage and refresh entries by their combined
 * index, either immediately or through a queue drained at one entry per second in Update. Pressing
 * an entry starts that challenge, and DestroyAndReinitializeChallengeList rebuilds everything one
 * frame later.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.Flow;
using AresInterop.Inputs;
using LitJson;

namespace BelneFen.Panels.Challenges
{
    public class ChallengesPanel : MenuPanel
    {
        private SliderWidget _ScrollBar = null;
        /// <summary>
        /// Scroll distance in panel units, used as the Y offset when the slider is at 100%. It
        /// stays 0 when every entry fits in the visible area.
        /// </summary>
        private float _MaxSliderRange = 0.0f;
        /// <summary>
        /// Scene node that is the parent of all entry widgets; UpdateScrollPosition moves this node
        /// to scroll the list.
        /// </summary>
        private string _WidgetListNodeName = string.Empty;
        private List<ChallengeWidget> _ChallengeWidgets = new List<ChallengeWidget>();

        /// <summary>
        /// True while ChallengeManager has not finished its initial request; slider and fetch
        /// messages are ignored until "processInitialChallenge_success" clears it.
        /// </summary>
        private bool _PendingListInitialization = false;
        /// <summary>
        /// Frame countdown for a delayed rebuild: 0 means idle, and the list is rebuilt in the
        /// Update where it drops to 0.
        /// </summary>
        private int _NeedsReinitialization = 0;

        /// <summary>
        /// Combined entry indices waiting for a throttled refresh, handled first in, first out.
        /// </summary>
        private List<int> _ChallengesToUpdate = new List<int>();
        private float _TimeBetweenChallengeUpdates = 1.0f;
        private float _TimeToNextUpdate = 1.0f;
        
        public ChallengesPanel(string aConfig) : base (aConfig)
        {
        }

        public override void Enter()
        {
            base.Enter();
            _ScrollBar = FindAndAssertWidget("scroller") as SliderWidget;
            _ScrollBar.SetSliderPercent(0.0f);
            _ScrollBar.Disabled = true;
            // "no_challenges" starts hidden and is shown only by InitializeChallengeList when the
            // list turns out to be empty.
            FindAndAssertWidget("no_challenges").Disabled = true;
            
            _PendingListInitialization = ChallengeManager.Instance.ProcessingInitialChallengeRequest;
            if(!_PendingListInitialization)
            {
                InitializeChallengeList();
            }
            
            // Runs even while initialization is pending, so requests go out while the list is not
            // built yet.
            FetchChallengeData();
        }
        
        public override void Update (float t, float dt)
        {
            base.Update (t, dt);
            
            
            // The countdown starts again after every expiry, even with an empty queue. A queued
            // entry can therefore wait up to one interval before its single refresh.
            _TimeToNextUpdate -= dt;                
                
            if(_TimeToNextUpdate < 0.0f)
            {
                if(_ChallengesToUpdate.Count > 0)
                {
                    int entryNum = _ChallengesToUpdate[0];
                    _ChallengesToUpdate.RemoveAt(0);
                    UpdateEntryInChallengeList(entryNum);
                }
                
                _TimeToNextUpdate = _TimeBetweenChallengeUpdates;
            }
            
            // The delay is driven here: DestroyAndReinitializeChallengeList sets 2, the next
            // Update makes it 1, and the Update after that makes it 0 and rebuilds. That gives one
            // frame with no entry widgets.
            if(_NeedsReinitialization > 0)
            {
                //Should only need one pass, but it helps to be safe.
                _NeedsReinitialization--;
                if(_NeedsReinitialization == 0)
                    InitializeChallengeList();
            }
        }
        
        public void FetchChallengeData()
        {
            
            // Ids with a "fetchChallenge" message still pending are collected here so the batch
            // request below does not ask for them again.
            List<JsonData> pendingFetchChallengeIDs = new List<JsonData>();            
            foreach(Message msg in GameDataServerProxy.Instance.GetAllPendingMessagesOfType("fetchChallenge"))
            {
                pendingFetchChallengeIDs.Add(msg.Data["challengeID"]);
            }   
            
            List<string> challengeIDsToFetch = new List<string>();
            foreach(JsonData unattempted in ChallengeManager.Instance.UnattemptedChallengeList)
            {
                if(!pendingFetchChallengeIDs.Contains(unattempted))
                    challengeIDsToFetch.Add((string)unattempted);
            }
            
            foreach(JsonData attempted in ChallengeManager.Instance.AttemptedChallengeList)
            {
                if(!pendingFetchChallengeIDs.Contains(attempted))
                    challengeIDsToFetch.Add((string)attempted);
            }

            foreach(JsonData completed in ChallengeManager.Instance.CompletedChallengeList)
            {
                if(!pendingFetchChallengeIDs.Contains(completed))
                    challengeIDsToFetch.Add((string)completed);
            }
            
            
            // Of the ids not already pending, only those with no cached entry in ChallengeInfo go
            // into the request; the request is sent even if challenge_list ends up empty.
            JsonData challengeList = new JsonData(JsonType.Object);
            challengeList["challenge_list"] = new JsonData(JsonType.Array);
            foreach(string challengeID in challengeIDsToFetch)
            {
                //check to see if we have challenge already. otherwise, retrieve it from the server
                if(!ChallengeManager.Instance.ChallengeInfo.Contains(challengeID))
                {
                    challengeList["challenge_list"].Add(challengeID);
                }
            }
            
            GameDataServerProxy.Instance.SendServerMessage("fetchChallengeList_request", challengeList, ( Message aRequest, Message aResponse) => {
                // The response is stored in ChallengeManager here; the panel itself reacts through
                // the "fetchChallengeList_response" case in HandleMessage.
                ChallengeManager.Instance.LoadChallengeList(aResponse);
            });          
        }
        
        public void DestroyAndReinitializeChallengeList()
        {
            // Each widget is cleared and removed from the panel before the list is emptied, so the
            // rebuild can create fresh widgets under the same names.
            foreach(ChallengeWidget widget in _ChallengeWidgets)
            {
                widget.Clear();
                RemoveWidget(widget);
            }
            _ChallengeWidgets.Clear();
            
            _NeedsReinitialization = 2; //1-frame pause, then initialize
        }
        
        /// <summary>
        /// Builds the entries by putting the entry count into the panel's "challenge_widget_list"
        /// data and sending "create_widget_list" to itself. It then expects widgets named
        /// challenge_widget0 to challenge_widgetN-1, fills each one, and works out the scroll
        /// range.
        /// </summary>
        public void InitializeChallengeList()
        {
            _MaxSliderRange = 0.0f;
            int numberOfEntries = ChallengeManager.Instance.UnattemptedChallengeList.Count + 
                                  ChallengeManager.Instance.AttemptedChallengeList.Count + 
                                  ChallengeManager.Instance.CompletedChallengeList.Count;
            Logger.Log("Populating Challenge List with " + numberOfEntries + " entries!");
            //create the widgets for all of our entries
            JsonData jChallengeList = null;
            
            _PanelData.SafeGet("challenge_widget_list", ref jChallengeList);
            Logger.Assert(jChallengeList != null, "Couldn't find data for creating widget list!");
            
            // This writes into the panel's own configuration data, so the count from the latest
            // call is what the create_widget_list handler sees.
            jChallengeList["number"] = numberOfEntries;
            Message eventWidgetMsg = new Message("create_widget_list", jChallengeList);
            HandleMessage(eventWidgetMsg);
            
            float visibleArea = 0;
            float boxHeight = 0;
            _PanelData.SafeGet("scroll_area_height", ref visibleArea);
            jChallengeList.SafeGet("widget_box_height", ref boxHeight);
            // Example: 5 entries with widget_box_height 100 and scroll_area_height 300 give
            // 5*100-300 = 200. With 2 entries the result is -100, clamped to 0, and the scrollbar
            // stays disabled.
            _MaxSliderRange = Math.Max(0.0f, numberOfEntries * boxHeight - visibleArea);
            _ScrollBar.Disabled = _MaxSliderRange <= 0;
            
            for(int i = 0; i < numberOfEntries; ++i)
            {
                ChallengeWidget buttonWidget = (ChallengeWidget)FindAndAssertWidget("challenge_widget" + i);
                _ChallengeWidgets.Add(buttonWidget);
            }
            
            // With no entries the node name keeps its earlier value, which is empty on first use.
            if(_ChallengeWidgets.Count > 0)
                _WidgetListNodeName = _ChallengeWidgets[0].GetParentNodeName();
            
            for(int challengeNum = 0; challengeNum < numberOfEntries; ++challengeNum)
            {
                UpdateEntryInChallengeList(challengeNum);
            }
            
            FindAndAssertWidget("no_challenges").Disabled = (numberOfEntries > 0);
        }
       
        /// <summary>
        /// Turns an id into the combined list index: its position in unattempted, or the
        /// unattempted count plus its position in attempted, or both counts plus its position in
        /// completed. Example: with 3 unattempted and 2 attempted, completed[1] maps to 1+2+3 = 6.
        /// Returns -1 when no list holds it.
        /// </summary>
        private int GetEntryIndexForChallengeID(JsonData challengeID)
        {
            int challengeIndex = ChallengeManager.Instance.UnattemptedChallengeList.IndexOf(challengeID);
            if(challengeIndex == -1)
            {
                challengeIndex = ChallengeManager.Instance.AttemptedChallengeList.IndexOf(challengeID);
                if(challengeIndex == -1)
                {
                    challengeIndex = ChallengeManager.Instance.CompletedChallengeList.IndexOf(challengeID);
                    if(challengeIndex == -1)
                        return -1;
                    challengeIndex += ChallengeManager.Instance.AttemptedChallengeList.Count;
                }
                challengeIndex += ChallengeManager.Instance.UnattemptedChallengeList.Count;
            }
            return challengeIndex;
        }       
        
        /// <summary>
        /// Single-challenge responses do not update at once; the entry index is queued and Update
        /// refreshes it when the timer next expires.
        /// </summary>
        public void ProcessNewChallengeInfo(Message msg)
        {
            if(!msg.IsError)
            {
                if(ChallengeManager.Instance.ChallengeInfo.Contains((string)msg.Data["challengeID"]))
                {
                    
                    // If the id is not found, nothing is queued after the assert, since
                    // UpdateEntryInChallengeList only asserts on the range.
                    int challengeIndex = GetEntryIndexForChallengeID(msg.Data["challengeID"]);
                    Logger.Assert(challengeIndex != -1, "Couldn't find requested challenge info in challenge list! " + (string)msg.Data["challengeID"]);
                    
                    if(challengeIndex != -1)
                        _ChallengesToUpdate.Add(challengeIndex);
                }
            }
        }
        
        public void ProcessNewChallengeListInfo(Message msg)
        {
            if(!msg.IsError)
            {
                // Batch responses refresh each returned challenge immediately, but only ids that
                // ChallengeInfo now contains.
                foreach(JsonData challengeInfo in ((JsonData)msg.Data["challenges"]))
                {
                    if(ChallengeManager.Instance.ChallengeInfo.Contains((string)challengeInfo["challengeID"]))
                    { 
                        int challengeIndex = GetEntryIndexForChallengeID(challengeInfo["challengeID"]);
                        Logger.Assert(challengeIndex != -1, "Couldn't find requested challenge info in challenge list! " + (string)challengeInfo["challengeID"]);
                        
                        UpdateEntryInChallengeList(challengeIndex);
                    }
                }
            }
        }
        
        /// <summary>
        /// Maps a combined index back to its list. attemptedCount here is cumulative, meaning
        /// unattempted plus attempted. Example: with 3 unattempted and 2 attempted, entry 4 reads
        /// attempted[1] and entry 6 reads completed[1]. Entries with no cached info show a loading
        /// state until a later response refreshes them.
        /// </summary>
        public void UpdateEntryInChallengeList(int entryNum)
        {
            
            int unattemptedCount = ChallengeManager.Instance.UnattemptedChallengeList.Count;
            int attemptedCount = ChallengeManager.Instance.AttemptedChallengeList.Count + unattemptedCount;
            Logger.Assert(entryNum >= 0 && entryNum < attemptedCount + ChallengeManager.Instance.CompletedChallengeList.Count, "Challenge entry " + entryNum + " is out of range!");
            string challengeID;
            if(entryNum < unattemptedCount)
            {
                challengeID = (string)(JsonData)ChallengeManager.Instance.UnattemptedChallengeList[entryNum];
            }
            else if(entryNum < attemptedCount)
            {
                challengeID = (string)(JsonData)ChallengeManager.Instance.AttemptedChallengeList[entryNum - unattemptedCount];
            }
            else
            {
                challengeID = (string)(JsonData)ChallengeManager.Instance.CompletedChallengeList[entryNum - attemptedCount];
            }
            
            bool containsChallengeInfo = (ChallengeManager.Instance.ChallengeInfo.Contains(challengeID));
            
            if(containsChallengeInfo)
            {
                JsonData challengeInfo = ChallengeManager.Instance.ChallengeInfo[challengeID];
                
                _ChallengeWidgets[entryNum].SetLoading(false);
                // The two flags tell the widget whether this entry is in the unattempted group and
                // whether it is in the completed group; an attempted entry has both false.
                _ChallengeWidgets[entryNum].SetChallengeInfo(challengeID, challengeInfo, entryNum < unattemptedCount, entryNum >= attemptedCount);
            }
            else
            {
                _ChallengeWidgets[entryNum].SetLoading(true);
            }
        }
        
        public void StartChallenge(string buttonName)
        {
            ChallengeWidget challengeWidget = (ChallengeWidget)FindAndAssertWidget(buttonName);
            string challengeID = challengeWidget.ChallengeID;
            Logger.Assert(challengeID != null, "Couldn't find challenge_id for " + buttonName);
            GameState.Instance.StartChallenge(challengeID);
        }
        
        public override void OnMouseWheel(int amt)
        {
            base.OnMouseWheel(amt);
            if(_ScrollBar != null)
            {
                // A positive wheel amount scrolls toward 0%; for example amt 120 changes Percent
                // by -0.12.
                _ScrollBar.Percent += 0.001f * -amt;
            }
        }
        
        public override void HandleMessage(Message msg)
        {
            base.HandleMessage(msg);
            
            switch(msg.MessageType)
            {
            case "slider_update":
                // Before initialization the entry widgets and the scroll range do not exist, so
                // these messages are dropped; the later InitializeChallengeList reads the same
                // ChallengeManager data anyway.
                if(!_PendingListInitialization)
                {
                    float sliderAmount = (float)msg.Data["slider_amount"];
                    UpdateScrollPosition(sliderAmount);
                }
                break;
            case "fetchChallenge_response":
                if(!_PendingListInitialization)
                {
                    ProcessNewChallengeInfo(msg);
                }
                break;
            case "fetchChallengeList_response":
                if(!_PendingListInitialization)
                {
                    ProcessNewChallengeListInfo(msg);
                }
                break;
            //check to see if it's the first init call
            case "processInitialChallenge_success":
            {
                _PendingListInitialization = false;
                InitializeChallengeList();
            } break;
            } 
        }
        
        public override void OnAnimationEnded(string asAnimName, LitJson.JsonData aData)
        {
            base.OnAnimationEnded(asAnimName, aData);
        }
        
        public void UpdateScrollPosition(float sliderPercent)
        {
            Microsoft.Xna.Framework.Vector3 nodePos = GetNodeLocalPosition(_WidgetListNodeName);
            // The node's local Y goes from 0 at 0% to _MaxSliderRange at 100%; for example 0.5
            // with a range of 200 gives Y = 100.
            nodePos.Y = sliderPercent * _MaxSliderRange;
            SetNodePosition(_WidgetListNodeName, nodePos);
        }
        
        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            // Entry widgets are matched by the prefix used when naming them in
            // InitializeChallengeList, so any press on an entry starts that challenge.
            if(name.StartsWith("challenge_widget"))
            {
                StartChallenge(name);
                return;
            }
            
            switch(name)
            {
            case "back_button":
                Interop.PlaySoundCue("screen_transition_back");
                GotoPrevScreen();
                break;
            case "entercode_button":
                FlowManager.GotoScreen("enter_challenge_code_screen");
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
