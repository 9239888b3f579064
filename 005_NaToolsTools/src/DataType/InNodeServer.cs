/*
 * Describes one entrance server: its address and ports, collected ping results, heartbeat times
 * and the pool of TCP connections to it. The connection list has its own lock in
 * TcpConnectionListLock, and the time a new connection was started has its own in
 * StartNewTcpConnectionTimeLock.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace NaTools.Tools.DataType
{
    public class InNodeServer
    {
        public String Ip = "";
        public Int32 Port = 0;

        public Int32 PortForTcpStream = 0;

        public List<Double> NetworkStatusTestPingResult = new List<Double>();
        public DateTime NetworkStatusTestLastPingTime = DateTime.Now;

        public DateTime HeartbeatSendTime = DateTime.Now;
        public DateTime HeartbeatReceiveTime = DateTime.Now;

        public List<TcpConnection> TcpConnectionList = new List<TcpConnection>();
        public Object TcpConnectionListLock = new Object();

        public DateTime StartNewTcpConnectionTime = DateTime.MinValue;
        public Object StartNewTcpConnectionTimeLock = new Object();
    }
}
