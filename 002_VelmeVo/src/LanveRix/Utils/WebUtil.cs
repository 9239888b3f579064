/*
 * Carries the client's HTTP traffic to its backend and runs two long-lived background loops that
 * share static state in Url, UserInfo and Speedup. Post and PostForWaiWan encrypt the payload into
 * a single form field named data, send it with WebClient, then decrypt the reply and parse it as
 * JSON; they retry and throw once every attempt has failed. GetString, GetBytes and UploadString
 * are single-shot helpers that do no encryption. ClientWebHeartbeat polls every 500 ms, sends
 * keep-alives while a user is logged in, forces a logout with a JSON error in UserInfo.ErrorInfo
 * when told to, and posts traffic through UploadFlowInfo. NetworkStatusTestWorker pings once a
 * second and reduces the samples with CalcLostDelayMdev for display and upload.
 */
using static SolteTia.BribetroFD;
using LanveRix.API;
using LanveRix.Constants;
using LanveRix.Models;
using NaTools.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace LanveRix.Utils
{
    /// <summary>
    /// Static holder, so the heartbeat interval, the offline flag and every loop's view of Url and
    /// UserInfo are process-wide and shared across threads.
    /// </summary>
    internal static class WebUtil
    {
        /// <summary>
        /// Seconds between keep-alive posts in ClientWebHeartbeat. The loop rereads it on every 500
        /// ms tick, so a change takes effect on the next comparison.
        /// </summary>
        public static int ClientWebHeartbeatInterval = 300;
        /// <summary>
        /// Set to true on every path where the heartbeat ends a session. Nothing in this class sets
        /// it back to false.
        /// </summary>
        internal static bool NeedOffline {
            get;
            set;
        }
        /// <summary>
        /// Same encrypted request and reply handling as Post, but the url is used exactly as given
        /// and there are two attempts by default. Network, decryption and parse failures are all
        /// logged and retried at once, with no delay between attempts.
        /// </summary>
        public static JObject PostForWaiWan(string url, string data, int retryTimes = 2)
        {
            using (WebClient proxy = new WebClient())
            {
                proxy.Encoding = Encoding.UTF8;
                // A null proxy makes the request go direct instead of through the system proxy
                // settings.
                proxy.Proxy = null;
                // Disables caching so that every attempt actually reaches the server.
                proxy.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                proxy.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                for (int retry = 1; retry <= retryTimes; retry++)
                {
                    try
                    {
                        // The plaintext is encrypted again on each attempt and sent as the value
                        // of the data field.
                        string PostString = "data=" + MyString.Encrypt(data);
                        string PostUrl = "" + url;
                        Logger.LogInfo(0, $"准备上传数据: {PostUrl}, 数据内容: {data}");
                        // PostString is reused here to hold the server's reply, which is decrypted
                        // before it is parsed.
                        PostString = proxy.UploadString(PostUrl, PostString);
                        PostString = MyString.Decrypt(PostString);
                        Logger.LogInfo(0, $"上传成功: {PostUrl}, 返回数据: {PostString}");
                        JObject jObject = null;
                        try
                        {
                            jObject = JObject.Parse(PostString);
                        }
                        catch
                        {
                            // Turns a parse failure into an ordinary exception so the outer catch
                            // logs it and moves on to the next attempt.
                            throw new Exception("服务返回的数据无法解析为JSON格式");
                        }
                        return jObject;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(1007, $"尝试第{retry}次上传数据时发生错误", ex);
                    }
                }
                // Reached only after every attempt failed. With retryTimes of 0 or less, no
                // request is made and this throws straight away.
                throw new Exception("无法连接服务器");
            }
        }
        /// <summary>
        /// Posts encrypted form data to a backend path and returns the decrypted JSON reply, or
        /// throws after the last failed attempt. Relative paths are prefixed with a base URL, which
        /// changes on the final attempt.
        /// </summary>
        public static JObject Post(string url, string data, int retryTimes = 3)
        {
            using (WebClient proxy = new WebClient())
            {
                proxy.Encoding = Encoding.UTF8;
                proxy.Proxy = null;
                proxy.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                proxy.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                for (int retry = 1; retry <= retryTimes; retry++)
                {
                    try
                    {
                        // Logs both the plaintext and the encrypted form before each attempt.
                        Logger.Log(data);
                        string PostString = "data=" + MyString.Encrypt(data);
                        Logger.Log(PostString);
                        string PostUrl = ((url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) ? string.Empty : (retry == retryTimes ? Url.BaseUrl_IP : Url.BaseUrl)) + url;
                        Logger.LogInfo(0, $"准备上传数据: {PostUrl}, 数据内容: {data}");
                        PostString = proxy.UploadString(PostUrl, PostString);
                        PostString = MyString.Decrypt(PostString);
                        Logger.LogInfo(0, $"上传成功: {PostUrl}, 返回数据: {PostString}");
                        JObject jObject = null;
                        try
                        {
                            jObject = JObject.Parse(PostString);
                        }
                        catch
                        {
                            throw new Exception("服务返回的数据无法解析为JSON格式");
                        }
                        return jObject;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(1007, $"尝试第{retry}次上传数据时发生错误", ex);
                    }
                }
                throw new Exception("无法连接服务器");
            }
        }
        /// <summary>
        /// Reports the current game and channel. It returns 1 whenever Post produced parseable
        /// JSON, even if the reply carries an error code, and returns 0 only when Post threw after
        /// all three attempts.
        /// </summary>
        public static int Send_YY_Info_Now(int gameId, string yyId)
        {
            try
            {
                // Each value is URL-encoded inside the plaintext, which Post then encrypts as a
                // whole.
                string PostString = "userId=" + HttpUtility.UrlEncode(UserInfo.UserId.ToString()) + "&gameId=" + HttpUtility.UrlEncode(gameId.ToString()) + "&Channel=" + HttpUtility.UrlEncode(yyId);
                Post("/online/yy/logic", PostString, 3).ToString();
                return 1;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Blocking loop for a dedicated thread. It returns when the config fetch fails or when a
        /// session is ended, and any other uncaught exception is swallowed by the outer catch,
        /// which silently stops the heartbeat.
        /// </summary>
        public static void ClientWebHeartbeat()
        {
            string PostString = string.Empty;
            JObject jObject = null;
            // Defaults, kept when the config reply's Code is not 0. The first is the number of
            // seconds between traffic uploads; the second is passed to UploadFlowInfo as the cap
            // on entries per upload.
            int Register_RetrySeconds = 300;
            int Register_RetryTimes = 20;
            try
            {
                string StringServerInfoGet = Url.BaseUrl + "/webclient/config";
                // The config is fetched unencrypted. Any failure here, including a Code of 0
                // without SendInterval or SendShortInterval, returns before the loop starts, so no
                // heartbeat runs at all.
                string StringServerInfo = GetString(StringServerInfoGet, WebClientType.LanveRixClient);
                jObject = JObject.Parse(StringServerInfo);
                if (jObject["Code"] != null && jObject["Code"].Value<int>() == 0)
                {
                    Register_RetrySeconds = jObject["SendInterval"].Value<int>();
                    Register_RetryTimes = jObject["SendShortInterval"].Value<int>();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(1019, "获取正式服务器连接参数失败.", ex);
                return;
            }
            try
            {
                // FirstQuicklyHeartbeatTime marks the last keep-alive, dateTime the last moment
                // the session counted as active, and LastSendTrafficUploadTime the last traffic
                // upload.
                DateTime FirstQuicklyHeartbeatTime = DateTime.Now;
                DateTime dateTime = DateTime.Now;
                DateTime LastSendTrafficUploadTime = DateTime.Now;
                while (true)
                {
                    // While nobody is logged in, the activity time keeps moving forward, so idle
                    // time only builds up from the moment of login.
                    if (UserInfo.UserId == 0)
                    {
                        dateTime = DateTime.Now;
                    }
                    DateTime now2;
                    if (UserInfo.UserId != 0)
                    {
                        now2 = DateTime.Now;
                        TimeSpan timeSpan = now2.Subtract(FirstQuicklyHeartbeatTime);
                        // The first keep-alive waits a full interval from the loop's start, not
                        // from login. With the default 300, a login at 10 s is first reported once
                        // more than 300 s have passed since the loop began.
                        if (timeSpan.TotalSeconds > (double)ClientWebHeartbeatInterval)
                        {
                            FirstQuicklyHeartbeatTime = DateTime.Now;
                            // The YY state is read before the keep-alive. A value of 3 sends the
                            // channel report, and a value of 2 ends the session after the
                            // keep-alive below.
                            int YYInt = YYUtil.IsYYOn_INT();
                            if (YYInt == 3)
                            {
                                Send_YY_Info_Now(UserInfo.CurrentGameId, YYUtil.YYChannel);
                            }
                            int rnd = MyString.MyRnd.Next(1, int.MaxValue);
                            // A negative UserId does not post anything. It marks the client
                            // offline, stores a restart error and ends the heartbeat.
                            if (UserInfo.UserId > 0)
                            {
                                // DownloadVersion is 0 for Chinese and 1 for any other language.
                                PostString = "userId=" + UserInfo.UserId + "&Mac=" + HttpUtility.UrlEncode(UserInfo.Mac) + "&BoxVersion=" + HttpUtility.UrlEncode(UserInfo.Version) + "&rnd=" + rnd + "&DownloadVersion=" + ((UserInfo.Language == Language.Chinese) ? ("0") : "1");
                            }
                            else
                            {
                                NeedOffline = true;
                                JObject jObject2 = new JObject();
                                jObject2["Code"] = 10080;
                                jObject2["Message"] = "正在重启盒子...";
                                jObject2["ErrorParams"] = "10080";
                                jObject2["Data"] = null;
                                UserInfo.ErrorInfo = jObject2.ToString();
                                return;
                            }
                            now2 = DateTime.Now;
                            TimeSpan timeSpan2 = now2.Subtract(dateTime);
                            bool TimeSpan_DateTime_Now_DateTime_10Hours = timeSpan2.TotalHours > 1.0;
                            if (TimeSpan_DateTime_Now_DateTime_10Hours)
                            {
                                Logger.LogInfo(0, "即将下线.超过10小时未发送有效加速信息");
                            }
                            try
                            {
                                // A failed keep-alive becomes an empty object, so none of the Code
                                // checks below match and the loop carries on.
                                jObject = Post("/online/keep.ashx", PostString, 3);
                            }
                            catch
                            {
                                jObject = new JObject();
                            }
                            // Checked after the keep-alive was sent, so the server has already
                            // seen this tick before the forced logout.
                            if (YYInt == 2)
                            {
                                Logger.LogInfo(0, "下线.重复登录问题.");
                                // The old id is captured before UserId is cleared.
                                // ReportStopSpeedUpAndApplicationExitToWeb treats values above 2
                                // as a user id, so an id of 12345 is posted as userId 12345 with
                                // reportType 3.
                                int ResultCode = (int)UserInfo.UserId;
                                UserInfo.UserId = 0;
                                // The report runs on the thread pool so its three possible network
                                // attempts don't delay the logout.
                                Task.Factory.StartNew(delegate
                                {
                                    ReportStopSpeedUpAndApplicationExitToWeb(ResultCode);
                                });
                                App.Logout();
                                NeedOffline = true;
                                string str;
                                // The plain message is used when the channel is "0". Otherwise
                                // "#1" and the channel are appended.
                                if (string.Compare(YYUtil.YYChannel, "0") == 0)
                                {
                                    str = "账号已经在其他客户端登录，请重新登录这里的账号。";
                                }
                                else
                                {
                                    str = "账号已经在其他客户端登录，请重新登录这里的账号。#1" + YYUtil.YYChannel;
                                }
                                // Every exit path stores the same shape: Code 10080, the restart
                                // message, the reason in ErrorParams and a null Data.
                                JObject jObject3 = new JObject();
                                jObject3["Code"] = 10080;
                                jObject3["Message"] = "正在重启盒子...";
                                jObject3["ErrorParams"] = str;
                                jObject3["Data"] = null;
                                UserInfo.ErrorInfo = jObject3.ToString();
                                return;
                            }
                            // Session expired because no matching keep-alive reply refreshed the
                            // activity time within the hour.
                            if (TimeSpan_DateTime_Now_DateTime_10Hours)
                            {
                                Logger.LogInfo(0, "下线.");
                                int ResultCode = (int)UserInfo.UserId;
                                UserInfo.UserId = 0;
                                Task.Factory.StartNew(delegate
                                {
                                    ReportStopSpeedUpAndApplicationExitToWeb(ResultCode);
                                });
                                App.Logout();
                                NeedOffline = true;
                                string str = "账号在网页上退出，请重新登录";
                                JObject jObject4 = new JObject();
                                jObject4["Code"] = 10080;
                                jObject4["Message"] = "正在重启盒子...";
                                jObject4["ErrorParams"] = str;
                                jObject4["Data"] = null;
                                UserInfo.ErrorInfo = jObject4.ToString();
                                return;
                            }
                            // A server rejection needs a nonzero Code together with ErrorParams.
                            // The empty object from a failed post has no Code, so it never
                            // matches.
                            if (jObject["Code"] != null && jObject["Code"].Value<int>() != 0 && jObject["ErrorParams"] != null)
                            {
                                Logger.LogInfo(0, "下线.");
                                int ResultCode = (int)UserInfo.UserId;
                                UserInfo.UserId = 0;
                                Task.Factory.StartNew(delegate
                                {
                                    ReportStopSpeedUpAndApplicationExitToWeb(ResultCode);
                                });
                                App.Logout();
                                NeedOffline = true;
                                string message;
                                if (jObject["ErrorParams"] != null)
                                {
                                    message = jObject["ErrorParams"].ToString();
                                }
                                else
                                {
                                    message = "加速已停止";
                                }
                                JObject jObject5 = new JObject();
                                jObject5["Code"] = 10080;
                                jObject5["Message"] = "正在重启盒子...";
                                jObject5["ErrorParams"] = message;
                                jObject5["Data"] = ((jObject["Info"]["ErrorInfo"] != null) ? jObject["Info"]["ErrorInfo"].ToString() : null);
                                jObject5["Data"] = null;
                                UserInfo.ErrorInfo = jObject5.ToString();
                                return;
                            }
                            // On success, the activity time is refreshed only if Info.RunMinute
                            // equals the nonce plus one, for example 42 when rnd was 41. A reply
                            // without Info throws here, and the outer catch then ends the loop.
                            if (jObject["Code"] != null && jObject["Code"].Value<int>() == 0)
                            {
                                rnd++;
                                if (jObject["Info"]["RunMinute"].Value<int>() == rnd)
                                {
                                    dateTime = DateTime.Now;
                                }
                            }
                        }
                    }
                    // Runs on every tick whether or not a user is logged in; UploadFlowInfo
                    // decides whether anything is sent. The timestamp moves before the call, so a
                    // failed upload waits a full interval before the next try.
                    now2 = DateTime.Now;
                    if (now2.Subtract(LastSendTrafficUploadTime).TotalSeconds > (double)Register_RetrySeconds)
                    {
                        LastSendTrafficUploadTime = DateTime.Now;
                        try
                        {
                            UploadFlowInfo(Register_RetryTimes);
                        }
                        catch
                        {
                        }
                    }
                    // The 500 ms sleep sets how precise every timer in this loop can be.
                    Thread.Sleep(500);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds a traffic report from Speedup's connection list, sorted by total bytes with the
        /// largest first. It posts the report to the log server only when at least one entry
        /// qualifies, a user is logged in and speed-up is active. Errors are logged and rethrown
        /// wrapped.
        /// </summary>
        private static void UploadFlowInfo(int TrafficUpload_Count)
        {
            JObject jObject = new JObject();
            jObject["GameId"] = UserInfo.CurrentGameId.ToString();
            jObject["UserId"] = (JToken)UserInfo.UserId;
            jObject["FlowId"] = (JToken)Speedup.GameSpeedUpFlowId.ToString();
            JArray jArray = new JArray();
            // A null result is treated as an empty list, which leads to no post.
            List<TrafficInfo> TrafficInfoList = Speedup.GetTrafficInfo(10) ?? new List<TrafficInfo>();
            try
            {
                int i;
                for (i = 0; i < TrafficInfoList.Count; i++)
                {
                    // Fills in the total on the source TrafficInfo objects themselves before they
                    // are copied.
                    TrafficInfoList[i].TotalTrafficAmount = TrafficInfoList[i].UploadTrafficAmount + TrafficInfoList[i].DownloadTrafficAmount;
                }
                // Copies each entry into a new TrafficUpload stamped with the current time, then
                // sorts by total in descending order so that the cap below keeps the heaviest
                // connections.
                List<TrafficUpload> list = TrafficInfoList.Select(x => new TrafficUpload
                                                       {
                                                           Domain = x.Domain,
                                                           DownloadTrafficAmount = x.DownloadTrafficAmount,
                                                           FlowGroupId = x.FlowGroupId,
                                                           LocalIp = x.LocalIp,
                                                           TotalTrafficAmount = x.TotalTrafficAmount,
                                                           UploadTrafficAmount = x.UploadTrafficAmount,
                                                           LocalPort = x.LocalPort,
                                                           Protocol = x.Protocol,
                                                           MatchingRule = x.MatchingRule,
                                                           ProcessName = x.ProcessName,
                                                           RemoteIp = x.RemoteIp,
                                                           RemoteIpString = x.RemoteIpString,
                                                           ProtocolString = x.ProtocolString,
                                                           RemotePort = x.RemotePort,
                                                           RemotePortString = x.RemotePortString,
                                                           LastUploadTime = DateTime.Now
                                                       }).OrderByDescending(target => target.TotalTrafficAmount).ToList();
                for (i = 0; i < list.Count; i++)
                {
                    TrafficUpload trafficUpload = list[i];
                    TimeSpan timeSpan = DateTime.Now.Subtract(trafficUpload.LastUploadTime);
                    trafficUpload.LastUploadTime = DateTime.Now;
                    // Connections with no traffic are left out. Because zero totals sort last, the
                    // index cap effectively counts only non-zero entries: with a cap of 20 and 22
                    // active connections out of 25, the first 20 are sent.
                    if (trafficUpload.TotalTrafficAmount != 0)
                    {
                        JObject jObject2 = new JObject();
                        jObject2["Domain"] = (JToken)trafficUpload.Domain;
                        // Rates and byte counts are sent as strings.
                        jObject2["DownloadPerSecond"] = (JToken)((double)trafficUpload.DownloadTrafficAmount * 1.0 / timeSpan.TotalSeconds).ToString();
                        jObject2["Download"] = (JToken)trafficUpload.DownloadTrafficAmount.ToString();
                        trafficUpload.DownloadTrafficAmount = 0L;
                        jObject2["RemoteIp"] = (JToken)trafficUpload.RemoteIpString;
                        jObject2["LocalProcessName"] = (JToken)trafficUpload.ProcessName;
                        jObject2["RemotePort"] = (JToken)trafficUpload.RemotePortString;
                        jObject2["ProcessName"] = (JToken)trafficUpload.ProcessName;
                        jObject2["Protocol"] = (JToken)trafficUpload.ProtocolString;
                        jObject2["UploadPerSecond"] = (JToken)((double)trafficUpload.UploadTrafficAmount * 1.0 / timeSpan.TotalSeconds).ToString();
                        jObject2["Upload"] = (JToken)trafficUpload.UploadTrafficAmount.ToString();
                        trafficUpload.UploadTrafficAmount = 0L;
                        jObject2["FlowId"] = (JToken)Speedup.GameSpeedUpFlowId.ToString();
                        jObject2["FlowGroupId"] = (JToken)trafficUpload.FlowGroupId.ToString();
                        // Entries at or beyond TrafficUpload_Count are built but never added to
                        // the array.
                        if (i < TrafficUpload_Count)
                        {
                            jArray.Add(jObject2);
                        }
                    }
                }
                // Posts only when there is something to send, a user is logged in and speed-up is
                // running.
                if (jArray.Count > 0 && UserInfo.UserId > 0 && Speedup.IsSpeedingup)
                {
                    jObject["TrafficList"] = (JToken)jArray;
                    Post("http://" + Url.LogServerDomain + "/APIV2/Flow/sendTraffic", JsonConvert.SerializeObject(jObject), 3);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(10023, "提交加速数据出错", ex);
                // Rethrown with the original as the inner exception. The heartbeat caller swallows
                // it.
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// A reportType of 0 to 2 is sent with the current UserId. A larger value is taken as a
        /// user id and sent with reportType 3, which lets callers report a user who has already
        /// been cleared. When the resulting id is 0, nothing is sent, and post failures are
        /// ignored.
        /// </summary>
        public static void ReportStopSpeedUpAndApplicationExitToWeb(int reportType)
        {
            int UserId = (int)UserInfo.UserId;
            if (reportType > 2)
            {
                UserId = reportType;
                reportType = 3;
            }
            if (UserId == 0)
            {
                return;
            }
            string PostString = "userId=" + HttpUtility.UrlEncode(UserId.ToString()) + "&flowId=" + Speedup.GameSpeedUpFlowId + "&Mac=" + HttpUtility.UrlEncode(UserInfo.Mac) + "&reportType=" + HttpUtility.UrlEncode(reportType.ToString());
            try
            {
                Post("/online/exitForPing", PostString, 3);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Downloads a URL as text. It returns an empty string for a blank url, and unlike GetBytes
        /// and UploadString it logs and rethrows on failure, so callers must catch.
        /// </summary>
        public static string GetString(string url, WebClientType webClientType)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return string.Empty;
                }
                // WebClientType.WebClient selects the plain client; every other value selects
                // LanveRixClient.
                using (WebClient proxy = (webClientType == WebClientType.WebClient) ? ((WebClient)new System.Net.WebClient()) : ((WebClient)new MyWebClient()))
                {
                    // The response body is decoded as UTF-8.
                    proxy.Encoding = Encoding.UTF8;
                    proxy.Proxy = null;
                    proxy.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    Logger.LogInfo(0, $"开始下载数据: {url}");
                    string text = proxy.DownloadString(url);
                    Logger.LogInfo(0, $"下载完成: {url}, 返回数据: {text}");
                    return text;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(1008, $"获取远程数据失败: ({url})", ex);
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Downloads raw bytes. It returns null both for a blank url and on any failure, so callers
        /// can't tell the two apart.
        /// </summary>
        public static byte[] GetBytes(string url, WebClientType webClientType)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return null;
                }
                using (WebClient proxy = (webClientType == WebClientType.WebClient) ? ((WebClient)new System.Net.WebClient()) : ((WebClient)new MyWebClient()))
                {
                    // Encoding does not change the bytes that DownloadData returns.
                    proxy.Encoding = Encoding.UTF8;
                    proxy.Proxy = null;
                    proxy.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    Logger.LogInfo(0, $"开始下载数据: {url}");
                    byte[] bytes = proxy.DownloadData(url);
                    Logger.LogInfo(0, $"下载完成: {url}, 返回数据字节数: {bytes.Length}");
                    return bytes;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(1008, $"获取远程数据失败: ({url})", ex);
                return null;
            }
        }
        /// <summary>
        /// Posts data as given, with no encryption or encoding, so callers must prepare it. It
        /// returns an empty string for a blank url or on failure, which looks the same as an empty
        /// reply body.
        /// </summary>
        public static string UploadString(string url, WebClientType webClientType, string data)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return string.Empty;
                }
                using (WebClient proxy = (webClientType == WebClientType.WebClient) ? ((WebClient)new System.Net.WebClient()) : ((WebClient)new MyWebClient()))
                {
                    proxy.Encoding = Encoding.UTF8;
                    proxy.Proxy = null;
                    proxy.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    proxy.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    Logger.LogInfo(0, $"上传数据: {url}, 内容: {data}");
                    string text = proxy.UploadString(url, data);
                    Logger.LogInfo(0, $"上传成功: {url}, 返回数据: {text}");
                    return text;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(1009, $"上传数据失败: ({url})", ex);
                return string.Empty;
            }
        }
        /// <summary>
        /// Takes Current_Server as the base URL only on the first call; once b_SetUrl is true,
        /// later calls do nothing. It then looks up the client's public IP from the Url.MyIp page.
        /// </summary>
        public static void SelectBestWebBaseUrl(string Current_Server)
        {
            Logger.Log("开始选择最佳url.");
            string UrlGetString = string.Empty;
            if (Url.b_SetUrl)
            {
                return;
            }
            Url.BaseUrl = Current_Server;
            Logger.Log(Url.BaseUrl);
            // The flag is set before the IP lookup, so a lookup failure still leaves the base URL
            // fixed.
            Url.b_SetUrl = true;
            try
            {
                UrlGetString = GetString(Url.MyIp, WebClientType.LanveRixClient);
                int IpI = UrlGetString.IndexOf("iplocation", StringComparison.OrdinalIgnoreCase);
                if (IpI != -1)
                {
                    int IpJ = UrlGetString.IndexOf("')", IpI, StringComparison.OrdinalIgnoreCase);
                    if (IpJ != -1)
                    {
                        IPAddress ipAddress = IPAddress.Parse(UrlGetString.Substring(IpI + 12, IpJ - IpI - 12));
                        UserInfo.Ip = ipAddress.ToString();
                    }
                }
            }
            catch
            {
                // Network failures from GetString and bad addresses from IPAddress.Parse both end
                // up here and set Ip to 0.0.0.0.
                Logger.Log("取IpAddress及Mac失败");
                UserInfo.Ip = "0.0.0.0";
            }
        }
        /// <summary>
        /// Reads test settings from an encrypted config reply and returns if that fails. It then
        /// loops forever, taking one round of ping samples per second while speed-up is active,
        /// showing the stats of the flagged flow group and uploading every group's stats at the
        /// configured interval.
        /// </summary>
        public static void NetworkStatusTestWorker()
        {
            string StringServerInfo = string.Empty;
            JObject jObject = null;
            // Used both as the upload interval in seconds and as the maximum number of samples
            // kept in each list. With 60, each list holds about the last minute of one-per-second
            // samples.
            int NetworkStatusTestSleepSecond = 60;
            double PingTimeoutRate = 0.3;
            double MdevWarning = 10.0;
            double LostWarning = 2.0;
            try
            {
                StringServerInfo = GetString(Url.BaseUrl + "/Speedup/NetworkStatusTest", WebClientType.LanveRixClient);
                StringServerInfo = MyString.Decrypt(StringServerInfo);
                jObject = JObject.Parse(StringServerInfo);
                NetworkStatusTestSleepSecond = jObject["Info"]["PingLocalUploadIntervalSecond"].Value<int>();
                PingTimeoutRate = jObject["Info"]["PingTimeoutRate"].Value<double>();
                MdevWarning = jObject["Info"]["MdevWarning"].Value<double>();
                LostWarning = jObject["Info"]["LostWarning"].Value<double>();
            }
            catch (Exception ex)
            {
                Logger.LogError(1021, "获取指定服务器连接参数失败.", ex);
                return;
            }
            try
            {
                // Floors for the values the server supplies: any lower value is raised to these
                // minimums.
                if (NetworkStatusTestSleepSecond < 30)
                {
                    NetworkStatusTestSleepSecond = 30;
                }
                if (PingTimeoutRate < 0.01)
                {
                    PingTimeoutRate = 0.01;
                }
                if (MdevWarning < 3.0)
                {
                    MdevWarning = 3.0;
                }
                if (LostWarning < 1.0)
                {
                    LostWarning = 1.0;
                }
                List<double> NetworkStatusTestPingResult_Local = new List<double>();
                DateTime NetworkStatusTest_LastUploadTime = DateTime.Now;
                // A failed ping is recorded as this value, and CalcLostDelayMdev counts anything
                // not below it as lost.
                int PingTimeoutMS = 1000;
                while (true)
                {
                    Thread.Sleep(1000);
                    // Sampling pauses while speed-up is off, but the sample lists keep their
                    // contents across pauses.
                    if (Speedup.IsSpeedingup)
                    {
                        try
                        {
                            double Lost_Local = 0.0;
                            double Delay_Local = 0.0;
                            double Mdev_Local = 0.0;
                            string NetworkStatusTestIp = string.Empty;
                            byte[] bytes = Encoding.UTF8.GetBytes("BribeTroSpeedUp");
                            FlowGroup flowGroup = null;
                            Ping ping = new Ping();
                            PingReply pingResult = null;
                            try
                            {
                                // A TTL of 1 makes the first router on the way to the entrance
                                // answer, so the reply's Address is the local hop, which then
                                // becomes the local ping target. Any exception here, including
                                // when there are no entrances, clears the target and skips the
                                // local sample for this tick.
                                PingOptions pingOptions = new PingOptions(1, true);
                                pingResult = ping.Send(Speedup.GetEntrances()[0].ServerIp, 200, bytes, pingOptions);
                                if (pingResult.Address != null)
                                {
                                    NetworkStatusTestIp = pingResult.Address.ToString();
                                }
                            }
                            catch
                            {
                                NetworkStatusTestIp = string.Empty;
                            }
                            // Appends the local sample and drops the oldest one once the list is
                            // longer than the window.
                            if (!string.IsNullOrWhiteSpace(NetworkStatusTestIp))
                            {
                                pingResult = ping.Send(NetworkStatusTestIp, PingTimeoutMS, bytes);
                                NetworkStatusTestPingResult_Local.Add((pingResult.Status == IPStatus.Success) ? ((double)pingResult.RoundtripTime) : ((double)PingTimeoutMS));
                                if (NetworkStatusTestPingResult_Local.Count > NetworkStatusTestSleepSecond)
                                {
                                    NetworkStatusTestPingResult_Local.RemoveAt(0);
                                }
                            }
                            List<FlowGroup> flowGroups = Speedup.GetFlowGroups();
                            for (int i = 0; i < flowGroups.Count; i++)
                            {
                                flowGroup = flowGroups[i];
                                // The entrance and exit addresses are refreshed from Speedup on
                                // each tick. Groups missing either one are not sampled.
                                flowGroup.Entrance.ip = Speedup.GetEntranceIp(flowGroup.FlowGroupId);
                                flowGroup.ExitIp = Speedup.GetExitIp(flowGroup.FlowGroupId);
                                if (!(string.IsNullOrWhiteSpace(flowGroup.ExitIp) || string.IsNullOrWhiteSpace(flowGroup.Entrance.ip)))
                                {
                                    DateTime now2 = DateTime.Now;
                                    TimeSpan timeSpan = now2.Subtract(flowGroup.Entrance.LastPingTime);
                                    // The entrance is pinged only once more than PingTimeoutMS has
                                    // passed since its LastPingTime.
                                    if (timeSpan.TotalMilliseconds > (double)PingTimeoutMS)
                                    {
                                        pingResult = ping.Send(flowGroup.Entrance.ip, PingTimeoutMS, bytes);
                                        flowGroup.Entrance.NetworkStatusTestPingResult.Add((pingResult.Status == IPStatus.Success) ? ((double)pingResult.RoundtripTime) : ((double)PingTimeoutMS));
                                        if (flowGroup.Entrance.NetworkStatusTestPingResult.Count > NetworkStatusTestSleepSecond)
                                        {
                                            flowGroup.Entrance.NetworkStatusTestPingResult.RemoveAt(0);
                                        }
                                    }
                                    // Each sampled group's test address is pinged on every tick,
                                    // using the same window trimming.
                                    pingResult = ping.Send(flowGroup.PingTestIpString, PingTimeoutMS, bytes);
                                    flowGroup.NetworkStatusTestPingResult.Add((pingResult.Status == IPStatus.Success) ? ((double)pingResult.RoundtripTime) : ((double)PingTimeoutMS));
                                    if (flowGroup.NetworkStatusTestPingResult.Count > NetworkStatusTestSleepSecond)
                                    {
                                        flowGroup.NetworkStatusTestPingResult.RemoveAt(0);
                                    }
                                }
                            }
                            // The local stats are recomputed on every tick. If the local list is
                            // empty, they stay at 0.
                            CalcLostDelayMdev(NetworkStatusTestPingResult_Local, PingTimeoutMS, ref Lost_Local, ref Delay_Local, ref Mdev_Local);
                            // The first group flagged DisplayPingResult drives the display, and
                            // only after both of its lists hold more than 10 samples.
                            FlowGroup FlowGroup_Main = flowGroups.Find((FlowGroup target) => target.DisplayPingResult);
                            if (FlowGroup_Main != null && FlowGroup_Main.Entrance.NetworkStatusTestPingResult.Count > 10 && FlowGroup_Main.NetworkStatusTestPingResult.Count > 10)
                            {
                                double Lost_Entrance = 0.0;
                                double Delay_BaseEntrance = 0.0;
                                double Mdev_Entrance = 0.0;
                                CalcLostDelayMdev(FlowGroup_Main.Entrance.NetworkStatusTestPingResult, PingTimeoutMS, ref Lost_Entrance, ref Delay_BaseEntrance, ref Mdev_Entrance);
                                double Lost_Main = 0.0;
                                double Delay_Main = 0.0;
                                double Mdev_Main = 0.0;
                                CalcLostDelayMdev(FlowGroup_Main.NetworkStatusTestPingResult, PingTimeoutMS, ref Lost_Main, ref Delay_Main, ref Mdev_Main);
                                App.SetNetWorkInfo(Delay_BaseEntrance, Lost_Entrance, Delay_Main, Lost_Main, Delay_Local, Lost_Local, Mdev_Local);
                            }
                            // The upload includes only groups with a test address and at least 10
                            // samples in both lists, a looser rule than the display's
                            // more-than-10.
                            if (DateTime.Now.Subtract(NetworkStatusTest_LastUploadTime).TotalSeconds > (double)NetworkStatusTestSleepSecond)
                            {
                                NetworkStatusTest_LastUploadTime = DateTime.Now;
                                JArray JArrayUpload_ABC = new JArray();
                                JObject jObject2 = null;
                                for (int i = 0; i < flowGroups.Count; i++)
                                {
                                    flowGroup = flowGroups[i];
                                    if (!(string.IsNullOrWhiteSpace(flowGroup.PingTestIpString) || flowGroup.Entrance.NetworkStatusTestPingResult.Count < 10 || flowGroup.NetworkStatusTestPingResult.Count < 10))
                                    {
                                        double Lost_Entrance = 0.0;
                                        double Delay_Entrance = 0.0;
                                        double Mdev_Entrance = 0.0;
                                        CalcLostDelayMdev(flowGroup.Entrance.NetworkStatusTestPingResult, PingTimeoutMS, ref Lost_Entrance, ref Delay_Entrance, ref Mdev_Entrance);
                                        double Lost_Remove = 0.0;
                                        double Delay_Remove = 0.0;
                                        double Mdev_Remove = 0.0;
                                        CalcLostDelayMdev(flowGroup.NetworkStatusTestPingResult, PingTimeoutMS, ref Lost_Remove, ref Delay_Remove, ref Mdev_Remove);
                                        jObject2 = new JObject();
                                        jObject2["EntranceIpString"] = flowGroup.Entrance.ip;
                                        jObject2["ExitIpString"] = flowGroup.ExitIp;
                                        jObject2["FlowGroupId"] = flowGroup.FlowGroupId;
                                        jObject2["FlowGroupLevel"] = (int)flowGroup.FlowGroupLevel;
                                        jObject2["FlowGroupOffset"] = flowGroup.FlowGroupOffset;
                                        jObject2["PingTestIp"] = flowGroup.PingTestIpString;
                                        jObject2["EntrancePingLostRate"] = (double)Lost_Entrance;
                                        jObject2["EntrancePingMsAvg"] = (double)Delay_Entrance;
                                        jObject2["EntrancePingMdev"] = (double)Mdev_Entrance;
                                        jObject2["RemotePingLostRate"] = (double)Lost_Remove;
                                        jObject2["RemotePingMsAvg"] = (double)Delay_Remove;
                                        jObject2["RemotePingMdev"] = (double)Mdev_Remove;
                                        JArrayUpload_ABC.Add(jObject2);
                                    }
                                }
                                // Sent on the thread pool so the one-second sampling isn't held
                                // up. It posts only when at least one group qualified and a user
                                // is logged in, and the payload is encrypted into the data field.
                                Task.Factory.StartNew(delegate
                                {
                                    try
                                    {
                                        if (JArrayUpload_ABC.Count > 0)
                                        {
                                            StringServerInfo = "userId=" + UserInfo.UserId + "&gameId=" + UserInfo.CurrentGameId + "&flowId=" + Speedup.GameSpeedUpFlowId + "&clientIp=" + HttpUtility.UrlEncode(UserInfo.Ip) + "&localPingLostRate=" + Lost_Local + "&localPingMsAvg=" + Delay_Local + "&localPingMdev=" + Mdev_Local + "&jsonFlowgroup=" + JsonConvert.SerializeObject(JArrayUpload_ABC);
                                            if (UserInfo.UserId > 0)
                                            {
                                                UploadString(Url.BaseUrl + "/Speedup/uploadNetworkStatus", WebClientType.LanveRixClient, "data=" + MyString.Encrypt(StringServerInfo));
                                            }
                                        }
                                    }
                                    catch (Exception ex2)
                                    {
                                        Logger.LogError(1020, "上传指定服务器连接状态失败.", ex2);
                                    }
                                });
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Fills in the loss rate, mean delay and deviation from samples. It leaves the outputs
        /// untouched for a null or empty list. Samples not below the timeout count as lost. For
        /// [20, 30, 1000, 40] with a timeout of 1000, Lost is 1 - 3/4 = 0.25, Delay is 30 and Mdev
        /// is about 8.16.
        /// </summary>
        private static void CalcLostDelayMdev(List<double> pingResultList, double PingTimeoutMS, ref double Lost, ref double Delay, ref double Mdev)
        {
            if (pingResultList != null && pingResultList.Count != 0)
            {
                List<double> NetworkStatusTestPingResultValid = pingResultList.Where((double t) => t < PingTimeoutMS).ToList();
                if (NetworkStatusTestPingResultValid.Count == 0)
                {
                    Lost = 1.0;
                    // When every sample was lost, fixed worst-case values are reported, whatever
                    // PingTimeoutMS is.
                    Delay = 1000.0;
                    Mdev = 1000.0;
                }
                else
                {
                    Lost = 1.0 - (double)NetworkStatusTestPingResultValid.Count / (double)pingResultList.Count;
                    Delay = NetworkStatusTestPingResultValid.Average();
                    Mdev = CalcMdev(NetworkStatusTestPingResultValid);
                }
            }
        }
        /// <summary>
        /// Population standard deviation, computed as the square root of the mean of squares minus
        /// the square of the mean. For [20, 30, 40], that is sqrt(966.67 - 900), about 8.16. The
        /// caller passes only non-empty lists, because Average throws on an empty one.
        /// </summary>
        private static double CalcMdev(List<double> doubleList)
        {
            double avg = doubleList.Average();
            avg *= avg;
            // Squares a copy so the caller's list is left unchanged.
            List<double> list = new List<double>(doubleList);
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = list[i] * list[i];
            }
            double avg2 = list.Average();
            return Math.Pow(avg2 - avg, 0.5);
        }
    }
}
