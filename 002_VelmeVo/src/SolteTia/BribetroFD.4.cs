using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Configuration.Install;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Sockets;
using System.Management;
using NaTools.Tools.DataType;

namespace SolteTia
{
    public partial class BribetroFD
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OneSecondTimerWorker()
        {
            while (!Unloading)
            {
                int i = 0;

                DateTime dtNow = DateTime.Now;

                lock (DnsExchangeListLock)
                {
                    i = 0;
                    while (i < DnsExchangeList.Count)
                    {
                        TimeSpan elapsedSpan = dtNow.Subtract(DnsExchangeList[i].CreateTime);
                        if (elapsedSpan.TotalSeconds > 30)
                        {
                            DnsExchangeList.RemoveAt(i);
                            i--;
                        }
                        i++;
                    }
                }

                lock (LspDnsExchangeListLock)
                {
                    i = 0;
                    while (i < LspDnsExchangeList.Count)
                    {
                        TimeSpan elapsedSpan = dtNow.Subtract(LspDnsExchangeList[i].CreateTime);
                        if (elapsedSpan.TotalSeconds > 30)
                        {
                            LspDnsExchangeList.RemoveAt(i);
                            i--;
                        }
                        i++;
                    }
                }

                lock (LspUdpIpPacketExchangeListLock)
                {
                    i = 0;
                    while (i < LspUdpIpPacketExchangeList.Count)
                    {
                        TimeSpan elapsedSpan = dtNow.Subtract(LspUdpIpPacketExchangeList[i].CreateTime);
                        if (elapsedSpan.TotalSeconds > 300)
                        {
                            try { if (LspUdpIpPacketExchangeList[i].SocketListener != null) LspUdpIpPacketExchangeList[i].SocketListener.Close(); }
                            catch { }
                            LspUdpIpPacketExchangeList.RemoveAt(i);
                            i--;
                        }
                        i++;
                    }
                }

                if (IsStarted)
                {
                    JObject json = new JObject();
                    json[Utils.AesDecrypt("Dot/p6Y5vbYqiwooV/hs7w==", dicK, dicIv)] = Utils.AesDecrypt("kYqx78avtQo9OeEnB2VO6g==", dicK, dicIv);
                    SendPacket sp = new SendPacket(json);
                    sp.Type = 500;

                    i = 0;
                    while (i < FlowGroupList.Count)
                    {
                        try
                        {
                            if (FlowGroupList[i].TargetIp == null || FlowGroupList[i].InNodeServerBuffer == null || FlowGroupList[i].OutNodeServerBuffer == null)
                            {
                                i++;
                                continue;
                            }

                            TimeSpan elapsedSpan = dtNow.Subtract(FlowGroupList[i].InNodeServerBuffer.HeartbeatReceiveTime);
                            if (elapsedSpan.TotalSeconds > 5)
                            {
                                AppendLog(300, Utils.AesDecrypt("7vYG6UCnHWs+VeVYsaheRA==", dicK, dicIv) + FlowGroupList[i].FlowGroupId.ToString(), Utils.AesDecrypt("yZcGSRqiCvg3DcOHPeAClA==", dicK, dicIv) + FlowGroupList[i].InNodeServerBuffer.Ip + Utils.AesDecrypt("tdXIKdtYA2SSIc5qwAvQoA==", dicK, dicIv) + FlowGroupList[i].InNodeServerBuffer.Port.ToString() + Utils.AesDecrypt("F7heCqyWRbd55VD+lj6aDA==", dicK, dicIv) + BytesToOutNodeServerId(FlowGroupList[i].OutNodeServerBuffer.Id) + Utils.AesDecrypt("lPrW855OBH3LoTeK0bnjOA==", dicK, dicIv) + Encoding.ASCII.GetString(FlowGroupList[i].OutNodeServerBuffer.Ip));

                                GetBestInNodeServerAndOutNodeServer(FlowGroupList[i], 1000);
                            }

                            if (FlowGroupList[i].InNodeServerBuffer != null)
                            {
                                TimeSpan sendSpan = dtNow.Subtract(FlowGroupList[i].InNodeServerBuffer.HeartbeatSendTime);
                                elapsedSpan = dtNow.Subtract(FlowGroupList[i].InNodeServerBuffer.HeartbeatReceiveTime);

                                if (sendSpan.TotalSeconds > 1 || elapsedSpan.TotalSeconds > 1)
                                {
                                    lock (UdpConnectionSendLock)
                                    {
                                        UdpConnection.Send(sp.GetBytes(), sp.BytesLength, FlowGroupList[i].InNodeServerBuffer.Ip, FlowGroupList[i].InNodeServerBuffer.Port);
                                    }

                                    FlowGroupList[i].InNodeServerBuffer.HeartbeatSendTime = dtNow;
                                }
                            }

                        }
                        catch { }

                        i++;
                    }
                }

                Thread.Sleep(1098);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UdpLocalDnsReceiveWorker()
        {
            UInt32 ResultSize = 0;
            bool bResult;

            while (!Unloading)
            {
                try
                {
                    if (UdpLocalDns == null)
                    {
                        UdpLocalDns = new UdpClient();
                        UdpLocalDns.ExclusiveAddressUse = true;

                        IOControlSocketForReceiveFrom(UdpLocalDns.Client);

                        UdpLocalDns.Client.SendBufferSize = 1048576;
                        UdpLocalDns.Client.ReceiveBufferSize = 1048576;

                        lock (UdpLocalDnsSendLock)
                        {
                            UdpLocalDns.Send(new byte[1], 1, BindProbeIp ?? Utils.AesDecrypt("Or0ym60bDIFIG6jZlOON3w==", dicK, dicIv), 5108);
                        }

                        bResult = DeviceIoControl(HandleBribetroFD, 1507332u, BitConverter.GetBytes(((IPEndPoint)UdpLocalDns.Client.LocalEndPoint).Port), 2, null, 0, ref ResultSize, IntPtr.Zero);
                    }

                    IPEndPoint ip = null;
                    byte[] b = UdpLocalDns.Receive(ref ip);

                    DnsPacket dPacket = new DnsPacket(b, 0, b.Length);
                    if (dPacket.Status == 1 && dPacket.Response == 1)
                    {
                        DnsExchange DnsExchangeBuffer = null;

                        lock (DnsExchangeListLock)
                        {
                            int i = DnsExchangeList.FindIndex(checkDnsExchange =>
                                (checkDnsExchange.TransactionID == dPacket.TransactionID)
                            );

                            if (i != -1)
                            {
                                DnsExchangeBuffer = DnsExchangeList[i];
                                DnsExchangeList.RemoveAt(i);
                            }
                        }

                        if (DnsExchangeBuffer != null)
                        {
                            StringBuilder sb = new StringBuilder(512);
                            for (int i = 0; i < dPacket.AnswerList.Count; i++)
                            {
                                if (dPacket.AnswerList[i].Type == 1 || dPacket.AnswerList[i].Type == 5)
                                {
                                    if (!String.IsNullOrWhiteSpace(dPacket.AnswerList[i].Name))
                                    {
                                        if (dPacket.AnswerList[i].Type == 1 && (dPacket.AnswerList[i].IP == 0 || String.IsNullOrWhiteSpace(dPacket.AnswerList[i].IPString)))
                                            continue;

                                        if (dPacket.AnswerList[i].Type == 5 && String.IsNullOrWhiteSpace(dPacket.AnswerList[i].CNAME))
                                            continue;

                                        sb.Append(dPacket.AnswerList[i].Name + "\t" + (dPacket.AnswerList[i].Type == 1 ? dPacket.AnswerList[i].IPString : dPacket.AnswerList[i].CNAME) + "\r\n");

                                        if (dPacket.AnswerList[i].Type == 1)
                                        {
                                            DomainAndIp daiBuffer = new DomainAndIp();
                                            daiBuffer.Domain = dPacket.AnswerList[i].Name;
                                            daiBuffer.Ip = dPacket.AnswerList[i].IPString;

                                            lock (DomainAndIpListLock)
                                            {
                                                DomainAndIpList.Add(daiBuffer);
                                            }
                                        }

                                        if (dPacket.AnswerList[i].Type == 1)
                                        {
                                            for (int j = 0; j < BlockRulesDomainList.Count; j++)
                                            {
                                                BlockRulesDomain brdBuffer = BlockRulesDomainList[j];
                                                if (dPacket.AnswerList[i].Name.EndsWith(brdBuffer.Domain, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    byte[] Buffer = new byte[532];

                                                    byte[] ProcessNameBytes = Encoding.Unicode.GetBytes(brdBuffer.ProcessName);
                                                    Array.Copy(ProcessNameBytes, 0, Buffer, 0, ProcessNameBytes.Length);

                                                    Array.Copy(BitConverter.GetBytes(dPacket.AnswerList[i].IP), 0, Buffer, 512, 4);
                                                    Array.Copy(BitConverter.GetBytes(dPacket.AnswerList[i].IP), 0, Buffer, 516, 4);
                                                    Array.Copy(BitConverter.GetBytes(brdBuffer.RemotePort_Min), 0, Buffer, 520, 2);
                                                    Array.Copy(BitConverter.GetBytes(brdBuffer.RemotePort_Max), 0, Buffer, 522, 2);
                                                    Buffer[524] = 0;
                                                    Buffer[525] = brdBuffer.FlowGroupLevel;
                                                    Buffer[526] = 1;
                                                    Buffer[527] = (byte)(brdBuffer.BlackRule ? 1 : 0);
                                                    Array.Copy(BitConverter.GetBytes(brdBuffer.FlowGroupId), 0, Buffer, 528, 4);
                                                    if (brdBuffer.Protocol == Utils.AesDecrypt("SiWB7KAuIqlRNA4kiou2Og==", dicK, dicIv))
                                                    {
                                                        bResult = DeviceIoControl(HandleBribetroFD, 1507336u, Buffer, (uint)Buffer.Length, null, 0, ref ResultSize, IntPtr.Zero);
                                                    }
                                                    else
                                                    {
                                                        if (brdBuffer.Protocol.IndexOf(Utils.AesDecrypt("RgpdyQ59rK4SE+/reBghOw==", dicK, dicIv), StringComparison.OrdinalIgnoreCase) != -1)
                                                        {
                                                            Buffer[524] = 1;
                                                            bResult = DeviceIoControl(HandleBribetroFD, 1507336u, Buffer, (uint)Buffer.Length, null, 0, ref ResultSize, IntPtr.Zero);
                                                        }

                                                        if (brdBuffer.Protocol.IndexOf(Utils.AesDecrypt("9tHf+vVqI7QftW0wbNZ42g==", dicK, dicIv), StringComparison.OrdinalIgnoreCase) != -1)
                                                        {
                                                            Buffer[524] = 6;
                                                            bResult = DeviceIoControl(HandleBribetroFD, 1507336u, Buffer, (uint)Buffer.Length, null, 0, ref ResultSize, IntPtr.Zero);
                                                        }

                                                        if (brdBuffer.Protocol.IndexOf(Utils.AesDecrypt("fX36UFxAYce3ZZs95wMbCQ==", dicK, dicIv), StringComparison.OrdinalIgnoreCase) != -1)
                                                        {
                                                            Buffer[524] = 17;
                                                            bResult = DeviceIoControl(HandleBribetroFD, 1507336u, Buffer, (uint)Buffer.Length, null, 0, ref ResultSize, IntPtr.Zero);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            for (int j = 0; j < BlockRulesDomainList.Count; j++)
                                            {
                                                BlockRulesDomain brdBuffer = BlockRulesDomainList[j];
                                                if (dPacket.AnswerList[i].Name.EndsWith(brdBuffer.Domain, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    if (BlockRulesDomainList.FindIndex(checkBlockRulesDomain =>
                                                       !String.IsNullOrWhiteSpace(checkBlockRulesDomain.Domain) &&
                                                       dPacket.AnswerList[i].CNAME.EndsWith(checkBlockRulesDomain.Domain, StringComparison.OrdinalIgnoreCase)
                                                    ) == -1)
                                                    {
                                                        BlockRulesDomain nBlockRulesDomain = new BlockRulesDomain();
                                                        nBlockRulesDomain.ProcessName = brdBuffer.ProcessName;
                                                        nBlockRulesDomain.Domain = dPacket.AnswerList[i].CNAME;
                                                        nBlockRulesDomain.RemotePort_Min = brdBuffer.RemotePort_Min;
                                                        nBlockRulesDomain.RemotePort_Max = brdBuffer.RemotePort_Max;
                                                        nBlockRulesDomain.Protocol = brdBuffer.Protocol;
                                                        nBlockRulesDomain.FlowGroupLevel = brdBuffer.FlowGroupLevel;
                                                        nBlockRulesDomain.FlowGroupId = brdBuffer.FlowGroupId;
                                                        nBlockRulesDomain.BlackRule = brdBuffer.BlackRule;
                                                        BlockRulesDomainList.Add(nBlockRulesDomain);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (sb.Length > 0)
                                AppendLog(1, sb.ToString(), "");

                            byte[] rb = new byte[28 + b.Length];
                            rb[0] = 0x45;
                            rb[1] = 0;
                            rb[2] = (byte)((rb.Length & 0xFF00) >> 8);
                            rb[3] = (byte)(rb.Length & 0x00FF);
                            rb[4] = (byte)(MyRnd.Next(256));
                            rb[5] = (byte)(MyRnd.Next(256));
                            rb[6] = 0;
                            rb[7] = 0;
                            rb[8] = 0x80;
                            rb[9] = 17;
                            rb[10] = 0;
                            rb[11] = 0;

                            Array.Copy(DnsExchangeBuffer.RemoteIp, 0, rb, 12, 4);
                            Array.Copy(DnsExchangeBuffer.LocalIp, 0, rb, 16, 4);
                            Array.Copy(DnsExchangeBuffer.RemotePort, 0, rb, 20, 2);
                            Array.Copy(DnsExchangeBuffer.LocalPort, 0, rb, 22, 2);
                            rb[24] = (byte)((rb.Length - 20 & 0xFF00) >> 8);
                            rb[25] = (byte)((rb.Length - 20 & 0x00FF));
                            rb[26] = 0;
                            rb[27] = 0;
                            Array.Copy(b, 0, rb, 28, b.Length);

                            bResult = DeviceIoControl(HandleBribetroFD, 1507450u, null, 0, rb, (uint)rb.Length, ref ResultSize, IntPtr.Zero);

                            if (bResult)
                            {
                                byte[] Buffer2 = new byte[8 + rb.Length];
                                Array.Copy(rb, 0, Buffer2, 8, rb.Length);
                                bResult = DeviceIoControl(HandleBribetroFD, 1507410u, null, 0, Buffer2, (uint)Buffer2.Length, ref ResultSize, IntPtr.Zero);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    try { if (UdpLocalDns != null) UdpLocalDns.Close(); } catch { }
                    UdpLocalDns = null;
                    NeedIOControlSocketForReceiveFrom = true;

                    AppendLog(310, Utils.AesDecrypt("1ffo+m76ArhlfPjPk8KwTYAKlAGmumy9rxQ4dmRO9yk=", dicK, dicIv), ex);
                    Thread.Sleep(1000);

                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void IOControlSocketForReceiveFrom(Socket SocketBuffer)
        {
            // SIO_UDP_CONNRESET 只有 Windows 的套接字支持
            if (NeedIOControlSocketForReceiveFrom && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                const uint IOC_IN = 0x80000000;
                const uint IOC_VENDOR = 0x18000000;
                const uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;

                byte[] optionInValue = { Convert.ToByte(false) };
                SocketBuffer.IOControl(unchecked((int)SIO_UDP_CONNRESET), optionInValue, null);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TcpExchangeWorker()
        {
            try
            {
                SocketTcpExchangeListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                IPEndPoint ipep = null;
                try
                {
                    ipep = new IPEndPoint(IPAddress.Any, MyRnd.Next(10000, 65000));
                    SocketTcpExchangeListener.ExclusiveAddressUse = true;
                    SocketTcpExchangeListener.Bind(ipep);
                }
                catch
                {
                    try
                    {
                        ipep = new IPEndPoint(IPAddress.Any, MyRnd.Next(10000, 65000));
                        SocketTcpExchangeListener.ExclusiveAddressUse = true;
                        SocketTcpExchangeListener.Bind(ipep);
                    }
                    catch
                    {
                        ipep = new IPEndPoint(IPAddress.Any, MyRnd.Next(10000, 65000));
                        SocketTcpExchangeListener.ExclusiveAddressUse = true;
                        SocketTcpExchangeListener.Bind(ipep);
                    }
                }

                SocketTcpExchangeListener.Listen(88888);

                TcpExchangeTcperPort = ipep.Port;
                UInt32 dwResultSize = 0;
                DeviceIoControl(HandleBribetroFD, 1507340u, BitConverter.GetBytes(TcpExchangeTcperPort), 2, null, 0, ref dwResultSize, IntPtr.Zero);

                while (!Unloading)
                {
                    Socket socketBuffer = SocketTcpExchangeListener.Accept();
                    try
                    {
                        IPEndPoint remote = (IPEndPoint)socketBuffer.RemoteEndPoint;

                        TcpExchange tcpExchangeBuffer = null;
                        byte[] remoteIp = remote.Address.GetAddressBytes();
                        Array.Reverse(remoteIp);
                        UInt32 remoteIpU = BitConverter.ToUInt32(remoteIp, 0);
                        UInt16 remotePortU = (UInt16)remote.Port;

                        lock (TcpExchangeListLock)
                        {
                            tcpExchangeBuffer = TcpExchangeList.Find(checkTcpExchange =>
                                (checkTcpExchange.RemoteIp == remoteIpU && checkTcpExchange.RemotePort == remotePortU)
                            );
                        }

                        if (tcpExchangeBuffer != null)
                        {
                            tcpExchangeBuffer.LocalSocket = socketBuffer;
                            tcpExchangeBuffer.LocalSocket.NoDelay = true;

                            tcpExchangeBuffer.RemoteSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            tcpExchangeBuffer.RemoteSocket.NoDelay = true;
                            tcpExchangeBuffer.RemoteSocket.SendTimeout = 15000;
                            tcpExchangeBuffer.RemoteSocket.SendBufferSize = 524288;
                            tcpExchangeBuffer.RemoteSocket.ReceiveBufferSize = 524288;

                            if (TransferType == 1)
                            {
                                AppendLog(0, Utils.AesDecrypt("O+cfWmMB2HEntFl9cUs6LA==", dicK, dicIv) + tcpExchangeBuffer.RemoteIpString + Utils.AesDecrypt("n8rcSRFTQ0b/qAIwlPS9qA==", dicK, dicIv) + tcpExchangeBuffer.RemotePort.ToString(), "");

                                tcpExchangeBuffer.RemoteSocket.BeginConnect(tcpExchangeBuffer.RemoteIpString, tcpExchangeBuffer.RemotePort, new AsyncCallback(ConnectCallback), tcpExchangeBuffer);
                            }
                            else
                            {
                                AppendLog(0, Utils.AesDecrypt("O+cfWmMB2HEntFl9cUs6LA==", dicK, dicIv) + tcpExchangeBuffer.RemoteIpString + Utils.AesDecrypt("n8rcSRFTQ0b/qAIwlPS9qA==", dicK, dicIv) + tcpExchangeBuffer.RemotePort.ToString() + Utils.AesDecrypt("lWtCpCreV+kXwWOeb2S12A==", dicK, dicIv), "");

                                tcpExchangeBuffer.RemoteSocket.BeginConnect(tcpExchangeBuffer.FlowGroupBuffer.InNodeServerBuffer.Ip, tcpExchangeBuffer.FlowGroupBuffer.InNodeServerBuffer.PortForTcpStream, new AsyncCallback(ConnectCallback), tcpExchangeBuffer);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog(321, Utils.AesDecrypt("VME5ODA1/VD2Jl0L8GYPh/TcM1rO+FID2ceWuLbC+99++9zbeNZPmA==", dicK, dicIv), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog(320, Utils.AesDecrypt("Sx1+Dj8k8sU3xZoVIXLo64A1FZRsn6sJ7zMhR46d7DXkLgnMcaqnPw==", dicK, dicIv), ex);
            }
            finally
            {
                try
                {
                    SocketTcpExchangeListener.Shutdown(SocketShutdown.Both);
                    SocketTcpExchangeListener.Close();
                }
                catch { }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectCallback(IAsyncResult ar)
        {
            TcpExchange tcpExchangeBuffer = ar.AsyncState as TcpExchange;
            if (tcpExchangeBuffer == null)
                return;

            try
            {
                tcpExchangeBuffer.RemoteSocket.EndConnect(ar);

                if (TransferType == 1)
                {
                    AppendLog(0, Utils.AesDecrypt("nYhpm0RhWSOc9dwz+7o8cg==", dicK, dicIv) + tcpExchangeBuffer.RemoteIpString + Utils.AesDecrypt("n8rcSRFTQ0b/qAIwlPS9qA==", dicK, dicIv) + tcpExchangeBuffer.RemotePort.ToString() + Utils.AesDecrypt("Ne7JfJ+Ckvbkiu4j43+vng==", dicK, dicIv), "");
                }
                else
                {
                    JObject json = new JObject();
                    json[Utils.AesDecrypt("bzEPMt5Eetzjn5g+XvHAFQ==", dicK, dicIv)] = Utils.AesDecrypt("5L936C0nSJSikv7kaI9v7g==", dicK, dicIv);
                    json[Utils.AesDecrypt("Wr1/rvJefBxwivZsRLVpxg==", dicK, dicIv)] = ((Int32)(DateTime.UtcNow.Subtract(DT1970).TotalSeconds)).ToString();
                    json[Utils.AesDecrypt("70Iy6w0KXTAZ9NdVgHB7Bg==", dicK, dicIv)] = BytesToOutNodeServerId(tcpExchangeBuffer.FlowGroupBuffer.OutNodeServerBuffer.Id);
                    json[Utils.AesDecrypt("feiophcz5DG8LmONPTjF7g==", dicK, dicIv)] = tcpExchangeBuffer.FlowGroupBuffer.OutNodeServerBuffer.IpString;
                    json[Utils.AesDecrypt("J4apFpiAbxMEDJOwFAE0jg==", dicK, dicIv)] = tcpExchangeBuffer.RemoteIpString;
                    json[Utils.AesDecrypt("ULbsbk9PzP6uFQ0r35Jpzg==", dicK, dicIv)] = tcpExchangeBuffer.RemotePort.ToString();
                    json[Utils.AesDecrypt("qGECNMpmQbFuKyzeedFxwQ==", dicK, dicIv)] = tcpExchangeBuffer.FlowGroupBuffer.FlowId;
                    json[Utils.AesDecrypt("/RnZ0VDCpat7kOYbh8A/Pg==", dicK, dicIv)] = tcpExchangeBuffer.FlowGroupBuffer.UploadLimit;
                    json[Utils.AesDecrypt("WTiKkHTr+F//bAOHRYu2Ow==", dicK, dicIv)] = tcpExchangeBuffer.FlowGroupBuffer.DownloadLimit;
                    json[Utils.AesDecrypt("NSytWR/ZDZ6VX4WzliKmNQ==", dicK, dicIv)] = (int)XorCode;
                    string jsonData = RndEncrypt(JsonConvert.SerializeObject(json));
                    byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonData);
                    Array.Resize(ref jsonBytes, jsonBytes.Length + 4);
                    Array.Copy(jsonBytes, 0, jsonBytes, 4, jsonBytes.Length - 4);
                    Array.Copy(BitConverter.GetBytes(jsonBytes.Length), jsonBytes, 4);

                    tcpExchangeBuffer.RemoteSocket.Send(jsonBytes, 0, jsonBytes.Length, SocketFlags.None);

                    DateTime dtNow = DateTime.Now;
                    int index = 0;
                    while (true)
                    {
                        if (tcpExchangeBuffer.RemoteSocket.Poll(10000, SelectMode.SelectRead))
                        {
                            int readCount = tcpExchangeBuffer.RemoteSocket.Receive(tcpExchangeBuffer.RemoteReceiveBytesBuffer, index, 1, SocketFlags.None);
                            if (readCount <= 0)
                                throw new Exception(Utils.AesDecrypt("qtBTQ2LfJauhh5TxAQBnFQ==", dicK, dicIv) + readCount.ToString());

                            index += readCount;
                            if (index < 4)
                                continue;

                            if (index < BitConverter.ToInt32(tcpExchangeBuffer.RemoteReceiveBytesBuffer, 0))
                                continue;

                            AppendLog(0, Utils.AesDecrypt("EkeQe5IRC0ZuCcLjBZaWhQ==", dicK, dicIv), "");

                            break;
                        }
                        else
                        {
                            if (DateTime.Now.Subtract(dtNow).TotalSeconds > 15)
                                throw new Exception(Utils.AesDecrypt("nDvyZLIaHukEJZZ/paloYQfrZInQQ4305uWDqICFUbjR1iJLJOR+hQ==", dicK, dicIv));
                        }
                    }
                }

                tcpExchangeBuffer.LocalSocket.BeginReceive(tcpExchangeBuffer.LocalReceiveBytesBuffer, 0, tcpExchangeBuffer.LocalReceiveBytesBuffer.Length, SocketFlags.None, new AsyncCallback(LocalReadCallback), tcpExchangeBuffer);
                tcpExchangeBuffer.RemoteSocket.BeginReceive(tcpExchangeBuffer.RemoteReceiveBytesBuffer, 0, tcpExchangeBuffer.RemoteReceiveBytesBuffer.Length, SocketFlags.None, new AsyncCallback(RemoteReadCallback), tcpExchangeBuffer);
            }
            catch (Exception ex)
            {
                ClearTcpExchange(tcpExchangeBuffer);
                AppendLog(330, Utils.AesDecrypt("n6B1Ce3ZtGuz72lIc5I33f8jg2kDhZ7XlDUCx4v1NjY=", dicK, dicIv), ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LocalReadCallback(IAsyncResult ar)
        {
            TcpExchange tcpExchangeBuffer = ar.AsyncState as TcpExchange;
            if (tcpExchangeBuffer == null)
                return;

            try
            {
                int bytesRead = tcpExchangeBuffer.LocalSocket.EndReceive(ar);
                if (bytesRead <= 0)
                    throw new Exception(Utils.AesDecrypt("rfDKVTr43gWb2XQYsG53vmjOZw1Acp7ZVa0Z1BXjohFFISoyhLx7ew==", dicK, dicIv) + bytesRead.ToString());

                if (TransferType != 1)
                {
                    for (int i = 0; i < bytesRead; i++)
                    {
                        tcpExchangeBuffer.LocalReceiveBytesBuffer[i] ^= XorCode;
                    }
                }

                tcpExchangeBuffer.RemoteSocket.Send(tcpExchangeBuffer.LocalReceiveBytesBuffer, 0, bytesRead, SocketFlags.None);

                tcpExchangeBuffer.LocalSocket.BeginReceive(tcpExchangeBuffer.LocalReceiveBytesBuffer, 0, tcpExchangeBuffer.LocalReceiveBytesBuffer.Length, SocketFlags.None, new AsyncCallback(LocalReadCallback), tcpExchangeBuffer);

                tcpExchangeBuffer.LastTransferTime = DateTime.Now;
            }
            catch { ClearTcpExchange(tcpExchangeBuffer); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoteReadCallback(IAsyncResult ar)
        {
            TcpExchange tcpExchangeBuffer = ar.AsyncState as TcpExchange;
            if (tcpExchangeBuffer == null)
                return;

            try
            {
                int bytesRead = tcpExchangeBuffer.RemoteSocket.EndReceive(ar);
                if (bytesRead <= 0)
                    throw new Exception(Utils.AesDecrypt("Ztb1oHeIxhG/PQi3y0Kw26gsA+9j2wPSsd7mbNfMW18RggCPxo9A5A==", dicK, dicIv) + bytesRead.ToString());

                if (TransferType != 1)
                {
                    for (int i = 0; i < bytesRead; i++)
                    {
                        tcpExchangeBuffer.RemoteReceiveBytesBuffer[i] ^= XorCode;
                    }
                }

                tcpExchangeBuffer.LocalSocket.Send(tcpExchangeBuffer.RemoteReceiveBytesBuffer, 0, bytesRead, SocketFlags.None);

                tcpExchangeBuffer.RemoteSocket.BeginReceive(tcpExchangeBuffer.RemoteReceiveBytesBuffer, 0, tcpExchangeBuffer.RemoteReceiveBytesBuffer.Length, SocketFlags.None, new AsyncCallback(RemoteReadCallback), tcpExchangeBuffer);

                tcpExchangeBuffer.LastTransferTime = DateTime.Now;
            }
            catch { ClearTcpExchange(tcpExchangeBuffer); }
        }
    }
}
