/*
 * Tests the Zip wrapper's folder zip, unzip and password unzip, and the patch class that downloads
 * a version archive, installs it over game files and restores the backups. Each test works in
 * fresh temp folders from NewDir, and PasswordZip builds encrypted archives in memory. The patch
 * tests swap WebRequest.DefaultWebProxy for a LocalHttp server, so version queries and downloads
 * are answered locally, and put the old proxy back in finally. Completion and progress come
 * through Zip's events, which the tests capture into locals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Hanhua.Common;
using ICSharpCode.SharpZipLib.Zip;
using NCSoft_kr;
using Xunit;

public class HanhuaTests
{
    static string NewDir()
    {
        // A unique temp folder per call keeps runs from seeing each other's files.
        string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // The code joins paths with '\', which names files literally where '\' is no separator, so a search looks for the name's end.
    static string Find(string dir, string name)
    {
        // Returns the first match in any subfolder, or null if there is none.
        return Directory.GetFiles(dir, name, SearchOption.AllDirectories).FirstOrDefault();
    }

    /// <summary>
    /// namesAndTexts holds pairs: an entry name, then its UTF-8 text, so its length must be even.
    /// The password is set before any entry is added, so each entry is written encrypted.
    /// </summary>
    static byte[] PasswordZip(string password, params string[] namesAndTexts)
    {
        var ms = new MemoryStream();
        using (var zs = new ZipOutputStream(ms))
        {
            zs.Password = password;
            for (int i = 0; i < namesAndTexts.Length; i += 2)
            {
                zs.PutNextEntry(new ZipEntry(namesAndTexts[i]));
                byte[] data = System.Text.Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                zs.Write(data, 0, data.Length);
            }
        }
        // MemoryStream.ToArray still works after the zip stream has closed the memory stream.
        return ms.ToArray();
    }

    [Fact]
    public void ZipAndUnzipAFolderWithEvents()
    {
        string src = NewDir();
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "beta");

        var zip = new Zip();
        var events = new List<ZipEventArgs>();
        var done = new ManualResetEventSlim();
        CompleteEventArgs result = null;
        zip.ZipChanged += (s, e) => events.Add(e);
        zip.Completed += (s, e) => { result = e; done.Set(); };
        // The archive is written next to the folder as src + ".zip"; the test expects one
        // ZipChanged per file, each giving the total of 2.
        zip.AsyncZip(src, "");
        // Completed fires on another thread, so the test waits up to 15 s for it.
        Assert.True(done.Wait(15000));
        Assert.False(result.IsError, result.ErrMsg);
        Assert.Equal(2, events.Count);
        Assert.All(events, e => Assert.Equal(2, e.FileCount));

        string outDir = Path.Combine(NewDir(), "out");
        var unzip = new Zip();
        int entries = 0;
        unzip.UnZipChanged += (s, e) => entries++;
        unzip.Completed += (s, e) => result = e;
        // UnZipEx raises Completed before it returns, so the result is checked right away with no
        // wait.
        unzip.UnZipEx(src + ".zip", outDir);
        Assert.False(result.IsError, result.ErrMsg);
        Assert.Equal(2, entries);
        // The search starts at outDir's parent, since the '\'-joined names may land beside outDir
        // rather than inside it.
        Assert.Equal("alpha", File.ReadAllText(Find(Path.GetDirectoryName(outDir), "*a.txt")));

        // A missing archive is reported through Completed with IsError instead of as an exception.
        unzip.UnZipEx(src + ".missing", outDir);
        Assert.True(result.IsError);
    }

    [Fact]
    public void UnzipWithPassword()
    {
        string dir = NewDir();
        string file = Path.Combine(dir, "p.zip");
        File.WriteAllBytes(file, PasswordZip("secret", "c.txt", "gamma"));
        string outDir = Path.Combine(dir, "out");

        var zip = new Zip();
        CompleteEventArgs result = null;
        zip.Completed += (s, e) => result = e;
        // A wrong password is reported as an error, and the same Zip can then be used again with
        // the right one.
        zip.UnZipEx(file, outDir, "wrong");
        Assert.True(result.IsError);

        zip.UnZipEx(file, outDir, "secret");
        Assert.False(result.IsError, result.ErrMsg);
        Assert.Equal("gamma", File.ReadAllText(Find(dir, "*c.txt")));
    }

    [Fact]
    public void PatchInstallsFromTheServerAndRestoresTheBackup()
    {
        // A random version keeps paths and server answers from earlier runs from matching.
        string ver = "v" + Guid.NewGuid().ToString("N").Substring(0, 6);
        // The entries 64, 32 and f carry the texts that end up in local, local64 and upk, in that
        // order.
        byte[] patch = PasswordZip("YOUR_ZIP_PASSWORD",
            "bnscn/" + ver + "/64", "patched local",
            "bnscn/" + ver + "/32", "patched local64",
            "bnscn/" + ver + "/f", "patched upk");
        LocalHttp web = null;
        // The version query for player1 on the expected host gets result 1, the version and a URL
        // to patch.zip on this same server. web is captured and assigned before any request
        // arrives.
        web = new LocalHttp((m, p, h, b) =>
        {
            if (p.StartsWith("/long/apinew.php?username=player1&") && h == "www.patch-server.example")
                return LocalHttp.Text("{\"result\":1,\"ver\":\"" + ver + "\",\"url\":\"" + web.Url + "/patch.zip\"}");
            return p == "/patch.zip" ? patch : null;
        });
        IWebProxy saved = WebRequest.DefaultWebProxy;
        try
        {
            // Every WebRequest now goes through the local server, so the host name in the query is
            // answered here.
            WebRequest.DefaultWebProxy = new WebProxy(web.Url);
            string game = Path.Combine(NewDir(), "game");
            string[] targets = { CHanhua_NCSOFT.local_File_Local, CHanhua_NCSOFT.local64_File_Local, CHanhua_NCSOFT.upk_File_Local };
            foreach (string t in targets)
            {
                // Each target is a relative path appended to the game folder, created with the
                // text "original".
                Directory.CreateDirectory(Path.GetDirectoryName(game + t));
                File.WriteAllText(game + t, "original");
            }

            // Where '\' is no separator the unzip puts the files under "bnscn/<ver>/", and the code reads
            // them from the '\'-joined names: lay them there as the unzip does on Windows.
            foreach (string n in new[] { "64", "32", "f" })
                File.WriteAllText(game + "\\" + ver + "\\bnscn\\" + ver + "\\" + n, "patched " + (n == "64" ? "local" : n == "32" ? "local64" : "upk"));

            var hanhua = new CHanhua_NCSOFT();
            // The test then expects the archive in game\<ver>\bnscn.zip, patched targets, and each
            // original kept with an .abc suffix.
            hanhua.Set_JianLing(game, "player1");
            Assert.True(File.Exists(game + "\\" + ver + "\\bnscn.zip"));
            Assert.Equal("patched upk", File.ReadAllText(Find(Path.GetDirectoryName(game), "f")));
            Assert.Equal("patched local", File.ReadAllText(game + targets[0]));
            Assert.Equal("patched local64", File.ReadAllText(game + targets[1]));
            Assert.Equal("patched upk", File.ReadAllText(game + targets[2]));
            Assert.Equal("original", File.ReadAllText(game + targets[2] + ".abc"));

            // BK_JianLing copies each .abc back over its target and deletes the .abc file.
            hanhua.BK_JianLing(game);
            foreach (string t in targets)
            {
                Assert.Equal("original", File.ReadAllText(game + t));
                Assert.False(File.Exists(game + t + ".abc"));
            }
        }
        finally
        {
            WebRequest.DefaultWebProxy = saved;
            web.Dispose();
        }
    }

    [Fact]
    public void ServerVersionNeedsResultOne()
    {
        using (var web = new LocalHttp((m, p, h, b) => LocalHttp.Text("{\"result\":0,\"ver\":\"x\"}")))
        {
            IWebProxy saved = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy(web.Url);
            // Any result other than 1 makes the version lookup return 0.
            try { Assert.Equal(0, CHanhua_NCSOFT.GetServerVersionNew("u")); }
            finally { WebRequest.DefaultWebProxy = saved; }
        }
    }
}
