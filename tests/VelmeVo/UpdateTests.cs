/*
 * Runs the update steps against a local HTTP server in a per-test directory: the constructor
 * points the static list and log paths of mDefine into it, and Dispose deletes it. The tests cover
 * which lines of a remote MD5 list are chosen, the failure when the list cannot be fetched, and a
 * hash-checked download that is retried once on mismatch.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using VelmeVo;
using VelmeVo.Update;
using Xunit;

namespace Tests.VelmeVoProgram
{
    /// <summary>
    /// The update step the program runs at start (UpdateView.Work): the file list, the MD5 check
    /// and the checked download, against a local HTTP server. These classes hold no WPF type.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        // Update paths are relative to the working directory, as in the program.
        private readonly string dir = "vvupdate_" + Guid.NewGuid().ToString("N");

        public UpdateTests()
        {
            Directory.CreateDirectory(dir);
            // These fields are static, so they reach every later service call.
            mDefine.Path_LocalGetUpdateFileListFile = Path.Combine(dir, "FileMd5.inf");
            mDefine.Path_LocalUpdateLog = Path.Combine(dir, "BoxUpdate.log");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Uppercase hex without dashes, the form the list and the Md5 field are compared
                // in.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        [Fact]
        public void FileListHoldsOnlyChangedAllowedFiles()
        {
            File.WriteAllText(Path.Combine(dir, "same.txt"), "same");
            File.WriteAllText(Path.Combine(dir, "changed.txt"), "old");
            // same.txt already matches, blocked.exe is left out though it is in both lists,
            // other.dll has no allowed ending, and lines without a bar, with .. or rooted are
            // dropped.
            string list = string.Join("\n",
                Md5("same") + "|" + dir + "/same.txt",
                Md5("new") + "|" + dir + "/changed.txt",
                Md5("new") + "|" + dir + "/missing.txt",
                Md5("new") + "|" + dir + "/blocked.exe",
                Md5("new") + "|" + dir + "/other.dll",
                "no separator here",
                Md5("new") + "|../outside.txt",
                Md5("new") + "|/rooted.txt");
            using (LocalHttp http = new LocalHttp((m, path, h, b) => path == "/list/FileMd5.inf" ? LocalHttp.Text(list) : null))
            {
                var files = UpdateFileService.GetUpdateFileList(http.Url + "/list/FileMd5.inf", http.Url + "/client",
                    new[] { "blocked.exe" }, new[] { ".txt", "blocked.exe" });

                // Results keep list order, and each URL is the client base, a slash and the path.
                Assert.Equal(new[] { dir + "/changed.txt", dir + "/missing.txt" }, files.Select(f => f.Path).ToArray());
                Assert.Equal(http.Url + "/client/" + dir + "/changed.txt", files[0].Url);
                Assert.Equal(Md5("new"), files[0].Md5);
            }
            // The MD5 check works on a copy and removes it.
            Assert.False(File.Exists(Path.Combine(dir, "changed.txt") + mDefine.GET_UPDATE_FILE_LIST_TEMP_POSTFIX));
        }

        [Fact]
        public void FileListThatCannotBeFetchedThrows()
        {
            // The handler answers no path, so the list fetch fails.
            using (LocalHttp http = new LocalHttp((m, path, h, b) => null))
            {
                Assert.ThrowsAny<Exception>(() => UpdateFileService.GetUpdateFileList(http.Url + "/FileMd5.inf", http.Url,
                    new string[0], new[] { "*" }));
            }
        }

        [Fact]
        public void DownloadIsCheckedAgainstItsMd5AndRetriedOnce()
        {
            string target = Path.Combine(dir, "file.bin");
            using (LocalHttp http = new LocalHttp((m, path, h, b) => LocalHttp.Text(path == "/good" ? "payload" : "tampered")))
            {
                Assert.True(DownloadService.HttpDownload(http.Url + "/good", target, Md5("payload")));
                Assert.Equal("payload", File.ReadAllText(target));
                Assert.False(File.Exists(target + ".temp"));

                // /bad serves other bytes, so the hash fails; two GETs mean one retry before
                // false.
                Assert.False(DownloadService.HttpDownload(http.Url + "/bad", target, Md5("payload")));
                Assert.Equal(2, http.Requests.Count(r => r.StartsWith("GET /bad")));
            }
        }
    }
}
