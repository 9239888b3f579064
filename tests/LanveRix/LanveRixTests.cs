using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SolteTia;
using LanveRix.API;
using LanveRix.Constants;
using LanveRix.Models;
using LanveRix.Utils;
using NaTools.Tools;
using Newtonsoft.Json.Linq;
using Xunit;
using static LanveRixStandIn;

[Collection("LanveRix")]
public class LanveRixTests
{
    [Fact]
    public void SignInGivesTierCodeAndOnlyAPaymentMakesItPaid()
    {
        // Free tier: User_Type 4, User_Info 1 -> 42, without end_date.
        Assert.Equal(42, SignIn("player2", "pass2"));
        Assert.Equal("127.0.0.1", UserInfo.Ip);
        JObject info = JObject.Parse(App.LoginReturnInfo());
        Assert.Equal(10002, (int)info["hallid"]);
        // A free account has no paid end date, so the key is present but holds JSON null.
        Assert.Equal(JTokenType.Null, info["end_date"].Type);
        Assert.Equal(1, App.Logout());
        Assert.Null(State()["sessions"]["10002"]);
        // After logout the stored login reply is cleared to the empty string.
        Assert.Equal("", App.LoginReturnInfo());

        // The test's own purchase: monthly (2), paid (0) -> 21, with end_date.
        Assert.True(Service.Pay("player2", 2, 30));
        Assert.Equal(21, App.Login("player2", "pass2", "1.0.0.0", Language.Chinese));
        Assert.False(string.IsNullOrEmpty((string)JObject.Parse(App.LoginReturnInfo())["end_date"]));
        SignOut();
        // Signing out resets the user id to zero.
        Assert.Equal(0u, UserInfo.UserId);
    }

    [Fact]
    public void RefusedSignInReturns108WithTheReason()
    {
        // A wrong password gives login code 108, and the service's reason code 10010 and its
        // message are kept for GetErrorInfo.
        Assert.Equal(108, SignIn("player1", "wrong"));
        JObject error = JObject.Parse(App.GetErrorInfo());
        Assert.Equal(10010, (int)error["result"]);
        Assert.Equal("用户名或密码错误", (string)error["message"]);
        Assert.Equal(0u, UserInfo.UserId);
        Unload();
    }

    [Fact]
    public void StartSpeedupUsesTheGameConfigAndStopReportsIt()
    {
        Assert.Equal(42, SignIn("player1", "pass1"));
        try
        {
            Assert.Equal(1, Speedup.StartSpeedup(101));
            Assert.True(Speedup.IsSpeedingup);
            // While the speedup runs, Start_Process reports 100; in the failed start below it
            // reports 0.
            Assert.Equal(100, Speedup.Start_Process());
            Assert.Equal(1u, Speedup.GetFlowGroups().Single().FlowGroupId);
            Assert.Equal("127.0.0.1", Speedup.GetEntrances().Single().ServerIp);
            Assert.True(Speedup.SendByte() >= 0 && Speedup.ReceiveByte() >= 0);
            // The flow id is kept so that the stop report below can be matched to this run.
            uint flowId = Speedup.GameSpeedUpFlowId;
            Assert.True(flowId >= 1000);

            Assert.Equal(1, Speedup.StopSpeedup());
            Assert.False(Speedup.IsSpeedingup);
            // Stopping posts a hidespeedup report that carries this flow id and player1's hall id,
            // 10001.
            Assert.Contains(State()["reports"], r => (string)r["path"] == "/vni/v1/hidespeedup" && (string)r["flowid"] == flowId.ToString() && (string)r["hallid"] == "10001");
        }
        finally
        {
            SignOut();
        }
    }

    [Fact]
    public void ConfigErrorOrNoSignInStopsTheStart()
    {
        Assert.Equal(42, SignIn("player1", "pass1"));
        try
        {
            Assert.Equal(0, Speedup.StartSpeedup(999));
            Assert.False(Speedup.IsSpeedingup);
            Assert.Equal(0, Speedup.Start_Process());
            JObject error = JObject.Parse(App.GetErrorInfo());
            Assert.Equal(10060, (int)error["code"]);
            Assert.Contains("999", (string)error["ExceptionMessage"]);
        }
        finally
        {
            SignOut();
        }
        // Signed out: no hallid, so no request is made.
        Assert.Equal(0, Speedup.StartSpeedup(101));
        Assert.Contains("hallid", (string)JObject.Parse(App.GetErrorInfo())["ExceptionMessage"]);
    }

    /// <summary>The game's server on 127.0.0.1, named in game 101's rule.</summary>
    private static TcpListener GameServer()
    {
        // Port 0 lets the system choose a free port, and that port is written into game 101's rule
        // so the engine relays to it.
        TcpListener game = new TcpListener(IPAddress.Loopback, 0);
        game.Start();
        Service.Games[0]["port"] = ((IPEndPoint)game.LocalEndpoint).Port.ToString();
        return game;
    }

    /// <summary>game101.exe connects through the provider; the engine relays it via the entrance.</summary>
    private static void GameConnects(TcpListener game)
    {
        using (TcpClient client = new TcpClient())
        {
            // PipeAsk from the SolteTia tests returns the endpoint for a game101.exe connection to
            // the game port; the four-byte ping and pong check that the relay carries data both
            // ways.
            client.Connect(Tests.SolteTia.BribetroFDJobTests.PipeAsk(6, ((IPEndPoint)game.LocalEndpoint).Port, "game101.exe"));
            client.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
            // The timeouts stop a broken relay from hanging the test: the accept waits up to 20 s
            // and each read up to 10 s.
            game.Server.ReceiveTimeout = 20000;
            using (Socket server = game.AcceptSocket())
            {
                byte[] b = new byte[4];
                server.ReceiveTimeout = 10000;
                Assert.Equal(4, server.Receive(b));
                server.Send(Encoding.ASCII.GetBytes("pong"));
                client.ReceiveTimeout = 10000;
                Assert.Equal(4, client.GetStream().Read(b, 0, 4));
            }
        }
    }

    /// <summary>The same account signs in from another client; the next heartbeat signs this one out.</summary>
    private static void SignInElsewhere()
    {
        // This is cleared first so that the wait below sees only the error from this second
        // sign-in.
        UserInfo.ErrorInfo = null;
        // Signs player1 in directly on the service as another client would; code 0 means it was
        // accepted.
        Assert.Equal(0, (int)Call("/vni/v1/login", "username=player1&password=pass1&version=AB-CD")["code"]);
        // The client only finds out at its next heartbeat, when it records error 10080 in
        // ErrorInfo.
        Assert.True(WaitFor(() => UserInfo.ErrorInfo != null && UserInfo.ErrorInfo.Contains("10080"), 15));
        // Gives the client time to finish clearing its session after it sets the error, before
        // user id and offline flag are checked.
        System.Threading.Thread.Sleep(500);
        JObject error = JObject.Parse(App.GetErrorInfo());
        Assert.Equal("账号已经在其他客户端登录", (string)error["ErrorParams"]);
        Assert.Equal(0u, UserInfo.UserId);
        Assert.True(WebUtil.NeedOffline);
    }

    [Fact]
    public void HeartbeatUploadsTrafficUntilASecondSignInElsewhereEndsTheSession()
    {
        TcpListener game = GameServer();
        // Both intervals drop to 1 s so traffic uploads and heartbeats happen within the waits;
        // finally puts back 300, the value from the shared setup.
        Service.SendInterval = 1;
        WebUtil.ClientWebHeartbeatInterval = 1;
        try
        {
            // A heartbeat from an earlier sign-in keeps the traffic interval it was started with; this ends it.
            Assert.Equal(42, SignIn("player1", "pass1"));
            SignInElsewhere();

            Assert.Equal(42, SignIn("player1", "pass1"));
            Assert.Equal(1, Speedup.StartSpeedup(101));
            GameConnects(game);
            // At least the four ping bytes went out through the speedup.
            Assert.True(Speedup.SendByte() >= 4);
            // The count is taken here so the wait below can prove that a newer heartbeat arrived.
            int heartbeats = (int)State()["heartbeats"];
            // The traffic goes up every SendInterval second while acceleration runs.
            Assert.True(WaitFor(() => (double)State()["trafficUpload"] + (double)State()["trafficDownload"] > 0, 15));
            Assert.True(WaitFor(() => (int)State()["heartbeats"] > heartbeats, 10));
            Assert.Equal(10001u, UserInfo.UserId);

            SignInElsewhere();
            // Being signed out from elsewhere also stops the running speedup.
            Assert.False(Speedup.IsSpeedingup);
        }
        finally
        {
            Service.SendInterval = 300;
            WebUtil.ClientWebHeartbeatInterval = 300;
            game.Stop();
            SignOut();
        }
    }

    [Fact]
    public void NetworkStatusTestFillsNetWorkReturnInfoAndUploadsTheRoutes()
    {
        TcpListener game = GameServer();
        Assert.Equal(42, SignIn("player1", "pass1"));
        try
        {
            // 1 turns network reporting on; 0 later turns it off and empties the result, and
            // finally turns it back on for later tests.
            Assert.True(App.SetNetWorkReturnInfo(1));
            Assert.Equal(1, Speedup.StartSpeedup(101));
            // The first connection picks the entrance the worker then pings.
            GameConnects(game);
            // The worker pings once a second and reports after 10 samples per route.
            Assert.True(WaitFor(() => App.NetWorkReturnInfo() != "", 30));
            JObject info = JObject.Parse(App.NetWorkReturnInfo());
            // Everything is on loopback, so no loss is expected and both delays stay below 1000.
            Assert.Equal(0, (double)info["recvPackageLossRate"]);
            Assert.Equal(0, (double)info["sendPackageLossRate"]);
            Assert.True((double)info["Gateway"] < 1000 && (double)info["Game"] < 1000);
            // Each period (at least 30 s) the per-route results go to the service.
            Assert.True(WaitFor(() => State()["networkStatus"].Any(), 30));
            JObject status = (JObject)State()["networkStatus"].First();
            Assert.Equal("10001", (string)status["userId"]);
            // jsonFlowgroup holds JSON as a string inside the record, so it is parsed a second
            // time.
            Assert.Equal("127.0.0.1", (string)JArray.Parse((string)status["jsonFlowgroup"])[0]["EntranceIpString"]);

            Assert.True(App.SetNetWorkReturnInfo(0));
            Assert.Equal("", App.NetWorkReturnInfo());
        }
        finally
        {
            App.SetNetWorkReturnInfo(1);
            game.Stop();
            SignOut();
        }
    }

    [Fact]
    public void LoggerWritesTheFileAndSendsInfoErrorAndPathLogs()
    {
        string marker = Guid.NewGuid().ToString("N");
        // Only Init runs here with no sign-in, so logging must work without a session; Unload in
        // finally undoes it.
        Assert.Equal(1, App.Init(SpeedupMode.Lsp, Service.BaseUrl));
        try
        {
            Logger.LogInfo(0, "info " + marker);
            Logger.LogError(1007, "error " + marker, new Exception("boom"));
            Logger.SendToPath("{\"path\":\"C:/game/" + marker + ".exe\",\"swingtime\":1,\"coverderivetime\":2,\"helper\":\"h\",\"launcher\":3,\"rhwnd\":4}");

            // Each line of the log file is encrypted on its own, so lines are decrypted one at a
            // time.
            Assert.Contains(File.ReadAllLines(Bribetro.LogFile).Select(l => MyString.Decrypt(l)), l => l.EndsWith("::info " + marker));
            // The log worker started by Init sends both queues every second.
            Assert.True(WaitFor(() => State()["infoLogs"].Any(l => ((string)l["message"]).Contains("info " + marker)), 15));
            Assert.True(WaitFor(() => State()["errorLogs"].Any(l => (int)l["type"] == 1007 && ((string)l["err"]).Contains("error " + marker)), 15));
            Assert.Contains(State()["pathLogs"], l => (string)l["path"] == "C:/game/" + marker + ".exe" && (string)l["launcher"] == "3");
        }
        finally
        {
            Unload();
        }
    }

    [Fact]
    public void StatusYYAndNetworkInfoCallsReachTheService()
    {
        Assert.Equal(42, SignIn("player1", "pass1"));
        try
        {
            // The current game is set before the report calls below.
            UserInfo.CurrentGameId = 101;
            Assert.Equal(1, Speedup.L3_SendChinesizeType(101));
            Assert.Equal(1, Speedup.Send_YY_Info(101, 5555));
            // Each call above returned 1 and posted a report: speedupStatus carries the game id
            // and injection carries the YY number.
            JToken reports = State()["reports"];
            Assert.Contains(reports, r => (string)r["path"] == "/vni/v1/speedupStatus" && (string)r["gameid"] == "101");
            Assert.Contains(reports, r => (string)r["path"] == "/vni/v1/injection" && (string)r["yyno"] == "5555");
            Assert.Equal(0, App.ReturnNewYY());

        }
        finally
        {
            SignOut();
        }
    }
}
