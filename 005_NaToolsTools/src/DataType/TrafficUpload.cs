/*
 * Per-connection traffic record for a flow group. It keeps numeric and text forms of the remote
 * endpoint and protocol, the download, upload and total amounts, the matched domain, rule and
 * process name, and LastUploadTime, which is set at construction.
 */
using System;

namespace NaTools.Tools.DataType
{
    public class TrafficUpload
    {
        public UInt32 FlowGroupId = 0;

        public UInt32 LocalIp = 0;
        public Int32 LocalPort = 0;
        public UInt32 RemoteIp = 0;
        public Int32 RemotePort = 0;
        public Byte Protocol = 0;

        public Double DownloadTrafficAmount = 0;
        public Double UploadTrafficAmount = 0;
        public Double TotalTrafficAmount = 0;
 
        public String RemoteIpString = "";
        public String RemotePortString = "";
        public String ProtocolString = "";
 
        public String Domain = "";

        public String MatchingRule = "";
        public String ProcessName = "";

        public DateTime LastUploadTime = DateTime.Now;
    }
}
