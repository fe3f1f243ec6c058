// Stand-in for the Ares engine's web manager: every request goes to the in-process stand-in of
// the game data server (GameDataServer), never to the network.
namespace AresInterop
{
    public static class WebManager
    {
        public static void RequestLogin()
        {
            GameDataServer.Instance.Login();
        }

        public static void SendWebRequest(Message aMsg)
        {
            GameDataServer.Instance.Receive(aMsg);
        }

        /// <summary>
        /// Requests to the page that hosts the game: "open_new_page" opens its "address" through
        /// the platform; the others go to the server stand-in.
        /// </summary>
        public static void SendBrowserRequest(Message aMsg)
        {
            if (aMsg.MessageType == "open_new_page")
                AresPlatform.ClickLink((string)aMsg.Data["address"]);
            else
                GameDataServer.Instance.Receive(aMsg);
        }

        public static void LogDataPoint(string asEvent, string asDetail, int aiLevel, int aiTime, int aiValue)
        {
            GameDataServer.Instance.LogDataPoint(asEvent, asDetail, aiLevel, aiTime, aiValue);
        }
    }
}
