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
        /// Expects both keys written by Serialize; the game state is restored before the player
        /// profile.
        /// </summary>
        public static void Deserialize(JsonData aData)
        {
            GameState.Instance.Deserialize(aData["game_state"]);
            PlayerProfile.Instance.ReadSaveData(aData["player_profile"]);
        }
    }
}
