/*
 * Unit tests for the NaTools helpers: the string cipher, registry values, DNS name reading, server
 * id packing, entrance port probing, file hashes and checked downloads. The network tests use
 * loopback only, with a UDP echo thread or a LocalHttp server, and temp files have random names.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NaTools.Tools;
using Xunit;

public class NaToolsTests
{
    [Fact]
    public void EncryptDecryptRoundTrip()
    {
        // The text contains non-ASCII characters, so the round trip must keep multi-byte text
        // intact.
        string s = "uid=1&name=测试";
        Assert.NotEqual(s, MyString.Encrypt(s));
        Assert.Equal(s, MyString.Decrypt(MyString.Encrypt(s)));
    }

    [Fact]
    public void DecryptRejectsMalformedInput()
    {
        // Each malformed input gives the empty string instead of an exception.
        Assert.Equal("", MyString.Decrypt("x"));
        Assert.Equal("", MyString.Decrypt("ZZabcd"));
        Assert.Equal("", MyString.Decrypt("MAzzabcd"));
    }

    [Fact]
    public void RegistryWriteThenRead()
    {
        string key = "Test" + Guid.NewGuid().ToString("N");
        // A key that was never written reads back as the empty string.
        Assert.Equal("", MyRegistry.Read(key));
        Assert.True(MyRegistry.Write(key, "value 1"));
        Assert.Equal("value 1", MyRegistry.Read(key));
    }

    [Fact]
    public void ReadDomainStringFollowsBackwardPointersOnly()
    {
        // "a.bc" at 0, then "x" + pointer to 0 at 6
        byte[] packet = { 1, (byte)'a', 2, (byte)'b', (byte)'c', 0, 1, (byte)'x', 0xC0, 0 };
        StringBuilder sb = new StringBuilder();
        // The return value is the number of bytes the name takes at that offset: labels 1+1 and
        // 1+2 plus the final zero make 6.
        Assert.Equal(6, sysFuns.ReadDomainString(packet, 0, sb));
        Assert.Equal("a.bc", sb.ToString());

        sb.Clear();
        // The count is 1+1 for "x" plus 2 pointer bytes, 4 in all; the bytes it points back to are
        // not counted.
        Assert.Equal(4, sysFuns.ReadDomainString(packet, 6, sb));
        Assert.Equal("x.a.bc", sb.ToString());

        // a pointer to itself or forward is refused, and so is a label that runs past the end
        byte[] loop = { 0xC0, 0 };
        // A refused name returns 0.
        Assert.Equal(0, sysFuns.ReadDomainString(loop, 0, new StringBuilder()));
        byte[] cut = { 5, (byte)'a', 0 };
        // The label claims 5 bytes but only 2 follow it.
        Assert.Equal(0, sysFuns.ReadDomainString(cut, 0, new StringBuilder()));
    }

    [Fact]
    public void OutNodeServerIdToBytesPacksTwoNumbers()
    {
        // "3-2" packs 3 into the high 16 bits and 2 into the low 16, 0x00030002, in BitConverter's
        // byte order.
        Assert.Equal(BitConverter.GetBytes((uint)0x00030002), sysFuns.OutNodeServerIdToBytes("3-2"));
        // A part that is not a number, or a missing dash, gives zero.
        Assert.Equal(BitConverter.GetBytes(0u), sysFuns.OutNodeServerIdToBytes("3-x"));
        Assert.Equal(BitConverter.GetBytes(0u), sysFuns.OutNodeServerIdToBytes("3"));
    }

    [Fact]
    public void SelectEntrancePortSkipsDnsAndTakesTheAnsweringPort()
    {
        using (UdpClient entrance = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            int port = ((IPEndPoint)entrance.Client.LocalEndPoint).Port;
            new Thread(() =>
            {
                try
                {
                    IPEndPoint from = null;
                    byte[] probe = entrance.Receive(ref from);
                    // The thread answers only a probe whose second 32-bit value is 100, with 12
                    // bytes whose first two values are 12 and 101.
                    if (BitConverter.ToUInt32(probe, 4) != 100) return;
                    byte[] reply = new byte[12];
                    Array.Copy(BitConverter.GetBytes(12), 0, reply, 0, 4);
                    Array.Copy(BitConverter.GetBytes(101), 0, reply, 4, 4);
                    entrance.Send(reply, reply.Length, from);
                }
                catch { }
            }) { IsBackground = true }.Start();

            // Port 53 is skipped, so the only port that answers is returned.
            Assert.Equal(port, sysFuns.SelectEntrancePort("127.0.0.1", new JArray(53, port)));
        }
    }

    [Fact]
    public void FileHashes()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "hello");
        // These are the known MD5 and SHA-1 of "hello", in uppercase hex.
        Assert.Equal("5D41402ABC4B2A76B9719D911017C592", MyMD5.MyMD5File(file));
        Assert.Equal("AAF4C61DDCC5E8A2DABEDE0F3B482CD9AEA9434D", MySha1.MySha1File(file));
        // A missing file gives the empty string.
        Assert.Equal("", MyMD5.MyMD5File(file + ".missing"));
    }

    [Fact]
    public void DownloadFileChecksSha1()
    {
        using (var web = new LocalHttp((m, p, h, b) => p == "/f.txt" ? LocalHttp.Text("hello") : null))
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // If the hash does not match, the call returns false and no file is left behind.
            Assert.False(sysFuns.DownloadFile(web.Url + "/f.txt", file, "0000"));
            Assert.False(File.Exists(file));
            // The lowercase SHA-1 of "hello" is accepted.
            Assert.True(sysFuns.DownloadFile(web.Url + "/f.txt", file, "aaf4c61ddcc5e8a2dabede0f3b482cd9aea9434d"));
            Assert.Equal("hello", File.ReadAllText(file));
            // A path the server does not serve fails even without a hash.
            Assert.False(sysFuns.DownloadFile(web.Url + "/none", file + "2", null));
        }
    }

    [Fact]
    public void DownLoadFileAsyncReportsCompletion()
    {
        using (var web = new LocalHttp((m, p, h, b) => LocalHttp.Text("abc")))
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var done = new ManualResetEventSlim();
            object state = null;
            // The callback gets the same info object back as UserState.
            var info = new DownLoadFileInfo("f", web.Url + "/f", file, null, (s, e) => { state = e.UserState; done.Set(); });
            MyDownLoadFlie.DownLoadFile(info);
            Assert.True(done.Wait(15000));
            Assert.Same(info, state);
            Assert.Equal("abc", File.ReadAllText(file));
        }
    }
}
