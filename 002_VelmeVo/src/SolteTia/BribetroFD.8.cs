/*
 * Defines the data types this partial class passes around: a parser that turns a raw DNS message
 * into header fields, question records and, for responses, answer records, plus plain records for
 * entry and exit servers, flow groups, speed-test results, per-process socket and UDP exchanges,
 * block rules and traffic statistics. Apart from DnsPacket, the types hold no logic beyond
 * constructors that pre-fill strings, lists and buffers. Objects link by reference: exchanges
 * point to their FlowGroup, a FlowGroup lists its InNodeServer and OutNodeServer entries, a ping
 * result points to the InNodeServer it measured, and LspSocketExchange points to its TrafficInfo.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.ServiceProcess;
using System.IO.Pipes;
using System.Web;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;
using NaTools.Tools.DataType;

namespace SolteTia
{
    public partial class BribetroFD
    {
        /// <summary>
        /// Parsed view of one DNS message; callers check Status before trusting the header fields
        /// and lists.
        /// </summary>
        class DnsPacket
        {
            /// <summary>
            /// Status becomes 1 only when the header, every question and, for responses, every
            /// answer were read. Input shorter than 12 bytes, a nonzero opcode or zero questions
            /// returns early with Status 0. Any exception, for example an index running past the
            /// end of a truncated packet, is swallowed, so Status stays 0 and the fields keep
            /// whatever was filled before the throw.
            /// </summary>
            public DnsPacket(byte[] Bytes, int Index, int Length)
            {
                this.QuestionList = new List<DnsQuestion>();
                this.AnswerList = new List<DnsAnswer>();
                try
                {
                    if (Length < 12)
                    {
                        return;
                    }
                    byte[] TempByteArray = new byte[Length];
                    // The copy makes offset 0 the start of the message, so the fixed 12-byte
                    // header sits at offsets 0 to 11 whatever Index the caller passed.
                    Array.Copy(Bytes, Index, TempByteArray, 0, Length);
                    // Two-byte fields are big-endian: bytes 0x12 and 0x34 give 0x1234, which is
                    // 4660.
                    TransactionID = (ushort)((TempByteArray[0] << 8) + TempByteArray[1]);
                    // Byte 2 packs QR, a four-bit opcode, AA, TC and RD. For 0x81 (129): 129 & 128
                    // gives Response 1, (129 & 120) >> 3 gives OpCode 0, and 129 & 1 gives
                    // RecursionDesired 1.
                    Response = (byte)((TempByteArray[2] & 128) >> 7);
                    OpCode = (byte)((TempByteArray[2] & 120) >> 3);
                    Authoritative = (byte)((TempByteArray[2] & 4) >> 2);
                    Truncated = (byte)((TempByteArray[2] & 2) >> 1);
                    RecursionDesired = (byte)(TempByteArray[2] & 1);
                    // Byte 3 packs RA, the Z bit, AD, CD and a four-bit reply code; 0x83 gives
                    // RecursionAvailable 1 and ReplyCode 3.
                    RecursionAvailable = (byte)((TempByteArray[3] & 128) >> 7);
                    Z = (byte)((TempByteArray[3] & 64) >> 6);
                    AnswerAuthenticated = (byte)((TempByteArray[3] & 32) >> 5);
                    NonAuthenticatedData = (byte)((TempByteArray[3] & 16) >> 4);
                    ReplyCode = (byte)(TempByteArray[3] & 15);
                    Questions = (ushort)((TempByteArray[4] << 8) + TempByteArray[5]);
                    AnswerRRs = (ushort)((TempByteArray[6] << 8) + TempByteArray[7]);
                    AuthorityRRs = (ushort)((TempByteArray[8] << 8) + TempByteArray[9]);
                    AdditionalRRs = (ushort)((TempByteArray[10] << 8) + TempByteArray[11]);
                    // Only the standard query opcode 0 has its question and answer sections
                    // parsed.
                    if (OpCode != 0)
                    {
                        return;
                    }
                    if (Questions == 0)
                    {
                        return;
                    }
                    StringBuilder TempStringBuilder = new StringBuilder();
                    // Index is reused as an offset into the copy; the question section starts
                    // right after the 12-byte header.
                    Index = 12;
                    // Each question is a name followed by a two-byte type and a two-byte class;
                    // the loop runs until the Questions count from the header is reached.
                    while (QuestionList.Count < Questions)
                    {
                        DnsQuestion TempDnsQuestion = new DnsQuestion();
                        TempStringBuilder.Length = 0;
                        // The count ReadDomainString returns is added to Index, so the type and
                        // class are read from just past the name.
                        Index += ReadDomainString(TempByteArray, Index, TempStringBuilder, 0);
                        TempDnsQuestion.Name = TempStringBuilder.ToString();
                        TempDnsQuestion.Type = (ushort)((TempByteArray[Index] << 8) + TempByteArray[Index + 1]);
                        Index += 2;
                        TempDnsQuestion.Class = (ushort)((TempByteArray[Index] << 8) + TempByteArray[Index + 1]);
                        Index += 2;
                        QuestionList.Add(TempDnsQuestion);
                    }
                    // Answers are read only for responses. The authority and additional sections
                    // are never walked, so AuthorityRRs and AdditionalRRs stay header counts only.
                    if (Response == 1)
                    {
                        while (AnswerList.Count < AnswerRRs)
                        {
                            DnsAnswer TempDnsAnswer = new DnsAnswer();
                            TempStringBuilder.Length = 0;
                            Index += ReadDomainString(TempByteArray, Index, TempStringBuilder, 0);
                            TempDnsAnswer.Name = TempStringBuilder.ToString();
                            TempDnsAnswer.Type = (ushort)((TempByteArray[Index] << 8) + TempByteArray[Index + 1]);
                            Index += 2;
                            TempDnsAnswer.Class = (ushort)((TempByteArray[Index] << 8) + TempByteArray[Index + 1]);
                            Index += 2;
                            // Casting each byte to uint before shifting keeps a high byte of 128
                            // or more from landing in the sign bit of an int when shifted by 24.
                            TempDnsAnswer.TimeToLive = ((uint)TempByteArray[Index] << 24) + ((uint)TempByteArray[Index + 1] << 16) + ((uint)TempByteArray[Index + 2] << 8) + (uint)TempByteArray[Index + 3];
                            Index += 4;
                            TempDnsAnswer.DataLength = (ushort)((TempByteArray[Index] << 8) + TempByteArray[Index + 1]);
                            Index += 2;
                            // Type 1 is an IPv4 address record whose data is four bytes.
                            if (TempDnsAnswer.Type == 1)
                            {
                                // The first octet lands in the highest byte of IP, and IPString
                                // lists the octets in the same order, joined with dots.
                                TempDnsAnswer.IP = ((uint)TempByteArray[Index] << 24) + ((uint)TempByteArray[Index + 1] << 16) + ((uint)TempByteArray[Index + 2] << 8) + (uint)TempByteArray[Index + 3];
                                TempDnsAnswer.IPString = TempByteArray[Index] + "." + TempByteArray[Index + 1] + "." + TempByteArray[Index + 2] + "." + TempByteArray[Index + 3];
                                Index += 4;
                            }
                            else if (TempDnsAnswer.Type == 5)
                            {
                                // Type 5 is a CNAME record; Index advances by the length
                                // ReadDomainString reports, not by DataLength.
                                TempStringBuilder.Length = 0;
                                Index += ReadDomainString(TempByteArray, Index, TempStringBuilder, 0);
                                TempDnsAnswer.CNAME = TempStringBuilder.ToString();
                            }
                            else
                            {
                                // Record types other than 1 and 5 are stepped over by their
                                // declared DataLength without reading their data.
                                Index += TempDnsAnswer.DataLength;
                            }
                            AnswerList.Add(TempDnsAnswer);
                        }
                    }
                    // Reached only after every requested section parsed without an exception.
                    Status = +1;
                }
                catch
                {
                }
            }
            /// <summary>
            /// Zero means the parse did not complete; one means it did.
            /// </summary>
            public int Status = 0;
            public ushort TransactionID;
            public byte Response, OpCode, Authoritative, Truncated, RecursionDesired, RecursionAvailable, Z, AnswerAuthenticated, NonAuthenticatedData, ReplyCode;
            public ushort Questions, AnswerRRs, AuthorityRRs, AdditionalRRs;
            public List<DnsQuestion> QuestionList;
            public List<DnsAnswer> AnswerList;
        }
        class InNodeServerPingResult
        {
            public InNodeServerPingResult()
            {
                // Starts below zero, which the speed-test worker reads as "ping still pending".
                this.Result = -1;
            }
            public double Delay_A, Lost_A;
            public double Result;
            public InNodeServer InNodeServerBuffer;
        }
        class InNodeServer
        {
            public InNodeServer()
            {
                this.Ip = "";
                this.NetworkStatusTestPingResult = new List<double>();
                this.NetworkStatusTestLastPingTime = DateTime.Now;
                this.HeartbeatSendTime = DateTime.Now;
                this.HeartbeatReceiveTime = DateTime.Now;
            }
            public string Ip;
            public int Port;
            public List<Double> NetworkStatusTestPingResult;
            public DateTime NetworkStatusTestLastPingTime;
            public int PortForTcpStream;
            public DateTime HeartbeatSendTime, HeartbeatReceiveTime;
        }
        class OutNodeServer
        {
            public OutNodeServer()
            {
                this.Id = new byte[0];
                this.Ip = new byte[0];
                this.IpString = "";
            }
            public byte[] Id, Ip;
            public string IpString;
            public string Nat;
        }
        class TcpExchange
        {
            public TcpExchange()
            {
                this.RemoteIpString = "";
                // Each TcpExchange owns one 3072-byte receive buffer per direction, one for the
                // local socket and one for the remote socket.
                this.LocalReceiveBytesBuffer = new byte[3072];
                this.RemoteReceiveBytesBuffer = new byte[3072];
                // Set to the creation time so a new exchange starts with a fresh activity stamp.
                this.LastTransferTime = DateTime.Now;
            }
            public uint LocalIp;
            public ushort LocalPort;
            public uint RemoteIp;
            public ushort RemotePort;
            public string RemoteIpString;
            public FlowGroup FlowGroupBuffer;
            public Socket LocalSocket;
            public byte[] LocalReceiveBytesBuffer;
            public Socket RemoteSocket;
            public byte[] RemoteReceiveBytesBuffer;
            public DateTime LastTransferTime;
        }
        class FlowGroup
        {
            public FlowGroup()
            {
                this.PingTestIpString = "";
                this.NetworkStatusTestPingResult = new List<Double>();
                this.InNodeServerList = new List<InNodeServer>();
                this.OutNodeServerList = new List<OutNodeServer>();
                // A dedicated object for locking, kept per flow group.
                this.SpeedTestingLock = new object();
                // Both timestamps start at DateTime.MinValue rather than the creation time, unlike
                // the heartbeat times of InNodeServer.
                this.LastSpeedTestTime = DateTime.MinValue;
                this.LastPostApiPathTime = DateTime.MinValue;
            }
            public uint FlowId;
            public ushort UploadLimit, DownloadLimit;
            public UInt32 FlowGroupId;
            public uint FlowGroupOffset;
            public byte FlowGroupLevel;
            public string PingTestIpString;
            public bool DisplayPingResult;
            public List<Double> NetworkStatusTestPingResult;
            public List<InNodeServer> InNodeServerList;
            public InNodeServer InNodeServerBuffer;
            public List<OutNodeServer> OutNodeServerList;
            public OutNodeServer OutNodeServerBuffer;
            public String TargetIp;
            public Object SpeedTestingLock;
            public DateTime LastSpeedTestTime;
            public DateTime LastPostApiPathTime;
            public bool SpeedTestDone;
        }
        class SpeedTestResult
        {
            public SpeedTestResult()
            {
                this.EntranceIp = "";
                this.ExitId = "";
                this.NatIp = "";
            }
            public string EntranceIp;
            public int EntrancePort;
            public string ExitId;
            public string NatIp;
            public double Delay_A, Lost_A;
            public double Delay_B, Lost_B;
            public double Delay_C, Lost_C;
            public double Result_ABC;
            public bool NotRely;
        }
        class LspBlockRulesIp
        {
            public LspBlockRulesIp()
            {
                this.ProcessName = "";
            }
            public string ProcessName;
            /// <summary>
            /// Each rule holds its remote address and port as min and max bounds, with the address
            /// as a uint, alongside a protocol byte and the flow group id it belongs to.
            /// </summary>
            public uint RemoteIp_Min, RemoteIp_Max;
            public ushort RemotePort_Min, RemotePort_Max;
            public byte Protocol;
            public uint FlowGroupId;
        }
        class LspSocketExchange
        {
            public LspSocketExchange()
            {
                this.ProcessName = "";
                this.RemoteIpString = "";
                this.LocalReceiveBytesBuffer = new byte[3072];
                this.RemoteReceiveBytesBuffer = new byte[3072];
                this.LastTransferTime = DateTime.Now;
            }
            public string ProcessName;
            public uint RemoteIp;
            public string RemoteIpString;
            public int RemotePort;
            public byte Protocol;
            public FlowGroup FlowGroupBuffer;
            public Socket LocalSocket;
            public byte[] LocalReceiveBytesBuffer;
            public Socket RemoteSocket;
            public byte[] RemoteReceiveBytesBuffer;
            /// <summary>
            /// Links the exchange to the TrafficInfo record that holds its statistics.
            /// </summary>
            public TrafficInfo TrafficInfoBuffer;
            public DateTime LastTransferTime;
        }
        class LspUdpIpPacketExchange
        {
            public LspUdpIpPacketExchange()
            {
                // Stamped at creation; no other field here is set by the constructor.
                this.CreateTime = DateTime.Now;
            }
            public Socket SocketListener;
            public uint LocalIp;
            public int LocalPort;
            public uint RemoteIp;
            public int RemotePort;
            public LspSocketExchange LspSocketExchangeBuffer;
            public DateTime CreateTime;
        }
        public class TrafficInfo
        {
            /// <summary>
            /// Every string field starts empty rather than null, and LastUploadTime starts at the
            /// creation time.
            /// </summary>
            public TrafficInfo()
            {
                this.RemoteIpString = "";
                this.RemotePortString = "";
                this.ProtocolString = "";
                this.Domain = "";
                this.MatchingRule = "";
                this.ProcessName = "";
                this.LastUploadTime = DateTime.Now;
            }
            public uint FlowGroupId;
            public uint LocalIp;
            public int LocalPort;
            public uint RemoteIp;
            public String RemoteIpString;
            public int RemotePort;
            public String RemotePortString;
            public byte Protocol;
            public String ProtocolString;
            public String Domain;
            public String MatchingRule;
            public String ProcessName;
            /// <summary>
            /// Traffic amounts are doubles kept per direction, with a separate total.
            /// </summary>
            public double DownloadTrafficAmount, UploadTrafficAmount, TotalTrafficAmount;
            public DateTime LastUploadTime;
        }
    }
}
