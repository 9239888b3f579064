using System;
using System.Text;
using System.Net;
using System.Threading;
using System.Net.Cache;

namespace VelmeVo.Update
{
	public static class UpdateDefault
	{
		public const string LOG_NAME = "BoxUpdate.log";
		public const string TEMP_FILE_DIR = "_temp";
		public const string BAK_FILE_DIR = "_bak";
		public const string URLBASE_BRIBETRO = "http://l3.updates.example/updateV5";
        public const string URL_BRIBETRO_MD5_INF = "http://l3.updates.example/updateV5/FileMd5.inf";
		public const string URL_BRIBETRO_CLIENT_PATH = "http://l3.updates.example/updateV5/client";
        public static string URL_BOX_BASE = "http://www.updates.example";
		/// <summary>
		/// Computed once at type initialization from URL_BOX_BASE, so later reassigning
		/// URL_BOX_BASE does not change this field or the two below it.
		/// </summary>
		public static string URLBASE_BOX = UpdateDefault.URL_BOX_BASE +"/updateV5";
		public static string URL_BOX_MD5_INF = UpdateDefault.URLBASE_BOX + "/FileMd5.inf";
		public static string URL_BOX_CLIENT_PATH = UpdateDefault.URLBASE_BOX + "/client";
		public static readonly string[] BOX_BLACK_FILES = new string[]
		{
			"Client\\BribetroPlat.exe"
		};
		public static readonly string[] BOX_WHITE_FILES = new string[]
		{
			"update\\update.exe"
		};
		public static readonly string[] BRIBETRO_BLACK_FILES = new string[]
		{
			"Client\\BribetroPlat.exe"
		};
		public static readonly string[] BRIBETRO_WHITE_FILES = new string[]
		{
			"update\\update.exe"
		};
        /// <summary>
        /// Null until the probe method fills it with the candidate hosts.
        /// </summary>
        public static string[] WebUrlList_Update_L3;
		/// <summary>
		/// Inserted after the host and a slash, with /FileMd5.inf appended, to form each probe URL.
		/// </summary>
		public static string WebUpdateDir = "/updateV5/ServerUrl.inf";		
		//更新服务器URL
		public static string WebBaseUrl_Update_L3 = "http://www.updates.example";
        /// <summary>
        /// 选择最优的更新服务器
        /// </summary>
        public static void ThreadSelectBestWebBaseUrlWorker_Api_L3()
        {
			try
            {
                MyWebClient myClient = new MyWebClient();
                myClient.Encoding = System.Text.Encoding.UTF8;
                // A null Proxy bypasses the system proxy, and NoCacheNoStore forces every probe to
                // fetch a fresh copy from the server.
                myClient.Proxy = null;
                myClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                string str = "";
                UpdateDefault.WebUrlList_Update_L3 = new string[]
                {
                    "update1.example",
                    "update2.example",
                    "update3.example",
                    "update4.example"
                };
                int i;
                // Hosts are probed one after another, and the loop stops at the first match. With
                // all four unreachable, this can take up to about four timeouts (roughly 15.6
                // seconds), and WebBaseUrl_Update_L3 keeps its earlier value.
                for (i = 0; i < UpdateDefault.WebUrlList_Update_L3.Length; i++)
                {
                    try
                    {
                        str = myClient.DownloadString("http://" + UpdateDefault.WebUrlList_Update_L3[i] + "/" + UpdateDefault.WebUpdateDir + "/FileMd5.inf");
                    }
                    catch
                    {
                        str = "";
                    }
                    if (str.IndexOf("update\\update.exe", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        UpdateDefault.WebBaseUrl_Update_L3 = "http://" + UpdateDefault.WebUrlList_Update_L3[i];
                        break;
                    }
                }
            }
            catch
            {
                // Reached only when something outside the per-host try fails; it falls back to the
                // default host.
                UpdateDefault.WebBaseUrl_Update_L3 = "http://www.updates.example";
            }
            // Runs whether or not a host matched, publishing the chosen base to the other
            // settings.
            UpdateDefault.URL_BOX_BASE = UpdateDefault.WebBaseUrl_Update_L3;
            mDefine.Server_Current = UpdateDefault.URL_BOX_BASE;
        }
        private class MyWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest webRequest = base.GetWebRequest(uri);
                // Milliseconds per request, far below the default WebRequest timeout, so an
                // unreachable host is abandoned quickly.
                webRequest.Timeout = 3900;
                return webRequest;
            }
        }
        

    }
}
