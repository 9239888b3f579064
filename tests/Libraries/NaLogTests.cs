/*
 * Checks mLog's two upload paths and its log file. Init takes a user id, a client version, a TCP
 * endpoint for info entries and an HTTP URL for errors. Info entries arrive over TCP as encrypted
 * pieces, each after "info=", while errors are posted with a body of "info=" plus encrypted text.
 * Both decrypt to uid, client_version and a URL-encoded details field. After Stop, the file next
 * to the binaries must contain only encrypted lines, and those lines decrypt to level-tagged
 * messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using NaLog;
using NaTools.Tools;
using Xunit;

public class NaLogTests
{
    [Fact]
    public void InfoAndErrorAreWrittenEncryptedAndUploaded()
    {
        string marker = Guid.NewGuid().ToString("N");
        string errorBody = null;
        var errors = new System.Threading.ManualResetEventSlim();
        TcpListener info = new TcpListener(IPAddress.Loopback, 0);
        info.Start();
        using (var web = new LocalHttp((m, p, h, body) =>
        {
            // The first 5 characters, "info=", are skipped before the rest is decrypted; only the
            // post with this run's marker is kept.
            if (MyString.Decrypt(body.Substring(5)).Contains(marker)) { errorBody = body; errors.Set(); }
            return LocalHttp.Text("ok");
        }))
        {
            mLog.Init(7, "1.2.3", "127.0.0.1", ((IPEndPoint)info.LocalEndpoint).Port, web.Url + "/log/error");
            try
            {
                mLog.Info("info " + marker);
                mLog.Error("error " + marker);

                string infoEntry = null;
                using (TcpClient c = info.AcceptTcpClient())
                {
                    c.ReceiveTimeout = 10000;
                    NetworkStream ns = c.GetStream();
                    StringBuilder sb = new StringBuilder();
                    byte[] buf = new byte[65536];
                    DateTime end = DateTime.Now.AddSeconds(15);
                    // Entries can arrive split across reads, so all text is kept and split again
                    // after each read until the marker's entry decrypts or 15 s pass.
                    while (infoEntry == null && DateTime.Now < end)
                    {
                        int n = ns.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        sb.Append(Encoding.UTF8.GetString(buf, 0, n));
                        infoEntry = sb.ToString().Split(new[] { "info=" }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(MyString.Decrypt).FirstOrDefault(s => s.Contains(marker));
                    }
                }
                Assert.NotNull(infoEntry);
                Assert.StartsWith("uid=7&client_version=1.2.3&", infoEntry);
                Assert.Contains("&details=" + HttpUtility.UrlEncode("info " + marker), infoEntry);

                Assert.True(errors.Wait(15000));
                Assert.StartsWith("info=", errorBody);
                Assert.Contains("&details=" + HttpUtility.UrlEncode("error " + marker), MyString.Decrypt(errorBody.Substring(5)));
            }
            finally
            {
                // Stopping the logger and the listener comes before the file is read below.
                mLog.Stop();
                info.Stop();
            }
        }

        // Mono refuses a second handle on the log file while mLog holds it, so another process reads it.
        var cat = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cat", "\"" + AppDomain.CurrentDomain.BaseDirectory + "WaiwanLog.log\"") { UseShellExecute = false, RedirectStandardOutput = true });
        string[] lines = cat.StandardOutput.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // No line is in plain text; each matching line only shows the marker and its level tag
        // after decrypting.
        Assert.DoesNotContain(lines, l => l.Contains(marker));
        Assert.Contains(lines, l => MyString.Decrypt(l).Contains("[INFO ]: info " + marker));
        Assert.Contains(lines, l => MyString.Decrypt(l).Contains("[ERROR]: error " + marker));
    }
}
