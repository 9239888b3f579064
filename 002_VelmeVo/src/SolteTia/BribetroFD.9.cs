/*
 * Part of the BribetroFD engine that starts acceleration and installs traffic rules. Start turns
 * the flow-group rules into FlowGroup objects, choosing entrance ports and TCP relay ports for
 * them. It then passes the blacklist and group rules either to the kernel driver or to the LSP
 * side, depending on LoadMode, and starts the worker threads for that mode. LoadDriver and LoadLsp
 * prepare each mode: the driver service and its two device handles, or a single-process mutex and
 * a DNS redirect to 127.0.0.1. AddRulesItem turns one rule into IP-range entries, either packed
 * buffers sent with DeviceIoControl or LspBlockRulesIp records, or into a domain rule stored in
 * BlockRulesDomainList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using NaTools.Tools.DataType;

namespace SolteTia
{
    public partial class BribetroFD
    {
        #region 设置（运行与测试可改为本机地址）
        /// <summary>Load 发送首包检查的目标地址与端口</summary>
        public static string ProbeIp = "129.9.5.200";
        public static int ProbePort = 5108;
        /// <summary>驱动DNS套接字与UDP中继套接字首次发送（用于绑定端口）的目标地址；为 null 时用代码自身的目标</summary>
        public static string BindProbeIp = null;
        /// <summary>LSP远程DNS套接字首次发送（用于绑定端口）的目标地址</summary>
        public static string BroadcastIp = "255.255.255.255";
        /// <summary>DNS服务器端口，以及LSP模式本地DNS监听端口</summary>
        public static int DnsServerPort = 53;
        public static int LocalDnsPort = 53;
        /// <summary>入口服务器的TCP中继端口</summary>
        public static int[] TcpStreamPortList = { 8082, 8282 };
        /// <summary>LSP与本引擎通信的命名管道名</summary>
        public static string LspPipeName = "BribetroLSP";
        /// <summary>驱动服务名（设备名 \\.\BribetroFD，驱动文件 BribetroFD.sys）</summary>
        public static string DriverName = "BribetroFD";
        /// <summary>为 false 时不改动系统设置：不运行 route/netsh，不写 HKLM 注册表，不改网卡DNS</summary>
        public static bool ChangeSystemSettings = true;
        #endregion

        /// <summary>
        /// Sent with no input or output buffer, this code makes the driver drop its rules before
        /// SetRules adds the new ones.
        /// </summary>
        private const uint IOCTL_CLEAR_RULES = 1507344u;

        /// <summary>
        /// 启动加速：按规则建立流量分组（选择入口端口与TCP中继端口），把规则交给驱动或LSP，
        /// 启动各工作线程。Stop 清除规则与统计，Unload 结束线程。
        /// </summary>
        /// <param name="DnsRules">DNS规则：域名交给指定的DNS服务器解析</param>
        /// <param name="Rules">黑名单规则，命中的连接不加速</param>
        /// <param name="FlowGroupRules">流量分组及其规则、入口与出口服务器</param>
        /// <param name="ProxyType">转发方式，1为直连转发，其余经入口服务器中继</param>
        /// <param name="NeedCapturePacket">是否抓包（写入程序目录下的 BribetroFD.pcap）</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start(List<DnsRulesItem> DnsRules, List<RulesItem> Rules, List<FlowGroupRulesItem> FlowGroupRules, int ProxyType, bool NeedCapturePacket)
        {
            // StartLock makes Start run one caller at a time, so two threads cannot both pass the
            // IsStarted check before it is set.
            lock (StartLock)
            {
                AppendLog(0, "进入Start，启动加速");
                // Both state checks come before any field, file or list is touched.
                if (!IsLoaded)
                {
                    AppendLogAndThrowException(200, "模块未加载，无法启动加速");
                }
                if (IsStarted)
                {
                    AppendLogAndThrowException(210, "加速已经启动，无需重复启动");
                }

                TransferType = ProxyType;
                this.NeedCapturePacket = NeedCapturePacket;
                if (NeedCapturePacket)
                {
                    // FileMode.Create overwrites an earlier capture, and FileShare.Read lets other
                    // programs read the file while it is being written. The stream is created
                    // while holding CapturePacketFSLock.
                    lock (CapturePacketFSLock)
                    {
                        // pcap 文件头：版本2.4，最大长度65535，链路类型101（原始IP）
                        CapturePacketFS = new FileStream(ExeFilePath + "BribetroFD.pcap", FileMode.Create, FileAccess.Write, FileShare.Read);
                        // Bytes 8 to 15 of the header stay zero. The integers are written by
                        // BitConverter in the machine's byte order, and the magic number tells
                        // readers what that order is.
                        byte[] PcapHeader = new byte[24];
                        Array.Copy(BitConverter.GetBytes(0xA1B2C3D4), 0, PcapHeader, 0, 4);
                        Array.Copy(BitConverter.GetBytes((ushort)2), 0, PcapHeader, 4, 2);
                        Array.Copy(BitConverter.GetBytes((ushort)4), 0, PcapHeader, 6, 2);
                        Array.Copy(BitConverter.GetBytes(65535), 0, PcapHeader, 16, 4);
                        Array.Copy(BitConverter.GetBytes(101), 0, PcapHeader, 20, 4);
                        CapturePacketFS.Write(PcapHeader, 0, PcapHeader.Length);
                    }
                }

                // With null FlowGroupRules no groups are built; SetRules below also accepts null.
                if (FlowGroupRules != null)
                {
                    foreach (FlowGroupRulesItem FlowGroupRulesBuffer in FlowGroupRules)
                    {
                        FlowGroup FlowGroupBuffer = new FlowGroup();
                        FlowGroupBuffer.FlowId = FlowGroupRulesBuffer.FlowId;
                        FlowGroupBuffer.UploadLimit = FlowGroupRulesBuffer.UploadLimit;
                        FlowGroupBuffer.DownloadLimit = FlowGroupRulesBuffer.DownloadLimit;
                        FlowGroupBuffer.FlowGroupId = FlowGroupRulesBuffer.FlowGroupId;
                        FlowGroupBuffer.FlowGroupOffset = FlowGroupRulesBuffer.FlowGroupOffset;
                        FlowGroupBuffer.FlowGroupLevel = FlowGroupRulesBuffer.FlowGroupLevel;
                        // A missing TestPingIp becomes an empty string, which fails TryParse, so
                        // nothing is added to TestPingIpList.
                        FlowGroupBuffer.PingTestIpString = FlowGroupRulesBuffer.TestPingIp ?? "";

                        IPAddress TestPingIp;
                        if (IPAddress.TryParse(FlowGroupBuffer.PingTestIpString, out TestPingIp))
                        {
                            // The address is stored as a big-endian integer by IpToUInt32.
                            TestPingIpList.Add(IpToUInt32(TestPingIp));
                        }

                        // 入口：先选出应答的UDP端口，再选TCP中继端口
                        foreach (EntranceServer EntranceServerBuffer in FlowGroupRulesBuffer.EntranceServerList)
                        {
                            SelectEntrancePort(EntranceServerBuffer);
                            // PortList is read after SelectEntrancePort has run for this server.
                            // Each port then becomes its own InNodeServer, which is added both to
                            // this group and to the engine-wide InNodeServerList.
                            foreach (int Port in EntranceServerBuffer.PortList)
                            {
                                InNodeServer InNodeServerBuffer = new InNodeServer();
                                InNodeServerBuffer.Ip = EntranceServerBuffer.ServerIp;
                                InNodeServerBuffer.Port = Port;
                                // The TCP relay port is chosen separately for each entrance
                                // address and port pair.
                                SelectEntrancePortForTcpStream(InNodeServerBuffer);
                                FlowGroupBuffer.InNodeServerList.Add(InNodeServerBuffer);
                                InNodeServerList.Add(InNodeServerBuffer);
                            }
                        }

                        // 出口：Addr 为出口ID（如 "3-2"），NatIp 为出口IP
                        foreach (ExitServer ExitServerBuffer in FlowGroupRulesBuffer.ExitServerList)
                        {
                            OutNodeServer OutNodeServerBuffer = new OutNodeServer();
                            OutNodeServerBuffer.Id = OutNodeServerIdToBytes(ExitServerBuffer.Addr);
                            // A null NatIp becomes an empty value in all three forms: ASCII bytes,
                            // IpString and Nat.
                            OutNodeServerBuffer.Ip = Encoding.ASCII.GetBytes(ExitServerBuffer.NatIp ?? "");
                            OutNodeServerBuffer.IpString = ExitServerBuffer.NatIp ?? "";
                            OutNodeServerBuffer.Nat = ExitServerBuffer.NatIp ?? "";
                            FlowGroupBuffer.OutNodeServerList.Add(OutNodeServerBuffer);
                        }

                        // A group is added even when it has no entrance or exit servers.
                        FlowGroupList.Add(FlowGroupBuffer);
                    }
                }

                // LoadMode 0 takes the driver path, and every other value takes the LSP path.
                if ((int)LoadMode == 0)
                {
                    // The rules are installed before the worker threads start, so the workers
                    // begin with the complete rule set.
                    SetDriverRules(DnsRules, Rules, FlowGroupRules);
                }
                else
                {
                    SetLspRules(DnsRules, Rules, FlowGroupRules);
                }

                // 工作线程在 Unload 前一直运行；再次 Start 时只启动已结束的线程
                StartWorker(ref ThreadOneSecondTimer, OneSecondTimerWorker);
                // UDP connection receiving runs in both modes. The next three workers run only in
                // driver mode, and the three in the else branch only in LSP mode.
                StartWorker(ref ThreadUdpConnectionReceive, UdpConnectionReceiveWorker);
                if ((int)LoadMode == 0)
                {
                    StartWorker(ref ThreadUdpLocalDnsReceive, UdpLocalDnsReceiveWorker);
                    StartWorker(ref ThreadTcpExchange, TcpExchangeWorker);
                    StartWorker(ref ThreadGetPacket, GetPacketWorker);
                }
                else
                {
                    StartWorker(ref ThreadLspDnsExchangeRemote, LspDnsExchangeRemoteWorker);
                    StartWorker(ref ThreadLspDnsExchangeLocal, LspDnsExchangeLocalWorker);
                    // The thread stored in ThreadLspCheckForBlockRules runs LspPipeServerWorker,
                    // which calls LspCheckForBlockRules on a new thread for each pipe client.
                    StartWorker(ref ThreadLspCheckForBlockRules, LspPipeServerWorker);
                }

                // IsStarted is set only after every step above has succeeded, so an exception at
                // any earlier point leaves it false.
                IsStarted = true;
                AppendLog(0, "启动完毕，退出Start");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartWorker(ref Thread ThreadBuffer, ThreadStart Worker)
        {
            // Because the parameter is passed by ref, the new thread is stored straight into the
            // caller's field; a thread that is still alive is kept.
            if (ThreadBuffer != null && ThreadBuffer.IsAlive)
            {
                return;
            }
            ThreadBuffer = new Thread(Worker);
            ThreadBuffer.IsBackground = true;
            ThreadBuffer.Start();
        }

        /// <summary>
        /// 加载驱动：创建并启动内核驱动服务，打开设备的两个句柄（GetPacketWorker 独占阻塞句柄）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadDriver()
        {
            // The service control manager handle is needed only to create the service, and it is
            // closed right after.
            IntPtr HandleSCManager = OpenSCManager(null, null, 0xF003F);
            if (HandleSCManager == IntPtr.Zero)
            {
                AppendLogAndThrowException(130, "打开服务管理器失败，请以管理员身份运行");
            }
            // 服务已存在时创建失败，沿用已有的服务
            IntPtr HandleService = CreateService(HandleSCManager, DriverName, DriverName, 0xF01FF, 1, 3, 1, ExeFilePath + DriverName + ".sys", null, null, null, null, null);
            if (HandleService != IntPtr.Zero)
            {
                // The service handle is closed at once. From here on the service is reached by
                // name through ServiceController.
                CloseServiceHandle(HandleService);
            }
            CloseServiceHandle(HandleSCManager);

            try
            {
                using (ServiceController DriverService = new ServiceController(DriverName))
                {
                    // The service is started only when it is not already running. WaitForStatus
                    // throws if it is not running within 10 seconds, and the catch below handles
                    // that.
                    if (DriverService.Status != ServiceControllerStatus.Running)
                    {
                        DriverService.Start();
                        DriverService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed service start is only logged. Whether loading succeeds is decided by
                // the device opens below.
                AppendLog(140, "启动驱动服务失败", ex);
            }

            // Both handles are opened whether or not the service start succeeded, and a failure of
            // either one throws with code 150.
            HandleBribetroFD = CreateFile(@"\\.\" + DriverName, 0xC0000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
            HandleBribetroFD_Blocking = CreateFile(@"\\.\" + DriverName, 0xC0000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (HandleBribetroFD == null || HandleBribetroFD.IsInvalid || HandleBribetroFD_Blocking == null || HandleBribetroFD_Blocking.IsInvalid)
            {
                AppendLogAndThrowException(150, "打开驱动失败，驱动可能被杀毒软件拦截");
            }
        }

        /// <summary>
        /// 加载LSP模式：同一时间只允许一个进程加载；把网卡DNS指向本机，由本地DNS交换按规则转发
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadLsp()
        {
            bool CreatedNew;
            // The named mutex is requested with initial ownership. If another process created it
            // first, CreatedNew is false and this thread does not own it.
            BribetroLSPLoadMutex = new Mutex(true, "BribetroLSPLoadMutex", out CreatedNew);
            if (!CreatedNew)
            {
                // The handle is closed and nulled before throwing, so this process keeps no
                // reference to the other process's mutex.
                BribetroLSPLoadMutex.Close();
                BribetroLSPLoadMutex = null;
                AppendLogAndThrowException(160, "LSP模块已被其他进程加载");
            }

            // With ChangeSystemSettings false, the network adapter's DNS is left alone, but the
            // mutex is still taken.
            if (ChangeSystemSettings)
            {
                SetInterfaceDnsServerConfig();
            }
        }

        /// <summary>
        /// 保存默认网卡的DNS设置（供 RestoreInterfaceDnsServerConfig 恢复），并把DNS设为 127.0.0.1
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetInterfaceDnsServerConfig()
        {
            try
            {
                // The first interface that is up, is not loopback and has at least one gateway is
                // chosen. If there is none, the method returns without changing anything.
                NetworkInterface MyNI = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.GetIPProperties().GatewayAddresses.Count > 0);
                if (MyNI == null)
                {
                    return;
                }

                InterfaceDnsServerConfig MyIDSC = new InterfaceDnsServerConfig();
                MyIDSC.InterfaceId = MyNI.Id;
                MyIDSC.InterfaceName = MyNI.Name;
                // Only IPv4 DNS servers are recorded.
                MyIDSC.NameServerList = MyNI.GetIPProperties().DnsAddresses.Where(x => x.AddressFamily == AddressFamily.InterNetwork).Select(x => x.ToString()).ToArray();
                MyIDSC.SettedNameServer = "127.0.0.1";
                RegistryKey MyRegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + MyIDSC.InterfaceId);
                // IsDhcpNameServerEnabled is true when the interface's registry key is missing or
                // when its NameServer value is blank.
                MyIDSC.IsDhcpNameServerEnabled = MyRegKey == null || string.IsNullOrWhiteSpace(GetRegistryKeyValueForStringOrStringArray(MyRegKey, "NameServer"));
                if (MyIDSC.NameServerList.Length > 0)
                {
                    // The first IPv4 DNS server is kept as LspOriginalDnsServerIp; with none, the
                    // field keeps its earlier value.
                    LspOriginalDnsServerIp = MyIDSC.NameServerList[0];
                }

                // The saved settings are written encrypted before netsh runs, so the file
                // RestoreInterfaceDnsServerConfig needs exists before the DNS is changed.
                File.WriteAllText(ExeFilePath + "BribetroSettedDns.dats", RndEncrypt(JsonConvert.SerializeObject(MyIDSC)));
                // Double quotes are removed from the interface name so that they cannot break the
                // quoted argument. " none" is appended unless OsVersion starts with "6.1.".
                ExeCmd("netsh", "interface ip set dns \"" + RemoveChars(MyIDSC.InterfaceName, "\"") + "\" static " + MyIDSC.SettedNameServer + (OsVersion.StartsWith("6.1.") ? "" : " none"));
            }
            catch (Exception ex)
            {
                // Any failure here is only logged and does not stop the load.
                AppendLog(170, "设置网卡DNS失败", ex);
            }
        }

        /// <summary>
        /// 读取注册表字符串或字符串数组值，数组以逗号连接；不存在时返回空串
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetRegistryKeyValueForStringOrStringArray(RegistryKey MyRegKey, string Name)
        {
            object MyValue = MyRegKey.GetValue(Name);
            if (MyValue is string[])
            {
                return string.Join(",", (string[])MyValue);
            }
            // A value that is neither a string array nor null is converted with ToString.
            return MyValue == null ? "" : MyValue.ToString();
        }

        /// <summary>
        /// LSP命名管道服务：每个连接交给 LspCheckForBlockRules 在新线程处理
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LspPipeServerWorker()
        {
            while (!Unloading)
            {
                try
                {
                    // Once PipeServerCount reaches PipeServerMaxCount, the loop polls every 10 ms
                    // without creating a pipe instance until a client thread finishes.
                    if (PipeServerCount >= PipeServerMaxCount)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    // A new server instance is created for each client. WaitForConnection blocks
                    // until a client connects, so Unloading is checked again only after a
                    // connection or an exception.
                    NamedPipeServerStream PipeServer = new NamedPipeServerStream(LspPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
                    PipeServer.WaitForConnection();
                    // The count goes up once a client has connected. It goes down in finally, so
                    // it also falls when LspCheckForBlockRules throws.
                    lock (PipeServerCountLock)
                    {
                        PipeServerCount++;
                    }
                    // PipeServer is declared inside the loop body, so each thread captures its own
                    // stream.
                    Thread PipeThread = new Thread(delegate()
                    {
                        try
                        {
                            LspCheckForBlockRules(PipeServer);
                        }
                        finally
                        {
                            lock (PipeServerCountLock)
                            {
                                PipeServerCount--;
                            }
                        }
                    });
                    PipeThread.IsBackground = true;
                    PipeThread.Start();
                }
                catch (Exception ex)
                {
                    AppendLog(380, "LSP管道服务异常", ex);
                    // The one-second pause keeps repeated failures from turning into a tight loop.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// 设置驱动模式的规则；参数为 null 时清空规则。IP规则交给驱动，域名规则在DNS应答后交给驱动
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetDriverRules(List<DnsRulesItem> DnsRules, List<RulesItem> Rules, List<FlowGroupRulesItem> FlowGroupRules)
        {
            uint ResultSize = 0;
            // The driver's existing rules are cleared first; the result of this call is not
            // checked.
            DeviceIoControl(HandleBribetroFD, IOCTL_CLEAR_RULES, null, 0, null, 0, ref ResultSize, IntPtr.Zero);
            SetRules(DnsRules, Rules, FlowGroupRules);
        }

        /// <summary>
        /// 设置LSP模式的规则；参数为 null 时清空规则
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetLspRules(List<DnsRulesItem> DnsRules, List<RulesItem> Rules, List<FlowGroupRulesItem> FlowGroupRules)
        {
            // Each LSP IP list is cleared under its own lock before SetRules fills it again.
            lock (LspBlockRulesIpListLock)
            {
                LspBlockRulesIpList.Clear();
            }
            lock (LspBlockRulesIpBlackListLock)
            {
                LspBlockRulesIpBlackList.Clear();
            }
            SetRules(DnsRules, Rules, FlowGroupRules);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetRules(List<DnsRulesItem> DnsRules, List<RulesItem> Rules, List<FlowGroupRulesItem> FlowGroupRules)
        {
            // Each DomainList is copied into a new list, so later changes to the caller's items do
            // not reach BlockRulesDnsList.
            lock (BlockRulesDnsListLock)
            {
                BlockRulesDnsList.Clear();
                if (DnsRules != null)
                {
                    foreach (DnsRulesItem DnsRulesBuffer in DnsRules)
                    {
                        BlockRulesDns BlockRulesDnsBuffer = new BlockRulesDns();
                        BlockRulesDnsBuffer.DnsServerIp = DnsRulesBuffer.DnsServerIp;
                        BlockRulesDnsBuffer.DomainList = new List<string>(DnsRulesBuffer.DomainList);
                        BlockRulesDnsList.Add(BlockRulesDnsBuffer);
                    }
                }
            }
            lock (BlockRulesDomainListLock)
            {
                // Domain rules are cleared here, and AddRulesItem adds new ones one at a time
                // under the same lock.
                BlockRulesDomainList.Clear();
            }

            // 黑名单规则不属于任何流量分组
            if (Rules != null)
            {
                foreach (RulesItem RulesBuffer in Rules)
                {
                    // Blacklist rules carry group ID 0, level 0 and BlackRule true.
                    AddRulesItem(RulesBuffer, 0, 0, true);
                }
            }
            if (FlowGroupRules != null)
            {
                foreach (FlowGroupRulesItem FlowGroupRulesBuffer in FlowGroupRules)
                {
                    foreach (RulesItem RulesBuffer in FlowGroupRulesBuffer.RulesList)
                    {
                        // Each group rule carries the ID and level of the group it belongs to.
                        AddRulesItem(RulesBuffer, FlowGroupRulesBuffer.FlowGroupId, FlowGroupRulesBuffer.FlowGroupLevel, false);
                    }
                }
            }
        }

        /// <summary>
        /// 加入一条规则。Host 为空、IP、"IP-IP" 或 "IP/位数" 时是IP规则，否则是域名规则（"*.a.com" 同 "a.com" 后缀）。
        /// Port 为空、"端口" 或 "端口-端口"；Protocol 为 "可选" 或空时不限协议，否则按所含 ICMP/TCP/UDP 各加一条
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddRulesItem(RulesItem RulesBuffer, uint FlowGroupId, byte FlowGroupLevel, bool BlackRule)
        {
            // Null Host, Protocol and Port are all treated as empty.
            string Host = (RulesBuffer.Host ?? "").Trim();
            string Protocol = RulesBuffer.Protocol ?? "";
            ushort PortMin = 0, PortMax = 0;
            // "80" gives the range 80–80, "1000-2000" gives 1000–2000, and an empty value leaves
            // 0–0. Text that is not a number throws FormatException, and values above 65535 throw
            // OverflowException.
            string[] Ports = (RulesBuffer.Port ?? "").Split('-');
            if (Ports[0].Trim() != "")
            {
                PortMin = ushort.Parse(Ports[0].Trim());
                PortMax = Ports.Length > 1 ? ushort.Parse(Ports[1].Trim()) : PortMin;
            }

            uint IpMin = 0, IpMax = 0;
            IPAddress IpBuffer;
            // The host is split on both '-' and '/'. Only the first piece decides whether the rule
            // is an IP rule or a domain rule.
            string[] Hosts = Host.Split('-', '/');
            // A non-empty host whose first piece is not an IP address becomes a domain rule. For
            // example, "*.a.com" is stored as ".a.com", and its Protocol string is kept as
            // written, without being expanded into protocols.
            if (Host != "" && !IPAddress.TryParse(Hosts[0], out IpBuffer))
            {
                BlockRulesDomain BlockRulesDomainBuffer = new BlockRulesDomain();
                BlockRulesDomainBuffer.ProcessName = RulesBuffer.ProcessName ?? "";
                BlockRulesDomainBuffer.Domain = Host.TrimStart('*');
                BlockRulesDomainBuffer.RemotePort_Min = PortMin;
                BlockRulesDomainBuffer.RemotePort_Max = PortMax;
                BlockRulesDomainBuffer.Protocol = Protocol;
                BlockRulesDomainBuffer.FlowGroupLevel = FlowGroupLevel;
                BlockRulesDomainBuffer.FlowGroupId = FlowGroupId;
                BlockRulesDomainBuffer.BlackRule = BlackRule;
                lock (BlockRulesDomainListLock)
                {
                    BlockRulesDomainList.Add(BlockRulesDomainBuffer);
                }
                return;
            }
            // An empty host leaves the range at 0–0.
            if (Host != "")
            {
                IpMin = IpToUInt32(IPAddress.Parse(Hosts[0]));
                IpMax = IpMin;
                if (Host.Contains("-"))
                {
                    IpMax = IpToUInt32(IPAddress.Parse(Hosts[1]));
                }
                else if (Host.Contains("/"))
                {
                    int Bits = int.Parse(Hosts[1]);
                    uint Mask = Bits == 0 ? 0 : uint.MaxValue << (32 - Bits);
                    IpMin = IpMin & Mask;
                    IpMax = IpMin | ~Mask;
                }
            }

            List<byte> ProtocolList = new List<byte>();
            // The protocol checks are independent: "TCP/UDP" adds both 6 and 17. A protocol string
            // that matches none of the checks, such as "GRE", leaves the list empty, and no IP
            // rule is added.
            if (Protocol == "" || Protocol == "可选")
            {
                ProtocolList.Add(0);
            }
            if (Protocol.IndexOf("ICMP", StringComparison.OrdinalIgnoreCase) != -1)
            {
                ProtocolList.Add(1);
            }
            if (Protocol.IndexOf("TCP", StringComparison.OrdinalIgnoreCase) != -1)
            {
                ProtocolList.Add(6);
            }
            if (Protocol.IndexOf("UDP", StringComparison.OrdinalIgnoreCase) != -1)
            {
                ProtocolList.Add(17);
            }

            // One rule entry is created for each protocol in the list.
            foreach (byte ProtocolBuffer in ProtocolList)
            {
                if ((int)LoadMode == 0)
                {
                    // 规则结构与 UdpLocalDnsReceiveWorker 交给驱动的相同，字节526为0表示静态IP规则
                    byte[] Buffer = new byte[532];
                    // The process name is written as UTF-16 and cut off at 510 bytes, so at least
                    // two zero bytes always follow it. The fields after it sit at fixed offsets
                    // from 512 to 531, in BitConverter byte order.
                    byte[] ProcessNameBytes = Encoding.Unicode.GetBytes(RulesBuffer.ProcessName ?? "");
                    Array.Copy(ProcessNameBytes, 0, Buffer, 0, Math.Min(ProcessNameBytes.Length, 510));
                    Array.Copy(BitConverter.GetBytes(IpMin), 0, Buffer, 512, 4);
                    Array.Copy(BitConverter.GetBytes(IpMax), 0, Buffer, 516, 4);
                    Array.Copy(BitConverter.GetBytes(PortMin), 0, Buffer, 520, 2);
                    Array.Copy(BitConverter.GetBytes(PortMax), 0, Buffer, 522, 2);
                    Buffer[524] = ProtocolBuffer;
                    Buffer[525] = FlowGroupLevel;
                    Buffer[526] = 0;
                    Buffer[527] = (byte)(BlackRule ? 1 : 0);
                    Array.Copy(BitConverter.GetBytes(FlowGroupId), 0, Buffer, 528, 4);
                    uint ResultSize = 0;
                    // The result of DeviceIoControl is ignored; one call is made for each
                    // protocol.
                    DeviceIoControl(HandleBribetroFD, 1507336u, Buffer, (uint)Buffer.Length, null, 0, ref ResultSize, IntPtr.Zero);
                }
                else
                {
                    LspBlockRulesIp LspBlockRulesIpItem = new LspBlockRulesIp();
                    LspBlockRulesIpItem.ProcessName = RulesBuffer.ProcessName ?? "";
                    LspBlockRulesIpItem.RemoteIp_Min = IpMin;
                    LspBlockRulesIpItem.RemoteIp_Max = IpMax;
                    LspBlockRulesIpItem.RemotePort_Min = PortMin;
                    LspBlockRulesIpItem.RemotePort_Max = PortMax;
                    LspBlockRulesIpItem.Protocol = ProtocolBuffer;
                    LspBlockRulesIpItem.FlowGroupId = FlowGroupId;
                    // Blacklist records and group records go into separate lists, each under its
                    // own lock.
                    if (BlackRule)
                    {
                        lock (LspBlockRulesIpBlackListLock)
                        {
                            LspBlockRulesIpBlackList.Add(LspBlockRulesIpItem);
                        }
                    }
                    else
                    {
                        lock (LspBlockRulesIpListLock)
                        {
                            LspBlockRulesIpList.Add(LspBlockRulesIpItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// IPv4地址转为高位在前的整数，如 1.2.3.4 为 0x01020304
        /// </summary>
        private static uint IpToUInt32(IPAddress Ip)
        {
            // Only the first four bytes are read. For an IPv6 address, the remaining twelve of its
            // sixteen bytes are ignored.
            byte[] Bytes = Ip.GetAddressBytes();
            return ((uint)Bytes[0] << 24) + ((uint)Bytes[1] << 16) + ((uint)Bytes[2] << 8) + Bytes[3];
        }

        #region GetPacketWorker 等使用的查找条件
        /// <summary>
        /// Holds the values that lc, ld and le compare against, so that each method can be passed
        /// as a predicate.
        /// </summary>
        private class av
        {
            public uint LocalIp, RemoteIp;
            public ushort LocalPort, RemotePort;
            public uint FlowGroupId;
            public FlowGroup FlowGroupBuffer;

            // 本地转发发出的连接：按原目标地址与端口找到对应的交换
            public bool lc(TcpExchange x)
            {
                return x.RemoteIp == RemoteIp && x.RemotePort == RemotePort;
            }

            public bool ld(FlowGroup x)
            {
                return x.FlowGroupId == FlowGroupId;
            }

            /// <summary>
            /// le matches only when all four endpoint fields are equal.
            /// </summary>
            public bool le(TcpExchange x)
            {
                return x.LocalIp == LocalIp && x.LocalPort == LocalPort && x.RemoteIp == RemoteIp && x.RemotePort == RemotePort;
            }
        }

        private class aw
        {
            public string RemoteIpString;

            /// <summary>
            /// This is an exact string comparison, so the address text must match character for
            /// character.
            /// </summary>
            public bool lf(DomainAndIp x)
            {
                return x.Ip == RemoteIpString;
            }
        }

        private class ax
        {
            public uint RemoteIp;
            public ushort RemotePort;

            // 回包的目标是原客户端，即交换的本地一端
            public bool lg(TcpExchange x)
            {
                return x.LocalIp == RemoteIp && x.LocalPort == RemotePort;
            }
        }

        private class ay
        {
            public string InNodeServerIp;

            /// <summary>
            /// Only the address is compared, so an entrance server matches on any of its ports.
            /// </summary>
            public bool lh(InNodeServer x)
            {
                return x.Ip == InNodeServerIp;
            }
        }
        #endregion
    }
}
