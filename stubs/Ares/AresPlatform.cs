// Stand-in for the Ares engine's platform services: the platform comes from a host setting;
// save and options data are files in a save folder; stats, awardments, friends, resolutions and
// the display mode chosen are kept in memory or in the settings file "platform.json" there
// (committed stats and given awardments too, as the platform keeps them). Sign-in
// and store services are not here: nothing is bought.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;

namespace AresInterop
{
    public static class AresPlatform
    {
        [Flags]
        public enum PlatformEnum
        {
            kNone = 0,
            kWindows = 1,
            kSteam = 2,
            kiOS = 4,
            kNacl = 8,
        }

        static PlatformEnum s_Platform = PlatformEnum.kWindows;
        static string s_SaveFolder = "saves";
        static readonly Dictionary<string, int> s_Stats = new Dictionary<string, int>();
        static int s_ResolutionIndex;
        static bool s_FullScreen;

        /// <summary>Awardment ids given so far, in order.</summary>
        public static readonly List<int> Awardments = new List<int>();

        /// <summary>ExitGame sets it; the host then ends the run.</summary>
        public static bool ExitRequested { get; private set; }

        /// <summary>Set by the host: the platform and the folder that holds saves and settings.</summary>
        public static void Setup(PlatformEnum aPlatform, string asSaveFolder)
        {
            s_Platform = aPlatform;
            s_SaveFolder = asSaveFolder;
            Directory.CreateDirectory(s_SaveFolder);
            s_Stats.Clear();
            Awardments.Clear();
            ExitRequested = false;
            JsonData stats = Settings("stats");
            if (stats != null)
            {
                foreach (string key in ((System.Collections.IDictionary)stats).Keys)
                    s_Stats[key] = (int)stats[key];
            }
            JsonData awardments = Settings("awardments");
            for (int i = 0; awardments != null && i < awardments.Count; ++i)
                Awardments.Add((int)awardments[i]);
            JsonData resolution = Settings("resolution");
            s_ResolutionIndex = resolution != null ? (int)resolution["index"] : 0;
            s_FullScreen = resolution != null && (bool)resolution["full_screen"];
            Logger.Log("Platform " + aPlatform + ", saves in " + asSaveFolder);
        }

        public static PlatformEnum GetCurrentPlatform() { return s_Platform; }

        internal static void WriteFile(string asName, string asText)
        {
            File.WriteAllText(Path.Combine(s_SaveFolder, asName), asText);
        }

        internal static string ReadFile(string asName)
        {
            string path = Path.Combine(s_SaveFolder, asName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>A key of the platform settings file, or null.</summary>
        static JsonData Settings(string asKey)
        {
            string text = ReadFile("platform.json");
            if (text == null)
                return null;
            JsonData value = null;
            JsonMapper.ToObject(text).SafeGet(asKey, ref value);
            return value;
        }

        public static void SaveData(string asData) { WriteFile("save.json", asData); }
        public static string GetSaveData() { return ReadFile("save.json"); }
        public static void SaveOptionsData(string asData) { WriteFile("options.json", asData); }

        public static JsonData GetOptionsData()
        {
            string text = ReadFile("options.json");
            return text != null ? JsonMapper.ToObject(text) : null;
        }

        public static void SetStat(string asName, int aiValue) { s_Stats[asName] = aiValue; }

        public static void ResetStats(bool abAwardmentsToo)
        {
            s_Stats.Clear();
            if (abAwardmentsToo)
            {
                Awardments.Clear();
                WriteAwardments();
            }
        }

        /// <summary>Stats are written to the settings file, where the next start reads them.</summary>
        public static void CommitStats()
        {
            JsonData stats = new JsonData(JsonType.Object);
            foreach (KeyValuePair<string, int> pair in s_Stats)
                stats[pair.Key] = pair.Value;
            WriteSetting("stats", stats);
        }

        static void WriteSetting(string asKey, JsonData aValue)
        {
            string text = ReadFile("platform.json");
            JsonData settings = text != null ? JsonMapper.ToObject(text) : new JsonData(JsonType.Object);
            settings[asKey] = aValue;
            WriteFile("platform.json", settings.ToJson(true));
        }

        static void WriteAwardments()
        {
            JsonData list = new JsonData(JsonType.Array);
            foreach (int id in Awardments)
                list.Add(id);
            WriteSetting("awardments", list);
        }

        /// <summary>An awardment is given once and kept in the settings file.</summary>
        public static void AwardAwardment(int aiId)
        {
            if (Awardments.Contains(aiId))
                return;
            Awardments.Add(aiId);
            WriteAwardments();
            Logger.Log("Awardment " + aiId + " awarded");
        }

        /// <summary>Friends from the settings file's "friends" list of {id, name}.</summary>
        public static FriendInfo[] GetFriends()
        {
            List<FriendInfo> friends = new List<FriendInfo>();
            JsonData list = Settings("friends");
            for (int i = 0; list != null && i < list.Count; ++i)
                friends.Add(new FriendInfo((string)list[i]["id"], (string)list[i]["name"]));
            return friends.ToArray();
        }

        /// <summary>
        /// Resolutions from the settings file's "resolutions" list of [w, h], else the display's
        /// usual three: 1280x720, 1600x900, 1920x1080.
        /// </summary>
        public static ResolutionInfo[] GetResolutionList()
        {
            JsonData resolutions = Settings("resolutions") ?? JsonMapper.ToObject("[[1280, 720], [1600, 900], [1920, 1080]]");
            List<ResolutionInfo> list = new List<ResolutionInfo>();
            for (int i = 0; i < resolutions.Count; ++i)
                list.Add(new ResolutionInfo(i, (int)resolutions[i][0], (int)resolutions[i][1]));
            return list.ToArray();
        }

        public static ResolutionInfo GetResolutionIndex()
        {
            ResolutionInfo[] list = GetResolutionList();
            ResolutionInfo current = list[Math.Min(s_ResolutionIndex, list.Length - 1)];
            current.FullScreen = s_FullScreen;
            return current;
        }

        public static void SetResolutionIndex(int aiIndex, bool abFullScreen)
        {
            s_ResolutionIndex = aiIndex;
            s_FullScreen = abFullScreen;
            // The display mode is the platform's to keep: the next start comes up in it.
            JsonData resolution = new JsonData(JsonType.Object);
            resolution["index"] = aiIndex;
            resolution["full_screen"] = abFullScreen;
            WriteSetting("resolution", resolution);
            ResolutionInfo info = GetResolutionIndex();
            Logger.Log("Resolution " + info.Width + "x" + info.Height + (abFullScreen ? " full screen" : " windowed"));
        }

        public static void ClickLink(string asUrl)
        {
            Logger.Log("Open link " + asUrl);
        }

        public static void ExitGame()
        {
            ExitRequested = true;
            Logger.Log("Exit game");
        }
    }

    /// <summary>The members of the platform enum under the names the game's platform code uses.</summary>
    public static class PlatformType
    {
        public const AresPlatform.PlatformEnum Windows = AresPlatform.PlatformEnum.kWindows;
        public const AresPlatform.PlatformEnum Steam = AresPlatform.PlatformEnum.kSteam;
        public const AresPlatform.PlatformEnum iOS = AresPlatform.PlatformEnum.kiOS;
        public const AresPlatform.PlatformEnum Nacl = AresPlatform.PlatformEnum.kNacl;
    }

    public class FriendInfo
    {
        public FriendInfo(string asId, string asName)
        {
            FriendID = asId;
            FriendName = asName;
        }

        public string FriendID { get; private set; }
        public string FriendName { get; private set; }
    }

    public class ResolutionInfo
    {
        public ResolutionInfo(int aiIndex, int aiWidth, int aiHeight)
        {
            Index = aiIndex;
            Width = aiWidth;
            Height = aiHeight;
        }

        public int Index { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool FullScreen { get; set; }
    }
}
