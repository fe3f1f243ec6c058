/*
 * Keeps an ordered list of card widgets for a menu panel and lays them out each frame as a fanned,
 * curved hand. To create a card it sends a create_widget message to the parent panel, finds the
 * new widget by its generated name, and inserts it by CardManager index through ReplaceCard.
 * UpdateCardHand rereads the panel's "card_hand" JSON on every call and moves each card toward its
 * slot at a capped speed. It also grows the hover card and pushes its neighbours aside.
 * UpdateHoverCard picks the hover card from the mouse, and HandleCardClick accepts only that card,
 * so hover must be updated before clicks are tested.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.Flow;
using BelneFen.GameComponents;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen.Panels
{
    public class CardHand
    {
        public CardHand(MenuPanel aParent, List<CardInfo> aCards)
        {
            _Parent = aParent;
            LitJson.JsonData jsonData = _Parent.PanelData["card_hand"];

            Vector3 offset = Config.ReadVector(jsonData["offset"]);
            // _HandCenter is still Vector3.Zero here because the field initializer runs first, so
            // the configured offset becomes the centre.
            _HandCenter += offset;
            
            jsonData.SafeGet("attach", out _AttachNode);

            // Cards built here use the default "card_" prefix, because Name can only be changed
            // after construction.
            if (aCards != null)
            {
                for(int i = 0; i < aCards.Count; ++i)
                {
                    CardInfo cardInfo = aCards[i];
                    CreateCard(cardInfo);
                }
            }
        }

        public Boolean FinishedIntroCardAnim
        {
            get { return _FinishedIntroCardAnim; }
        }

        public String Name
        {
            get { return _Name; }
            set { _Name = value;  }
        }

        public CardWidget HoverCard
        {
            get { return _HoverCard; }
        }

        public Int32 CardCount
        {
            get { return _CardWidgets.Count;  }
        }

        public void Clear()
        {
            foreach (CardWidget card in _CardWidgets)
            {
                _Parent.RemoveWidget(card);
            }
            _CardWidgets.Clear();
        }

        public CardWidget this[Int32 i]
        {
            get { return _CardWidgets[i]; }
        }

        /// <summary>
        /// Counts the cards per CardID. For example, two "x" cards and one "y" card give {x: 2, y:
        /// 1}, and an empty hand gives an empty dictionary.
        /// </summary>
        public Dictionary<String, Int32> GetCardMakeup()
        {
            var retval = new Dictionary<String, Int32>();
            foreach (CardWidget card in _CardWidgets)
            {
                if (!retval.ContainsKey(card.CardID))
                {
                    retval[card.CardID] = 0;
                }
                retval[card.CardID]++;
            }
            return retval;
        }

        public void Update(Single t, Single dt)
        {
            UpdateCardHand(t, dt);
        }

        public CardWidget CreateCard(CardInfo cardInfo)
        {
            String cardStyle = CardManager.CardWidgetStyle;
            // A "card_style" entry in the panel's card_hand data replaces the CardManager default.
            _Parent.PanelData["card_hand"].SafeGet("card_style", out cardStyle);

            // Prefix plus a running counter gives names such as "card_0" and "card_1". Clear and
            // RemoveCard never reset the counter, so the names stay distinct within the panel.
            String cardName = _Name + _iLastCardIndex++;

            JsonData jsonData = new JsonData();
            jsonData["style"] = cardStyle;
            jsonData["name"] = cardName;
            if (_AttachNode != null)
                jsonData["attach"] = _AttachNode;

            Message message = new Message("create_widget", jsonData);
            _Parent.HandleMessage(message);

            Single cardScale = Config.ReadFloat(_Parent.PanelData["card_hand"], "card_scale", 1.0f);

            CardWidget widget = (CardWidget)_Parent.FindWidget(cardName);
            widget.SetMaterial(cardInfo.MaterialName, CardManager.Instance.CardMeshName);
            widget.CardInfo = cardInfo;
            // A new card appears at the hand centre at normal scale, and UpdateCardHand then
            // slides it to its slot.
            widget.Position = _HandCenter;
            widget.Scale = new Vector3(cardScale);

            ReplaceCard(widget);

            return widget;
        }

        /// <summary>
        /// Replaces _HandCenter outright, discarding the constructor's offset. The centre is used
        /// by every layout pass, so existing cards also slide to the new centre.
        /// </summary>
        public void SetAttachNode(String attachNodeName, Vector3 offset)
        {
            _AttachNode = attachNodeName;
            _HandCenter = offset;
        }

        /// <summary>
        /// Only takes the card out of the list; unlike Clear, it does not remove the widget from
        /// the parent panel. Clearing the hover reference keeps clicks and scaling off the removed
        /// card.
        /// </summary>
        public void RemoveCard(CardWidget aCard)
        {
            if (aCard == _HoverCard)
            {
                _HoverCard = null;
            }

            _CardWidgets.Remove(aCard);
        }

        /// <summary>
        /// Scans from the end for the last card whose CardManager index is at most the new card's,
        /// and inserts just after it. Equal indices therefore group together, with the newest card
        /// last. For example, indices [1,3,5] plus a 3 give [1,3,3,5]. A 0, or any card added to an
        /// empty list, goes to the front.
        /// </summary>
        public void ReplaceCard(CardWidget aCard)
        {
            Boolean inserted = false;
            for (Int32 i = _CardWidgets.Count - 1; i >= 0; --i)
            {
                if (CardManager.Instance.GetCardIndex(aCard.CardID) >= CardManager.Instance.GetCardIndex(_CardWidgets[i].CardID))
                {
                    if (i == (_CardWidgets.Count - 1))
                    {
                        _CardWidgets.Add(aCard);
                    }
                    else
                    {
                        _CardWidgets.Insert(i + 1, aCard);
                    }
                    inserted = true;
                    break;
                }
            }

            if (!inserted)
            {
                _CardWidgets.Insert(0, aCard);
            }
        }

        public void UpdateCardHand(Single t, Single dt)
        {
            LitJson.JsonData jsonData = _Parent.PanelData["card_hand"];


            Single spread = Config.ReadFloat(jsonData, "spread", 8.0f);
            Single curve = Config.ReadFloat(jsonData, "curve", 0.1f);
            Single rotation = Config.ReadFloat(jsonData, "rotation", 0.1f);
            Single cardMoveSpeed = Config.ReadFloat(jsonData, "card_move_speed", 0.25f);
            Single hoverShunt = Config.ReadFloat(jsonData, "shun_hover_card", 8.0f);


            Single cardScale = Config.ReadFloat(jsonData, "card_scale", 1.0f);

            Vector3 normalCardScale = new Vector3(cardScale);

            Single hoverScale = Config.ReadFloat(jsonData, "hover_scale", 1.2f);
            Single scaleSpeed = Config.ReadFloat(jsonData, "scale_speed", 100.0f);



            Int32 hoverIndex = -1;

            // After game over, the hover is cleared, so no card grows. HandleCardClick then
            // returns null, because no card equals a null hover.
            Boolean bCardsAreHoverable = true;
            if ((Game.Instance != null) && Game.Instance.IsGameOver)
                bCardsAreHoverable = false;

            if (bCardsAreHoverable)
            {
                for (Int32 i = 0; i < _CardWidgets.Count; i++)
                {
                    if (_CardWidgets[i] == _HoverCard)
                    {
                        hoverIndex = i;
                        break;
                    }
                }
            }
            else
            {
                _HoverCard = null;
            }

            // With 4 cards this is 2.0, so yOffset runs -2, -1, 0, 1. With 3 cards it is 1.5,
            // giving -1.5, -0.5, 0.5.
            Single middleIndex = (Single)(_CardWidgets.Count / 2.0f);

            Single moveAmount = cardMoveSpeed * dt;
            Single scaleAmount = scaleSpeed * dt;

            // Shifts the row left by half a spread per card. With spread 8 and 4 cards the offset
            // is -16, so the x slots are -16, -8, 0 and 8 from the centre.
            Single offset = -1.0f * (spread * 0.5f) * _CardWidgets.Count;

            for (Int32 i = 0; i < _CardWidgets.Count; i++)
            {
                // Each later card gets a higher Z, one unit per index above 50.
                Single cardZ = (i * 1.0f) + 50.0f;
                Single yOffset = i - middleIndex;
                Int32 horzShunt = 0;

                if (hoverIndex != -1)
                {
                    if (i < hoverIndex)
                    {
                        horzShunt = -1;
                    }
                    else if (i > hoverIndex)
                    {
                        horzShunt = 1;
                    }
                }

                // Y rises with the square of the distance from the middle index. With curve 0.1
                // and 4 cards that is 0.4, 0.1, 0 and 0.1. Cards left of the hover card shift by
                // -hoverShunt, and cards right of it by +hoverShunt.
                Vector3 targetPos = _HandCenter + new Vector3((spread * i) + (horzShunt * hoverShunt) + offset, (curve * yOffset * yOffset), cardZ);
                Vector3 normalCardPos = _CardWidgets[i].Position;

                Vector3 posDelta = targetPos - normalCardPos;
                Single deltaMoveAmount = posDelta.Length();
                posDelta.Normalize();

                Vector3 moveToPos;
                // The card moves at most cardMoveSpeed*dt along the direction to its slot, so with
                // 0.25 and dt 0.016 it moves 0.004 a frame. Z is set to the target at once. A card
                // already at its target has length 0, so the else branch runs and the normalized
                // zero vector is never used.
                if (moveAmount < deltaMoveAmount)
                {
                    moveToPos = normalCardPos + posDelta * moveAmount;
                    moveToPos.Z = targetPos.Z;
                    _CardWidgets[i].Position = moveToPos;
                }
                else
                {
                    _CardWidgets[i].Position = targetPos;
                }

                // The hover scale is an absolute value and is not multiplied by card_scale.
                Vector3 targetCardScale = (hoverIndex == i) ? new Vector3(hoverScale) : normalCardScale;
                Vector3 currentCardScale = _CardWidgets[i].Scale;

                Vector3 scaleDelta = targetCardScale - currentCardScale;
                Single deltaScaleAmount = scaleDelta.Length();

                scaleDelta.Normalize();


                if (scaleAmount < deltaScaleAmount)
                {
                    _CardWidgets[i].Scale = currentCardScale + scaleDelta * scaleAmount;
                }
                else
                {
                    _CardWidgets[i].Scale = targetCardScale;
                }

                // XNA takes the angle in radians. With rotation 0.1 and 4 cards the tilts are
                // -0.2, -0.1, 0 and 0.1.
                Quaternion quatRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, rotation * yOffset);
                _CardWidgets[i].Rotation = quatRotation;
            }
        }

        /// <summary>
        /// Scans from the last card down and returns a card only if it is enabled, under the mouse,
        /// and the current hover card. Any other click returns null.
        /// </summary>
        public CardWidget HandleCardClick(Int32 absX, Int32 absY)
        {
            for (Int32 i = _CardWidgets.Count - 1; i >= 0; i--)
            {
                CardWidget card = _CardWidgets[i];
                if (card.Disabled || !card.IsMouseOver(absX, absY) || (card != _HoverCard))
                    continue;

                return _CardWidgets[i];
            }

            return null;
        }
        
        /// <summary>
        /// Scans from the end, so where cards overlap the later one in the list wins. Disabled
        /// cards can still become the hover card, and the hover is null when the mouse is over no
        /// card.
        /// </summary>
        public void UpdateHoverCard(Int32 absX, Int32 absY)
        {
            CardWidget newHoverCard = null;
            for (Int32 i = _CardWidgets.Count - 1; i >= 0; i--)
            {
                if (!_CardWidgets[i].IsMouseOver(absX, absY))
                    continue;

                newHoverCard = _CardWidgets[i];
                break;
            }

            if (newHoverCard != _HoverCard)
            {
                _HoverCard = newHoverCard;
            }
        }

        public void UpdateModColors(Boolean bForceLit = false)
        {

            for (Int32 i = 0; i < _CardWidgets.Count; ++i)
            {
                // Read as bForceLit || (affordable && allowed by the tutorial). A cost exactly
                // equal to NumNuts still lights the card, and with no tutorial only the cost
                // matters.
                if (bForceLit || (PlayerStateLevel.Instance.NumNuts >= _CardWidgets[i].CardInfo.CoconutCost) && 
					(Tutorial.Instance == null || Tutorial.Instance.CanSelectCardType(_CardWidgets[i].CardID)))
                    _CardWidgets[i].SetModColor(CardManager.Instance.CardMeshName, Vector4.One);
                else
                    _CardWidgets[i].SetModColor(CardManager.Instance.CardMeshName, CardManager.Instance.DisabledCardColor);
            }
        }

        public void SetCardHitBoxesEnabled(Boolean bEnabled)
        {
            foreach (CardWidget card in _CardWidgets)
            {
                card.HitBoxEnabled = bEnabled;
            }
        }

        /// <summary>
        /// Sets Disabled, which makes HandleCardClick skip the card. It does not stop the card from
        /// becoming the hover card.
        /// </summary>
        public void ToggleCardsVisibility(Boolean bEnabled)
        {
            foreach (CardWidget card in _CardWidgets)
            {
                card.Disabled = !bEnabled;
            }
        }

        public Boolean ContainsCardOfType(String asCardID)
        {
            foreach (CardWidget card in _CardWidgets)
            {
                if (card.CardID == asCardID)
                    return true;
            }
            return false;
        }

        public Boolean ContainsPowerCards()
        {
            Boolean retval = false;
            foreach (CardWidget card in _CardWidgets)
            {
                if (card.IsPowerup)
                {
                    retval = true;
                    break;
                }
            }
            return retval;
        }

        private MenuPanel _Parent;

        private Vector3 _HandCenter = Vector3.Zero;
        private String _Name = "card_";

        private List<CardWidget> _CardWidgets = new List<CardWidget>();

        private CardWidget _HoverCard = null;

        private Boolean _FinishedIntroCardAnim;
        
        /// <summary>
        /// When this is null, the create_widget JSON has no "attach" key.
        /// </summary>
        private String _AttachNode;

        private Int32 _iLastCardIndex = 0;
    }

    /// <summary>
    /// NUM_REMINDER_TYPES counts the six reminders before it. TR_NO_REMINDER comes after it, so it
    /// lies outside that counted range.
    /// </summary>
    public enum ReminderType
    {
        TR_HARVEST,
        TR_GET_CARD,
        TR_PLACE_CARD,
        TR_ROTATE_CARD,
        TR_BREAK_ROCKS,
        TR_PICKUP_TREASURE,
        NUM_REMINDER_TYPES,
        TR_NO_REMINDER
    }

    public enum TutorialState
    {
        TS_TUTORIALINTRO,
        TS_FIRSTHARVEST,
        TS_FIRSTBUILD,
        TS_FIRSTPLACE,
        TS_FIRSTKILL,
        TS_FIRSTBREAK,
        TS_DONE,
        NUM_TUT_STATES
    }
}
