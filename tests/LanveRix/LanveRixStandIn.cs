using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using LanveRix.API;
using LanveRix.Constants;
using LanveRix.Utils;
using NaTools.Tools;
using Newtonsoft.Json.Linq;
using ServiceWeb;
using SolteTia;
using Stubs.RelayServer;
using Tests.SolteTia;
using Xunit;

/// <summary>
/// LanveRix keeps its settings and session in static fields (the base URL is picked once per
/// process), so all LanveRix tests share one ServiceWeb stand-in, one relay stand-in and the
/// engine of the SolteTia tests, and run one at a time.
/// </summary>
[CollectionDefinition("LanveRix", DisableParallelization = true)]
public class LanveRixCollection { }

public static class LanveRixStandIn
{
    private static readonly object initLock = new object();
    private static Service service;
    public static RelayServer Relay;

    public static Service Service
    {
        get
        {
            lock (initLock)
            {
                if (service == null)
                {
                    // The SolteTia tests' settings: loopback probe, no system changes, a test pipe name.
                    Assert.NotNull(Engine.Fd);
                    Relay = new RelayServer();
                    Service s = new Service(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceWeb.json"));
                    s.Start(0, 0);
                    Bribetro.LogFile = Path.Combine(Path.GetTempPath(), "LanveRix-" + Guid.NewGuid().ToString("N") + ".log");
                    Url.LogServerIp = "127.0.0.1";
                    Url.LogServerPort = s.LogPort;
                    Url.LogServerDomain = "127.0.0.1:" + s.HttpPort;
                    Url.MyIp = s.BaseUrl + "/ip";
                    App.LogSendInterval = 1;
                    WebUtil.ClientWebHeartbeatInterval = 300;
                    // netsh is a Windows command; StartSpeedup runs it, so the folder holding its
                    // stand-in goes first on PATH.
                    string win = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "win");
                    Environment.SetEnvironmentVariable("PATH", win + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                    service = s;
                }
                return service;
            }
        }
    }

    /// <summary>Init in LSP mode and sign in; returns the login code.</summary>
    public static int SignIn(string name, string password)
    {
        // Game 101's entrance, the relay's TCP stream and DNS ports, and a free local DNS port.
        Service.Games[0]["entrance"][0]["port"] = new JArray(Relay.EntrancePort);
        BribetroFD.TcpStreamPortList = new[] { Relay.StreamPort };
        BribetroFD.DnsServerPort = Relay.DnsPort;
        BribetroFD.LocalDnsPort = Engine.FreeUdpPort();
        Assert.Equal(1, App.Init(LanveRix.Models.SpeedupMode.Lsp, Service.BaseUrl));
        return App.Login(name, password, "1.0.0.0", LanveRix.Models.Language.Chinese);
    }

    public static void SignOut()
    {
        Unload();
        App.Logout();
    }

    /// <summary>
    /// The engine's LSP workers see an unload only within a second; a Load before that (as the
    /// next test may do, in any mode) leaves them on their old sockets. So each unload waits.
    /// </summary>
    public static void Unload()
    {
        App.Unload();
        Thread.Sleep(1500);
    }

    /// <summary>A test's own call to the stand-in, encoded like the client's.</summary>
    public static JObject Call(string path, string form)
    {
        using (WebClient w = new WebClient())
        {
            w.Encoding = Encoding.UTF8;
            w.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return JObject.Parse(MyString.Decrypt(w.UploadString(Service.BaseUrl + path, "data=" + MyString.Encrypt(form))));
        }
    }

    public static JObject State()
    {
        using (WebClient w = new WebClient())
        {
            return JObject.Parse(w.DownloadString(Service.BaseUrl + "/test/state"));
        }
    }

    /// <summary>Waits up to the given seconds for the condition.</summary>
    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            if (condition()) return true;
            Thread.Sleep(200);
        }
        return condition();
    }
}
