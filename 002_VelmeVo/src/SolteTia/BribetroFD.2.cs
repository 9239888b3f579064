using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Sockets;
using System.IO.Pipes;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NaTools.Tools.DataType;

namespace SolteTia
{
    public partial class BribetroFD
    {
        
        #region LSP主线循环
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LspCheckForBlockRules(NamedPipeServerStream PipeServer)
        {
            bool IsLspThreadStarting = false;

            try
            {
                // 如果本驱动未加载，返回false
                if (!IsStarted)
                    return;

                // 接收包数据
                byte[] PacketBuffer = new byte[500];
                // The request must fill all 500 bytes in one read. A short read leaves without
                // replying, and the finally block drops the pipe.
                if (PipeServer.Read(PacketBuffer, 0, PacketBuffer.Length) != 500)
                    return;

                // 判断是否是Ip包
                if (PacketBuffer[0] != 10)
                    return;

                // 设置Ip报头
                PacketBuffer[0] = 11;
                // Byte 0 goes from 10 to 11 to mark this as a reply. Byte 1 stays 0 until a local
                // relay listener is bound, and is set to 1 only just before the reply is written.
                PacketBuffer[1] = 0;

                // 读取包头 

                // USN编号
                UInt64 Data = BitConverter.ToUInt64(PacketBuffer, 8);
                // 远程IP
                UInt32 RemoteIp = ((uint)PacketBuffer[16] << 24) + ((uint)PacketBuffer[17] << 16) + ((uint)PacketBuffer[18] << 8) + PacketBuffer[19];
                string RemoteIpString = PacketBuffer[16].ToString() + "." + PacketBuffer[17].ToString() + "." + PacketBuffer[18].ToString() + "." + PacketBuffer[19].ToString();
                // 远程端口
                UInt16 RemotePort = (UInt16)((PacketBuffer[20] << 8) + PacketBuffer[21]);
                // 协议
                byte Protocol = PacketBuffer[22];
                // 包标签
                UInt32 Data2 = BitConverter.ToUInt32(PacketBuffer, 23);
                // 进程名长度
                int ProcessNameLength = BitConverter.ToInt32(PacketBuffer, 27);
                // 进程名
                string ProcessName = Encoding.Unicode.GetString(PacketBuffer, 31, ProcessNameLength).TrimEnd("\0".ToCharArray()).ToLower();



                // 黑名单规则.如果在此黑名单规则中，不进入防火墙
                lock (LspBlockRulesIpBlackListLock)
                {
                    // Rule fields use these conventions: a blank process name matches any process.
                    // The name here is lower-cased, so a rule name must be lower case to match.
                    for (int i = 0; i < LspBlockRulesIpBlackList.Count; i++)
                    {
                        LspBlockRulesIp LspBlockRulesIpBuffer = LspBlockRulesIpBlackList[i];

                        if (!(string.IsNullOrWhiteSpace(LspBlockRulesIpBuffer.ProcessName) || ProcessName == LspBlockRulesIpBuffer.ProcessName))
                            continue;

                        // If either bound is 0, the range matches any address. Otherwise both
                        // bounds are inclusive.
                        if (!(LspBlockRulesIpBuffer.RemoteIp_Min == 0 || LspBlockRulesIpBuffer.RemoteIp_Max == 0 || (RemoteIp >= LspBlockRulesIpBuffer.RemoteIp_Min && RemoteIp <= LspBlockRulesIpBuffer.RemoteIp_Max)))
                            continue;

                        // Ports follow the same rule: a 0 bound matches any port, otherwise the
                        // range is inclusive.
                        if (!(LspBlockRulesIpBuffer.RemotePort_Min == 0 || LspBlockRulesIpBuffer.RemotePort_Max == 0 || (RemotePort >= LspBlockRulesIpBuffer.RemotePort_Min && RemotePort <= LspBlockRulesIpBuffer.RemotePort_Max)))
                            continue;

                        // Protocol 0 matches any protocol. Otherwise this is the IP protocol
                        // number, such as 6 for TCP or 17 for UDP.
                        if (!(LspBlockRulesIpBuffer.Protocol == 0 || Protocol == LspBlockRulesIpBuffer.Protocol))
                            continue;

                        // A blacklist hit returns with no reply written, and the finally block
                        // disconnects the pipe.
                        return;
                    }
                }

                // 白名单规则.如果在此白名单规则中，进入防火墙
                uint FlowGroupId = 0;

                // The whitelist uses the first match, so list order decides which FlowGroupId is
                // used.
                lock (LspBlockRulesIpListLock)
                {
                    bool HasFound = false;

                    for (int i = 0; i < LspBlockRulesIpList.Count; i++)
                    {
                        LspBlockRulesIp LspBlockRulesIpBuffer = LspBlockRulesIpList[i];

                        if (!(string.IsNullOrWhiteSpace(LspBlockRulesIpBuffer.ProcessName) || ProcessName == LspBlockRulesIpBuffer.ProcessName))
                            continue;

                        if (!(LspBlockRulesIpBuffer.RemoteIp_Min == 0 || LspBlockRulesIpBuffer.RemoteIp_Max == 0 || (RemoteIp >= LspBlockRulesIpBuffer.RemoteIp_Min && RemoteIp <= LspBlockRulesIpBuffer.RemoteIp_Max)))
                            continue;

                        if (!(LspBlockRulesIpBuffer.RemotePort_Min == 0 || LspBlockRulesIpBuffer.RemotePort_Max == 0 || (RemotePort >= LspBlockRulesIpBuffer.RemotePort_Min && RemotePort <= LspBlockRulesIpBuffer.RemotePort_Max)))
                            continue;

                        if (!(LspBlockRulesIpBuffer.Protocol == 0 || Protocol == LspBlockRulesIpBuffer.Protocol))
                            continue;

                        FlowGroupId = LspBlockRulesIpBuffer.FlowGroupId;
                        HasFound = true;
                        break;
                    }
                    // If no whitelist rule matches, the request ends the same way as a blacklist
                    // hit.
                    if (!HasFound)
                        return;
                }



                // 找出流量分组
                FlowGroup LspFlowGroupBuffer = FlowGroupList.Find(delegate(FlowGroup LspFlowGroupBuffer1) { return LspFlowGroupBuffer1.FlowGroupId == FlowGroupId; });
                // A FlowGroupId with no group in FlowGroupList also drops the request.
                if (LspFlowGroupBuffer == null)
                    return;

                // 分派服务器
                if (LspFlowGroupBuffer.TargetIp == null || LspFlowGroupBuffer.InNodeServerBuffer == null || LspFlowGroupBuffer.OutNodeServerBuffer == null)
                {
                    // Servers are chosen once per group, using the remote IP of the connection
                    // that triggered it. Later connections in the group reuse them even when their
                    // targets differ.
                    LspFlowGroupBuffer.TargetIp = RemoteIpString;

                    GetBestInNodeServerAndOutNodeServer(LspFlowGroupBuffer, 10000);
                    // If selection leaves either server null, no reply is sent.
                    if (LspFlowGroupBuffer.InNodeServerBuffer == null || LspFlowGroupBuffer.OutNodeServerBuffer == null)
                        return;
                }



                // 监听Socket
                Socket SocketListener = new Socket(AddressFamily.InterNetwork, Protocol == 6 ? SocketType.Stream : SocketType.Dgram, Protocol == 6 ? ProtocolType.Tcp : ProtocolType.Udp);

                // 绑定到世界的某个端口
                IPEndPoint LocalIpEndPoint = null;
                try
                {
                    // Up to three random loopback ports from MyRnd in the 10000–65000 range are
                    // tried. A third failure reaches the outer catch, which logs it and closes the
                    // pipe.
                    LocalIpEndPoint = new IPEndPoint(IPAddress.Loopback, (int)MyRnd.Next(10000, 65000));
                    // ExclusiveAddressUse must be set before Bind, because the socket rejects the
                    // change once it is bound.
                    SocketListener.ExclusiveAddressUse = true;
                    SocketListener.Bind(LocalIpEndPoint);
                }
                catch
                {
                    try
                    {
                        LocalIpEndPoint = new IPEndPoint(IPAddress.Loopback, (int)MyRnd.Next(10000, 65000));
                        SocketListener.ExclusiveAddressUse = true;
                        SocketListener.Bind(LocalIpEndPoint);
                    }
                    catch
                    {
                        LocalIpEndPoint = new IPEndPoint(IPAddress.Loopback, (int)MyRnd.Next(10000, 65000));
                        SocketListener.ExclusiveAddressUse = true;
                        SocketListener.Bind(LocalIpEndPoint);
                    }
                }

                // TCP gets a backlog of 10. UDP only gets IOControlSocketForReceiveFrom.
                if (Protocol == 6)
                    SocketListener.Listen(10);
                else
                    IOControlSocketForReceiveFrom(SocketListener);

                // 局部变量初始化
                LspSocketExchange LspSocketExchangeBuffer = new LspSocketExchange();

                LspSocketExchangeBuffer.ProcessName = ProcessName;
                LspSocketExchangeBuffer.RemoteIp = RemoteIp;
                LspSocketExchangeBuffer.RemoteIpString = RemoteIpString;
                LspSocketExchangeBuffer.RemotePort = RemotePort;
                LspSocketExchangeBuffer.Protocol = Protocol;
                LspSocketExchangeBuffer.FlowGroupBuffer = LspFlowGroupBuffer;

                // 填写数据包数据
                Buffer.BlockCopy(LocalIpEndPoint.Address.GetAddressBytes(), 0, PacketBuffer, 16, 4);
                // The reply points the caller at the local listener. The IP goes to offsets 16 to
                // 19. The port is written big-endian at 20 to 21: for port 40000 (0x9C40),
                // GetBytes gives 40 9C and the reverse gives 9C 40.
                Buffer.BlockCopy(BitConverter.GetBytes((int)LocalIpEndPoint.Port), 0, PacketBuffer, 20, 2);
                Array.Reverse(PacketBuffer, 20, 2);

                // 回复数据包给NDIS
                PacketBuffer[1] = 1;

                // 发送出内核数据包
                PipeServer.Write(PacketBuffer, 0, PacketBuffer.Length);
                // WaitForPipeDrain lets the other end read the reply before Disconnect tears the
                // pipe down.
                try
                {
                    PipeServer.WaitForPipeDrain();
                }
                catch (PlatformNotSupportedException)
                {
                }
                try
                {
                    PipeServer.Disconnect();
                }
                catch
                {
                }

                try
                {
                    PipeServer.Close();
                }
                catch
                {
                }



                // 线程开始替换Ip
                IsLspThreadStarting = true;

                // IsLspThreadStarting is set before this call, so the finally block leaves the
                // already-closed pipe alone. Both workers run on this thread.
                if (Protocol == 6)
                    LspTcpExchangeWorker(SocketListener, LspSocketExchangeBuffer);
                else
                    LspUdpExchangeWorker(SocketListener, LspSocketExchangeBuffer);
            }
            catch (Exception ex)
            {
                AppendLog(391, LogDictionary.LSPCHECKFORBLOCKRULES, ex);
            }
            finally
            {
                // 如果不能启动线程，则需要关闭连接
                if (!IsLspThreadStarting)
                {
                    try
                    {
                        PipeServer.Disconnect();
                    }
                    catch
                    {
                    }

                    try
                    {
                        PipeServer.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion

        #region LSP监听线程
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LspTcpExchangeWorker(Socket SocketListener, LspSocketExchange LspSocketExchangeBuffer)
        {
            try
            {
                // The poll lasts 100000 µs (0.1 s). The redirected connection must reach the
                // listener within that time, or a timeout is thrown.
                if (!SocketListener.Poll(100000, SelectMode.SelectRead))
                    throw (new Exception(LogDictionary.LOCALWAITTIMEOUT));

                // Only one connection is accepted. The listener is closed in finally, while the
                // accepted socket stays open.
                LspSocketExchangeBuffer.LocalSocket = SocketListener.Accept();



                // 获取IP和端口
                IPEndPoint RemoteIpEndPoint = (IPEndPoint)LspSocketExchangeBuffer.LocalSocket.RemoteEndPoint;
                byte[] BytesBuffer = RemoteIpEndPoint.Address.GetAddressBytes();
                Array.Reverse(BytesBuffer);
                uint LocalIp = BitConverter.ToUInt32(BytesBuffer, 0);
                string LocalIpString = BytesBuffer[3].ToString() + "." + BytesBuffer[2].ToString() + "." + BytesBuffer[1].ToString() + "." + BytesBuffer[0].ToString();
                int LocalPort = RemoteIpEndPoint.Port;
                string ProtocolString = (LspSocketExchangeBuffer.Protocol == 1 ? "ICMP" : (LspSocketExchangeBuffer.Protocol == 6 ? "TCP" : (LspSocketExchangeBuffer.Protocol == 17 ? "UDP" : LspSocketExchangeBuffer.Protocol.ToString())));

                // 如果线程是从开机自启动的
                string HighlightForDomain = "\t";

                // 记录下该线程连接到本地端口所请求的域名和ip（域名可能为空）
                string Domain = "";
                DomainAndIp LspDomainAndIpBuffer = null;
                lock (DomainAndIpListLock)
                {
                    LspDomainAndIpBuffer = DomainAndIpList.Find(delegate(DomainAndIp LspDomainAndIpBuffer1) { return LspDomainAndIpBuffer1.Ip == LspSocketExchangeBuffer.RemoteIpString; });
                }
                if (LspDomainAndIpBuffer != null)
                    Domain = " [" + LspDomainAndIpBuffer.Domain + "]";

                // 统计流量，没有则新增
                TrafficInfo LspTrafficInfoBuffer = TrafficInfoList_Find(LspSocketExchangeBuffer.ProcessName, LocalIp, LocalPort, LspSocketExchangeBuffer.RemoteIp, LspSocketExchangeBuffer.RemotePort, LspSocketExchangeBuffer.Protocol);
                // An existing entry for the same process, endpoints and protocol is reused rather
                // than duplicated.
                if (LspTrafficInfoBuffer == null)
                {
                    LspTrafficInfoBuffer = new TrafficInfo();

                    // 是否从黑洞通过
                    LspTrafficInfoBuffer.FlowGroupId = LspSocketExchangeBuffer.FlowGroupBuffer.FlowGroupId;

                    // 本地IP
                    LspTrafficInfoBuffer.LocalIp = LocalIp;

                    // 本地端口
                    LspTrafficInfoBuffer.LocalPort = LocalPort;

                    // 远程IP
                    LspTrafficInfoBuffer.RemoteIp = LspSocketExchangeBuffer.RemoteIp;
                    LspTrafficInfoBuffer.RemoteIpString = LspSocketExchangeBuffer.RemoteIpString;

                    // 远程端口
                    LspTrafficInfoBuffer.RemotePort = LspSocketExchangeBuffer.RemotePort;
                    LspTrafficInfoBuffer.RemotePortString = LspSocketExchangeBuffer.RemotePort.ToString();

                    // 协议类型
                    LspTrafficInfoBuffer.Protocol = LspSocketExchangeBuffer.Protocol;
                    LspTrafficInfoBuffer.ProtocolString = ProtocolString;

                    // 域名
                    LspTrafficInfoBuffer.Domain = (LspDomainAndIpBuffer == null ? "" : LspDomainAndIpBuffer.Domain);

                    // 进程名
                    LspTrafficInfoBuffer.ProcessName = LspSocketExchangeBuffer.ProcessName;

                    // 新增到流量列表中
                    try
                    {
                        // If Add fails, the entry is still attached to this exchange and keeps
                        // counting.
                        TrafficInfoList.Add(LspTrafficInfoBuffer);
                    }
                    catch
                    {
                    }
                    // This is set only when a new entry is created. When an existing entry was
                    // found, it stays null.
                    LspSocketExchangeBuffer.TrafficInfoBuffer = LspTrafficInfoBuffer;
                }

                // Traffic of this program itself is not logged. The comparison ignores case.
                if (LspSocketExchangeBuffer.ProcessName.ToLower() != ExeFileName.ToLower())
                {
                    JObject LogJsonBuffer = new JObject();
                    LogJsonBuffer["procname"] = LspSocketExchangeBuffer.ProcessName;
                    LogJsonBuffer["groupid"] = LspSocketExchangeBuffer.FlowGroupBuffer.FlowGroupId;
                    LogJsonBuffer["protocol"] = ProtocolString;
                    LogJsonBuffer["localsrc"] = LocalIpString + ":" + LocalPort.ToString();
                    LogJsonBuffer["dst"] = LspSocketExchangeBuffer.RemoteIpString + ":" + LspSocketExchangeBuffer.RemotePort.ToString() + Domain;
                    LogJsonBuffer["highlight"] = HighlightForDomain;

                    AppendLog(10, LogJsonBuffer);
                }



                // 设置Socket
                LspSocketExchangeBuffer.LocalSocket.NoDelay = true;
                LspSocketExchangeBuffer.RemoteSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                LspSocketExchangeBuffer.RemoteSocket.NoDelay = true;
                // Sends time out after 15000 ms. Both buffers are 524288 bytes (512 × 1024).
                LspSocketExchangeBuffer.RemoteSocket.SendTimeout = 15000;
                LspSocketExchangeBuffer.RemoteSocket.SendBufferSize = 524288;
                LspSocketExchangeBuffer.RemoteSocket.ReceiveBufferSize = 524288;



                AppendLog(0, LogDictionary.LSPLISTENSTART1 + LspSocketExchangeBuffer.RemoteIpString + ":" + LspSocketExchangeBuffer.RemotePort.ToString() + LogDictionary.LSPLISTENSTART2, "");
                // The connection goes to the entry relay's TCP stream port. Setup continues in
                // LspTcpConnectCallback after this method returns and the listener closes.
                LspSocketExchangeBuffer.RemoteSocket.BeginConnect(LspSocketExchangeBuffer.FlowGroupBuffer.InNodeServerBuffer.Ip, LspSocketExchangeBuffer.FlowGroupBuffer.InNodeServerBuffer.PortForTcpStream, new AsyncCallback(LspTcpConnectCallback), LspSocketExchangeBuffer);
            }
            catch (Exception ex)
            {
                AppendLog(392, LogDictionary.LSPTCPEXCHANGEWORKER, ex);
            }
            finally
            {
                try
                {
                    if (SocketListener != null)
                    {
                        SocketListener.Shutdown(SocketShutdown.Both);
                        SocketListener.Close();
                    }
                }
                catch
                {
                }
            }
        }
        #endregion

        #region 建立Tcp代理连接（异步回调）
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LspTcpConnectCallback(IAsyncResult ar)
        {
            // 参数检查
            LspSocketExchange LspSocketExchangeBuffer = ar.AsyncState as LspSocketExchange;
            if (LspSocketExchangeBuffer == null)
                return;

            try
            {
                LspSocketExchangeBuffer.RemoteSocket.EndConnect(ar);


                // 发送远程Tcp代理跳板请求
                JObject TcpRinetdTransferHelloJson = new JObject();
                TcpRinetdTransferHelloJson["type"] = "TcpRinetdTransferHello";
                // Whole seconds elapsed since DT1970, truncated to int and sent as text.
                TcpRinetdTransferHelloJson["time"] = ((int)(DateTime.UtcNow - DT1970).TotalSeconds).ToString();
                TcpRinetdTransferHelloJson["outserverid"] = BytesToOutNodeServerId(LspSocketExchangeBuffer.FlowGroupBuffer.OutNodeServerBuffer.Id);
                TcpRinetdTransferHelloJson["outserverip"] = LspSocketExchangeBuffer.FlowGroupBuffer.OutNodeServerBuffer.IpString;
                TcpRinetdTransferHelloJson["targetip"] = LspSocketExchangeBuffer.RemoteIpString;
                TcpRinetdTransferHelloJson["targetport"] = LspSocketExchangeBuffer.RemotePort.ToString();
                TcpRinetdTransferHelloJson["flowid"] = LspSocketExchangeBuffer.FlowGroupBuffer.FlowId;
                TcpRinetdTransferHelloJson["uploadlimit"] = LspSocketExchangeBuffer.FlowGroupBuffer.UploadLimit;
                TcpRinetdTransferHelloJson["downloadlimit"] = LspSocketExchangeBuffer.FlowGroupBuffer.DownloadLimit;
                // The relay needs the same XorCode, because every relayed byte is XOR-ed with it
                // in both directions.
                TcpRinetdTransferHelloJson["xorcode"] = (int)XorCode;

                // 压缩请求
                byte[] TempBuffer = Encoding.UTF8.GetBytes(RndEncrypt(JsonConvert.SerializeObject(TcpRinetdTransferHelloJson)));
                // The message is framed with a 4-byte little-endian length that counts the prefix
                // itself. A 100-byte payload becomes 104 bytes with prefix 68 00 00 00.
                Array.Resize<byte>(ref TempBuffer, TempBuffer.Length + 4);
                Buffer.BlockCopy(TempBuffer, 0, TempBuffer, 4, TempBuffer.Length - 4);
                Buffer.BlockCopy(BitConverter.GetBytes(TempBuffer.Length), 0, TempBuffer, 0, 4);

                // 发送数据
                LspSocketExchangeBuffer.RemoteSocket.Send(TempBuffer, 0, TempBuffer.Length, SocketFlags.None);



                // 设置15秒后超时
                DateTime WaitTimeBuffer = DateTime.Now;
                int RemoteReceiveBytes = 0;
                while (true)
                {
                    // Each poll lasts 10 ms. The 15-second deadline is checked on every pass.
                    if (LspSocketExchangeBuffer.RemoteSocket.Poll(10000, SelectMode.SelectRead))
                    {
                        // The reply is read one byte at a time so nothing past it is pulled into
                        // the buffer before relaying starts.
                        int NewBytes = LspSocketExchangeBuffer.RemoteSocket.Receive(LspSocketExchangeBuffer.RemoteReceiveBytesBuffer, RemoteReceiveBytes, 1, SocketFlags.None);

                        if (NewBytes <= 0)
                            throw (new Exception(LogDictionary.LSPWAITFORIPRESPONSE + NewBytes.ToString()));

                        RemoteReceiveBytes += NewBytes;
                        if (RemoteReceiveBytes < 4)
                            continue;

                        // The reply uses the same framing: the first 4 bytes give its total
                        // length, prefix included. Its content is not otherwise used.
                        if (RemoteReceiveBytes < BitConverter.ToInt32(LspSocketExchangeBuffer.RemoteReceiveBytesBuffer, 0))
                            continue;

                        AppendLog(0, LogDictionary.LSPIPRESPONSERECEIVED, "");
                        break;
                    }

                    if (DateTime.Now.Subtract(WaitTimeBuffer).TotalSeconds > 15)
                        throw (new Exception(LogDictionary.LSPWAITFORIPRESPONSETIMEOUT));
                }



                // 绑定本地Tcp读取事件
                LspSocketExchangeBuffer.LocalSocket.BeginReceive(LspSocketExchangeBuffer.LocalReceiveBytesBuffer, 0, LspSocketExchangeBuffer.LocalReceiveBytesBuffer.Length, SocketFlags.None, new AsyncCallback(LspTcpLocalReadCallback), LspSocketExchangeBuffer);

                // 绑定远程Tcp读取事件
                LspSocketExchangeBuffer.RemoteSocket.BeginReceive(LspSocketExchangeBuffer.RemoteReceiveBytesBuffer, 0, LspSocketExchangeBuffer.RemoteReceiveBytesBuffer.Length, SocketFlags.None, new AsyncCallback(LspTcpRemoteReadCallback), LspSocketExchangeBuffer);
            }
            catch (Exception ex)
            {
                // Any failure during setup closes both sockets before logging.
                LspClearTcpExchange(LspSocketExchangeBuffer);
                AppendLog(394, LogDictionary.LSPTCPCONNECTCALLBACK, ex);
            }
        }
        #endregion

        #region 处理本地Tcp读取数据（异步回调）
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LspTcpLocalReadCallback(IAsyncResult ar)
        {
            // 参数检查
            LspSocketExchange LspSocketExchangeBuffer = ar.AsyncState as LspSocketExchange;
            if (LspSocketExchangeBuffer == null)
                return;

            try
            {
                // 检查是否有效
                int ReadBytes = LspSocketExchangeBuffer.LocalSocket.EndReceive(ar);
                if (ReadBytes <= 0)
                    throw (new Exception(LogDictionary.LSPLOCALREADCB + ReadBytes.ToString()));

                // 如果本驱动未加载，直接断开
                if (!IsStarted)
                    throw (new Exception(LogDictionary.NOTLOADED));

                // xor
                for (int Loop1 = 0; Loop1 < ReadBytes; Loop1++)
                    LspSocketExchangeBuffer.LocalReceiveBytesBuffer[Loop1] ^= XorCode;

                // 增加数据流量统计
                TrafficAmountSend += ReadBytes;
                // When this is null, only the global totals grow.
                if (LspSocketExchangeBuffer.TrafficInfoBuffer != null)
                    LspSocketExchangeBuffer.TrafficInfoBuffer.UploadTrafficAmount += ReadBytes;

                // 发送到远程Tcp
                LspSocketExchangeBuffer.RemoteSocket.Send(LspSocketExchangeBuffer.LocalReceiveBytesBuffer, 0, ReadBytes, SocketFlags.None);

                // 绑定下一次读取的事件
                LspSocketExchangeBuffer.LocalSocket.BeginReceive(LspSocketExchangeBuffer.LocalReceiveBytesBuffer, 0, LspSocketExchangeBuffer.LocalReceiveBytesBuffer.Length, SocketFlags.None, new AsyncCallback(LspTcpLocalReadCallback), LspSocketExchangeBuffer);
                // LastTransferTime is updated only after the next read is armed without error.
                LspSocketExchangeBuffer.LastTransferTime = DateTime.Now;
            }
            catch
            {
                // End of stream (0 bytes), a stopped driver or any error closes both sockets. The
                // other direction's pending read then fails and runs this cleanup again.
                LspClearTcpExchange(LspSocketExchangeBuffer);
            }
        }
        #endregion

        #region 处理远程Tcp读取数据（异步回调）
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LspTcpRemoteReadCallback(IAsyncResult ar)
        {
            // 参数检查
            LspSocketExchange LspSocketExchangeBuffer = ar.AsyncState as LspSocketExchange;
            if (LspSocketExchangeBuffer == null)
                return;

            try
            {
                // 检查是否有效
                int ReadBytes = LspSocketExchangeBuffer.RemoteSocket.EndReceive(ar);
                if (ReadBytes <= 0)
                    throw (new Exception(LogDictionary.LSPREMOTEREADCB + ReadBytes.ToString()));

                // 如果本驱动未加载，直接断开
                if (!IsStarted)
                    throw (new Exception(LogDictionary.NOTLOADED));

                // xor
                for (int Loop1 = 0; Loop1 < ReadBytes; Loop1++)
                    LspSocketExchangeBuffer.RemoteReceiveBytesBuffer[Loop1] ^= XorCode;

                // 增加数据流量统计
                TrafficAmountReceive += ReadBytes;
                if (LspSocketExchangeBuffer.TrafficInfoBuffer != null)
                    LspSocketExchangeBuffer.TrafficInfoBuffer.DownloadTrafficAmount += ReadBytes;

                // 发送到本地Tcp
                LspSocketExchangeBuffer.LocalSocket.Send(LspSocketExchangeBuffer.RemoteReceiveBytesBuffer, 0, ReadBytes, SocketFlags.None);

                // 绑定下一次读取的事件
                LspSocketExchangeBuffer.RemoteSocket.BeginReceive(LspSocketExchangeBuffer.RemoteReceiveBytesBuffer, 0, LspSocketExchangeBuffer.RemoteReceiveBytesBuffer.Length, SocketFlags.None, new AsyncCallback(LspTcpRemoteReadCallback), LspSocketExchangeBuffer);
                LspSocketExchangeBuffer.LastTransferTime = DateTime.Now;
            }
            catch
            {
                LspClearTcpExchange(LspSocketExchangeBuffer);
            }
        }
        #endregion

        #region 清除Tcp转发的Socket句柄
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LspClearTcpExchange(LspSocketExchange LspSocketExchangeBuffer)
        {
            // 关闭本地Tcp
            try
            {
                // Each socket is handled in its own try block, so a failure or null on one still
                // lets the other close. A repeated call only raises exceptions that are swallowed.
                LspSocketExchangeBuffer.LocalSocket.Shutdown(SocketShutdown.Both);
                LspSocketExchangeBuffer.LocalSocket.Close();
            }
            catch
            {
            }

            // 关闭远程Tcp
            try
            {
                LspSocketExchangeBuffer.RemoteSocket.Shutdown(SocketShutdown.Both);
                LspSocketExchangeBuffer.RemoteSocket.Close();
            }
            catch
            {
            }
        }
        #endregion

        #region 遍历LspUdpIpPacketExchangeList，找出是否已存在指定socket参数的连接（带socketListener）
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LspUdpIpPacketExchange LspUdpIpPacketExchangeList_Find(Socket SocketListener, uint LocalIp, int LocalPort, uint RemoteIp, int RemotePort)
        {
            for (int Loop1 = 0; Loop1 < LspUdpIpPacketExchangeList.Count; Loop1++)
            {
                // This overload also requires the same listener socket, so equal endpoints under
                // different listeners stay separate.
                if (LspUdpIpPacketExchangeList[Loop1].SocketListener == SocketListener && LspUdpIpPacketExchangeList[Loop1].LocalIp == LocalIp && LspUdpIpPacketExchangeList[Loop1].LocalPort == LocalPort && LspUdpIpPacketExchangeList[Loop1].RemoteIp == RemoteIp && LspUdpIpPacketExchangeList[Loop1].RemotePort == RemotePort)
                    return LspUdpIpPacketExchangeList[Loop1];
            }
            return null;
        }
        #endregion

        #region 遍历LspUdpIpPacketExchangeList，找出是否已存在指定socket参数的连接
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LspUdpIpPacketExchange LspUdpIpPacketExchangeList_Find(uint LocalIp, int LocalPort, uint RemoteIp, int RemotePort)
        {
            for (int Loop1 = 0; Loop1 < LspUdpIpPacketExchangeList.Count; Loop1++)
            {
                // The listener is ignored here, and the first entry with equal endpoints is
                // returned.
                if (LspUdpIpPacketExchangeList[Loop1].LocalIp == LocalIp && LspUdpIpPacketExchangeList[Loop1].LocalPort == LocalPort && LspUdpIpPacketExchangeList[Loop1].RemoteIp == RemoteIp && LspUdpIpPacketExchangeList[Loop1].RemotePort == RemotePort)
                    return LspUdpIpPacketExchangeList[Loop1];
            }
            return null;
        }
        #endregion
    }
}
