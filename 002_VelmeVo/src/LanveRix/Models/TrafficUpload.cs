using System;

namespace LanveRix.Models
{
    /// <summary>
    /// One connection's traffic record. Each IP and port is held both as a number and as a string,
    /// so set both together. String fields start empty, not null. TotalTrafficAmount is its own
    /// field and is not computed from download plus upload. LastUploadTime starts at creation.
    /// </summary>
    class TrafficUpload
    {
        /// <summary>
        /// 计时类数据（加速开始、结束，时间交叉的）用同一个id
        /// </summary>
        public uint FlowGroupId;
        /// <summary>
        /// 占用端本机IP
        /// </summary>
        public uint LocalIp;
        /// <summary>
        /// 占用端本机端口
        /// </summary>
        public int LocalPort;
        /// <summary>
        /// 占用端远程IP
        /// </summary>
        public uint RemoteIp;
        /// <summary>
        /// 占用端远程IP（字符串表示）
        /// </summary>
        public string RemoteIpString = string.Empty;
        /// <summary>
        /// 占用端远程端口
        /// </summary>
        public int RemotePort;
        /// <summary>
        /// 占用端远程端口（字符串表示）
        /// </summary>
        public string RemotePortString = string.Empty;
        /// <summary>
        /// 协议(6为TCP，17为UDP，其它为其他协议)
        /// </summary>
        public byte Protocol;
        /// <summary>
        /// 协议（字符串表示）
        /// </summary>
        public string ProtocolString = string.Empty;
        /// <summary>
        /// 域名
        /// </summary>
        public string Domain = string.Empty;
        /// <summary>
        /// 被识别规则
        /// </summary>
        public string MatchingRule = string.Empty;
        /// <summary>
        /// 进程名
        /// </summary>
        public string ProcessName = string.Empty;
        /// <summary>
        /// 下载的流量(KB)
        /// </summary>
        public double DownloadTrafficAmount;
        /// <summary>
        /// 上传的流量(KB)
        /// </summary>
        public double UploadTrafficAmount;
        /// <summary>
        /// 总流量
        /// </summary>
        public double TotalTrafficAmount;
        /// <summary>
        /// 上次上传时间
        /// </summary>
        public DateTime LastUploadTime = DateTime.Now;
        
    }
}
