/*
 * Prepares the client's global state at startup and writes the results into the static fields of
 * mDefine. InitEnvironment runs four steps in order. First it records the executable name, client
 * version and a MAC address. On a first run it disables IPv6 through a native export and removes
 * the first-run marker. It then tests the network, resetting Winsock if the test throws, and
 * finally picks the first web server that answers with the expected file list and looks up the
 * public IP. Most steps catch their own errors and only log them, so startup goes on with default
 * values.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using NaTools.Tools;
using SDK_L3;
using SDK_L3.Log;
using System.Runtime.InteropServices;

namespace SDK_L3.Services.FirstUsed
{
    class FirstUsedService
    {
        /// <summary>
        /// Native export from TestSet_32.dll; DisableIPV6 passes its int result back unchanged.
        /// </summary>
        [DllImport("TestSet_32.dll", EntryPoint = "Disable_IPV6")]
        static extern int Disable_IPV6();

        public static int DisableIPV6()
        {
            return Disable_IPV6();
        }

        /// <summary>
        /// Version and MAC come first because later requests such as netStart and netEnd send
        /// mDefine.ClientMac. The outer catch only logs, so an exception from one step skips every
        /// step after it and the caller is not told.
        /// </summary>
        public static void InitEnvironment(string sVersion)
        {
            try
            {
                SDK_Log.AppendApplicationLog(0, "初始化全局信息");


                //版本获取
                GetClientVersionAndClientMac(sVersion);

                SDK_Log.AppendApplicationLog(0, "成功获取版本和网卡信息");

                //第一次使用流程
                FirstRunClient();

                SDK_Log.AppendApplicationLog(0, "判断是否是第一次运行并停止IPV6");

                //网络检查
                CheckNetWork();

                SDK_Log.AppendApplicationLog(0, "网络检查成功 ...");

                //服务器地址
                ThreadSelectBestWebBaseUrlWorker();

                SDK_Log.AppendApplicationLog(0, "选择最优服务器成功 ...");
            }
            catch
            {
                SDK_Log.AppendApplicationLog(0, "初始化全局配置信息异常");
            }
        }

        public static void FirstRunClient()
        {
            try
            {
                // The marker is looked up in the current working directory, not the executable's
                // folder; if it is absent nothing is done.
                string FirstRunFlag = System.IO.Path.Combine(Environment.CurrentDirectory, "client_first_run.ini");

                if (!File.Exists(FirstRunFlag))
                {
                    return;
                }


                SDK_Log.AppendApplicationLog(0, "禁用 Ipv6 ...");

                DisableIPV6();

                try
                {
                    // Deleting the marker makes later starts skip this step; if deletion fails,
                    // the error is ignored and IPv6 is disabled again on the next start.
                    File.Delete(FirstRunFlag);
                }
                catch { }
            }
            catch (Exception ex)
            {
                SDK_Log.AppendApplicationLog(0, string.Format("Exception:{0}", ex.ToString()));
            }
        }

        public static void CheckNetWork()
        {
            try
            {
                // An exception from the WAN IP lookup or from sending the one-byte datagram counts
                // as a network failure; no reply to the datagram is read.
                sysFuns.GetWanIp();

                UdpClient u = new UdpClient();
                u.Send(new byte[1], 1, "8.8.8.8", 8156);
                u.Close();
            }
            catch (Exception ex)
            {
                SDK_Log.AppendApplicationLog(0, string.Format("网络错误,{0}", ex.ToString()));

                //重置socket文件
                sysFuns.ExeCmd("netsh.exe", "winsock reset");
            }
        }

        public static void DisableTcpip6()
        {
            try
            {
                sysFuns.DisableTcpip6_OnAllNetworkAdapter();
            }
            catch { }
        }

        public static void GetClientVersionAndClientMac(string sVersion)
        {
            try
            {
                // MainModule.FileName is the full path; the next line keeps only the text after
                // the last backslash, e.g. C:\Game\client.exe becomes client.exe.
                mDefine.ApplicationFileNameWithoutPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                mDefine.ApplicationFileNameWithoutPath = mDefine.ApplicationFileNameWithoutPath.Substring(mDefine.ApplicationFileNameWithoutPath.LastIndexOf('\\') + 1);

                if (sVersion == "9.9.9.9")
                {
                    mDefine.ClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                else
                {
                    mDefine.ClientVersion = sVersion;
                }

                SDK_Log.AppendApplicationLog(0, "ClientVersion" + mDefine.ClientVersion);
                SDK_Log.AppendApplicationLog(0, "ApplicationFileNameWithoutPath" + mDefine.ApplicationFileNameWithoutPath);

                NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface ni in nis)
                {
                    // Takes the first adapter that supports IPv4, is Ethernet or Wi-Fi and is up,
                    // formatted as six hyphen-separated hex bytes such as 00-1A-2B-3C-4D-5E. If
                    // none matches, ClientMac keeps its earlier value; any exception is swallowed
                    // by the empty catch.
                    if (ni.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            if (ni.OperationalStatus == OperationalStatus.Up)
                            {
                                mDefine.ClientMac = BitConverter.ToString(ni.GetPhysicalAddress().GetAddressBytes(), 0, 6);
                                nis = null;
                                SDK_Log.AppendApplicationLog(0, "ClientMac" + mDefine.ClientMac);
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the calling thread, so InitEnvironment waits for every probe. The client has no
        /// proxy and caching is turned off, so each probe goes straight to the server; WebUrlList
        /// must be set before this runs.
        /// </summary>
        public static void ThreadSelectBestWebBaseUrlWorker()
        {
            MyWebClient WC = new MyWebClient();
            WC.Encoding = Encoding.UTF8;
            WC.Proxy = null;

            System.Net.Cache.RequestCachePolicy noCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            WC.CachePolicy = noCachePolicy;

            string result = "";
            int i = 0;
            for (i = 0; i < mDefine.WebUrlList.Length; i++)
            {
                try
                {
                    // Web_Server_L3 chooses which path is probed; a server counts as good only if
                    // its FileMd5.inf text contains games.json, checked case-insensitively.
                    if (mDefine.Web_Server_L3)
                    {
                        result = WC.DownloadString("http://" + mDefine.WebUrlList[i] + "/updateV5/FileMd5.inf");
                    }
                    else
                    {
                        result = WC.DownloadString("http://" + mDefine.WebUrlList[i] + "/hezi/FileMd5.inf");
                    }
                }
                catch
                {
                    // A failed download is treated as an empty reply, so the loop moves on to the
                    // next server.
                    result = "";
                }
                if (result.IndexOf("games.json", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    mDefine.WebBaseUrl = "http://" + mDefine.WebUrlList[i];
                    SDK_Log.AppendApplicationLog(0, mDefine.WebBaseUrl);
                    break;
                }
            }
            // i reaches the list length only when no server passed; e.g. with two servers that
            // both fail, i is 2 and the first entry is used anyway.
            if (i >= mDefine.WebUrlList.Length)
            {
                SDK_Log.AppendApplicationLog(0, "No Good Server");
                SDK_Log.AppendApplicationLog(0, mDefine.WebBaseUrl);
                mDefine.WebBaseUrl = "http://" + mDefine.WebUrlList[0];
            }
            // Set only after WebBaseUrl holds its final value for this run.
            mDefine.SelectBestWebBaseUrlDone = true;

            #region 公网IP
            try
            {
                result = WC.DownloadString(mDefine.WanIpUrl);
                int focus = result.IndexOf("IP：", StringComparison.OrdinalIgnoreCase);
                if (focus != -1)
                {
                    int focusend = result.IndexOf(" ", focus, StringComparison.OrdinalIgnoreCase);
                    if (focusend != -1)
                    {
                        IPAddress Address = IPAddress.Parse(result.Substring(focus + 3, focusend - focus - 3));
                        mDefine.ClientIp = Address.ToString();
                    }
                }
            }
            catch { }
            #endregion
        }
    }
}
