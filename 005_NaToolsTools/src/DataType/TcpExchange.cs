/*
 * Pairs a local and a remote TcpClient, each with its stream, and records both endpoints as
 * numbers, the remote IP as text, the owning flow group and the creation time.
 */
using System;
using System.Net.Sockets;

namespace NaTools.Tools.DataType
{
    public class TcpExchange
    {
        public UInt32 LocalIp = 0;
        public UInt16 LocalPort = 0;
        public UInt32 RemoteIp = 0;
        public UInt16 RemotePort = 0;

        public FlowGroup FlowGroupBuffer = null;

        public TcpClient LocalTcp = null;
        public NetworkStream LocalTcpStream = null;

        public TcpClient RemoteTcp = null;
        public NetworkStream RemoteTcpStream = null;

        public String RemoteIpString = "";
        
        public DateTime CreateTime = DateTime.Now;
    }
}
