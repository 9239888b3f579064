/*
 * Holds the configuration and record types used by the BribetroFD partial class, plus its helper
 * routines. The helpers cover DNS block-rule lookup, running external commands, an in-memory JSON
 * log buffer, and conversion of exit-node IDs to and from bytes. They also cover a reversible
 * string scrambler, probing for a responsive entrance port over UDP and TCP, writing capture
 * records, clamping the TCP MSS, parsing DNS names and reporting traffic. SendPacket frames data
 * behind an 8-byte header that is filled in only when GetBytes is called. Shared lists are guarded
 * by LogListLock, BlockRulesDnsListLock and CapturePacketFSLock, and MyRnd supplies all
 * randomness.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Runtime.CompilerServices;
using NaTools.Tools.DataType;

namespace SolteTia
{
    public partial class BribetroFD
    {
        #region 数据结构

        /// <summary>
        /// One rule inside a flow group, held as four text fields; how each string is matched is
        /// decided by the code that consumes it.
        /// </summary>
        public class RulesItem
        {
            /// <summary>
            /// 进程名
            /// </summary>
            public string ProcessName;

            /// <summary>
            /// 主机名规则
            /// </summary>
            public string Host;

            /// <summary>
            /// 端口规则
            /// </summary>
            public string Port;

            /// <summary>
            /// 协议规则
            /// </summary>
            public string Protocol;


            /// <summary>
            /// 构造函数
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public RulesItem()
            {
                // All four strings start empty instead of null, so string methods can be called on
                // a rule whose fields were never assigned.
                ProcessName = "";
                Host = "";
                Port = "";
                Protocol = "";
            }
        }

        /// <summary>
        /// An entrance server address with its candidate ports; SelectEntrancePort shrinks PortList
        /// in place to a single chosen port, or to an empty list on error.
        /// </summary>
        public class EntranceServer
        {
            /// <summary>
            /// IP地址
            /// </summary>
            public string ServerIp;

            /// <summary>
            /// 端口列表
            /// </summary>
            public List<int> PortList;


            /// <summary>
            /// 构造函数
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public EntranceServer()
            {
                ServerIp = "";
                // PortList starts as an empty list, which SelectEntrancePort treats as an error
                // and reports through its catch block.
                PortList = new List<int>();
            }
        }

        /// <summary>
        /// An exit server entry, holding only an address string and a NAT IP string.
        /// </summary>
        public class ExitServer
        {
            /// <summary>
            /// 地址
            /// </summary>
            public string Addr;

            /// <summary>
            /// NAT IP
            /// </summary>
            public string NatIp;


            /// <summary>
            /// 构造函数
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public ExitServer()
            {
                // Both strings default to empty rather than null.
                Addr = "";
                NatIp = "";
            }
        }

        /// <summary>
        /// Configuration for one flow group: its limits, identifiers, relay level, probe IP,
        /// entrance and exit server lists and contained rules.
        /// </summary>
        public class FlowGroupRulesItem
        {
            /// <summary>
            /// 流ID
            /// </summary>
            public uint FlowId;

            /// <summary>
            /// 上传限速值(字节/秒)
            /// </summary>
            public ushort UploadLimit;

            /// <summary>
            /// 下载限速值(字节/秒)
            /// </summary>
            public ushort DownloadLimit;

            /// <summary>
            /// 规则分组ID
            /// </summary>
            public uint FlowGroupId;

            /// <summary>
            /// 规则分组的偏移量
            /// </summary>
            public uint FlowGroupOffset;

            /// <summary>
            /// 根据偏移量生成的中继级别
            /// </summary>
            public byte FlowGroupLevel;

            /// <summary>
            /// 用于探测网关节点连通性的IP
            /// </summary>
            public string TestPingIp;

            /// <summary>
            /// 入口服务器列表
            /// </summary>
            public List<EntranceServer> EntranceServerList;

            /// <summary>
            /// 出口服务器列表
            /// </summary>
            public List<ExitServer> ExitServerList;

            /// <summary>
            /// 包含的规则列表
            /// </summary>
            public List<RulesItem> RulesList;


            /// <summary>
            /// 构造函数
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public FlowGroupRulesItem()
            {
                // The three lists are created empty so a group with no servers or rules can be
                // iterated without null checks; the numeric fields keep their default of zero.
                TestPingIp = "";
                EntranceServerList = new List<EntranceServer>();
                ExitServerList = new List<ExitServer>();
                RulesList = new List<RulesItem>();
            }
        }

        /// <summary>
        /// A DNS rule that pairs a replacement name server IP with the list of domains it applies
        /// to.
        /// </summary>
        public class DnsRulesItem
        {
            /// <summary>
            /// 替代dns请求的目标域名服务器的IP地址
            /// </summary>
            public string DnsServerIp;

            /// <summary>
            /// 域名列表
            /// </summary>
            public List<string> DomainList;


            /// <summary>
            /// 构造函数
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public DnsRulesItem()
            {
                // Both members default to non-null empty values.
                DnsServerIp = "";
                DomainList = new List<string>();
            }
        }

        /// <summary>
        /// Per-interface DNS state; the constructor gives every reference field a non-null empty
        /// value, and IsDhcpNameServerEnabled defaults to false.
        /// </summary>
        private class InterfaceDnsServerConfig
        {
            public string InterfaceId;
            public string InterfaceName;
            public bool IsDhcpNameServerEnabled;
            public string[] NameServerList;
            public string SettedNameServer;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public InterfaceDnsServerConfig()
            {
                InterfaceId = "";
                InterfaceName = "";
                // An empty array rather than null, so callers can read its length or loop over it
                // directly.
                NameServerList = new string[0];
                SettedNameServer = "";
            }
        }

        /// <summary>
        /// Records one pending DNS exchange keyed by its 16-bit transaction ID, together with the
        /// endpoint that sent it.
        /// </summary>
        private class LspDnsExchange
        {
            public ushort TransactionID;
            public EndPoint RemoteEndPoint;
            public DateTime CreateTime;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public LspDnsExchange()
            {
                // CreateTime is stamped with local time when the record is constructed, so an
                // entry's age can be measured from its creation.
                CreateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// State for rebuilding one fragmented IP packet, identified by the IP ID plus the local
        /// and remote addresses, with progress tracked through TotalSize and ReceiveSize.
        /// </summary>
        private class LspIpReassemble
        {
            public ushort ID;
            public uint LocalIp;
            public uint RemoteIp;
            public byte[] IpPacket;
            public int IpHeaderSize;
            public int TotalSize;
            public int ReceiveSize;
            public DateTime CreateTime;


            [MethodImpl(MethodImplOptions.NoInlining)]
            public LspIpReassemble()
            {
                // 0x10000 + 1024 is 66560 bytes, which is room for the largest size a 16-bit IP
                // total-length field can express plus 1024 spare bytes.
                IpPacket = new byte[0x10000 + 1024];
                CreateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// One buffered log entry; AppendLog fills Content with a serialized JSON object.
        /// </summary>
        public class LogItem
        {
            /// <summary>
            /// 日志代码
            /// </summary>
            public int Code;

            /// <summary>
            /// 日志内容
            /// </summary>
            public string Content;


            /// <summary>
            /// 构造函数
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public LogItem()
            {
                // Code keeps its default of 0 unless set in an object initializer.
                Content = "";
            }
        }

        /// <summary>
        /// A packet waiting to be sent, held as one byte frame whose first 8 bytes are reserved for
        /// length and Type.
        /// </summary>
        private class SendPacket
        {
            /// <summary>
            /// Type is written into bytes 4 to 7 of the frame each time GetBytes runs, so it can be
            /// set after construction.
            /// </summary>
            public uint Type;
            private byte[] Data;


            /// <summary>
            /// 数据包：8字节包头、出口ID、限速值、流ID、中继级别、出口IP，之后是IP包。
            /// HasHeader 为 true 时 Buffer 开头带有驱动记录的8字节头，需跳过。
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public SendPacket(byte[] Buffer, uint BufferLength, FlowGroup FlowGroupBuffer, bool HasHeader)
            {
                // When the buffer carries the driver's 8-byte header, Skip drops it so that only
                // the IP packet is copied.
                int Skip = HasHeader ? 8 : 0;
                // Index is where the IP packet begins: 8 header bytes, the exit ID, a 4-byte
                // limit, a 4-byte flow ID, a 1-byte level and the exit IP; with a 4-byte ID and a
                // 4-byte IP this is 25.
                int Index = 8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length + 4 + 4 + 1 + FlowGroupBuffer.OutNodeServerBuffer.Ip.Length;
                // Packs upload into the high 16 bits and download into the low 16; for example
                // upload 100 and download 200 give 100 * 65536 + 200 = 6553800.
                uint StreamLimit = ((uint)FlowGroupBuffer.UploadLimit << 16) + FlowGroupBuffer.DownloadLimit;

                // The frame is sized as metadata plus the IP packet without its skipped header, so
                // BufferLength must count any driver header that is present.
                Data = new byte[Index + (int)BufferLength - Skip];
                Array.Copy(Buffer, Skip, Data, Index, (int)BufferLength - Skip);

                // The metadata fields are copied in the order used to compute Index, each at the
                // running sum of the preceding field widths; BitConverter writes them in machine
                // byte order.
                Array.Copy(FlowGroupBuffer.OutNodeServerBuffer.Id, 0, Data, 8, FlowGroupBuffer.OutNodeServerBuffer.Id.Length);
                Array.Copy(BitConverter.GetBytes(StreamLimit), 0, Data, 8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length, 4);
                Array.Copy(BitConverter.GetBytes(FlowGroupBuffer.FlowId), 0, Data, 8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length + 4, 4);
                Data[8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length + 4 + 4] = FlowGroupBuffer.FlowGroupLevel;
                Array.Copy(FlowGroupBuffer.OutNodeServerBuffer.Ip, 0, Data, 8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length + 4 + 4 + 1, FlowGroupBuffer.OutNodeServerBuffer.Ip.Length);
            }

            /// <summary>
            /// Builds a control frame that holds UTF-8 JSON text after the 8 reserved header bytes;
            /// Type keeps its default of 0 until the caller sets it.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public SendPacket(JObject JsonBuffer)
            {
                var ContentBuffer = System.Text.Encoding.UTF8.GetBytes(JsonBuffer.ToString());
                Data = new byte[8 + ContentBuffer.Length];
                Array.Copy(ContentBuffer, 0, Data, 8, ContentBuffer.Length);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public byte[] GetBytes()
            {
                // The length written here is the whole frame including the 8-byte header, which
                // SelectEntrancePort relies on when it checks that a reply's first int equals the
                // reply length.
                Array.Copy(BitConverter.GetBytes(Data.Length), 0, Data, 0, 4);
                Array.Copy(BitConverter.GetBytes(Type), 0, Data, 4, 4);
                return Data;
            }

            /// <summary>
            /// Reports the full frame length, the same value GetBytes writes into bytes 0 to 3.
            /// </summary>
            public int BytesLength
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return Data.Length;
                }
            }
        }
        #endregion


        #region 辅助函数

        /// <summary>
        /// 检查域名是否属于直接解析规则
        /// </summary>
        /// <param name="Domain">域名</param>
        /// <returns>命中的规则结构体</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BlockRulesDns CheckForBlockRulesDns(string Domain)
        {
            // Rules are checked in list order and the first rule with any matching domain is
            // returned, so earlier rules take precedence.
            int i;
            string result;

            // The whole scan runs under BlockRulesDnsListLock, so the list cannot change while it
            // is being searched.
            lock (BlockRulesDnsListLock)
            {
                for (i = 0; i < BlockRulesDnsList.Count; i++)
                {
                    result = BlockRulesDnsList[i].DomainList.Find(target=>
                    {
                        // A leading '*' turns the rest into a suffix: for "*x.com", "x.com"
                        // matches by equality and "abx.com" by EndsWith, while for "*.x.com" only
                        // names ending in ".x.com" match and "x.com" does not.
                        if (target[0] == '*')
                        {
                            if (Domain == target.Substring(1) || Domain.EndsWith(target.Substring(1)))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            // Without '*' the match is an exact, case-sensitive string comparison.
                            if (Domain == target)
                            {
                                return true;
                            }
                        }

                        return false;
                    });
                    if (result != null)
                    {
                        return BlockRulesDnsList[i];
                    }
                }

                // Returns null when no rule contains a matching domain.
                return null;
            }
        }


        /// <summary>
        /// 执行CMD命令，等待命令执行完毕，返回执行状态码
        /// </summary>
        /// <param name="Cmd">执行的命令</param>
        /// <param name="Args">命令的参数</param>
        /// <returns>命令执行状态码</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ExeCmd(string Cmd, string Args)
        {
            // When system changes are disabled, the command is only logged and 0 is returned, so
            // callers cannot tell a skipped command from one that succeeded.
            if (!ChangeSystemSettings)
            {
                AppendLog(0, "ExeCmd: " + Cmd + " " + Args, "ChangeSystemSettings=false");
                return 0;
            }
            Process ProcessBuffer = new Process();
            ProcessBuffer.StartInfo.FileName = Cmd;
            ProcessBuffer.StartInfo.Arguments = Args;
            // UseShellExecute must be false for the output redirection below to work; the window
            // settings keep the console hidden.
            ProcessBuffer.StartInfo.UseShellExecute = false;
            ProcessBuffer.StartInfo.RedirectStandardOutput = true;
            ProcessBuffer.StartInfo.RedirectStandardError = true;
            ProcessBuffer.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            ProcessBuffer.StartInfo.CreateNoWindow = true;
            ProcessBuffer.Start();

            // Standard output is read to its end first, then standard error, and each is logged
            // only if it contains non-whitespace text.
            var StdoutLog = ProcessBuffer.StandardOutput.ReadToEnd();
            if (!String.IsNullOrWhiteSpace(StdoutLog))
            {
                AppendLog(0, "ExeCmd: " + Cmd + " " + Args, StdoutLog);
            }

            var StderrLog = ProcessBuffer.StandardError.ReadToEnd();
            if (!String.IsNullOrWhiteSpace(StderrLog))
            {
                AppendLog(0, "ExeCmd: " + Cmd + " " + Args, StderrLog);
            }

            // WaitForExit runs after both streams are drained, so it returns only once the process
            // has finished.
            ProcessBuffer.WaitForExit();

            int ExitCode = 0;
            try
            {
                // If the exit code cannot be read, 0 is reported, the same value as success.
                ExitCode = ProcessBuffer.ExitCode;
            }
            catch
            {
                ExitCode = 0;
            }

            return ExitCode;
        }


        /// <summary>
        /// 追加日志项
        /// </summary>
        /// <param name="Code">日志代码</param>
        /// <param name="Title">日志标题</param>      
        /// <param name="Text">日志内容（包括详细的错误代码等）</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AppendLog(int Code, string Title, string Text = "")
        {
            // Entries are JSON with short keys: "a" is the local timestamp, "b" the title and "c"
            // the text with CRLF pairs turned into spaces, so one entry stays on one line.
            JObject JsonLog = new JObject();
            JsonLog["a"] = DateTime.Now;
            JsonLog["b"] = Title;
            JsonLog["c"] = Text.Replace("\r\n", " ");

            LogItem Item = new LogItem() { Code = Code, Content = JsonConvert.SerializeObject(JsonLog) };
            lock (LogListLock)
            {
                LogList.Add(Item);
                // The buffer is capped at 8192 entries; adding entry 8193 discards the oldest, so
                // the list behaves as a queue that drops from the front.
                if (LogList.Count > 8192)
                {
                    LogList.RemoveAt(0);
                }
            }
        }


        /// <summary>
        /// 追加错误日志项
        /// </summary>
        /// <param name="Code">日志代码</param>
        /// <param name="Title">日志标题</param>      
        /// <param name="Error">错误对象</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AppendLog(int Code, string Title, Exception Error)
        {
            try
            {
                // Any exception raised while formatting or storing the entry is swallowed, so
                // logging an error never throws into the caller's catch block.
                AppendLog(Code, Title, Error.ToString());
            }
            catch { }
        }


        /// <summary>
        /// 追加日志项
        /// </summary>
        /// <param name="Code">日志代码</param>
        /// <param name="JsonLog">日志对象</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AppendLog(int Code, JObject JsonLog)
        {
            // Stores an already-built JSON object as is, with no timestamp added and the same
            // 8192-entry cap.
            LogItem Item = new LogItem() { Code = Code, Content = JsonConvert.SerializeObject(JsonLog) };
            lock (LogListLock)
            {
                LogList.Add(Item);
                if (LogList.Count > 8192)
                {
                    LogList.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// 追加日志项并继续抛出异常
        /// </summary>
        /// <param name="Code">日志代码</param>
        /// <param name="Title">日志标题</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AppendLogAndThrowException(int Code, string Title)
        {
            // Logs first and then throws an exception whose message is the code and title, for
            // example "220: title".
            AppendLog(Code, Title);
            throw new Exception(Code.ToString() + ": " + Title);
        }

        /// <summary>
        /// 获取日志列表
        /// </summary>
        /// <returns>日志列表</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<LogItem> GetLog()
        {
            List<LogItem> LogListBuffer;
            bool lockTaken = false;
            try
            {
                // Swaps in a new empty list under the lock and hands the old one to the caller, so
                // each entry is returned by exactly one call and later appends go to the new list.
                Monitor.Enter(LogListLock, ref lockTaken);
                LogListBuffer = LogList;
                LogList = new List<LogItem>();
                return LogListBuffer;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(LogListLock);
            }
        }


        /// <summary>
        /// 出口节点服务器ID字符串转字节流
        /// </summary>
        /// <param name="OutNodeServerId">出口节点服务器ID</param>
        /// <returns>出口节点服务器ID</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] OutNodeServerIdToBytes(string OutNodeServerId)
        {
            // Parses an "i-j" string into one 32-bit value with i in the high 16 bits and j in the
            // low 16; "3-7" gives 3 * 65536 + 7 = 196615.
            uint BytesBuffer = 0;
            if (!String.IsNullOrWhiteSpace(OutNodeServerId))
            {
                String[] Array = OutNodeServerId.Split('-');
                if (Array.Length == 2)
                {
                    int i = 0;
                    int j = 0;
                    if (Int32.TryParse(Array[0], out i) && Int32.TryParse(Array[1], out j))
                    {
                        BytesBuffer = (uint)((i << 16) + j);
                    }
                }
            }

            // Empty, badly formed or non-numeric input leaves the value at 0, so it yields four
            // zero bytes instead of an error.
            return BitConverter.GetBytes(BytesBuffer);
        }


        /// <summary>
        /// 字节流转出口节点服务器ID字符串
        /// </summary>
        /// <param name="Bytes">出口节点服务器ID</param>
        /// <returns>出口节点服务器ID</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string BytesToOutNodeServerId(byte[] Bytes)
        {
            // Reads the high half at offset 2 and the low half at offset 0, which reverses
            // OutNodeServerIdToBytes on a little-endian machine: 196615 turns back into "3-7".
            var SecondPart = BitConverter.ToUInt16(Bytes, 2);
            return SecondPart + "-" + BitConverter.ToUInt16(Bytes, 0);
        }


        /// <summary>
        /// 获取伪随机字符填充序列
        /// </summary>
        /// <param name="Length">序列的长度</param>
        /// <returns>伪随机字符填充序列</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetRndString(int Length)
        {
            // Builds a string of the requested length by choosing characters at random from a
            // fixed alphabet; zero or a negative length yields an empty string.
            string str = "PUj1Qw9gSJdh2XuiDCBHrM4T3U8FEqW5p7Z6inaROKsbNvYlzZIL";
            string Buffer1 = "";
            for (int i = 0; i < Length; i++)
            {
                Buffer1 += str[MyRnd.Next(str.Length)];
            }
            return Buffer1;
        }


        /// <summary>
        /// 加密序列
        /// </summary>
        /// <param name="Buffer">待加密的字符串</param>
        /// <returns>加密后的字符串</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string RndEncrypt(string Buffer)
        {
            try
            {
                string result = "";
                int i = 0;
                // Scrambles by inverting every UTF-8 byte and Base64-encoding the result; for "ab"
                // the bytes 0x61 0x62 become 0x9E 0x9D, which encode as "np0=".
                byte[] RawBuffer = System.Text.Encoding.UTF8.GetBytes(Buffer);
                for (i = 0; i < RawBuffer.Length; i++)
                {
                    RawBuffer[i] = (byte)(~RawBuffer[i]);
                }
                result = Convert.ToBase64String(RawBuffer);

                int j;
                // The '=' padding is removed and its count is recorded by a prefix from
                // RndDecryptTable: "np0=" has one '=' at index 3, so j = 4 - 3 = 1, and the result
                // is RndDecryptTable[1] followed by "np0".
                if ((i = result.IndexOf('=')) != -1)
                {
                    j = result.Length - i;
                    result = result.Substring(0, i);
                    result = RndDecryptTable[j] + result;
                }
                else
                {
                    result = RndDecryptTable[0] + result;
                }

                // k is between 1 and 10; RndEncryptTable[k] is followed by k random characters, so
                // the prefix entry also tells the decoder how many filler characters to skip.
                int k = MyRnd.Next(1, 11);
                result = RndEncryptTable[k] + GetRndString(k) + result;

                return result;
            }
            catch (Exception ex)
            {
                // On failure the error is logged with code 400 and an empty string is returned.
                AppendLog(400, "RndEncrypt 内部异常", ex);
                return "";
            }
        }


        /// <summary>
        /// 解密序列
        /// </summary>
        /// <param name="Buffer">待解密的字符串</param>
        /// <returns>解密后的字符串</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string RndDecrypt(string Buffer)
        {
            // Reverses RndEncrypt: it strips the outer prefix and the filler, reads the padding
            // prefix, restores '=' padding, decodes Base64 and inverts each byte; any mismatch
            // returns an empty string.
            try
            {
                int i = 0, j;
                string result = "";

                if (Buffer.Length < 2)
                {
                    return "";
                }
                // 表中的前缀长度不一，按各自长度匹配
                j = Array.FindIndex(RndEncryptTable, target => { return Buffer.StartsWith(target); });
                if (j == -1)
                {
                    return "";
                }

                // Skips the matched RndEncryptTable entry plus j filler characters, because the
                // table index used during encryption equals the filler length.
                Buffer = Buffer.Substring(RndEncryptTable[j].Length + j);

                if (Buffer.Length < 2)
                {
                    return "";
                }
                j = Array.FindIndex(RndDecryptTable, target => { return Buffer.StartsWith(target); });
                if (j == -1)
                {
                    return "";
                }

                // j is now the number of '=' removed during encryption; they are added back, for
                // example "np0" with j = 1 becomes "np0=".
                Buffer = Buffer.Substring(RndDecryptTable[j].Length) + "".PadRight(j, '=');
                // Further padding brings the length up to a multiple of 4 and adds nothing when it
                // is already a multiple, because a result of 4 is reset to 0.
                j = 4 - Buffer.Length % 4;
                j = (j >= 4 ? 0 : j);
                Buffer = Buffer + "".PadRight(j, '=');

                byte[] RawBuffer = Convert.FromBase64String(Buffer);

                for (i = 0; i < RawBuffer.Length; i++)
                {
                    RawBuffer[i] = (byte)(~RawBuffer[i]);
                }

                result = System.Text.Encoding.UTF8.GetString(RawBuffer);

                return result;
            }
            catch (Exception ex)
            {
                // Malformed Base64 or any other failure is logged with code 410 and yields an
                // empty string.
                AppendLog(410, "RndDecrypt 内部异常", ex);
                return "";
            }
        }


        /// <summary>
        /// 选择可用的入口端口并覆盖原列表
        /// </summary>
        /// <param name="EntranceServerBuffer">入口服务器</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectEntrancePort(EntranceServer EntranceServerBuffer)
        {
            try
            {
                // An empty or null port list is treated as an error, so the catch block logs it
                // and leaves PortList as a new empty list.
                if (EntranceServerBuffer.PortList == null || EntranceServerBuffer.PortList.Count == 0)
                {
                    throw new Exception("至少需要传入一个入口端口");
                }
                // A random port is kept as the fallback before probing starts, because the loop
                // removes every port it tries.
                int OldPort = EntranceServerBuffer.PortList[MyRnd.Next(EntranceServerBuffer.PortList.Count)];

                var ClientBuffer = new UdpClient();
                ClientBuffer.ExclusiveAddressUse = true;
                IOControlSocketForReceiveFrom(ClientBuffer.Client);
                // Both socket buffers are set to 131072 bytes.
                ClientBuffer.Client.SendBufferSize = 131072;
                ClientBuffer.Client.ReceiveBufferSize = 131072;

                IPEndPoint Remote = null;
                var JsonRequestPacket = new JObject();
                // The probe is a type-100 frame holding a small JSON body; a valid reply must be a
                // type-101 frame.
                JsonRequestPacket["a"] = "1";
                SendPacket RequestPacket = new SendPacket(JsonRequestPacket);
                RequestPacket.Type = 100;
                // Ports are tried in random order, and each one is removed from the list as it is
                // taken, so each is probed at most once.
                while (EntranceServerBuffer.PortList.Count > 0)
                {
                    int i = MyRnd.Next(EntranceServerBuffer.PortList.Count);
                    int NewPort = EntranceServerBuffer.PortList[i];
                    EntranceServerBuffer.PortList.RemoveAt(i);

                    // Port 53 is never probed, though it can still be returned as the fallback.
                    if (NewPort != 53)
                    {
                        // The probe is sent twice, 100 ms apart, and then replies are awaited for
                        // up to 1 second, polling every 100 ms while nothing is available.
                        ClientBuffer.Send(RequestPacket.GetBytes(), RequestPacket.BytesLength, EntranceServerBuffer.ServerIp, NewPort);
                        Thread.Sleep(100);
                        ClientBuffer.Send(RequestPacket.GetBytes(), RequestPacket.BytesLength, EntranceServerBuffer.ServerIp, NewPort);

                        DateTime dt1 = DateTime.Now;
                        while (DateTime.Now.Subtract(dt1).TotalSeconds < 1)
                        {
                            if (ClientBuffer.Available > 0)
                            {
                                byte[] ResponseBytes = ClientBuffer.Receive(ref Remote);
                                // A reply is accepted only if it is longer than 8 bytes, its first
                                // int equals its own length and its second int is 101; other
                                // datagrams are read and ignored.
                                if (ResponseBytes.Length > 8 && BitConverter.ToInt32(ResponseBytes, 0) == ResponseBytes.Length && BitConverter.ToInt32(ResponseBytes, 4) == 101)
                                {
                                    // On success PortList holds only the port that answered.
                                    EntranceServerBuffer.PortList.Clear();
                                    EntranceServerBuffer.PortList.Add(NewPort);
                                    return;
                                }
                            }
                            else
                            {
                                Thread.Sleep(100);
                            }
                        }
                    }
                }
                // When no port answers, PortList is reduced to the fallback chosen before probing.
                EntranceServerBuffer.PortList.Clear();
                EntranceServerBuffer.PortList.Add(OldPort);
            }
            catch (Exception ex)
            {
                AppendLog(220, "入口端口选择内部错误", ex);
                // After any exception PortList becomes a new empty list, which callers can check
                // to detect failure.
                EntranceServerBuffer.PortList = new List<int>();
                return;
            }
        }


        /// <summary>
        /// 选择TCP所使用的入口端口
        /// </summary>
        /// <param name="InNodeServerBuffer">入口服务器</param>
        /// <returns>是否执行成功</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SelectEntrancePortForTcpStream(InNodeServer InNodeServerBuffer)
        {
            // Starts the connect attempts on a pool thread and polls PortForTcpStream every 10 ms;
            // it returns true as soon as that field is non-zero and false after about 5 seconds.
            ThreadPool.QueueUserWorkItem(new WaitCallback(SelectEntrancePortForTcpStreamWorker), InNodeServerBuffer);
            DateTime dt1 = DateTime.Now;
            while (true)
            {
                // A non-zero value already present before the call makes this return true at once,
                // so the field needs to be 0 when a fresh selection is wanted.
                if (InNodeServerBuffer.PortForTcpStream != 0)
                {
                    return true;
                }
                if (DateTime.Now.Subtract(dt1).TotalSeconds > 5)
                {
                    // After a timeout the worker keeps running and may still set PortForTcpStream
                    // later.
                    return false;
                }
                Thread.Sleep(10);
            }
        }


        /// <summary>
        /// 选择TCP中继服务使用的出入站端口，该方法为异步处理的实现
        /// </summary>
        /// <param name="StateInfo">入口服务器</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectEntrancePortForTcpStreamWorker(object StateInfo)
        {
            InNodeServer InNodeServerBuffer = StateInfo as InNodeServer;
            if (InNodeServerBuffer == null) return;
            // Works on a copy of TcpStreamPortList, so removing tried ports leaves the shared list
            // untouched.
            List<int> TempPortList = new List<int>(TcpStreamPortList);
            while (TempPortList.Count > 0)
            {
                int i = MyRnd.Next(TempPortList.Count);
                var NewPort = TempPortList[i];
                TempPortList.RemoveAt(i);
                try
                {
                    // The first port that accepts a TCP connection is chosen; a refused or failed
                    // connection throws and moves on to the next random port.
                    new TcpClient(InNodeServerBuffer.Ip, NewPort);
                    InNodeServerBuffer.PortForTcpStream = NewPort;
                    break;
                }
                catch (Exception ex)
                {
                    // Each failed port adds a code-230 log entry; if every port fails,
                    // PortForTcpStream is left unchanged.
                    AppendLog(230, "选择TCP中继服务使用的出入站端口时发生异常", ex);
                    continue;
                }
            }
        }


        /// <summary>
        /// 抓取数据包
        /// </summary>
        /// <param name="IpPacket">数据包</param>
        /// <param name="StartIndex">数据开始位置</param>
        /// <param name="Length">数据长度</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CapturePacket(byte[] IpPacket, int StartIndex, int Length)
        {
            // Nothing is recorded unless the component is started and a capture stream is open.
            if (!IsStarted)
            {
                return;
            }
            bool lockTaken = false;
            try
            {
                Monitor.Enter(CapturePacketFSLock, ref lockTaken);
                if (CapturePacketFS != null)
                {
                    byte[] Buffer = new byte[16];
                    // ts is the time elapsed since DT1970 in UTC; the seconds and the microsecond
                    // remainder are taken from it, so 12.345678 s gives 12 and 345678.
                    var ts = DateTime.UtcNow.Subtract(DT1970);
                    Array.Copy(BitConverter.GetBytes((Int32)ts.TotalSeconds), 0, Buffer, 0, 4);
                    Array.Copy(BitConverter.GetBytes((Int32)((ts.TotalSeconds * 1000000) % 1000000)), 0, Buffer, 4, 4);
                    // The 16-byte record header holds seconds, microseconds, captured length and
                    // original length, the layout of a pcap record header; both lengths are the
                    // same because the whole packet is written.
                    Array.Copy(BitConverter.GetBytes(Length), 0, Buffer, 8, 4);
                    Array.Copy(BitConverter.GetBytes(Length), 0, Buffer, 12, 4);

                    // The header and the packet are written under one lock, so records from
                    // concurrent callers cannot interleave.
                    CapturePacketFS.Write(Buffer, 0, Buffer.Length);
                    CapturePacketFS.Write(IpPacket, StartIndex, Length);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(CapturePacketFSLock);
            }
        }


        /// <summary>
        /// 修改TCP数据包的MSS值
        /// </summary>
        /// <param name="IpPacket">数据包</param>
        /// <param name="StartIndex">数据开始位置</param>
        /// <param name="Length">数据长度</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChangeTcpMSS(byte[] IpPacket, int StartIndex, int Length)
        {
            try
            {
                int i = StartIndex;
                // Only packets whose IP protocol byte is 6, which is TCP, are handled; all others
                // are left untouched.
                if (IpPacket[i + 9] != 6)
                {
                    return;
                }
                bool ChangeFlag = false;
                // A zero IP identification field is replaced with two bytes taken from the
                // encoding of a random double, and the packet is marked as changed.
                if (IpPacket[i + 4] == 0 && IpPacket[i + 5] == 0)
                {
                    Array.Copy(BitConverter.GetBytes(MyRnd.NextDouble()), 0, IpPacket, i + 4, 2);
                    ChangeFlag = true;
                }

                // The IP header length is the IHL nibble times 4, and the TCP header length is the
                // data-offset nibble times 4; 20 bytes or fewer means there are no TCP options to
                // scan.
                int IpHeaderSize = (IpPacket[i] & 0xF) * 4;
                i += IpHeaderSize;
                int TcpHeaderSize = ((IpPacket[i + 12] & 0xF0) >> 4) * 4;
                if (TcpHeaderSize <= 20)
                {
                    return;
                }

                // Options are scanned only when the SYN flag (0x02) is set, because the MSS option
                // is carried in SYN segments.
                if ((IpPacket[i + 13] & 0x2) != 0)
                {
                    i += 20;
                    TcpHeaderSize -= 20;

                    int j = 0;
                    UInt16 MSS = 0;
                    while (TcpHeaderSize > 0)
                    {
                        // Option kinds 0 and 1 take one byte each, so the scan advances by one.
                        if (IpPacket[i] == 0 || IpPacket[i] == 1)
                        {
                            i++;
                            TcpHeaderSize--;
                            continue;
                        }
                        else if (IpPacket[i] == 2)
                        {
                            // The MSS value is big-endian; anything above 1312 is rewritten as
                            // 0x05 0x20, which equals 1312.
                            MSS = (UInt16)((IpPacket[i + 2] << 8) + IpPacket[i + 3]);
                            if (MSS > 1312)
                            {
                                IpPacket[i + 2] = 0x5;
                                IpPacket[i + 3] = 0x20;
                                ChangeFlag = true;
                            }
                            // Every other option advances by its own length byte, so the loop ends
                            // once the remaining option bytes reach zero or below.
                            j = IpPacket[i + 1];
                            i += j;
                            TcpHeaderSize -= j;
                        }
                        else
                        {
                            j = IpPacket[i + 1];
                            i += j;
                            TcpHeaderSize -= j;
                        }
                    }
                }

                if (ChangeFlag)
                {
                    // When a change was made, a copy of the packet is passed to the driver through
                    // DeviceIoControl and the copy it returns is written back over the original
                    // bytes.
                    var TempBuffer = new byte[Length];
                    Array.Copy(IpPacket, StartIndex, TempBuffer, 0, Length);
                    uint DeviceIoControlTemp = 0;
                    DeviceIoControl(HandleBribetroFD, 1507450, null, 0, TempBuffer, (uint)TempBuffer.Length, ref DeviceIoControlTemp, IntPtr.Zero);
                    Array.Copy(TempBuffer, 0, IpPacket, StartIndex, Length);
                }
            }
            catch { }
        }



        /// <summary>
        /// 读取DNS数据包中的域名字符串
        /// </summary>
        /// <param name="Buffer">数据包</param>
        /// <param name="Index">域名的开始位置</param>
        /// <param name="sb">域名字符串收集器</param>
        /// <param name="SubCount">递归计数器</param>
        /// <returns>域名信息的长度</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadDomainString(byte[] Buffer, int Index, System.Text.StringBuilder sb, int SubCount = 0)
        {
            // Guards against compression pointers that refer back to each other by throwing once
            // the recursion depth passes 100.
            if (SubCount > 100)
            {
                throw new Exception("域名解析嵌套过深");
            }

            // result counts only the bytes the name occupies at its starting position: each label
            // adds 1 plus its length, the final zero adds 1, and a compression pointer adds 2 and
            // ends the scan.
            int result = 0;
            int LabelOctet = 0;
            while (Index < Buffer.Length)
            {
                LabelOctet = Buffer[Index];
                if (LabelOctet == 0)
                {
                    result++;
                    if (sb.Length > 0)
                    {
                        sb.Length -= 1;
                    }
                    break;
                }
                else if ((LabelOctet & 0xC0) == 0x00)
                {
                    // A label that runs past the buffer returns 0, though any labels already
                    // appended stay in sb.
                    if (Index + 1 + LabelOctet > Buffer.Length)
                    {
                        result = 0;
                        break;
                    }
                    Index++;
                    result++;
                    sb.Append(System.Text.Encoding.ASCII.GetString(Buffer, Index, LabelOctet));
                    Index += LabelOctet;
                    result += LabelOctet;
                    sb.Append(".");
                }
                else if ((LabelOctet & 0xC0) == 0xC0)
                {
                    // A pointer keeps its low 14 bits as an absolute offset into the message; 3
                    // "www" followed by C0 0C returns 6 and appends the name found at offset 12.
                    if (Index + 1 >= Buffer.Length)
                    {
                        result = 0;
                        break;
                    }
                    result += 2;
                    Index = ((LabelOctet & 0x3F) << 8) + Buffer[Index + 1];
                    // The recursive result is ignored, because only this position's bytes count
                    // toward the length, while the pointed-to labels are still appended to sb.
                    ReadDomainString(Buffer, Index, sb, SubCount + 1);
                    break;
                }
                else
                {
                    // The reserved label prefixes 0x40 and 0x80 are treated as malformed and
                    // return 0.
                    result = 0;
                    break;
                }
            }

            return result;
        }


        /// <summary>
        /// 获取流量统计数据
        /// </summary>
        /// <param name="Count">获取对象的数量</param>
        /// <returns>流量统计数据</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<TrafficInfo> GetTrafficInfo(int Count)
        {
            List<TrafficInfo> TrafficInfoListBuffer = new List<TrafficInfo>();
            // Returns an empty list, without resetting anything, while the component is not
            // started.
            if (!IsStarted)
            {
                return TrafficInfoListBuffer;
            }

            for (int i = 0; i < TrafficInfoList.Count; i++)
            {
                TrafficInfoList[i].TotalTrafficAmount = TrafficInfoList[i].UploadTrafficAmount + TrafficInfoList[i].DownloadTrafficAmount;
            }
            // Entries are sorted by upload plus download, highest first, after each total has been
            // refreshed.
            var TrafficInfoListByOrderBy = TrafficInfoList.OrderByDescending(target => { return target.TotalTrafficAmount; }).ToList();

            for (int i = 0; i < TrafficInfoListByOrderBy.Count; i++)
            {
                if (i < Count)
                {
                    // The top Count entries are deep-copied through a JSON round trip, so later
                    // counter resets do not change the returned objects; a Count of zero or less
                    // returns an empty list.
                    TrafficInfoListBuffer.Add(JsonConvert.DeserializeObject<TrafficInfo>(JsonConvert.SerializeObject(TrafficInfoListByOrderBy[i])));
                }
                // The indexes cover the full length of TrafficInfoList, so every entry's counters
                // are reset to zero and stamped with the current time, including entries beyond
                // Count.
                TrafficInfoList[i].UploadTrafficAmount = 0;
                TrafficInfoList[i].DownloadTrafficAmount = 0;
                TrafficInfoList[i].LastUploadTime = DateTime.Now;
            }
            return TrafficInfoListBuffer;
        }

        /// <summary>
        /// 获取入口服务器IP
        /// </summary>
        /// <param name="FlowGroupId">流程分组ID</param>
        /// <returns>入口服务器IP</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetEntranceIp(uint FlowGroupId)
        {
            // Throws when no flow group has the ID, and returns an empty string when the group has
            // no entrance server assigned.
            var FlowGroupBuffer = FlowGroupList.Find(target => { return target.FlowGroupId == FlowGroupId; });
            if (FlowGroupBuffer == null)
            {
                throw new Exception("指定的流程分组不存在 " + FlowGroupId);
            }

            if (FlowGroupBuffer.InNodeServerBuffer != null)
            {
                return FlowGroupBuffer.InNodeServerBuffer.Ip;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 获取出口服务器IP
        /// </summary>
        /// <param name="FlowGroupId">流程分组ID</param>
        /// <returns>出口服务器IP</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetExitIp(uint FlowGroupId)
        {
            // Same lookup as GetEntranceIp but returns the exit server's IpString; it throws for
            // an unknown ID and returns an empty string when no exit server is assigned.
            var FlowGroupBuffer = FlowGroupList.Find(target => { return target.FlowGroupId == FlowGroupId; });
            if (FlowGroupBuffer == null)
            {
                throw new Exception("指定的流程分组不存在 " + FlowGroupId);
            }

            if (FlowGroupBuffer.OutNodeServerBuffer != null)
            {
                return FlowGroupBuffer.OutNodeServerBuffer.IpString;
            }
            else
            {
                return "";
            }
        }
        #endregion

    }
}
