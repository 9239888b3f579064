/*
 * Records application events in three places: a local file, an in-memory batch of info entries and
 * an in-memory batch of error entries. LogInfo and LogError write the message to the file through
 * Log and then add a JSON record with user, MAC, version and IP data to the matching batch.
 * SendInfoLog sends the info batch over TCP to Url.LogServerIp and Url.LogServerPort, and
 * SendErrorLog posts the error batch to Url.LogError on a background task. Each send takes the
 * current batch and empties it, so later entries go out with the next call. SendToPath builds a
 * query from a JSON string plus UserInfo values and posts it directly.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using LanveRix.Constants;
using NaTools.Tools;
using LanveRix.Models;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanveRix.Utils
{
    internal class Logger
    {
        static Logger()
        {
            // Set once before any member runs, so UpdateInfoLog can subtract it from UtcNow to get
            // Unix-epoch seconds.
            DT1970 = DateTime.Parse("1970-01-01 00:00:00");
        }

        static private StringBuilder infoLog = new StringBuilder();
        static private StringBuilder errorLog = new StringBuilder();

        static private readonly object infoLogLock = new object();
        static private readonly object errorLogLock = new object();

        /// <summary>
        /// Time zero for the "time" field of info entries.
        /// </summary>
        static private DateTime DT1970;

        /// <summary>
        /// 로그를 암호화하여 저장할지 말지 결정하는 변수
        /// </summary>
        static public bool b_Encrypt = true;
        /// <summary>
        /// Serializes appends to Bribetro.LogFile, so lines from different threads do not
        /// interleave.
        /// </summary>
        static private object LogFileLock = new object();

        #region 로그 저장
		
		// 파일에 로그 저장.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static public void Log(string log)
        {
            do
            {
                lock (LogFileLock)
                {
                    // The file is reopened in append mode on every call, which creates it if it is
                    // absent.
                    StreamWriter w = File.AppendText(Bribetro.LogFile);

                    // Uses DateTime.Now with its default ToString, so the timestamp format follows
                    // the current culture.
                    string s = DateTime.Now + "::" + log;

                    // Only the file output depends on this flag; UpdateInfoLog passes every info
                    // entry through MyString.Encrypt whatever its value.
                    if (b_Encrypt)
                    {
                        s = MyString.Encrypt(s);
                    }

                    w.Write(s + Environment.NewLine);

                    w.Close();
                }				
            } while (false);
        }

        /// <summary>
        /// 로거 로그를 남기는 방법 개선
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static public void LogInfo(int logType, string info, string details = null)
        {
            Log(info);
            UpdateInfoLog(logType, info, details);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static public void LogError(int logType, string info, Exception ex)
        {
            Log(info);

            // A null exception becomes an empty string, so the record still gets an "ex" part.
            var sEx = ex == null ? string.Empty : ex.ToString();
            // This overload writes to the file first; the string overload that it calls adds to
            // the error batch only, without writing to the file.
            LogError(logType, info, sEx);

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static public void LogError(int logType, string info, string ex)
        {
            // The exception text appears twice in the final "err" field. For example, info "X" and
            // ex "E" give "... / type / ERROR_Info:X, ex:E / E".
            var content = string.Format("ERROR_Info:{0}, ex:{1}", info, ex);

            UpdateErrorLog(logType, content, ex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static public void SendToPath(string log)
        {
            try
            {
                // Expects the keys path, swingtime, coverderivetime, helper, launcher and rhwnd.
                // Parse errors and conversion errors are caught below and logged with type 1006.
                JObject json = JObject.Parse(log);
                var query = "path=" + json["path"].Value<string>() +
                    "&userId=" + UserInfo.UserId +
                    "&swingtime=" + json["swingtime"].Value<uint>() +
                    "&coverderivetime=" + json["coverderivetime"].Value<uint>() +
                    "&gameid=" + UserInfo.CurrentGameId +
                    "&mac=" + UserInfo.Mac +
                    "&helper=" + json["helper"].Value<string>() +
                    "&launcher=" + json["launcher"].Value<uint>() +
                    "&version=" + UserInfo.Version +
                    "&ip=" + UserInfo.Ip +
                    "&rhwnd=" + json["rhwnd"];

                // Values are joined as raw strings into a form-style body.
                WebUtil.Post(Url.LogPath, query, 3);

            }
            catch (Exception e)
            {
                LogError(1006, "Web Send Path Crash :", e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static public void SendInfoLog()
        {
            string tmpResult = string.Empty;

            lock (infoLogLock)
            {
                // Copying and clearing happen under one lock, so an entry added during the send
                // goes into the next batch and is never sent twice.
                tmpResult = infoLog.ToString();

                infoLog.Length = 0;
            }
            if (!string.IsNullOrWhiteSpace(tmpResult))
            {
                TcpClient tcpClientToServer = null;
                NetworkStream clientStream = null;
                // Reply buffer of 1 MiB; any reply is read into it and then ignored.
                var recvData = new byte[1 << 20];
                try
                {
                    using (TcpClient tcpClient = new TcpClient(Url.LogServerIp, Url.LogServerPort))
                    {
                        tcpClientToServer = tcpClient;

                        clientStream = tcpClientToServer.GetStream();

                        byte[] bSendData = Encoding.UTF8.GetBytes(tmpResult);
                        clientStream.Write(bSendData, 0, bSendData.Length);

                        // Reads only if the server has already replied by the time the write
                        // returns; the method never waits for a reply.
                        if (clientStream.DataAvailable)
                        {                            
                            clientStream.Read(recvData, 0, recvData.Length);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(1014, "SendLoggerLog is crashed.", e);
                    // The batch was already cleared, so it is not sent again after a failure.
                    return;
                }
                finally
                {
                    // Closes the stream and client even when an exception happens before the using
                    // block ends.
                    if (clientStream != null) clientStream.Close();
                    if (tcpClientToServer != null) tcpClientToServer.Close();

                    tcpClientToServer = null;
                    clientStream = null;

                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static public void SendErrorLog()
        {
            lock (errorLogLock)
            {
                if (errorLog.Length > 0)
                {
                    var content = errorLog.ToString();
                    // The content is captured before the clear below, so the background post sends
                    // the full batch while the buffer is emptied at once.
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            WebUtil.Post(Url.LogError, content, 3);

                        }
                        catch (Exception e)
                        {
                            // A failed post adds a new entry to errorLog, which goes out with the
                            // next SendErrorLog call.
                            LogError(10022, "Error SendErrorLog Crash : ", e);
                        }
                    });

                    errorLog.Clear();
                }
            }
        }

        /// <summary>
        /// 클라이언트의 로그가 남겨 질 곳이 웹서버로 정해짐.
        /// 클라이언트의 정보를 상세히 보기에 프로그램 흐름에 배치시키 보다 별도 웹서버로 보내는게 업무적으로 효율적이라 생각된다.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsErrorLog(int logType)
        {
            // Types 0, 2061, 10 and 20 return false; every other type returns true.
            switch (logType)
            {
                case 0:                case 2061:                case 10:                case 20:
                    return false;
                default:
                    return true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static private void UpdateErrorLog(int logType, string info, string ex)
        {
            JObject json = new JObject();
            // A zero or negative UserId becomes 0. The "userId" key on the next line holds
            // CurrentGameId, not UserId.
            json["memberid"] = (uint)(UserInfo.UserId > 0 ? (int)UserInfo.UserId : 0);
            json["userId"] = UserInfo.CurrentGameId > 0 ? UserInfo.CurrentGameId : 0;
            json["mac"] = UserInfo.Mac;
            json["type"] = logType;
            // The "tt" specifier adds an AM/PM designator after the 24-hour time. An empty or
            // whitespace exception text leaves the last part empty.
            json["err"] = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff tt")} / {logType.ToString()} / {info} / {(string.IsNullOrWhiteSpace(ex) ? string.Empty : ex)}";
            json["version"] = UserInfo.Version;
            json["ip"] = UserInfo.Ip;
            json["errorDetail"] = string.Empty;

            errorLog.Append(JsonConvert.SerializeObject(json) + Environment.NewLine);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static private void UpdateInfoLog(int logType, string info, string details)
        {
            JObject json = new JObject();
            json["userId"] = UserInfo.CurrentGameId > 0 ? UserInfo.CurrentGameId : 0;
            json["memberid"] = (uint)(UserInfo.UserId > 0 ? (int)UserInfo.UserId : 0);

            // Whole seconds since 1970-01-01 in UTC, truncated by the int cast.
            json["time"] = (int)(DateTime.UtcNow.Subtract(DT1970)).TotalSeconds;
            // The details and a trailing " / " are added only when details has non-whitespace
            // text.
            json["message"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff tt") + " / " + logType.ToString() + " / " + info + " / " + (string.IsNullOrWhiteSpace(details) ? string.Empty : details + " / ");

            lock (infoLogLock)
            {
                // Each entry is encrypted on its own and ends with a newline, so the server
                // receives one encrypted JSON record per line.
                infoLog.AppendLine(MyString.Encrypt(JsonConvert.SerializeObject(json)));
            }
        }
        #endregion
    }
}
