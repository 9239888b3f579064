namespace SDK_L3
{
    internal class mDefine
    {
        public static bool ApplicationUnloading = false;
        public static bool BuildDebug = false;
        public static string ClientVersion = "";
        public static string ClientMac = "";
        public static string ClientIp = "127.0.0.1";
        public static string g_UserId = "0";
        public static bool FirstLogin = false;
        public static bool SpeedingUpNow = false;
        public static bool LognOut_Exit = false;
        public static string GameId = "0";
        public static string FlowId = "0";
        public static string ApplicationFileNameWithoutPath = "";
        public static string ApplicationPath = "";
        /// <summary>
        /// Empty until server selection; relative API paths are appended to it when posting.
        /// </summary>
        public static string WebBaseUrl = "";
        public static string WebBaseUrl_lormedor = "http://portal.example";
        public static bool SelectBestWebBaseUrlDone = false;
        public static int StartProcess = 0;

        public static double TrafficAmountForSpeedSend = 0;
        public static double TrafficAmountForSpeedReceive = 0;

        public static string[] WebUrlList;
        public static bool Web_Server_L3 = false;
        public static string TrafficLogServerDomain = "";
        public static int LogServerPort = 0;
        public static string LogServerIp = "";
        public static string WanIpUrl = "http://myip.ipip.net/";
    }
}
