/*
 * Wraps one card's JSON record together with its card type and exposes typed, read-only views of
 * the record's fields. The id, name, material and desc keys are cast directly with no presence
 * check. The optional keys fall back to an empty string, 0, true or null when absent. The Power
 * value is resolved only for Power cards, by parsing the card id into the Powers enum.
 */
using System;
using System.Linq;
using AresInterop;
using LitJson;

namespace BelneFen
{
    public class CardInfo
    {
        public CardType Type
        {
            get { return _Type; }
        }
        private LitJson.JsonData _Data;
        private CardType _Type;

        private CardInfo() { }

        public CardInfo(CardType type, JsonData data)
        {
            _Type = type;
            _Data = data;
        }

        public bool IsPlaceable
        {
            get
            {
                // Only Tower and Power cards count as placeable; every other type returns false.
                return (_Type == CardType.Tower || _Type == CardType.Power);
            }
        }

        public string ID
        {
            get
            {
                return (string)_Data["id"];
            }
        }

        public string Name
        {
            get
            {
                return (string)_Data["name"];
            }
        }

        public string MaterialName
        {
            get
            {
                return (string)_Data["material"];
            }
        }

        public string CardDesc
        {
            get
            {
                return (string)_Data["desc"];
            }
        }

        public string TowerType
        {
            get
            {
                // A missing tower_info key yields an empty string, whereas the missing preview
                // keys below yield null.
                if (!_Data.Contains("tower_info"))
                {
                    return string.Empty;
                }
                return (string)_Data["tower_info"];
            }
        }

        public Powers Power
        {
            get
            {

                // Cards of any other type return Powers.None without the id being looked at.
                if (_Type != CardType.Power)
                {
                    return Powers.None;
                }
                return GetPowerByID(this.ID);
            }
        }

        public int CoinCost
        {
            get
            {
                // An absent cost key reads as 0, so a card can omit any currency it does not
                // charge; the two cost properties below follow the same rule.
                if (!_Data.Contains("coin_cost"))
                {
                    return 0;
                }
                return (int)_Data["coin_cost"];
            }
        }

        public int PremiumCoinCost
        {
            get
            {
                if (!_Data.Contains("premium_coin_cost"))
                {
                    return 0;
                }
                return (int)_Data["premium_coin_cost"];
            }
        }

        public int CoconutCost
        {
            get
            {
                if (!_Data.Contains("coconut_cost"))
                {
                    return 0;
                }
                return (int)_Data["coconut_cost"];
            }
        }

        public bool ShouldShowCardMaterialForIntros
        {
            get
            {
                // The default is true, so intros show the card material unless the record sets
                // this key to false.
                if (!_Data.Contains("show_card_material_in_intro"))
                    return true;
                else
                    return (bool)_Data["show_card_material_in_intro"];
            }
        }

        public string PreviewMaterial 
        {
            get
            {
                if (!_Data.Contains("preview_material"))
                {
                    return null;
                }
                return (string) _Data["preview_material"];
            }
        }

        public JsonData PreviewSoundData
        {
            get
            {
                if (!_Data.Contains("preview_sounds"))
                {
                    return null;
                }
                return _Data["preview_sounds"];
            }
        }

        /// <summary>
        /// This is a substring match on the id, so any id containing the text counts, not just an
        /// exact match.
        /// </summary>
        public bool IsHandSizeUpgrade { get { return ID.Contains("handsize_upgrade"); } }

        private Powers GetPowerByID(string ID)
        {
            Powers output = Powers.None;
            // Parsing ignores case, so an id of "freeze" matches a member named Freeze. On failure
            // TryParse sets output to the enum's zero value, which is returned after the warning.
            if (!Enum.TryParse(ID, true, out output))
            {
                Logger.Warn("Trying to get power ID for unknown power: " + ID);
            }

            return output;
        }
    }


}
