/*
 * Static system and network helpers. They cover a cached MAC and public IP lookup, OS version
 * text, hidden process execution, an IPv6 registry setting and probing of servers and UDP ports.
 * They also decode DNS-format names, format ids and IPv4 values, download files with a checksum
 * check and test for administrator rights. MyWebClient applies a request timeout to the web probes
 * that use it. GetSystemMac and GetWanIp keep their results in static fields, so repeated calls
 * skip the adapter scan or the web request.
 */
using NaLog;
using Newtonsoft.Json.Linq;
using NaTools.Tools.DataType;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace NaTools.Tools
{
    /// <summary>
    /// These signatures match the handlers of WebClient's DownloadProgressChanged and
    /// DownloadFileCompleted events.
    /// </summary>
    public delegate void DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e);
    public delegate void DownloadFileFinish(object sender, AsyncCompletedEventArgs e);

    /// <summary>
    /// 扩展WebClient,增加连接超时
    /// </summary>
    public class MyWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            // WebRequest.Timeout is in milliseconds, so each request made by this client fails
            // after about 3.9 seconds instead of the default.
            w.Timeout = 3900;
            return w;
        }
    }

    public class sysFuns
    {
        /// <summary>
        /// Holds the cached MAC text. An empty value means not yet found, so the scan runs again on
        /// the next call.
        /// </summary>
        private static string m_mac = "";
        /// <summary>
        /// Holds the cached public IP. It is reused only when it has at least 7 characters.
        /// </summary>
        private static string m_ip = "";

        // 获取无限网络MAC地址
        public static string GetSystemMac()
        {
            try
            {
                if (m_mac.Length != 0)
                {
                    return m_mac;
                }

                string strResult = "";
                NetworkInterface[] nets;
                // Picks the first adapter, in enumeration order, that supports IPv4, is Ethernet
                // or Wi-Fi, and is up.
                nets = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface item in nets)//一个循环，为了选择需要的MAC地址  
                {
                    if (item.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        if (item.NetworkInterfaceType == NetworkInterfaceType.Ethernet || item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            if (item.OperationalStatus == OperationalStatus.Up)
                            {
                                // Formats the first 6 address bytes as hyphen-separated hex, for
                                // example 00-1A-2B-3C-4D-5E.
                                strResult = BitConverter.ToString(item.GetPhysicalAddress().GetAddressBytes(), 0, 6);
                                nets = null;
                                break;
                            }
                        }
                    }
                }

                // When no adapter matched, "" is stored and returned, so a later call scans again.
                m_mac = strResult;
                NaLog.mLog.Info(string.Format("获取MAC地址成功 {0}", strResult));
                return strResult;
            }
            catch { ;}

            // Returns null only when an exception occurred, which is different from "" for no
            // match.
            return null;
        }

        // Windows 版本
        public static string GetSysVersion()
        {
            try
            {
                string version = "windows ";
                // Checks run in the order XP, 7, 8, 10. Any other system gives "unknow", for
                // example "windows unknow x64".
                if (MyOsVersion.IsXP())
                {
                    version += "XP";
                }
                else if (MyOsVersion.IsWindows7())
                {
                    version += "7";
                }
                else if (MyOsVersion.IsWindows8())
                {
                    version += "8";
                }
                else if (MyOsVersion.IsWindows10())
                {
                    version += "10";
                }
                else
                {
                    version += "unknow";
                }

                if (MyOsVersion.IsX64())
                {
                    version += " x64";
                }
                else
                {
                    version += " x32";
                }

                return version;
            }
            catch { }

            return null;
        }

        // 获取公网IP 20150508
        public static string GetWanIp(string url = null)
        {
            if (m_ip.Length >= (13 - 6))
            {
                return m_ip;
            }

            if (url == null)
            {
                url = "http://myip.ipip.net/";
            }

            MyWebClient w = new MyWebClient();
            w.Encoding = Encoding.UTF8;
            // Proxy is null and caching is turned off, so the reply comes straight from the server
            // and is not a stale copy.
            w.Proxy = null;
            w.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

            string result = "";
            string ipstr = "";
            try
            {
                result = w.DownloadString(url);
            }
            catch
            {
                // A failed request returns the loopback text without caching it, so the next call
                // tries again.
                return "127.0.0.1";
            }

            int ip;
            if ((ip = result.IndexOf("IP：", StringComparison.OrdinalIgnoreCase)) != -1)
            {
                int end = result.IndexOf(" ", ip, StringComparison.OrdinalIgnoreCase);
                if (end != -1)
                {
                    // IPAddress.Parse throws on text that is not an address, and nothing in this
                    // method catches that.
                    System.Net.IPAddress ipInfo = System.Net.IPAddress.Parse(result.Substring(ip + 3, end - ip - 3));
                    ipstr = ipInfo.ToString();
                }
            }

            // If the marker or the space was missing, "" is cached, and the length check above
            // makes the next call fetch again.
            m_ip = ipstr;
            NaLog.mLog.Info(string.Format("请求本机Ip地址成功 {0}", m_ip));
            return ipstr;
        }

        // 执行命令 20130415
        public static void ExeCmd(string Cmd, string Args)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = Cmd;
            p.StartInfo.Arguments = Args;
            // Output can be redirected only when UseShellExecute is false. With it false,
            // CreateNoWindow also hides the console.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;//不显示cmd窗口
            p.StartInfo.CreateNoWindow = true;//不显示cmd窗口
            p.Start();

            // Standard output is read to the end before standard error. Non-blank text from each
            // is logged at Info level.
            string output = p.StandardOutput.ReadToEnd();
            if (!String.IsNullOrWhiteSpace(output))
            {
                NaLog.mLog.Info(string.Format("Cmd: {0} {1}, {2}", Cmd, Args, output));
            }
            output = p.StandardError.ReadToEnd();
            if (!String.IsNullOrWhiteSpace(output))
            {
                NaLog.mLog.Info(string.Format("Cmd: {0} {1}, {2}", Cmd, Args, output));
            }

            // Waits for the process to exit after both streams have been drained.
            p.WaitForExit();
        }

        //  禁用IPv6服务 20130905
        public static void DisableTcpip6_OnAllNetworkAdapter()
        {
            try
            {
                // Writing under HKEY_LOCAL_MACHINE normally needs an elevated process. Any
                // failure, including a denied write, is swallowed without a signal to the caller.
                Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", true);

                if (null == rKey)
                {
                    rKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters");
                }

                if (rKey != null)
                {
                    // Sets DisabledComponents as a DWORD with the value 255, creating the
                    // Parameters key first if it is missing.
                    rKey.SetValue("DisabledComponents", 255, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch {}
        }

        // 依次检测在线服务器 20150506
        public static string SelectBestWebBaseUrlWorker(string[] WebUrlList)
        {
            // One client is reused for every candidate, so each host gets the same timeout of
            // about 3.9 seconds.
            MyWebClient w = new MyWebClient();
            w.Encoding = Encoding.UTF8;
            w.Proxy = null;
            w.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

            string result = "";

            // Tries the hosts in list order and returns the first whose file list mentions
            // "bribetro.exe". Later hosts are never contacted.
            for (int i = 0; i < WebUrlList.Length; ++i)
            {
                try
                {
                    result = w.DownloadString("http://" + WebUrlList[i] + "/updateV5/FileMd5.inf");
                    NaLog.mLog.Info(string.Format("url={0}, ResultString = {1}", ("http://" + WebUrlList[i] + "/updateV5/FileMd5.inf"), result));
                }
                catch
                {
                    result = "";
                }
                // A failed download has set result to "", so it cannot match and the loop goes on
                // to the next host.
                if (result.IndexOf("bribetro.exe", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    NaLog.mLog.Info(string.Format("Select Server is : {0}", "http://" + WebUrlList[i]));
                    return "http://" + WebUrlList[i];
                }
            }

            // Returns "" when no host answered with the expected content, including when the list
            // is empty.
            return "";
        }

        // UDP探测
        public static int SelectEntrancePort(string EntranceIp, JArray JArrayEntrancePorts)
        {
            try
            {
                // 初始化
                UdpClient receiveUdp = new UdpClient();
                // ExclusiveAddressUse is set before any send, because a send binds the socket to a
                // local port.
                receiveUdp.ExclusiveAddressUse = true;
                receiveUdp.Client.SendBufferSize = 1024 * 1024;
                receiveUdp.Client.ReceiveBufferSize = 1024 * 1024;

                IPEndPoint Point = null;

                // 获取端口信息
                JObject JObjectResult = new JObject();
                // The probe packet carries a JSON body with token "0" and packet type 100.
                JObjectResult["token"] = "0";
                SendPacket packet = new SendPacket(JObjectResult);

                packet.Type = 100;
                int n;
                int Port;

                // Consumes the caller's JArray: each tried port is removed, so after a failed run
                // the array is empty.
                while (JArrayEntrancePorts.Count > 0)
                {
                    // Picks ports in random order instead of list order.
                    n = MyString.MyRnd.Next(JArrayEntrancePorts.Count);
                    Port = JArrayEntrancePorts[n].Value<int>();
                    JArrayEntrancePorts.RemoveAt(n);

                    // Port 53 is removed from the list and never probed.
                    if (Port == 53)
                        continue;

                    // The same packet is sent twice, so one lost datagram does not fail the probe.
                    receiveUdp.Send(packet.GetBytes(), packet.BytesLength, EntranceIp, Port);
                    receiveUdp.Send(packet.GetBytes(), packet.BytesLength, EntranceIp, Port);

                    Byte[] data;
                    DateTime date1 = DateTime.Now;
                    double ms = 0;
                    // Waits up to 1 second for each port, polling every 20 ms while no data is
                    // queued.
                    while ((ms = DateTime.Now.Subtract(date1).TotalSeconds) < 1)
                    {
                        if (receiveUdp.Available > 0)
                        {
                            data = receiveUdp.Receive(ref Point);
                            if (data.Length > 8)
                            {
                                // Accepts only a reply longer than 8 bytes whose first Int32
                                // equals its own length and whose second Int32 is 101.
                                if (BitConverter.ToInt32(data, 0) == data.Length && BitConverter.ToInt32(data, 4) == 101)
                                {
                                    return Port;
                                }
                            }
                        }
                        else
                        {
                            Thread.Sleep(20);
                        }
                    }

                    NaLog.mLog.Info(String.Format("入口探测失败 IP={0} \t Port={1} \t UsedTime={2} Ms", EntranceIp, Port, ms * 1000));
                }
            }
            catch (Exception e)
            {
                NaLog.mLog.Error(String.Format("SelectEntrancePort error {0}", e.ToString()));
            }

            // Returns 0 when no port replied or an exception occurred.
            return 0;
        }

        // 读取域名 20150621
        public static int ReadDomainString(Byte[] Buffer, int Index, StringBuilder sb)
        {
            // Starts the loop-guard bound at the name's own offset, so the first compression
            // pointer must point backward.
            return ReadDomainString(Buffer, Index, sb, Index);
        }

        // 压缩指针只能指向当前名称起点之前的位置
        private static int ReadDomainString(Byte[] Buffer, int Index, StringBuilder sb, int Start)
        {
            // Decodes a DNS-format name into sb and returns how many bytes the name takes up at
            // its original position, or 0 when it is malformed. For bytes 3 w w w 0 at Index 0, sb
            // gets "www" and the result is 5.
            int len = 0;
            int i = 0;
            while (Index >= 0 && Index < Buffer.Length)
            {
                i = Buffer[Index];
                // The zero length byte ends the name. It counts as one byte, and the trailing "."
                // that the last label added is removed.
                if (i == 0)
                {
                    ++len;
                    sb.Length -= 1;
                    break;
                }
                else if ((i & 192) == 0)
                {
                    // Rejects a label whose declared length runs past the end of the buffer.
                    if (Index + 1 + i > Buffer.Length)
                    {
                        len = 0;
                        break;
                    }
                    // Counts the length byte plus the label bytes, then adds a dot after each
                    // label.
                    ++Index;
                    ++len;
                    sb.Append(Encoding.ASCII.GetString(Buffer, Index, i));
                    Index += i;
                    len += i;
                    sb.Append(".");
                }
                else if ((i & 192) == 192)
                {
                    // A byte with its top two bits set starts a 2-byte compression pointer, so a
                    // second byte must exist.
                    if (Index + 1 >= Buffer.Length)
                    {
                        len = 0;
                        break;
                    }
                    // The offset is the low 6 bits of the first byte and all 8 bits of the second.
                    // For C0 0C the offset is 12.
                    int Target = ((i & 63) << 8) + Buffer[Index + 1];
                    // Each pointer must point strictly before the previous start. Offsets
                    // therefore keep decreasing, and a cycle of pointers cannot loop forever.
                    if (Target >= Start)
                    {
                        len = 0;
                        break;
                    }
                    // A pointer always ends the name in place, so only its 2 bytes are added to
                    // the length. The recursive call's length is ignored because those bytes lie
                    // elsewhere in the buffer.
                    len += 2;
                    Index = Target;
                    sysFuns.ReadDomainString(Buffer, Index, sb, Index);
                    break;
                }
                else
                {
                    // A length byte whose top two bits are 01 or 10 is neither a label nor a
                    // pointer, so it is rejected.
                    len = 0;
                    break;
                }
            }

            return len;
        }

        public static Byte[] OutNodeServerIdToBytes(String OutNodeServerId)
        {
            // Ids that are empty, not of the form "a-b" or not numeric all encode as 0.
            UInt32 nValue = 0;

            if (!string.IsNullOrWhiteSpace(OutNodeServerId))
            {
                String[] strs = OutNodeServerId.Split(new Char[] { '-' });
                if (strs.Length == 2)
                {
                    Int32 n1 = 0;
                    Int32 n2 = 0;
                    if (Int32.TryParse(strs[0], out n1) && Int32.TryParse(strs[1], out n2))
                    {
                        // Puts the first number in the high 16 bits, so "3-5" becomes (3 << 16) +
                        // 5 = 196613.
                        nValue = (UInt32)((n1 << 16) + n2);
                    }
                }
            }

            // BitConverter uses the machine's byte order. On little-endian hardware 196613 becomes
            // the bytes 05 00 03 00.
            return BitConverter.GetBytes(nValue);
        }

        // IP格式化适配
        public static String hostToNet(UInt32 value)
        {
            return String.Format("{0}.{1}.{2}.{3}", (value & 0xFF000000) >> 24, (value & 0xFF0000) >> 16, (value & 0xFF00) >> 8, (value & 0xFF));
        }

        public static bool DownloadFile(string url, string filename, string sha1)
        {
            try
            {
                NaLog.mLog.Info(string.Format("url = {0}, filename={1}, sha1={2}", url, filename, sha1));
                System.Net.WebClient cli = new System.Net.WebClient();
                // Downloads into filename.temp so that a failed or rejected download never
                // replaces the existing file.
                string Temp = filename + ".temp";

                try { System.IO.File.Delete(Temp); }
                catch { }

                cli.DownloadFile(url, Temp);
                // The checksum is taken from the downloaded temp file. It is compared
                // case-insensitively and skipped when sha1 is null or empty.
                string sha1New = MySha1.MySha1File(Temp);
                // 校验sha1
                if (sha1 != null && sha1.Length > 0 && (string.Compare(sha1, sha1New, true) != 0))
                {
                    try { System.IO.File.Delete(Temp); }
                    catch { }
                    return false;
                }

                // The old file is deleted first because File.Copy without overwrite fails when the
                // target exists.
                try { System.IO.File.Delete(filename); }
                catch { }

                // The temp file is removed only after the copy succeeds. A failed copy returns
                // false and may leave the temp file behind.
                try { System.IO.File.Copy(Temp, filename); System.IO.File.Delete(Temp); }
                catch { return false; }

                NaLog.mLog.Info(string.Format("{0} 下载成功 !!!", filename));
                return true;
            }
            catch (System.Exception err)
            {
                NaLog.mLog.Error(string.Format("Exception:{0}", err.ToString()));
                return false;
            }
        }

        // C#权限校验 20130731
        public static bool IsAdministrator()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);
            // Tests membership in the built-in Administrators role for the current Windows
            // identity.
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
