/*
 * Exposes the client's static entry points. Init picks a web base URL and loads or switches the
 * speedup engine, then starts a line-test thread and a log-upload thread. Login posts the
 * credentials, stores the returned user data in UserInfo and starts the heartbeat thread, while
 * Logout and Unload reverse these steps. Failures are not thrown: each one is written as JSON to
 * UserInfo.ErrorInfo and reported as an integer code, and GetErrorInfo returns that JSON. Line
 * quality flows the other way: the line-test worker calls SetNetWorkInfo, which builds a snapshot
 * under netWorkInfoLock that NetWorkReturnInfo reads and SetNetWorkReturnInfo switches on or
 * clears.
 */
using System;
using System.Threading;
using System.Web;
using LanveRix.Models;
using LanveRix.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolteTia;

namespace LanveRix.API
{
    /// <summary>
    /// API——初始化、登录、会话
    /// Init加载加速程序并启动线路检测和日志上传线程，Login登录并启动心跳线程，Unload/Logout停止它们
    /// </summary>
    public static class App
    {
        /// <summary>
        /// 日志上传间隔（秒）
        /// </summary>
        internal static int LogSendInterval = 60;

        /// <summary>
        /// These two threads are kept so that StartWorker can reuse a live thread. Repeated Init or
        /// Login calls therefore never start a second copy of it.
        /// </summary>
        private static Thread heartbeatThread;
        private static Thread networkStatusTestThread;
        /// <summary>
        /// This event is non-null while the log thread should run. Init creates it only when it is
        /// null, and Unload signals it and then clears it.
        /// </summary>
        private static ManualResetEvent logSendStop;

        /// <summary>
        /// Guards netWorkReturnOn and netWorkInfo, which the line-test thread writes and API
        /// callers read.
        /// </summary>
        private static readonly object netWorkInfoLock = new object();
        /// <summary>
        /// Starts as true, so snapshots are kept from the first test round without any call to
        /// SetNetWorkReturnInfo.
        /// </summary>
        private static bool netWorkReturnOn = true;
        private static JObject netWorkInfo;
        /// <summary>
        /// These three fields hold the previous traffic sample that the next rate is measured
        /// against. The first sample is measured from the time the class was initialised.
        /// </summary>
        private static DateTime lastTrafficTime = DateTime.Now;
        private static double lastSendByte;
        private static double lastReceiveByte;

        #region 初始化
        /// <summary>
        /// 选择web地址，按模式加载加速程序，启动线路检测和日志上传
        /// </summary>
        /// <returns>1成功，108此模式加载失败（可换模式重试），107加速程序不可用</returns>
        public static int Init(SpeedupMode mode, string server)
        {
            // Any exception from URL selection or from loading the engine becomes an error code
            // here rather than reaching the caller.
            try
            {
                WebUtil.SelectBestWebBaseUrl(server);
                // An engine that is already loaded only switches mode and is not loaded again.
                if (Speedup.IsLoaded)
                {
                    Speedup.Switch(mode);
                }
                else
                {
                    // Driver maps to IP and Lst maps to Lst; every other value, including Lsp,
                    // maps to Lsp.
                    Speedup.Load(mode == SpeedupMode.Driver ? BribetroFD.FDMode.IP : (mode == SpeedupMode.Lst ? BribetroFD.FDMode.Lst : BribetroFD.FDMode.Lsp));
                }
            }
            catch (Exception ex)
            {
                JObject lastErrorObj = new JObject();
                lastErrorObj["code"] = 1012;
                lastErrorObj["msg"] = "App_Init_Load";
                lastErrorObj["ExceptionMessage"] = ex.Message;
                lastErrorObj["batchUrl"] = null;
                UserInfo.ErrorInfo = lastErrorObj.ToString();
                // A TypeInitializationException means the engine's static setup itself failed,
                // which no other mode can cure, so it gets 107 instead of 108.
                return (ex is TypeInitializationException) ? 107 : 108;
            }
            // This runs on every successful Init, but StartWorker leaves a thread that is still
            // running alone.
            networkStatusTestThread = StartWorker(networkStatusTestThread, WebUtil.NetworkStatusTestWorker);
            // Without this check, each repeated Init before Unload would start another log thread.
            if (logSendStop == null)
            {
                // The thread captures the local stop, not the field. After Unload nulls the field,
                // the old thread still sees its own signalled event and exits, and a later Init
                // gets a fresh event and thread.
                ManualResetEvent stop = new ManualResetEvent(false);
                logSendStop = stop;
                // No reference to this thread is kept; only the event controls it.
                StartWorker(null, () => LogSendWorker(stop));
            }
            return 1;
        }

        /// <summary>
        /// 卸载加速程序，停止日志上传
        /// </summary>
        public static void Unload()
        {
            if (logSendStop != null)
            {
                // Set wakes LogSendWorker out of WaitOne at once, so it exits without waiting out
                // the rest of the interval.
                logSendStop.Set();
                logSendStop = null;
            }
            // The engine is unloaded even when no log thread was running.
            Speedup.Unload();
        }
        #endregion

        #region 登录
        /// <summary>
        /// 登录：POST /vni/v1/login，返回 User_Type*10 + User_Info + 1，服务器拒绝时返回108，无法连接时返回0
        /// </summary>
        public static int Login(string userName, string password, string clientVersion, Language language)
        {
            // These values are saved before the request, so they stay set even when the login
            // fails.
            UserInfo.UserName = userName;
            UserInfo.Version = clientVersion;
            UserInfo.Language = language;
            // Builds a form-encoded body in which every value except lang is URL-encoded.
            string param_s = "";
            param_s = param_s + "username=" + HttpUtility.UrlEncode(userName);
            param_s = param_s + "&password=" + HttpUtility.UrlEncode(password);
            // The version parameter carries UserInfo.Mac, and mversion carries the client version.
            param_s = param_s + "&version=" + HttpUtility.UrlEncode(UserInfo.Mac);
            param_s = param_s + "&mversion=" + HttpUtility.UrlEncode(clientVersion);
            param_s = param_s + "&ip=" + HttpUtility.UrlEncode(UserInfo.Ip);
            // A language value of 0 sends the DisabledTip resource, and any other value sends
            // "zh_cn".
            param_s = param_s + "&lang=" + ((int)language == 0 ? Properties.Resources.DisabledTip : "zh_cn");
            JObject errorObj = new JObject();
            try
            {
                JObject jObject = WebUtil.Post("/vni/v1/login", param_s, 3);
                // The login counts as rejected when code is missing, when code is not 0, or when
                // result is not a JSON object.
                if (jObject["code"] == null || jObject["code"].Value<int>() != 0 || !(jObject["result"] is JObject))
                {
                    // The server's own code and msg are copied into the error JSON.
                    errorObj["result"] = jObject["code"];
                    errorObj["message"] = jObject["msg"];
                    errorObj["description"] = "App.Login";
                    UserInfo.ErrorInfo = errorObj.ToString();
                    Logger.LogInfo(0, "登录被拒绝", jObject.ToString(Formatting.None));
                    return 108;
                }
                JObject result = (JObject)jObject["result"];
                // A missing or non-numeric hallid throws here, so the call ends in the catch block
                // and returns 0.
                UserInfo.UserId = result["hallid"].Value<uint>();
                UserInfo.LoginInfo = result.ToString(Formatting.None);
                Logger.LogInfo(0, "登录成功", UserInfo.LoginInfo);
                // The heartbeat starts only after a successful login; a later login reuses the
                // thread if it is still alive.
                heartbeatThread = StartWorker(heartbeatThread, WebUtil.ClientWebHeartbeat);
                // For example, user_type 2 and user_info 1 give 2*10+1+1 = 22. The +1 keeps even
                // the lowest success (0,0 → 1) apart from 0, which means no connection.
                return result["user_type"].Value<int>() * 10 + result["user_info"].Value<int>() + 1;
            }
            catch (Exception ex)
            {
                // Every exception gets the fixed code 10060 and the return value 0, whatever its
                // cause.
                errorObj["result"] = 10060;
                errorObj["message"] = "无法连接服务器";
                errorObj["description"] = ex.Message;
                UserInfo.ErrorInfo = errorObj.ToString();
                Logger.LogError(10060, "App.Login", ex);
                return 0;
            }
        }

        /// <summary>
        /// 退出登录：停止加速，通知web，清除用户
        /// </summary>
        public static int Logout()
        {
            // Any running acceleration is stopped before the web is told about the stop and exit.
            if (Speedup.IsSpeedingup)
            {
                Speedup.StopSpeedup();
            }
            WebUtil.ReportStopSpeedUpAndApplicationExitToWeb(2);
            // UserId 0 and LoginInfo null mark the user as logged out. LoginReturnInfo then
            // returns an empty string.
            UserInfo.UserId = 0;
            UserInfo.LoginInfo = null;
            return 1;
        }

        /// <summary>
        /// 登录返回的用户信息（JSON，含end_date）
        /// </summary>
        public static string LoginReturnInfo()
        {
            return UserInfo.LoginInfo ?? string.Empty;
        }

        /// <summary>
        /// 最近一次错误（JSON）
        /// </summary>
        public static string GetErrorInfo()
        {
            return UserInfo.ErrorInfo ?? string.Empty;
        }

        /// <summary>
        /// YY盒子状态
        /// </summary>
        public static int ReturnNewYY()
        {
            return YYUtil.IsYYOn_INT();
        }
        #endregion

        #region 线路信息
        /// <summary>
        /// i_Start非0时记录线路信息，为0时停止并清空
        /// </summary>
        public static bool SetNetWorkReturnInfo(int i_Start)
        {
            lock (netWorkInfoLock)
            {
                // Any nonzero value turns recording on. Zero turns it off and drops the last
                // snapshot, so NetWorkReturnInfo returns an empty string until recording is back
                // on and the next round completes.
                netWorkReturnOn = i_Start != 0;
                if (!netWorkReturnOn)
                {
                    netWorkInfo = null;
                }
            }
            // The result is true in every case.
            return true;
        }

        /// <summary>
        /// 线路信息（JSON）：网关、游戏、本地三段的延迟(ms)、丢包率(%)和速度(kbps)；未记录时为空字符串
        /// </summary>
        public static string NetWorkReturnInfo()
        {
            lock (netWorkInfoLock)
            {
                // Each snapshot is a new JObject that is not changed after it is stored.
                // Serialising it under the lock therefore gives the figures of a single round.
                return netWorkInfo == null ? string.Empty : netWorkInfo.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// 线路检测（NetworkStatusTestWorker）每轮算出主线路的结果后调用
        /// </summary>
        internal static void SetNetWorkInfo(double delayEntrance, double lostEntrance, double delayMain, double lostMain, double delayLocal, double lostLocal, double mdevLocal)
        {
            DateTime now = DateTime.Now;
            // The elapsed time has a floor of 1 ms, so two calls at the same instant cannot divide
            // by zero.
            double seconds = Math.Max(now.Subtract(lastTrafficTime).TotalSeconds, 0.001);
            // These are cumulative byte counters; the rates below use the change since the last
            // call.
            double sendByte = Speedup.SendByte();
            double receiveByte = Speedup.ReceiveByte();
            JObject info = new JObject();
            info["Gateway"] = Math.Round(delayEntrance);
            // A loss fraction becomes a percentage with one decimal place, for example 0.0347
            // becomes 3.5.
            info["recvPackageLossRate"] = Math.Round(lostEntrance * 100, 1);
            // The byte delta times 8, divided by 1024 and by the seconds, gives kbit/s. For
            // example, 256000 bytes over 2 s gives 1000. A falling counter is clamped to 0 instead
            // of giving a negative speed.
            info["recvSpeedK"] = Math.Round(Math.Max(receiveByte - lastReceiveByte, 0) * 8 / 1024 / seconds, 1);
            info["Game"] = Math.Round(delayMain);
            info["sendPackageLossRate"] = Math.Round(lostMain * 100, 1);
            // recvSpeedG is computed from the send counter, while recvSpeedK uses the receive
            // counter.
            info["recvSpeedG"] = Math.Round(Math.Max(sendByte - lastSendByte, 0) * 8 / 1024 / seconds, 1);
            info["Local"] = Math.Round(delayLocal);
            info["PackageLossRate"] = Math.Round(lostLocal * 100, 1);
            info["diff"] = Math.Round(mdevLocal, 1);
            // The baseline moves even while recording is off, so the first snapshot after
            // recording is switched back on covers only the last interval.
            lastTrafficTime = now;
            lastSendByte = sendByte;
            lastReceiveByte = receiveByte;
            lock (netWorkInfoLock)
            {
                // While recording is off, the computed snapshot is thrown away.
                if (netWorkReturnOn)
                {
                    netWorkInfo = info;
                }
            }
        }
        #endregion

        #region 后台线程
        /// <summary>
        /// 线程未运行时启动一个后台线程
        /// </summary>
        private static Thread StartWorker(Thread worker, ThreadStart start)
        {
            // A thread that is null or has finished is replaced; a live one is returned unchanged.
            if (worker != null && worker.IsAlive)
            {
                return worker;
            }
            worker = new Thread(start);
            // As a background thread, it does not keep the process alive on exit.
            worker.IsBackground = true;
            worker.Start();
            return worker;
        }

        /// <summary>
        /// 每LogSendInterval秒把加速程序的日志交给Logger，再上传信息日志（TCP）和错误日志（web），Unload时停止
        /// </summary>
        private static void LogSendWorker(ManualResetEvent stop)
        {
            // WaitOne returns true once stop is signalled, which ends the loop, and false on
            // timeout, which runs one round. The interval is read again on each pass, and the
            // first upload comes only after a full interval.
            while (!stop.WaitOne(LogSendInterval * 1000))
            {
                try
                {
                    // Each engine log item goes to the error log or the info log, as
                    // Logger.IsErrorLog decides from its code.
                    foreach (BribetroFD.LogItem item in Speedup.GetLogs())
                    {
                        if (Logger.IsErrorLog(item.Code))
                        {
                            Logger.LogError(item.Code, item.Content, string.Empty);
                        }
                        else
                        {
                            Logger.LogInfo(item.Code, item.Content);
                        }
                    }
                    Logger.SendInfoLog();
                    Logger.SendErrorLog();
                }
                catch (Exception ex)
                {
                    // A failing round is logged as 1014, and the loop carries on to the next
                    // interval.
                    Logger.LogError(1014, "App.LogSendWorker", ex);
                }
            }
        }
        #endregion
    }
}
