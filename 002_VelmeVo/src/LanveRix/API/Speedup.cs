/*
 * Runs a network acceleration session for one game from static state. StartSpeedup fetches a
 * configuration from a web endpoint and turns its flow groups, entrance and exit servers, DNS
 * entries and blacklist into BribetroFD rule lists. It then hands those lists to fd.Start, while
 * StopSpeedup, Load, Unload and Switch wrap the other calls on the same shared fd instance. Shared
 * static fields carry state between calls: the isSpeedingup and isLoaded flags, the i_Process
 * percentage polled through Start_Process, currentMode (set only by Load or Switch and read by
 * StartSpeedup), and flowGroups and flowGroupRules, which StartSpeedup builds and GetFlowGroups
 * and GetEntrances read. Most failures are caught and returned as integer codes (1 success, 0
 * failure, 110 for two message markers), with a JSON error description left in UserInfo.ErrorInfo.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Collections.Generic;
using SolteTia;
using Newtonsoft.Json;
using LanveRix.Models;
using LanveRix.Utils;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;

namespace LanveRix.API
{
    /// <summary>
    /// API——加速相关
    /// </summary>
    public class Speedup
    {
        /// <summary>
        /// 启动进度
        /// </summary>
        public static int i_Process = 0;

        /// <summary>
        /// One instance shared by every method here, so start, stop, load, switch, traffic and log
        /// calls all act on this same object.
        /// </summary>
        private static BribetroFD fd = new BribetroFD();

        /// <summary>
        /// Becomes true only after fd.Start returns in StartSpeedup; StopSpeedup, Unload and each
        /// failed start path clear it.
        /// </summary>
        private static bool isSpeedingup;
        /// <summary>
        /// Read-only from outside, so only the methods of this class change the flag.
        /// </summary>
        public static bool IsSpeedingup
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return isSpeedingup; }
        }

        /// <summary>
        /// True only between a successful load (Load or Switch) and the next Unload or the next
        /// failing load.
        /// </summary>
        private static bool isLoaded = false;

        /// <summary>
        /// Updated only after fd.Load succeeds in Load or Switch; until then it holds the enum's
        /// default value. StartSpeedup reads it to force proxy type 2.
        /// </summary>
        private static BribetroFD.FDMode currentMode;

        #region 启动加速

        /// <summary>
        /// Rebuilt by StartSpeedup only when the configuration contains vniarray; otherwise it
        /// keeps the previous start's list, or null if none was ever built.
        /// </summary>
        private static List<FlowGroup> flowGroups;

        /// <summary>
        /// Replaced with an empty list at the start of each StartSpeedup call and filled with one
        /// item per vniarray entry.
        /// </summary>
        private static List<BribetroFD.FlowGroupRulesItem> flowGroupRules;

        /// <summary>
        /// Flow id taken from the web configuration; it is the base for each group's FlowId and is
        /// sent with the stop report.
        /// </summary>
        private static uint gameSpeedUpFlowId;

        internal static uint GameSpeedUpFlowId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return gameSpeedUpFlowId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { gameSpeedUpFlowId = value; }
        }

        /// <summary>
        /// 启动进度
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Start_Process()
        {
            // Values seen during a start are 0, 20, 40, 60, 70, 80, 90 and 100 on success; every
            // failure path resets it to 0.
            return i_Process;
        }

        /// <summary>
        /// 退出加速
        /// </summary>
        /// <returns>退出网游加速器是否成功</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ExitSpeed()
        {
            try
            {
                // Returns 1 when no session is active and 0 while one is; it only reads the flag
                // and stops nothing.
                if (IsSpeedingup == false)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 启动加速是否成功
        /// </summary>
        /// <returns>启动网游加速器是否成功</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int StartSuccess()
        {
            try
            {
                // Mirror of ExitSpeed: 1 while a session is active, 0 otherwise.
                if (IsSpeedingup == true)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

       

        /// <summary>
        /// 停止加速
        /// </summary>
        /// <returns>是否成功退出</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int StopSpeedup()
        {
            try
            {
                // fd.Stop runs before the flag is cleared; if it throws, the catch still clears
                // the flag but returns 0 and sends no web report.
                Logger.Log("api_stopspeedup_start");
                fd.Stop();
                isSpeedingup = false;
                Logger.LogInfo(0, "停止加速", null);
                // Errors from the report are swallowed inside it, so a completed fd.Stop always
                // yields 1.
                ReportStopSpeedToWeb();
                Logger.Log("api_stopspeedup_end");
                return 1;
            }
            catch
            {
                isSpeedingup = false;
                return 0;
            }
        }

        /// <summary>
        /// 退出加速时直接给web发送数据，用于埋点
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReportStopSpeedToWeb()
        {
            // Sent as the ishttps field; it is fixed at 1 here.
            int isH = 1;

            String param_s = "";
            // With UserId 42 and flow id 7 the body starts "hallid=42&flowid=7&version=", followed
            // by the encoded UserInfo.Mac and "&ishttps=1". The flow id is appended unencoded,
            // which is fine for a number.
            param_s = param_s + "hallid=" + HttpUtility.UrlEncode(UserInfo.UserId.ToString());
            param_s = param_s + "&flowid=" + GameSpeedUpFlowId;
            param_s = param_s + "&version=" + HttpUtility.UrlEncode(UserInfo.Mac);
            param_s = param_s + "&ishttps=" + HttpUtility.UrlEncode(isH.ToString());
            try
            {
                // Exceptions are discarded so that stopping never fails because of this report.
                WebUtil.Post("/vni/v1/hidespeedup", param_s, 3);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 此方法用来告诉web当前用户的游戏语言类型
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int L3_SendChinesizeType(int i_gid)
        {
            // The game id sent is UserInfo.CurrentGameId, which StartSpeedup sets, and the version
            // field carries UserInfo.Mac.
            string param = "";
            param = param + "hallid=" + HttpUtility.UrlEncode(UserInfo.UserId.ToString());
            param = param + "&gameid=" + HttpUtility.UrlEncode(UserInfo.CurrentGameId.ToString());
            param = param + "&version=" + HttpUtility.UrlEncode(UserInfo.Mac);
            int i_result = 0;
            try
            {
                // Unlike the other calls, this passes a full URL built from Constants.Url.BaseUrl;
                // the response is discarded and only whether the call threw decides the result.
                WebUtil.PostForWaiWan(LanveRix.Constants.Url.BaseUrl + "/vni/v1/speedupStatus", param, 2).ToString();
                i_result = 1;
            }
            catch { i_result = 0; }
            return i_result;
        }

        /// <summary>
        /// 开始加速
        /// </summary>
        /// <param name="gameId">游戏id</param>
        /// <returns>是否加速成功</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int StartSpeedup(int gameId)
        {
            // Stored first because GetConfigFromWeb reads UserInfo.CurrentGameId to build its
            // request.
            UserInfo.CurrentGameId = gameId;
            // flowGroupRules is a shared field reset here, while the DNS and blacklist rule lists
            // are local to this call and live only until they are passed to fd.Start.
            flowGroupRules = new List<BribetroFD.FlowGroupRulesItem>();
            List<BribetroFD.DnsRulesItem> dnsRules = new List<BribetroFD.DnsRulesItem>();
            List<BribetroFD.RulesItem> rules = new List<BribetroFD.RulesItem>();
            i_Process = 0;
            // The flag reads false for the whole start, even though nothing here calls fd.Stop for
            // an earlier session.
            isSpeedingup = false;
            // Default proxy type; the configuration can replace it and Lsp mode then forces 2.
            int proxyType = 1;


            Logger.Log("request_start");
            try
            {
                // A failure to kill the listed processes is logged and the start continues.
                LanveRix.Utils.SysUtil.KillProcessInKillProcessList();
            }
            catch
            {
                Logger.Log("Speedup.StartSpeedup.Kill process error");
            }
            Logger.Log("request_end");

            i_Process = 20;
            Logger.LogInfo(0, "加速进度_20%_从WEB获取加速配置", null);

            try
            {
                #region 1.从WEB获取加速配置
                //从WEB获取加速配置
                SpeedupConfigResponse ConfigResponse = GetConfigFromWeb();
                Logger.Log(ConfigResponse.code.ToString());
                Logger.Log(ConfigResponse.msg);

                // A non-zero code stores an error JSON, with batchUrl taken from result.url when a
                // result exists, then throws. The outer catch returns 0 and keeps this ErrorInfo,
                // unless the message contains one of the two markers it checks.
                if (ConfigResponse.code != 0)
                {
                    JObject lastErrorObj1 = new JObject();
                    lastErrorObj1["code"] = 10060;
                    lastErrorObj1["msg"] = "Speedup_StartSpeedup_ConfigResponse.code!=0";
                    lastErrorObj1["ExceptionMessage"] = ConfigResponse.msg == null ? "" : ConfigResponse.msg;
                    string batchUrl1 = (ConfigResponse.result != null) ? ConfigResponse.result.url : null;
                    lastErrorObj1["batchUrl"] = batchUrl1;
                    UserInfo.ErrorInfo = lastErrorObj1.ToString();

                    throw new Exception(ConfigResponse.msg == null ? "" : ConfigResponse.msg);
                }

                // A zero code with no result or no config is treated as a failed fetch.
                if (ConfigResponse.result == null || ConfigResponse.result.config == null)
                {
                    JObject lastErrorObj = new JObject();
                    lastErrorObj["code"] = 10060;
                    lastErrorObj["msg"] = "Speedup_StartSpeedup_ConfigResponse.code!=0";
                    lastErrorObj["ExceptionMessage"] = "从WEB服务器获取加速配置失败";
                    lastErrorObj["batchUrl"] = null;
                    UserInfo.ErrorInfo = lastErrorObj.ToString();
                    throw new Exception("从WEB服务器获取加速配置失败");
                }

                //赋加速的业务标识
                GameSpeedUpFlowId = ConfigResponse.result.flowId;

                #region 解析从WEB获取的配置
                Config Config = ConfigResponse.result.config;
                //代理类型 
                if (Config.proxyType != null)
                {
                    // int.Parse throws on a non-numeric value, which ends the start in the outer
                    // catch with 0.
                    proxyType = int.Parse(Config.proxyType);
                }

                //游戏加速类型特殊处理 当前如果是游戏加速，则强制走全量代理
                if (currentMode ==BribetroFD.FDMode.Lsp)
                {
                    proxyType = 2;
                }
                #endregion
                #endregion

                #region 节点设置+AnP链路变化+偷包器+路由的操作流程
                #region IP路由操作等特殊处理
                i_Process = 40;
                // Without vniarray no groups are built: flowGroupRules stays empty and flowGroups
                // keeps its earlier value.
                if (Config.vniarray != null)
                {
                    flowGroups = new List<LanveRix.Models.FlowGroup>();
                    for (int i = 0; i < Config.vniarray.Length; i++)
                    {
                        uint tmpFG_ID = Config.vniarray[i].id;
                        // If testping is missing or fails to parse, this stays null and the
                        // group's PingTestIpString becomes empty.
                        IPAddress tmpTestPingIp = null;
                        if (Config.vniarray[i].testping != null)
                        {
                            IPAddress.TryParse(Config.vniarray[i].testping, out tmpTestPingIp);
                        }

                        // FlowId is the session flow id plus the group id: for example 1000 + 3
                        // gives 1003. This is uint addition in the default unchecked context.
                        BribetroFD.FlowGroupRulesItem FlowGroupBuffer = new BribetroFD.FlowGroupRulesItem()
                        {
                            FlowGroupId = tmpFG_ID,
                            FlowGroupLevel = Config.vniarray[i].flowLevel,
                            FlowId = GameSpeedUpFlowId + tmpFG_ID,
                            FlowGroupOffset = Config.vniarray[i].offset,
                        };
                        //协议规则
                        foreach (var Dest in Config.vniarray[i].dest)
                        {
                            BribetroFD.RulesItem protoc = new BribetroFD.RulesItem()
                            {
                                Host = Dest.host,
                                Port = Dest.port,
                                ProcessName = Dest.process,
                                Protocol = Dest.protocol
                            };
                            FlowGroupBuffer.RulesList.Add(protoc);
                        }
                        //基础服务器IP规则
                        flowGroupRules.Add(FlowGroupBuffer);


                        // A group with no entrance list aborts the whole start, not just this
                        // group.
                        if (Config.vniarray[i].entrance_New == null)
                        {
                            JObject lastErrorObj2 = new JObject();
                            lastErrorObj2["code"] = 10060;
                            lastErrorObj2["msg"] = "Speedup_StartSpeedup_ConfigResponse.code!=0";
                            lastErrorObj2["ExceptionMessage"] = "请检查是否存在没有互为网通电信的入口服务器";
                            lastErrorObj2["batchUrl"] = null;
                            UserInfo.ErrorInfo = lastErrorObj2.ToString();
                            throw new Exception("请检查是否存在没有互为网通电信的入口服务器");
                        }

                        foreach (var Entrance in Config.vniarray[i].entrance_New)
                        {
                            // Entrances with a blank ip or a null port list are skipped silently,
                            // so a group can end up with no entrance servers.
                            if (!string.IsNullOrWhiteSpace(Entrance.ip) && Entrance.port != null)
                            {
                                var serverIpList = new BribetroFD.EntranceServer()
                                {
                                    ServerIp = Entrance.ip,
                                    PortList = Entrance.port.ToList()
                                };
                                FlowGroupBuffer.EntranceServerList.Add(serverIpList);
                            }
                        }

                        //出口
                        if (Config.vniarray[i].exit_New == null)
                        {
                            JObject lastErrorObj2 = new JObject();
                            lastErrorObj2["code"] = 10060;
                            lastErrorObj2["msg"] = "Speedup_StartSpeedup_ConfigResponse.code!=0";
                            lastErrorObj2["ExceptionMessage"] = "请检查是否存在没有互为网通电信的出口服务器";
                            lastErrorObj2["batchUrl"] = null;
                            UserInfo.ErrorInfo = lastErrorObj2.ToString();
                            throw new Exception("请检查是否存在没有互为网通电信的出口服务器");
                        }

                        // Exit entries are not filtered; each one is copied as given.
                        foreach (var Exit in Config.vniarray[i].exit_New)
                        {
                            var serverIpList = new BribetroFD.ExitServer()
                            {
                                Addr = Exit.addr,
                                NatIp = Exit.nat
                            };
                            FlowGroupBuffer.ExitServerList.Add(serverIpList);
                        }

                        // A parallel model kept for GetFlowGroups; DisplayPingResult is true only
                        // when business equals 1.
                        FlowGroup flowGroup = new FlowGroup();
                        flowGroup.FlowGroupId = tmpFG_ID;
                        flowGroup.FlowGroupLevel = Config.vniarray[i].flowLevel;
                        flowGroup.FlowGroupOffset = Config.vniarray[i].offset;
                        flowGroup.DisplayPingResult = Config.vniarray[i].business == 1;
                        flowGroup.PingTestIpString = tmpTestPingIp == null ? string.Empty : tmpTestPingIp.ToString();
                        flowGroups.Add(flowGroup);
                    }
                }
                #endregion

                #region 节点设置
                // Progress step with no work attached.
                i_Process = 60;
                #endregion

                //DNS服务器IP规则
                #region 配置DNS
                i_Process = 70;
                // Each DNS entry becomes one rule that pairs its server with its domain list.
                if (Config.DNS != null)
                {
                    for (int i = 0; i < Config.DNS.Length; i++)
                    {
                        BribetroFD.DnsRulesItem dot = new BribetroFD.DnsRulesItem()
                        {
                            DnsServerIp = Config.DNS[i].server,
                            DomainList = Config.DNS[i].domain.ToList(),
                        };
                        dnsRules.Add(dot);
                    }
                }
                #endregion

                //黑名单
                #region 配置blacklist
                if (Config.blacklist != null)
                {
                    for (int i = 0; i < Config.blacklist.Length; i++)
                    {
                        // Blacklist entries go into the separate rules list, which fd.Start
                        // receives as its second argument, apart from the flow group rules.
                        BribetroFD.RulesItem blackItem = new BribetroFD.RulesItem()
                        {
                            Host = Config.blacklist[i].host,
                            Port = Config.blacklist[i].port,
                            ProcessName = Config.blacklist[i].process,
                            Protocol = Config.blacklist[i].protocol
                        };
                        rules.Add(blackItem);
                    }
                }
                #endregion
                #endregion

                #region 加速等后续处理
                i_Process = 80;
                // Runs netsh before starting; its outcome is not checked.
                NaTools.Tools.sysFuns.ExeCmd("netsh", "timeout set global user 1");
                Logger.LogInfo(0, "加速进度_90%_启动加速", null);
                i_Process = 90;
                try
                {
                    Logger.Log("proxyTypeGlobal !!! result123=");
                    // Receives the DNS rules, the blacklist rules, the flow group rules and the
                    // chosen proxy type.
                    fd.Start(dnsRules, rules, flowGroupRules, proxyType, false);
                    Logger.Log("加速完毕"); 

                    // The flag and 100% are set only after fd.Start returns without throwing.
                    isSpeedingup = true;
                    i_Process = 100;

                    return 1;
                }
                catch
                {
                    // This inner catch handles only fd.Start failures: it returns 0 without
                    // writing ErrorInfo, and the outer catch never sees the exception.
                    Logger.Log("启动加速异常");
                    isSpeedingup = false;
                    i_Process = 0;
                    return 0;
                }
                #endregion
            }
            catch (Exception ex)
            {
                i_Process = 0;
                JObject lastErrorObj2 = new JObject();
                // A message containing either marker string returns 110 and stores an error JSON;
                // both branches write the same msg text.
                if (ex.Message.Contains("BadRouteStateDontOptimize"))
                {
                    lastErrorObj2["code"] = 10060;
                    lastErrorObj2["msg"] = "WARN_ROUTE_CANT_CHANGE_IN_OPTIMIZE" ;
                    lastErrorObj2["ExceptionMessage"] = ex.Message;
                    lastErrorObj2["batchUrl"] = null;
                    UserInfo.ErrorInfo = lastErrorObj2.ToString();
                    return 110;
                }
                if (ex.Message.Contains("DataErrorTransformToJson"))
                {
                    lastErrorObj2["code"] = 10060;
                    lastErrorObj2["msg"] = "WARN_ROUTE_CANT_CHANGE_IN_OPTIMIZE";
                    lastErrorObj2["ExceptionMessage"] = ex.Message;
                    lastErrorObj2["batchUrl"] = null;
                    UserInfo.ErrorInfo = lastErrorObj2.ToString();
                    return 110;
                }
                // Any other exception is logged and returns 0; ErrorInfo keeps whatever an earlier
                // step stored, if anything.
                Logger.LogError(10060, "从WEB服务器获取路径异常", ex);
                isSpeedingup = false;
                return 0;
            }
        }
        #endregion

        #region 加载网游加速器程序到内存中
        /// <summary>
        /// 是否已加载
        /// </summary>
        internal static bool IsLoaded
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return isLoaded; }
        }

        /// <summary>
        /// 加速程序加载到内存中,有程序启动时就加载必要的内容，防止出现业务过程中才逐步加载的过程中出现的问题
        /// 如果是切换加速模式，则需要重新加载加速程序到内存中
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Load(BribetroFD.FDMode speedupMode)
        {
            try
            {
                // Cleared before loading so a failed load leaves it false; currentMode changes
                // only after success.
                isLoaded = false;
                fd.Load(speedupMode);
                isLoaded = true;
                currentMode = speedupMode;
            }
            catch (Exception ex)
            {
                isLoaded = false;
                Logger.LogError(1012, "请检查是否杀毒软件阻拦了程序运行", ex);
                // The exception is logged and rethrown with the same message, so callers of Load
                // must catch it.
                throw new Exception(ex.Message, ex);
            }
        }
        #endregion

        #region 卸载加速程序
        /// <summary>
        /// 从内存中卸载加速程序
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Unload()
        {
            try
            {
                // The flag is cleared before fd.Unload, so IsSpeedingup is false even if unloading
                // throws, while isLoaded then keeps its old value.
                isSpeedingup = false;
                fd.Unload();
                isLoaded = false;
            }
            catch (Exception ex)
            {
                // Wraps the failure instead of swallowing it, so callers must handle it.
                throw new Exception("请检查是否有杀毒软件拦截", ex);
            }
        }
        #endregion


        #region 获取流量数据 GetTrafficInfo()
        /// <summary>
        /// 在测试报告界面中， 画网速的界面数据
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<BribetroFD.TrafficInfo> GetTrafficInfo(int count)
        {
            // The count is passed straight through to fd.
            return fd.GetTrafficInfo(count);
        }

        /// <summary>
        /// 发送字节
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double SendByte()
        {
            // Raw value from fd, returned unformatted.
            return fd.TrafficAmountSend;
        }


        /// <summary>
        /// 接受字节
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double ReceiveByte()
        {
            return fd.TrafficAmountReceive;
        }


        /// <summary>
        /// 发送流量信息
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTrafficSendInfo()
        {
            // Divides by 1024 and formats with two decimals: 2560 gives "2.50". ToString uses the
            // current culture, so the decimal separator follows the system settings.
            return (fd.TrafficAmountSend / 1024.0).ToString("0.00");
        }

        /// <summary>
        /// 接收流量信息
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTrafficReceiveInfo()
        {
            // Same conversion as the send figure, applied to received traffic.
            return (fd.TrafficAmountReceive / 1024.0).ToString("0.00");
        }


        #endregion

        #region 获取当前基础服务器
        /// <summary>
        /// 获取当前加速模块中的基础服务器
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<FlowGroup> GetFlowGroups()
        {
            // Returns the stored list itself. A later StartSpeedup that builds groups replaces the
            // reference, so a list returned earlier is not changed by it.
            return flowGroups;
        }
        #endregion

        #region 获取当前加速模块中的入口服务器
        /// <summary>
        /// 获取当前加速模块中的入口服务器
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<BribetroFD.EntranceServer> GetEntrances()
        {
            // Flattens every group's entrance list into a new list, ordered by group and then by
            // entrance. It throws if flowGroupRules is still null because StartSpeedup has never
            // run.
            return flowGroupRules.SelectMany(x => x.EntranceServerList).ToList();
        }
        #endregion

        #region 获取最优入口和出口IP
        /// <summary>
        /// 获取最优入口IP
        /// </summary>
        /// <param name="FlowGroupBuffer">基础服务器model</param>
        /// <returns>基础服务器结果</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SpeedupServersResponse GetServersFromWeb(BribetroFD.FlowGroupRulesItem FlowGroupBuffer)
        {
            // Unlike GetConfigFromWeb, every value here is URL-encoded.
            string param_s = "";
            param_s = param_s + "hallid=" + HttpUtility.UrlEncode(UserInfo.UserId.ToString());
            param_s = param_s + "&gameid=" + HttpUtility.UrlEncode(UserInfo.CurrentGameId.ToString());
            param_s = param_s + "&version=" + HttpUtility.UrlEncode(UserInfo.Mac);
            param_s = param_s + "&mversion=" + HttpUtility.UrlEncode(UserInfo.Version);
            param_s = param_s + "&flowid=" + HttpUtility.UrlEncode(GameSpeedUpFlowId.ToString());
            param_s = param_s + "&flowLevel=" + HttpUtility.UrlEncode(FlowGroupBuffer.FlowGroupLevel.ToString());
            param_s = param_s + "&flowgroupid=" + HttpUtility.UrlEncode(FlowGroupBuffer.FlowGroupId.ToString());
            param_s = param_s + "&ip=" + HttpUtility.UrlEncode(UserInfo.Ip);
            // Sends "zh_cn" unless UserInfo.Language converts to 0, in which case
            // Properties.Resources.DisabledTip is sent.
            param_s = param_s + "&lang=" + ((int)UserInfo.Language == 0 ? Properties.Resources.DisabledTip : "zh_cn");
 
            SpeedupServersResponse ServerResponse = null;
            // The request sits outside the try, so network failures reach the caller.
            string result = WebUtil.Post("/vni/v1/servers", param_s, 3).ToString();
            string EventInfo = result;
            Logger.Log(EventInfo);
            try
            {
                // If this parse throws, the catch keeps only code and msg from a CommonResponse
                // and sets result to null.
                ServerResponse = JsonConvert.DeserializeObject<SpeedupServersResponse>(result);
                if (ServerResponse.result == null || ServerResponse.result.entrance == null)
                {
                    ServerResponse = JsonConvert.DeserializeObject<SpeedupServersResponse>(result);
                }
            }
            catch
            {
                // If the text cannot be parsed as CommonResponse either, the exception reaches the
                // caller.
                CommonResponse ServerResponse2 = JsonConvert.DeserializeObject<CommonResponse>(result);
                ServerResponse = new SpeedupServersResponse();
                ServerResponse.code = ServerResponse2.code;
                ServerResponse.msg = ServerResponse2.msg;
                ServerResponse.result = null;
            }

            return ServerResponse;
        }  

        /// <summary>
        /// 从web获取配置
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SpeedupConfigResponse GetConfigFromWeb()
        {
            string parameters;
            // A request is made only for a positive UserId. These values are concatenated without
            // URL encoding, and a fixed clientversion value is sent.
            if (UserInfo.UserId > 0)
            {
                parameters = "hallid=" + UserInfo.UserId.ToString() + "&gameid=" + UserInfo.CurrentGameId.ToString()
                    + "&version=" + UserInfo.Mac + "&mversion=" + UserInfo.Version + "&ip=" + UserInfo.Ip
                    + "&clientversion=10310";
            }
            else
            {
                // Returns an error response shaped like a server failure with code 10060.
                // StartSpeedup then takes its code check branch and replaces this ErrorInfo with
                // its own JSON.
                JObject lastErrorObj3 = new JObject();
                lastErrorObj3["code"] = 10060;
                lastErrorObj3["msg"] = "获取hallid失败，请重新登录";
                lastErrorObj3["ExceptionMessage"] = "Speedup.GetConfigFromWeb.获取hallid失败，请重新登录";
                lastErrorObj3["batchUrl"] = null;
                UserInfo.ErrorInfo = lastErrorObj3.ToString();
                SpeedupConfigResponse getErrorResponse = null;
                SpeedupConfigResponse getErrorResponse1 = new SpeedupConfigResponse();
                getErrorResponse1.code = 10060;
                getErrorResponse1.msg = "Speedup.GetConfigFromWeb.获取hallid失败，请重新登录";
                getErrorResponse1.result = null;
                getErrorResponse = getErrorResponse1;
                return getErrorResponse;
            }

            SpeedupConfigResponse ConfigResponse = null;
            // Called outside the try, so a network exception propagates to StartSpeedup's outer
            // catch and ends the start with 0.
            string result = WebUtil.Post("/vni/v1/configurewy", parameters, 3).ToString();
            string EventInfo = result;
            Logger.Log(EventInfo);
            try
            {
                // On a parse failure the catch falls back to CommonResponse, keeping code and msg
                // with a null result.
                ConfigResponse = JsonConvert.DeserializeObject<SpeedupConfigResponse>(result);
                if (ConfigResponse.result == null || ConfigResponse.result.config == null)
                {
                    ConfigResponse = JsonConvert.DeserializeObject<SpeedupConfigResponse>(result);
                }
            }
            catch
            {
                CommonResponse ConfigResponse2 = JsonConvert.DeserializeObject<CommonResponse>(result);
                ConfigResponse = new SpeedupConfigResponse();
                ConfigResponse.code = ConfigResponse2.code;
                ConfigResponse.msg = ConfigResponse2.msg;
                ConfigResponse.result = null;
            }

            return ConfigResponse;
        }
        #endregion

        #region 获取加速器相关信息

        /// <summary>
        /// 获取EntranceIp
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetEntranceIp(uint flowGroupId)
        {
            // Pass-through to fd for the given flow group id.
            return fd.GetEntranceIp(flowGroupId);
        }

        /// <summary>
        /// 获取ExitIp
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetExitIp(uint flowGroupId)
        {
            // Pass-through to fd, mirroring GetEntranceIp.
            return fd.GetExitIp(flowGroupId);
        }
        #endregion

        #region 切换加速模式
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Switch(SpeedupMode mode)
        {
            // SpeedupMode.Lst maps to FDMode.Lst; every other value maps to FDMode.Lsp.
            BribetroFD.FDMode speedupMode = (BribetroFD.FDMode)(mode == SpeedupMode.Lst ? (int)BribetroFD.FDMode.Lst : (int)BribetroFD.FDMode.Lsp);
            try
            {
                // Unloads before reloading. If fd.Load throws, isLoaded stays false and
                // currentMode keeps the old mode, and the wrapped exception goes to the caller.
                fd.Unload();
                isLoaded = false;
                fd.Load(speedupMode);
                isLoaded = true;
                currentMode = speedupMode;
            }
            catch (Exception ex)
            {
                throw new Exception("加载模式修改出错！", ex);
            }
        }
        #endregion

        #region 获取日志列表
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<BribetroFD.LogItem> GetLogs()
        {
            // Returns whatever fd.GetLog yields, without copying or filtering.
            return fd.GetLog();
        }
        #endregion

        #region 第三方盒子调用API

        #region YY盒子发送相关数据
        /// <summary>
        /// 注入YY内存告诉web服务器
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]

        public static int Send_YY_Info(int gameId, int yyId)
        {
            // Game id and YY number come from the parameters rather than UserInfo, and only the
            // hallid comes from UserInfo.
            string param_s = "";
            param_s = param_s + "hallid=" + HttpUtility.UrlEncode(UserInfo.UserId.ToString());
            param_s = param_s + "&gameid=" + HttpUtility.UrlEncode(gameId.ToString());
            param_s = param_s + "&yyno=" + HttpUtility.UrlEncode(yyId.ToString());
            try
            {
                // The response is ignored; the method returns 1 when the post does not throw and 0
                // when it does.
                WebUtil.Post("/vni/v1/injection", param_s, 3).ToString();
                return 1;
            }
            catch
            {
                return 0;
            }
        }
        #endregion

        #endregion
    }
}
