/*
 * Installs a replacement set of three game data files under a game directory and restores the
 * originals later. Set_JianLing asks a remote service for a version and download address for the
 * user. If GameDir\<version>\bnscn.zip is not already there, it downloads and extracts that
 * archive. It then builds source and target paths and calls SettingInfo(1), which backs up each
 * existing target with a ".abc" suffix and copies the new file over it. BK_JianLing rebuilds the
 * targets and calls SettingInfo(0) to put the backups back, and all state lives in public static
 * fields shared by every caller.
 */
using System;
using System.IO;
using System.Text;
using System.Net;


using Hanhua.Common;
using Newtonsoft.Json.Linq;


using System.Diagnostics;

namespace NCSoft_kr
{
    public class CHanhua_NCSOFT
    {
        /// <summary>
        /// nResult is never set to anything but 0, so the return value is 0 on success and failure
        /// alike. Outcomes show up only in the debugger log.
        /// </summary>
        public int Set_JianLing(string GameDir,string UserName)
        {
            int nResult = 0;
            // This call fills Server_Version and Url_Update, which every path below depends on, so
            // it has to come first.
            if (GetServerVersionNew(UserName) != 1)
            {
                Debugger.Log(0, null, "--Get Version Error-");
                nResult = 0;
                return (nResult);
            }
            // An existing archive at this path counts as already installed, so the download and
            // extraction are skipped and the previously extracted files are reused.
            string MyTempFile = GameDir + "\\" + Server_Version + "\\bnscn.zip";//下载是用的文件夹//顶盘文件路徑
            Debugger.Log(0, null, MyTempFile);
            Updatedir = GameDir + "\\" + Server_Version;
            if (File.Exists(MyTempFile) == false)
            {
                Debugger.Log(0, null, "-------1：0:0------");
                Debugger.Log(0, null, Updatedir);

                if (!Directory.Exists(Updatedir))
                {
                    Directory.CreateDirectory(Updatedir);
                    Debugger.Log(0, null, "-------1：0:1------");
                }
                else
                {
                    Debugger.Log(0, null, "-------1：0:2------");
                }
                Debugger.Log(0, null, "-------1：0------");
                // A null Proxy bypasses the system proxy, and NoCacheNoStore forces a fresh copy
                // rather than a cached one.
                WebClient wc = new WebClient();
                wc.Encoding = Encoding.UTF8;
                wc.Proxy = null;
                wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                string url=Url_Update;
                Debugger.Log(0, null, "-------1：1------");
                Debugger.Log(0, null, url);
                Debugger.Log(0, null, MyTempFile);
                Debugger.Log(0, null, "-------1：2------");
                // DownloadFile blocks and throws on network or HTTP errors. This method does not
                // catch them, so they reach the caller.
                wc.DownloadFile(url, MyTempFile);
                if (!File.Exists(MyTempFile))
                {
                    Debugger.Log(0, null, "--down zip Error-");
                    nResult = 0;
                    return (nResult);
                }
                // UnZipConfigFiles extracts on this thread, so the files exist before the paths
                // below are used. Its return value does not reflect extraction errors.
                UnZipConfigFiles(MyTempFile, Updatedir);//解压缩
           }
            // The sources sit under Updatedir\bnscn\<version>; for example, GameDir "D:\G" and
            // version "5" give "D:\G\5\bnscn\5\64".
            Updatedir_local_File = Updatedir + "\\bnscn\\" + Server_Version + "\\64";
            Updatedir_local64_File = Updatedir + "\\bnscn\\" + Server_Version + "\\32";
            Updatedir_upk_File = Updatedir + "\\bnscn\\" + Server_Version + "\\f";
            //容错
            local_File = GameDir + local_File_Local;
            local64_File = GameDir + local64_File_Local;
            upk_File = GameDir + upk_File_Local;
            Debugger.Log(0, null, Updatedir_local_File);
            Debugger.Log(0, null, Updatedir_local64_File);
            Debugger.Log(0, null, Updatedir_upk_File);
            Debugger.Log(0, null, local_File);
            Debugger.Log(0, null, local64_File);
            Debugger.Log(0, null, upk_File);
            // The result of SettingInfo is ignored.
            SettingInfo(1);
            return (nResult);
        }
        //Setting info;
        public static string Server_Version;
        /// <summary>
        /// Server_Version and Url_Update are filled by the version request, and the Updatedir paths
        /// by Set_JianLing. The three target paths are set by Set_JianLing or BK_JianLing before
        /// SettingInfo reads them.
        /// </summary>
        public static string Url_Update;
        public static string Updatedir;
        public static string Updatedir_local_File ="";
        public static string Updatedir_local64_File ="";
        public static string Updatedir_upk_File ="";
        public static string local_File_Local = "\\contents\\local\\NCSoft\\korean\\data\\local.dat";
        public static string local_File;
        public static string local64_File_Local = "\\contents\\local\\NCSoft\\korean\\data\\local64.dat";
        public static string local64_File;
        public static string upk_File_Local = "\\contents\\bns\\CookedPC\\00020428.upk";
        public static string upk_File;
        //
        public static int SettingInfo(int i_Type)
        {
            // A value of 1 installs the new files, and any other value restores the backups; the
            // method returns 0 in every case.
            int nResult = 0;
            try
            {
                if (i_Type == 1)
                {
                    // Only targets that already exist are replaced, so a missing file is neither
                    // backed up nor created.
                    if (File.Exists(local_File) == true)
                    {
                        string ls_local_File = local_File + ".abc";
                        // File.Copy without overwrite throws if the ".abc" backup already exists,
                        // for example after two installs with no restore in between. The catch
                        // below swallows that, so this target stays as it was and the later files
                        // are not processed.
                        File.Copy(local_File, ls_local_File);
                        File.Delete(local_File);
                        File.Copy(Updatedir_local_File, local_File);
                    }
                    if (File.Exists(local64_File) == true)
                    {
                        string ls_local64_File = local64_File + ".abc";
                        File.Copy(local64_File, ls_local64_File);
                        File.Delete(local64_File);
                        File.Copy(Updatedir_local64_File, local64_File);
                    }
                    if (File.Exists(upk_File) == true)
                    {
                        string ls_upk_File = upk_File + ".abc";
                        File.Copy(upk_File, ls_upk_File);
                        File.Delete(upk_File);
                        Debugger.Log(0, null, "-------3:0-----");
                        Debugger.Log(0, null, Updatedir_upk_File);
                        Debugger.Log(0, null, upk_File);
                        File.Copy(Updatedir_upk_File, upk_File);
                    }
                }
                else
                {
                    // A restore needs both the current file and its backup. It copies the backup
                    // back and deletes it, so a second run finds no backup and does nothing.
                    if (File.Exists(local_File) == true)
                    {
                        string ls_local_File = local_File + ".abc";
                            if (File.Exists(ls_local_File) == true)
                            {
                                File.Delete(local_File);
                                File.Copy(ls_local_File, local_File);
                                File.Delete(ls_local_File);
                            }
                    }
                    if (File.Exists(local64_File) == true)
                    {
                        string ls_local64_File = local64_File + ".abc";
                            if (File.Exists(ls_local64_File) == true)
                            {
                                File.Delete(local64_File);
                                File.Copy(ls_local64_File, local64_File);
                                File.Delete(ls_local64_File);
                            }
                    }
                    if (File.Exists(upk_File) == true)
                    {
                        string ls_upk_File = upk_File + ".abc";
                            if (File.Exists(ls_upk_File) == true)
                            {
                                File.Delete(upk_File);
                                File.Copy(ls_upk_File, upk_File);
                                File.Delete(ls_upk_File);
                            }
                    }
                }
            }
            catch
            {//Do nothing.
            }
            // Any exception ends the remaining steps silently.
            return (nResult);
        }

        //-----------------------------
        public static int GetServerVersion()
        {
            // Reads only "bnsver" into Server_Version and leaves Url_Update unchanged. It returns
            // 1 on success and 0 for an empty response, a missing key or any exception.
            int nResult = 0;
            string sResult = "";
            Debugger.Log(0, null, "------Log:1:0----");
            try
            {
                WebClient client = new WebClient();
                sResult = client.DownloadString("http://www.patch-server.example/long/api.php");
                if (!string.IsNullOrEmpty(sResult))
                {
                    Debugger.Log(0, null, sResult);
                    // JObject.Parse throws on text that is not a JSON object; the catch turns that
                    // into 0.
                    JObject o = JObject.Parse(sResult);
                    Debugger.Log(0, null, o.ToString());
                    if (o["bnsver"] == null)
                    {
                        Debugger.Log(0, null, "NULL");
                        nResult = 0;
                        return (nResult);
                    }
                    string sTemp = o["bnsver"].ToString();
                    Debugger.Log(0, null, sTemp);
                    Server_Version = sTemp;
                    Debugger.Log(0, null, Server_Version);
                    nResult = 1;
                    return (nResult);
                }

            }
            catch
            {   
                //Do nothing.
                nResult = 0;
                return (nResult);
            }
            return (nResult);
        }
        //--
        public static int GetServerVersionNew(string UsrName)
        {
            int nResult = 0;
            string sResult = "";
            Debugger.Log(0, null, "------Log:1:0----");
            // The user name is placed directly into the query string. The reply is read as a JSON
            // object with "result", "ver" and an optional "url".
            string NewUrl="http://www.patch-server.example/long/apinew.php?username="+UsrName+"&game=bns&key=YOUR_API_KEY";
            try
            {
                WebClient client = new WebClient();
                sResult = client.DownloadString(NewUrl);
                if (!string.IsNullOrEmpty(sResult))
                {
                    Debugger.Log(0, null, sResult);
                    JObject o = JObject.Parse(sResult);
                    Debugger.Log(0, null, o.ToString());
                    if (o["result"] == null)
                    {
                        Debugger.Log(0, null, "NULL");
                        nResult = 0;
                        return (nResult);
                    }
                    // "result" must equal 1. A value that cannot convert to int throws and is
                    // caught, giving 0.
                    if (o["result"].Value<int>() != 1)
                    {
                        Debugger.Log(0, null, "NULL");
                        nResult = 0;
                        return (nResult);
                    }
                    // A missing "ver" throws before Server_Version is assigned, so the old value
                    // stays and the method returns 0.
                    string sTemp = o["ver"].ToString();
                    Debugger.Log(0, null, sTemp);
                    Server_Version = sTemp;
                    if (o["url"] == null)
                    {
                        // Without "url", the address is built from the version; version "5" gives
                        // a file name ending in "bnscn-5.zip".
                        Url_Update = "http://dl.patch-server.example/bnscn/bnscn-" + Server_Version + ".zip";
                    }
                    else
                    {
                        Url_Update = o["url"].ToString();
                    }

                    Debugger.Log(0, null, Server_Version);
                    Debugger.Log(0, null, Url_Update);

                    nResult = 1;
                    return (nResult);
                }

            }
            catch
            {
                //Do nothing.
                nResult = 0;
                return (nResult);
            }
            return (nResult);
        }
        // unzip file--
        public static bool UnZipConfigFiles(string ZipFile, string LocalDir)
        {
            // blResult is never set, so this always returns false. Extraction errors go to the
            // empty Completed handler and are dropped.
            bool blResult = false;
            try
            {
                    Zip z = new Zip();
                        z.Completed += (s, e) =>
                        {
                        };
                        // This calls UnZipEx directly, not AsyncUnZip, so extraction has finished
                        // when it returns.
                        z.UnZipEx(ZipFile, LocalDir, "YOUR_ZIP_PASSWORD");
            }
            catch
            {
                //Do nothing
            }

            return (blResult);
        }
        public int BK_JianLing(string GameDir)
        {
            int nResult = 0;
            // A restore only needs GameDir, because it reads the backups that sit beside the
            // targets. The version and the downloaded files are not used.
            local_File = GameDir + local_File_Local;
            local64_File = GameDir + local64_File_Local;
            upk_File = GameDir + upk_File_Local;
            SettingInfo(0);
            return (nResult);
        }

    }
}
