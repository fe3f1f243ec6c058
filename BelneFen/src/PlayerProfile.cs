/*
 * Holds one player's saved state and converts it to and from the save JSON. That state covers
 * per-world level results, seen lists, event flags, properties, awardment status, purchases,
 * coins, decks and DLC. Init creates the single instance and clears it. ReadSaveData rebuilds
 * everything from loaded data, and Serialize with Persist writes it back through ZalravexPlatform.
 * Changes such as UpdateLevelProgress, ObtainStoreItem and UpdateProperty persist what they
 * touched, then rerun CheckLevelDependantFlags or CheckAwardments. Those evaluate config
 * conditions through CheckCondition, a small recursive rule language. The seen and mode accessors
 * index PlayerProgress keys that only InitializeMissingSavedDataStructures creates, so it must run
 * first.
 */
using AresInterop;
using BelneFen.GameComponents;
using BelneFen.Panels;
using BelneFen.Platforms;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using LitJson;

namespace BelneFen {
	/// <summary>
	/// Reached through the static Instance once Init has run; the state lives in memory and is
	/// written out only by Persist and the PersistPlayerField calls made here.
	/// </summary>
	public class PlayerProfile {
		/// <summary>
		/// ReadSaveData treats a stored save_version of 0 (or none) as the older layout, where
		/// purchases come from an "inventory" list of objects. Any other value reads the
		/// "storePurchases" text. Loading then stamps this number into progress so the next
		/// Serialize writes the newer layout.
		/// </summary>
		public const int SAVE_DATA_VERSION_NUMBER = 1;

		/// <summary>
		/// Assigned only by Init, so Instance stays null until Init has been called.
		/// </summary>
		private static PlayerProfile s_Instance; 

		public static PlayerProfile Instance {
			get { return s_Instance; }
		}

		// --- Avatar and appearance information ---------------------
		private string _AvatarHatID = string.Empty;
		/// <summary>
		/// Not part of Serialize, so the hat lives only for the session; Reset empties it.
		/// </summary>
		public string Hat {
			get { return _AvatarHatID; }
			set { _AvatarHatID = value; }
		}

		// --- Saved tracking data data ---------------------
		private JsonData _PlayerProgress = new JsonData(JsonType.Object);
		/// <summary>
		/// Progress object keyed by world name, each holding an array of per-level results, plus
		/// "flags", "seen_store_items", "seen_dinos", "seen_cards", "active_modes",
		/// "active_clothing" and "save_version".
		/// </summary>
		public JsonData PlayerProgress { get { return _PlayerProgress; } }

		/// <summary>
		/// Seen store items and seen cards are arrays of names, while seen dinos is an object
		/// mapping a name to a view count; these keys must exist before these getters are read.
		/// </summary>
		public JsonData SeenStoreItems { get { return PlayerProgress["seen_store_items"]; } }
		public JsonData SeenDinos { get { return PlayerProgress["seen_dinos"]; } }
		public JsonData SeenCards { get { return PlayerProgress["seen_cards"]; } }

		public JsonData ActivatedModes { get { return PlayerProgress["active_modes"]; } }

		// --- Saved flags ---------------------
		private JsonData _PlayerProperties = new JsonData(JsonType.Object);

		// --- Saved award status ---------------------
		private JsonData _AwardmentStatus = new JsonData(JsonType.Object);

		// --- Username ---------------------
		private string _UserName = string.Empty;
		/// <summary>
		/// The string converts implicitly into a new JsonData on each read, so changing the
		/// returned value never reaches _UserName.
		/// </summary>
		public JsonData UserName {
			get { return _UserName; }
		}

		// --- Inbox ---------------------
		private JsonData _InboxMessages;
		public JsonData InboxMessages { get { return _InboxMessages; } }

		// -- New mail flag ---------------------
		private bool _YouGotMail;
		/// <summary>
		/// The setter only matters before the inbox has been loaded, when the flag taken from the
		/// save's "new_mail" count is returned.
		/// </summary>
		public bool HasNewInboxMessages {
			set {
				_YouGotMail = value;
			}
			
			get {
				if (_InboxMessages == null) {
					return _YouGotMail;
				}

				// Once messages are loaded, a message with no status defaults to "unread", and any
				// status other than "read" or "processing" counts as new.
				foreach (JsonData message in _InboxMessages) {
					string status = "unread";
					message.SafeGet("status", ref status);
					if (status != "read" && status != "processing") {
						return true;
					}
				}

				return false;
			}
		}


		// -- Store items ---------------------
		private JsonData _PurchasedItems;
		/// <summary>
		/// Array of item-name strings; ownership checks compare JsonData values through
		/// IList.Contains.
		/// </summary>
		public JsonData PurchasedItems { get { return _PurchasedItems; } }

		// --- Cards and power ups laid out in order set up in the loadout scene in the deck. ---
		private Dictionary<string, int> _TowerDeck = new Dictionary<string, int>();
		public Dictionary<string, int> TowerDeck { get { return _TowerDeck; } }

		private List<string> _PowerDeck = new List<string>();
		public List<string> PowerDeck { get { return _PowerDeck; } }

		// -- Active powers ---------------------
		private Powers _ActivePowers;

		// -- Displayed coins, should match server state ---------------------
		private int _FossilCoins = 0;
		/// <summary>
		/// Local mirror of the coin count, changed before the server answers. ConfirmCoinTotal
		/// overwrites it with the server's figure and OnPersistFailure rolls back failed gains.
		/// </summary>
		public int FossilCoins {
			get { return _FossilCoins; }
		}

		// -- Optional features to puchase, returns true if any optional features are purchased, false if none are bought ---------------------
		public bool UnlockedLevelSelect {
			// True once UNLOCKED_LEVEL_SELECT is set, which CheckLevelDependantFlags does when its
			// configured condition passes.
			get { return HasDoneEvent(PlayerEvents.UNLOCKED_LEVEL_SELECT); }
		}
		public bool UnlockedVeggieMode {
			// HasDLC returns true on every non-NaCl build, so there this is always true.
			get { return this.HasDLC("dlc_veggiemode") || this.HasPurchasedItem("veggiemode"); }
		}

		// -- Optional features currently active ---------------------
		public bool VeggieModeActive {
			get { return this.IsModeActive("veggiemode"); }
		}
		/// <summary>
		/// Gets and sets active clothing.
		/// 
		/// An important distinction between AvatarHatId and ActiveClothing is that AvatarHatId
		/// is just storage for the hat that the player earns through beating a level or entering a code.
		/// ActiveClothing is something the player can change in the Avatar Coop, and is stored under PlayerProgress.
		/// </summary>
		/// <value>The active clothing.</value>
		public string ActiveClothing {
			get { 
				string retVal = null;
				// Null when no clothing was ever stored, since SafeGet leaves the default
				// untouched.
				PlayerProgress.SafeGet("active_clothing", ref retVal);
				return retVal;
			}

			set {
				PlayerProgress["active_clothing"] = value;
			}
		}

		public bool CanBreakRocks {
			get { return HasPurchasedItem("jackhammer"); }
		}

		public bool HasNewItemInStore {
			get {
				// Walks every item list in the store config and returns true at the first item not
				// yet seen whose "unlock" condition passes; an item with no "unlock" entry
				// defaults to unlocked.
				JsonData itemLists = Config.Instance["store"]["item_lists"];
				foreach (string key in ((IDictionary)itemLists).Keys) {
					for (int i = 0; i < itemLists[key].Count; i++) {
						string itemKey = (string)itemLists[key][i];
						if (itemKey == "hand_size") {
							// hand_size stands for the next upgrade: with STARTING_HAND_SIZE 5 and
							// hand_size_1 and _2 bought, HandSize is 7, so nextUpgrade = 1 + 7 - 5
							// = 3 and the key becomes hand_size_3.
							int nextUpgrade = 1 + HandSize - GameConfig.Instance.STARTING_HAND_SIZE;
							itemKey = $"hand_size_{nextUpgrade}";

							// When no such upgrade is configured, the last one (hand_size_2 in the
							// example) is checked instead.
							if(!Config.Instance["store"]["info"].Contains(itemKey)) {
								itemKey = $"hand_size_{nextUpgrade - 1}";
							}
						}
						if (!HasSeenStoreItem(itemKey)) {
							JsonData unlockCondition = true;
							Logger.Assert(Config.Instance["store"]["info"].Contains(itemKey), $"Why you no have {itemKey}");
							Config.Instance["store"]["info"][itemKey].SafeGet("unlock", ref unlockCondition);
							if (PlayerProfile.Instance.CheckCondition(itemKey + " store unlock", unlockCondition)) {
								return true;
							}
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Counts consecutive purchases hand_size_1, hand_size_2 and so on, stopping at the first
		/// gap. Owning only hand_size_2 adds nothing, while owning 1 and 2 adds 2 to the starting
		/// size.
		/// </summary>
		public int HandSize {
			get {
				int handSize = GameConfig.Instance.STARTING_HAND_SIZE;
				bool done = false;
				int itemIndex = 1;

				while (!done) {
					if (HasPurchasedItem($"hand_size_{itemIndex}")) {
						handSize += 1;
					}
					else {
						done = true;
					}
					++itemIndex;
				}

				return handSize;
			}
		}

		/// <summary>
		/// Neither serialized nor touched by Reset, so it survives a profile reload within the
		/// session.
		/// </summary>
		JsonData _StoredLoadout;
		public JsonData StoredLoadout {
			get { return _StoredLoadout; }
			set { _StoredLoadout = value; }
		}

		/// <summary>
		/// Completion of the tutorial is read from the store-unlock event rather than from a
		/// separate flag.
		/// </summary>
		public bool IsTutorialComplete { get { return HasDoneEvent (PlayerEvents.UNLOCKED_STORE); } }

		/// <summary>
		/// A second call only logs a warning and keeps the first instance and its data.
		/// </summary>
		public static void Init() {
			if (s_Instance != null) {
				Logger.Warn("ERROR - Trying to create a second instance of PlayerProfile!");
				return;
			}

			s_Instance = new PlayerProfile();
			s_Instance.Reset();
		}

		/// <summary>
		/// Progress, properties, purchases and awardments are stored as JSON text strings, which is
		/// why ReadSaveData reads them as strings and parses them again. DLC and coins are stored
		/// as plain values. Inbox, decks, powers, hat and username are left out.
		/// </summary>
		public JsonData Serialize() {
			JsonData dataObject = new JsonData();

			// add dlc
			dataObject["dlc"] = GetDLCData();

			// add progression data
			dataObject["progress"] = _PlayerProgress.ToJson(true);

			// add properties
			dataObject["properties"] = _PlayerProperties.ToJson(true);

			// add coin data
			dataObject["coins"] = _FossilCoins;

			dataObject["storePurchases"] = _PurchasedItems.ToJson(true);

			dataObject["awardments"] = _AwardmentStatus.ToJson(true);

			return dataObject;
		}

		/// <summary>
		/// Writes the whole profile; the PersistPlayerField calls elsewhere send single fields
		/// ahead of this full write.
		/// </summary>
		public void Persist() {
			JsonData serializedPlayer = Serialize();
			ZalravexPlatform.Instance.PersistPlayer(serializedPlayer);
		}

		/// <summary>
		/// Returns false for null data or when there is no progress text, but in the second case
		/// the rest of the save is still loaded.
		/// </summary>
		public bool ReadSaveData(JsonData saveData) {
			if( saveData == null ) {
				Logger.Warn("Couldn't retrieve save data!");
				return false;
			}

			Logger.Trace("Reading Save Data: " + saveData.ToJson(true));
			// Clearing first ensures nothing from a previously loaded profile survives into this
			// one.
			Reset();
			GameState.Instance.Reset();

			bool retVal = false;

			// --- dlc data ---
			JsonData dlcData = null;
			if( saveData.SafeGet("dlc", ref dlcData) ) {
				UpdateDLC(dlcData);
			}

			// Events are rebuilt from the saved "flags" list below, so they start empty and not
			// dirty.
			_PlayerEvents = PlayerEvents.NONE;
			_PlayerEventsDirty = false;

			// --- progression data ---
			string sPlayerProgress = null;
			saveData.SafeGet("progress", ref sPlayerProgress);
			// retVal records a missing progress entry; it is inverted for the return value, so an
			// absent or empty progress string gives false.
			if (sPlayerProgress == null || sPlayerProgress == string.Empty) {
				retVal = true;
			}
			else {
				_PlayerProgress = JsonMapper.ToObject(sPlayerProgress);
			}

			// --- optional flags ---
			string sPlayerProperties = null;
			saveData.SafeGet("properties", ref sPlayerProperties);
			if( sPlayerProperties != null && sPlayerProperties != string.Empty ) {
				_PlayerProperties = JsonMapper.ToObject(sPlayerProperties);
			}

			// --- awardment status ---
			string sAwardmentStatus = null;
			saveData.SafeGet("awardments", ref sAwardmentStatus);
			if( sAwardmentStatus != null && sAwardmentStatus != string.Empty ) {
				_AwardmentStatus = JsonMapper.ToObject(sAwardmentStatus);
			}

			// --- version num ---
			int saveDataVersion = 0;
			// Read from the freshly parsed progress; a save without progress yields 0 and takes
			// the legacy purchase path.
			_PlayerProgress.SafeGet("save_version", ref saveDataVersion);

			// Set the PlayerEvents flags from the _PlayerProgress field
			ReadProgressFlags();
			CheckLevelDependantFlags();

			// --- Fetch coin data ---
			saveData.SafeGet("coins", ref _FossilCoins);

			// --- Attempt to read store data ---
			if (saveDataVersion == 0) {
				// Legacy layout: each inventory entry is an object with a "name", and entries
				// without one are skipped. Duplicate names are added once, using JsonData
				// equality.
				_PurchasedItems = new JsonData(JsonType.Array);
				JsonData dlcObj = null;
				if (saveData.SafeGet("inventory", ref dlcObj) && dlcObj.IsArray) {
					for (int i = 0; i < dlcObj.Count; i++) {
						JsonData element = dlcObj[i];
						if (element.Contains("name") && !((IList)_PurchasedItems).Contains(element["name"])) {
							_PurchasedItems.Add(element["name"]);
						}
					}
				}
			}
			else {
				// A missing or empty "storePurchases" gives an empty purchase list rather than a
				// parse of empty text.
				string storeData = "";
				saveData.SafeGet("storePurchases", ref storeData);
				if (storeData == "") {
					_PurchasedItems = new JsonData(JsonType.Array);
				}
				else {
					_PurchasedItems = JsonMapper.ToObject(storeData);
					Logger.Assert(_PurchasedItems.IsArray, "Expecting an array for storePurchases");
				}
			}

			if (saveData.Contains("challenges")) {
				ChallengeManager.Instance.ReadChallengeList(saveData["challenges"]);
			}
			
			// --- Attempt to see if you've ever played challenge ---
			if (saveData.Contains("challenges_played") && (int)saveData["challenges_played"] > 0) {
				SetProperty("challenge_played_by_3");
			}

			// --- Check for new inbox message ---
			if (saveData.Contains("new_mail") && (int)saveData["new_mail"] > 0) {
				_YouGotMail = true;
			}

			// --- Attempt to load username, update if we've come from somewhere new ---
			_UserName = string.Empty;
			saveData.SafeGet("name", ref _UserName);
			// The name passed in through GameDataServerProxy wins. When it differs from the saved
			// one, including when the save has none, the local value is replaced and an
			// "updateField_request" is sent with no response handler.
			if (_UserName != GameDataServerProxy.Instance.PassedInUserName) {
				Logger.Trace("Updating name from " + _UserName + " to " + GameDataServerProxy.Instance.PassedInUserName);
				_UserName = GameDataServerProxy.Instance.PassedInUserName;
				JsonData updateMsg = new JsonData(JsonType.Object);
				updateMsg["fieldName"] = "name";
				updateMsg["newValue"] = _UserName;
				GameDataServerProxy.Instance.SendServerMessage("updateField_request", updateMsg, null);
			}

			// After a legacy load this stamps version 1, so the next Serialize writes
			// "storePurchases" and later loads take the newer path.
			if (saveDataVersion < SAVE_DATA_VERSION_NUMBER) {
				_PlayerProgress["save_version"] = SAVE_DATA_VERSION_NUMBER;
			}

			// Runs last so saves without the seen or mode containers still get them before any
			// accessor indexes PlayerProgress.
			InitializeMissingSavedDataStructures();

			return !(retVal);
		}

		/// <summary>
		/// Returns the object to its empty state, but does not create the seen or mode containers
		/// and leaves StoredLoadout untouched.
		/// </summary>
		public void Reset() {
			ClearAllPowers();
			_PlayerEvents = PlayerEvents.NONE;
			_PlayerEventsDirty = false;
			_PlayerProgress = new JsonData(JsonType.Object);
			_PlayerProperties = new JsonData(JsonType.Object);
			_AwardmentStatus = new JsonData(JsonType.Object);
			_YouGotMail = false;
			_AvatarHatID = string.Empty;
			_UserName = string.Empty;
			_FossilCoins = 0;
			_InboxMessages = null;
			_PurchasedItems = new JsonData(JsonType.Array);
			_TowerDeck.Clear();
			_PowerDeck.Clear();
			_PurchasedDLC.Clear();
		}

		// This function resets save data based on the configuration's initial settings.
		public void ResetSaveDataToInitialConfiguration() {
			Logger.Log("Creating a fresh save profile.");

			// Reset all platform stats!
			AresPlatform.ResetStats( true );

			// Clear all saved data for the player so nothing is unlocked, or remembered from past states.
			_PlayerProgress = new JsonData(JsonType.Object);
			_PlayerProgress["save_version"] = SAVE_DATA_VERSION_NUMBER;
			_PlayerEvents = PlayerEvents.NONE;
			_PlayerProperties = new JsonData(JsonType.Object);
			_AwardmentStatus = new JsonData(JsonType.Object);
			// The containers must exist before the Mark*AsSeen calls below add to them.
			InitializeMissingSavedDataStructures();
			_FossilCoins = 0;
			_PurchasedItems = new JsonData(JsonType.Array);
			_TowerDeck.Clear();
			_PowerDeck.Clear();

			// Mark always seen objects as seen
			JsonData alwaysSeenObjects = null;
			// A missing sub-list leaves its empty default array, so that loop simply does nothing.
			if( Config.Instance[ "gameconfig" ].SafeGet( "always_seen_items", ref alwaysSeenObjects ) ) {
				JsonData dinos = new JsonData(JsonType.Array);
				alwaysSeenObjects.SafeGet("dinos", ref dinos);
				for (int i = 0; i < dinos.Count; i++) {
					MarkDinoAsSeen((string)dinos[i]);
				}

				JsonData cards = new JsonData(JsonType.Array);
				alwaysSeenObjects.SafeGet("cards", ref cards);
				for (int i = 0; i < cards.Count; i++) {
					MarkCardAsSeen((string)cards[i]);
				}

				JsonData storeItems = new JsonData(JsonType.Array);
				alwaysSeenObjects.SafeGet("store", ref storeItems);
				for (int i = 0; i < storeItems.Count; i++) {
					MarkStoreItemAsSeen((string)storeItems[i]);
				}
			}

			// When the config has an initial collection it replaces the purchase list and is sent
			// as its own field. Otherwise the empty list from above is kept and only reaches the
			// server through Persist.
			if (Config.Instance["gameconfig"].SafeGet("initial_collection", ref _PurchasedItems)) {
				ZalravexPlatform.Instance.PersistPlayerField(PlayerField.StorePurchases, null, _PurchasedItems, OnPersistFailure);
			}

			// Select the first level, and start it.
			SelectNextLevel();

			// Reset challenge data
			ChallengeManager.Instance.CheckForInitialChallengeRequest();

			// Match state to server
			Persist ();
		}

		/// <summary>
		/// Only adds containers that are absent, so existing seen data and modes are kept.
		/// </summary>
		void InitializeMissingSavedDataStructures() {
			if (!_PlayerProgress.Contains("seen_store_items")) {
				_PlayerProgress["seen_store_items"] = new JsonData(JsonType.Array);
			}

			// seen_dinos is also replaced when it is not an object, because HasSeenDino casts it
			// to IDictionary.
			if (!_PlayerProgress.Contains ("seen_dinos") || !_PlayerProgress["seen_dinos"].IsObject) {
				_PlayerProgress ["seen_dinos"] = new JsonData (JsonType.Object);
			}
						
			if (!_PlayerProgress.Contains("seen_cards")) {
				_PlayerProgress["seen_cards"] = new JsonData(JsonType.Array);
			}

			if (!_PlayerProgress.Contains("active_modes")) {
				_PlayerProgress["active_modes"] = new JsonData(JsonType.Object);
			}
		}

		#region Inbox Functions
		/// <summary>
		/// Returns false for a server error, an unknown message id or an unhandled type. Only
		/// "challengeResponse" is handled, and it credits any "coinsEarned" to the local count
		/// without persisting.
		/// </summary>
		public bool ProcessInboxMessage (Message responseMsg) {
			if(GameDataServerProxy.Instance.HandleErrorMessage(responseMsg)) {
				return false;
			}
			string messageID = null;
			string messageType = "(unknown)";

			responseMsg.Data.SafeGet("messageID", ref messageID);
			Logger.Assert(messageID != null, "Must have an inbox message id in order to process inbox message!");

			JsonData message = GetInboxMessageByMsgID(messageID);
			if (message == null) {
				Logger.Warn("Couldn't find inbox message for processing!: " + messageID);
				return false;
			}

			message.SafeGet("messageType", ref messageType);

			switch (messageType) {
			case "challengeResponse":
				if (responseMsg.Data.Contains ("coinsEarned")) {
					int coins = 0;
					if (responseMsg.Data["coinsEarned"].IsInt) {
						coins = (int)responseMsg.Data["coinsEarned"];
					}
					else if(responseMsg.Data["coinsEarned"].IsString) {
						// Numeric strings are accepted as well; a string that does not parse
						// leaves coins at 0.
						Int32.TryParse((string)(responseMsg.Data["coinsEarned"]), out coins);
					}
					else {
						Logger.Assert(responseMsg.Data["coinsEarned"].IsInt, "Expecting coinsAwarded as an integer!");
					}
					
					_FossilCoins += coins;
				}

				break;

			default:
				Logger.Warn("Don't know how to process inbox message of type: " + messageType);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Failure callback for PersistPlayerField. A failed "gainCoins_request" subtracts its
		/// "amount", undoing the local change made before sending, while other request types change
		/// nothing.
		/// </summary>
		public void OnPersistFailure(Message aRequest, Message aResponse) {
			switch(aRequest.MessageType) {
			case "gainCoins_request":
				_FossilCoins -= (int)(aRequest.Data["amount"]);
				break;
			}
		}

		#endregion

		#region Challenge Functions
		/// <summary>
		/// When HandleErrorMessage does not consume an error, it is taken as the not-implemented
		/// reply and a fixed reward of 5 coins is granted. Otherwise the coins come from the
		/// numeric "response", defaulting to 0.
		/// </summary>
		public int CollectChallengeCompletionReward(Message completeChallengeMsg) {
			if(GameDataServerProxy.Instance.HandleErrorMessage(completeChallengeMsg, true)) {
				return 0;
			}

			if (completeChallengeMsg.IsError) {
				Logger.Assert((string)completeChallengeMsg.Data["response"] == "1 Feature Not Implemented", "This should be a not implemented message");
				_FossilCoins += 5;
				return 5;
			}

			int coinsEarned = 0;
			completeChallengeMsg.Data.SafeGet("response", ref coinsEarned);
			
			_FossilCoins += coinsEarned;
			
			return coinsEarned;
		}
		#endregion

		#region Coins
		/// <summary>
		/// Overwrites the local count with the server's "response". If that field is absent the old
		/// count stays and false is returned.
		/// </summary>
		public bool ConfirmCoinTotal (Message currentCoinsMsg) {
			if(GameDataServerProxy.Instance.HandleErrorMessage(currentCoinsMsg, false)) {
				return false;
			}
			Logger.Trace("Updating coin total: " + currentCoinsMsg.Data.ToJson(true));
			bool giveMsgOut = currentCoinsMsg.Data.SafeGet("response", ref _FossilCoins);
			Logger.Assert(giveMsgOut, "Invalid response in currentCoins_response! " + currentCoinsMsg.ToString());
			
			return giveMsgOut;
		}
		#endregion

		#region Messages

		/// <summary>
		/// A null argument becomes an empty array, so afterwards HasNewInboxMessages reads statuses
		/// instead of the saved flag.
		/// </summary>
		public void ReadInboxMessages (JsonData aMessages) {
			_InboxMessages = aMessages;

			if (InboxMessages == null) {
				_InboxMessages = new JsonData(JsonType.Array);
			}

			Logger.Assert(InboxMessages != null && InboxMessages.IsArray, "Messages must be passed in as an array!");
		}

		/// <summary>
		/// Linear search matching the string "id" of each message; returns null when no inbox is
		/// loaded or nothing matches.
		/// </summary>
		public JsonData GetInboxMessageByMsgID(string inboxMsgNumber) {
			if (InboxMessages != null) {
				foreach (JsonData message in InboxMessages) {
					Logger.Assert(message.Contains("id") && message["id"].IsString, "Inbox message id not found in message info as expected!");
					if (inboxMsgNumber == (string)(message["id"])) {
						return message;
					}	
				}
			}
			return null;
		}

		/// <summary>
		/// Drops only messages whose status is exactly "read", so "processing" and status-less
		/// messages stay. The array is replaced, and true returned, only when something was
		/// removed.
		/// </summary>
		public bool ClearReadMessages () {
			if(InboxMessages != null) {
				JsonData newInbox = new JsonData(JsonType.Array);
				foreach(JsonData message in InboxMessages) {
					string status = null;
					message.SafeGet("status", ref status);
					if(status != "read") {
						newInbox.Add(message);
					}
				}
				if(newInbox.Count < _InboxMessages.Count) {
					_InboxMessages = newInbox;
					return true;
				}
			}
			return false;
		}
		#endregion

		#region Powers
		public void SetPower(Powers power) {
			_ActivePowers |= power;
		}
		
		public void ClearPower(Powers power) {
			_ActivePowers &= ~power; // Removes the power if set
		}
		
		/// <summary>
		/// With a combination of flags, every bit must be set; None always tests true.
		/// </summary>
		public bool IsPowerActive(Powers power) {
			return (_ActivePowers & power) == power;// Check to see if it's on
		}
		
		public void ClearAllPowers() {
			_ActivePowers = Powers.None;
		}
		#endregion
		
		// --- Play Events ---------------------------------------------------------------------------

		PlayerEvents _PlayerEvents;
		/// <summary>
		/// Set whenever a new event is recorded. UpdateLevelProgress starts from it, so a fresh
		/// flag forces a persist even when no level result changed, and clears it after persisting.
		/// </summary>
		bool _PlayerEventsDirty; // Used when checking level flags.

		/// <summary>
		/// No-op when the event is already set. Otherwise the enum name is also appended to
		/// progress "flags", without duplicates, so the event survives serialization and is
		/// replayed by ReadProgressFlags.
		/// </summary>
		public void SetEventDone(PlayerEvents pe) {
			if (!HasDoneEvent(pe)) {
				Logger.Log("Setting event: " + pe + " as done!");
				_PlayerEventsDirty = true;
				_PlayerEvents |= pe;
				// When this flag is set updated the _PlayerProgress database...
				if (_PlayerProgress == null) {
					_PlayerProgress = new JsonData(JsonType.Object);
				}
				if (!_PlayerProgress.Contains("flags")) {
					_PlayerProgress["flags"] = new JsonData(JsonType.Array);
				}
				JsonData flags = _PlayerProgress["flags"];	
				bool found = false;
				for (int i=0; i < flags.Count && !found; i++) {
					if ((string)(flags[i]) == pe.ToString()) {
						found = true;
					}
				}
				if (!found) {
					flags.Add((pe.ToString()));
				}
			}
		}

		/// <summary>
		/// True only when every bit of pe is set.
		/// </summary>
		public bool HasDoneEvent(PlayerEvents pe) {
			return (_PlayerEvents & pe) == pe;
		}

		// --- Store State ---------------------------------------------------------------------------

		public bool HasSeenStoreItem(string asItemName) {
			// Wrapping the name in JsonData lets IList.Contains compare values against the stored
			// JsonData strings.
			return ((IList)SeenStoreItems).Contains((JsonData)asItemName);
		}

		public void MarkStoreItemAsSeen(string asItemName) {
			if (!HasSeenStoreItem(asItemName)) {
				SeenStoreItems.Add(asItemName);
			}
		}

		// --- Dino State ---------------------------------------------------------------------------
		public bool HasSeenDino(string asDinoName) {
			return ((IDictionary)SeenDinos).Contains(asDinoName);
		}

		/// <summary>
		/// Keeps a view count: the first sighting stores 1 and each later one stores the previous
		/// count plus 1.
		/// </summary>
		public void MarkDinoAsSeen(string asDinoName){
			if(!HasSeenDino(asDinoName)){
				SeenDinos[asDinoName] = 1;
			} else {
				SeenDinos[asDinoName] = NumTimesDinoSeen(asDinoName) + 1;
			}
		}

		public int NumTimesDinoSeen(string asDinoName) {
			if(!HasSeenDino(asDinoName)) {
				return 0;
			}
			return (int)SeenDinos[asDinoName];
		}

		public bool HasUnseenDinoCategoryInList(List<string> alDinoEntityNames, int aiMaxTimesSeen) {
			return GetUnseenDinoCategoriesInList(alDinoEntityNames, aiMaxTimesSeen).Count > 0;
		}

		/// <summary>
		/// Converts entity config addresses to categories and keeps those seen at most the allowed
		/// number of times. A limit of 0 keeps only never-seen categories, and a category can
		/// appear more than once if several entities share it.
		/// </summary>
		public List<string> GetUnseenDinoCategoriesInList(List<string> alDinoEntityNames, int aiMaxTimesSeenAllowed) {
			List<string> retVal = new List<string>();
			
			foreach(string odinoEntityName in alDinoEntityNames) {
				string dinoCategory = DinoWave.GetDinoCategoryFromConfigAddress( odinoEntityName );

				if(NumTimesDinoSeen(dinoCategory) <= aiMaxTimesSeenAllowed) {
					retVal.Add( dinoCategory );
				}
			}

			return retVal;
		}

		// --- Card State ---------------------------------------------------------------------------

		public bool HasSeenCard(string asCardName) {
			return ((IList)SeenCards).Contains((JsonData)asCardName);
		}
		
		public void MarkCardAsSeen(string asCardName) {
			if(!HasSeenCard(asCardName)) {
				SeenCards.Add(asCardName);
			}
		}

		// --- Active Modes ---------------------------------------------------------------------------

		public bool IsModeActive(string asModeName) {
			// A mode that was never toggled reads as false.
			bool isModeActive = false;
			ActivatedModes.SafeGet(asModeName, ref isModeActive);
			return isModeActive;
		}
		
		public void ToggleMode(string asModeName, bool abIsEquipped) {
			ActivatedModes[asModeName] = abIsEquipped;
		}

		// --- Coins ---------------------------------------------------------------------------
		public void UpdateAndCollectGainedCoins(int amount) {
			JsonData payLoad = new JsonData(JsonType.Object);
			payLoad["amount"] = amount;
			_FossilCoins += amount;
			ZalravexPlatform.Instance.PersistPlayerField(PlayerField.Coins, null, payLoad, OnPersistFailure);
		}

		// --- Store Items ---------------------------------------------------------------------------

		public bool HasPurchasedItem(string asItemName) {
			return ((IList)_PurchasedItems).Contains((JsonData)asItemName);
		}

		/// <summary>
		/// Returns false without persisting when the item is not owned; otherwise sends the
		/// purchase list as a field and then persists the whole profile.
		/// </summary>
		public bool RemoveStoreItem(string asItemName) {
			if (!HasPurchasedItem(asItemName))
				return false;
			((IList)_PurchasedItems).Remove((JsonData)asItemName);
			ZalravexPlatform.Instance.PersistPlayerField(PlayerField.StorePurchases, null, _PurchasedItems, OnPersistFailure);
			Persist ();
			return true;
		}
		
		/// <summary>
		/// Returns false for an item already owned, so the list never holds duplicates; a new item
		/// is persisted both as a field and through Persist.
		/// </summary>
		public bool ObtainStoreItem(string asItemName) {
			if (HasPurchasedItem(asItemName))
				return false;
			_PurchasedItems.Add(asItemName);
			ZalravexPlatform.Instance.PersistPlayerField(PlayerField.StorePurchases, null, _PurchasedItems, OnPersistFailure);
			Persist ();
			return true;
		}

		public void ClearAllStoreItems() {
			_PurchasedItems = new JsonData(JsonType.Array);
			ZalravexPlatform.Instance.PersistPlayerField(PlayerField.StorePurchases, null, _PurchasedItems, OnPersistFailure);
			Persist ();
		}

		/// <summary>
		/// Checks only the local balance. With 100 coins and a cost of 30, the gain of -30 leaves
		/// 70 before ObtainStoreItem records the item.
		/// </summary>
		public bool PurchaseStoreItem(string asItemName, int aiCost) {
			// Sanity check, the store should normally handle these cases already...
			if (_FossilCoins < aiCost)
				return false;
			
			UpdateAndCollectGainedCoins(-aiCost);
			ObtainStoreItem(asItemName);
			
			return true;
		}

		// --- Loadout Functionality ---------------------------------------------------------
		
		public void AutoEquipTowerDeck(int aiMaxCards){
			// The deck becomes a single entry, "tower_rambo", with aiMaxCards copies.
			TowerDeck.Clear();

			// Add rambo.
			TowerDeck.Add("tower_rambo", aiMaxCards);
		}




		/// <summary>
		/// The challenge's "loadout" object maps card ids to copy counts and replaces the current
		/// deck.
		/// </summary>
		public void EquipChallengeLoadout(JsonData challengeInfo) {
			Logger.Assert(GameState.Instance.IsChallenge, "Can't equip challenge loadout without a valid challenge!");

			JsonData loadout = null;
			challengeInfo.SafeGet("loadout", ref loadout);
			Logger.Assert(loadout != null, "Couldn't find loadout info for challenge");

			EquipLoadout(loadout);
		}

		/// <summary>
		/// The demo loadout is read after the tutorial one, so it takes precedence when both apply.
		/// If neither key is present the deck is left unchanged and false is returned.
		/// </summary>
		public bool EquipAutomaticLevelLoadout() {
			JsonData loadout = null;
			if(Tutorial.Instance.ShouldRunTutorial) {
				GameState.Instance.LevelConfig.SafeGet("tutorial_loadout", ref loadout);
			}

			if(GameConfig.Instance.DEMO_MODE) {
				GameState.Instance.LevelConfig.SafeGet("demo_loadout", ref loadout);
			}

			if(loadout != null) {
				EquipLoadout(loadout);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Replaces the deck with the object's entries; each value is cast to int as the copy
		/// count.
		/// </summary>
		void EquipLoadout(JsonData loadoutData) {
			TowerDeck.Clear();
			
			foreach(string card in ((IDictionary)loadoutData).Keys) {
				TowerDeck.Add(card, (int)loadoutData[card]);
			}
		}

		/// <summary>
		/// Selects a random card completely by chance; so if there's three copies of reinforcements,
		/// the chance of getting that is three times that of every other card.
		/// 
		/// For a more accurate random selection based on possible cards, use RandomTowerBuyer.cs.
		/// </summary>
		public CardInfo SelectRandomEquippedCard(System.Random aRandomObj) {
			// If there's no cards selected, just return rambo.
			if (_TowerDeck.Count < 1)
				return CardManager.Instance.GetCardByID("tower_rambo");

			// Select a random index, then grab it out of our list of preset cards.
			int index = Utils.RandomInt(0, _TowerDeck.Count, aRandomObj);
			// Advancing the enumerator index+1 times lands on the key at that position in
			// enumeration order. Each distinct card id is one slot, so the copy counts play no
			// part in the choice.
			Dictionary<string,int>.Enumerator e = _TowerDeck.GetEnumerator();
			e.MoveNext();
			for (int i = 0; i < index; i++) {
				e.MoveNext();
			}
			return CardManager.Instance.GetCardByID(e.Current.Key);
		}

		/// <summary>
		/// Returns Int32.MaxValue when the deck is empty or none of its ids resolve to a card.
		/// </summary>
		public int CheapestCardInHand() {
			int retVal = Int32.MaxValue;
			foreach(KeyValuePair<string, int> card in _TowerDeck) {
				CardInfo cardInfo = CardManager.Instance.GetCardByID(card.Key);
				if (cardInfo != null && cardInfo.CoconutCost < retVal) {
					retVal = cardInfo.CoconutCost;
				}
			}
			return retVal;
		}

		// --- Level Selection Functionality ---------------------------------------------------------
		
		static int GetLevelIndex(string worldName, string levelName) {
			// Converts "level_3" to index 2; worldName is not used. A suffix that is not a number
			// fails the assert and returns -1.
			int levelNum = 0;

			if(!Int32.TryParse(levelName.Remove (0, "level_".Length), out levelNum)) {
				Logger.Assert(Int32.TryParse(levelName.Remove (0, "level_".Length), out levelNum), "Expected level with name in format level_%d. Got " + levelName);
			}

			return levelNum - 1;
		}

		/// <summary>
		/// A locked world is never cleared, and one with no configured levels counts as cleared.
		/// Otherwise the last level must have at least one result: with 5 levels, index 4 needs
		/// progress above 0.
		/// </summary>
		public bool HasClearedWorld(string worldName) {
			if (!IsWorldUnlocked(worldName)) {
				return false;
			}

			int numLevels = 0;
			if (Config.Instance["levels"].Contains(worldName)) {
				numLevels = Config.Instance["levels"][worldName].Count;
			}
			if (numLevels == 0) {
				return true;
			}
			return GetLevelProgress(worldName, (numLevels - 1)) > 0;
		}

		/// <summary>
		/// A world with no "unlock_condition" counts as locked, unlike store items, which default
		/// to unlocked.
		/// </summary>
		public bool IsWorldUnlocked( string worldName ) {
			JsonData worlds = Config.Instance["progression_info"]["worlds"];
			if ( !worlds.Contains( worldName ) ) {
				Logger.Warn("Could not find world named \"" + worldName + "\"!");
				return false;
			}
			
			JsonData unlockCondition = null;

			return worlds[ worldName ].SafeGet( "unlock_condition", ref unlockCondition ) &&
				CheckCondition(worldName + " unlock", unlockCondition);
		}

		public bool HasBeatenCurrentLevel() {
			return IsLevelUnlocked(GameState.Instance.CurrentWorld, GameState.Instance.CurrentLevel, checkBeaten: true);
		}

		// Returns true if the level is unlocked. If checkBeaten == true, then it returns true only if the level is unlocked *and* beaten
		// Levels stay unlocked when you beat them
		public bool IsLevelUnlocked(string worldName, string levelName, bool checkBeaten = false) {
			return IsLevelUnlocked(worldName, GetLevelIndex(worldName, levelName), checkBeaten);
		}

		/// <summary>
		/// Each level slot holds 0 for unlocked but not beaten, or 1 to 3 for the best result. The
		/// first level is unlocked whenever its world is; any other level is unlocked only once a
		/// slot exists for it.
		/// </summary>
		public bool IsLevelUnlocked(string worldName, int levelIndex, bool checkBeaten = false) {
			if(!checkBeaten && levelIndex == 0) {
				return IsWorldUnlocked(worldName);
			}

			if (PlayerProgress == null || !PlayerProgress.Contains(worldName) || PlayerProgress[worldName] == null)
				return false;

			if (levelIndex < PlayerProgress[worldName].Count)
                return (int)PlayerProgress[worldName][levelIndex] >= (checkBeaten ? 1 : 0);

			return false;
		}

		public int GetLevelProgress(string worldName, string levelName) {
			return GetLevelProgress(worldName, GetLevelIndex(worldName,levelName));
		}

		/// <summary>
		/// Any missing world, array or slot reads as 0, the same value as unlocked but unbeaten.
		/// </summary>
		public int GetLevelProgress(string worldName, int levelIndex) {
			if (PlayerProgress == null || !PlayerProgress.Contains(worldName) || PlayerProgress[worldName] == null || levelIndex >= PlayerProgress[worldName].Count)
				return 0;
			return (int)PlayerProgress[worldName][levelIndex];
		}

		// Sets the progress for the level. Levels can only be upgraded to higher ranks, once you unlock it you have at least one moon.
		// Unlocks the next level as well.
		public bool UpdateLevelProgress(string worldName, string levelName, int numSteaks) {
			Logger.Assert(numSteaks > 0 && numSteaks <= 3, "Steaks for level must be between 1-3! Given " + numSteaks);

			int levelIndex = GetLevelIndex(worldName, levelName);
	
			bool progressUpdated = _PlayerEventsDirty; // Flags shouldn't update progress.
			
			// Add an array to hold the data for this world if we don't have one already
			if (!_PlayerProgress.Contains(worldName)) {
				_PlayerProgress[worldName] = new JsonData(JsonType.Array);
			}

			// Make sure that world has all of its levels created
			while (_PlayerProgress[worldName].Count <= levelIndex+1) {
				progressUpdated = true; // Because we only get here if we need to make a change
				_PlayerProgress[worldName].Add(0);
			}
			
			// If there's been an update to progress, save it to the server
			int steaksToAdd = 0;
			int previousSteaks = (int)_PlayerProgress[worldName][levelIndex];
			// A lower or equal result never reduces the stored value; only the increase is added
			// to the "steaks" total.
			if (previousSteaks < numSteaks) {
				steaksToAdd = numSteaks - previousSteaks;
				progressUpdated = true;
				_PlayerProgress[worldName][levelIndex] = numSteaks;
			}
			

			// Persists only when slots were added, the result improved or an event flag was newly
			// set. Awardments are checked either way.
			if (progressUpdated) {
				if (steaksToAdd > 0)
					Instance.UpdateProperty("steaks", steaksToAdd);
				CheckLevelDependantFlags();
				ZalravexPlatform.Instance.PersistPlayerField(PlayerField.Progress, null, PlayerProgress, OnPersistFailure);
				Persist();
				_PlayerEventsDirty = false;
			}

			CheckAwardments();
			
			return progressUpdated;
		}

		// --- Property Checks ---
		public bool GetBoolProperty(string aName) {
			// Each getter returns its type's default when the property is absent.
			bool retVal = false;
			_PlayerProperties.SafeGet(aName, ref retVal);
			return retVal;
		}

		public int GetIntProperty(string aName) {
			int retVal = 0;
			_PlayerProperties.SafeGet(aName, ref retVal);
			return retVal;
		}

		public float GetFloatProperty(string aName) {
			float retVal = 0;
			_PlayerProperties.SafeGet(aName, ref retVal);
			return retVal;
		}

		/// <summary>
		/// Records a boolean true, which is what CheckPropertySet tests for.
		/// </summary>
		public void SetProperty(string aName) {
			_PlayerProperties[aName] = true;
			CheckAwardments();
		}

		/// <summary>
		/// Adds to the stored total, defaulting to 0, and mirrors the new total into the platform
		/// stat of the same name. For example, 4 plus 3 stores 7 and sets the stat to 7.
		/// </summary>
		public void UpdateProperty(string aName, int aiAmount) {
			int retVal = 0;
			_PlayerProperties.SafeGet(aName, ref retVal);
			retVal += aiAmount;
			_PlayerProperties[aName] = retVal;

			AresPlatform.SetStat(aName, retVal);

			CheckAwardments();
		}

		/// <summary>
		/// Stored as a double, and unlike the int overload no platform stat is updated.
		/// </summary>
		public void UpdateProperty(string aName, float afAmount) {
			float retVal = 0;
			_PlayerProperties.SafeGet(aName, ref retVal);
			retVal += afAmount;
			_PlayerProperties[aName] = (double)retVal;

			CheckAwardments();
		}

		// --- Events ---

		void CheckFlagStatus(PlayerEvents eventFlag, string configLoc) {
			// Only ever sets the flag. A missing config entry or a failing condition leaves the
			// flag as it was.
			JsonData progInfo = Config.Instance["progression_info"];
			JsonData conditionsData = null;
			if(progInfo.SafeGet(configLoc, ref conditionsData) && CheckCondition(eventFlag.ToString(), conditionsData)) {
				SetEventDone(eventFlag);
			}
		}

		/// <summary>
		/// Re-derives the four unlock flags from the config conditions; callers run it after
		/// progress or purchases change.
		/// </summary>
		public void CheckLevelDependantFlags() {
			CheckFlagStatus(PlayerEvents.UNLOCKED_STORE, "to_unlock_dino_store");
			CheckFlagStatus(PlayerEvents.UNLOCKED_LOADOUT, "to_unlock_loadout");
			CheckFlagStatus(PlayerEvents.UNLOCKED_LEVEL_SELECT, "to_unlock_level_select");
			CheckFlagStatus(PlayerEvents.CAN_GET_COINS_FROM_DINOS, "to_get_coins_from_dinos");
		}

		/// <summary>
		/// Replays each saved flag name through SetEventDone. An unknown name fails the assert, and
		/// Enum.Parse then throws.
		/// </summary>
		public void ReadProgressFlags() {
			bool wasDirty = _PlayerEventsDirty;
			JsonData flagData = null;
			_PlayerProgress.SafeGet("flags", ref flagData);
			if(flagData != null) {
				Logger.Assert(flagData.IsArray, "Flags must be provided as an array of strings!");
				for(int i = 0; i < flagData.Count; ++i) {
					Logger.Assert(flagData[i].IsString, "Expected string version of PlayerEvents enum. Got: " + flagData[i].ToJson());
					string eventAsStr = (string)flagData[i];
					Logger.Assert(Enum.IsDefined(typeof(PlayerEvents), eventAsStr), eventAsStr + " is not a valid event flag type!");
					PlayerEvents eventFlag = (PlayerEvents)Enum.Parse(typeof(PlayerEvents), eventAsStr);
					SetEventDone(eventFlag);
				}
			}
			_PlayerEventsDirty = wasDirty; // Flags shouldn't reset 
		}


		/// <summary>
		/// Wipes one world's results along with every event flag and the saved "flags" list; other
		/// worlds stay, and nothing is persisted here.
		/// </summary>
		public void ClearAllLevels(string worldName) {
			// also events
			_PlayerEvents = PlayerEvents.NONE;
			_PlayerProgress[worldName] = new JsonData(JsonType.Array);
			_PlayerProgress["flags"] = new JsonData(JsonType.Array);
		}

		/// <summary>
		/// Rolls the current world back to just before the next level. If the next level is
		/// level_5, UnlockAllLevels(current, 3) leaves levels 1 to 3 beaten and level 4 as the next
		/// open slot.
		/// </summary>
		public void LockCurrentLevel() {
			string nextWorld, nextLevel;
			int nextLevelNum = -1;

			SelectNextLevel(out nextWorld, out nextLevel);

			// Take out "level_" off the nextLevel string and
			// get the next level number
			if (nextLevel.StartsWith("level_")) {
				Int32.TryParse(nextLevel.Substring("level_".Length), out nextLevelNum);
			}

			// If we're in the first two levels of the game
			// Just go ahead and lock down everything
			if (nextLevelNum <= 2) {
				Instance.ClearAllLevels(GameState.Instance.CurrentWorld);
			}
			else  // Lock all the levels except the ones you earned access to previously
				Instance.UnlockAllLevels(GameState.Instance.CurrentWorld, (nextLevelNum - 2));
		}

		/// <summary>
		/// If the next level is level_4, levels 1 to 4 are marked beaten with a slot opened for
		/// level 5. A name that gives no number leaves -1, which unlocks the whole world.
		/// </summary>
		public void UnlockNextLevel() {
			// Get the next level from the levels unlocked so far.
			string nextWorld, nextLevel;
			int nextLevelNum = -1;

			SelectNextLevel(out nextWorld, out nextLevel);

			// Take out "level_" off the nextLevel string and
			// get the next level number
			if (nextLevel.StartsWith("level_")) {
				Int32.TryParse(nextLevel.Substring("level_".Length), out nextLevelNum);
			}

			Instance.UnlockAllLevels(GameState.Instance.CurrentWorld, nextLevelNum);
		}

		/// <summary>
		/// Marks the first lastLevel levels as beaten with at least one result, and clears any
		/// later ones. It then adjusts the "steaks" total by the net change and grants or removes
		/// the configured store items level by level.
		/// </summary>
		public void UnlockAllLevels(string worldName, int lastLevel = -1) {
			if (!_PlayerProgress.Contains(worldName)) {
				_PlayerProgress[worldName] = new JsonData(JsonType.Array);
			}
			JsonData worldData = _PlayerProgress[worldName];
			JsonData levelsConfig = Config.Instance["levels"][worldName];
			int numLevels = levelsConfig.Count;
			// Using numLevels keeps the final "lastLevel < numLevels" check false, so no
			// trailing locked slot is added when the whole world is unlocked.
			if (lastLevel <= 0) {
				lastLevel = numLevels;
			}
			int steaksToAdd = 0;
			// Example with 6 configured levels, data [3,0] and lastLevel 4: slot 0 keeps 3 and
			// slot 1 becomes 1 (+1). Two slots of 1 are then added (+2), then a trailing 0, giving
			// [3,1,1,1,0] and +3 in total.
			for (int i=0; i<worldData.Count; i++) {			// First, unlock all previously existing levels and count steaks
				int previous = (int)(worldData[i]);
				int steaks = 0;
				if (i < lastLevel)
					steaks = (previous > 0) ? previous : 1;

				worldData[i] = (steaks);
				steaksToAdd += steaks - previous;
			}
			while (worldData.Count < lastLevel) {			// Add any missing configured levels
				steaksToAdd += 1;
				worldData.Add(1);
			}
			while (worldData.Count > lastLevel) {			// Remove any future levels
				// Results of removed levels are subtracted, so the net change passed to
				// UpdateProperty can be negative.
				steaksToAdd -= (int)worldData[worldData.Count-1];
				((IList)worldData).RemoveAt(worldData.Count-1);
			}
			if (lastLevel < numLevels) {
				worldData.Add(0);							// Because there's one more that needs to be the next in the series
			}
			Instance.UpdateProperty("steaks", steaksToAdd);

			// And also update the store items
			JsonData level;
			JsonData unlockedItems = null;
			// Items from unlocked levels are obtained and those from later levels removed. Each
			// call that changes ownership persists on its own.
			for (int i=0; i<numLevels; i++) {
				string name = "level_" + (i+1);
				if (levelsConfig.Contains(name)) {
					level = levelsConfig[name];
					if (level.SafeGet("unlocked_items", ref unlockedItems)) {
						for (int j=0; j<unlockedItems.Count; j++) {
							if (i < lastLevel) {
								ObtainStoreItem( (string)unlockedItems[j] );
							} else {
								RemoveStoreItem( (string)unlockedItems[j] );
							}
						}
					}
				}
			}
			CheckLevelDependantFlags();

			// The following are here to make sure that the fullscreen tooltips don't come up for the player when selecting this level
			SetEventDone(PlayerEvents.HAS_PLAYED_INTRO_ANIM);
			SetEventDone(PlayerEvents.BEEN_TO_STORE);
			SetEventDone(PlayerEvents.BEEN_TO_LOADOUT);
		}

		public int GetIDForNextLevel() {
			string worldName;
			string levelName;
			SelectNextLevel(out worldName, out levelName);

			return GameState.GetLevelID(worldName, levelName);
		}

		public void SelectNextLevel() {
			string worldName;
			string levelName;
			SelectNextLevel(out worldName, out levelName);

			GameState.Instance.CurrentWorld = worldName;
			GameState.Instance.CurrentLevel = levelName;
		}

		/// <summary>
		/// Starts from "world_1", or the config's "first_world", and "level_1". It then walks the
		/// configured worlds in order, taking each unlocked one and stopping at the first unlocked
		/// world not yet cleared.
		/// </summary>
		public void SelectNextLevel(out string asWorldName, out string asLevelName) {
			asWorldName = "world_1";
			Config.Instance.SafeGet("first_world", ref asWorldName);

			asLevelName = "level_1";
			JsonData worlds = Config.Instance["progression_info"]["worlds"];

			foreach(string worldName in ((IDictionary)worlds).Keys) {
				if (Instance.IsWorldUnlocked( worldName )) {
					asWorldName = worldName;

					if(!HasClearedWorld(worldName)) {
						break;
					}
				}
			}

			if(_PlayerProgress != null && _PlayerProgress.Contains(asWorldName)) {
				JsonData worldConfig = Config.Instance["levels"][asWorldName];
				int numLevels = worldConfig.Count;
				JsonData worldProgress = _PlayerProgress[asWorldName];
				
				// The scan starts at the slot just past the recorded results, capped at the last
				// configured level. It then moves down to the lowest unlocked unbeaten level. With
				// 5 levels and progress [2,0,3,0], it starts at 4, finds 3 and then 1, and picks
				// level_2.
				int selectedLevelIndex = Math.Min( numLevels - 1, worldProgress.Count);

				for(int i = selectedLevelIndex - 1; i >= 0; --i) {
					if(IsLevelUnlocked(asWorldName, i) && (int)worldProgress[i] == 0) {
						selectedLevelIndex = i;
					}
				}

				asLevelName = "level_" + ( selectedLevelIndex + 1 );
			}
		}

		// --- DLC ---
		
		private List<string> _PurchasedDLC = new List<string>();

		/// <summary>
		/// Returns a new array, so callers cannot change the owned list through it.
		/// </summary>
		public JsonData GetDLCData() {
			JsonData dlcData = new JsonData(JsonType.Array);
			
			foreach(string dlc in _PurchasedDLC) {
				dlcData.Add(dlc);
			}

			return dlcData;
		}

		/// <summary>
		/// Adds only ids not already owned and returns true when at least one was new; existing ids
		/// are never removed here.
		/// </summary>
		public bool UpdateDLC(JsonData dlcData) {
			Logger.Assert(dlcData != null, "Null data passed in to UpdateDLC. This means there was no dlc object in the JSON data!");
			if(dlcData == null) {
				return false;
			}

			bool retVal = false;
			Logger.Assert(dlcData.IsArray, "DLC must be sent as an array of strings!");
			for(int i = 0; i < dlcData.Count; ++i) {
				Logger.Assert(dlcData[i].IsString, "DLC entries must be strings!");
				string dlc = (string)dlcData[i];
				if(!_PurchasedDLC.Contains(dlc)) {
					_PurchasedDLC.Add(dlc);
					retVal = true;
				}
			}
			
			return retVal;
		}
		
		/// <summary>
		/// Outside NaCl builds every DLC counts as owned; only NaCl builds check the purchased
		/// list.
		/// </summary>
		public bool HasDLC(string dlc) {
			if (!Interop.IsNaclBuild()) {
				return true; // For development purposes, include all channel content.
			}
			return _PurchasedDLC.Contains(dlc);
		}

		// --- Awardments ---
		public void CheckAwardments () {
			foreach (JsonData awardment in Config.Instance["awardments"]) {
				int id = (int)awardment["id"];
				string name = (string)awardment["name"];
				bool alreadyCompleted = false;
				if (_AwardmentStatus.Contains(name)) {
					alreadyCompleted = (bool)(_AwardmentStatus[name]);
				}
				if (!alreadyCompleted && CheckCondition(name, awardment["conditions"])) {
					ZalravexPlatform.Instance.AwardAwardment(id);
					_AwardmentStatus[name] = true;
				}
			}
		}

		// --- General Condition Checking ---

		public bool CheckCondition(string aName, JsonData aCondition) {
			Logger.Assert(aCondition != null, "Given a null condition for " + aName);
			if (aCondition.IsBoolean) {
				return (bool)aCondition;
			} 
			else if (aCondition.IsString && (string)aCondition == "none") {
				return true;
			}
			else if(aCondition.IsArray) {
				if(aCondition.Count == 0) {
					Logger.Error ("Error in line: {0}\n\nArray condition for {1} with no conditions! Use 'none' if you actually want no conditions", aCondition.ToJson (), aName);
					return false;
				}
				else if (aCondition[0].IsString) {
					switch ((string)aCondition[0]) {
					case "flag_set": return CheckFlagCondition (aName, aCondition);
					case "purchased_item": return CheckPurchasedItem (aName, aCondition);
					case "has_n_coins": return CheckHasNCoins (aName, aCondition);
					case "level_unlocked": return CheckLevelUnlocked (aName, aCondition);
					case "level_complete": return CheckLevelComplete (aName, aCondition);
					case "world_complete": return CheckWorldComplete (aName, aCondition);
					case "prop_greater": return CheckPropGreater (aName, aCondition);
					case "prop_set": return CheckPropertySet (aName, aCondition);
					case "not":
						if (aCondition.Count != 2) {
							Logger.Error ("Error in line: {0}\n\n'not' condition for {1} has incorrect number of parameters, Expected 2 got {2}.", aCondition.ToJson (), aName, aCondition.Count);
							return false;
						}
						return !CheckCondition (aName, aCondition [1]);
					// "and" and "or" take exactly two sub-rules and stop early, while "all" takes
					// any number, evaluates every one, and is true when given none.
					case "and":
						if (aCondition.Count != 3) {
							Logger.Error ("Error in line: {0}\n\n'and' condition for {1} has incorrect number of parameters, Expected 3 got {2}.", aCondition.ToJson (), aName, aCondition.Count);
							return false;
						}
						if (!CheckCondition(aName, aCondition[1])) {
							return false;
						}
						return CheckCondition(aName, aCondition[2]);
					case "or":
						if (aCondition.Count != 3) {
							Logger.Error ("Error in line: {0}\n\n'or' condition for {1} has incorrect number of parameters, Expected 3 got {2}", aCondition.ToJson (), aName, aCondition.Count);
							return false;
						}
						if (!CheckCondition(aName, aCondition[1])) {
							return CheckCondition(aName, aCondition[2]);
						}
						return true;
					case "all":
						bool retVal = true;
						for (int i = 1; i < aCondition.Count; ++i) {
							retVal &= CheckCondition(aName, aCondition[i]);
						}
						return retVal;
					case "code":
						return false; // There is no concept of codes currently
					case "never": // Permanently stays locked.
						return false;
					default:
						Logger.Warn ("Error in line: {0}\n\nUnknown condition for {1}: {2}", aCondition.ToJson (), aName, (string)aCondition[0]);
						return false;
					}
				} else {
					Logger.Warn("Error in line: {0}\n\nError in unlocks system. Condition for {1} expecting string.", aCondition.ToJson (), aName);
				}
			} else {
				Logger.Warn("Error in line: {0}\n\nError in unlocks system. Condition for {1} expecting an array starting with a string for the type.", aCondition.ToJson (), aName);
			}
			return false;
		}
		/// <summary>
		/// The event name is parsed case-insensitively into PlayerEvents and checked with
		/// HasDoneEvent.
		/// </summary>
		private bool CheckFlagCondition(string aName, JsonData aCondition) {
			Logger.Assert (aCondition.IsArray && aCondition.Count == 2 && aCondition[1].IsString, "Must supply one argument (item name) to \"flag_set\". Given: " + aCondition.ToJson ());
			PlayerEvents pe = PlayerEvents.NONE;
			Logger.Assert (Enum.TryParse<PlayerEvents> ((string)aCondition [1], true, out pe), "Could not identify event named " + aCondition [1]);
			return HasDoneEvent (pe);
		}
		private bool CheckPurchasedItem(string aName, JsonData aCondition) {
			Logger.Assert (aCondition.IsArray && aCondition.Count == 2 && aCondition[1].IsString, "Must supply one argument (item name) to \"purchased_item\". Given: " + aCondition.ToJson ());
			return HasPurchasedItem ((string)aCondition [1]);
		}
		/// <summary>
		/// The optional fourth entry sets the minimum result:
		/// ["level_complete","world_1","level_3",2] passes when level 3 holds 2 or 3.
		/// </summary>
		private bool CheckLevelComplete(string aName, JsonData aCondition) {
			Logger.Assert (aCondition.IsArray && aCondition.Count >= 3, "Must supply at least two arguments (world name and level name) to level_complete. Given: " + aCondition.ToJson ());
			int steaks = 1; // Steaks are 1-indexed
			if (aCondition.Count > 3) // But the condition could be asking for more than one steak
				steaks = (int)(aCondition [3]);
			string world = (string)aCondition [1];
			int heldSteaks = GetLevelProgress (world, (string)aCondition [2]);
			return heldSteaks >= steaks;
		}
		/// <summary>
		/// Extra entries beyond world and level are ignored, and checkBeaten stays false.
		/// </summary>
		private bool CheckLevelUnlocked(string aName, JsonData aCondition) {
			Logger.Assert (aCondition.IsArray && aCondition.Count >= 3, "Must supply two arguments (world name and level name) to level_unlocked. Given: " + aCondition.ToJson ());
			return IsLevelUnlocked ((string)aCondition [1], (string)aCondition [2]);
		}
		private bool CheckWorldComplete(string aName, JsonData aCondition) {
			Logger.Assert (aCondition.IsArray && aCondition.Count == 2 && aCondition[1].IsString, "Must supply one argument (world name) to world_complete. Given: " + aCondition.ToJson ());
			return HasClearedWorld ((string)aCondition [1]);
		}
		/// <summary>
		/// Compares against the local coin count, which may differ from the server's until
		/// ConfirmCoinTotal runs.
		/// </summary>
		private bool CheckHasNCoins(string aName, JsonData aCondition) {
			if (!aCondition.IsArray || aCondition.Count != 2 || !aCondition [1].IsInt) {
				Logger.Error ("Error in line: {0}\n\n'has_n_coins' condition for {1} does not have the correct arguments: wanted [\"has_n_coins\", <int number of coins>]", aCondition.ToJson (), aName);
				return false;
			}
			return _FossilCoins >= (int)aCondition [1];
		}
		/// <summary>
		/// Despite the name the test is &gt;=: ["prop_greater","steaks",10] passes at exactly 10. A
		/// non-numeric property logs and returns false.
		/// </summary>
		private bool CheckPropGreater(string aName, JsonData aCondition) {
			if (!aCondition.IsArray || aCondition.Count != 3) {
				Logger.Error ("Error in line: {0}\n\n'prop_greater' condition for {1} does not have the correct number of arguments: wanted 3 got {2}", aCondition.ToJson (), aName, aCondition.Count);
				return false;
			}
			string prop = (string)aCondition [1];
			if (!_PlayerProperties.Contains (prop)) {
				return false; // Property not defined yet, so it's automatically less than whatever we're asking for
			}
			float val = (float)aCondition [2];
			if (_PlayerProperties [prop].IsNumeric) {
				return (float)_PlayerProperties [prop] >= val;
			} else {
				Logger.Error("Property {0} for condition {1} is not a numberic value.", prop, aName);
				return false;
			}
		}
		/// <summary>
		/// Only a stored boolean true passes; numeric properties, even positive ones, do not count
		/// as set.
		/// </summary>
		private bool CheckPropertySet(string aName, JsonData aCondition) {
			if (!aCondition.IsArray || aCondition.Count != 2) {
				Logger.Error ("Error in line: {0}\n\n'prop_set' condition for {1} does not have correct number of arguments: wanted 2 got {2}", aCondition.ToJson (), aName, aCondition.Count);
				return false;
			}
			string prop = (string)aCondition [1];
			if (_PlayerProperties.Contains (prop) && _PlayerProperties[prop].IsBoolean && (bool)_PlayerProperties[prop]) {
				return true;
			}
			return false;
		}
	}
}
