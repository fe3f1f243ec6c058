// Stand-in for the game data server: answers each "<name>_request" that carries a msg_id with
// "<name>_response" and the same msg_id, queued so it arrives on a later frame. Answers come from
// an in-memory store of players (saved fields, coins, mail) and challenges that the requests
// change; the config's "server" node, if there is one, seeds it. Requests named in the seed's
// "unanswered" list get no reply, as when a reply is lost.
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;

namespace AresInterop
{
    public class GameDataServer
    {
        class Player
        {
            public string Name;
            public int Coins;
            /// <summary>Saved fields as the game sent them (progress, options, storePurchases, name...).</summary>
            public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
            public readonly List<Mail> Mail = new List<Mail>();
        }

        class Challenge
        {
            public string Id, Code, Issuer, Name = "", AwardmentProperty;
            public int Developer;
            public JsonData Data;
            /// <summary>Player name to "challenged", "accepted", "attempted" or "completed".</summary>
            public readonly Dictionary<string, string> Status = new Dictionary<string, string>();
        }

        /// <summary>An inbox message: coins to collect or a challenge to take.</summary>
        class Mail
        {
            public string Id, Type, Text, Script, ChallengeId;
            public int Coins;
        }

        /// <summary>A request turned down; its text is the error reply's "response".</summary>
        class Refused : Exception
        {
            public Refused(string asText) : base(asText) { }
        }

        /// <summary>InboxPanel reads the names in a mail's "script" from slots of this width.</summary>
        const int NameSlot = 130;

        public static GameDataServer Instance { get; } = new GameDataServer();

        /// <summary>Telemetry received: event, detail, level, time, value.</summary>
        public readonly List<string> DataPoints = new List<string>();

        /// <summary>The signed-in player; every request acts for them.</summary>
        public string UserName = "player";

        readonly Dictionary<string, Player> _Players = new Dictionary<string, Player>();
        readonly List<Challenge> _Challenges = new List<Challenge>();
        int _LastMailId;
        int _ChallengeReward = 10;
        readonly List<string> _Unanswered = new List<string>();

        /// <summary>Seed: user_name, coins, challenge_reward, unanswered [request names], challenges
        /// [{issuer, name, developer, awardment_property, to: [names], played_by: [names who
        /// completed it], data: {...}}] numbered "1", "2"... in order, and mail for the player
        /// [{messageType, message, names, coins, challengeID}].</summary>
        GameDataServer()
        {
            JsonData seed = Config.GetObjectFromPath("server");
            if (seed == null)
                return;
            UserName = Json.ReadString(seed, "user_name", UserName);
            _ChallengeReward = Json.ReadInt(seed, "challenge_reward", _ChallengeReward);
            GetPlayer(UserName).Coins = Json.ReadInt(seed, "coins", 0);
            JsonData list = null;
            if (seed.SafeGet("unanswered", ref list))
                _Unanswered.AddRange(list.Cast<JsonData>().Select(n => (string)n));
            list = null;
            if (seed.SafeGet("challenges", ref list))
            {
                foreach (JsonData item in list)
                {
                    JsonData data = null;
                    item.SafeGet("data", ref data);
                    Challenge challenge = AddChallenge(Json.ReadString(item, "issuer", ""), data != null ? data.Clone(true) : new JsonData(JsonType.Object));
                    challenge.Name = Json.ReadString(item, "name", "");
                    challenge.Developer = Json.ReadInt(item, "developer", 0);
                    challenge.AwardmentProperty = Json.ReadString(item, "awardment_property", null);
                    JsonData to = null;
                    item.SafeGet("to", ref to);
                    for (int i = 0; to != null && i < to.Count; ++i)
                        challenge.Status[(string)to[i]] = "challenged";
                    to = null;
                    item.SafeGet("played_by", ref to);
                    for (int i = 0; to != null && i < to.Count; ++i)
                        challenge.Status[(string)to[i]] = "completed";
                }
            }
            list = null;
            if (seed.SafeGet("mail", ref list))
            {
                foreach (JsonData item in list)
                {
                    JsonData names = null;
                    item.SafeGet("names", ref names);
                    AddMail(UserName, Json.ReadString(item, "messageType", "challengeResponse"), Json.ReadString(item, "message", ""),
                        names != null ? Script(names.Cast<JsonData>().Select(n => (string)n)) : "", Json.ReadInt(item, "coins", 0),
                        Json.ReadString(item, "challengeID", null));
                }
            }
        }

        /// <summary>Queues "login_confirmation" (and on Steam "steamlogin_response") for UserName.</summary>
        public void Login()
        {
            Player player = GetPlayer(UserName);
            JsonData data = new JsonData(JsonType.Object);
            data["logged_in"] = true;
            data["user_name"] = player.Name;
            data["login_data"] = new JsonData(JsonType.Object);
            Logger.Trace("Game data server: login " + player.Name);
            Switchboard.QueueMessage(new Message("login_confirmation", data));
            if ((AresPlatform.GetCurrentPlatform() & AresPlatform.PlatformEnum.kSteam) != 0)
            {
                JsonData steam = new JsonData(JsonType.Object);
                steam["challenges_played"] = ChallengesPlayed(player.Name);
                steam["new_mail"] = player.Mail.Count;
                Switchboard.QueueMessage(new Message("steamlogin_response", steam));
            }
        }

        public void LogDataPoint(string asEvent, string asDetail, int aiLevel, int aiTime, int aiValue)
        {
            DataPoints.Add(asEvent + "," + asDetail + "," + aiLevel + "," + aiTime + "," + aiValue);
            Logger.Log("Data point " + DataPoints[DataPoints.Count - 1]);
        }

        public void Receive(Message aMsg)
        {
            JsonData msgId = null;
            if (!aMsg.Data.SafeGet("msg_id", ref msgId))
            {
                // Requests for the page that hosts the game (open_new_page, setChallengeLink, a NaCl
                // login's redeemCode) carry no msg_id: nothing waits for an answer.
                Logger.Log("Game data server: page request " + aMsg.MessageType + " " + aMsg.Data.ToJson());
                return;
            }
            string name = aMsg.MessageType.Replace("_request", "");
            if (_Unanswered.Contains(name))
            {
                Logger.Log("Game data server: no answer to " + aMsg.MessageType);
                return;
            }
            Message reply;
            try
            {
                reply = new Message(name + "_response", Answer(name, aMsg.Data, GetPlayer(UserName)));
            }
            catch (Refused refused)
            {
                JsonData error = new JsonData(JsonType.Object);
                error["response"] = refused.Message;
                // InboxPanel.MarkMsgAsRead reads messageID from every processMail reply, errors too.
                if (aMsg.Data.Contains("messageID"))
                    error["messageID"] = aMsg.Data["messageID"];
                reply = new Message(name + "_response", error);
                reply.IsError = true;
            }
            reply.Data["msg_id"] = msgId;
            Logger.Trace("Game data server: " + aMsg.MessageType + " -> " + reply.Data.ToJson());
            Switchboard.QueueMessage(reply);
        }

        JsonData Answer(string asName, JsonData aRequest, Player aPlayer)
        {
            JsonData reply = new JsonData(JsonType.Object);
            switch (asName)
            {
                case "updateField":
                {
                    string field = Json.ReadString(aRequest, "fieldName", null);
                    string value = Json.ReadString(aRequest, "newValue", null);
                    if (field == null || value == null)
                        throw new Refused("5 updateField needs fieldName and newValue");
                    aPlayer.Fields[field] = value;
                    if (field == "progress")
                        Switchboard.QueueMessage(new Message("updateField_progress_success"));
                    break;
                }
                case "gainCoins":
                {
                    int amount = 0;
                    if (!aRequest.SafeGet("amount", ref amount))
                        throw new Refused("5 gainCoins needs an amount");
                    if (aPlayer.Coins + amount < 0)
                        throw new Refused("3 Not enough coins");
                    aPlayer.Coins += amount;
                    break;
                }
                case "fetchSavedData":
                    foreach (KeyValuePair<string, string> field in aPlayer.Fields)
                        reply[field.Key] = field.Value;
                    reply["coins"] = aPlayer.Coins;
                    reply["challenges"] = ChallengeLists(aPlayer.Name);
                    reply["challenges_played"] = ChallengesPlayed(aPlayer.Name);
                    reply["new_mail"] = aPlayer.Mail.Count;
                    break;
                case "fetchUserChallenges":
                    reply["challenges"] = ChallengeLists(aPlayer.Name);
                    break;
                case "storeChallenge":
                {
                    string text = Json.ReadString(aRequest, "challengeData", null);
                    JsonData data = text != null && text.TrimStart().StartsWith("{") ? JsonMapper.ToObject(text) : null;
                    if (data == null)
                        throw new Refused("5 storeChallenge needs challengeData");
                    Challenge challenge = AddChallenge(aPlayer.Name, data);
                    reply["response"] = challenge.Id;
                    reply["cryptId"] = challenge.Code;
                    break;
                }
                case "steamChallengeFriends":
                {
                    string id = Json.ReadString(aRequest, "challengeId", null);
                    Challenge challenge = FindChallenge(c => c.Id == id, "2 Unknown challenge");
                    JsonData friends = null;
                    aRequest.SafeGet("idsToChallenge", ref friends);
                    for (int i = 0; friends != null && i < friends.Count; ++i)
                    {
                        if (!challenge.Status.ContainsKey((string)friends[i]))
                            challenge.Status[(string)friends[i]] = "challenged";
                    }
                    break;
                }
                case "acceptChallenge":
                case "cheatAcceptChallenge":
                {
                    // A player's code (cryptChallengeID), or a developer challenge's id.
                    string code = Json.ReadString(aRequest, "cryptChallengeID", null);
                    string id = Json.ReadString(aRequest, "challengeID", null);
                    Challenge challenge = asName == "acceptChallenge"
                        ? FindChallenge(c => c.Code == code, "2 Unknown challenge code")
                        : FindChallenge(c => c.Id == id, "2 Unknown challenge");
                    string status;
                    challenge.Status.TryGetValue(aPlayer.Name, out status);
                    if (challenge.Issuer != aPlayer.Name && status != "attempted" && status != "completed")
                        challenge.Status[aPlayer.Name] = "accepted";
                    return Info(challenge, aPlayer.Name);
                }
                case "fetchChallengeList":
                {
                    JsonData ids = null;
                    aRequest.SafeGet("challenge_list", ref ids);
                    reply["challenges"] = new JsonData(JsonType.Array);
                    for (int i = 0; ids != null && i < ids.Count; ++i)
                    {
                        Challenge challenge = _Challenges.Find(c => c.Id == (string)ids[i]);
                        if (challenge != null)
                            reply["challenges"].Add(Info(challenge, aPlayer.Name));
                    }
                    break;
                }
                case "completeChallenge":
                {
                    string id = Json.ReadString(aRequest, "challengeID", null);
                    Challenge challenge = FindChallenge(c => c.Id == id, "2 Unknown challenge");
                    bool won = Json.ReadInt(aRequest, "won", 0) != 0;
                    string before;
                    challenge.Status.TryGetValue(aPlayer.Name, out before);
                    // Only the first win pays, the player and (by mail) the issuer.
                    int coins = won && before != "completed" ? _ChallengeReward : 0;
                    challenge.Status[aPlayer.Name] = won || before == "completed" ? "completed" : "attempted";
                    aPlayer.Coins += coins;
                    if (coins > 0 && challenge.Developer == 0 && challenge.Issuer != aPlayer.Name)
                        AddMail(challenge.Issuer, "challengeResponse", "{0}beat your challenge!", Script(new[] { aPlayer.Name }), coins, null);
                    reply["response"] = coins;
                    break;
                }
                case "fetchMail":
                    reply["messages"] = new JsonData(JsonType.Array);
                    foreach (Mail mail in aPlayer.Mail)
                    {
                        JsonData item = new JsonData(JsonType.Object);
                        item["id"] = mail.Id;
                        item["messageType"] = mail.Type;
                        item["message"] = mail.Text;
                        item["script"] = mail.Script;
                        reply["messages"].Add(item);
                    }
                    break;
                case "processMail":
                {
                    string id = Json.ReadString(aRequest, "messageID", null);
                    Mail mail = aPlayer.Mail.Find(m => m.Id == id) ?? throw new Refused("4 Unknown mail");
                    aPlayer.Mail.Remove(mail);
                    aPlayer.Coins += mail.Coins;
                    Challenge challenge = _Challenges.Find(c => c.Id == mail.ChallengeId);
                    if (challenge != null && Json.ReadString(aRequest, "button_choice", "") != "no" && !challenge.Status.ContainsKey(aPlayer.Name))
                        challenge.Status[aPlayer.Name] = "challenged";
                    reply["messageID"] = id;
                    if (mail.Coins != 0)
                        reply["coinsEarned"] = mail.Coins;
                    break;
                }
                default:
                    throw new Refused("1 Feature Not Implemented");
            }
            return reply;
        }

        Player GetPlayer(string asName)
        {
            Player player;
            if (!_Players.TryGetValue(asName, out player))
            {
                player = new Player { Name = asName };
                _Players[asName] = player;
            }
            return player;
        }

        /// <summary>Ids count from "1"; the code is the id spread over 8 hex digits (one per id).</summary>
        Challenge AddChallenge(string asIssuer, JsonData aData)
        {
            uint number = (uint)_Challenges.Count + 1;
            Challenge challenge = new Challenge { Id = number.ToString(), Code = (number * 2654435761u).ToString("X8"), Issuer = asIssuer, Data = aData };
            _Challenges.Add(challenge);
            return challenge;
        }

        Challenge FindChallenge(Predicate<Challenge> aMatch, string asError)
        {
            return _Challenges.Find(aMatch) ?? throw new Refused(asError);
        }

        void AddMail(string asTo, string asType, string asText, string asScript, int aiCoins, string asChallengeId)
        {
            GetPlayer(asTo).Mail.Add(new Mail { Id = "m" + (++_LastMailId), Type = asType, Text = asText, Script = asScript, Coins = aiCoins, ChallengeId = asChallengeId });
        }

        static string Script(IEnumerable<string> aNames)
        {
            return string.Concat(aNames.Select(n => n.PadRight(NameSlot)));
        }

        /// <summary>What the game reads of a challenge (ChallengeManager.LoadChallengeInfo); data as JSON text.</summary>
        JsonData Info(Challenge aChallenge, string asPlayer)
        {
            JsonData info = new JsonData(JsonType.Object);
            info["challengeID"] = aChallenge.Id;
            info["name"] = aChallenge.Name;
            info["issuerName"] = aChallenge.Issuer;
            info["developer_challenge"] = aChallenge.Developer;
            info["version"] = Json.ReadInt(aChallenge.Data, "version", 0);
            info["sameUser"] = aChallenge.Issuer == asPlayer;
            info["data"] = aChallenge.Data.ToJson();
            if (aChallenge.AwardmentProperty != null)
                info["awardment_property"] = aChallenge.AwardmentProperty;
            return info;
        }

        /// <summary>The lists ChallengeManager.ReadChallengeList takes, newest first.</summary>
        JsonData ChallengeLists(string asPlayer)
        {
            JsonData lists = new JsonData(JsonType.Object);
            foreach (string key in new[] { "to_play", "attempted", "completed", "dev_challenges" })
                lists[key] = new JsonData(JsonType.Array);
            for (int i = _Challenges.Count - 1; i >= 0; --i)
            {
                Challenge challenge = _Challenges[i];
                string status;
                if (challenge.Status.TryGetValue(asPlayer, out status))
                    lists[status == "attempted" || status == "completed" ? status : "to_play"].Add(challenge.Id);
                if (challenge.Developer != 0)
                {
                    JsonData dev = new JsonData(JsonType.Object);
                    dev["id"] = challenge.Id;
                    dev["world"] = Json.ReadString(challenge.Data, "world", "");
                    dev["level"] = Json.ReadString(challenge.Data, "level", "");
                    lists["dev_challenges"].Add(dev);
                }
            }
            return lists;
        }

        /// <summary>How many of the player's own challenges 3 or more others have played ("challenge_played_by_3").</summary>
        int ChallengesPlayed(string asPlayer)
        {
            return _Challenges.Count(c => c.Issuer == asPlayer
                && c.Status.Count(s => s.Key != asPlayer && (s.Value == "attempted" || s.Value == "completed")) >= 3);
        }
    }
}
