/*
 * Records log messages in two ways. Each Info or Error call writes a timestamped, level-tagged
 * line to a log file in the application base directory, after passing it through
 * NaTools.Tools.MyString.Encrypt, and also queues the message for upload. A background thread
 * started by Init drains that queue in passes of up to 20 entries, with a one-second pause between
 * passes, until Stop clears IsRun. Error entries are posted as a form body to errorUrl through
 * WebClient, while info entries are written to one reused TCP connection to the host resolved from
 * infoUrl on the configured port. The queue is shared under lockUpdata and the file writer under
 * lockHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace NaLog
{
    public class mLog
    {
        private static string m_logName = "WaiwanLog.log";                                          //本地程序生成的日志名
        private static readonly object lockHelper = new object();                                  
        /// <summary>
        /// FileMode.Create opens the file on first use of the class, so each run truncates an
        /// earlier log of the same name, and it stays open for the life of the process.
        /// </summary>
        private static FileStream fileStream = new FileStream(AppDomain.CurrentDomain.BaseDirectory + m_logName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
        /// <summary>
        /// Created lazily by the first LogOut call, on top of fileStream.
        /// </summary>
        private static StreamWriter streamWriter = null;
        /// <summary>
        /// Default port; Init replaces it with the value passed in.
        /// </summary>
        private static int m_logport = 10001;                                                       //日志服务器端口

        public static string infoUrl { set; get; }
        public static string errorUrl { set; get; }
        public static bool IsRun { set; get; }
        public static int Uid { set; get; }
        public static string m_version { set; get; }

        private static Thread ThreadUploadLog;                                                      //上传日志线程

        private static readonly object lockUpdata = new object();
        /// <summary>
        /// Pending uploads: Info and Error append to the end and UploadLog takes from index 0, so
        /// entries are sent in call order.
        /// </summary>
        private static List<logInfo> UpdataLogList = new List<logInfo>();

        /// <summary>
        /// 日志类初始化
        /// </summary>
        /// <param name="logdomain">info级日志服务器域名</param>
        /// <param name="logport">info级日志服务器端口</param>
        /// <param name="error">error级日志服务器地址</param>
        public static void Init( int uid, string version, string logdomain, int logport, string error )
        {
            infoUrl = logdomain;
            errorUrl = error;
            m_logport = logport;
            Uid = uid;
            IsRun = true;
            m_version = version;
            ThreadUploadLog = new Thread( new ThreadStart( UploadLog ) );
            ThreadUploadLog.Start();
        }

        /// <summary>
        /// 停止日志线程
        /// </summary>
        public static void Stop()
        {
            // Only clears the flag: the upload thread exits after its current pass and sleep, and
            // entries still queued are not sent.
            IsRun = false;
        }

        /// <summary>
        /// 输出info级日志
        /// </summary>
        public static void Info( string objects )
        {
            try
            {
                lock( lockUpdata )
                {
                    logInfo inf = new logInfo();
                    inf.id = 0;
                    inf.info = objects;
                    UpdataLogList.Add( inf );
                }

                LogOut( 0, objects );
            }
            catch
            {
            }
        }

        /// <summary>
        /// 输出Error级日志
        /// </summary>
        public static void Error( string objects )
        {
            try
            {
                lock( lockUpdata )
                {
                    logInfo inf = new logInfo();
                    inf.id = 1;
                    inf.info = objects;
                    UpdataLogList.Add( inf );
                }

                LogOut( 1, objects );
            }
            catch
            {
            }
        }

        /// <summary>
        /// 日志输出处理
        /// </summary>
        private static void LogOut( int lev, string objects )
        {
            if( streamWriter == null )
            {
                streamWriter = new StreamWriter( fileStream, System.Text.Encoding.Default );
            }

            StringBuilder sb = new StringBuilder();
            sb.Append( System.DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss " ) );

            // lev 0 adds "[INFO ]: " and 1 adds "[ERROR]: "; any other value leaves the line
            // without a tag, so Info("start") gives the timestamp, then "[INFO ]: start ".
            switch( lev )
            {
                case ( 0 ):
                    sb.Append( "[INFO ]: " );
                    break;
                case ( 1 ):
                    sb.Append( "[ERROR]: " );
                    break;
            }

            sb.Append( objects + " " );
            // The whole line, timestamp included, goes through Encrypt, so the file holds only
            // Encrypt's output.
            string tmpStr = NaTools.Tools.MyString.Encrypt(sb.ToString());
            sb.Clear();
            sb.Append( tmpStr );

            // Serializes writes from different threads; flushing after each line keeps the file
            // current if the process ends abruptly.
            lock( lockHelper )
            {
                streamWriter.WriteLine( sb );
                streamWriter.Flush();
            }
        }

        /// <summary>
        /// 日志上传线程
        /// </summary>
        private static void UploadLog()
        {
            //获取服务器域名ip
            IPAddress iAddress = null;
            try
            {
                // Resolved once at thread start and the first address is used; if resolution
                // throws, the literal fallback address is used instead.
                IPHostEntry hostInfo = Dns.GetHostEntry( infoUrl );
                iAddress = hostInfo.AddressList[0];
            }
            catch
            {
                try
                {
                    //域名无法解析则赋初始固定IP
                    iAddress = System.Net.IPAddress.Parse( "203.0.113.10" );
                }
                catch
                {
                }
            }

            TcpClient logClient = null;
            NetworkStream logStream = null;
            // 1 MiB receive buffer, used only to drain a reply the server has already sent.
            byte[] bytestemp = new byte[1048576];

            while( IsRun )
            {
                try
                {
                    // At most 20 entries per pass; an empty queue ends the pass early, and with
                    // the one-second sleep this caps sending near 20 entries per second.
                    for( int i = 0; i < 20; i++ )
                    {
                        logInfo inf = new logInfo();
                        lock( lockUpdata )
                        {
                            if( UpdataLogList.Count == 0 )
                            {
                                break;
                            }
                            else
                            {
                                // Reading and removing the head inside the lock keeps Info and
                                // Error from changing the list between the two steps.
                                inf = UpdataLogList[0];
                                UpdataLogList.RemoveAt( 0 );
                            }
                        }

                        string url = inf.id == 0 ? infoUrl : errorUrl;

                        string arg = "";                                                            //发送参数

                        WebClient WC = new WebClient();
                        WC.Encoding = System.Text.Encoding.UTF8;
                        WC.Proxy = null;
                        WC.CachePolicy = new System.Net.Cache.RequestCachePolicy( System.Net.Cache.RequestCacheLevel.NoCacheNoStore );
                        WC.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                        #region 发送参数

                        // Fields are uid, client_version, occur_datetime, a fixed error_id and
                        // details; occur_datetime is the upload time, not the logging time, and
                        // only the date and details are URL-encoded.
                        arg += "uid=" + Uid.ToString();                                             //    [Uid]
                        arg += "&client_version=" + m_version;                                      //    [ClientVersion]
                        arg += "&occur_datetime=" + HttpUtility.UrlEncode( System.DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss " ) );     //    [OccurDateTime]
                        arg += "&error_id=unknow";                                                                      //    [ErrorID]

                        arg += "&details=" + HttpUtility.UrlEncode( inf.info );

                        // The assembled field string goes through Encrypt and becomes the value of
                        // the single info field; it is not URL-encoded afterwards.
                        arg = "info=" + NaTools.Tools.MyString.Encrypt(arg);

                        #endregion

                        // Error entries go over HTTP, and a failed post drops that entry without
                        // retry.
                        if( inf.id == 1 )
                        {
                            try
                            {
                                WC.UploadString( new Uri( url ), arg );
                            }
                            catch
                            {
                                //日志发送不成功不记录
                            }
                        }
                        else
                        {
                            if( !string.IsNullOrWhiteSpace( iAddress.ToString() ) )
                            {
                                try
                                {
                                    // The connection is opened on first use and kept for later
                                    // info entries.
                                    if( logClient == null )
                                    {
                                        logClient = new TcpClient( iAddress.ToString(), m_logport );
                                        logStream = logClient.GetStream();
                                    }

                                    Byte[] bytes = Encoding.UTF8.GetBytes( arg );
                                    logStream.Write( bytes, 0, bytes.Length );
                                    // Reads only a reply that is already buffered, without waiting
                                    // for the server, and discards its content.
                                    if( logStream.DataAvailable )
                                    {
                                        logStream.Read( bytestemp, 0, bytestemp.Length );
                                    }
                                }
                                catch
                                {
                                    // After any send failure the stream and socket are closed and
                                    // both references cleared, so the next info entry reconnects;
                                    // the failed entry is not requeued.
                                    try
                                    {
                                        if( logStream != null )
                                        {
                                            logStream.Close();
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        if( logClient != null )
                                        {
                                            logClient.Client.Shutdown( SocketShutdown.Both );
                                            logClient.Close();
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    logClient = null;
                                    logStream = null;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // Runs after every pass, including one that found the queue empty, so an idle
                // thread polls once a second.
                Thread.Sleep( 1000 );
            }
        }
    }

    /// <summary>
    /// Queue entry: id is 0 for info and 1 for error, and info holds the raw message text.
    /// </summary>
    internal class logInfo
    {
        public int id;
        public string info;
    }

    /// <summary>
    /// 异步上传日志
    /// </summary>
    /// <param name="deatails"></param>
    public delegate void Fun_UpLoadLog( string deatails );
}
