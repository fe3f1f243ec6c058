/*
 * Builds and maintains the grid of card widgets in the Hud's loadout area, using settings from the
 * Hud's "loadout_window" panel data. UpdateCardBank first tears down the previous widgets through
 * DestroyCards. It then creates a slot background for each usable card and, for purchased cards, a
 * card widget with a name label and info button, all attached to the configured base node and
 * placed by PositionCardWidget. Unseen cards start disabled under a sunburst until
 * StartUpEnterAnims reveals them and marks them seen. Card clicks go to the Hud's EquipCard, while
 * Show, Hide, Enter and Exit start the Hud's animation sequences and set the focus and transition
 * flags.
 */
using AresInterop;
using AresInterop.Flow;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace BelneFen.Panels
{
	/// <summary>
	/// Handles creating and updating the
	/// card loadout widgets within the Hud
	/// </summary>
	public class LoadoutWindow
	{
		/// <summary>
		/// Hud that owns every widget made here; creation goes through its create_widget message
		/// handling and lookups through its FindWidget.
		/// </summary>
		private Hud _Parent;
		/// <summary>
		/// Held until the standard messages panel has entered; Update then hands it over once and
		/// clears it.
		/// </summary>
		private Message _MessageToDisplay;
		private bool _IsHidden;
		/// <summary>
		/// Set by Enter and read by Exit, which only plays the exit sequence after an Enter has
		/// happened.
		/// </summary>
		private bool _Entered;
		private bool _InTransition;
		private bool _IsInFocus;
		
		/// <summary>
		/// Card widgets currently shown, in creation order; DestroyCards empties it, so indexes
		/// from GetCardBankIndex only hold until the next rebuild.
		/// </summary>
		private List<CardWidget> _CardBank = new List<CardWidget>();
		
		private string _PityMsg = "Free cards!";
		private string _GoToStoreMsg = "Go buy cards!";
		
		private string _CardBaseNode;
		
		/// <summary>
		/// Defaults used unless the constructor's reads from loadout_window replace them.
		/// </summary>
		private int _NumColumns = 3;
		private Vector2 _CardSpacing = Vector2.One;
		private Vector3 _CardNodeOffset = Vector3.Zero;
		/// <summary>
		/// Optional array of per-row card counts; when present it replaces the plain column grid in
		/// PositionCardWidget.
		/// </summary>
		private LitJson.JsonData _ArrangmentInfo;
		
		public List<CardWidget> CardBank 	{ get { return _CardBank; } 	}
		
		/// <summary>
		/// Set true by Show, Hide, Enter and Exit; within this class only this setter clears it.
		/// </summary>
		public bool InTransition 			
		{ 
			get { return _InTransition; }
			set { _InTransition = value; }
		}
		
	/// <summary>
	/// Is it possible to hit buttons on the loadout screen
	/// </summary>
		public bool  IsInFocus
		{ get { return _IsInFocus; } }
		
		public bool  IsHidden 
		{ get { return _IsHidden; } }
		
		public LoadoutWindow(Hud aParent)
		{
			_Parent = aParent;
			_MessageToDisplay = null;
			
			// Indexing PanelData expects a loadout_window block; each setting below is read by key
			// into its field.
			LitJson.JsonData loadoutData = _Parent.PanelData["loadout_window"];
			
			loadoutData.SafeGet("pity_message", ref _PityMsg);
			loadoutData.SafeGet("store_message", ref _GoToStoreMsg);
			loadoutData.SafeGet("inventory_columns", ref _NumColumns);
			loadoutData.SafeGet("inventory_base_node", ref _CardBaseNode);
			
			loadoutData.SafeGet("arrangement", ref _ArrangmentInfo);
			
			Json.ReadVector2(loadoutData, "inventory_spacing", ref _CardSpacing);
			Json.ReadVector3(loadoutData, "inventory_offset", ref _CardNodeOffset);
		}
		
	/// <summary>
	/// Nukes all cards
	/// Use when recreating cards
	/// </summary>
		public void DestroyCards()
		{
			// Unhooks both click handlers before removal so a removed widget no longer calls
			// OnCardClicked, then removes the label, sunburst and info button named after the
			// card.
			foreach(CardWidget child in _CardBank)
			{
				child.ClickCallback -= OnCardClicked;
				child.TouchCallback -= OnCardClicked;
				
				RemoveWidgetByName(child.Name + "_name");
				RemoveWidgetByName(child.Name + "_sunburst");
				RemoveWidgetByName("infobutton_" + CardManager.Instance.GetCardIndex(child.CardID));
				_Parent.RequestRemoveWidget(child);
			}
			
			// Backgrounds exist for every usable card, purchased or not, so they are removed by
			// slot number from 0 to Y - X, the numbering UpdateCardBank gives them; a range of 10
			// to 14 clears slots 0 to 4.
			Point cardRange = CardManager.Instance.CardTypeRange(CardType.AllUsable);
			for (int slot = 0; slot <= cardRange.Y - cardRange.X; ++slot)
			{
				RemoveWidgetByName("loadout_card_" + slot + "_background");
			}
			
			_CardBank.Clear();
		}

		/// <summary>
		/// A missing widget, or one that is not a ButtonWidget, is skipped, so asking to remove a
		/// sunburst that was never created does nothing.
		/// </summary>
		private void RemoveWidgetByName(string name)
		{
			ButtonWidget widget = _Parent.FindWidget(name) as ButtonWidget;
			if (widget != null)
			{
				_Parent.RequestRemoveWidget(widget);
			}
		}

		public void Update(float t, float dt)
		{
			// Waits until the standard messages panel exists and has entered, so the held message
			// is delivered only when that panel can take it.
			if(_MessageToDisplay != null && MessagesPanel.HasStandardPanel && MessagesPanel.Standard.Entered)
			{
				MessagesPanel.Standard.HandleMessage(_MessageToDisplay);
				_MessageToDisplay = null;
			}
		}
		
		/// <summary>
		/// Adds one card's widget into the existing layout without rebuilding the bank; the widget
		/// is still only created if the card was purchased.
		/// </summary>
		public void AddMissingCardData(string asCardId)
		{
			int cardIndex = CardManager.Instance.GetCardIndex(asCardId);

			Logger.Log(asCardId + ": " + cardIndex);
			Logger.Assert(cardIndex >= 0, "Couldn't find card " + asCardId);
			
			CreateCardWidget(cardIndex, PositionCardWidget(cardIndex));
		}
		
		private Vector3 PositionCardWidget(int aiCardIndex)
		{
			float centerOffset = 0.0f;

			// Default grid: with 3 columns, index 4 lands on row 1, column 1.
			int cardRow = aiCardIndex / _NumColumns; // Integer division
			int cardCol = aiCardIndex % _NumColumns;

			if (_ArrangmentInfo != null)
			{
				// Walks the rows, subtracting each row's count until the remaining index fits.
				// With arrangement [3, 2] and index 4: 4 is not below 3, leaving 1; 1 is below 2,
				// so row 1, column 1, and the offset is (3 - 2) * 0.5 * spacing X, half a spacing
				// on X.
				int cardCount = aiCardIndex;
				bool found = false;
				for (int i = 0; i < _ArrangmentInfo.Count && !found; ++i)
				{
					int rowCount = (int)_ArrangmentInfo[i];
					if (cardCount < rowCount)
					{
						// Set the card row and position in the row
						cardRow = i;
						cardCol = cardCount;

						// Center the row. The formula for the offset is:
						//      (MaxRowCountInReferenceToWhichRowsAreCentered - ThisRowCount) * 0.5f * cardSpacing;
						centerOffset = ((_NumColumns - rowCount) * 0.5f * _CardSpacing.X);

						found = true;
					}
					else
					{
						cardCount -= rowCount;
					}
				}
				// An index past the total of all rows keeps the plain grid row and column computed
				// above.
				Logger.Assert(found, "Couldn't fit card #" + aiCardIndex + " into the loadout arrangement " + LitJson.JsonData.WriteJson(_ArrangmentInfo, false));
			}

			// Each column adds spacing X and each row adds spacing Y; Z is the same for every
			// card.
			return new Vector3(_CardNodeOffset.X + centerOffset + _CardSpacing.X * cardCol, // X
							   _CardNodeOffset.Y + _CardSpacing.Y * cardRow, // Y
							   _CardNodeOffset.Z); // Z
		}
		
		/// <summary>
		/// The info button is named by aiCardIndex, which is what the GetCardIndex lookups in
		/// DestroyCards and SetHitBoxesEnabled rebuild from the card ID.
		/// </summary>
		private void CreateCardWidget(int aiCardIndex, Vector3 aPos)
		{
			CardInfo info = CardManager.Instance.GetCard(aiCardIndex);

			string widgetName = "loadout_card_" + aiCardIndex;

			// if we have not purchased this, skip it
			if (PlayerProfile.Instance.HasPurchasedItem(info.ID))
			{
				// create card widget
				LitJson.JsonData initData = new LitJson.JsonData();
				initData["name"] = widgetName;
				initData["attach"] = _CardBaseNode;
				initData["style"] = "loadout_card_widget";

				Message msg = new Message("create_widget", initData);
				_Parent.HandleMessage(msg);

				ButtonWidget widget = _Parent.FindAndAssertWidget(widgetName);

				widget.Position = aPos;

				// Only a CardWidget gets callbacks, material, a label, an info button and a place
				// in the bank.
				CardWidget cardWidget = widget as CardWidget;

				if (cardWidget != null)
				{
					cardWidget.CardInfo = info;

					cardWidget.ClickCallback += OnCardClicked;
					cardWidget.TouchCallback += OnCardClicked;

					// Set properties
					cardWidget.SetMaterial(info.MaterialName, CardManager.Instance.CardMeshName);

					_CardBank.Add(cardWidget);

					// Create card name text
					CreateStackWidget(widgetName + "_name", "loadout_card_name", _CardBaseNode, info.Name, aPos);

					// Create info button
					CreateStackWidget("infobutton_" + aiCardIndex, "loadout_info_button", _CardBaseNode, string.Empty, aPos);


					// Unseen cards get a sunburst and start disabled; StartUpEnterAnims uses that
					// disabled state to find them, enable them and mark them seen.
					if (!PlayerProfile.Instance.HasSeenCard(info.ID))
					{
						string sunburstName = widgetName + "_sunburst";
						LitJson.JsonData  data = new LitJson.JsonData(LitJson.JsonType.Object);

						data["style"] = "loadout_card_sunburst";
						data["name"] = widgetName + "_sunburst";
						data["attach"] = _CardBaseNode;

						_Parent.HandleMessage(new Message("create_widget", data));

						ButtonWidget  sun = _Parent.FindAndAssertWidget(sunburstName);
						// The sunburst style's own position acts as an offset from the card.
						sun.Position = aPos + sun.Position;

						cardWidget.Disabled = true;
						sun.Disabled = true;
					}
				}
			}
		}
		
		/// <summary>
		/// Full rebuild: clears the old bank, then walks every usable card in the card manager's
		/// range, numbering slots from 0.
		/// </summary>
		public void UpdateCardBank()
		{
			LitJson.JsonData  loadout_data = _Parent.PanelData["loadout_window"];
			Logger.Assert(loadout_data != null, _Parent.Name + " does not have json data called loadout_window");

			DestroyCards();

			int cardIndex = 0;
			Point cardRange = CardManager.Instance.CardTypeRange(CardType.AllUsable);
			for (int card = cardRange.X; card <= cardRange.Y; ++card)
			{
				CardInfo info = CardManager.Instance.GetCard(card);

				// Add the background (white outline)
				string cardName = "loadout_card_" + cardIndex;
				string backgroundName = cardName + "_background";

				LitJson.JsonData widgetInitData = new LitJson.JsonData();
				// Power cards get their own slot style.
				widgetInitData["style"] = info.Type == CardType.Power ? "loadout_powerup_card_slot" : "loadout_card_slot";
				widgetInitData["name"] = backgroundName;
				widgetInitData["attach"] = _CardBaseNode;

				Message widgetInitMessage = new Message("create_widget", widgetInitData);
				_Parent.HandleMessage(widgetInitMessage);

				ButtonWidget background = _Parent.FindAndAssertWidget(backgroundName);
				Vector3 widgetPosition = PositionCardWidget(cardIndex);
				// Background shares the card's X and Y but is offset by -0.2 on Z.
				background.Position = widgetPosition - new Vector3(0.0f, 0.0f, 0.2f);

				// Called for every slot; an unpurchased card leaves only its background.
				CreateCardWidget(cardIndex, widgetPosition);
				
				cardIndex++;
			}
		}
		
		/// <summary>
	/// Plays the "First Time" animation on disabled cards. Used after the cards are loaded into the cardhand.
	/// </summary>
	public void StartUpEnterAnims()
		{
			// Disabled marks the cards still unseen from creation; after this pass none are left
			// disabled, so a repeat call does nothing to them.
			for(int i = 0; i < CardBank.Count; i++)
			{
				CardWidget card = CardBank[i];

				if(card.Disabled)
				{
					ButtonWidget sunburst = _Parent.FindAndAssertWidget(card.Name + "_sunburst");
					PlayerProfile.Instance.MarkCardAsSeen(card.CardID);

					card.Disabled = false;
					sunburst.Disabled = false;

					// Hitbox follows the current focus instead of always turning on.
					card.HitBoxEnabled = IsInFocus;

					card.SetState("first_time_show");
				}
			}
		}

		/// <summary>
		/// Shared by labels and info buttons: the style's own position is kept as an offset and the
		/// card position is added to it.
		/// </summary>
		private void CreateStackWidget(string name, string style, string attachNode, string text, Vector3 pos)
		{
			LitJson.JsonData data = new LitJson.JsonData();
			data["style"] = style;
			data["name"] = name;
			data["attach"] = attachNode;
			data["text"] = text;
			
			Message m = new Message("create_widget", data);
			_Parent.HandleMessage(m);
			
			ButtonWidget widget = _Parent.FindWidget(name) as ButtonWidget;
			Logger.Assert(widget != null, "Failed to create Name Widget: " + name);
			widget.Position += pos;
		}
		
		/// <summary>
		/// The sound only plays when the Hud accepts the equip.
		/// </summary>
		private void OnCardClicked(CardWidget card)
		{
            if (_Parent.EquipCard(card))
            {
                Interop.PlaySoundCue("equip_card");
            }
		}
		
		/// <summary>
		/// abIsMaxCount applies to every card alike: when true all get DisabledCardColor and lose
		/// their hitboxes; when false they get Vector4.One and hitboxes follow IsInFocus.
		/// </summary>
		public void UpdateCardBankColors(CardHand aCardHand, bool abIsMaxCount)
		{
			for(int i = 0; i < _CardBank.Count; i++)
			{
				bool disabled = abIsMaxCount;
				_CardBank[i].SetModColor(disabled ? CardManager.Instance.DisabledCardColor : Vector4.One);

				bool shouldEnableHitboxes = IsInFocus && !disabled;
				// Only acts on a real change, so repeated calls do not resend OnPanelFocusChange.
				if (_CardBank[i].HitBoxEnabled != shouldEnableHitboxes)
				{
					_CardBank[i].SetHitBoxEnabled(shouldEnableHitboxes);
					_CardBank[i].OnPanelFocusChange(shouldEnableHitboxes);
				}
			}
		}

		/// <summary>
		/// Returns -1 when no card in the bank has this ID; with duplicates the first match wins.
		/// </summary>
		public int GetCardBankIndex(string cardId)
		{
			for (int i = 0; i < _CardBank.Count; i++)
			{
				if (_CardBank[i].CardID == cardId)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns -1 when the widget is not in the bank.
		/// </summary>
		public int GetCardBankIndex(CardWidget card)
		{
			for (int i = 0; i < _CardBank.Count; i++)
			{
				if (_CardBank[i] == card)
				{
					return i;
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Sliding the loadout window into view
		/// </summary>
		public void Show()
		{
			_InTransition = true;
			_IsHidden = false;

			_Parent.StartAnimSequence("loadout_show");
			Interop.PlaySoundCue("loadout_lower");
		}
		
		/// <summary>
		/// Sliding the loadout window out and away
		/// </summary>
		public void Hide()
		{
			_InTransition = true;
			_IsHidden = true;
			
			_Parent.StartAnimSequence("loadout_hide");
			Interop.PlaySoundCue("loadout_raise");
        }
		
		/// <summary>
		/// Focus is granted and the window marked entered before the slide-in sequence starts.
		/// </summary>
		public void Enter()
		{
			_Entered = true;
			_IsInFocus = true;
			_InTransition = true;
			
			_Parent.StartAnimSequence("loadout_enter");
			Interop.PlaySoundCue("loadout_slide_down");
		}
		
		public void Exit()
		{
			// Focus drops and cards are destroyed right away, before any exit animation plays.
			_IsInFocus = false;
			DestroyCards();
			
			if(_Entered)
			{
				_InTransition = true;
				
				_Parent.StartAnimSequence("loadout_exit");
			}
		}
		
        public void ToggleHidden()
        {
            if(_IsHidden)
                Show();
            else
                Hide();
        }

        /// <summary>
        /// Same search as GetCardBankIndex by ID, but returns the widget, or null when none
        /// matches.
        /// </summary>
        public CardWidget GetStackByID(string id)
        {
            foreach (var card in CardBank)
            {
                if (card.CardID == id)
                    return card;
            }
            return null;
        }

        public void SetHitBoxesEnabled(bool bEnabled)
        {
            // Also sets focus, so later UpdateCardBankColors and StartUpEnterAnims calls follow
            // this value.
            _IsInFocus = bEnabled;

            for (int i = 0; i < _CardBank.Count; i++)
            {
                _CardBank[i].HitBoxEnabled = bEnabled;
                // Info buttons are named by card index at creation, so that index is looked up
                // from the card here.
                int cardIndex = CardManager.Instance.GetCardIndex(_CardBank[i].CardID);
                ButtonWidget infoArrow = _Parent.FindWidget("infobutton_" + cardIndex) as ButtonWidget;
                if (infoArrow != null)
                {
                    infoArrow.HitBoxEnabled = bEnabled;
                }
                else
                {
                    // A missing info button only logs a warning; the card's own hitbox is still
                    // set.
                    Logger.Warn("Could not find infobutton_" + cardIndex);
                }
            }
        }
	}
}
