using System;
using AresInterop;
using BelneFen.Platforms;
using Microsoft.Xna.Framework;
using LitJson;

namespace BelneFen
{
    public class Startup
    {
        public static void Init()
        {
            // Platform setup runs before the save hooks are registered, and world and level are
            // seeded from config before any game data or profile is initialised.
            ZalravexPlatform.Initialize();
            Interop.RegisterSerialization("Zalravex", Serialize, Deserialize);
            GameState.Instance.CurrentWorld = (string)Config.Instance["first_world"];
            GameState.Instance.CurrentLevel = (string)Config.Instance["first_level"];

            GameConfig.InitGameData();
            CardManager.Init();
            PlayerProfile.Init();
            GameDataServerProxy.Initialize();
        }

        public static JsonData Serialize()
        {
            JsonData data = new JsonData(JsonType.Object);
            data["game_state"] = GameState.Instance.Serialize();
            data["player_profile"] = PlayerProfile.Instance.Serialize();
            return data;
        }

        /// <summary>
        /// Expects both keys written by Serialize; the player profile is restored before the game
        /// state, because reading the profile resets the game state.
        /// </summary>
        public static void Deserialize(JsonData aData)
        {
            PlayerProfile.Instance.ReadSaveData(aData["player_profile"]);
            GameState.Instance.Deserialize(aData["game_state"]);
        }
    }
}
