// ServiceWeb: a plain stand-in for the service's web API, sign-in server and log servers that
// LanveRix talks to (the real ones can't be had). It listens on 127.0.0.1 only. Requests carry
// "data=" + MyString.Encrypt(form), and replies are MyString.Encrypt(JSON), as LanveRix reads
// them. Every answer is computed from the request and from the users and games in
// ServiceWeb.json beside it. Users are unpaid (free tier, user_type 4, user_info 1); only a
// test's own in-process call to Pay makes one paid, in memory. It also takes the TCP info log.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using NaTools.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceWeb
{
    public class Service
    {
        private HttpListener http;
        private TcpListener logListener;
        private readonly object stateLock = new object();
        private JArray users;
        private JArray games;
        private uint nextFlowId = 1000;

        /// <summary>Heartbeat and traffic-upload intervals given by /webclient/config.</summary>
        public int SendInterval = 300;
        public int SendShortInterval = 20;

        /// <summary>The games of the data file; a test may point an entrance at its own relay.</summary>
        public JArray Games { get { return games; } }

        public int HttpPort { get; private set; }
        public int LogPort { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + HttpPort; } }

        /// <summary>What the stand-in has received, served by /test/state.</summary>
        public JObject State = new JObject
        {
            ["sessions"] = new JObject(),
            ["heartbeats"] = 0,
            ["trafficDownload"] = 0.0,
            ["trafficUpload"] = 0.0,
            ["infoLogs"] = new JArray(),
            ["errorLogs"] = new JArray(),
            ["pathLogs"] = new JArray(),
            ["reports"] = new JArray(),
            ["networkStatus"] = new JArray()
        };

        public Service(string dataFile)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            users = (JArray)data["users"];
            games = (JArray)data["games"];
        }

        /// <summary>Starts on the given ports; 0 picks a free one.</summary>
        public void Start(int httpPort, int logPort)
        {
            logListener = new TcpListener(IPAddress.Loopback, logPort);
            logListener.Start();
            LogPort = ((IPEndPoint)logListener.LocalEndpoint).Port;
            HttpPort = httpPort != 0 ? httpPort : FreePort();
            http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
            http.Start();
            StartThread(HttpLoop);
            StartThread(LogLoop);
        }

        public void Stop()
        {
            try { http.Close(); } catch { }
            try { logListener.Stop(); } catch { }
        }

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void StartThread(ThreadStart start)
        {
            Thread t = new Thread(start);
            t.IsBackground = true;
            t.Start();
        }

        private void HttpLoop()
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        /// <summary>TCP info log: one MyString-encrypted JSON record per line.</summary>
        private void LogLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = logListener.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    using (client)
                    using (StreamReader r = new StreamReader(client.GetStream(), Encoding.UTF8))
                    {
                        client.ReceiveTimeout = 5000;
                        string line;
                        while ((line = ReadLine(r)) != null)
                        {
                            if (line.Trim().Length == 0) continue;
                            string plain = MyString.Decrypt(line.Trim());
                            lock (stateLock) ((JArray)State["infoLogs"]).Add(plain.Length > 0 ? (JToken)JObject.Parse(plain) : line);
                        }
                    }
                });
            }
        }

        private static string ReadLine(StreamReader r)
        {
            try { return r.ReadLine(); } catch { return null; }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string reply;
            bool encrypt = true;
            try
            {
                string body;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                string path = ctx.Request.Url.AbsolutePath;
                // The data value is not URL-encoded by the client, so it is taken as sent.
                string plain = body.StartsWith("data=") ? MyString.Decrypt(body.Substring(5)) : body;
                lock (stateLock)
                {
                    switch (path)
                    {
                        case "/webclient/config":
                            encrypt = false;
                            reply = new JObject { ["Code"] = 0, ["SendInterval"] = SendInterval, ["SendShortInterval"] = SendShortInterval }.ToString();
                            break;
                        case "/ip":
                            encrypt = false;
                            reply = "iplocation('" + ctx.Request.RemoteEndPoint.Address + "')";
                            break;
                        case "/Speedup/NetworkStatusTest":
                            reply = new JObject { ["Info"] = new JObject { ["PingLocalUploadIntervalSecond"] = 30, ["PingTimeoutRate"] = 0.3, ["MdevWarning"] = 10, ["LostWarning"] = 2 } }.ToString();
                            break;
                        case "/APIV2/Flow/sendTraffic":
                            reply = Traffic(JObject.Parse(plain));
                            break;
                        case "/APIV2/Log/sendError":
                            foreach (string line in plain.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                                ((JArray)State["errorLogs"]).Add(JObject.Parse(line));
                            reply = Ok(null);
                            break;
                        case "/test/state":
                            encrypt = false;
                            reply = State.ToString();
                            break;
                        default:
                            reply = Form(path, HttpUtility.ParseQueryString(plain));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                reply = new JObject { ["code"] = 500, ["msg"] = ex.Message }.ToString();
            }
            byte[] bytes = Encoding.UTF8.GetBytes(encrypt ? MyString.Encrypt(reply) : reply);
            try
            {
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        private string Form(string path, NameValueCollection q)
        {
            switch (path)
            {
                case "/vni/v1/login": return Login(q);
                case "/vni/v1/configurewy": return Config(q);
                case "/online/keep.ashx": return Keep(q);
                case "/online/exitForPing":
                    // Ends the session only when it is the reporting client's.
                    if (SignedIn(q["userId"], q["Mac"])) ((JObject)State["sessions"]).Remove(q["userId"]);
                    return Report(path, q);
                case "/vni/v1/hidespeedup":
                case "/vni/v1/speedupStatus":
                case "/vni/v1/injection":
                case "/online/yy/logic":
                case "/APIV2/Log/sendPath":
                case "/Speedup/uploadNetworkStatus":
                    return Report(path, q);
            }
            return new JObject { ["code"] = 404, ["msg"] = "no such api: " + path }.ToString();
        }

        private static string Ok(JToken result)
        {
            return new JObject { ["code"] = 0, ["msg"] = "ok", ["result"] = result }.ToString();
        }

        private static string Refuse(int code, string msg)
        {
            return new JObject { ["code"] = code, ["msg"] = msg, ["result"] = null }.ToString();
        }

        private JObject User(string key, string value)
        {
            return users.OfType<JObject>().FirstOrDefault(u => (string)u[key] == value);
        }

        /// <summary>Sign-in: the user's tier comes from the data file plus any test's Pay.</summary>
        private string Login(NameValueCollection q)
        {
            JObject user = User("name", q["username"]);
            if (user == null || (string)user["password"] != q["password"])
            {
                return Refuse(10010, "用户名或密码错误");
            }
            string endDate = (string)user["end_date"];
            bool paid = endDate != null && DateTime.Parse(endDate) > DateTime.Now;
            // The newest sign-in holds the session; an older client is signed out by its heartbeat.
            ((JObject)State["sessions"])[(string)user["hallid"]] = q["version"];
            return Ok(new JObject
            {
                ["hallid"] = user["hallid"],
                ["username"] = user["name"],
                ["user_type"] = paid ? (int)user["type"] : 4,
                ["user_info"] = paid ? 0 : 1,
                ["end_date"] = paid ? endDate : null
            });
        }

        /// <summary>Test-only purchase, called in-process by a test (no request reaches it): type 2 monthly, 3 yearly.</summary>
        public bool Pay(string name, int type, int days)
        {
            JObject user = User("name", name);
            if (user == null) return false;
            user["type"] = type;
            user["end_date"] = DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");
            return true;
        }

        private bool SignedIn(string hallid, string mac)
        {
            JToken session = State["sessions"][hallid ?? ""];
            return session != null && (mac == null || (string)session == mac);
        }

        private string Config(NameValueCollection q)
        {
            if (!SignedIn(q["hallid"], q["version"])) return Refuse(10061, "用户未登录");
            JObject game = games.OfType<JObject>().FirstOrDefault(g => (string)g["gameid"] == q["gameid"]);
            if (game == null) return Refuse(10062, "游戏不存在: " + q["gameid"]);
            JObject vni = new JObject
            {
                ["id"] = game["flowgroup"],
                ["offset"] = 0,
                ["flow-level"] = 1,
                ["business"] = 1,
                ["testping"] = game["testping"],
                ["dest"] = new JArray(new JObject { ["process"] = game["process"], ["host"] = game["host"], ["port"] = game["port"], ["protocol"] = game["protocol"] }),
                ["entrance"] = game["entrance"],
                ["exit"] = game["exit"]
            };
            return Ok(new JObject
            {
                ["flowId"] = nextFlowId++,
                ["config"] = new JObject
                {
                    ["proxyType"] = "1",
                    ["DNS"] = new JArray(new JObject { ["server"] = "127.0.0.1", ["domain"] = new JArray(game["domain"]) }),
                    ["blacklist"] = new JArray(),
                    ["vni-array"] = new JArray(vni)
                },
                ["url"] = null
            });
        }

        /// <summary>Heartbeat: RunMinute echoes rnd + 1 while the sender holds the session.</summary>
        private string Keep(NameValueCollection q)
        {
            State["heartbeats"] = (int)State["heartbeats"] + 1;
            if (!SignedIn(q["userId"], null))
            {
                return new JObject { ["Code"] = 10081, ["ErrorParams"] = "账号未登录", ["Info"] = new JObject { ["ErrorInfo"] = "no session" } }.ToString();
            }
            if (!SignedIn(q["userId"], q["Mac"]))
            {
                return new JObject { ["Code"] = 10080, ["ErrorParams"] = "账号已经在其他客户端登录", ["Info"] = new JObject { ["ErrorInfo"] = "session moved" } }.ToString();
            }
            return new JObject { ["Code"] = 0, ["Info"] = new JObject { ["RunMinute"] = long.Parse(q["rnd"]) + 1 } }.ToString();
        }

        private string Traffic(JObject upload)
        {
            foreach (JObject item in (JArray)upload["TrafficList"])
            {
                State["trafficDownload"] = (double)State["trafficDownload"] + double.Parse((string)item["Download"]);
                State["trafficUpload"] = (double)State["trafficUpload"] + double.Parse((string)item["Upload"]);
            }
            return Ok(new JObject { ["count"] = upload["TrafficList"].Count() });
        }

        private string Report(string path, NameValueCollection q)
        {
            JObject report = new JObject { ["path"] = path };
            foreach (string key in q.AllKeys) report[key ?? ""] = q[key];
            JArray list = (JArray)State[path == "/APIV2/Log/sendPath" ? "pathLogs" : path == "/Speedup/uploadNetworkStatus" ? "networkStatus" : "reports"];
            list.Add(report);
            return Ok(report);
        }
    }
}
