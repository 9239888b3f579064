/*
 * Tests SDK_L3 client calls against LocalHttp servers on loopback. Each test points
 * mDefine.WebBaseUrl, or the server list, at a local server whose handler inspects the request and
 * builds the reply. Requests are expected as an info= body that MyString.Decrypt turns into a
 * query string. Replies are JSON passed through MyString.Encrypt, so Form and Reply mirror that
 * wire format. The SDK's settings are static mDefine fields, so each test sets every field it
 * relies on before calling in.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;
using NaTools.Tools;
using SDK_L3;
using SDK_L3.Log;
using SDK_L3.network;
using SDK_L3.Services.FirstUsed;
using Xunit;

// One class: the SDK keeps its settings in the static mDefine, so these tests must not run in parallel.
public class SDKL3Tests
{
    /// <summary>
    /// Checks that the body begins with info=, skips those five characters, decrypts the rest and
    /// parses it as URL-encoded pairs. A body without the prefix fails the assertion inside the
    /// handler.
    /// </summary>
    static NameValueCollection Form(string body)
    {
        Assert.StartsWith("info=", body);
        return HttpUtility.ParseQueryString(MyString.Decrypt(body.Substring(5)));
    }

    /// <summary>
    /// Serializes the object to JSON text, encrypts it and returns the UTF-8 bytes, which LocalHttp
    /// sends as a 200 body.
    /// </summary>
    static byte[] Reply(object o) { return LocalHttp.Text(MyString.Encrypt(JObject.FromObject(o).ToString())); }

    [Fact]
    public void StartStoresTheFlowIdAndRefusesABadCode()
    {
        // Mutable, so the same server first answers success and later an error code; the handler
        // closure reads it on every request.
        string code = "0";
        using (var web = new LocalHttp((m, p, h, b) =>
        {
            NameValueCollection f = Form(b);
            // A null answer makes LocalHttp reply 404, so a request with the wrong path, uid or
            // gid never gets the flowId reply.
            if (p != "/api/start" || f["uid"] != "42" || f["gid"] != "9") return null;
            return code == "0" ? Reply(new { code = 0, result = new { flowId = "777", config = new { } } })
                               : Reply(new { code = 5, msg = "no game" });
        }))
        {
            mDefine.WebBaseUrl = web.Url;
            mDefine.g_UserId = "42";
            mDefine.GameId = "9";
            netStart.Start();
            Assert.Equal("777", mDefine.FlowId);

            code = "5";
            // With code 5, the expected exception message is the reply's msg field.
            Assert.Equal("no game", Assert.Throws<Exception>(() => netStart.Start()).Message);
        }
    }

    [Fact]
    public void PostRetriesOnceThenFails()
    {
        int calls = 0;
        // Every request gets plaintext that cannot be decrypted into JSON. Interlocked keeps the
        // count right because each connection is served on its own thread.
        using (var web = new LocalHttp((m, p, h, b) => { Interlocked.Increment(ref calls); return LocalHttp.Text("not encrypted json"); }))
        {
            mDefine.WebBaseUrl = web.Url;
            // ExEnd is expected to give up with null after exactly two requests: the first one and
            // a single retry.
            Assert.Null(netEnd.ExEnd(1));
            Assert.Equal(2, calls);
            // GetTimestamp against the same failing server must throw its own message instead of
            // returning.
            Assert.Equal("GetTimestamp Error", Assert.Throws<Exception>(() => Timestamp.GetTimestamp()).Message);
        }
    }

    [Fact]
    public void ListSendsTheWanIpAndNeedsEntranceAndExit()
    {
        using (var ip = new LocalHttp((m, p, h, b) => LocalHttp.Text("当前 IP：127.1.2.3 来自于：测试")))
        {
            // Runs before the API server exists, so the WAN IP is already known when IoList builds
            // its form.
            sysFuns.GetWanIp(ip.Url + "/");
        }
        string exit = "127.0.1.1";
        NameValueCollection sent = null;
        using (var web = new LocalHttp((m, p, h, b) =>
        {
            sent = Form(b);
            return Reply(new { code = 0, result = new { entrance = "127.0.2.2", exit = exit } });
        }))
        {
            mDefine.WebBaseUrl = web.Url;
            Assert.Equal("127.0.1.1", netIOList.IoList("3", "0")["result"]["exit"].ToString());
            Assert.Equal("127.1.2.3", sent["clientip"]);
            Assert.Equal("3", sent["flowLevel"]);

            // A single space must count as an empty exit, so IoList is expected to throw with exit
            // is null in the message.
            exit = " ";
            Assert.Contains("exit is null", Assert.Throws<Exception>(() => netIOList.IoList("3", "0")).Message);
        }
    }

    [Fact]
    public void ApplicationLogIsWrittenAndErrorsAreReported()
    {
        // A random marker keeps the log directory and the log lines unique to this run.
        string marker = Guid.NewGuid().ToString("N");
        var got = new ManualResetEventSlim();
        string entry = null;
        using (var web = new LocalHttp((m, p, h, b) =>
        {
            // Only client-error bodies are kept. The five-character info= prefix is cut and the
            // rest is decrypted as one string, not parsed as a form.
            if (p == "/api/client-error") { entry = MyString.Decrypt(b.Substring(5)); got.Set(); }
            return Reply(new { code = 0 });
        }))
        {
            mDefine.WebBaseUrl = web.Url;
            // Ends with a separator because the log file path is built by appending
            // Application.log directly.
            mDefine.ApplicationPath = Path.Combine(Path.GetTempPath(), marker) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(mDefine.ApplicationPath);
            mDefine.BuildDebug = false;
            SDK_Log.AppendApplicationLog(0, "plain " + marker);
            // Code 12 with details is the entry expected to be reported; the code 0 entry is
            // expected to stay local.
            SDK_Log.AppendApplicationLog(12, "failure " + marker, "details");
            SDK_Log.SendApplicationLog();

            // After empty lines are dropped, exactly one encrypted line must remain, and it holds
            // both tab-separated entries.
            string[] lines = File.ReadAllLines(mDefine.ApplicationPath + "Application.log").Where(l => l.Length > 0).ToArray();
            Assert.Single(lines);
            string text = MyString.Decrypt(lines[0]);
            Assert.Contains("\t0\tplain " + marker, text);
            Assert.Contains("\t12\tfailure " + marker, text);

            // Reporting may happen on another thread, so the test waits up to 15 seconds for the
            // handler to signal.
            Assert.True(got.Wait(15000));
            Assert.EndsWith("^^", entry);
            // The report is JSON followed by two caret characters, which are cut off before
            // parsing.
            JObject error = JObject.Parse(entry.Substring(0, entry.Length - 2));
            Assert.Equal(12, error["errorCode"].Value<int>());
            Assert.Contains("failure " + marker, error["errorInfo"].ToString());
            Assert.DoesNotContain("plain " + marker, entry);
        }
    }

    [Fact]
    public void FirstUseSetsVersionAndPicksTheFirstServerWithTheFileList()
    {
        // bad answers every path with text that has neither a file list nor an IP. good answers
        // /hezi/FileMd5.inf with a file list and any other path with an IP page.
        using (var bad = new LocalHttp((m, p, h, b) => LocalHttp.Text("nothing here")))
        using (var good = new LocalHttp((m, p, h, b) => p == "/hezi/FileMd5.inf" ? LocalHttp.Text("games.json|abc") : LocalHttp.Text("IP：127.9.8.7 x")))
        {
            FirstUsedService.GetClientVersionAndClientMac("2.5.0.1");
            Assert.Equal("2.5.0.1", mDefine.ClientVersion);

            mDefine.Web_Server_L3 = false;
            mDefine.WanIpUrl = good.Url + "/ip";
            mDefine.WebUrlList = new[] { "127.0.0.1:" + bad.Port, "127.0.0.1:" + good.Port };
            // Called directly on the test thread. With bad listed first, the expected pick is
            // good, the first entry that serves the file list, and ClientIp is read from WanIpUrl.
            FirstUsedService.ThreadSelectBestWebBaseUrlWorker();
            Assert.Equal(good.Url, mDefine.WebBaseUrl);
            Assert.Equal("127.9.8.7", mDefine.ClientIp);

            mDefine.WebUrlList = new[] { "127.0.0.1:" + bad.Port };
            FirstUsedService.ThreadSelectBestWebBaseUrlWorker();
            // When no entry serves the file list, the single listed entry is still expected to
            // become WebBaseUrl.
            Assert.Equal(bad.Url, mDefine.WebBaseUrl);
        }
    }
}
