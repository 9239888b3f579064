/*
 * Sends an encrypted form post to the web server and returns the decrypted JSON reply, making at
 * most two attempts. Both methods share one body. They log the plain parameters, encrypt them with
 * MyString.Encrypt and post them as the single field info. They then decrypt the reply with
 * MyString.Decrypt and parse it with JObject.Parse. The only difference is the base address used
 * to complete a relative Url, mDefine.WebBaseUrl or mDefine.WebBaseUrl_lormedor; the caller
 * supplies the WebClient, whose ContentType header is set on each attempt.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net;
using NaTools.Tools;
using SDK_L3.Log;
using System;
using System.Linq;
using SDK_L3;

namespace SDK_L3.PostToServer
{
    class SDK_PostToServer
    {
        public static JObject PostInfoToServer(WebClient WC, string Url, string PostString)
        {
            SDK_Log.AppendApplicationLog(0, "请求参数:" + PostString);

            // Two attempts: an exception in the first, from the network, decryption or parsing, is
            // logged and retried; a second failure leaves the loop and the generic exception below
            // is thrown without the inner error.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    SDK_Log.AppendApplicationLog(0, "try to post " + (Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "" : mDefine.WebBaseUrl) + Url);

                    string strUrl = "";
                    //加密
                    strUrl = "info=" + MyString.Encrypt(PostString);
                    JObject retJT;

                    WC.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    strUrl = WC.UploadString((Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "" : mDefine.WebBaseUrl) + Url, strUrl);
                    strUrl = MyString.Decrypt(strUrl);
                    // 转化为JasonObject
                    try
                    {
                        retJT = JObject.Parse(strUrl);
                    }
                    catch
                    {
                        // The parse error is replaced by a message saying the reply was not JSON;
                        // the outer catch then treats it like a network failure and retries.
                        throw new Exception("get error data from web, not json format");
                    }
                    SDK_Log.AppendApplicationLog(0, "get from web: " + JsonConvert.SerializeObject(retJT));
                    return retJT;
                }
                catch
                {
                    if (i == 0)
                    {
                        SDK_Log.AppendApplicationLog(0, "POST WEB 失败，重试一次");
                    }
                }
            }
            throw new Exception("POST WEB 失败");
        }

        /// <summary>
        /// Same as PostInfoToServer, except that relative paths are resolved against
        /// WebBaseUrl_lormedor.
        /// </summary>
        public static JObject PostInfoToServer_LormeDor(WebClient WC, string Url, string PostString)
        {
            SDK_Log.AppendApplicationLog(0, "请求参数:" + PostString);

            for (int i = 0; i < 2; i++)
            {
                try
                {
                    SDK_Log.AppendApplicationLog(0, "try to post " + (Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "" : mDefine.WebBaseUrl_lormedor) + Url);

                    string strUrl = "";
                    //加密
                    strUrl = "info=" + MyString.Encrypt(PostString);
                    JObject retJT;

                    WC.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    strUrl = WC.UploadString((Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "" : mDefine.WebBaseUrl_lormedor) + Url, strUrl);
                    strUrl = MyString.Decrypt(strUrl);
                    // 转化为JasonObject
                    try
                    {
                        retJT = JObject.Parse(strUrl);
                    }
                    catch
                    {
                        throw new Exception("get error data from web, not json format");
                    }
                    SDK_Log.AppendApplicationLog(0, "get from web: " + JsonConvert.SerializeObject(retJT));
                    return retJT;
                }
                catch
                {
                    if (i == 0)
                    {
                        SDK_Log.AppendApplicationLog(0, "POST WEB 失败，重试一次");
                    }
                }
            }
            throw new Exception("POST WEB 失败");
        }
    }
}
