/*
 * A panel type whose lifecycle and input overrides forward to native Base* calls, adding per-frame
 * stepping of animation sequences and disabling sequence looping on entry. Messages pass through
 * HandleMessage, which first hands the type and JSON text to the native side and then handles
 * "create_widget_list" and "AnimationEnded" in managed code. CreateWidgetList expands one list
 * description into many "create_widget" messages. It rewrites a single per-template JsonData for
 * each entry and sends each one back through HandleMessage. InitGenericWidgetList starts that
 * expansion, then gathers the created widgets into one dictionary per item and works out the
 * scroll range.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LitJson;
using Microsoft.Xna.Framework;

namespace AresInterop.Flow
{
    /// <summary>
    /// Subclasses override the virtual widget, touch and message hooks. They can call these base
    /// versions to keep the navigation names and list-building behaviour.
    /// </summary>
    public class MenuPanel : Panel
    {
        /// <summary>
        /// Create a MenuPanel with no panel data.
        /// </summary>
        /// <param name="config">The path of the config for this panel.</param>
        protected MenuPanel(string config) : base(config) { }

        public override void Enter()
        {
            // The native enter runs before the managed sequence setup and the trace.
            BaseEnter();
            DisableLoopingForAllAnimSequences();
            Logger.Trace("Enter Panel: " + Name);
        }

        public override void Exit()
        {
            BaseExit();
            Logger.Trace("Exit Panel: " + Name);
        }

        /// <summary>
        /// Sequences advance by dt only, and before the native update for the same frame. A null
        /// _AllAnimSequences means the panel has no sequences and the loop is skipped.
        /// </summary>
        public override void Update(float t, float dt)
        {
            if (_AllAnimSequences != null)
            {
                foreach (AnimSequence animSequence in _AllAnimSequences.Values)
                {
                    animSequence.Update(dt, this);
                }
            }
            BaseUpdate(t, dt);
        }

        public override void StartExit()
        {
            BaseStartExit();
        }

        public override bool HandleButtonPress(int controllerNumber, int playerNumber, int buttonNumber)
        {
            return BaseHandleButtonPress(controllerNumber, playerNumber, buttonNumber);
        }

        public override bool HandleButtonRelease(int controllerNumber, int playerNumber, int buttonNumber)
        {
            return BaseHandleButtonRelease(controllerNumber, playerNumber, buttonNumber);
        }

        public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
        {
            return BaseHandleKeyPress(keyCode, ctrl, shift);
        }

        public override bool HandleKeyRelease(int keyCode, bool ctrl, bool shift)
        {
            return BaseHandleKeyRelease(keyCode, ctrl, shift);
        }

        public override bool OnLeftMouseDown(int x, int y)
        {
            return BaseOnLeftMouseDown(x, y);
        }

        public override bool OnLeftMouseUp(int x, int y)
        {
            return BaseOnLeftMouseUp(x, y);
        }

        public override bool OnLeftMouseClick(int x, int y)
        {
            return BaseOnLeftMouseClick(x, y);
        }

        public override bool OnRightMouseClick(int x, int y)
        {
            return BaseOnRightMouseClick(x, y);
        }

        public override void OnMouseWheel(int amt)
        {
            BaseOnMouseWheel(amt);
        }

        public override void OnMouseMove(int deltaX, int deltaY, int absX, int absY)
        {
            BaseOnMouseMove(deltaX, deltaY, absX, absY);
        }

        public override bool OnTouchBegan(int touchIndex, int x, int y)
        {
            return BaseOnTouchBegan(touchIndex, x, y);
        }

        public override bool OnTouchEnded(int touchIndex, int x, int y)
        {
            return BaseOnTouchEnded(touchIndex, x, y);
        }

        public override bool OnTouchMoved(int touchIndex, int deltaX, int deltaY, int absX, int absY)
        {
            return BaseOnTouchMoved(touchIndex, deltaX, deltaY, absX, absY);
        }

        /// <summary>
        /// Unlike the other handlers, gestures are not forwarded to a native Base* call, so they
        /// are ignored unless a subclass overrides this.
        /// </summary>
        public override void OnGesture(int touchIndex, GestureType type, GestureDirection direction)
        {
            // do nothing by default
        }

        public override void OnPanelFocusChange(bool abGainedFocus)
        {
            BaseOnPanelFocusChange(abGainedFocus);
        }

        /// <summary>
        /// Handles a press on a widget, covering the standard screen navigation widgets.
        /// </summary>
        /// <param name="name">Name of the pressed widget.</param>
        /// <param name="controllerNum">The controller that pressed it.</param>
        /// <param name="buttonNum">The button that was pressed.</param>
        public virtual void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            // Names that match none of the cases fall through and do nothing. controllerNum and
            // buttonNum are not read here.
            switch (name)
            {
                case "return_to_base_screen":
                    // The current screen name is cut at its first '+', so "options+audio" goes to
                    // "options", and a name with no '+' goes to itself.
                    FlowManager.ReturnToBaseScreen();
                    break;
                case "go_to_prev_screen":
                    GotoPrevScreen();
                    break;
                case "go_to_next_screen":
                    GotoNextScreen();
                    break;
            }
        }

        /// <summary>
        /// The default reports false for every touch, whatever the index or name.
        /// </summary>
        public virtual bool HandleWidgetTouch(int touchIndex, string name)
        {
            return false;
        }

        /// <summary>
        /// This is also the path that CreateWidgetList uses to send each "create_widget" message.
        /// Those messages match no case below and reach only the native handler.
        /// </summary>
        public virtual void HandleMessage(Message msg)
        {
            Logger.Trace(Name + " got " + msg.MessageType);
            // Data must be non-null, because it is serialized on the next line and read by the
            // cases below.
            Logger.Assert(msg.Data != null, msg.MessageType + " has null Data!");
            // The native handler runs before the managed switch and receives the data as JSON
            // text, not as the JsonData object.
            BaseHandleMessage(msg.MessageType, msg.Data.ToJson());

            switch (msg.MessageType)
            {
                case "create_widget_list":
                    CreateWidgetList(msg.Data);
                    break;
                case "AnimationEnded":
                    // An AnimationEnded message must carry "anim_name". The whole data object is
                    // also passed on so sequences can check other fields.
                    Logger.Assert(msg.Data.Contains("anim_name"), "Couldn't find anim name in AnimationEnded function!" + JsonData.WriteJson(msg.Data, false));
                    OnAnimationEnded((string)msg.Data["anim_name"], msg.Data);
                    break;
            }
        }
        /// <summary>
        /// Every sequence is asked, so a single message can advance several sequences whose current
        /// step matches the ended animation.
        /// </summary>
        public virtual void OnAnimationEnded(string asAnimName, JsonData aData)
        {
            if (_AllAnimSequences != null)
            {
                foreach (AnimSequence animSequence in _AllAnimSequences.Values)
                {
                    if (animSequence.CheckAnimationEndedMsg(asAnimName, aData))
                    {
                        animSequence.StartNextSequence(this);
                    }
                }
            }
        }
    
        #region Module Constructors
        /// <summary>
        /// If the key reads as a Vector3, offset receives its value. Otherwise offset is left
        /// unchanged and written into the data as a three-number array, so later writes to indices
        /// 0 to 2 have an array to fill.
        /// </summary>
        private void AddOffset(ref Message creationMessage, String offsetName, ref Vector3 offset)
        {
            if (!Json.ReadVector3(creationMessage.Data, offsetName, ref offset))
            {
                creationMessage.Data[offsetName] = new JsonData();
                creationMessage.Data[offsetName].SetJsonType(JsonType.Array);
                creationMessage.Data[offsetName].Add(offset.X);
                creationMessage.Data[offsetName].Add(offset.Y);
                creationMessage.Data[offsetName].Add(offset.Z);
            }
        }

        /// <summary>
        /// Builds a list of aiNumberItems entries and fills aListWidgets with one name-to-widget
        /// dictionary per entry. It also sets the slider range, disables the scroll bar when
        /// nothing can scroll, and outputs the parent node name of the first entry's widgets.
        /// </summary>
        protected void InitGenericWidgetList(JsonData aListCreationData, int aiNumberItems, ref List<Dictionary<String, Widget>> aListWidgets, ref float asMaxSliderRange, ref SliderWidget asScrollBar, out String asWidgetListNodeName)
        {
            Logger.Assert(aListCreationData != null, "Couldn't find data for creating widget list!");
            asMaxSliderRange = 0;
            bool bLinkedList = false;
            aListCreationData.SafeGet("link_list", ref bLinkedList);
            // "number" is overwritten with the item count, so CreateWidgetList creates exactly
            // this many entries whatever the config said.
            aListCreationData["number"] = aiNumberItems;
            Message createWidgetList = new Message("create_widget_list", aListCreationData);
            // The list is built through HandleMessage before the lookups below, which look the
            // widgets up by the names that CreateWidgetList gives them.
            HandleMessage(createWidgetList);

            float boxWidth = 0;
            float boxHeight = 0;
            // boxWidth actually holds the visible scroll-area height. A value in the list data
            // overrides the panel's value.
            PanelData.SafeGet("scroll_area_height", ref boxWidth);
            aListCreationData.SafeGet("scroll_area_height", ref boxWidth);
            aListCreationData.SafeGet("widget_box_height", ref boxHeight);
            // The range is the total content height minus the visible height, floored at 0. For
            // example, 10 items of height 40 in an area of 300 give 400 - 300 = 100. With 5 items,
            // 200 - 300 becomes 0, and the scroll bar is disabled.
            asMaxSliderRange = Math.Max(0, aiNumberItems * boxHeight - boxWidth);
            if (asScrollBar != null)
            {
                asScrollBar.Disabled = asMaxSliderRange <= 0;
            }

            // The list is rebuilt from empty with one dictionary per item, so the indexes match
            // entry numbers.
            aListWidgets.Clear();

            JsonData widgetListData = aListCreationData["widgets"];
            for (int i = 0; i < aiNumberItems; ++i)
            {
                aListWidgets.Add(new Dictionary<String, Widget>());
            }

            String firstWidgetName = null;
            String widgetParentName = null;
            ButtonWidget widgetParent = null;
            // In linked mode the first entry's widgets are searched under this widget instead of
            // the panel.
            if (aListCreationData.SafeGet("parent_widget", ref widgetParentName))
            {
                widgetParent = FindAndAssertWidget(widgetParentName);
            }
            for (int i = 0; i < widgetListData.Count; ++i)
            {
                String widgetName = null;
                widgetListData[i].SafeGet("name", ref widgetName);
                Logger.Assert(widgetName != null, "Couldn't find name for the " + i + " widget in widget_list creation data! ");
                // The first template's name is the link used to reach each next entry in a linked
                // list.
                if (firstWidgetName == null)
                {
                    firstWidgetName = widgetName;
                }
                for (int j = 0; j < aiNumberItems; ++j)
                {
                    // Linked lists keep template names unchanged. Entry 0 is found under the
                    // parent or the panel, and entry j is found under entry j-1's first widget,
                    // matching how CreateWidgetList chains child entries.
                    if (bLinkedList)
                    {
                        //cast up to buttonWidget to look on the parents that way (Widget doesn't provide this interface)
                        if (j == 0)
                        {
                            if (widgetParent != null)
                            {
                                aListWidgets[j].Add(widgetName, widgetParent.FindAndAssertWidget(widgetName));
                            }
                            else
                            {
                                aListWidgets[j].Add(widgetName, FindAndAssertWidget(widgetName));
                            }
                        }
                        else
                        {
                            ButtonWidget parentWidget = aListWidgets[j - 1][firstWidgetName] as ButtonWidget;
                            Logger.Assert(parentWidget != null, "Couldn't find a ButtonWidget to be the parent widget in the linked list! " + parentWidget + " #" + (j - 1));
                            aListWidgets[j].Add(widgetName, parentWidget.FindAndAssertWidget(widgetName));
                        }
                    }
                    else
                    {
                        // Unlinked entries carry their index as a suffix, so a template named
                        // "row" is found as "row0", "row1" and so on, the same names
                        // CreateWidgetList assigns.
                        aListWidgets[j].Add(widgetName, FindAndAssertWidget(widgetName + j));
                    }
                }
            }
            asWidgetListNodeName = null;
            if (aiNumberItems > 0)
            {
                var values = aListWidgets[0].GetEnumerator();
                if (values.MoveNext())
                {
                    // The node name comes from whichever widget the first item's dictionary
                    // enumerates first. The cast requires that widget to be a ButtonWidget.
                    asWidgetListNodeName = ((ButtonWidget)values.Current.Value).GetParentNodeName();
                }
                else
                {
                    // This branch runs only when items exist, so the assert fails whenever entries
                    // were requested but no widget templates were listed.
                    Logger.Assert(aiNumberItems == 0, "Didn't have any widgets in challenge list when we still had " + aiNumberItems + " entries!");
                }
            }
        }

        public void CreateWidgetList(JsonData data)
        {
            const string LIST = "widgets";
            // Defaults: one entry, one entry per row, 100 by 100 boxes, with rows stepping along X
            // and columns along Z.
            int entries = 1;
            JsonData listData = null;
            int entriesPerRow = 1;
            float boxWidth = 100;
            float boxHeight = 100;
            string attachment = "";
            string sceneNode = null;

            Vector3 rowDirection = Vector3.UnitX;
            Vector3 columnDirection = Vector3.UnitZ;
            Vector3 widgetListOffset = Vector3.Zero;

            bool bIsLinkedList = false;
            string linkedListNum = null;
            string parent = null;
            string firstWidgetName = null;
            data.SafeGet("link_list", ref bIsLinkedList);
            data.SafeGet("link_list_node", ref linkedListNum);
            data.SafeGet("parent_widget", ref parent);
            data.SafeGet("number", ref entries);
            data.SafeGet(LIST, ref listData);
            data.SafeGet("num_widgets_in_row", ref entriesPerRow);
            data.SafeGet("widget_box_width", ref boxWidth);
            data.SafeGet("widget_box_height", ref boxHeight);
            data.SafeGet("attach", ref attachment);

            Json.ReadVector3(data, "down_direction", ref columnDirection);
            Json.ReadVector3(data, "right_direction", ref rowDirection);
            Json.ReadVector3(data, "location_offset", ref widgetListOffset);

            // Without parent_widget, the attach value is replaced by what AddSceneNode returns for
            // it. Entries with a parent keep the configured attach.
            if (parent == null)
            {
                attachment = AddSceneNode(attachment);
            }

            // total_width defaults to one box width, so a single-column list fits exactly.
            float totalListWidth = boxWidth;
            data.SafeGet("total_width", ref totalListWidth);

            columnDirection *= boxHeight;
            if (entriesPerRow > 1)
            {
                // The step spreads the row across total_width. For example, total 300, box 100 and
                // 3 per row give (300 - 100) / 2 = 100, which places columns at 0, 100 and 200.
                // The length equals that step only if right_direction is a unit vector.
                rowDirection *= (totalListWidth - boxWidth) / (entriesPerRow - 1);
            }
            else
            {
                rowDirection = boxWidth * rowDirection;
            }
            // This warns when boxes would overlap or run past total_width. With 4 per row, total
            // 300 and box 100, the step is 200 / 3 ≈ 66.7, which is less than 100, so it warns.
            if (rowDirection.Length() < boxWidth ||
                boxWidth + rowDirection.Length() * (entriesPerRow - 1) > totalListWidth)
            {
                Logger.Warn("Not enough space to create " + entriesPerRow + " entries in a row!");
            }

            // "widgets" must be present, and each template must have a "name".
            for (int i = 0; i < listData.Count; ++i)
            {
                Message widgetMsg = new Message("create_widget", listData[i]);
                string listWidgetName = (string)widgetMsg.Data["name"];
                if (i == 0)
                {
                    firstWidgetName = listWidgetName;
                }
                Vector3 origWidgetOffset = Vector3.Zero;
                // The template's own offset is read, or a zero offset is written in, so
                // location_offset always exists as an array for the writes below.
                AddOffset(ref widgetMsg, "location_offset", ref origWidgetOffset);

                Vector3 applyOffset = origWidgetOffset + widgetListOffset;
                JsonData instanceInfo = null;
                if (widgetMsg.Data.SafeGet("widget_instance_info", ref instanceInfo))
                {
                    // Each info set is [key, array] or [key, array, true]: the array length must
                    // equal the entry count unless the third value marks it as looping. The other
                    // form is [key, format string containing %d].
                    Logger.Assert(instanceInfo.IsArray, "Widget Instance Info list must be provided as an array of info sets with [entry-name, list, <should-loop-through>] or [entry-name, format_string].\nGiven:\n" + instanceInfo.ToJson());
                    for (int j = 0; j < instanceInfo.Count; ++j)
                    {
                        JsonData info = instanceInfo[j];
                        Logger.Assert(info.IsArray && info.Count >= 2 && info.Count <= 3 && info[0].IsString && (info[1].IsArray || info[1].IsString), "Widget Instance Info list info must be provided as an array [entry-name, list, <should-loop-through>] or [entry-name, format_string].\nGiven: " + info.ToJson());
                        if (info[1].IsArray)
                        {
                            Logger.Assert(info[1].Count == entries || (info.Count > 2 && info[2].IsBoolean && (bool)info[2]), "Expecting " + entries + " entries or an extra value to mark this as looping.  Got " + info[1].ToJson());
                        }
                        else
                        {
                            Logger.Assert(((string)info[1]).Contains("%d"), "Expecting printf format with a %d in it for the number.  Got " + (string)info[1]);
                        }
                    }
                }

                widgetMsg.Data["attach"] = attachment;
                // myParent grows as a colon-separated path, one level per linked child.
                string myParent = firstWidgetName;
                if (parent != null)
                {
                    myParent = parent + ":" + firstWidgetName;
                }
                for (int entry = 0; entry < entries; ++entry)
                {
                    bool skip = bIsLinkedList && entry == 0;
                    bool child = bIsLinkedList && entry != 0;
                    // Entries fill rows first. With 3 per row, entry 4 lands at row 1, column 1.
                    int rowNum = entry / entriesPerRow;
                    int colNum = entry % entriesPerRow;

                    // Unlinked entries get unique names by suffixing the index. Linked entries
                    // keep the template name, and children attach to link_list_node instead.
                    if (!bIsLinkedList)
                    {
                        string entryName = listWidgetName + entry;
                        widgetMsg.Data["name"] = entryName;
                    }
                    else if (child)
                    {
                        widgetMsg.Data["attach"] = linkedListNum;
                    }
                    if (instanceInfo != null)
                    {
                        for (int j = 0; j < instanceInfo.Count; ++j)
                        {
                            JsonData info = instanceInfo[j];
                            string name = (string)info[0];
                            JsonData dat = info[1];
                            if (dat.IsString)
                            {
                                string datS = (string)dat;
                                // The %d is replaced with the entry index, so "icon_%d" becomes
                                // "icon_2" for entry 2.
                                widgetMsg.Data[name] = datS.Replace("%d", entry.ToString());
                            }
                            else
                            {
                                // The index wraps around the array, so 2 values over 5 entries
                                // give values 0, 1, 0, 1, 0.
                                widgetMsg.Data[name] = dat[entry % dat.Count];
                            }
                        }
                    }
                    // Grid positions apply only to unlinked entries and to the first linked entry.
                    // Linked children keep the template offset, which the first entry restores
                    // after it is sent.
                    if (!bIsLinkedList || skip)
                    {
                        Vector3 entryOffset = applyOffset + (colNum * rowDirection) + (rowNum * columnDirection);
                        widgetMsg.Data["location_offset"][0] = entryOffset.X;
                        widgetMsg.Data["location_offset"][1] = entryOffset.Y;
                        widgetMsg.Data["location_offset"][2] = entryOffset.Z;
                    }
                    if (child)
                    {
                        // Each child is parented to the chain so far. With no parent and first
                        // widget "item", entry 1 gets "item" and entry 2 gets "item:item".
                        widgetMsg.Data["parent_widget"] = myParent;
                        myParent = myParent + ":" + firstWidgetName;
                    }
                    else if (parent != null)
                    {
                        // Unlinked entries and the first linked entry hang directly off the
                        // configured parent widget.
                        widgetMsg.Data["parent_widget"] = parent;
                    }
                    // The same data object is rewritten for every entry, so each message carries
                    // the values set in this pass.
                    HandleMessage(widgetMsg);
                    if (skip)
                    {
                        //so that the first one lines up with the others when in a linked list
                        widgetMsg.Data["location_offset"][0] = origWidgetOffset.X;
                        widgetMsg.Data["location_offset"][1] = origWidgetOffset.Y;
                        widgetMsg.Data["location_offset"][2] = origWidgetOffset.Z;
                    }
                }
                // After all entries, the name and offset are set back to the template values, so
                // the per-entry edits do not remain on the template.
                widgetMsg.Data["name"] = listWidgetName;
                widgetMsg.Data["location_offset"][0] = origWidgetOffset.X;
                widgetMsg.Data["location_offset"][1] = origWidgetOffset.Y;
                widgetMsg.Data["location_offset"][2] = origWidgetOffset.Z;
            }
        }
        
        #endregion

        public void LoadWidget(string asWidgetConfigAddress)
        {
            // Loads with priority 0.
            LoadWidget(asWidgetConfigAddress, 0);
        }

        #region Extern functions
        
        /// <summary>
        /// These bodies are supplied by the runtime through InternalCall. The Base* members are the
        /// native behaviour that the overrides above forward to.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern void BaseEnter();
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern void BaseStartExit();
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern void BaseExit();
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern void BaseUpdate(float t, float dt);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseHandleButtonPress(int controllerNumber, int playerNumber, int buttonNumber);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseHandleButtonRelease(int controllerNumber, int playerNumber, int buttonNumber);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseHandleKeyPress(int keyCode, bool ctrl, bool shift);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern bool BaseHandleKeyRelease(int keyCode, bool ctrl, bool shift);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseOnLeftMouseDown(int x, int y);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseOnLeftMouseUp(int x, int y);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseOnLeftMouseClick(int x, int y);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseOnRightMouseClick(int x, int y);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern void BaseOnMouseWheel(int amt);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern void BaseOnMouseMove(int deltaX, int deltaY, int absX, int absY);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseOnTouchBegan(int touchIndex, int x, int y);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseOnTouchEnded(int touchIndex, int x, int y);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern bool BaseOnTouchMoved(int touchIndex, int deltaX, int deltaY, int absX, int absY);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern void BaseOnPanelFocusChange(bool abGainedFocus);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        protected extern ButtonWidget CreateWidgetFromConfig(string asConfigPath, string asName);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern void RemoveWidget(ButtonWidget aWidget);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern void LoadWidget(string asWidgetConfigAddress, int aiLoadPriority);
        /// <summary>
        /// This receives the message data as serialized JSON text, not the managed JsonData object.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern void BaseHandleMessage(string asMessageType, string asData);
        #endregion
    }
}
