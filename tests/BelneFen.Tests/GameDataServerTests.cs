using System;
using System.Collections.Generic;
using AresInterop;
using LitJson;
using Xunit;

namespace BelneFen.Tests
{
    /// <summary>The game data server stand-in, spoken to with the messages the game sends.</summary>
    [Collection("engine")]
    public class GameDataServerTests
    {
        int _MsgId = 100;

        /// <summary>Sends a request as the proxy does and returns its reply after one delivery.</summary>
        Message Ask(string asType, JsonData aData)
        {
            int id = ++_MsgId;
            aData["msg_id"] = id;
            List<Message> replies = new List<Message>();
            Action<Message> take = m =>
            {
                if (m.MessageType == asType.Replace("_request", "_response") && (int)m.Data["msg_id"] == id)
                    replies.Add(m);
            };
            Switchboard.Delivered += take;
            try
            {
                GameDataServer.Instance.Receive(new Message(asType, aData));
                Switchboard.DeliverQueued();
            }
            finally
            {
                Switchboard.Delivered -= take;
            }
            return Assert.Single(replies);
        }

        static JsonData Data(string asKey, JsonData aValue)
        {
            JsonData data = new JsonData(JsonType.Object);
            data[asKey] = aValue;
            return data;
        }

        /// <summary>"ann" stores a challenge; returns its id and code.</summary>
        string[] StoreChallenge()
        {
            GameDataServer.Instance.UserName = "ann";
            Message stored = Ask("storeChallenge_request", Data("challengeData", "{\"world\":\"world_1\",\"level\":\"level_2\",\"loadout\":{\"tower\":2}}"));
            return new[] { (string)stored.Data["response"], (string)stored.Data["cryptId"] };
        }

        [Fact]
        public void ARequestSentWhileDeliveringIsAnsweredWithItsMsgIdOnTheNextDelivery()
        {
            GameDataServer.Reset();
            List<Message> replies = new List<Message>();
            Action<Message> handle = m =>
            {
                if (m.MessageType == "test_frame")
                    GameDataServer.Instance.Receive(new Message("fetchMail_request", Data("msg_id", 42)));
                else if (m.MessageType == "fetchMail_response")
                    replies.Add(m);
            };
            Switchboard.Delivered += handle;
            try
            {
                Switchboard.QueueMessage(new Message("test_frame"));
                Switchboard.DeliverQueued();
                Assert.Empty(replies);
                Switchboard.DeliverQueued();
            }
            finally
            {
                Switchboard.Delivered -= handle;
            }
            Message reply = Assert.Single(replies);
            Assert.False(reply.IsError);
            Assert.Equal(42, (int)reply.Data["msg_id"]);
            Assert.Empty(reply.Data["messages"]);
        }

        [Fact]
        public void AChallengeSentToAFriendIsFoundByTheFriendsFetchAndByItsCode()
        {
            GameDataServer.Reset();
            string[] challenge = StoreChallenge();
            JsonData send = Data("challengeId", challenge[0]);
            send["idsToChallenge"] = new JsonData(JsonType.Array);
            send["idsToChallenge"].Add("bob");
            Assert.False(Ask("steamChallengeFriends_request", send).IsError);

            GameDataServer.Instance.UserName = "bob";
            JsonData lists = Ask("fetchUserChallenges_request", new JsonData(JsonType.Object)).Data["challenges"];
            Assert.Equal(challenge[0], (string)lists["to_play"][0]);
            GameDataServer.Instance.UserName = "cy";
            Message accepted = Ask("acceptChallenge_request", Data("cryptChallengeID", challenge[1]));
            Assert.Equal(challenge[0], (string)accepted.Data["challengeID"]);
            Assert.Equal("ann", (string)accepted.Data["issuerName"]);
            Assert.False((bool)accepted.Data["sameUser"]);
            Assert.Equal(2, (int)JsonMapper.ToObject((string)accepted.Data["data"])["loadout"]["tower"]);
        }

        [Fact]
        public void AnUnknownCodeIsAnErrorTheProxyReports()
        {
            GameDataServer.Reset();
            StoreChallenge();
            Message reply = Ask("acceptChallenge_request", Data("cryptChallengeID", "ABC123"));
            Assert.True(reply.IsError);
            Assert.True(new GameDataServerProxy().HandleErrorMessage(reply));
        }

        [Fact]
        public void MailForAWonChallengeIsAppliedOnce()
        {
            GameDataServer.Reset();
            string[] challenge = StoreChallenge();
            GameDataServer.Instance.UserName = "bob";
            Ask("acceptChallenge_request", Data("cryptChallengeID", challenge[1]));
            JsonData won = Data("challengeID", challenge[0]);
            won["won"] = 1;
            Assert.Equal(10, (int)Ask("completeChallenge_request", won).Data["response"]);

            GameDataServer.Instance.UserName = "ann";
            JsonData mail = Ask("fetchMail_request", new JsonData(JsonType.Object)).Data["messages"];
            string id = (string)((JsonData)Assert.Single(mail))["id"];
            Assert.Equal(10, (int)Ask("processMail_request", Data("messageID", id)).Data["coinsEarned"]);
            Assert.True(Ask("processMail_request", Data("messageID", id)).IsError);
            Assert.Empty(Ask("fetchMail_request", new JsonData(JsonType.Object)).Data["messages"]);
            Assert.Equal(10, (int)Ask("fetchSavedData_request", new JsonData(JsonType.Object)).Data["coins"]);
        }
    }
}
