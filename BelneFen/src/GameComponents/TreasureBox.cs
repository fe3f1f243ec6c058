/*
 * Runs the treasure box payout at the end of a level. On the start_coins animation event, or on
 * on_collect when there is no animation, DropStuff scatters the box coins and megacoins, may turn
 * off the sparkle particles and drops an award card. It then removes the collectable component and
 * reports the win to LevelState. The CollectableComponent check at the top of DropStuff together
 * with its removal at the end makes the payout happen once.
 */
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.GameComponents;
using BelneFen.Panels;
using Microsoft.Xna.Framework;


namespace BelneFen.GameComponents
{
    public class TreasureBox : AresScriptComponent
    {
        #region Data Members / Properties

        private int _TreasureBoxCoinsAwarded;
        public int TreasureBoxCoinsAwarded
        {
            get { return _TreasureBoxCoinsAwarded; }
            set { _TreasureBoxCoinsAwarded = value; }
        }

        private string _TreasureCardAward;
        public string TreasureCardAward
        {
            get { return _TreasureCardAward; }
            set { _TreasureCardAward = value; }
        }

        /// <summary>
        /// Whether the finale-style treasure coins are used; the level config can override it with
        /// big_coin_finish.
        /// </summary>
        private bool _DoFinaleDrop = true;
        #endregion

        public TreasureBox(Entity e, string aData) : base(e, aData) { }

        public override void Init()
        {
            // Reads the level config here, so the finale choice is fixed before any drop happens.
            Game.Instance.LevelConfig.SafeGet("big_coin_finish", ref _DoFinaleDrop);
        }

        /// <summary>
        /// Drops a "Flurry of coins" in finale-style at the given location
        /// </summary>
        static public void DropCoinsSomewhere(int aiTotalCoinValue, Vector3 aPos, string asCoinType = "_coin_template")
        {
            // Coin types are entity names under level/, for example level/megacoin.
            string entityType = "level/" + asCoinType;

            // The value is divided by COIN_VALUE using integer division. For example, 250 with a
            // COIN_VALUE of 100 spawns 2 coins and drops the remaining 50.
            int totalCoins = aiTotalCoinValue / GameConfig.Instance.COIN_VALUE;
            for (int i = 0; i < totalCoins; ++i)
            {
                Entity coin = Game.Instance.CreateEntityFromType(entityType);
                Logger.Assert(!coin.IsNull, "Couldn't find coin asset for denomination: " + entityType);
                // Each coin starts at the given position and then picks a nearby path location to
                // travel to.
                coin.As<PopToLocationComponent>().SetStartingLocation(aPos);
                coin.As<PopToLocationComponent>().ChooseNearbyPathLocation();
            }
        }

        /// <summary>
        /// Spawns the level-end card pickup and assigns it the card found by ID; if the entity
        /// cannot be created, nothing else happens.
        /// </summary>
        static private void DropCard(string asCardType, Vector3 aPos)
        {
            Entity e = Game.Instance.CreateEntityFromConfigPath("entities/level/level_end_pickup_card");
            if (!e.IsNull)
            {
                // Sets the game's WaitForCard flag once a card pickup exists.
                Game.Instance.WaitForCard = true;
                var eT = e.As<Transform>();
                // The position is added to the template's own position, so any offset in the
                // entity config is kept relative to the box.
                eT.Pos = eT.Pos + aPos;

                var collectable = e.As<CardCollectableComponent>();
                Logger.Assert(collectable != null, "Dropped a card that's not a card!");

                CardInfo cardType = CardManager.Instance.GetCardByID(asCardType);
                Logger.Assert(cardType != null, "Could not find card called \"" + asCardType + "\"");
                collectable.CardType = CardManager.Instance.GetCardByID(asCardType);
            }
        }

        /// <summary>
        /// Creates every drop at the box's current position and finishes by calling
        /// LevelState.OnWin.
        /// </summary>
        public void DropStuff()
        {
            // The collectable component is removed below, so a second call, for example an
            // on_collect after start_coins, returns here without a second payout or win.
            if (Parent.As<CollectableComponent>() == null)
                return;

            // Drop the treasure box coins over a slightly longer time period
            if (_TreasureBoxCoinsAwarded > 0)
            {
                // In finale mode the treasure_coin type is used instead of the normal coin
                // template.
                DropCoinsSomewhere(_TreasureBoxCoinsAwarded, Parent.As<Transform>().Pos, _DoFinaleDrop ? "treasure_coin": "_coin_template");
            }


            // Drop mega coins
            int megaCoins = LevelState.Instance.Spawner.TreasureMegaCoins;
            // The megacoin value is read from the level spawner, not stored on the box.
            if (megaCoins > 0)
            {
                DropCoinsSomewhere(megaCoins, Parent.As<Transform>().Pos, "megacoin");
            }

            // Shut off Sparklies
            if (_TreasureBoxCoinsAwarded <= 0 && megaCoins <= 0 || _DoFinaleDrop == false)
            {
                // Because of operator precedence, this reads as (no coins and no megacoins) or
                // finale mode off, so sparkles stay on only for a finale drop that had coins.
                EntityManager.RemoveEntityComponent<ParticleComponent>(Parent._iId);
            }

            // Drop the card
            if (_TreasureCardAward != null)
            {
                DropCard(_TreasureCardAward, Parent.As<Transform>().Pos);
            }

            // Don't count it as collectable anymore
            EntityManager.RemoveEntityComponent<CollectableComponent>(Parent._iId);


            // Notify the LevelState!
            LevelState.Instance.OnWin();
        }


        public override void Update(float t, float dt)
        {

        }

        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "AnimationEvent":
                    {
                        // Only the start_coins event triggers the payout; other animation events
                        // are ignored.
                        if ((string)msg.Data["event_name"] == "start_coins")
                            DropStuff();
                    }
                    break;
                
                // This is the condition used for no animation.
                case "on_collect":
                    // Payout path for a box with no opening animation.
                    DropStuff();
                    break;
            }
        }
    }
}
