/*
 * Holds per-level player state as a static singleton: coconut count, coins collected, dinos
 * killed, types of rocks broken, and card changes. The constructor sets the singleton and Die
 * clears it, while other components reach it through Instance, for example BreakableRock.Break
 * calling OnBreakRock. HandleMessage adds resources and coins as their arrival messages come in,
 * and the HUD is refreshed when it exists. Card purchases and rewards are recorded as net quantity
 * changes plus a count of bought cards.
 */
using System.Collections.Generic;
using System.Linq;
using AresInterop;
using AresInterop.Flow;
using AresInterop.NativeComponents;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    /// <summary>
    /// This manages the attributes of who we're playing as for this level.
    /// Health, weapons, powerups, lives, energy (ie, actives)
    /// Also just has some getters like CurrentHealth and CurrentEnergy to read other state information.
    /// </summary>
    public class PlayerStateLevel : AresScriptComponent
    {
        #region Data Members
        /// <summary>
        /// Assigned by the constructor and set back to null by Die; the Instance getter logs a
        /// warning while it is null.
        /// </summary>
        private static PlayerStateLevel s_Instance;

        /// <summary>
        /// Number of dinos defeated thus far in the level
        /// </summary>
        public int NumDinosKilled { get; private set; }

        private int _NumNuts;

        /// <summary>
        /// Net change in quantity per card for this level: minus one per purchase, plus one per
        /// reward.
        /// </summary>
        private Dictionary<CardInfo, int> _ChangedCards = new Dictionary<CardInfo, int>();
        /// <summary>
        /// Number of times each card was bought this level.
        /// </summary>
        private Dictionary<CardInfo, int> _AwardableCards = new Dictionary<CardInfo, int>();
        /// <summary>
        /// Each broken rock type appears at most once; OnBreakRock skips duplicates.
        /// </summary>
        private List<string> _BrokenRocks = new List<string>();
        #endregion

        #region Properties
        /// <summary>
        /// PlayerState instance that's running. Only allowed to have one at a time.
        /// </summary>
        public static PlayerStateLevel Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    Logger.Warn("ERROR: Attempting to get instance of LevelState before it has been initialized");
                }
                return s_Instance;
            }
        }

        public int NumNuts
        {
            get { return _NumNuts; }
            set 
            { 
                // Every assignment through this setter notifies the HUD, if one exists, so money
                // displays stay current.
                _NumNuts = value;
                if (Hud.Instance != null)
                    Hud.Instance.OnPlayerMoneyChanged();
            }
        }

        public List<string> BrokenRocks
        {
            get { return _BrokenRocks; }
        }

        public Dictionary<CardInfo, int> ChangedCards
        {
            get { return _ChangedCards; }
        }

        public Dictionary<CardInfo, int> AwardableCards
        {
            get { return _AwardableCards; }
        }

        private int _CoinsCollected;
        public int CoinsCollected
        {
            get { return _CoinsCollected; }
        }
        #endregion


        /// <summary>
        /// A second instance only logs a warning and then replaces the singleton.
        /// </summary>
        public PlayerStateLevel(Entity e, string aData)
            : base(e, aData)
        {
            if (s_Instance != null)
            {
                Logger.Warn("Second instance of PlayerState being initalized!?");
            }

            s_Instance = this;


            if (_CreationData.Contains("start_coconuts"))
            {
                // Added through the NumNuts setter so the HUD is notified of the starting amount.
                NumNuts += (int)_CreationData["start_coconuts"];
            }
        }

        /// <summary>
        /// Clears the card dictionaries after construction, so each level starts with no card
        /// changes recorded.
        /// </summary>
        public override void Init()
        {
            _ChangedCards.Clear();
            _AwardableCards.Clear();
        }

        public override void Update(float t, float dt)
        {
        }

        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "resource_arrived":
                    // The payload arrives as a string and is parsed; a non-numeric value makes
                    // int.Parse throw.
                    int val = int.Parse((string)msg.Data["arrive_data"]);
                    NumNuts += val;
                    break;

                case "coin_arrived":
                    // Coin and megacoin values come from GameConfig, so one message adds
                    // COIN_VALUE or MEGACOIN_VALUE, not 1.
                    _CoinsCollected += GameConfig.Instance.COIN_VALUE;
                    if (Hud.Instance != null)
                        Hud.Instance.UpdateCoinsCount();
                    break;
                case "megacoin_arrived":
                    _CoinsCollected += GameConfig.Instance.MEGACOIN_VALUE;
                    if (Hud.Instance != null)
                        Hud.Instance.UpdateCoinsCount();
                    break;

            }

        }

        /// <summary>
        /// Clearing the singleton lets the next level's constructor register without the duplicate
        /// warning.
        /// </summary>
        public void Die()
        {
            s_Instance = null;
        }

        #region Dino Counters
        public void OnDinoDied(DinoState aDino)
        {
            NumDinosKilled++;
            PlayerProfile.Instance.UpdateProperty("dinos_killed", 1);
            // A special dino type is counted under its own name when set; otherwise the ordinary
            // dino type is used.
            string dinoType = (aDino.SpecialDinoType ?? aDino.DinoType);
            PlayerProfile.Instance.UpdateProperty(dinoType + "_killed", 1);
        }
        #endregion


        public void OnBreakRock(string asRockType)
        {
            if (!_BrokenRocks.Contains(asRockType))
            {
                _BrokenRocks.Add(asRockType);
            }
        }

        #region Cards
        /// <summary>
        /// Deducts the cost through the backing field, so the NumNuts setter's HUD notification
        /// does not run here; Hud.OnCardBought is called instead, and this requires Hud.Instance to
        /// exist.
        /// </summary>
        public void BuyCard(CardInfo card)
        {
            _NumNuts -= card.CoconutCost;

            Hud.Instance.OnCardBought();

            // For example, buying a card twice and being rewarded it once leaves ChangedCards at
            // -1 and AwardableCards at 2 for that card.
            CardQuantityChanged(card, -1);
            AddAwardableCard(card);
        }

        public void RewardWeapon(CardInfo card)
        {
            Hud.Instance.RewardCard(card);
            CardQuantityChanged(card, +1);
        }

        private void CardQuantityChanged(CardInfo card, int change)
        {
            // A zero change adds no entry. A card whose changes cancel out still keeps its entry,
            // with value 0.
            if (change == 0)
                return;

            if (_ChangedCards.ContainsKey(card))
                _ChangedCards[card] += change;
            else
                _ChangedCards.Add(card, change);
        }

        private void AddAwardableCard(CardInfo card)
        {
            if (_AwardableCards.ContainsKey(card))
                _AwardableCards[card]++;
            else
                _AwardableCards.Add(card, 1);
        }
        #endregion
    }
}
