/*
 * Collects constants shared by the engine: log text used by LSP forwarding, the JSON key names and
 * values exchanged with relay servers, the packet type codes, and the speed-test log codes. Only
 * names and values are defined here, with no logic.
 */
using System;

namespace SolteTia
{
    /// <summary>
    /// 日志文字（LSP 转发过程的日志标题与异常信息）
    /// </summary>
    internal static class LogDictionary
    {
        public const string LSPCHECKFORBLOCKRULES = "LSP规则检查异常";
        public const string LOCALWAITTIMEOUT = "等待本地连接超时";
        /// <summary>
        /// LSPLISTENSTART1 ends with a space and LSPLISTENSTART2 begins with one, so any text
        /// placed between the two is spaced off on both sides.
        /// </summary>
        public const string LSPLISTENSTART1 = "LSP开始转发 ";
        public const string LSPLISTENSTART2 = " 的TCP连接";
        public const string LSPTCPEXCHANGEWORKER = "LSP TCP转发线程异常";
        public const string LSPWAITFORIPRESPONSE = "等待中继应答时连接断开 ";
        public const string LSPIPRESPONSERECEIVED = "已收到中继应答";
        public const string LSPWAITFORIPRESPONSETIMEOUT = "等待中继应答超时";
        public const string LSPTCPCONNECTCALLBACK = "LSP连接中继服务器异常";
        public const string LSPLOCALREADCB = "本地连接读取结束 ";
        public const string LSPREMOTEREADCB = "远程连接读取结束 ";
        public const string NOTLOADED = "加速未启动";
    }

    /// <summary>
    /// 与入口/出口中继服务器交换的 JSON 键名与取值
    /// </summary>
    internal static class AppInfo
    {
        /// <summary>
        /// Unlike the lowercase key names that follow, BribeTroSite and SoftwareId are fixed
        /// identifiers and not JSON keys.
        /// </summary>
        public const string BribeTroSite = "BribetroFD";
        public const string AppId = "appid";
        public const string SoftwareId = "SolteTia";
        public const string FlowId = "flowid";
        public const string FlowGroupId = "flowgroupid";
        public const string FlowGroupLevel = "flowgrouplevel";
        public const string OutNodeServerId = "outserverid";
        public const string OutNodeServerIp = "outserverip";
        public const string DestinationIp = "targetip";
        public const string NodeIp = "nodeip";
        /// <summary>
        /// sent and received are the packet counts reported with a speed test, which together give
        /// its loss.
        /// </summary>
        public const string PacketCountSent = "sent";
        public const string PacketCountReceived = "received";
        public const string DelayAC = "delayac";
        public const string EntranceIp = "entranceip";
        public const string EntrancePort = "entranceport";
        public const string DelayA = "delaya";
        public const string DelayB = "delayb";
        public const string DelayC = "delayc";
        public const string LostA = "losta";
        public const string LostB = "lostb";
        public const string LostC = "lostc";
        public const string Result = "result";
        public const string InfoList = "infolist";
        // 测速请求中的节点标记，应答按大写比较；长度为1，测速结果串长度大于1即为失败
        public const string CheckFirst = "A";
        /// <summary>
        /// Results are carried as the strings "0" and "1", so any comparison must be made against
        /// strings, not numbers.
        /// </summary>
        public const string Success = "0";
        public const string Failure = "1";
    }

    /// <summary>
    /// 与中继服务器之间的数据包类型（请求为 N00，应答为 N01）
    /// </summary>
    internal enum P2PType : uint
    {
        /// <summary>
        /// The codes come in pairs, 200/201 and 300/301, one pair per kind of exchange.
        /// </summary>
        GetEntrancePingRin = 200,
        GetEntrancePingRout = 201,
        GetSendPathMsgABForRin = 300,
        GetSendPathMsgBForRout = 301,
    }

    /// <summary>
    /// 测速过程的日志代码
    /// </summary>
    internal enum HistoryLog
    {
        /// <summary>
        /// These codes have explicit values, so the numbers recorded in logs stay fixed even if the
        /// order of the members changes.
        /// </summary>
        G_GetBestInNodeServerAndOutNodeServer = 11,
        C_SpeedTest = 240,
        D_ReceiveABForLocal = 241,
        E_ReceiveABForLocalError = 242,
    }
}
