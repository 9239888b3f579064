/*
 * State of one TCP link to an entrance server: its socket and stream, a status, heartbeat times, a
 * 1 MiB receive buffer with its fill count, and an outgoing SendPacket queue. The queue has its
 * own lock in SendPacketListLock. SendPacketWaitHandle is an auto-reset event, so each Set
 * releases one waiting thread and the event then resets.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace NaTools.Tools.DataType
{
    public class TcpConnection
    {
        public int Status = 0;

        public InNodeServer InNodeServerBuffer = null;

        public System.Net.Sockets.TcpClient Tcp = null;
        public System.Net.Sockets.NetworkStream TcpStream = null;

        public int ReceiveBytesCount = 0;

        public DateTime HeartbeatCheckTime = DateTime.Now;
        public DateTime HeartbeatSendTime = DateTime.Now;
        public DateTime HeartbeatReceiveTime = DateTime.Now;

        public List<SendPacket> SendPacketList = new List<SendPacket>();
        public Object SendPacketListLock = new Object();
        public EventWaitHandle SendPacketWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public byte[] ReceiveBytesBuffer = new Byte[1048576];
    }
}
