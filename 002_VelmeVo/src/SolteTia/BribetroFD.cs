/*
 * Sets up and tears down a network client that redirects traffic either through a kernel driver or
 * through a layered service provider, chosen by the FDMode passed to Load. The constructor creates
 * every list with its lock object. Under a process-wide lock it then refuses a second instance or
 * a 32-bit process on 64-bit Windows, reads the OS version, records the executable's folder and
 * puts back any DNS settings left in the saved file. Load and Unload share LoadLock and the
 * IsLoaded flag. Unload calls Stop first, which clears the rules, traffic counters and packet
 * capture under StartLock; the finalizer also calls Unload.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Diagnostics;
using Microsoft.Win32;

#pragma warning disable 0168
using NaTools.Tools.DataType;

namespace SolteTia
{
    public partial class BribetroFD
    {
        /// <summary>
        /// IP为驱动模式（(int)Mode == 0），其余为LSP模式。
        /// </summary>
        public enum FDMode
        {
            /// <summary>
            /// Load and Unload compare (int)LoadMode with 0, so only IP selects the driver path;
            /// Lsp and Lst both take the LSP path.
            /// </summary>
            IP = 0,
            Lsp = 1,
            Lst = 2
        }

        private static DateTime DT1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private Random MyRnd;
        private string OsVersion;
        private bool NeedIOControlSocketForReceiveFrom;

        /// <summary>
        /// Handles to the driver device; Unload closes them only when LoadMode is IP.
        /// </summary>
        private SafeFileHandle HandleBribetroFD;
        private SafeFileHandle HandleBribetroFD_Blocking;
        private UdpClient UdpConnection;
        /// <summary>
        /// Separate lock objects guard sending on each UdpClient, so callers on different threads
        /// do not interleave sends on the same socket.
        /// </summary>
        private object UdpConnectionSendLock;
        private UdpClient UdpLocalDns;
        private object UdpLocalDnsSendLock;
        private Thread ThreadOneSecondTimer;
        private Thread ThreadGetPacket;
        private Thread ThreadUdpConnectionReceive;
        private Thread ThreadUdpLocalDnsReceive;
        private Thread ThreadTcpExchange;
        private Thread ThreadLspCheckForBlockRules;
        private Thread ThreadLspDnsExchangeLocal;
        private Thread ThreadLspDnsExchangeRemote;
        private List<FlowGroup> FlowGroupList;
        private List<BlockRulesDns> BlockRulesDnsList;
        private object BlockRulesDnsListLock;
        private List<DnsExchange> DnsExchangeList;
        private object DnsExchangeListLock;
        private List<BlockRulesDomain> BlockRulesDomainList;
        private object BlockRulesDomainListLock;
        private List<DomainAndIp> DomainAndIpList;
        private object DomainAndIpListLock;
        private List<TcpExchange> TcpExchangeList;
        private object TcpExchangeListLock;
        private int TcpExchangeTcperPort;
        private List<TrafficInfo> TrafficInfoList;
        private FileStream CapturePacketFS;
        private object CapturePacketFSLock;
        private bool NeedCapturePacketLocal;
        private List<uint> TestPingIpList;
        private List<InNodeServer> InNodeServerList;

        private string ExeFilePath;
        private string ExeFileName;
        private Byte XorCode;

        /// <summary>
        /// Static, so it applies to the whole process: once the constructor sets it, any later
        /// construction throws for as long as it stays set.
        /// </summary>
        private static bool IsInited;
        private static object InitLock = new object();

        private bool IsLoaded;
        private object LoadLock;
        private FDMode LoadMode;
        /// <summary>
        /// Cleared in Load before the driver or LSP is loaded, and set in Unload only after Stop
        /// has run.
        /// </summary>
        private bool Unloading;
        private int TransferType;

        private bool NeedCapturePacket;

        private bool IsStarted;
        private object StartLock;


        /// <summary>
        /// Used in LSP mode only; Unload releases it, closes it and sets it to null, so a second
        /// Unload skips this step.
        /// </summary>
        private Mutex BribetroLSPLoadMutex;
        private List<LspBlockRulesIp> LspBlockRulesIpList;
        private object LspBlockRulesIpListLock;
        private List<LspBlockRulesIp> LspBlockRulesIpBlackList;
        private object LspBlockRulesIpBlackListLock;

        private int PipeServerCount;
        private object PipeServerCountLock;
        /// <summary>
        /// Set to 50 in the constructor and paired with PipeServerCount under PipeServerCountLock.
        /// </summary>
        private int PipeServerMaxCount;

        private List<LspUdpIpPacketExchange> LspUdpIpPacketExchangeList;
        private object LspUdpIpPacketExchangeListLock;
        private int IpPacketIdentification;

        private Socket SocketLspDnsExchangeLocal;
        private Socket SocketLspDnsExchangeRemote;
        private string LspOriginalDnsServerIp;
        private List<LspDnsExchange> LspDnsExchangeList;
        private object LspDnsExchangeListLock;

        private Socket SocketTcpExchangeListener;

        private List<LspIpReassemble> LspIpReassembleList;
        private object LspIpReassembleListLock;

        private List<LogItem> LogList;
        private object LogListLock;

        private string[] RndEncryptTable;
        private string[] RndDecryptTable;

        /// <summary>
        /// Win32 imports: the service control manager calls work with driver services, and
        /// CreateFile with DeviceIoControl opens and addresses a device through a SafeFileHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateService", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, string lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl")]
        private static extern bool DeviceIoControl(SafeHandle hDevice, uint dwIoControlCode, byte[] InBuffer, uint nInBufferSize, byte[] OutBuffer, uint nOutBufferSize, ref uint pBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern void CloseHandle(SafeHandle handle);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BribetroFD()
        {
            MyRnd = new Random();
            OsVersion = "";

            UdpConnectionSendLock = new object();
            UdpLocalDnsSendLock = new object();

            FlowGroupList = new List<FlowGroup>();
            BlockRulesDnsList = new List<BlockRulesDns>();
            BlockRulesDnsListLock = new object();
            DnsExchangeList = new List<DnsExchange>();
            DnsExchangeListLock = new object();
            BlockRulesDomainList = new List<BlockRulesDomain>();
            BlockRulesDomainListLock = new object();
            DomainAndIpList = new List<DomainAndIp>();
            DomainAndIpListLock = new object();
            TcpExchangeList = new List<TcpExchange>();
            TcpExchangeListLock = new object();
            TrafficInfoList = new List<TrafficInfo>();
            CapturePacketFSLock = new object();
            TestPingIpList = new List<uint>();
            InNodeServerList = new List<InNodeServer>();

            ExeFilePath = "";
            ExeFileName = "";
            XorCode = 0x55;

            LoadLock = new object();
            TransferType = 1;

            StartLock = new object();
            LspBlockRulesIpList = new List<LspBlockRulesIp>();
            LspBlockRulesIpListLock = new object();
            LspBlockRulesIpBlackList = new List<LspBlockRulesIp>();
            LspBlockRulesIpBlackListLock = new object();

            PipeServerCountLock = new object();
            PipeServerMaxCount = 50;

            LspUdpIpPacketExchangeList = new List<LspUdpIpPacketExchange>();
            LspUdpIpPacketExchangeListLock = new object();
            IpPacketIdentification = 1000;
            LspOriginalDnsServerIp = "";
            LspDnsExchangeList = new List<LspDnsExchange>();
            LspDnsExchangeListLock = new object();
            LspIpReassembleList = new List<LspIpReassemble>();
            LspIpReassembleListLock = new object();

            LogList = new List<LogItem>();
            LogListLock = new object();

            // Fixed string tables that are filled here on every construction, before the
            // single-instance check runs.
            RndEncryptTable = new string[]{"zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"};
            RndDecryptTable = new string[]{"zero", "one", "two"};


            // The check of IsInited and the later assignment both happen inside InitLock, so two
            // threads cannot both pass the check.
            lock (InitLock)
            {
                if (IsInited)
                {
                    // A second instance in the same process fails here, before any other
                    // process-level work is done.
                    throw new System.Exception("");
                }

                // A 32-bit process on 64-bit Windows is rejected here; Load repeats the same check
                // and reports it as error 120.
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    throw new System.Exception("不支持在win64系统上运行x86编译的客户端，请下载64位客户端");
                }

                try
                {
                    // The version is taken from the file version of ntdll.dll in the system
                    // folder; if that read fails, Environment.OSVersion is used instead. Later
                    // netsh commands test whether it starts with "6.1.".
                    FileVersionInfo MyFVI;
                    MyFVI = FileVersionInfo.GetVersionInfo(Environment.SystemDirectory + @"\ntdll.dll");
                    OsVersion = MyFVI.FileVersion;
                }
                catch
                {
                    OsVersion = Environment.OSVersion.Version.ToString();
                }


                // The full path is split into two parts; for example, C:\App\x.exe gives
                // ExeFilePath "C:\App\" with a trailing backslash and ExeFileName "x.exe".
                ExeFileName = Process.GetCurrentProcess().MainModule.FileName;
                ExeFilePath = Path.GetDirectoryName(ExeFileName) + @"\";
                ExeFileName = Path.GetFileName(ExeFileName);

                // Runs before IsInited is set, so DNS servers recorded in BribetroSettedDns.dats
                // are put back before this instance does anything else.
                RestoreInterfaceDnsServerConfig();

                IsInited = true;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RestoreInterfaceDnsServerConfig()
        {
            // Every failure is swallowed. If an exception occurs before the delete, the file stays
            // in place and a later call tries the restore again.
            try
            {
                if (File.Exists(ExeFilePath + "BribetroSettedDns.dats"))
                {
                    InterfaceDnsServerConfig MyIDSC;
                    string IdscJson;
                    IdscJson = File.ReadAllText(ExeFilePath + "BribetroSettedDns.dats");
                    // The file holds encrypted text; it is decrypted with RndDecrypt and then
                    // deserialized from JSON into InterfaceDnsServerConfig.
                    IdscJson = RndDecrypt(IdscJson);

                    MyIDSC = JsonConvert.DeserializeObject<InterfaceDnsServerConfig>(IdscJson);


                    // Opens the TCP/IP settings of the recorded interface. If the key is missing,
                    // no restore is attempted, but the file is still deleted.
                    RegistryKey MyRegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + MyIDSC.InterfaceId);
                    if (MyRegKey != null)
                    {
                        string MyStrVal;
                        MyStrVal = GetRegistryKeyValueForStringOrStringArray(MyRegKey, "NameServer");
                        // Restores only while the current NameServer value still contains the
                        // server this code set. If someone has changed it since, the settings are
                        // left as they are.
                        if (!string.IsNullOrWhiteSpace(MyStrVal) && MyStrVal.IndexOf(MyIDSC.SettedNameServer) != -1)
                        {
                            // Double quotes are removed so the name cannot end the quoted argument
                            // passed to netsh.
                            string SafeInterfaceName = RemoveChars(MyIDSC.InterfaceName, "\"");
                            if (MyIDSC.IsDhcpNameServerEnabled)
                            {
                                // The interface had DHCP-assigned DNS, so it is switched back to
                                // DHCP instead of setting a list.
                                ExeCmd("netsh", "interface ip set dns \"" + SafeInterfaceName + "\" dhcp");
                            }
                            else
                            {
                                // An empty list restores nothing, because neither DHCP nor any
                                // static server is applied.
                                if (MyIDSC.NameServerList.Length > 0)
                                {
                                    // The first server replaces the list as a static entry. The
                                    // trailing " none" is added unless the version starts with
                                    // "6.1.".
                                    ExeCmd("netsh", "interface ip set dns \"" + SafeInterfaceName + "\" static " + RemoveChars(MyIDSC.NameServerList[0], "\" ") + (OsVersion.StartsWith("6.1.") ? "" : " none"));
                                    for (int i = 1; i < MyIDSC.NameServerList.Length; i++)
                                    {
                                        // The other servers are appended with 1-based positions;
                                        // for example, the third entry (i = 2) is added with index
                                        // 3.
                                        ExeCmd("netsh", "interface ip add dns \"" + SafeInterfaceName + "\" " + RemoveChars(MyIDSC.NameServerList[i], "\" ") + " " + (i + 1).ToString() + (OsVersion.StartsWith("6.1.") ? "" : " none"));
                                    }
                                }
                            }
                        }
                    }
                    // The file is deleted whether or not a restore took place, so a later call
                    // does not apply old settings again.
                    File.Delete(ExeFilePath + "BribetroSettedDns.dats");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes every occurrence of each character in Chars, one character at a time; for
        /// example, RemoveChars("1.2 .3\"", "\" ") gives "1.2.3". A null Value returns null.
        /// </summary>
        private static string RemoveChars(string Value, string Chars)
        {
            if (Value == null) return null;
            foreach (char MyChar in Chars)
            {
                Value = Value.Replace(MyChar.ToString(), "");
            }
            return Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(FDMode Mode)
        {
            // LoadLock serializes Load and Unload, so the IsLoaded check and the loading steps
            // cannot overlap with a teardown.
            lock (LoadLock)
            {
                AppendLog(0, "进入Load，加载模块 " + ((int)Mode == 0 ? "驱动模式" : "LSP模式"));

                // A second Load without an Unload in between is reported as error 100 through
                // AppendLogAndThrowException.
                if (IsLoaded)
                {
                    AppendLogAndThrowException(100, "模块已经加载，无需重复加载");
                }

                LoadMode = Mode;
                if (ChangeSystemSettings)
                {
                    NaTools.Tools.sysFuns.DisableTcpip6_OnAllNetworkAdapter();
                }
                try
                {
                    // Process-wide settings are applied on a best-effort basis; a failure of
                    // either one does not stop loading.
                    ServicePointManager.Expect100Continue = false;
                }
                catch
                {
                }
                try
                {
                    // Raises the thread-pool minimums to 50 worker and 100 I/O threads, so bursts
                    // of queued work start without waiting for the pool's gradual thread creation.
                    ThreadPool.SetMinThreads(50, 100);
                }
                catch
                {
                }
                try
                {
                    UdpClient MyUdp = new UdpClient();
                    MyUdp.Send(new byte[1] { 0 }, 1, ProbeIp, ProbePort);
                    MyUdp.Close();
                }
                catch
                {
                    ExeCmd("route", "add 8.8.8.8 0");
                    AppendLogAndThrowException(110, "进程Send首包失败，可能是系统路由表不正确，系统路由表可能遭到破坏，请联系客服");
                }
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    AppendLogAndThrowException(120, "不支持在64位操作系统上运行32位客户端，请安装或使用64位客户端");
                }
                Unloading = false;

                // The mode only chooses between the two loaders; the rest of Load is the same for
                // every mode.
                if ((int)LoadMode == 0)
                {
                    LoadDriver();
                }
                else
                {
                    LoadLsp();
                }

                // Set only after the loader returns. If LoadDriver or LoadLsp throws, IsLoaded
                // stays false and a later Unload returns at once.
                IsLoaded = true;
                AppendLog(0, "加载完毕，退出Load");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unload()
        {
            lock (LoadLock)
            {
                // Returns without doing anything when nothing is loaded, which also makes repeated
                // calls and the finalizer's call harmless.
                if (IsLoaded == false)
                {
                    return;
                }
                IsLoaded = false;

                // Stop runs first so that the rules are cleared and the capture file is closed
                // before the sockets and handles go away.
                Stop();
                Unloading = true;

                // Each close has its own try block, so a failure or a null socket does not skip
                // the steps that follow.
                try
                {
                    if (UdpConnection != null)
                    {
                        UdpConnection.Close();
                    }
                }
                catch
                {
                }

                if ((int)LoadMode == 0)
                {
                    try
                    {
                        if (UdpLocalDns != null)
                        {
                            UdpLocalDns.Close();
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        // In driver mode the listener is used without a null check; if it was
                        // never created, the exception is caught here.
                        SocketTcpExchangeListener.Shutdown(SocketShutdown.Both);
                        SocketTcpExchangeListener.Close();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        if (SocketLspDnsExchangeLocal != null)
                        {
                            SocketLspDnsExchangeLocal.Close();
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (SocketLspDnsExchangeRemote != null)
                        {
                            SocketLspDnsExchangeRemote.Close();
                        }
                    }
                    catch
                    {
                    }
                }

                Thread.Sleep(300);
                if ((int)LoadMode == 0)
                {
                    try
                    {
                        CloseHandle(HandleBribetroFD);
                    }
                    catch
                    {
                    }
                    try
                    {
                        CloseHandle(HandleBribetroFD_Blocking);
                    }
                    catch
                    {
                    }
                    // After the driver handles are closed, BranchCache is flushed through netsh.
                    ExeCmd("netsh", "branchcache flushcache");
                }
                else
                {
                    // LSP mode puts back the DNS servers recorded in the saved file, using the
                    // same routine the constructor runs.
                    RestoreInterfaceDnsServerConfig();
                    if (BribetroLSPLoadMutex != null)
                    {
                        BribetroLSPLoadMutex.ReleaseMutex();
                        BribetroLSPLoadMutex.Close();
                        BribetroLSPLoadMutex = null;
                    }
                }
                Thread.Sleep(300);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~BribetroFD() //析构函数
        {
            // Runs on the finalizer thread and does nothing if the instance is not loaded.
            Unload();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            // StartLock is held for the whole reset, so rule changes, counter resets and the
            // capture-file close happen together.
            lock (StartLock)
            {
                IsStarted = false;

                if ((int)LoadMode == 0)
                {
                    // Passing null for all three arguments hands an empty rule set to the driver
                    // or the LSP, depending on LoadMode.
                    SetDriverRules(null, null, null);
                }
                else
                {
                    SetLspRules(null, null, null);
                }
                Thread.Sleep(300);

                // The traffic totals and the per-flow and server lists restart from empty, so a
                // later run does not add to old figures.
                TrafficAmountSend = 0;
                TrafficAmountReceive = 0;
                TrafficInfoList.Clear();
                InNodeServerList.Clear();

                FlowGroupList.Clear();

                // The capture file is closed under its own lock and set to null, so code holding
                // CapturePacketFSLock sees either the open stream or null.
                lock (CapturePacketFSLock)
                {
                    try
                    {
                        if (CapturePacketFS != null)
                        {
                            CapturePacketFS.Close();
                        }
                    }
                    catch
                    {
                    }
                    CapturePacketFS = null;
                }
            }
        }

        /// <summary>
        /// Readable from outside but set only inside the class; Stop resets it to 0.
        /// </summary>
        public double TrafficAmountSend
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }
        public double TrafficAmountReceive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }
    }

}
