/*
 * Builds a scrollable store list from config and keeps each entry in sync with the player profile.
 * InitWidgetList creates one header per "setup" type and one cloned entry per item, chaining each
 * header after the previous type's last entry. It records three lookups: _MasterNodeList
 * (per-entry maps of sub-widget name to widget), _WidgetInfoDictionary (full widget name to entry
 * info) and _HeaderIndices (type to start index and count). UpdateEntry reads those maps and the
 * profile to set each entry's visible state, and presses are routed through them to expand, buy or
 * equip. In parallel, a shopkeeper line is typed out each frame, then a timer picks another line
 * or sleep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AresInterop;
using AresInterop.Flow;
using Microsoft.Xna.Framework;
using LitJson;
using BelneFen.GameComponents;
using BelneFen;

namespace BelneFen.Panels.DinoStore
{
    public class DinoStorePanel : MenuPanel
    {
		/// <summary>
		/// Links a widget back to its store entry; the master and every child widget of one entry
		/// share EntryNum, OverallListNum, HeaderType and ItemID, differing only in WidgetSubName,
		/// WidgetFullName and TheWidget.
		/// </summary>
		public struct StoreButtonInfo
		{
			public string HeaderType;
			public string WidgetFullName;
			public string WidgetSubName;
			/// <summary>
			/// EntryNum indexes the header's own item list, OverallListNum indexes _MasterNodeList
			/// across all headers; with three entries under the first header, the second header's
			/// item 1 has EntryNum 1 and OverallListNum 4.
			/// </summary>
			public int EntryNum;
			public int OverallListNum;
			/// <summary>
			/// Holds the string exactly as listed in item_lists, so a hand-size entry keeps
			/// "hand_size" here while UpdateEntry resolves the tier key separately.
			/// </summary>
			public string ItemID;
			public Widget TheWidget;

			public override string ToString()
			{
				return string.Format("StoreButtonInfo: [Type: {0}, ID: {1}, ShortName: {2}, EntryNum: {3}, OverallNum: {4}, FullName: {5}]",
					HeaderType, ItemID, WidgetSubName, EntryNum, OverallListNum, WidgetFullName);
			}
		}

		string _sNeedMoreCoins = "";
		string _sServerError = "";
		string _sConfirmPurchase = "";
		string _sCannotAfford = "";

		/// <summary>
		/// One map per entry in display order across all headers, keyed by "master" plus each
		/// child's configured name; its index is the OverallListNum and the value stored in
		/// _CurExpandedItem.
		/// </summary>
		List<Dictionary<string, Widget>> _MasterNodeList = new List<Dictionary<string, Widget>>();
		protected Dictionary<string, StoreButtonInfo> _WidgetInfoDictionary = new Dictionary<string, StoreButtonInfo>();
		/// <summary>
		/// Maps an item type to (first index in _MasterNodeList, entry count), letting
		/// UpdateEntry(type, n) convert a per-header index to an overall one.
		/// </summary>
		protected Dictionary<string, Tuple<int, int>> _HeaderIndices = new Dictionary<string, Tuple<int, int>>();
		string _ScrollListNodeName = string.Empty;
		protected SliderWidget _ScrollBar = null;
		/// <summary>
		/// Distance the scroll node travels along Z at 100% slider; InitWidgetList adds header and
		/// entry heights and subtracts the visible area, and expansion adds or removes
		/// _ExpandedEntryHeight.
		/// </summary>
		float _MaxSliderRange = 1f;
		/// <summary>
		/// Attach-node names whose widgets are disabled while their entry is collapsed.
		/// </summary>
		List<string> _HiddenNodes = new List<string>();

		ButtonWidget _ShopkeepTextWidget = null;

		float _ExpandedEntryHeight = 0f;

		Vector4 _BrightCardColor = Vector4.One;
		Vector4 _DarkCardColor = new Vector4(0.5f, 0.5f, 0.5f, 1f);

		/// <summary>
		/// Item ids that UpdateEntry found neither purchased nor locked; ChooseNextShopkeepDialog
		/// draws recommendation lines from here.
		/// </summary>
		List<string> _RecommendedItems = new List<string>();

		/// <summary>
		/// _CurTimeUntilDialogChange counts down only once the current line is fully typed; when it
		/// drops below zero a new line or sleep is chosen.
		/// </summary>
		float _MaxTimeUntilDialogChange = 0f;
		float _CurTimeUntilDialogChange = 0f;
		/// <summary>
		/// Cap for _RecentlySaid: ShopkeepHelper enqueues each new line and drops the oldest once
		/// the count exceeds this; with a cap of 0 each line is dropped right after being added.
		/// </summary>
		int _NumberItemsToTrackInRecentlySaidDialogQueue = 0;
		List<ShoppySpeechInfo> _ShopkeeperFlavor = new List<ShoppySpeechInfo>();
		Queue<string> _RecentlySaid = new Queue<string>();
		/// <summary>
		/// Characters revealed per unit of dt in UpdateShopKeepText.
		/// </summary>
		float _TextSpeed = 1f;

		string _CurShopKeepText = "";
		/// <summary>
		/// Fractional count of revealed characters of _FormattedCurShopkeepText, the text as the
		/// widget formats it for display rather than the raw _CurShopKeepText.
		/// </summary>
		float _ShopkeepTextProgress = 0f;

		string _FormattedCurShopkeepText = "";

		/// <summary>
		/// Set on Enter when the profile had not yet recorded the store event; a first visit starts
		/// with the shopkeeper asleep instead of speaking.
		/// </summary>
		bool _IsFirstStoreVisit = false;
		float _ShoppySleepChance = 0f;

		ButtonWidget _CoinTextWidget = null;

		/// <summary>
		/// One of "title_screen", "results" or "loadout"; it selects both the back button widget
		/// and the GoBackToPreviousScreen destination.
		/// </summary>
		string _BackScreen = "title_screen";

		ButtonWidget _SelectedButton = null;
		/// <summary>
		/// Overall index of the single expanded entry, or -1 when all are collapsed.
		/// </summary>
		int _CurExpandedItem = -1;

		/// <summary>
		/// When no avatar VO started, the talk animation ends as typing finishes; otherwise it ends
		/// when the VO stops playing.
		/// </summary>
		bool _UseTextForTiming = false;
		bool _WasPlayingAvatarVO = false;

		/// <summary>
		/// Seconds left before the coin label returns to "normal"; values at or below zero mean no
		/// countdown.
		/// </summary>
		float _MoneyColorChangeTimer = -1;

		struct ShoppySpeechInfo
		{
			public string TextInfo;
			public string VOInfo;
		}

		/// <summary>
		/// item_lists maps each type to an ordered list of item ids, and info holds per-item data
		/// keyed by those ids (or by hand-size tier keys).
		/// </summary>
		public JsonData StoreInfo { get { return Config.Instance["store"]["info"]; } }
		public JsonData ShopkeeperDialogue { get { return Config.Instance["shopkeep_dialog"]; } }
		public JsonData StoreItems { get { return Config.Instance["store"]["item_lists"]; } }

		/// <summary>
		/// Every SafeGet leaves the field's initializer value when the key is absent, so all of
		/// these blocks are optional except the shopkeeper dialogue root itself.
		/// </summary>
		public DinoStorePanel(string aConfig) : base(aConfig)
		{
			JsonData strData = null;
			if (_PanelData.SafeGet("strings", ref strData))
			{
				strData.SafeGet("need_more_coins", ref _sNeedMoreCoins);
				strData.SafeGet("server_error", ref _sServerError);
				strData.SafeGet("confirm_purchase", ref _sConfirmPurchase);
				strData.SafeGet("cannot_afford", ref _sCannotAfford);
			}

			Json.ReadVector4(_PanelData, "bright_card_color", ref _BrightCardColor);
			Json.ReadVector4(_PanelData, "dark_card_color", ref _DarkCardColor);

			_PanelData.SafeGet("chance_for_shoppy_to_drift_off", ref _ShoppySleepChance);


			// Without "settings", time_until_change and the recent-line cap stay 0, so a new line
			// is picked on the first frame after typing ends.
			if (ShopkeeperDialogue.Contains("settings"))
			{
				ShopkeeperDialogue["settings"].SafeGet("time_until_change", ref _MaxTimeUntilDialogChange);
				ShopkeeperDialogue["settings"].SafeGet("number_items_to_track_in_recently_said_dialog_queue", ref _NumberItemsToTrackInRecentlySaidDialogQueue);
				ShopkeeperDialogue["settings"].SafeGet("text_speed", ref _TextSpeed);
			}

			JsonData hiddenNodeData = null;
			if (_PanelData.SafeGet("hidden_nodes", ref hiddenNodeData))
			{
				for (int i = 0; i < hiddenNodeData.Count; ++i)
				{
					_HiddenNodes.Add((string)hiddenNodeData[i]);
				}
			}
		}

		public override void Enter()
		{
			base.Enter();

			GopherVO.Init();

			// Read before SetEventDone; in the other order every visit would look like a repeat
			// visit.
			_IsFirstStoreVisit = !PlayerProfile.Instance.HasDoneEvent(PlayerEvents.BEEN_TO_STORE);

			PlayerProfile.Instance.SetEventDone(PlayerEvents.BEEN_TO_STORE);
			UpdatesPaused = false;
			_SelectedButton = null;

			_CurTimeUntilDialogChange = _MaxTimeUntilDialogChange;

			_CoinTextWidget = FindAndAssertWidget("dino_coins");

			// Restarting only when another loop is playing keeps the store track from starting
			// over on re-entry.
			if (MusicMgr.currentLoop != "store_loop")
			{
				MusicMgr.StopLoop();
				MusicMgr.PlayLoop("store_loop");
			}

			_ShopkeepTextWidget = FindAndAssertWidget("Shopkeep_Text");

			_BackScreen = "title_screen";
			// "results" is tested first, so a screen name containing both words goes back to
			// results.
			if (FlowManager.CurScreen.Contains("results"))
			{
				_BackScreen = "results";
			}
			else if (FlowManager.CurScreen.Contains("game"))
			{
				_BackScreen = "loadout";
			}

			WebManager.LogDataPoint("EnterStore",
				_BackScreen,
				PlayerProfile.Instance.GetIDForNextLevel(),
				0,
				PlayerProfile.Instance.FossilCoins);

			// Must precede UpdateAllEntries and any dialogue choice, since entry updates index the
			// lists built here and fill _RecommendedItems.
			InitWidgetList();

			UpdateAllEntries();

			// Feeds the current cursor position with zero delta into OnMouseMove, which forwards
			// to the base handler.
			OnMouseMove(0, 0, (int)Input.GetMousePosition().X, (int)Input.GetMousePosition().Y);

			HandleMessage(new Message("create_widget", _PanelData["hitbox_eater"]));
			HandleMessage(new Message("create_widget", _PanelData["back_buttons"][_BackScreen]));

			// Runs after UpdateAllEntries so _RecommendedItems is already filled when
			// ChooseNextShopkeepDialog(true) forces a recommendation.
			PopulateShopkeepDialogChoices();

			if (!_IsFirstStoreVisit)
			{
				ChooseNextShopkeepDialog(true);
			}
			else
			{
				StartShoppySleep();
			}
		}

		public static void AddStoreToScreen()
		{
			FlowManager.AddPanel("dinostore_panel");
			FlowManager.AddPanel("dinostore_popup");
		}

		/// <summary>
		/// Headers form a chain: the first attaches to the new scroll node, and each later header
		/// is parented to the previous type's last entry, so moving the scroll node moves the whole
		/// list.
		/// </summary>
		public void InitWidgetList()
		{
			JsonData togglableWidgetData = null;
			JsonData headerData = null;
			_PanelData.SafeGet("dinostore_widget_list", ref togglableWidgetData);
			_PanelData.SafeGet("header_widget", ref headerData);
			Logger.Assert(togglableWidgetData != null && headerData != null, "Must have \"dinostore_widget_list\" and \"header_widget\" defined for dinostore!");

			float scrollAreaHeight = 0;
			float headerHeight = 0;
			float headerOffset = 0;
			float widgetBoxHeight = 0;

			togglableWidgetData.SafeGet(
				"scroll_area_height",
				ref scrollAreaHeight);

			// widgetBoxHeight gets how high each toggleable button is, so that we can get the total figure
			// that the slider can match
			togglableWidgetData.SafeGet(
				"widget_box_height",
				ref widgetBoxHeight);

			headerData.SafeGet(
				"scroll_height",
				ref headerHeight);

			headerData.SafeGet(
				"child_offset",
				ref headerOffset);

			string newAttachNode = null;
			string headerStartingAttachNode = null;
			headerData.SafeGet(
				"child_attach",
				ref headerStartingAttachNode);

			_ScrollListNodeName = AddSceneNode((string)togglableWidgetData["attach"]);

			string fullGenericNodeName = null;

			// Each setup entry is a [type, header text] pair, and the type must exist in
			// item_lists.
			for (int i = 0; i < _PanelData["setup"].Count; ++i)
			{
				string itemType = (string)_PanelData["setup"][i][0];
				Logger.Assert(
					StoreItems.Contains(itemType),
					"Illegal type given in dinostore setup config: " + itemType);

				int itemsOfType = StoreItems[itemType].Count;

				// A deep clone per header keeps the shared header template unmodified between
				// iterations.
				JsonData headerDataToWrite = headerData.Clone(true);

				string headerWidgetName = "header_" + itemType;
				string headerText = (string)_PanelData["setup"][i][1];

				headerDataToWrite["name"] = headerWidgetName;
				headerDataToWrite["text"] = headerText;

				// newAttachNode holds a colon-joined parent path: after the first type it is that
				// type's last entry name, and the next header becomes that name plus
				// ":header_<type>".
				if (newAttachNode == null)
				{
					headerDataToWrite["attach"] = _ScrollListNodeName;

					if (togglableWidgetData.Contains("location_offset"))
					{
						headerDataToWrite["location_offset"] = togglableWidgetData["location_offset"];
					}

					newAttachNode = headerWidgetName;
				}
				else
				{
					headerDataToWrite["parent_widget"] = newAttachNode;
					headerDataToWrite["attach"] = togglableWidgetData["link_list_node"];
					newAttachNode += ":" + headerWidgetName;
				}



				HandleMessage(new Message("create_widget", headerDataToWrite));

				_MaxSliderRange += headerHeight;

				List<Dictionary<string, Widget>> thisHeaderList = new List<Dictionary<string, Widget>>();

				JsonData itemData = togglableWidgetData.Clone(true);
				// Entries hang off the header just created, at the header's child_attach node.
				itemData["parent_widget"] = newAttachNode;
				itemData["attach"] = headerStartingAttachNode;


				// Apply the offsets needed to connect the first item to the header
				if(itemData.Contains("location_offset"))
				{
					itemData["location_offset"][0] = 0;
					itemData["location_offset"][1] = 0;
					itemData["location_offset"][2] = headerOffset;
				}

				float totalItemSize = 0f;

				// Fills thisHeaderList with one map per created entry, each holding at least a
				// "master" widget.
				InitGenericWidgetList(
					itemData,
					itemsOfType,
					ref thisHeaderList,
					ref totalItemSize,
					ref _ScrollBar,
					out fullGenericNodeName
					);

				_MaxSliderRange += (thisHeaderList.Count * widgetBoxHeight);

				// Registers the master and each child by full widget name; Dictionary.Add throws
				// if two widgets share a full name.
				for (int j = 0; j < thisHeaderList.Count; ++j)
				{
					ButtonWidget widget = thisHeaderList[j]["master"] as ButtonWidget;

					StoreButtonInfo masterInfo = new StoreButtonInfo();
					masterInfo.EntryNum = j;
					masterInfo.OverallListNum = _MasterNodeList.Count + j;
					masterInfo.HeaderType = itemType;
					masterInfo.TheWidget = widget;
					// Indexes the type's list by j, so the created entry count must not exceed
					// that list's length.
					masterInfo.ItemID = (string)StoreItems[itemType][j];
					masterInfo.WidgetSubName = "master";
					masterInfo.WidgetFullName = widget.Name;
					_WidgetInfoDictionary.Add(masterInfo.WidgetFullName, masterInfo);

					// Each child config needs a "name"; that name becomes the entry-map key
					// UpdateEntry uses, such as "buy_button" or "cost".
					JsonData childData = widget.WidgetData["children"];
					for (int k = 0; k < childData.Count; ++k)
					{
						StoreButtonInfo childInfo = new StoreButtonInfo();
						childInfo.EntryNum = masterInfo.EntryNum;
						childInfo.OverallListNum = masterInfo.OverallListNum;
						childInfo.HeaderType = masterInfo.HeaderType;
						childInfo.ItemID = masterInfo.ItemID;

						Logger.Assert(childData[k].Contains("name"), "Couldn't find name for widget: " + JsonData.WriteJson(childData[k], false));
						childInfo.WidgetSubName = (string)childData[k]["name"];
						childInfo.TheWidget = widget.FindAndAssertWidget(childInfo.WidgetSubName);

						childInfo.WidgetFullName = childInfo.TheWidget.Name;
						_WidgetInfoDictionary.Add(childInfo.WidgetFullName, childInfo);

						thisHeaderList[j].Add(
							childInfo.WidgetSubName,
							childInfo.TheWidget);
					}
				}

				// The start index is taken before AddRange, so it equals the number of entries
				// from earlier headers.
				_HeaderIndices.Add(itemType, new Tuple<int, int>(_MasterNodeList.Count, thisHeaderList.Count));
				_MasterNodeList.AddRange(thisHeaderList);

				// Indexes the last entry, so every setup type needs at least one item.
				newAttachNode = thisHeaderList[thisHeaderList.Count - 1]["master"].Name;
			}

			// Example: two headers of 50, ten entries of 100 and a 600 visible area give 1 + 100 +
			// 1000 - 600 = 501.
			_MaxSliderRange -= scrollAreaHeight;

			// Removes any slider left from the generic list setup or an earlier Enter before
			// creating the configured "scroller".
			if (_ScrollBar != null)
			{
				RemoveWidget(_ScrollBar);
				_ScrollBar = null;
			}

			HandleMessage(new Message("create_widget", _PanelData["scroll_bar"]));
			_ScrollBar = FindWidget("scroller") as SliderWidget;
			Logger.Assert(_ScrollBar != null, "Couldn't create scroll_bar widget!");

			_ScrollBar.SetSliderPercent(0);
			// A list that fits inside the visible area leaves the range at or below zero and the
			// slider disabled.
			_ScrollBar.Disabled = (_MaxSliderRange <= 0);

			togglableWidgetData.SafeGet(
				"expansion_extra_height",
				ref _ExpandedEntryHeight);

			_CurExpandedItem = -1;
		}

		/// <summary>
		/// With a starting hand of 5 and a current hand of 6 the tier is 2, giving "hand_size_2";
		/// if that key is missing because every tier is bought, the previous tier's key is returned
		/// instead.
		/// </summary>
		public string GetNextAvailableHandSize()
		{
			int handSizeTier = (1 + PlayerProfile.Instance.HandSize - GameConfig.Instance.STARTING_HAND_SIZE);
			string key = "hand_size_" + handSizeTier;

			if (!StoreInfo.Contains(key))
			{
				key = "hand_size_" + (handSizeTier - 1);
			}

			return key;
		}


		public void UpdateEntry(StoreButtonInfo aInfo)
		{
			UpdateEntry(aInfo.HeaderType, aInfo.EntryNum);
		}

		/// <summary>
		/// Takes an overall index and recovers the entry's type and per-header index from the
		/// master widget's info.
		/// </summary>
		public void UpdateEntry(int aiEntryNum)
		{
			StoreButtonInfo info = _WidgetInfoDictionary[_MasterNodeList[aiEntryNum]["master"].Name];
			UpdateEntry(info);
		}

		public void UpdateEntry(string asType, int aiEntryNum)
		{
			Logger.Assert(_HeaderIndices.ContainsKey(asType) && _HeaderIndices[asType].Item2 > aiEntryNum,
				"Out of bounds entry given! " + asType + " #" + aiEntryNum);

			// Converts the per-header index to an overall one, e.g. start 3 plus entry 1 gives 4.
			int entryNum = _HeaderIndices[asType].Item1 + aiEntryNum;

			Dictionary<string, Widget> map = _MasterNodeList[entryNum];

			bool bIsActive = entryNum == _CurExpandedItem;

			ButtonWidget master = (ButtonWidget)map["master"];
			ButtonWidget buyWidget = (ButtonWidget)map["buy_button"];
			ButtonWidget cardWidget = (ButtonWidget)map["card_graphic"];
			ButtonWidget costWidget = (ButtonWidget)map["cost"];
			ButtonWidget descWidget = (ButtonWidget)map["card_desc"];
			ButtonWidget equipWidget = (ButtonWidget)map["toggle_equip"];

			ButtonWidget expandWidget = (ButtonWidget)map["expand_from_small"];
			ButtonWidget contractWidget = (ButtonWidget)map["contract_from_big"];

			// Exactly one of expand and contract stays enabled; assignments happen only on change.
			if (expandWidget.Disabled != bIsActive)
			{
				expandWidget.Disabled = bIsActive;
			}
			if (contractWidget.Disabled == bIsActive)
			{

				contractWidget.Disabled = !bIsActive;
			}

			string itemName = (string)StoreItems[asType][aiEntryNum];

			if (itemName == "hand_size")
			{
				itemName = GetNextAvailableHandSize();
			}


			JsonData itemData = StoreInfo[itemName];

			string itemType = null;
			string description = "(no description)";
			string itemDisplayName = "(no name)";
			string itemMat = null;
			string unlockDesc = "LOCKED";
			int itemCost = 0;

			// Used as the unlock condition when the item data has no "unlock" key.
			JsonData itemUnlockCondition = true;

			itemData.SafeGet("type", ref itemType);

			// An explicit "id" replaces the list key, so profile checks and the buy widget use
			// that id.
			itemData.SafeGet("id", ref itemName);

			// Card items take defaults from the card data; the item's own name, desc and material
			// keys read below override them.
			if (itemType == "card")
			{
				CardInfo info = CardManager.Instance.GetCardByID(itemName);
				Logger.Assert(info != null, "Couldn't look up id for " + itemName);

				description = info.CardDesc;
				itemDisplayName = info.Name;
				itemMat = info.MaterialName;
			}

			itemData.SafeGet("name", ref itemDisplayName);
			itemData.SafeGet("unlock_desc", ref unlockDesc);
			itemData.SafeGet("desc", ref description);
			itemData.SafeGet("cost", ref itemCost);
			itemData.SafeGet("material", ref itemMat);
			itemData.SafeGet("unlock", ref itemUnlockCondition);

			bool bIsLocked = !PlayerProfile.Instance.CheckCondition(itemName + " store unlock", itemUnlockCondition);
			bool bIsPurchased = PlayerProfile.Instance.HasPurchasedItem(itemName);
			// Owned items always count as affordable; otherwise cost 300 with 250 coins gives
			// false.
			bool bCanBuy = bIsPurchased || itemCost <= PlayerProfile.Instance.FossilCoins;
			bool bIsNew = !PlayerProfile.Instance.HasSeenStoreItem(itemName);


			// Clothing is toggled only when it is the active clothing and modes only when active;
			// other purchased types count as toggled.
			bool bIsClothingOrMode = (itemType == "mode" || itemType == "clothing");
			bool bIsToggled = bIsPurchased;
			if (itemType == "clothing")
			{
				bIsToggled = bIsToggled && (PlayerProfile.Instance.ActiveClothing == itemName);
			}
			else if (itemType == "mode")
			{
				bIsToggled = bIsToggled && (PlayerProfile.Instance.IsModeActive(itemName));
			}

			// Optional status badges: equipped for toggled owned clothing or modes, unequipped for
			// untoggled ones, locked for unowned locked items, sold for owned items of other
			// types.
			if (map.ContainsKey("equipped_button"))
			{
				((ButtonWidget)map["equipped_button"]).Disabled = !bIsPurchased || !bIsToggled || !bIsClothingOrMode;
			}
			if (map.ContainsKey("unequipped_button"))
			{
				((ButtonWidget)map["unequipped_button"]).Disabled = !bIsPurchased || bIsToggled || !bIsClothingOrMode;
			}
			if (map.ContainsKey("locked_button"))
			{
				((ButtonWidget)map["locked_button"]).Disabled = bIsPurchased || !bIsLocked;
			}
			if (map.ContainsKey("sold_button"))
			{
				((ButtonWidget)map["sold_button"]).Disabled = !bIsPurchased ? true : bIsClothingOrMode;
			}


			// The equip toggle exists only for owned clothing and modes; its placement_node marks
			// the active one.
			equipWidget.Disabled = !bIsPurchased || !bIsClothingOrMode;
			if (!equipWidget.Disabled)
			{
				equipWidget.SetNodeVisibility("placement_node", bIsToggled );
			}

			// Recommendation ignores affordability: any unlocked, unowned item qualifies.
			UpdateRecommended(itemName, !bIsPurchased && !bIsLocked);

			if (itemMat != null)
			{
				cardWidget.SetMaterial(itemMat, CardManager.Instance.CardMeshName);
			}

			if (bIsLocked)
			{
				cardWidget.SetModColor(_DarkCardColor);
			}
			else
			{
				cardWidget.SetModColor(_BrightCardColor);
			}

			costWidget.SetText(itemCost.ToString());
			costWidget.SetState(bCanBuy ? "can_buy" : "no_money");

			// Cost and coin icon hide together once the item is owned or while it is locked.
			costWidget.Disabled = bIsPurchased ? true : bIsLocked;
			((ButtonWidget)map["coin_icon"]).Disabled = costWidget.Disabled;

			((ButtonWidget)map["card_name"]).SetText(itemDisplayName);

			// The unlock text replaces the description exactly when the item is locked and not
			// owned.
			descWidget.Disabled = bIsLocked && !bIsPurchased;
			((ButtonWidget)map["unlock_desc"]).Disabled = !descWidget.Disabled;
			descWidget.SetText(description);
			((ButtonWidget)map["unlock_desc"]).SetText(unlockDesc);

			// The buy widget carries the resolved id, cost, type and name that HandleWidgetPress
			// reads on a buy press.
			buyWidget.WidgetData["id"] = itemName;
			buyWidget.WidgetData["cost"] = itemCost;
			buyWidget.WidgetData["type"] = itemType;
			buyWidget.WidgetData["name"] = itemDisplayName;

			buyWidget.Disabled = bIsPurchased ? true : bIsLocked;

			Vector4 modColor = Vector4.One;
			// Falls back to white when the buy widget data lacks the chosen color key.
			Json.ReadVector4(buyWidget.WidgetData, bCanBuy ? "can_buy_color" : "no_money_color", ref modColor);

			buyWidget.SetModColor(modColor);

			if(map.ContainsKey("purchased_item"))
			{
				((ButtonWidget)map["purchased_item"]).Disabled = !bIsPurchased || !bIsToggled;
			}

			if (map.ContainsKey("new_badge"))
			{
				((ButtonWidget)map["new_badge"]).Disabled = !bIsNew ? true : bIsLocked;
			}

			// Runs after every Disabled assignment above, so collapsed entries hide hidden-node
			// children regardless of item state.
			if (!bIsActive)
			{
				foreach (Widget w in map.Values)
				{
					string attach = null;
					if (w is ButtonWidget && w.WidgetData.SafeGet("attach", ref attach) && _HiddenNodes.Contains(attach))
					{
						(w as ButtonWidget).Disabled = true;
					}
				}
			}

			// An item is marked seen only while expanded and unlocked; its badge stays for this
			// pass and clears on the next update.
			if (bIsNew && !bIsLocked)
			{
				if (bIsActive)
				{
					PlayerProfile.Instance.MarkStoreItemAsSeen(itemName);
				}
			}
		}

		/// <summary>
		/// Adds or removes so the list never holds the same id twice.
		/// </summary>
		private void UpdateRecommended(string asItemName, bool abIsRecommended)
		{
			bool bIsCurrentlyRecommended = _RecommendedItems.Contains(asItemName);

			if (abIsRecommended && !bIsCurrentlyRecommended)
			{
				_RecommendedItems.Add(asItemName);
			}
			else if (bIsCurrentlyRecommended && !abIsRecommended)
			{
				_RecommendedItems.Remove(asItemName);
			}
		}

		/// <summary>
		/// Appends the general flavor lines and then the current world's "&lt;world&gt;_flavor"
		/// lines, if present, without clearing earlier entries.
		/// </summary>
		public void PopulateShopkeepDialogChoices()
		{
			MergeSpeechInfo(ref _ShopkeeperFlavor, ShopkeeperDialogue["flavor"]);

			if (ShopkeeperDialogue.Contains(GameState.Instance.CurrentWorld + "_flavor"))
			{
				MergeSpeechInfo(ref _ShopkeeperFlavor, ShopkeeperDialogue[GameState.Instance.CurrentWorld + "_flavor"]);
			}
		}

		/// <summary>
		/// An array starting with a string is one [text, vo] pair; any other array is walked
		/// recursively; a bare string passes the assert but adds nothing.
		/// </summary>
		void MergeSpeechInfo(ref List<ShoppySpeechInfo> aSpeechList, JsonData aToRead)
		{
			if (aToRead.IsArray)
			{
				if (aToRead[0].IsString)
				{
					Logger.Assert((aToRead.Count == 2 && aToRead[0].IsString && aToRead[1].IsString),
						"All Shoppy lines should have an array of 2 strings, <text, vo>");

					ShoppySpeechInfo choice = new ShoppySpeechInfo();
					choice.TextInfo = (string)aToRead[0];
					choice.VOInfo = (string)aToRead[1];

					aSpeechList.Add(choice);
				}
				else
				{
					for (int i = 0; i < aToRead.Count; ++i)
					{
						MergeSpeechInfo(ref aSpeechList, aToRead[i]);
					}
				}
			}
			else
			{
				Logger.Assert(aToRead.IsString, "Couldn't read dialogue! Given: " + aToRead.ToJson(true));
			}
		}

		/// <summary>
		/// Indices below the flavor count pick a flavor line, higher ones a recommendation: with 4
		/// flavor lines and 2 recommendations, choice 5 picks recommendation 1.
		/// </summary>
		public void ChooseNextShopkeepDialog(bool abMustRecommend = false)
		{
			_CurTimeUntilDialogChange = _MaxTimeUntilDialogChange;

			int choice = Utils.RandomInt(0, _ShopkeeperFlavor.Count + _RecommendedItems.Count);

			// A forced recommendation restricts the draw to the recommendation range, and only
			// when the list is non-empty.
			if (abMustRecommend && _RecommendedItems.Count != 0)
			{
				choice = Utils.RandomInt(_ShopkeeperFlavor.Count, _ShopkeeperFlavor.Count + _RecommendedItems.Count);
			}

			if (choice >= _ShopkeeperFlavor.Count)
			{
				ShopkeepItemDialog(_RecommendedItems[choice - _ShopkeeperFlavor.Count], "recommendations");
			}
			else
			{
				ShopkeepHelper(_ShopkeeperFlavor[choice]);
			}
		}

		/// <summary>
		/// Lookup order is the item's own key, then "hand_size" for hand-size tiers, then
		/// "generic"; if none exist nothing is said.
		/// </summary>
		public void ShopkeepItemDialog(string asItemName, string asMsgType)
		{
			JsonData optionSet = null;
			ShopkeeperDialogue[asMsgType].SafeGet(asItemName, ref optionSet);

			if (optionSet == null && asItemName.StartsWith("hand_size"))
			{
				ShopkeeperDialogue[asMsgType].SafeGet("hand_size", ref optionSet);
			}

			if (optionSet == null)
			{
				ShopkeeperDialogue[asMsgType].SafeGet("generic", ref optionSet);
			}

			if (optionSet != null)
			{
				ShopkeepHelper(optionSet);
			}
		}

		void ShopkeepHelper(ShoppySpeechInfo anItemToSay)
		{
			ShopkeepHelper(anItemToSay.TextInfo, anItemToSay.VOInfo);
		}

		void ShopkeepHelper(string asTextToSay, string voToPlay)
		{
			// Repeating the current text is ignored, so it neither restarts typing nor replays
			// animations.
			if (asTextToSay != _CurShopKeepText)
			{
				_CurShopKeepText = asTextToSay;

				// Setting the full text once captures the widget's formatted version, then
				// clearing it lets typing start from empty.
				_ShopkeepTextWidget.SetText(_CurShopKeepText);
				_FormattedCurShopkeepText = _ShopkeepTextWidget.GetDisplayedText();
				_ShopkeepTextWidget.SetText(string.Empty);

				_CurTimeUntilDialogChange = _MaxTimeUntilDialogChange;
				_ShopkeepTextProgress = 0f;

				GetAnimSequence("shoppy_idle").ResetAllAnims(this, true);
				StartAnimSequence("shoppy_talk", false);
				StartAnimSequence("speech_bubble", false);

				_RecentlySaid.Enqueue(asTextToSay);
				if (_RecentlySaid.Count > _NumberItemsToTrackInRecentlySaidDialogQueue)
				{
					_RecentlySaid.Dequeue();
				}

				// The VO call's result chooses whether the talk animation ends by text progress or
				// by VO playback.
				_WasPlayingAvatarVO = GopherVO.Instance.PlayAvatarVO(voToPlay);

				_UseTextForTiming = !_WasPlayingAvatarVO;
			}
		}

		void ShopkeepHelper(JsonData value)
		{
			Logger.Assert(value != null, "Given a null value instead of a string for dialogue!");

			if (value.IsArray)
			{
				if (value[0].IsString)
				{
					Logger.Assert(
						value.Count == 2 && value[0].IsString && value[1].IsString,
						"All Shoppy lines should have an array of 2 strings, <text, vo>");

					ShopkeepHelper((string)value[0], (string)value[1]);
				}
				else
				{
					// Nested option lists resolve by random pick until a [text, vo] pair is
					// reached.
					ShopkeepHelper(value[Utils.RandomInt(0, value.Count)]);
				}
			}
			else
			{
				Logger.Assert(value.IsString, "Couldn't read dialogue! Given: " + value.ToJson(true));
			}
		}

		/// <summary>
		/// Reveals the formatted line gradually, stops the talk animation by text or VO timing, and
		/// counts down to the next line once typing ends.
		/// </summary>
		void UpdateShopKeepText(float dt)
		{
			if (_ShopkeepTextProgress < _FormattedCurShopkeepText.Length)
			{
				int prevCharCount = (int)_ShopkeepTextProgress;
				_ShopkeepTextProgress += dt * _TextSpeed;

				int newCharCount = Math.Min((int)_ShopkeepTextProgress, _CurShopKeepText.Length);
				if (prevCharCount != newCharCount)
				{
					string newText = _FormattedCurShopkeepText.Substring(0, newCharCount);

					// Pads with newlines so partial text keeps the full text's line count; a
					// three-line text still inside its first line gets two "\n" appended, keeping
					// layout steady.
					int linesInTotalString = _FormattedCurShopkeepText.Split('\n').Length - 1;
					int lineSoFar = newText.Split('\n').Length - 1;

					for (int i = lineSoFar; i < linesInTotalString; ++i)
					{
						newText += "\n";
					}

					_ShopkeepTextWidget.SetText(newText, false);
				}

				// In text-timing mode the talk animation switches to idle on the frame typing
				// completes.
				if (_UseTextForTiming && _ShopkeepTextProgress >= _FormattedCurShopkeepText.Length)
				{
					GetAnimSequence("shoppy_talk").ResetAllAnims(this, true);
					StartAnimSequence("shoppy_idle", false);
				}
			}
			else
			{
				// The countdown runs only after the whole line is shown.
				_CurTimeUntilDialogChange -= dt;
				if (_CurTimeUntilDialogChange < 0f)
				{ 
					// A roll under _ShoppySleepChance puts the shopkeeper to sleep instead of
					// choosing a new line.
					if(Utils.RandomFloat(0, 1) < _ShoppySleepChance)
					{
						StartShoppySleep();
					}
					else
					{
						ChooseNextShopkeepDialog(false);
					}
				}
			}

			// In VO-timing mode the talk animation ends once the avatar VO stops.
			if (!_UseTextForTiming && _WasPlayingAvatarVO && !GopherVO.Instance.IsPlayingAvatarVO)
			{
				_WasPlayingAvatarVO = false;
				GetAnimSequence("shoppy_talk").ResetAllAnims(this, true);
				StartAnimSequence("shoppy_idle", false);
			}
		}

		public void StartShoppySleep()
		{
			GetAnimSequence("speech_bubble").ResetAllAnims(this, true);
			// MaxValue keeps the countdown from firing; OnAnimationEnded wakes the shopkeeper when
			// the sleep sequence ends.
			_CurTimeUntilDialogChange = float.MaxValue;
			StartAnimSequence("shoppy_sleep", false);
		}

		/// <summary>
		/// Loads every back-button variant, the shared templates and each entry template under
		/// dinostore_widget_list/widgets by config path.
		/// </summary>
		public void FindItemsToLoad()
		{
			LoadWidget("back_buttons/title_screen");
			LoadWidget("back_buttons/results");
			LoadWidget("back_buttons/loadout");
			LoadWidget("header_widget");
			LoadWidget("hitbox_eater");
			LoadWidget("scroll_bar");

			string masterNodeConfigLine = "dinostore_widget_list/widgets/{0}";
			JsonData widgetData = _PanelData["dinostore_widget_list"]["widgets"];
			for (int i = 0; i < widgetData.Count; ++i)
			{
				LoadWidget(string.Format(masterNodeConfigLine, i));
			}
		}

		public override bool CanExit()
		{
			return base.CanExit();
		}

		public override void Exit()
		{
			base.Exit();
		}

		/// <summary>
		/// Advances music, shopkeeper text, and the coin label's warning timer each frame.
		/// </summary>
		public override void Update(float t, float dt)
		{
			base.Update(t, dt);

			MusicMgr.Update(dt);

			UpdateShopKeepText(dt);

			if(_MoneyColorChangeTimer > 0)
			{
				_MoneyColorChangeTimer -= dt;
				// When the timer runs out the label returns to "normal"; the no_money animation's
				// end does the same in OnAnimationEnded.
				if(_MoneyColorChangeTimer <= 0)
				{
					_CoinTextWidget.SetState("normal");
				}
			}
		}

		/// <summary>
		/// The base handler runs first; slider updates then move the list to the new percent.
		/// </summary>
		public override void HandleMessage(Message msg)
		{
			base.HandleMessage(msg);

			if (_SelectedButton != null)
			{
				HandleConfirmationWidgetPress(msg.MessageType);
			}

			switch (msg.MessageType)
			{
				case "slider_update":
					float sliderPercent = (float)msg.Data["slider_amount"];
					UpdateScrollListPositions(sliderPercent);

					break;
			}
		}

		public override void OnAnimationEnded(string asAnimName, JsonData aData)
		{
			base.OnAnimationEnded(asAnimName, aData);


			// The end of the sleep sequence wakes the shopkeeper with a new, not forced, line.
			if(GetLastAnimInSequence("shoppy_sleep").CheckAnimationEndedMsg(asAnimName, aData))
			{
				ChooseNextShopkeepDialog(false);
			}

			if(HasAnimSequence("purchase_no_money") && GetLastAnimInSequence("purchase_no_money").CheckAnimationEndedMsg(asAnimName, aData))
			{
				_CoinTextWidget.SetState("normal");
			}
		}

		/// <summary>
		/// Only the need_more_coins popup is handled, and its "yes" answer only asserts.
		/// </summary>
		public void HandlePopUpFinish(string messageType, string selection)
		{
			switch (messageType)
			{
				case "need_more_coins":
					if (selection == "yes")
					{
						Logger.Assert(false, "Purchasing coins disabled!");
					}
					break;
			}
		}

		/// <summary>
		/// Logs the purchase, applies its effect by type, refreshes every entry, sets awardment
		/// properties, persists the profile, and then has the shopkeeper react.
		/// </summary>
		public void HandleSuccessfulPurchase(string asType, string asId)
		{
			WebManager.LogDataPoint("PurchaseItem",
				asId,
				PlayerProfile.Instance.GetIDForNextLevel(),
				0,
				PlayerProfile.Instance.FossilCoins);

			if (asType == "mode")
			{
				// Buying a mode turns it on
				PlayerProfile.Instance.ToggleMode(asId, true);
			}

			if (asType == "clothing")
			{
				PlayerProfile.Instance.ActiveClothing = asId;
			}
			if (asType == "card" && Hud.Instance != null)
			{
				Hud.Instance.UpdateLoadoutAfterPurchase(asId);
			}

			if (HasAnimSequence("purchase_success"))
			{
				StartAnimSequence("purchase_success", false);
			}
			// Every entry is refreshed because coins changed, which can change affordability
			// anywhere in the list.
			UpdateRecommended(asId, false);
			UpdateAllEntries();
			CheckAwardments();
			PlayerProfile.Instance.SetProperty("bought_from_store");
			// The purchase saved before the mode, outfit, property and awardments above were set.
			PlayerProfile.Instance.Persist();
			ShopkeepItemDialog(asId, "on_purchase");
			Tutorial.CheckTutorialEvent("purchased_store_item");

            if (HasAnimSequence("purchase_success"))
            {
			    StartAnimSequence("purchase_success", false);
            }
		}
		
		/// <summary>
		/// For each item list, sets "purchased_all_&lt;type&gt;" when every listed id is owned; an
		/// empty list counts as all owned.
		/// </summary>
		private void CheckAwardments()
		{
			JsonData itemTypeMap = StoreItems;

			foreach (KeyValuePair<string, JsonData> itemListPair in itemTypeMap)
			{
				bool allPurchased = true;
				for (int i = 0; i < itemListPair.Value.Count; ++i)
				{
					if (!PlayerProfile.Instance.HasPurchasedItem((string)itemListPair.Value[i]))
					{
						allPurchased = false;
						break;
					}
				}
				
				if (allPurchased)
				{
					PlayerProfile.Instance.SetProperty("purchased_all_" + itemListPair.Key);
				}
			}
		}

		/// <summary>
		/// Plays the no-money line, sound and animation, then sets the coin label's state and
		/// countdown; without "color_change_timer" the timer keeps its previous value.
		/// </summary>
		public void HandleFailedPurchase(string asId)
		{
			ShopkeepItemDialog(asId, "no_money");
			Interop.PlaySoundCue("store_no_money");
			if (HasAnimSequence("purchase_no_money"))
			{
				StartAnimSequence("purchase_no_money", false);
			}
			_CoinTextWidget.SetState("no_money");
			_CoinTextWidget.WidgetData.SafeGet("color_change_timer", ref _MoneyColorChangeTimer);
		}

		/// <summary>
		/// Keeps at most one entry expanded; the slider range grows once on the first expansion,
		/// stays the same when switching entries, and shrinks on collapse.
		/// </summary>
		public void ToggleNodeExpansion(int nodeNum, bool abExpandOut)
		{
			if (abExpandOut)
			{
				int prevExpanded = _CurExpandedItem;
				_CurExpandedItem = nodeNum;

				if (prevExpanded == -1)
				{
					RefreshScrollListPositions(_ExpandedEntryHeight);
				}
				else if (prevExpanded == nodeNum)
				{
					Logger.Assert(abExpandOut && nodeNum != _CurExpandedItem,
						"Can't expand a section that has already been expanded!");
				}
				else if (prevExpanded != -1)
				{
					(_MasterNodeList[prevExpanded]["master"] as ButtonWidget).SetState("up");
					UpdateEntry(prevExpanded);
				}

				// Expanding the last entry scrolls to the bottom so its added height is in view.
				if (_CurExpandedItem == _MasterNodeList.Count - 1)
				{
					_ScrollBar.SetSliderPercent(1f);
				}
			}
			else if (_CurExpandedItem == nodeNum)
			{
				// Collapse only acts on the currently expanded entry.
				RefreshScrollListPositions(-_ExpandedEntryHeight);
				_CurExpandedItem = -1;
			}
			else
			{
				Logger.Assert(abExpandOut || nodeNum == _CurExpandedItem,
					"Can't minimize a section that has already been minimized!");
			}

			(_MasterNodeList[nodeNum]["master"] as ButtonWidget).SetState(abExpandOut ? "down" : "up");
			UpdateEntry(nodeNum);
		}

		public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
		{
			// Entry widgets are matched by full name first; unmatched names fall through to
			// panel-level buttons.
			if (_WidgetInfoDictionary.ContainsKey(name))
			{
				StoreButtonInfo button = _WidgetInfoDictionary[name];

				switch(button.WidgetSubName)
				{
					case "contract_from_big":
						ToggleNodeExpansion(button.OverallListNum, false);
						return;
					case "expand_from_small":
						ToggleNodeExpansion(button.OverallListNum, true);
						return;
					case "buy_button":
						ButtonWidget bw = (button.TheWidget as ButtonWidget);

						int cost = 0;
						bw.WidgetData.SafeGet("cost", ref cost);

						// Cost and id come from the buy widget's data, which UpdateEntry writes, so
						// they match the entry as last shown (a hand-size entry buys its next tier).
						string itemId = button.ItemID;
						bw.WidgetData.SafeGet("id", ref itemId);
						// PurchaseStoreItem's result picks between the success and failure paths;
						// the type defaults to "card".
						if (PlayerProfile.Instance.PurchaseStoreItem(itemId, cost))
						{
							string storeType = "card";
							bw.WidgetData.SafeGet("type", ref storeType);

							Interop.PlaySoundCue("store_select");
							HandleSuccessfulPurchase(storeType, itemId);
						}
						else
						{
							HandleFailedPurchase(itemId);
						}
						return;
					case "toggle_equip":
						Interop.PlaySoundCue("store_select");
						// Clothing toggles on or off as the single active outfit, and the
						// previously worn item's entry is found by scanning its list and
						// refreshed.
						if (button.HeaderType == "clothing")
						{
							string oldItem = PlayerProfile.Instance.ActiveClothing;
							PlayerProfile.Instance.ActiveClothing = (PlayerProfile.Instance.ActiveClothing == button.ItemID) ? null : button.ItemID;

							if (oldItem != null && oldItem != button.ItemID)
							{
								//Update the old clothing entry
								JsonData itemList = StoreItems[button.HeaderType];
								for (int i = 0; i < itemList.Count; ++i)
								{
									if ((string)itemList[i] == oldItem)
									{
										UpdateEntry(button.HeaderType, i);
									}
								}
							}
						}
						else
						{
							// Any other type flips the mode's active flag.
							PlayerProfile.Instance.ToggleMode(
								button.ItemID,
								!PlayerProfile.Instance.IsModeActive(button.ItemID));
						}
						UpdateEntry(button);
						
						return;
				}
			}

			// Panel-level buttons: start the game, the disabled coin purchase, or going back.
			switch (name)
			{
				case "ready":
					Interop.PlaySoundCue("screen_transition");
					FlowManager.GotoScreen("loading_game_screen");
					break;
				case "buy_coins":
					Logger.Assert(false, "Purchasing coins disabled!");
					break;
				case "store_back":
				case "done_button":
					GoBackToPreviousScreen();
					break;
			}
		}

		public void GoBackToPreviousScreen()
		{
			// Sounds stop before the transition cue, so only the cue plays during the switch.
			Interop.StopAllSounds(-1);
			Interop.PlaySoundCue("screen_transition");
			switch (_BackScreen)
			{
				case "results":
					FlowManager.ReturnToBaseScreen();
					ResultsPanel.RestartMusic();
					break;
				case "loadout":
					MusicMgr.ReplayLevelMusic();
					FlowManager.GotoScreen("store_to_game");
					// The loadout shows the cards, coins and music left by the store.
					Hud.Instance.RefreshLoadoutAfterStore();
					break;
				case "title_screen":
					FlowManager.GotoScreen("loading_title_screen");
					break;
			}
		}

		void HandleConfirmationWidgetPress(string asWidgetName)
		{
			// Either popup answer clears the selected button.
			if (asWidgetName == "ButtonWidget.popup_widget:no.Pressed" || asWidgetName == "ButtonWidget.popup_widget:ok.Pressed")
			{
				_SelectedButton = null;
			}
			else if (asWidgetName == "ButtonWidget.popup_widget:yes.Pressed")
			{
				_SelectedButton = null;
			}
		}

		public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
		{
			// Cheat keys: F4 adds 1000 coins (25000 with Shift), F6 forces a new line, F5 sleep,
			// F2 buys every entry at zero cost, F7 clears all store items.
			if (GameConfig.Instance.CHEATS_ENABLED)
			{
				switch ((KeyCode)keyCode)
				{
					case KeyCode.KC_F4:
						PlayerProfile.Instance.UpdateAndCollectGainedCoins(shift ? 25000 : 1000);
						UpdateAllEntries();
						break;
					case KeyCode.KC_F6:
						ChooseNextShopkeepDialog();
						break;
					case KeyCode.KC_F5:
						StartShoppySleep();
						break;
					case KeyCode.KC_F2:
						for (int i = 0; i < _MasterNodeList.Count; ++i)
						{
							StoreButtonInfo button = _WidgetInfoDictionary[_MasterNodeList[i]["master"].Name];
							if (PlayerProfile.Instance.PurchaseStoreItem(button.ItemID, 0))
							{
								UpdateEntry(i);
							}
						}
						break;
					case KeyCode.KC_F7:
						PlayerProfile.Instance.ClearAllStoreItems();
						UpdateAllEntries();
						break;
				}
			}
			return base.HandleKeyPress(keyCode, ctrl, shift);
		}

		public override void OnMouseWheel(int amt)
		{
			base.OnMouseWheel(amt);
			SliderWidget scroller = FindWidget("scroller") as SliderWidget;
			if (scroller != null)
			{
				// Each wheel unit moves 0.001 of the slider, negated, so an amount of 120
				// subtracts 0.12.
				scroller.Percent += .001f * -amt;
			}
		}

		public override void OnMouseMove(int deltaX, int deltaY, int absX, int absY)
		{
			base.OnMouseMove(deltaX, deltaY, absX, absY);
		}

		void UpdateAllEntries()
		{
			// The coin label is refreshed first, then each entry in list order.
			_CoinTextWidget.SetText(PlayerProfile.Instance.FossilCoins.ToString());
			for (int i = 0; i < _MasterNodeList.Count; ++i)
			{
				UpdateEntry(i);
			}
		}

		void RefreshScrollListPositions(float afRangeChange)
		{
			_MaxSliderRange += afRangeChange;
			Logger.Assert(_MaxSliderRange > 0f, "Can't have a negative max slider range!");

			Vector3 curPosition = GetNodeLocalPosition(_ScrollListNodeName);
			// Recomputes the percent from the node's current Z so the list stays put: Z -250 with
			// a range grown from 500 to 600 moves the slider from 0.5 to about 0.417.
			float sliderPercent = -curPosition.Z / _MaxSliderRange;

			_ScrollBar.SetSliderPercent(sliderPercent);
		}

		void UpdateScrollListPositions(float sliderPercent)
		{
			Vector3 curPosition = GetNodeLocalPosition(_ScrollListNodeName);
			// Maps percent to Z: 0.5 of a 501 range puts the scroll node at Z -250.5.
			curPosition.Z = -sliderPercent * _MaxSliderRange;
			SetNodePosition(_ScrollListNodeName, curPosition);
		}
    }
}
