/*
 * Builds a path report from a result, offset, destination, flow level and extra info, plus the
 * user, flow, game and client values. The constructor stores the five values, and ReqData turns
 * them into the request body; getPostData also exposes that body.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Web;
using NaTools.Tools;
using SDK_L3;

namespace SDK_L3.network
{
    class netPath : netBase
    {
        private string m_result;
        private string m_offset;
        private string m_dest;
        private string m_flowLevel;
        private string m_info;
        protected override string ReqData()
        {
            string SDK_Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string verify = "";

            // Only mac, dest and version are URL-encoded; result, offset, flowLevel, clientip and
            // info go in as given.
            verify += "result=" + m_result;
            verify += "&uid=" + mDefine.g_UserId;
            verify += "&flowId=" + mDefine.FlowId;
            verify += "&offset=" + m_offset;
            verify += "&gameId=" + mDefine.GameId;
            verify += "&mac=" + HttpUtility.UrlEncode(sysFuns.GetSystemMac());
            verify += "&dest=" + HttpUtility.UrlEncode(m_dest);
            verify += "&flowLevel=" + m_flowLevel;
            verify += "&version=" + HttpUtility.UrlEncode(SDK_Version);
            verify += "&clientip=" + sysFuns.GetWanIp();
            verify += "&info=" + m_info;
            return verify;
        }
        protected override string Url()
        {
            return "/api/path";
        }

        /// <summary>
        /// Accepts any reply; no field is checked.
        /// </summary>
        protected override void CheckResvData(JObject jsonResv)
        {
        }
        protected override string Description()
        {
            return "path";
        }

        /// <summary>
        /// Gives outside code the exact body built by ReqData; each call builds it again, including
        /// a new WAN IP lookup.
        /// </summary>
        public string getPostData()
        {
            return ReqData();
        }

        public netPath(string result, string offset, string dest, string flowlevel, string info)
        {
            m_result = result;
            m_offset = offset;
            m_dest = dest;
            m_flowLevel = flowlevel;
            m_info = info;
        }
    }
}
