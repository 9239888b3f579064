/*
 * Buffers application log entries in memory and later flushes them to a local file and to a web
 * error endpoint. AppendApplicationLog formats each entry into a text buffer and, for a nonzero
 * LogType, also queues a JSON upload record; it then adds an encrypted JSON line to a separate
 * buffer under its own lock. SendApplicationLog drains the text buffer into Application.log and
 * hands pending records to UploadErrorLogToWeb on the thread pool. The text buffer and the upload
 * records share SBApplicationLogLock, so appends and flushes never interleave.
 */
using System;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using System.Net;
using NaTools.Tools;
using Newtonsoft.Json.Linq;
using System.IO;
using SDK_L3.PostToServer;
using System.Net.Cache;
using System.Diagnostics;

namespace SDK_L3
{
    namespace Log
    {
        internal class SDK_Log
        {
            private static DateTime DT1970 = DateTime.Parse("1970-01-01");

            public static StringBuilder SBApplicationLog = new StringBuilder();
            private static StringBuilder SBApplicationLog_UploadToWeb = new StringBuilder();
            public static object SBApplicationLogLock = new object();

            private static StringBuilder SBApplicationLog_Upload = new StringBuilder();
            private static object SBApplicationLogLock_Upload = new object();
            private static DateTime SBApplicationLogTime_Upload = DateTime.Now;

            /// <summary>
            /// The entry is the time as yyyy-MM-dd HH:mm:ss, a tab, LogType, a tab, the title and
            /// CRLF. LogText and a CRLF follow only when LogText is not blank. LogType 0 stays
            /// local; any other value also becomes an upload record, whose errorInfo drops the
            /// final CRLF.
            /// </summary>
            public static void AppendApplicationLog(int LogType, string LogTitle, string LogText = null)
            {
                JObject obj2 = null;
                lock (SBApplicationLogLock)
                {
                    SBApplicationLog.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + LogType.ToString() + "\t" + LogTitle + "\r\n" + (string.IsNullOrWhiteSpace(LogText) ? "" : LogText + "\r\n"));
                    if (LogType != 0)
                    {
                        obj2 = new JObject();
                        obj2["uid"] = mDefine.g_UserId;
                        obj2["gid"] = mDefine.GameId;
                        obj2["mac"] = mDefine.ClientMac;
                        obj2["errorCode"] = LogType;
                        obj2["errorInfo"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + LogType.ToString() + "\t" + LogTitle + "\r\n" + (string.IsNullOrWhiteSpace(LogText) ? "" : LogText);
                        obj2["version"] = mDefine.ClientVersion;
                        obj2["clientIp"] = mDefine.ClientIp;
                        obj2["created"] = "";
                        // Records are joined with "^^", so one flush sends every pending record as
                        // a single string.
                        SBApplicationLog_UploadToWeb.Append(JsonConvert.SerializeObject(obj2) + "^^");
                    }
                }

                obj2 = new JObject();
                obj2["gid"] = mDefine.GameId;
                obj2["uid"] = mDefine.g_UserId;
                // Whole seconds since 1970 in UTC, truncated by the int cast; for example, 90.7
                // seconds becomes 90.
                obj2["@TimeStamp"] = (int)(DateTime.UtcNow).Subtract(DT1970).TotalSeconds;
                obj2["log"] = (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + LogType.ToString() + "\t" + LogTitle + "\r\n" + (string.IsNullOrWhiteSpace(LogText) ? "" : LogText + "\r\n"));
                // This buffer has its own lock, so adding to it does not wait on a flush holding
                // SBApplicationLogLock.
                lock (SBApplicationLogLock_Upload)
                {
                    SBApplicationLog_Upload.AppendLine(NaTools.Tools.MyString.Encrypt(JsonConvert.SerializeObject(obj2)));
                }
            }

            /// <summary>
            /// When SendLogImmediately is true, SBApplicationLogTime_Upload is first set to
            /// DateTime.MinValue. The flush below runs whether the flag is true or false.
            /// </summary>
            public static void SendApplicationLog(bool SendLogImmediately = true)
            {
                if (SendLogImmediately)
                {
                    SBApplicationLogTime_Upload = DateTime.MinValue;
                }

                lock (SBApplicationLogLock)
                {
                    if (SBApplicationLog.Length > 0)
                    {
                        bool flag = true;
                        // The file is appended only while it is under 10485760 bytes (10 MiB). If
                        // its size can't be read, the entries are not written.
                        if (File.Exists(mDefine.ApplicationPath + "Application.log"))
                        {
                            try
                            {
                                FileInfo info = new FileInfo(mDefine.ApplicationPath + "Application.log");
                                flag = info.Length < 10485760L;
                            }
                            catch
                            {
                                flag = false;
                            }
                        }
                        if (flag)
                        {
                            try
                            {
                                // Debug builds write plain text. Other builds write the whole
                                // buffer as one encrypted block followed by CRLF. Write errors are
                                // ignored.
                                File.AppendAllText(mDefine.ApplicationPath + "Application.log", (mDefine.BuildDebug ? SBApplicationLog.ToString() : NaTools.Tools.MyString.Encrypt(SBApplicationLog.ToString())) + "\r\n", Encoding.UTF8);
                            }
                            catch { }
                        }
                        // The buffer is cleared even when the write was skipped or failed, so
                        // those entries are discarded.
                        SBApplicationLog.Length = 0;
                    }

                    if (SBApplicationLog_UploadToWeb.Length > 0)
                    {
                        // ToString takes a copy before the next line clears the buffer, so the
                        // worker gets its own batch and the post runs off the caller's thread.
                        ThreadPool.QueueUserWorkItem(UploadErrorLogToWeb, SBApplicationLog_UploadToWeb.ToString());
                        SBApplicationLog_UploadToWeb.Length = 0;
                    }
                }
            }

            public static void UploadErrorLogToWeb(object StateInfo)
            {
                // State that isn't a string is ignored.
                string sData = StateInfo as string;
                if (sData == null)
                {
                    return;
                }

                try
                {
                    // Each batch gets a new client with no proxy and no caching. Any exception
                    // from the post is caught here and does not escape the thread-pool callback.
                    using (WebClient myWebClient = new WebClient())
                    {
                        myWebClient.Encoding = System.Text.Encoding.UTF8;
                        myWebClient.Proxy = null;
                        myWebClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                        SDK_PostToServer.PostInfoToServer(myWebClient, "/api/client-error", sData);
                    }
                }
                catch { }
            }

            /// <summary>
            /// The client is set up once before the loop. The loop never exits: it sleeps 500 ms
            /// while mDefine.ApplicationUnloading is set and 30 s otherwise.
            /// </summary>
            public static void ClientWebLogWorker()
            {
                MyWebClient myWebClient = new MyWebClient();
                myWebClient.Encoding = System.Text.Encoding.UTF8;
                myWebClient.Proxy = null;
                myWebClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                Debugger.Log(0, null, "------Log:1:0----");
                while (true)
                {
                    if (mDefine.ApplicationUnloading)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    Thread.Sleep(30000);
                }
            }
        }
    }
}
