/*
 * Starts a session for the current game and stores the flow id the server assigns. The request
 * sends the user id, the game id and the MAC found at startup. The reply must have code 0 plus
 * result.flowId and result.config. netEnd, netIOList and netPath send mDefine.FlowId, so they send
 * "0" until Start has succeeded.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Web;
using SDK_L3;

namespace SDK_L3.network
{
    class netStart : netBase
    {
        protected override void CheckResvData(JObject jsonResv)
        {
            if (jsonResv["code"] == null || jsonResv["code"].Value<int>() != 0)
            {
                throw new Exception(jsonResv["msg"] != null ? jsonResv["msg"].ToString() : "Get Game Config Error From Web");
            }

            if (jsonResv["result"]["flowId"] == null)
            {
                throw new Exception("Get Game Config Error From Web, flowId is null");
            }

            if (jsonResv["result"]["config"] == null)
            {
                throw new Exception("Get Game Config Error From Web, config is null");
            }

            // FlowId is written only after every check passes, so a rejected reply keeps the
            // previous id.
            mDefine.FlowId = jsonResv["result"]["flowId"].ToString();
        }
        protected override string Description()
        {
            return "Start Speed";
        }

        protected override string ReqData()
        {
            string postData = "";
            postData += "uid=" + mDefine.g_UserId;
            postData += "&gid=" + mDefine.GameId;
            // ClientMac stays empty unless GetClientVersionAndClientMac found a matching adapter.
            postData += "&mac=" + HttpUtility.UrlEncode(mDefine.ClientMac);

            return postData;
        }
        protected override string Url()
        {
            return "/api/start";
        }

        /// <summary>
        /// Exceptions from the request or from the checks reach the caller.
        /// </summary>
        public static JObject Start()
        {
            netStart start = new netStart();
            return start.work();
        }

        public netStart()
        {
        }
    }
}
