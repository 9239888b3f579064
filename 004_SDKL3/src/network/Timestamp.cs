/*
 * Requests the server's current timestamp through the request flow inherited from netBase and
 * returns it as a string. GetTimestamp logs any failure and rethrows it wrapped with the original
 * as inner exception, so a caller gets either a value or an exception.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;

namespace SDK_L3.network
{
    class Timestamp : netBase
    {

        protected override void CheckResvData(JObject jsonResv)
        {
            // A reply without result.timestamp is rejected here; a reply with no result object at
            // all fails too, with a NullReferenceException from the inner lookup.
            if (jsonResv["result"]["timestamp"] == null)
            {
                throw new Exception("timestamp is null");
            }
        }
        protected override string Description()
        {
            return "Timestamp";
        }

      
        protected override string Url()
        {
            return "/api/ip/get-current-timestamp";
        }

        protected override string ReqData()
        {
            return "token=YOUR_API_TOKEN";
        }

        public static string GetTimestamp()
        {
            Timestamp timestamp = new Timestamp();
            try
            {
                JObject rt = timestamp.work();
                return rt["result"]["timestamp"].ToString();
               
            }
            catch (Exception ex)
            {

                SDK_L3.Log.SDK_Log.AppendApplicationLog(0, string.Format("获取服务器时间戳失败!!!, {0}",ex.ToString()));
                throw new Exception("GetTimestamp Error", ex);
            }
        }
    }
}
