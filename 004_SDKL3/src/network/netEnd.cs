/*
 * Tells the server that a session is ending, sending the user id, flow id, MAC and an end type.
 * The type also picks the description: 1 gives StopSpeedUp, 2 ApplicationExit, 3 Logout and any
 * other value End. End lets failures reach the caller, while ExEnd swallows them and returns null.
 */
using Newtonsoft.Json.Linq;
using System.Web;
using SDK_L3;

namespace SDK_L3.network
{
    class netEnd : netBase
    {
        private string m_type;
        /// <summary>
        /// Accepts any reply; no field is checked.
        /// </summary>
        protected override void CheckResvData(JObject jsonResv)
        {
        }
        protected override string Description()
        {
            if (m_type == "1")
            {
                return "StopSpeedUp";
            }
            else if (m_type == "2")
            {
                return "ApplicationExit";
            }
            else if (m_type == "3")
            {
                return "Logout";
            }
            return "End";
        }

        protected override string ReqData()
        {
            string postData = "";
            postData += "uid=" + mDefine.g_UserId;
            postData += "&flowId=" + mDefine.FlowId;
            // Only the MAC is URL-encoded; uid, flowId and type are inserted as they are.
            postData += "&mac=" + HttpUtility.UrlEncode(mDefine.ClientMac);
            postData += "&type=" + m_type;
            return postData;
        }
        protected override string Url()
        {
            return "/api/end";
        }

        public netEnd(string type)
        {
            m_type = type;
        }

        public static JObject End(int type)
        {
            netEnd end = new netEnd(type.ToString());
            return end.work();
        }

        public static JObject ExEnd(int type)
        {
            try
            {
                netEnd end = new netEnd(type.ToString());
                return end.work();
            }
            catch
            {

            }
            return null;
        }

    }
}
