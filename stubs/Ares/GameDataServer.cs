// Stand-in for the game data server: answers each "<name>_request" with "<name>_response" and
// the same msg_id, queued so it arrives on a later frame, from an in-memory store.
using System.Collections.Generic;
using LitJson;

namespace AresInterop
{
    public class GameDataServer
    {
        public static GameDataServer Instance { get; private set; } = new GameDataServer();

        public static void Reset() { Instance = new GameDataServer(); }

        /// <summary>Telemetry received: event, detail, level, time, value.</summary>
        public readonly List<string> DataPoints = new List<string>();

        public string UserName = "player";

        public void Login()
        {
            JsonData data = new JsonData(JsonType.Object);
            data["logged_in"] = true;
            data["user_name"] = UserName;
            Switchboard.QueueMessage(new Message("login_confirmation", data));
        }

        public void LogDataPoint(string asEvent, string asDetail, int aiLevel, int aiTime, int aiValue)
        {
            DataPoints.Add(asEvent + "," + asDetail + "," + aiLevel + "," + aiTime + "," + aiValue);
            Logger.Trace("Data point " + DataPoints[DataPoints.Count - 1]);
        }

        public void Receive(Message aMsg)
        {
            string name = aMsg.MessageType.Replace("_request", "");
            JsonData response = new JsonData(JsonType.Object);
            JsonData msgId = null;
            if (aMsg.Data.SafeGet("msg_id", ref msgId))
                response["msg_id"] = msgId;
            response["response"] = "1 Feature Not Implemented";
            Message reply = new Message(name + "_response", response);
            reply.IsError = true;
            Switchboard.QueueMessage(reply);
        }
    }
}
