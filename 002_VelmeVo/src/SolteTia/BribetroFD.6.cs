/*
 * Processes IPv4 packets that arrive from a device handle and picks the best entry/exit server
 * pair for a flow group. Each received buffer has an 8-byte prefix before the IP header. It goes
 * through MSS adjustment and fragment reassembly, is optionally captured, is handed back to the
 * device through two control calls, and is then counted as download traffic. Speed testing is
 * rate-limited per flow group and run on a background worker. The worker pings every entry server,
 * asks each entry server to test every exit server, scores each pair and stores the lowest-scoring
 * pair on the flow group, where the waiting caller sees it through SpeedTestDone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Net.Sockets;
using System.Threading;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32.SafeHandles;

namespace SolteTia
{
    public partial class BribetroFD
    {
        /// <summary>
        /// Buffers IPv4 fragments keyed by identification, source and destination address, and
        /// returns true only when a whole datagram is assembled. In that case both ref arguments
        /// are replaced with the assembled buffer and its size. Offsets are shifted by the 8-byte
        /// prefix, so byte 8 is the version/IHL byte, 12 is the identification, 14–15 are flags and
        /// fragment offset, and 20/24 are the source/destination addresses. Any exception is
        /// swallowed and reported as false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool LspCheckIpReassemble(ref byte[] IpPacketBytes, ref UInt32 IpPacketSize)
        {
            try
            {
                // The identification is read in host byte order, which does not matter here
                // because it is only compared for equality as part of the lookup key.
                UInt16 IpIdTmp = BitConverter.ToUInt16(IpPacketBytes, 12);
                UInt32 LocalIpTmp = ((UInt32)IpPacketBytes[20] << 24) + ((UInt32)IpPacketBytes[21] << 16) + (((UInt32)IpPacketBytes[22]) << 8) + IpPacketBytes[23];
                UInt32 RemoteIpTmp = ((UInt32)IpPacketBytes[24] << 24) + ((UInt32)IpPacketBytes[25] << 16) + (((UInt32)IpPacketBytes[26]) << 8) + IpPacketBytes[27];
                // IHL counts 32-bit words, so a value of 5 gives a 20-byte header and 15 gives 60.
                Int32 IpHeaderSizeTmp = (IpPacketBytes[8] & 15) * 4;
                // Payload excludes both the 8-byte prefix and the IP header; for example, a size
                // of 1508 with a 20-byte header leaves 1480 payload bytes.
                int PayloadSizeTmp = (int)IpPacketSize - 8 - IpHeaderSizeTmp;

                // Rejects headers shorter than the 20-byte IPv4 minimum, sizes larger than the
                // array, and sizes too small to hold the prefix plus header.
                if (IpHeaderSizeTmp < 20 || IpPacketSize > IpPacketBytes.Length || PayloadSizeTmp < 0)
                {
                    return false;
                }

                LspIpReassemble LspIpReassembleBuffer = null;
                lock (LspIpReassembleListLock)
                {
                    // Every call first drops assemblies created 3 or more seconds ago, so
                    // fragments of a datagram that never completes are discarded.
                    LspIpReassembleList.RemoveAll(x => DateTime.Now.Subtract(x.CreateTime).TotalSeconds >= 3);
                    LspIpReassembleBuffer = LspIpReassembleList.Find(x => x.ID == IpIdTmp && x.LocalIp == LocalIpTmp && x.RemoteIp == RemoteIpTmp);
                }

                // The first fragment seen for a key creates the entry. The lookup and the add use
                // separate locks, so two concurrent fragments of the same datagram could each
                // create an entry.
                if (LspIpReassembleBuffer == null)
                {
                    LspIpReassembleBuffer = new LspIpReassemble();
                    LspIpReassembleBuffer.ID = IpIdTmp;
                    LspIpReassembleBuffer.LocalIp = LocalIpTmp;
                    LspIpReassembleBuffer.RemoteIp = RemoteIpTmp;
                    LspIpReassembleBuffer.IpHeaderSize = IpHeaderSizeTmp;
                    lock (LspIpReassembleListLock)
                    {
                        LspIpReassembleList.Add(LspIpReassembleBuffer);
                    }
                }

                // All fragments of one datagram must share the header length recorded by the first
                // fragment seen; otherwise the fragment is refused.
                if (LspIpReassembleBuffer.IpHeaderSize != IpHeaderSizeTmp)
                {
                    return false;
                }

                // 0x20 in the flags byte is the More Fragments bit. It is clear only on the final
                // fragment.
                byte FragmentationFlags = (byte)(IpPacketBytes[14] & 32);
                // The 13-bit fragment offset counts 8-byte units; for example, bytes 0x00 0xB9
                // give 185 * 8 = 1480.
                int FragmentationOffsetBytes = ((((IpPacketBytes[14] & 31) << 8) + IpPacketBytes[15]) * 8);

                // The fragment must land inside the entry's buffer (prefix + header + offset +
                // payload) and must keep the IP total length within 65535.
                if (LspIpReassembleBuffer.IpPacket == null
                    || IpHeaderSizeTmp + FragmentationOffsetBytes + PayloadSizeTmp > UInt16.MaxValue
                    || 8 + IpHeaderSizeTmp + FragmentationOffsetBytes + PayloadSizeTmp > LspIpReassembleBuffer.IpPacket.Length)
                {
                    return false;
                }

                // ReceiveSize sums the payload bytes of every accepted fragment.
                LspIpReassembleBuffer.ReceiveSize += (int)IpPacketSize - 8 - IpHeaderSizeTmp;

                // Only the last fragment reveals the full payload length: its offset plus its own
                // payload, for example 2960 + 500 = 3460.
                if (FragmentationFlags == 0)
                {
                    LspIpReassembleBuffer.TotalSize = FragmentationOffsetBytes + (int)IpPacketSize - 8 - IpHeaderSizeTmp;
                }

                // The offset-0 fragment is copied whole, prefix and header included, so the
                // assembled packet reuses its headers. Later fragments copy only their payload to
                // prefix + header + offset.
                if (FragmentationOffsetBytes == 0)
                {
                    Array.Copy(IpPacketBytes, 0, LspIpReassembleBuffer.IpPacket, 0, IpPacketSize);
                }
                else
                {
                    Array.Copy(IpPacketBytes, 8 + IpHeaderSizeTmp, LspIpReassembleBuffer.IpPacket, 8 + IpHeaderSizeTmp + FragmentationOffsetBytes, IpPacketSize - 8 - IpHeaderSizeTmp);
                }

                // Completion requires that the last fragment has been seen (TotalSize non-zero)
                // and that enough payload bytes have arrived.
                if (LspIpReassembleBuffer.TotalSize != 0 && LspIpReassembleBuffer.ReceiveSize >= LspIpReassembleBuffer.TotalSize)
                {
                    IpPacketBytes = LspIpReassembleBuffer.IpPacket;
                    // For example, with a 20-byte header and TotalSize 3460, the new size is 8 +
                    // 20 + 3460 = 3488.
                    IpPacketSize = (UInt32)(8 + IpHeaderSizeTmp + LspIpReassembleBuffer.TotalSize);

                    // Rewrites the IP total-length field (prefix offset 10) in network byte order,
                    // here 20 + 3460 = 3480, then zeroes the flags/offset bytes so the result
                    // looks unfragmented.
                    Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(IpHeaderSizeTmp + LspIpReassembleBuffer.TotalSize))), 0, IpPacketBytes, 10, 2);
                    IpPacketBytes[14] = 0;
                    IpPacketBytes[15] = 0;

                    lock (LspIpReassembleListLock)
                    {
                        // A finished assembly is removed at once so a later datagram reusing the
                        // same identification starts fresh.
                        LspIpReassembleList.Remove(LspIpReassembleBuffer);
                    }

                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Handles one received packet in the prefixed format. A fragmented packet is processed
        /// only after LspCheckIpReassemble completes it, and then the assembled buffer is used from
        /// that point on. Traffic is counted after the two device calls, and only for packets that
        /// pass the TCP port filter.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProcessReceivedIpPacket(byte[] IpPacketBytes, UInt32 IpPacketSize)
        {
            // MSS adjustment works on the IP part only, so it starts past the 8-byte prefix.
            ChangeTcpMSS(IpPacketBytes, 8, (int)IpPacketSize - 8);

            // A packet goes straight through when the flags/offset word is zero or its flags byte
            // is exactly 0x40 (Don't Fragment only). Any other packet is sent to reassembly, and
            // processing stops until that returns true.
            if (BitConverter.ToUInt16(IpPacketBytes,14) != 0 && IpPacketBytes[14]!=0x40 && !LspCheckIpReassemble(ref IpPacketBytes, ref IpPacketSize))
            {
                return;
            }

            if (NeedCapturePacket)
            {
                CapturePacket(IpPacketBytes, 8, (int)IpPacketSize - 8);
            }

            UInt32 BytesRead = 0;
            // The first device call receives only the IP part, copied into its own array. Whatever
            // the call writes there is copied back past the prefix before the second call, which
            // receives the whole prefixed buffer.
            byte[] IpPacketBytesTemp = new byte[IpPacketSize - 8];
            Array.Copy(IpPacketBytes, 8, IpPacketBytesTemp, 0, IpPacketBytesTemp.Length);
            DeviceIoControl(this.HandleBribetroFD, 1507450u, null, 0, IpPacketBytesTemp, (uint)IpPacketBytesTemp.Length, ref BytesRead, IntPtr.Zero);
            Array.Copy(IpPacketBytesTemp, 0, IpPacketBytes, 8, IpPacketBytesTemp.Length);
            DeviceIoControl(this.HandleBribetroFD, 1507410u, null, 0, IpPacketBytes, IpPacketSize, ref BytesRead, IntPtr.Zero);

            // These fields are re-read after reassembly and the device calls, because
            // IpPacketBytes may now be the assembled buffer. The port offsets assume a TCP or UDP
            // header directly after the IP header.
            byte IpProtocol = IpPacketBytes[17];
            UInt32 LocalIp = ((UInt32)IpPacketBytes[20] << 24) + ((UInt32)IpPacketBytes[21] << 16) + (((UInt32)IpPacketBytes[22]) << 8) + IpPacketBytes[23];
            UInt32 RomoteIp = ((UInt32)IpPacketBytes[24] << 24) + ((UInt32)IpPacketBytes[25] << 16) + (((UInt32)IpPacketBytes[26]) << 8) + IpPacketBytes[27];
            Int32 IpHeaderSize = (IpPacketBytes[8] & 15) * 4;
            UInt16 SourcePort = (UInt16)((IpPacketBytes[8 + IpHeaderSize] << 8) + IpPacketBytes[8 + IpHeaderSize + 1]);
            UInt16 DestinationPort = (UInt16)((IpPacketBytes[8 + IpHeaderSize + 2] << 8) + IpPacketBytes[8 + IpHeaderSize + 3]);

            // TCP packets whose source port is neither 80 nor 443 return here and are not counted
            // as traffic. Other protocols continue.
            if(IpProtocol==(byte)6 && SourcePort != 80 && SourcePort != 443)
            {
                return;
            }

            // Counts IP bytes (size minus prefix). An ICMP packet (protocol 1) is counted as zero
            // when its source-address field is in TestPingIpList.
            TrafficAmountReceive += IpProtocol == (byte)1 ? (TestPingIpList.Contains(LocalIp) ? 0 :(IpPacketSize - 8)) : (IpPacketSize - 8);

            // Destination address/port are passed before source address/port; the matching flow's
            // download counter gets the same IP byte count.
            TrafficInfo TrafficInfoBuffer = TrafficInfoList_Find(RomoteIp, (int)DestinationPort, LocalIp, (int)SourcePort, IpProtocol);

            if (TrafficInfoBuffer != null)
            {
                TrafficInfoBuffer.DownloadTrafficAmount += IpPacketSize - 8;
            }
        }

        /// <summary>
        /// Starts a speed test for a flow group and blocks the caller for at most
        /// TimeOutMilliSecond. The wait ends early when the worker sets SpeedTestDone. If the
        /// worker exits without setting it, the caller waits for the full timeout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetBestInNodeServerAndOutNodeServer(FlowGroup FlowGroupBuffer, int TimeOutMilliSecond)
        {
            if (!IsStarted)
            {
                return;
            }

            lock (FlowGroupBuffer.SpeedTestingLock)
            {
                // Nothing is tested unless the group has at least one entry and one exit server.
                if (FlowGroupBuffer.InNodeServerList.Count == 0 || FlowGroupBuffer.OutNodeServerList.Count == 0)
                {
                    return;
                }

                // A new test may start only if more than 9 seconds have passed since the last
                // start. The worker resets LastSpeedTestTime to MinValue when it finishes, so the
                // next call after a completed run is not throttled.
                if (DateTime.Now.Subtract(FlowGroupBuffer.LastSpeedTestTime).TotalSeconds > 9)
                {
                    FlowGroupBuffer.LastSpeedTestTime = DateTime.Now;
                    // SpeedTestDone is cleared under the same lock so the wait loop below cannot
                    // see a stale true from a previous run.
                    FlowGroupBuffer.SpeedTestDone = false;
                }
                else
                {
                    return;
                }
            }

            Thread GetBestInNodeServerAndOutNodeServerThread = new Thread(GetBestInNodeServerAndOutNodeServerWorker);
            GetBestInNodeServerAndOutNodeServerThread.IsBackground = true;
            GetBestInNodeServerAndOutNodeServerThread.Start(FlowGroupBuffer);

            DateTime StartTimeTemp = DateTime.Now;

            while (DateTime.Now.Subtract(StartTimeTemp).TotalMilliseconds < TimeOutMilliSecond)
            {
                if (FlowGroupBuffer.SpeedTestDone)
                {
                    return;
                }
                // Polls every 10 ms; the worker thread keeps running in the background after a
                // timeout.
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Measures one entry server and writes Delay_A, Lost_A and Result into the state object.
        /// The worker waits for the Result of each of these thread-pool items.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PingInNodeServer(Object StateInfo)
        {
            InNodeServerPingResult InNodeServerPingResultBuffer = StateInfo as InNodeServerPingResult;

            if (InNodeServerPingResultBuffer == null)
            {
                return;
            }

            int CheckPingCount = 0;
            double CheckPingSum = 0;

            try
            {
                // Four ICMP echoes with a 350 ms timeout each. Only successful replies add to the
                // count and the round-trip sum. An exception stops the loop and keeps the partial
                // counts.
                for (int i = 0; i < 4; i++)
                {
                    Ping PingInNodeServer = new Ping();
                    PingReply PingReplyBuffer = PingInNodeServer.Send(InNodeServerPingResultBuffer.InNodeServerBuffer.Ip, 350, Encoding.UTF8.GetBytes(AppInfo.BribeTroSite));
                    if (PingReplyBuffer.Status == IPStatus.Success)
                    {
                        CheckPingCount++;
                        CheckPingSum += PingReplyBuffer.RoundtripTime;
                    }
                }
            }
            catch
            {
            }

            // The UDP probe runs only if no ICMP echo succeeded.
            if (CheckPingCount == 0)
            {
                try
                {
                    UdpClient UdpClientCheckPing = new UdpClient();
                    UdpClientCheckPing.ExclusiveAddressUse = true;
                    IOControlSocketForReceiveFrom(UdpClientCheckPing.Client);
                    UdpClientCheckPing.Client.SendBufferSize = 131072;
                    UdpClientCheckPing.Client.ReceiveBufferSize = 131072;

                    JObject JObjectForCheckPing = new JObject();
                    JObjectForCheckPing[AppInfo.AppId] = AppInfo.SoftwareId;
                    SendPacket SendPacketForGetEntrancePing = new SendPacket(JObjectForCheckPing);
                    SendPacketForGetEntrancePing.Type = (UInt32)P2PType.GetEntrancePingRin;

                    // Four identical requests are sent back to back, and delays are measured from
                    // one start time taken after the sends. Each reply therefore contributes its
                    // arrival time since that start, not a per-request round trip.
                    for (int i = 0; i < 4; i++)
                    {
                        UdpClientCheckPing.Send(SendPacketForGetEntrancePing.GetBytes(), SendPacketForGetEntrancePing.BytesLength, InNodeServerPingResultBuffer.InNodeServerBuffer.Ip, InNodeServerPingResultBuffer.InNodeServerBuffer.Port);
                    }

                    DateTime StartTimeTemp = DateTime.Now;

                    while (true)
                    {
                        if (UdpClientCheckPing.Client.Poll(1, SelectMode.SelectRead))
                        {
                            IPEndPoint RemotePointReceiver = null;
                            byte[] ReceiveBuffer = UdpClientCheckPing.Receive(ref RemotePointReceiver);
                            // A valid datagram must exceed 8 bytes and start with an Int32 equal
                            // to its own length; the packet type is the UInt32 at offset 4.
                            if (ReceiveBuffer.Length <= 8 || BitConverter.ToInt32(ReceiveBuffer, 0) != ReceiveBuffer.Length)
                            {
                                continue;
                            }
                            UInt32 PacketType = BitConverter.ToUInt32(ReceiveBuffer, 4);
                            if (PacketType != (UInt32)P2PType.GetEntrancePingRout)
                            {
                                continue;
                            }

                            CheckPingCount++;
                            CheckPingSum += DateTime.Now.Subtract(StartTimeTemp).TotalMilliseconds;

                            // The loop ends after four matching replies or 2300 ms, whichever
                            // comes first. The timeout is checked only when no datagram is
                            // waiting.
                            if (CheckPingCount < 4)
                            {
                                continue;
                            }
                            break;
                        }

                        if (DateTime.Now.Subtract(StartTimeTemp).TotalMilliseconds > 2300)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }

            // No reply at all gives a 3000 delay. For example, 2 replies at 40 and 60 give Delay_A
            // 50, Lost_A 0.5 and Result 50 * 1.5 = 75.
            InNodeServerPingResultBuffer.Delay_A = CheckPingCount == 0 ? 3000 : CheckPingSum / CheckPingCount;
            InNodeServerPingResultBuffer.Lost_A = (4 - CheckPingCount) / 4.0;
            InNodeServerPingResultBuffer.Result = InNodeServerPingResultBuffer.Delay_A * (1 + InNodeServerPingResultBuffer.Lost_A);
        }

        /// <summary>
        /// Runs one speed test for a flow group. Each entry server is pinged in parallel, and then
        /// a UDP request is sent through every entry server for every exit server. Replies give
        /// Delay_B/Lost_B per pair. The lowest Result_ABC wins and becomes the group's entry/exit
        /// pair, and the full result table is logged. The finally block always closes the socket
        /// and resets LastSpeedTestTime.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetBestInNodeServerAndOutNodeServerWorker(object StateInfo)
        {
            if (!IsStarted)
            {
                return;
            }

            FlowGroup FlowGroupBuffer = StateInfo as FlowGroup;

            if (FlowGroupBuffer == null)
            {
                return;
            }

            AppendLog(0, "GetBestInNodeServerAndOutNodeServer_0, for FlowGroup_" + FlowGroupBuffer.FlowGroupId.ToString() + " Level_" + FlowGroupBuffer.FlowGroupLevel.ToString() + " DestinationIp_" + FlowGroupBuffer.TargetIp + (FlowGroupBuffer.OutNodeServerBuffer == null ? "" : (" BestOutNodeServer_" + BytesToOutNodeServerId(FlowGroupBuffer.OutNodeServerBuffer.Id) + " OutNodeNat_" + Encoding.ASCII.GetString(FlowGroupBuffer.OutNodeServerBuffer.Ip))), "");

            UdpClient UdpClientSpeedTest = null;

            try
            {
                List<InNodeServerPingResult> InNodeServerPingResultList = new List<InNodeServerPingResult>();

                for (int i = 0; i < FlowGroupBuffer.InNodeServerList.Count; i++)
                {
                    InNodeServerPingResult InNodeServerPingResultBuffer = new InNodeServerPingResult();
                    InNodeServerPingResultBuffer.InNodeServerBuffer = FlowGroupBuffer.InNodeServerList[i];
                    InNodeServerPingResultList.Add(InNodeServerPingResultBuffer);
                    // One thread-pool item per entry server; this worker later reads the
                    // Delay_A/Lost_A values those items write into the shared result objects.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(PingInNodeServer), InNodeServerPingResultBuffer);
                }

                DateTime StartTimeTemp = DateTime.Now;

                // Waits up to 3900 ms until no ping result has a negative Result. Results that are
                // still unfinished afterwards are read as they stand.
                while (DateTime.Now.Subtract(StartTimeTemp).TotalMilliseconds <= 3900)
                {
                    if (InNodeServerPingResultList.Find(x => x.Result < 0) == null)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }

                UdpClientSpeedTest = new UdpClient();
                UdpClientSpeedTest.ExclusiveAddressUse = true;
                IOControlSocketForReceiveFrom(UdpClientSpeedTest.Client);
                UdpClientSpeedTest.Client.SendBufferSize = 131072;
                UdpClientSpeedTest.Client.ReceiveBufferSize = 131072;

                InNodeServer InNodeServerBuffer = null;
                OutNodeServer OutNodeServerBuffer = null;

                List<SpeedTestResult> SpeedTestResultList = new List<SpeedTestResult>();
                SpeedTestResult SpeedTestResultBuffer = null;

                AppendLog(0, "GetBestInNodeServerAndOutNodeServer_1, Speed test begin, InNodeServerCount_" + InNodeServerPingResultList.Count.ToString() + " OutNodeServerCount_" + FlowGroupBuffer.OutNodeServerList.Count.ToString() + " ABPacketCount_" + (InNodeServerPingResultList.Count * FlowGroupBuffer.OutNodeServerList.Count).ToString() + " CheckFirst_", "");

                // Builds one SpeedTestResult per entry × exit pair, so 3 entry and 4 exit servers
                // give 12 pairs and 24 sent packets.
                for (int i = 0; i < InNodeServerPingResultList.Count; i++)
                {
                    InNodeServerBuffer = InNodeServerPingResultList[i].InNodeServerBuffer;

                    for (int j = 0; j < FlowGroupBuffer.OutNodeServerList.Count; j++)
                    {
                        OutNodeServerBuffer = FlowGroupBuffer.OutNodeServerList[j];

                        SpeedTestResultBuffer = new SpeedTestResult();
                        SpeedTestResultBuffer.EntranceIp = InNodeServerBuffer.Ip;
                        SpeedTestResultBuffer.EntrancePort = InNodeServerBuffer.Port;
                        SpeedTestResultBuffer.ExitId = BitConverter.ToUInt32(OutNodeServerBuffer.Id, 0).ToString();
                        SpeedTestResultBuffer.NatIp = Encoding.ASCII.GetString(OutNodeServerBuffer.Ip);
                        SpeedTestResultBuffer.Delay_A = InNodeServerPingResultList[i].Delay_A;
                        SpeedTestResultBuffer.Lost_A = InNodeServerPingResultList[i].Lost_A;

                        // A ping result still at 0 delay and 0 loss is treated as unmeasured and
                        // scored as 3000 with full loss.
                        if (SpeedTestResultBuffer.Delay_A == 0 && SpeedTestResultBuffer.Lost_A == 0)
                        {
                            SpeedTestResultBuffer.Delay_A = 3000;
                            SpeedTestResultBuffer.Lost_A = 1;
                        }

                        // The C leg is fixed at 0 delay and full loss here, so it adds 0 to the
                        // score.
                        SpeedTestResultBuffer.Delay_C = 0;
                        SpeedTestResultBuffer.Lost_C = 1;
                        SpeedTestResultList.Add(SpeedTestResultBuffer);

                        JObject JObjectForBestEntrance = new JObject();
                        JObjectForBestEntrance[AppInfo.FlowGroupId] = FlowGroupBuffer.FlowGroupId;
                        JObjectForBestEntrance[AppInfo.FlowGroupLevel] = (int)FlowGroupBuffer.FlowGroupLevel;
                        JObjectForBestEntrance[AppInfo.OutNodeServerId] = BitConverter.ToUInt32(OutNodeServerBuffer.Id, 0);
                        JObjectForBestEntrance[AppInfo.OutNodeServerIp] = Encoding.ASCII.GetString(OutNodeServerBuffer.Ip);
                        JObjectForBestEntrance[AppInfo.DestinationIp] = FlowGroupBuffer.TargetIp;
                        JObjectForBestEntrance[AppInfo.NodeIp] = AppInfo.CheckFirst;

                        SendPacket SendPacketForBestEntrance = new SendPacket(JObjectForBestEntrance);
                        SendPacketForBestEntrance.Type = (UInt32)P2PType.GetSendPathMsgABForRin;
                        // Each request is sent twice, 10 ms apart, to the entry server's IP and
                        // port.
                        UdpClientSpeedTest.Send(SendPacketForBestEntrance.GetBytes(), SendPacketForBestEntrance.BytesLength, InNodeServerBuffer.Ip, InNodeServerBuffer.Port);
                        Thread.Sleep(10);
                        UdpClientSpeedTest.Send(SendPacketForBestEntrance.GetBytes(), SendPacketForBestEntrance.BytesLength, InNodeServerBuffer.Ip, InNodeServerBuffer.Port);
                        Thread.Sleep(10);
                    }
                }

                if (SpeedTestResultList.Count == 0)
                {
                    return;
                }

                SpeedTestResultBuffer = null;

                StartTimeTemp = DateTime.Now;
                try
                {
                    bool ReceiveAllDone = false;

                    while (true)
                    {
                        // Collects replies for up to 3000 ms. The timeout is checked only when no
                        // datagram is waiting, and the loop ends early once every pair has been
                        // marked NotRely.
                        if (UdpClientSpeedTest.Client.Poll(1, SelectMode.SelectRead))
                        {
                            IPEndPoint RemotePointReceiver = null;
                            byte[] ReceiveBuffer = UdpClientSpeedTest.Receive(ref RemotePointReceiver);
                            if (ReceiveBuffer.Length <= 8 || BitConverter.ToInt32(ReceiveBuffer, 0) != ReceiveBuffer.Length)
                            {
                                continue;
                            }

                            UInt32 PacketType = BitConverter.ToUInt32(ReceiveBuffer, 4);
                            if (PacketType != (UInt32)P2PType.GetSendPathMsgBForRout)
                            {
                                continue;
                            }

                            // A reply is matched to its pair by the sender's address string plus
                            // the exit id and NAT strings carried in the JSON body, which starts
                            // after the 8-byte header.
                            string InNodeServerIpTmp = RemotePointReceiver.Address.ToString();
                            JObject JObjectGetSendPathMsgBForRout = JObject.Parse(Encoding.UTF8.GetString(ReceiveBuffer, 8, ReceiveBuffer.Length - 8));
                            if (JObjectGetSendPathMsgBForRout[AppInfo.NodeIp] != null && JObjectGetSendPathMsgBForRout[AppInfo.OutNodeServerId] != null && JObjectGetSendPathMsgBForRout[AppInfo.OutNodeServerIp] != null && JObjectGetSendPathMsgBForRout[AppInfo.PacketCountSent] != null && JObjectGetSendPathMsgBForRout[AppInfo.PacketCountReceived] != null && JObjectGetSendPathMsgBForRout[AppInfo.DelayAC] != null)
                            {
                                string IpTmp = JObjectGetSendPathMsgBForRout[AppInfo.NodeIp].ToString().ToUpper();
                                string ExitIdTmp = JObjectGetSendPathMsgBForRout[AppInfo.OutNodeServerId].ToString();
                                string NatIpTmp = JObjectGetSendPathMsgBForRout[AppInfo.OutNodeServerIp].ToString();
                                int PacketCountSentTmp = JObjectGetSendPathMsgBForRout[AppInfo.PacketCountSent].Value<int>();
                                int PacketCountReceivedTmp = JObjectGetSendPathMsgBForRout[AppInfo.PacketCountReceived].Value<int>();
                                // DelayAC is divided by 1000. An exact 0 becomes 0.001 so that a
                                // measured pair is not mistaken for the unset 0/0 state reset
                                // below.
                                double DelayBTmp = JObjectGetSendPathMsgBForRout[AppInfo.DelayAC].Value<double>() / 1000;
                                if (DelayBTmp == 0)
                                {
                                    DelayBTmp = 0.001;
                                }
                                // Loss is 1 when nothing was sent or more packets were received
                                // than sent; otherwise, for example, 10 sent and 8 received give
                                // 0.2.
                                double LostBTmp = PacketCountSentTmp == 0 ? 1 : PacketCountReceivedTmp > PacketCountSentTmp ? 1 : ((PacketCountSentTmp - PacketCountReceivedTmp) / (double)PacketCountSentTmp);

                                SpeedTestResultBuffer = SpeedTestResultList.Find(x => x.EntranceIp == InNodeServerIpTmp && x.ExitId == ExitIdTmp && x.NatIp == NatIpTmp);
                                // A reply updates its pair only if its uppercased node field
                                // equals AppInfo.CheckFirst; NotRely marks the pair as answered.
                                if (SpeedTestResultBuffer != null && IpTmp == AppInfo.CheckFirst)
                                {
                                    SpeedTestResultBuffer.Delay_B = DelayBTmp;
                                    SpeedTestResultBuffer.Lost_B = LostBTmp;
                                    SpeedTestResultBuffer.NotRely = true;
                                }
                            }

                            if (SpeedTestResultList.Find(x => x.NotRely == false) != null)
                            {
                                continue;
                            }

                            ReceiveAllDone = true;
                            break;
                        }

                        if (DateTime.Now.Subtract(StartTimeTemp).TotalMilliseconds > 3000)
                        {
                            break;
                        }
                    }

                    if (!ReceiveAllDone)
                    {
                        AppendLog((int)HistoryLog.D_ReceiveABForLocal, "ReceiveSpeedTestResult", "");
                    }
                }
                catch (Exception ErrorTmp)
                {
                    AppendLog((int)HistoryLog.E_ReceiveABForLocalError, "ReceiveSpeedTestResultError", ErrorTmp);
                }

                for (int i = 0; i < SpeedTestResultList.Count; i++)
                {
                    SpeedTestResultBuffer = SpeedTestResultList[i];
                    // Pairs that got no accepted reply are scored as 3000 with full loss.
                    if (SpeedTestResultBuffer.Delay_B == 0 && SpeedTestResultBuffer.Lost_B == 0)
                    {
                        SpeedTestResultBuffer.Delay_B = 3000;
                        SpeedTestResultBuffer.Lost_B = 1;
                    }

                    // Score is the sum of delay × (1 + loss) over the three legs; for example, A =
                    // 40 with loss 0.25 (50), B = 20 with loss 0 (20) and C = 0 give 70.
                    SpeedTestResultBuffer.Result_ABC = SpeedTestResultBuffer.Delay_A * (1 + SpeedTestResultBuffer.Lost_A) + SpeedTestResultBuffer.Delay_B * (1 + SpeedTestResultBuffer.Lost_B) + SpeedTestResultBuffer.Delay_C * (1 + SpeedTestResultBuffer.Lost_C);
                }

                // Ascending sort, so the best pair comes first and the logged list is ordered from
                // best to worst.
                SpeedTestResultList = SpeedTestResultList.OrderBy(x => x.Result_ABC).ToList();

                if (SpeedTestResultList.Count == 0)
                {
                    return;
                }

                SpeedTestResultBuffer = SpeedTestResultList[0];

                string SpeedTestResultString = SpeedTestResultBuffer.Lost_C >= 1 ? (SpeedTestResultBuffer.Lost_B >= 1 ? "RemoteFailure" : (AppInfo.CheckFirst)) : AppInfo.Success;

                // The exit server is looked up by its Nat field against the pair's NatIp. The flow
                // group is updated only when both this lookup and the entry-server lookup by IP
                // and port succeed.
                OutNodeServerBuffer = FlowGroupBuffer.OutNodeServerList.Find(x => x.Nat == SpeedTestResultBuffer.NatIp);
                if (OutNodeServerBuffer != null)
                {
                    FlowGroupBuffer.OutNodeServerBuffer = OutNodeServerBuffer;
                    InNodeServerBuffer = FlowGroupBuffer.InNodeServerList.Find(x => x.Ip == SpeedTestResultBuffer.EntranceIp && x.Port == SpeedTestResultBuffer.EntrancePort);
                    if (InNodeServerBuffer != null)
                    {
                        // Refreshes the chosen entry server's heartbeat time before installing it.
                        InNodeServerBuffer.HeartbeatReceiveTime = DateTime.Now;
                        FlowGroupBuffer.InNodeServerBuffer = InNodeServerBuffer;
                        lock (FlowGroupBuffer.SpeedTestingLock)
                        {
                            // Under the group's lock, the exit list is reduced to the chosen
                            // server, so later tests for this group cover only that exit.
                            FlowGroupBuffer.OutNodeServerList.Clear();
                            FlowGroupBuffer.OutNodeServerList.Add(OutNodeServerBuffer);
                        }
                    }
                }

                // Releases the caller waiting in GetBestInNodeServerAndOutNodeServer; early
                // returns above never reach this line.
                FlowGroupBuffer.SpeedTestDone = true;

                try
                {
                    JArray JArrayForBestEntrance = new JArray();
                    for (int i = 0; i < SpeedTestResultList.Count; i++)
                    {
                        JObject JObjectTmp = new JObject();
                        JObjectTmp[AppInfo.FlowGroupLevel] = (int)FlowGroupBuffer.FlowGroupLevel;
                        JObjectTmp[AppInfo.EntranceIp] = SpeedTestResultList[i].EntranceIp;
                        JObjectTmp[AppInfo.EntrancePort] = SpeedTestResultList[i].EntrancePort;
                        // ExitId was stored as the decimal string of the id's first four bytes, so
                        // it is parsed back to UInt32 and converted to bytes for
                        // BytesToOutNodeServerId.
                        JObjectTmp[AppInfo.OutNodeServerId] = BytesToOutNodeServerId(BitConverter.GetBytes(UInt32.Parse(SpeedTestResultList[i].ExitId)));
                        JObjectTmp[AppInfo.OutNodeServerIp] = SpeedTestResultList[i].NatIp;
                        JObjectTmp[AppInfo.DelayA] = SpeedTestResultList[i].Delay_A;
                        JObjectTmp[AppInfo.DelayB] = SpeedTestResultList[i].Delay_B;
                        JObjectTmp[AppInfo.DelayC] = SpeedTestResultList[i].Delay_C;
                        JObjectTmp[AppInfo.LostA] = SpeedTestResultList[i].Lost_A;
                        JObjectTmp[AppInfo.LostB] = SpeedTestResultList[i].Lost_B;
                        JObjectTmp[AppInfo.LostC] = SpeedTestResultList[i].Lost_C;

                        JArrayForBestEntrance.Add(JObjectTmp);
                    }

                    JObject JObjectForBestEntrance = new JObject();
                    JObjectForBestEntrance[AppInfo.Result] = SpeedTestResultString.Length > 1 ? AppInfo.Failure : AppInfo.Success;
                    JObjectForBestEntrance[AppInfo.FlowId] = FlowGroupBuffer.FlowId;
                    JObjectForBestEntrance[AppInfo.FlowGroupId] = FlowGroupBuffer.FlowGroupId;
                    JObjectForBestEntrance[AppInfo.FlowGroupLevel] = (int)FlowGroupBuffer.FlowGroupLevel;
                    JObjectForBestEntrance[AppInfo.DestinationIp] = FlowGroupBuffer.TargetIp;
                    JObjectForBestEntrance[AppInfo.InfoList] = JArrayForBestEntrance;

                    AppendLog((int)HistoryLog.G_GetBestInNodeServerAndOutNodeServer, JObjectForBestEntrance);
                }
                catch
                {
                }
            }
            catch (Exception ErrorTmp)
            {
                AppendLog((int)HistoryLog.C_SpeedTest, "GetBestInNodeServerAndOutNodeServerError", ErrorTmp);
            }
            finally
            {
                try
                {
                    if (UdpClientSpeedTest != null)
                    {
                        UdpClientSpeedTest.Close();
                    }
                }
                catch
                {
                }
                // Clearing the last start time lets the next call start a new test without waiting
                // for the 9-second window.
                FlowGroupBuffer.LastSpeedTestTime = DateTime.MinValue;
            }
        }
    }
}
