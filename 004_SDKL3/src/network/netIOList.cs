/*
 * Asks the server for the entrance and exit lists for a flow level and offset, then checks that
 * both are present. IoList builds one request and returns the reply from the inherited work.
 * Request fields come from mDefine, sysFuns and the SDK assembly version.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using NaTools;
using NaTools.Tools;

namespace SDK_L3.network
{
    class netIOList : netBase
    {
        private string m_flowLevel;
        private string m_offset;
        protected override void CheckResvData(JObject jsonResv)
        {
            // The code check runs first, so a nonzero code reports the server's msg text when
            // there is one; a code that is not a number makes Value<int> throw.
            if (jsonResv["code"] == null || jsonResv["code"].Value<int>() != 0)
            {
                throw new Exception(jsonResv["msg"] != null ? jsonResv["msg"].ToString() : "Get Server List Error From Web");
            }

            // Entrance and exit must each exist and must not be empty or whitespace; e.g. an
            // entrance of "  " is rejected.
            if (jsonResv["result"]["entrance"] == null || string.IsNullOrWhiteSpace(jsonResv["result"]["entrance"].ToString()))
            {
                throw new Exception("Get Server List Error From Web, entrance is null");
            }

            if (jsonResv["result"]["exit"] == null || string.IsNullOrWhiteSpace(jsonResv["result"]["exit"].ToString()))
            {
                throw new Exception("Get Server List Error From Web, exit is null");
            }
        }
        protected override string Description()
        {
            return "In Out List";
        }

        protected override string ReqData()
        {
            string verify = "";
            string SDK_Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            verify += "uid=" + mDefine.g_UserId;
            // gid is a fixed value here, unlike netStart, which sends mDefine.GameId. The MAC is
            // read through sysFuns.GetSystemMac rather than mDefine.ClientMac and is not
            // URL-encoded.
            verify += "&gid=" + "837";
            verify += "&mac=" + sysFuns.GetSystemMac();
            verify += "&version=" + HttpUtility.UrlEncode(SDK_Version);

            verify += "&flowId=" + mDefine.FlowId;
            verify += "&flowLevel=" + m_flowLevel;
            verify += "&offset=" + m_offset;
            // The WAN IP is looked up again for each request and URL-encoded.
            verify += "&clientip=" + HttpUtility.UrlEncode(sysFuns.GetWanIp());
            return verify;
        }

        protected override string Url()
        {
            return "/api/list";
        }

        public netIOList(string flowLevel,string offset)
        {
            m_flowLevel = flowLevel;
            m_offset = offset;
        }

        public static JObject IoList(string flowLevel, string offset)
        {
            netIOList getList = new netIOList(flowLevel,offset);
            return getList.work();
        }
    }
}
