/*
 * Posts a text body over HTTP and parses the reply as a JSON object, returning null and logging
 * the exception on any failure.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Cache;
using System.Runtime.CompilerServices;
using System.Text;

namespace VelmeVo.Update
{
    public class UpdateWebService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JObject TryRequest(string Url, string strReq)
        {
            JObject jobj = null;
            try
            {
                // Builds a fresh WebClient per call with no proxy and no caching, and sends the
                // body as given under a form-urlencoded content type.
                WebClient wc = new WebClient();
                wc.Encoding = Encoding.UTF8;
                wc.Proxy = null;
                wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string result = wc.UploadString(Url, strReq);
                // A reply that is not a JSON object makes Parse throw, so the caller receives
                // null.
                jobj = JObject.Parse(result);
            }
            catch (Exception ex)
            {
                UpdateLog.Add(string.Format("Post webexcpetion{0}", ex.ToString()));
            }

            return jobj;
        }
    }
}
