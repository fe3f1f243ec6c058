using System.IO;
using System.Text.Json;

namespace BelneFen.Tests
{
    /// <summary>
    /// The PC save (AresPlatform's save.json in the save folder) a player would have, written
    /// before a run, and read back after one; the progress and purchases are JSON texts of their own.
    /// </summary>
    static class Saves
    {
        /// <summary>World 1 level 1 beaten.</summary>
        public const string BeatLevelOne = "{\"save_version\": 1, \"world_1\": [1, 0]}";

        /// <summary>World 1 level 1 beaten and the intro seen.</summary>
        public const string IntroPlayed = "{\"save_version\": 1, \"world_1\": [1, 0], \"flags\": [\"HAS_PLAYED_INTRO_ANIM\"]}";

        /// <summary>World 1 level 1 beaten, the intro seen and the raptor met once.</summary>
        public const string RaptorMet = "{\"save_version\": 1, \"world_1\": [1, 0], \"flags\": [\"HAS_PLAYED_INTRO_ANIM\"], \"seen_dinos\": {\"raptor\": 1}}";

        /// <summary>Level 1 won as a new player wins it: store, loadout and level select unlocked, dinos drop coins, the raptor met.</summary>
        public const string WonLevelOne = "{\"save_version\": 1, \"world_1\": [3, 0], \"flags\": [\"HAS_PLAYED_INTRO_ANIM\", \"UNLOCKED_STORE\", "
            + "\"UNLOCKED_LOADOUT\", \"UNLOCKED_LEVEL_SELECT\", \"CAN_GET_COINS_FROM_DINOS\"], \"seen_dinos\": {\"raptor\": 1}}";

        public const string TwoCards = "[\"tower_rambo\", \"tower_slingshot\"]";
        public const string TwoCardsAndFireBall = "[\"tower_rambo\", \"tower_slingshot\", \"POWER_FireBall\"]";

        /// <summary>Writes the save a player with this progress, these purchases and coins would have.</summary>
        public static void Write(HostRun aRun, string asProgress, string asPurchases = "[]", int aiCoins = 0)
        {
            var save = new { dlc = new string[0], progress = asProgress, properties = "{}", coins = aiCoins, storePurchases = asPurchases, awardments = "{}" };
            WriteFile(aRun, "save.json", JsonSerializer.Serialize(save));
        }

        /// <summary>Writes a file of the save folder (e.g. the platform's settings, "platform.json").</summary>
        public static void WriteFile(HostRun aRun, string asName, string asText)
        {
            Directory.CreateDirectory(aRun.SaveFolder);
            File.WriteAllText(Path.Combine(aRun.SaveFolder, asName), asText);
        }

        /// <summary>A file the runs left in the save folder: "save.json", "platform.json", "Zalravex.json" (the game state).</summary>
        public static string ReadFile(HostRun aRun, string asName)
        {
            return File.ReadAllText(Path.Combine(aRun.SaveFolder, asName));
        }

        public static JsonElement Read(HostRun aRun)
        {
            return JsonDocument.Parse(ReadFile(aRun, "save.json")).RootElement;
        }
    }
}
