/*
 * Holds process-wide user state in static properties and supplies a MAC string that is worked out
 * once per process and saved to data\binaryData between runs. The Mac getter runs GetClientMac on
 * its first read, caches the result in Current_Mac and sets b_GetMac, so later reads skip all file
 * and network work. GetClientMac compares the saved text with active, non-virtual Ethernet or
 * Wi-Fi interfaces that support IPv4, then keeps, rewrites or creates the saved value.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using LanveRix.Utils;
using System.IO;
namespace LanveRix.Models
{
    class UserInfo
    {
        public static string ErrorInfo { get; set; }
        public static string UrlInfo { get; set; }
        public static string LoginInfo { get; set; }
        public static string CurrentNetInfo { get; set; }
        public static string TimeStamp { get; set; }
        public static string Ip { get; set; }
        public static bool b_GetMac = false;
        public static string Current_Mac = null;
        public static string Mac {
            get
            {
                // Because b_GetMac is public, resetting it to false makes the next read repeat
                // detection and possibly rewrite the file.
                if (!b_GetMac)
                {
                    Current_Mac = GetClientMac();
                    b_GetMac = true;
                    return Current_Mac;
                }
                else
                {
                    return Current_Mac;
                }
            }
            
          }
        //持久化mac
        private static string GetClientMac()
        {
            bool isExit = false;
            string cln_mac = string.Empty;
            bool isDiff = false;
            string isDiffMsg = "";
            if (System.IO.File.Exists("data\\binaryData"))
            {
                cln_mac = System.IO.File.ReadAllText("data\\binaryData");
                LanveRix.Utils.Logger.Log(cln_mac);
                // Saved text of one character or less counts as absent: isExit stays false, and
                // the file gets overwritten later.
                if (cln_mac.Length > 1)
                {
                    LanveRix.Utils.Logger.Log("检测到已生成MAC!");
                    isExit = true;
                }
  
            }
            else
            {
                LanveRix.Utils.Logger.Log("没有检测到历史MAC!");
                cln_mac = string.Empty;
            }
            NetworkInterface[] nis = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();   //获取本地所有网络接口信息  
            foreach (NetworkInterface ni in nis)
            { 
                if (ni.Supports(NetworkInterfaceComponent.IPv4))  
                {
                    if (!ni.Description.Contains("Virtual"))
                    {
                        
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            if (ni.OperationalStatus == OperationalStatus.Up)
                            {
                                // Takes the first six address bytes as hyphenated hex, e.g.
                                // 00-1A-2B-3C-4D-5E, the same form that is compared with and
                                // written to the file.
                                string mac = BitConverter.ToString(ni.GetPhysicalAddress().GetAddressBytes(), 0, 6); 
                                nis = null;
                                LanveRix.Utils.Logger.Log(mac);
                                if (isExit)
                                {
                                    // An exact match with the saved text returns at once without
                                    // touching the file.
                                    if (mac.CompareTo(cln_mac) == 0)
                                    {
                                        LanveRix.Utils.Logger.Log("当前MAC和之前的一致！");
                                        return mac;
                                    }
                                    else
                                    {
                                        LanveRix.Utils.Logger.Log("当前MAC和之前的不一致！");
                                        isDiff = true;
                                        isDiffMsg = mac;
                                        LanveRix.Utils.Logger.Log(isDiffMsg);
                                        // A mismatch keeps the scan going so a later interface can
                                        // still match, and isDiffMsg ends up holding the last
                                        // mismatching MAC.
                                        continue;
                                    }
                                }
                                else
                                {
                                    
                                    // With no valid saved value, the first qualifying interface's
                                    // MAC is saved and returned.
                                    System.IO.File.WriteAllText("data\\binaryData", mac);
                                    LanveRix.Utils.Logger.Log("没有历史MAC，正在生成新纪录:");
                                    return mac;
                                }
                                

                                
                            }  
                        } 
                    }
                    
                         
                } 
            } 
            // Reached only when nothing matched: a mismatch rewrites the file, a saved value with
            // no qualifying interface is reused, and otherwise a value is generated.
            if (isDiff)
            {
                
                LanveRix.Utils.Logger.Log("判断为同一电脑，重写mac");
                System.IO.File.WriteAllText("data\\binaryData", isDiffMsg);
                return isDiffMsg;
            }else if (isExit)
            {
                LanveRix.Utils.Logger.Log("未能读取mac地址，使用历史本地保存MAC");
                return cln_mac;
            }
            else
            {
                string t = System.DateTime.Now.ToFileTime().ToString();
                // Keeps the first 10 digits of the current file time.
                t=t.Substring(0,10);
                string z= "ABABABAB";
                string y = "-";
                // The prefix and hyphen inserts turn digits 1329876543 into
                // AB-AB-AB-AB-13-29876543.
                string x = t.Insert(0,z);
                string w = x.Insert(2,y);
                string v = w.Insert(5, y);
                string u = v.Insert(8,y);
                string s = u.Insert(11,y);
                string r = s.Insert(14,y);
                // On the next run this is loaded as a saved value, but at 23 characters it can
                // never equal a 17-character MAC string, so the first active qualifying interface
                // replaces it.
                System.IO.File.WriteAllText("data\\binaryData", r);
                return r;
            }  
            
        }


public static string UserName { get; set; }
        public static int CurrentGameId { get; set; }
        public static uint UserId { get; set; }
        public static string Version { get; set; }
        public static Language Language { get; set; }
    }
}
