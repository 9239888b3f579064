/*
 * Low-level helpers shared by the utilities: INI access through the kernel32 profile functions, a
 * locked append-only log file, a one-shot HTTP GET that returns the body as UTF-8 text, and a ping
 * test. The log and INI helpers build their paths from MainWindow.AppPath or take a full path from
 * the caller.
 */
using System;
using System.Text;
using System.Net.NetworkInformation;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web;
using System.Runtime.InteropServices;

namespace VelmeVo.Utils
{
    public class FileHelpUtils
    {
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
            string def, System.Text.StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Writes one key into an INI section, creating the file, section or key as needed; callers
        /// pass full paths built from MainWindow.AppPath.
        /// </summary>
        [DllImport("kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val,
            string filePath);

        /// <summary>
        /// Serializes log writes from several threads in this process so that appended lines do not
        /// interleave.
        /// </summary>
        private static object LogFileLock = new object();

        /// <summary>
        /// Each call opens Log.ini, appends one line of the form "timestamp,,text. " followed by
        /// CRLF, and closes the file again.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Log(string log)
        {
            lock (LogFileLock)
            {
                StreamWriter Sw = File.AppendText(MainWindow.AppPath + "Log.ini");
                Sw.Write(DateTime.Now + ",," + log  + ". \r\n");
                Sw.Close();
            }
         }

        /// <summary>
        /// Reads the whole response into one buffer sized from Content-Length and decodes it as
        /// UTF-8; any failure is rethrown after the cleanup in finally.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetHttpFile(string URL)
        {
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            Stream stream = null;
            int bufferSize;
            byte[] readBytes;
            int index = 0;
            int hasRead = 0;
            try
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create(URL);
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                bufferSize = (int)httpWebResponse.ContentLength;
                // ContentLength is -1 when the server sends no length, and a 16 KB buffer is used
                // then.
                if (bufferSize == -1)
                {
                    bufferSize = 16 * 1024;
                }
                readBytes = new byte[bufferSize];
                stream = httpWebResponse.GetResponseStream();
                hasRead = stream.Read(readBytes, index, bufferSize - index);
                // Reads continue at the current offset until Read returns 0; once the buffer is
                // full the count passed is 0, which also returns 0 and ends the loop.
                while (hasRead > 0)
                {
                    index += hasRead;
                    hasRead = stream.Read(readBytes, index, bufferSize - index);
                }
                return Encoding.UTF8.GetString(readBytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The request, response and stream are all released in finally, on success and on
                // error alike.
                if (httpWebRequest != null)
                {
                    httpWebRequest.Abort();
                }
                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Returns true only for an IPStatus.Success reply; other replies give false, and
        /// exceptions such as a name that cannot be resolved are logged and also give false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool NetConnection(string destinationIP = "www.speedbox.example")
        {
            try
            {
                Ping ping = new Ping();

                // PING开中指定的IP地址
                PingReply pr = ping.Send(destinationIP);

                // 测试网络是成功(则PING通，否则PING失败)
                if (pr.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                FileHelpUtils.Log(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads one value with a 50-character size limit; a missing section or key yields the text
        /// "NO_SECTION", which callers can test for.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetPrivateProfileString(string section, string key, string filePath) {
            StringBuilder stringBuilder = new StringBuilder();
            GetPrivateProfileString(section, key, "NO_SECTION", stringBuilder, 50, filePath);
            return stringBuilder.ToString();

        }
    }


}
