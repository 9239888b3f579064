/*
 * Moves packets between a device handle and UDP node servers. GetPacketWorker reads the device
 * with DeviceIoControl and sorts each buffer by its first byte into one of four cases: outbound IP
 * packets, DNS queries, connection notices, and replies from a local TCP relay. Packets for a flow
 * group are wrapped in SendPacket objects, and SendSendPacketBuffer sends them to the group's
 * entry node. TCP to ports other than 80 and 443 is instead redirected to a local port and
 * recorded in TcpExchangeList, so that its replies can be rewritten back.
 * UdpConnectionReceiveWorker reads node datagrams, checks their length header and hands type 401
 * to an IP handler or to LspProcessReceivedIpPacket; both loops run until Unloading is true.
 */
using System;
using System.Threading;
using NaTools.Tools.DataType;

namespace SolteTia
{
    public partial class BribetroFD
    {
        /// <summary>
        /// Closes both sockets of a TcpExchange, shutting each down in both directions first. Each
        /// socket is handled in its own try, so an exception on the local socket (already closed,
        /// or null) does not stop the remote one from being closed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]//必须
        void ClearTcpExchange(TcpExchange TcpExchangeBuffer)
        {
            try
            {
                TcpExchangeBuffer.LocalSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                TcpExchangeBuffer.LocalSocket.Close();
            }
            catch { }
            try
            {
                TcpExchangeBuffer.RemoteSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                TcpExchangeBuffer.RemoteSocket.Close();
            }
            catch { }
        }
        /// <summary>
        /// Each pass asks the device to fill the buffer through code 1507370, and the first byte of
        /// the result picks the branch. Packets that a branch does not take over are handed back
        /// unchanged with code 1507410. Any exception inside a branch is logged with code 350 and
        /// the loop goes on with the next read.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]//必须
        void GetPacketWorker()
        {
            uint bytesRead = 0;
            // 66560 is 65 × 1024, which holds the largest IPv4 total length of 65535 bytes plus
            // the 8-byte prefix that comes before the IP header in the packet branches.
            byte[] bytes = new byte[66560];
            while (!Unloading)
            {
                // Reset before each call because the same variable receives the byte count. Reads
                // of 8 bytes or fewer carry nothing past the prefix and are ignored.
                bytesRead = 0;
                bool result = DeviceIoControl(HandleBribetroFD_Blocking, 1507370, null, 0, bytes, (uint)bytes.Length, ref bytesRead, IntPtr.Zero);
                if (result)
                {
                    if (bytesRead > 8)
                    {
                        try
                        {
                            // Kind 0 is an IP packet from a local program starting at offset 8.
                            // Offsets 17, 20 and 24 are the IPv4 protocol, source and destination
                            // fields (8 + 9, 8 + 12, 8 + 16), read big-endian as in network order.
                            if (bytes[0] == 0)
                            {
                                Predicate<TcpExchange> TcpExchangeLCPredicate = null;
                                Predicate<TcpExchange> TcpExchangeLEPredicate = null;
                                av GetPacketWorkerBuffer = new av();
                                if (!IsStarted) continue;
                                byte Protocol = bytes[17];
                                GetPacketWorkerBuffer.LocalIp = ((uint)bytes[20] << 24) + ((uint)bytes[21] << 16) + ((uint)bytes[22] << 8) + bytes[23];
                                GetPacketWorkerBuffer.RemoteIp = ((uint)bytes[24] << 24) + ((uint)bytes[25] << 16) + ((uint)bytes[26] << 8) + bytes[27];
                                // Destination as text, built from bytes 24 to 27 with the
                                // iAGT7PZUW(25588) separator between them. It becomes TargetIp of
                                // a new flow group and TcpExchange.RemoteIpString.
                                String RemoteIpString = bytes[24] +
                                                            fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) +
                                                            bytes[25] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) +
                                                            bytes[26] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) +
                                                            bytes[27];
                                // IHL is the low nibble of the first IP byte, counted in 32-bit
                                // words. For example, 0x45 gives 5 × 4 = 20, so the source port is
                                // at 8 + 20 = 28 and the destination port at 30.
                                Int32 HLen = (bytes[8] & 0x0F) * 4;
                                GetPacketWorkerBuffer.LocalPort = (UInt16)((bytes[8 + HLen] << 8) + bytes[8 + HLen + 1]);
                                GetPacketWorkerBuffer.RemotePort = (UInt16)((bytes[8 + HLen + 2] << 8) + bytes[8 + HLen + 3]);
                                // FlowGroupId comes from bytes 2 to 5 of the prefix, read by
                                // BitConverter in machine byte order rather than big-endian like
                                // the IP fields.
                                GetPacketWorkerBuffer.FlowGroupId = BitConverter.ToUInt32(bytes, 2);
                                SendPacket SendPacketBuffer = null;
                                // Packets with this fixed flow group id are relayed only if they
                                // are TCP and match an existing TcpExchange. They use that
                                // exchange's flow group instead of a FlowGroupList lookup.
                                if (GetPacketWorkerBuffer.FlowGroupId == 4126537205)//NCsoft发生器标志
                                {
                                    if (Protocol != 6) continue;
                                    TcpExchange TcpExchangeBuffer = null;
                                    bool TcpExchangeListLockBoolean = false;
                                    try
                                    {
                                        Monitor.Enter(TcpExchangeListLock, ref TcpExchangeListLockBoolean);
                                        TcpExchangeBuffer = TcpExchangeList.Find(TcpExchangeLCPredicate ?? (TcpExchangeLCPredicate = GetPacketWorkerBuffer.lc));
                                    }
                                    finally
                                    {
                                        if (TcpExchangeListLockBoolean) Monitor.Exit(TcpExchangeListLock);
                                    }
                                    // With no matching exchange the packet is returned to the
                                    // device as it was read, prefix included.
                                    if (TcpExchangeBuffer == null)
                                    {
                                        bool result1 = DeviceIoControl(HandleBribetroFD_Blocking, 1507410, null, 0, bytes, bytesRead, ref bytesRead, IntPtr.Zero);
                                        continue;
                                    }
                                    ChangeTcpMSS(bytes, 8, (int)bytesRead - 8);//修改 MSS 大小
                                    if (NeedCapturePacket) CapturePacket(bytes, 8, (int)bytesRead - 8);//捕获数据包
                                    // SendPacket gets the whole buffer and bytesRead, so the
                                    // 8-byte prefix is part of its input.
                                    SendPacketBuffer = new SendPacket(bytes, bytesRead, TcpExchangeBuffer.FlowGroupBuffer, true);
                                    SendPacketBuffer.Type = 400;
                                    SendSendPacketBuffer(SendPacketBuffer, TcpExchangeBuffer.FlowGroupBuffer);
                                    continue;
                                }
                                //PC程序
                                //先找到流量组
                                GetPacketWorkerBuffer.FlowGroupBuffer = FlowGroupList.Find(new Predicate<FlowGroup>(GetPacketWorkerBuffer.ld));
                                // A packet with no flow group is neither sent to a node nor handed
                                // back to the device; the loop simply reads the next one.
                                if (GetPacketWorkerBuffer.FlowGroupBuffer == null) continue;
                                if (GetPacketWorkerBuffer.FlowGroupBuffer.TargetIp == null || GetPacketWorkerBuffer.FlowGroupBuffer.InNodeServerBuffer == null || GetPacketWorkerBuffer.FlowGroupBuffer.OutNodeServerBuffer == null)//需要查找最佳进入与输出节点服务器
                                {
                                    // TargetIp is set from this packet's destination before the
                                    // node search, which gets 10000 as its second argument.
                                    GetPacketWorkerBuffer.FlowGroupBuffer.TargetIp = RemoteIpString;
                                    GetBestInNodeServerAndOutNodeServer(GetPacketWorkerBuffer.FlowGroupBuffer, 10000);
                                    // If no node pair is found the packet is skipped. The
                                    // condition above still holds next time, so the group's next
                                    // packet repeats the search.
                                    if (GetPacketWorkerBuffer.FlowGroupBuffer.InNodeServerBuffer == null || GetPacketWorkerBuffer.FlowGroupBuffer.OutNodeServerBuffer == null) continue;
                                }
                                // The send counter adds the IP packet length, bytesRead − 8,
                                // except for ICMP (protocol 1) to an address in TestPingIpList,
                                // which adds 0. For example, a 60-byte read adds 52.
                                TrafficAmountSend += (Protocol == 1) ? ((!TestPingIpList.Contains(GetPacketWorkerBuffer.RemoteIp)) ? (bytesRead - 8) : 0) : (bytesRead - 8);
                                // Only updates a TrafficInfo record that already exists, keyed by
                                // addresses, ports and protocol. This path never creates one; the
                                // 0x14 branch below adds them.
                                TrafficInfo TrafficInfoBuffer = TrafficInfoList_Find(GetPacketWorkerBuffer.LocalIp, GetPacketWorkerBuffer.LocalPort, GetPacketWorkerBuffer.RemoteIp, GetPacketWorkerBuffer.RemotePort, Protocol);
                                if (TrafficInfoBuffer != null) TrafficInfoBuffer.UploadTrafficAmount += (bytesRead - 8);
                                // TCP to any port other than 80 and 443 is redirected to
                                // TcpExchangeTcperPort on the local address instead of being
                                // wrapped for the node servers.
                                if (Protocol == 6 && GetPacketWorkerBuffer.RemotePort != 80 && GetPacketWorkerBuffer.RemotePort != 443)
                                {
                                    TcpExchange TcpExchangeBuffer = null;
                                    bool TcpExchangeListLockBoolean = false;
                                    try
                                    {
                                        Monitor.Enter(TcpExchangeListLock, ref TcpExchangeListLockBoolean);
                                        // Find and the later Add each take TcpExchangeListLock in
                                        // a separate section, and the lock is not held while the
                                        // new exchange is filled in.
                                        TcpExchangeBuffer = TcpExchangeList.Find(TcpExchangeLEPredicate ?? (TcpExchangeLEPredicate = GetPacketWorkerBuffer.le));
                                    }
                                    finally
                                    {
                                        if (TcpExchangeListLockBoolean) Monitor.Exit(TcpExchangeListLock);
                                    }
                                    if (TcpExchangeBuffer == null)
                                    {
                                        // The new exchange keeps the original remote address and
                                        // port so the 0x1e branch can put them back as the source
                                        // of relay replies.
                                        TcpExchangeBuffer = new TcpExchange();
                                        TcpExchangeBuffer.LocalIp = GetPacketWorkerBuffer.LocalIp;
                                        TcpExchangeBuffer.RemoteIp = GetPacketWorkerBuffer.RemoteIp;
                                        TcpExchangeBuffer.RemoteIpString = RemoteIpString;
                                        TcpExchangeBuffer.LocalPort = GetPacketWorkerBuffer.LocalPort;
                                        TcpExchangeBuffer.RemotePort = GetPacketWorkerBuffer.RemotePort;
                                        TcpExchangeBuffer.FlowGroupBuffer = GetPacketWorkerBuffer.FlowGroupBuffer;
                                        bool TcpExchangeListLockBoolean1 = false;
                                        try
                                        {
                                            Monitor.Enter(TcpExchangeListLock, ref TcpExchangeListLockBoolean1);
                                            TcpExchangeList.Add(TcpExchangeBuffer);
                                        }
                                        finally
                                        {
                                            if (TcpExchangeListLockBoolean1) Monitor.Exit(TcpExchangeListLock);
                                        }
                                    }
                                    //修改目标地址为本地地址
                                    bytes[24] = bytes[20];
                                    bytes[25] = bytes[21];
                                    bytes[26] = bytes[22];
                                    bytes[27] = bytes[23];
                                    //修改端口
                                    bytes[8 + HLen + 2] = (byte)(TcpExchangeTcperPort >> 8);
                                    // The port is written high byte first, keeping network order
                                    // in the TCP header.
                                    bytes[8 + HLen + 3] = (byte)TcpExchangeTcperPort;
                                    //发送到 TCP 本地转发
                                    byte[] IpPacketBytes = new byte[bytesRead - 8];
                                    Array.Copy(bytes, 8, IpPacketBytes, 0, IpPacketBytes.Length);
                                    bool result1 = DeviceIoControl(HandleBribetroFD_Blocking, 1507450, null, 0, IpPacketBytes, (uint)IpPacketBytes.Length, ref bytesRead, IntPtr.Zero);
                                    Array.Copy(IpPacketBytes, 0, bytes, 8, IpPacketBytes.Length);
                                    result1 = DeviceIoControl(HandleBribetroFD_Blocking, 1507410, null, 0, bytes, (uint)(8 + IpPacketBytes.Length), ref bytesRead, IntPtr.Zero);
                                    if (NeedCapturePacketLocal) CapturePacket(bytes, 8, IpPacketBytes.Length);
                                    continue;
                                }
                                // Anything not redirected (non-TCP, or TCP to 80 or 443) is
                                // wrapped whole and sent to the flow group's entry node.
                                ChangeTcpMSS(bytes, 8, (int)bytesRead - 8);//修改 MSS 大小
                                if (NeedCapturePacket) CapturePacket(bytes, 8, (int)bytesRead - 8);//捕获数据包
                                SendPacketBuffer = new SendPacket(bytes, bytesRead, GetPacketWorkerBuffer.FlowGroupBuffer, true);
                                SendPacketBuffer.Type = 400;
                                SendSendPacketBuffer(SendPacketBuffer, GetPacketWorkerBuffer.FlowGroupBuffer);
                            }
                            else if (bytes[0] == 10)
                            {
                                // Kind 10 is a UDP packet whose payload starts 8 bytes past the IP
                                // header. With HLen 20, the DNS message starts at offset 36 and is
                                // bytesRead − 36 bytes long.
                                Int32 HLen = (bytes[8] & 0x0F) * 4;
                                DnsPacket DnsPacketBuffer = new DnsPacket(bytes, 8 + HLen + 8, (int)bytesRead - 8 - HLen - 8);
                                // Only a packet that DnsPacket reports with Status 1 is taken
                                // over; any other is returned to the device at the end of this
                                // branch.
                                if (DnsPacketBuffer.Status == 1)
                                {
                                    String DnsServerIp = "";
                                    BlockRulesDns BlockRulesDnsBuffer = null;
                                    // The first question with a block rule decides the server and
                                    // ends the scan. Without any rule, the query goes to its
                                    // original destination address.
                                    for (int i = 0; i < DnsPacketBuffer.QuestionList.Count; i++)
                                    {
                                        BlockRulesDnsBuffer = CheckForBlockRulesDns(DnsPacketBuffer.QuestionList[i].Name);
                                        if (BlockRulesDnsBuffer != null) break;
                                    }
                                    if (BlockRulesDnsBuffer != null) DnsServerIp = BlockRulesDnsBuffer.DnsServerIp;
                                    else DnsServerIp = bytes[24] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[25] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[26] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[27];
                                    // The transaction ID and the raw network-order address and
                                    // port bytes are added to DnsExchangeList before the query is
                                    // sent.
                                    DnsExchange DnsExchangeBuffer = new DnsExchange();
                                    DnsExchangeBuffer.TransactionID = DnsPacketBuffer.TransactionID;
                                    Array.Copy(bytes, 20, DnsExchangeBuffer.LocalIp, 0, 4);
                                    Array.Copy(bytes, 24, DnsExchangeBuffer.RemoteIp, 0, 4);
                                    Array.Copy(bytes, 8 + HLen, DnsExchangeBuffer.LocalPort, 0, 2);
                                    Array.Copy(bytes, 8 + HLen + 2, DnsExchangeBuffer.RemotePort, 0, 2);
                                    bool DnsExchangeListLockBoolean = false;
                                    try
                                    {
                                        Monitor.Enter(DnsExchangeListLock, ref DnsExchangeListLockBoolean);
                                        DnsExchangeList.Add(DnsExchangeBuffer);
                                    }
                                    finally
                                    {
                                        if (DnsExchangeListLockBoolean) Monitor.Exit(DnsExchangeListLock);
                                    }
                                    try
                                    {
                                        // Only the DNS payload is sent, from UdpLocalDns to
                                        // DnsServerPort under UdpLocalDnsSendLock. A send error is
                                        // logged with code 340, and in either case the original
                                        // packet is not handed back to the device.
                                        byte[] IpPacketBytes = new byte[bytesRead - 8 - HLen - 8];
                                        Array.Copy(bytes, 8 + HLen + 8, IpPacketBytes, 0, IpPacketBytes.Length);
                                        bool UdpLocalDnsSendLockBoolean = false;
                                        try
                                        {
                                            Monitor.Enter(UdpLocalDnsSendLock, ref UdpLocalDnsSendLockBoolean);
                                            UdpLocalDns.Send(IpPacketBytes, IpPacketBytes.Length, DnsServerIp, DnsServerPort);
                                        }
                                        finally
                                        {
                                            if (UdpLocalDnsSendLockBoolean) Monitor.Exit(UdpLocalDnsSendLock);
                                        }
                                    }
                                    catch (Exception ex) { AppendLog(340, fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31392), ex); }
                                    continue;
                                }
                                // Reached only for packets that were not accepted as DNS queries;
                                // they go back to the device unchanged.
                                bool result1 = DeviceIoControl(HandleBribetroFD_Blocking, 1507410, null, 0, bytes, bytesRead, ref bytesRead, IntPtr.Zero);
                            }
                            else if (bytes[0] == 0x14)
                            {
                                // Kind 0x14 is a connection notice, not an IP packet, and its
                                // fields are little-endian. The addresses are therefore built from
                                // bytes 11 down to 8 and 17 down to 14, and the ports are read
                                // with BitConverter.
                                Predicate<DomainAndIp> DomainAndIpLFPredicate = null;
                                aw NetworkNotifyBuffer = new aw();
                                UInt32 FlowGroupId = BitConverter.ToUInt32(bytes, 2);
                                UInt32 LocalIp = ((UInt32)(bytes[11] << 24)) + ((uint)(bytes[10] << 16)) + ((uint)(bytes[9] << 8)) + bytes[8];
                                String LocalIpString = bytes[11] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[10] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[9] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[8];
                                int LocalPort = BitConverter.ToUInt16(bytes, 12);
                                UInt32 RemoteIp = ((uint)(bytes[17] << 24)) + ((uint)(bytes[16] << 16)) + ((uint)(bytes[15] << 8)) + bytes[14];
                                NetworkNotifyBuffer.RemoteIpString = bytes[17] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[16] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[15] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) + bytes[14];
                                int RemotePort = BitConverter.ToUInt16(bytes, 18);
                                byte Protocol = bytes[20];
                                // Protocols 1, 6 and 17 get fixed labels; any other number is
                                // shown as its decimal text.
                                String ProtocolString = bytes[20] == 1 ? fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(28906) : (bytes[20] == 6 ? fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(28896) : (bytes[20] == 17 ? fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(28974) : bytes[20] + ""));
                                byte Flags = bytes[21];
                                byte IPVer = bytes[22];
                                // IPVer 0 gives an empty string, 10 gives one label, and every
                                // other value gives a second label.
                                String IPVerString = bytes[22] == 0 ? "" : (bytes[22] == 10 ? fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31464) : fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31440));
                                // The process name is UTF-16 text from offset 23 to the end of the
                                // read, bytesRead − 23 bytes, with trailing NUL characters
                                // removed.
                                string ProcessName = System.Text.Encoding.Unicode.GetString(bytes, 23, (int)bytesRead - 15 - 8).TrimEnd('\0');
                                String Domain = "";
                                DomainAndIp DomainAndIpBuffer = null;
                                bool DomainAndIpListBoolean = false;
                                try
                                {
                                    Monitor.Enter(DomainAndIpListLock, ref DomainAndIpListBoolean);
                                    // The domain is looked up under DomainAndIpListLock. When one
                                    // is found, it is wrapped in two fixed strings for the log
                                    // entry.
                                    DomainAndIpBuffer = DomainAndIpList.Find(DomainAndIpLFPredicate ?? (DomainAndIpLFPredicate = NetworkNotifyBuffer.lf));
                                }
                                finally
                                {
                                    if (DomainAndIpListBoolean) Monitor.Exit(DomainAndIpListLock);
                                }
                                if (DomainAndIpBuffer != null) Domain = fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(29310) + DomainAndIpBuffer.Domain + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(29316);
                                // A record is created only for Flags 0, IPVer 0x0a and a flow
                                // group other than 4126537205, and only if no record for the same
                                // process and five-tuple exists. An exception from Add is ignored.
                                if (Flags == 0 && IPVer == 0x0a && FlowGroupId != 4126537205)
                                {
                                    TrafficInfo TrafficInfoBuffer = TrafficInfoList_Find(ProcessName, LocalIp, LocalPort, RemoteIp, RemotePort, Protocol);
                                    if (TrafficInfoBuffer == null)
                                    {
                                        TrafficInfoBuffer = new TrafficInfo();
                                        TrafficInfoBuffer.FlowGroupId = FlowGroupId;
                                        TrafficInfoBuffer.LocalIp = LocalIp;
                                        TrafficInfoBuffer.LocalPort = LocalPort;
                                        TrafficInfoBuffer.RemoteIp = RemoteIp;
                                        TrafficInfoBuffer.RemoteIpString = NetworkNotifyBuffer.RemoteIpString;
                                        TrafficInfoBuffer.RemotePort = RemotePort;
                                        TrafficInfoBuffer.RemotePortString = RemotePort + "";
                                        TrafficInfoBuffer.Protocol = Protocol;
                                        TrafficInfoBuffer.ProtocolString = ProtocolString;
                                        TrafficInfoBuffer.Domain = (DomainAndIpBuffer == null ? "" : DomainAndIpBuffer.Domain);
                                        TrafficInfoBuffer.ProcessName = ProcessName;
                                        try
                                        {
                                            TrafficInfoList.Add(TrafficInfoBuffer);
                                        }
                                        catch { }
                                    }
                                }
                                // Log code 10 is written only for Flags 0 and a process other than
                                // this program's ExeFileName, compared case-insensitively. Pings
                                // to TestPingIpList addresses are left out.
                                if (Flags == 0 && ProcessName.ToLower() != ExeFileName.ToLower())
                                {
                                    if (Protocol != 1 || !TestPingIpList.Contains(RemoteIp))
                                    {
                                        Newtonsoft.Json.Linq.JObject LogMessage = new Newtonsoft.Json.Linq.JObject();
                                        LogMessage[fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(21532)] = ProcessName;
                                        LogMessage[fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(29322)] = FlowGroupId;
                                        LogMessage[fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(29348)] = ProtocolString;
                                        LogMessage[fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(29368)] = LocalIpString + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(1850) + LocalPort;
                                        LogMessage[fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(29394)] = NetworkNotifyBuffer.RemoteIpString + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(1850) + RemotePort + Domain;
                                        LogMessage[fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(29434)] = IPVerString;
                                        AppendLog(10, LogMessage);
                                    }
                                }
                            }
                            else if (bytes[0] == 0x1e)
                            {
                                // Kind 0x1e is a reply from the local TCP relay. Its destination
                                // address and port are matched against TcpExchangeList, and an
                                // unmatched packet is skipped without being handed back.
                                Predicate<TcpExchange> TcpExchangeLGPredicate = null;
                                ax NetworkTcpNotifyBuffer = new ax();
                                // Byte 17 is the IPv4 protocol field. It serves as the protocol
                                // both for the ping exclusion and for the TrafficInfo key.
                                byte Flags1 = bytes[17];
                                NetworkTcpNotifyBuffer.RemoteIp = ((uint)(bytes[24] << 24)) + ((uint)(bytes[25] << 16)) + ((uint)(bytes[26] << 8)) + bytes[27];
                                Int32 HLen = (bytes[8] & 0x0F) * 4;
                                NetworkTcpNotifyBuffer.RemotePort = (UInt16)((bytes[8 + HLen + 2] << 8) + bytes[8 + HLen + 3]);
                                TcpExchange TcpExchangeBuffer = null;
                                bool TcpExchangeListLockBoolean = false;
                                try
                                {
                                    Monitor.Enter(TcpExchangeListLock, ref TcpExchangeListLockBoolean);
                                    TcpExchangeBuffer = TcpExchangeList.Find(TcpExchangeLGPredicate ?? (TcpExchangeLGPredicate = NetworkTcpNotifyBuffer.lg));
                                }
                                finally
                                {
                                    if (TcpExchangeListLockBoolean) Monitor.Exit(TcpExchangeListLock);
                                }
                                if (TcpExchangeBuffer == null) continue;
                                TrafficAmountReceive += (Flags1 == 1) ? ((!TestPingIpList.Contains(NetworkTcpNotifyBuffer.RemoteIp)) ? (bytesRead - 8) : 0) : (bytesRead - 8);
                                // The key is the packet's destination (the local side) followed by
                                // the exchange's original remote. This matches the
                                // local-then-remote order used when upload bytes are counted.
                                TrafficInfo TrafficInfoBuffer1 = TrafficInfoList_Find(NetworkTcpNotifyBuffer.RemoteIp, NetworkTcpNotifyBuffer.RemotePort, TcpExchangeBuffer.RemoteIp, TcpExchangeBuffer.RemotePort, Flags1);
                                if (TrafficInfoBuffer1 != null) TrafficInfoBuffer1.DownloadTrafficAmount += (bytesRead - 8);
                                // The capture is taken before the rewrite, so it shows the relay's
                                // own address and port.
                                if (NeedCapturePacketLocal) CapturePacket(bytes, 8, (int)bytesRead - 8);
                                // The source address and port are set back to the original remote
                                // of the exchange. The packet then goes through the same 1507450
                                // and 1507410 sequence as the redirect path.
                                bytes[20] = (byte)(TcpExchangeBuffer.RemoteIp >> 24);
                                bytes[21] = (byte)(TcpExchangeBuffer.RemoteIp >> 16);
                                bytes[22] = (byte)(TcpExchangeBuffer.RemoteIp >> 8);
                                bytes[23] = (byte)(TcpExchangeBuffer.RemoteIp);
                                bytes[8 + HLen] = (byte)(TcpExchangeBuffer.RemotePort >> 8);
                                bytes[8 + HLen + 1] = (byte)(TcpExchangeBuffer.RemotePort);
                                byte[] IpPacketBytes1 = new byte[bytesRead - 8];
                                Array.Copy(bytes, 8, IpPacketBytes1, 0, IpPacketBytes1.Length);
                                bool result1 = DeviceIoControl(HandleBribetroFD_Blocking, 1507450, null, 0, IpPacketBytes1, (uint)IpPacketBytes1.Length, ref bytesRead, IntPtr.Zero);
                                Array.Copy(IpPacketBytes1, 0, bytes, 8, IpPacketBytes1.Length);
                                result1 = DeviceIoControl(HandleBribetroFD_Blocking, 1507410, null, 0, bytes, (uint)(8 + IpPacketBytes1.Length), ref bytesRead, IntPtr.Zero);
                            }
                        }
                        catch (Exception ex) { AppendLog(350, fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31494), ex); }
                    }
                }
                else
                {
                    // A failed read waits 100 ms, so a device that keeps failing does not spin the
                    // loop.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// Sends a built SendPacket to the flow group's entry node over the shared UdpConnection,
        /// holding UdpConnectionSendLock. HeartbeatSendTime is updated only if Send returns without
        /// throwing, and failures are logged with code 360.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]//必须
        void SendSendPacketBuffer(SendPacket SendPacketBuffer, FlowGroup FlowGroupBuffer)
        {
            if (FlowGroupBuffer.InNodeServerBuffer == null || FlowGroupBuffer.OutNodeServerBuffer == null) return;//FlowGroupBuffer可能被其他线程修改，所以要先检查
            try
            {
                bool UdpConnectionSendLockBoolean = false;
                try
                {
                    Monitor.Enter(UdpConnectionSendLock, ref UdpConnectionSendLockBoolean);
                    UdpConnection.Send(SendPacketBuffer.GetBytes(), SendPacketBuffer.BytesLength, FlowGroupBuffer.InNodeServerBuffer.Ip, FlowGroupBuffer.InNodeServerBuffer.Port);
                }
                finally
                {
                    if (UdpConnectionSendLockBoolean) Monitor.Exit(UdpConnectionSendLock);
                }
                FlowGroupBuffer.InNodeServerBuffer.HeartbeatSendTime = DateTime.Now;
            }
            catch (Exception ex) { AppendLog(360, fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31540), ex); }
        }
        /// <summary>
        /// Searches TrafficInfoList in order and returns the first record whose addresses, ports
        /// and protocol all match. It returns null when nothing matches, and also when any
        /// exception occurs during the scan.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]//必须
        TrafficInfo TrafficInfoList_Find(UInt32 LocalIp, int LocalPort, UInt32 RemoteIp, int RemotePort, byte Protocol)
        {
            try
            {
                for (int i = 0; i < TrafficInfoList.Count; i++)
                {
                    if (TrafficInfoList[i].LocalIp == LocalIp && TrafficInfoList[i].LocalPort == LocalPort && TrafficInfoList[i].RemoteIp == RemoteIp && TrafficInfoList[i].RemotePort == RemotePort && TrafficInfoList[i].Protocol == Protocol) return TrafficInfoList[i];
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Same search, but ProcessName must also match with case-sensitive ordinal string
        /// equality. The 0x14 branch uses it so that no second record is made for the same process
        /// and five-tuple.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]//必须
        TrafficInfo TrafficInfoList_Find(String ProcessName, UInt32 LocalIp, int LocalPort, UInt32 RemoteIp, int RemotePort, byte Protocol)
        {
            try
            {
                for (int i = 0; i < TrafficInfoList.Count; i++)
                {
                    if (TrafficInfoList[i].ProcessName == ProcessName && TrafficInfoList[i].LocalIp == LocalIp && TrafficInfoList[i].LocalPort == LocalPort && TrafficInfoList[i].RemoteIp == RemoteIp && TrafficInfoList[i].RemotePort == RemotePort && TrafficInfoList[i].Protocol == Protocol) return TrafficInfoList[i];
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Receive loop for node datagrams. UdpConnection is created whenever it is null. On any
        /// exception the socket is closed, set to null and flagged with
        /// NeedIOControlSocketForReceiveFrom, so the next pass after a 1-second pause builds a new
        /// one.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]//必须
        void UdpConnectionReceiveWorker()
        {
            while (!Unloading)
            {
                try
                {
                    ay UdpConnectionReceiveWorkerBuffer = new ay();
                    if (UdpConnection == null)
                    {
                        UdpConnection = new System.Net.Sockets.UdpClient();
                        UdpConnection.ExclusiveAddressUse = true;//2.0.0
                        IOControlSocketForReceiveFrom(UdpConnection.Client);//2.0.0
                        UdpConnection.Client.SendBufferSize = 1024 * 1024 * 10;//2.0.0
                        UdpConnection.Client.ReceiveBufferSize = 1024 * 1024 * 10;//2.0.0
                        bool UdpConnectionSendLockBoolean = false;
                        try
                        {
                            Monitor.Enter(UdpConnectionSendLock, ref UdpConnectionSendLockBoolean);
                            // Sending a 1-byte datagram to port 5108 makes the unbound UdpClient
                            // take a local port, which Receive needs. The send uses
                            // UdpConnectionSendLock because SendSendPacketBuffer sends on the same
                            // socket under that lock.
                            UdpConnection.Send(new byte[1], 1, BindProbeIp ?? fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(24868), 5108);
                        }
                        finally
                        {
                            if (UdpConnectionSendLockBoolean) Monitor.Exit(UdpConnectionSendLock);
                        }
                    }
                    System.Net.IPEndPoint RemoteIpEndPointNCUdpConnectionReceiveWorker = null;
                    byte[] ReceivedBytes = UdpConnection.Receive(ref RemoteIpEndPointNCUdpConnectionReceiveWorker);
                    // Each datagram starts with two little-endian uint32 values, the total length
                    // and the type. Anything shorter than 8 bytes is logged with code 371 and
                    // dropped.
                    if (ReceivedBytes.Length < 8)
                    {
                        AppendLog(371, fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31592), fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31698) + ReceivedBytes.Length);
                        continue;
                    }
                    UInt32 ReceivedBytesLength = BitConverter.ToUInt32(ReceivedBytes, 0);
                    UInt32 ReceivedBytesType = BitConverter.ToUInt32(ReceivedBytes, 4);
                    // A length field that differs from the received size, for example 100 declared
                    // against 96 received, is logged with code 372 and the datagram is dropped.
                    if ((int)ReceivedBytesLength != ReceivedBytes.Length)
                    {
                        AppendLog(372, fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31592), fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31698) +
                                                            ReceivedBytes.Length +
                                                            fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31758) +
                                                            ReceivedBytesLength);
                        continue;
                    }
                    UdpConnectionReceiveWorkerBuffer.InNodeServerIp = RemoteIpEndPointNCUdpConnectionReceiveWorker.Address.ToString();
                    // A sender found in InNodeServerList gets HeartbeatReceiveTime refreshed for
                    // every datagram that passes the checks above, whatever its type.
                    InNodeServer InNodeServerBuffer = InNodeServerList.Find(new Predicate<InNodeServer>(UdpConnectionReceiveWorkerBuffer.lh));
                    if (InNodeServerBuffer != null) InNodeServerBuffer.HeartbeatReceiveTime = DateTime.Now;
                    // Only type 401 is acted on, with the whole datagram including its 8-byte
                    // header: LoadMode IP goes to ProcessReceivedIpPacket and every other mode to
                    // LspProcessReceivedIpPacket. Types 101, 201, 301, 501 and unknown types do
                    // nothing beyond the heartbeat update.
                    switch (ReceivedBytesType)
                    {
                        case 401:
                            {
                                if (LoadMode == FDMode.IP)
                                {
                                    ProcessReceivedIpPacket(ReceivedBytes, ReceivedBytesLength);
                                }
                                else
                                {
                                    LspProcessReceivedIpPacket(ReceivedBytes, ReceivedBytesLength);
                                }
                                break;
                            }
                        case 101:
                            {
                                break;
                            }
                        case 201:
                            {
                                break;
                            }
                        case 301:
                            {
                                break;
                            }
                        case 501:
                            {
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (UdpConnection != null) UdpConnection.Close();
                    }
                    catch { }
                    UdpConnection = null;
                    NeedIOControlSocketForReceiveFrom = true;//2.0.0
                    AppendLog(370, fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(31806), ex);
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Takes a node datagram made of an 8-byte header followed by an IPv4 packet, and handles
        /// UDP only. Fragments go through LspCheckIpReassemble first. The UDP payload is then sent
        /// from the SocketListener of the matching LspUdpIpPacketExchange to the packet's
        /// destination address and port.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]//必须
        void LspProcessReceivedIpPacket(byte[] IpPacketBytes, uint IpPacketSize)
        {
            // 8 + 20 is the header plus the smallest IPv4 header, and the upper bound keeps the
            // stated size within the array.
            if (IpPacketBytes == null || IpPacketSize < 8 + 20 || IpPacketSize > IpPacketBytes.Length) return;
            byte _Protocol = IpPacketBytes[17];
            if (_Protocol != 0x11) return;
            // Bytes 14 and 15 are the IPv4 flags and fragment offset. A zero value, or a first
            // byte of 0x40, skips reassembly. Otherwise LspCheckIpReassemble may replace the array
            // and size through ref, and a false result returns without sending.
            if (BitConverter.ToUInt16(IpPacketBytes, 14) != 0 && IpPacketBytes[14] != 0x40 && (!LspCheckIpReassemble(ref IpPacketBytes, ref IpPacketSize))) return;
            // Checked again because reassembly can return a different array and size.
            if (IpPacketBytes == null || IpPacketSize < 8 + 20 || IpPacketSize > IpPacketBytes.Length) return;
            uint _LocalIp = ((uint)IpPacketBytes[20] << 24) + ((uint)IpPacketBytes[21] << 16) + ((uint)IpPacketBytes[22] << 8) + IpPacketBytes[23];
            uint _RemoteIp = ((uint)IpPacketBytes[24] << 24) + ((uint)IpPacketBytes[25] << 16) + ((uint)IpPacketBytes[26] << 8) + IpPacketBytes[27];
            String _RemoteIpString = IpPacketBytes[24] +
                                        fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) +
                                        IpPacketBytes[25] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) +
                                        IpPacketBytes[26] + fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(25588) +
                                        IpPacketBytes[27];
            int _HLen = (IpPacketBytes[8] & 0x0F) * 4;
            // With 0x45 the IP header is 20 bytes, the UDP header is bytes 28 to 35 and the
            // payload starts at 36. An IHL below 5, or a size too short to hold the UDP header,
            // ends processing.
            if (_HLen < 20 || IpPacketSize < (uint)(8 + _HLen + 8)) return;
            ushort _LocalPort = (UInt16)((IpPacketBytes[8 + _HLen] << 8) + IpPacketBytes[8 + _HLen + 1]);
            ushort _RemotePort = (UInt16)((IpPacketBytes[8 + _HLen + 2] << 8) + IpPacketBytes[8 + _HLen + 3]);
            LspUdpIpPacketExchange _LspUdpIpPacketExchange = null;
            bool LspUdpIpPacketExchangeListLockBoolean = false;
            try
            {
                Monitor.Enter(LspUdpIpPacketExchangeListLock, ref LspUdpIpPacketExchangeListLockBoolean);
                // The lookup passes the packet's destination first and its source second, the
                // reverse of the order they were read in, while holding
                // LspUdpIpPacketExchangeListLock.
                _LspUdpIpPacketExchange = LspUdpIpPacketExchangeList_Find(_RemoteIp, _RemotePort, _LocalIp, _LocalPort);
            }
            finally
            {
                if (LspUdpIpPacketExchangeListLockBoolean) Monitor.Exit(LspUdpIpPacketExchangeListLock);
            }
            if (_LspUdpIpPacketExchange == null || _LspUdpIpPacketExchange.SocketListener == null || _LspUdpIpPacketExchange.LspSocketExchangeBuffer == null) return;
            // The payload length is IpPacketSize minus the 8-byte header, the IP header and the
            // 8-byte UDP header. For example, 100 bytes with HLen 20 sends 64 bytes.
            _LspUdpIpPacketExchange.SocketListener.SendTo(IpPacketBytes, 8 + _HLen + 8, (int)(IpPacketSize - 8 - _HLen - 8), System.Net.Sockets.SocketFlags.None, new System.Net.IPEndPoint(System.Net.IPAddress.Parse(_RemoteIpString), _RemotePort));
            // Counted only after SendTo returns. An exception from SendTo reaches
            // UdpConnectionReceiveWorker's catch, which then closes and rebuilds UdpConnection.
            TrafficAmountReceive += (IpPacketSize - 8);
            if (_LspUdpIpPacketExchange.LspSocketExchangeBuffer.TrafficInfoBuffer != null) _LspUdpIpPacketExchange.LspSocketExchangeBuffer.TrafficInfoBuffer.DownloadTrafficAmount += (IpPacketSize - 8);
        }
    }
}
