/*
 * Calls the private packet routines of BribetroFD by reflection on hand-built byte arrays and
 * checks what each returns or writes back. DnsPacket is constructed directly and read through its
 * public fields. The other routines go through Engine.Call by name, and their exceptions arrive
 * wrapped in TargetInvocationException. Ref arguments are read back from the argument array after
 * the call.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using SolteTia;
using Xunit;

namespace Tests.SolteTia
{
    /// <summary>The packet-level rules the relay jobs rest on, called as the engine calls them.</summary>
    [Collection("BribetroFD")]
    public class BribetroFDPacketTests
    {
        /// <summary>
        /// GetField returns null for a missing name, so a misspelt field fails with
        /// NullReferenceException.
        /// </summary>
        private static object Field(object Target, string Name)
        {
            return Target.GetType().GetField(Name).GetValue(Target);
        }

        private static object NewDnsPacket(byte[] Bytes, int Index, int Length)
        {
            return Activator.CreateInstance(typeof(BribetroFD).GetNestedType("DnsPacket", BindingFlags.NonPublic), Bytes, Index, Length);
        }

        // game.test A, answered by a CNAME cdn.test (label plus pointer) and an A record named by pointer.
        private static readonly byte[] Response =
        {
            0x12, 0x34, 0x81, 0x80, 0, 1, 0, 2, 0, 0, 0, 0,
            4, (byte)'g', (byte)'a', (byte)'m', (byte)'e', 4, (byte)'t', (byte)'e', (byte)'s', (byte)'t', 0, 0, 1, 0, 1,
            0xC0, 12, 0, 5, 0, 1, 0, 0, 0, 60, 0, 6, 3, (byte)'c', (byte)'d', (byte)'n', 0xC0, 17,
            0xC0, 39, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 9
        };

        [Fact]
        public void DnsPacketReadsQuestionsAndCompressedAnswersFromAnOffset()
        {
            // Offset 5 checks that offsets and compression pointers count from the index, not from
            // byte 0.
            byte[] Framed = new byte[5 + Response.Length];
            Response.CopyTo(Framed, 5);
            object P = NewDnsPacket(Framed, 5, Response.Length);
            Assert.Equal(1, Field(P, "Status"));
            Assert.Equal((ushort)0x1234, Field(P, "TransactionID"));
            Assert.Equal((byte)1, Field(P, "Response"));
            // Answer 0 at offset 27 points to 12 for its name; its data at 39 is the label cdn
            // then pointer 17, giving cdn.test, which answer 1 names by pointer 39.
            IList Questions = (IList)Field(P, "QuestionList"), Answers = (IList)Field(P, "AnswerList");
            Assert.Equal("game.test", Field(Questions[0], "Name"));
            Assert.Equal("cdn.test", Field(Answers[0], "CNAME"));
            Assert.Equal("cdn.test", Field(Answers[1], "Name"));
            Assert.Equal("127.0.0.9", Field(Answers[1], "IPString"));
            Assert.Equal(0x7F000009u, Field(Answers[1], "IP"));

            // Eleven bytes cannot hold the 12-byte header.
            Assert.Equal(0, Field(NewDnsPacket(Response, 0, 11), "Status"));
            byte[] Update = (byte[])Response.Clone();
            // 0xA8 keeps the response bit but makes the opcode (0xA8 >> 3) & 0xF = 5, which is
            // rejected.
            Update[2] = 0xA8;
            Assert.Equal(0, Field(NewDnsPacket(Update, 0, Update.Length), "Status"));
            // Three bytes short leaves only one of the last record's four address bytes.
            Assert.Equal(0, Field(NewDnsPacket(Response, 0, Response.Length - 3), "Status"));
        }

        [Fact]
        public void ReadDomainStringFollowsPointersAndCountsOnlyBytesAtTheIndex()
        {
            StringBuilder Sb = new StringBuilder();
            // The length byte, three letters and the 2-byte pointer give 6; bytes reached through
            // the pointer are not counted.
            Assert.Equal(6, Engine.Call("ReadDomainString", Response, 39, Sb, 0));
            Assert.Equal("cdn.test", Sb.ToString());
            Sb.Length = 0;
            // Labels 1+4+1+4 plus the zero terminator give 11.
            Assert.Equal(11, Engine.Call("ReadDomainString", Response, 12, Sb, 0));
            Assert.Equal("game.test", Sb.ToString());
            Assert.Equal(0, Engine.Call("ReadDomainString", new byte[] { 9, (byte)'a' }, 0, new StringBuilder(), 0));
            // A pointer at 0 to offset 0 would repeat without end, so the routine throws.
            Exception Loop = Assert.Throws<TargetInvocationException>(() => Engine.Call("ReadDomainString", new byte[] { 0xC0, 0 }, 0, new StringBuilder(), 0));
            Assert.Contains("嵌套过深", Loop.InnerException.Message);
        }

        private static byte[] TcpSyn(ushort Mss, byte Flags)
        {
            byte[] P = new byte[44];
            P[0] = 0x45; P[3] = 44; P[4] = 0; P[5] = 0; P[9] = 6;
            // A data offset of 6 words puts the MSS option at byte 40; byte 33 holds the flags,
            // 0x02 being SYN.
            P[32] = 0x60; P[33] = Flags;
            P[40] = 2; P[41] = 4; P[42] = (byte)(Mss >> 8); P[43] = (byte)Mss;
            return P;
        }

        [Fact]
        public void ChangeTcpMssLowersOnlyLargeMssInSyn()
        {
            byte[] Syn = TcpSyn(1460, 0x02);
            Engine.Call("ChangeTcpMSS", Syn, 0, Syn.Length);
            Assert.Equal(1312, (Syn[42] << 8) + Syn[43]);
            byte[] Small = TcpSyn(1200, 0x02);
            Engine.Call("ChangeTcpMSS", Small, 0, Small.Length);
            Assert.Equal(1200, (Small[42] << 8) + Small[43]);
            // ACK alone is not a SYN, and protocol 17 below is UDP, so neither option is
            // rewritten.
            byte[] Ack = TcpSyn(1460, 0x10);
            Engine.Call("ChangeTcpMSS", Ack, 0, Ack.Length);
            Assert.Equal(1460, (Ack[42] << 8) + Ack[43]);
            byte[] Udp = TcpSyn(1460, 0x02);
            Udp[9] = 17;
            Engine.Call("ChangeTcpMSS", Udp, 0, Udp.Length);
            Assert.Equal(1460, (Udp[42] << 8) + Udp[43]);
            Assert.Equal(0, Udp[4] + Udp[5]);
        }

        // A record: 8-byte prefix, 20-byte IP header (ID, flags/offset), payload.
        private static byte[] Fragment(ushort Id, bool More, int OffsetUnits, byte[] Payload, int HeaderWords = 5)
        {
            byte[] R = new byte[8 + HeaderWords * 4 + Payload.Length];
            R[8] = (byte)(0x40 | HeaderWords);
            BitConverter.GetBytes(Id).CopyTo(R, 12);
            // OffsetUnits count 8 bytes, so 2 places the payload 16 bytes in; 0x20 is the
            // more-fragments flag.
            R[14] = (byte)((More ? 0x20 : 0) | (OffsetUnits >> 8));
            R[15] = (byte)OffsetUnits;
            R[17] = 17;
            new byte[] { 127, 0, 0, 1, 127, 0, 0, 2 }.CopyTo(R, 20);
            Payload.CopyTo(R, 8 + HeaderWords * 4);
            return R;
        }

        /// <summary>
        /// Both arguments are ref, so the replaced buffer and size are copied back from the array.
        /// </summary>
        private static bool Reassemble(ref byte[] Packet, ref uint Size)
        {
            object[] Args = { Packet, Size };
            bool Done = (bool)Engine.Call("LspCheckIpReassemble", Args);
            Packet = (byte[])Args[0];
            Size = (uint)Args[1];
            return Done;
        }

        [Fact]
        public void LspCheckIpReassembleJoinsFragmentsInAnyOrder()
        {
            byte[] Last = Fragment(701, false, 2, Encoding.ASCII.GetBytes("-second-"));
            uint LastSize = (uint)Last.Length;
            // The final 8 bytes at offset 16 cannot complete the datagram alone.
            Assert.False(Reassemble(ref Last, ref LastSize));

            byte[] First = Fragment(701, true, 0, Encoding.ASCII.GetBytes("first-fragment16"));
            uint Size = (uint)First.Length;
            Assert.True(Reassemble(ref First, ref Size));
            // Prefix 8, header 20 and payload 16 + 8 make 52; the total length becomes 20 + 24 =
            // 44 and flags and offset are cleared.
            Assert.Equal(8u + 20 + 24, Size);
            Assert.Equal("first-fragment16-second-", Encoding.ASCII.GetString(First, 28, 24));
            Assert.Equal(44, (First[10] << 8) + First[11]);
            Assert.Equal(0, First[14] + First[15]);

            byte[] Other = Fragment(702, true, 0, new byte[16]);
            uint OtherSize = (uint)Other.Length;
            Assert.False(Reassemble(ref Other, ref OtherSize));
            // A 24-byte header keeps this fragment from completing datagram 702.
            byte[] Longer = Fragment(702, false, 2, new byte[8], 6);
            uint LongerSize = (uint)Longer.Length;
            Assert.False(Reassemble(ref Longer, ref LongerSize));
            byte[] Short = Fragment(703, false, 0, new byte[0]);
            // A size of 20 is short of the 28-byte prefix and header.
            uint ShortSize = 20;
            Assert.False(Reassemble(ref Short, ref ShortSize));
        }

        [Fact]
        public void RndEncryptRoundTripsAndRndDecryptReadsTheTableCodes()
        {
            string Text = "{\"type\":\"TcpRinetdTransferHello\",\"targetip\":\"127.0.0.1\",\"说明\":\"中继\"}";
            string Sealed = (string)Engine.Call("RndEncrypt", Text);
            Assert.DoesNotContain("TcpRinetd", Sealed);
            Assert.Equal(Text, Engine.Call("RndDecrypt", Sealed));
            // Fixed inputs decode to the values shown; the last two give an empty string rather
            // than an error.
            Assert.Equal("hi!", Engine.Call("RndDecrypt", "twoPUzerol5be"));
            Assert.Equal("ok", Engine.Call("RndDecrypt", "oneQonekJQ"));
            Assert.Equal("", Engine.Call("RndDecrypt", "xxzerol5be"));
            Assert.Equal("", Engine.Call("RndDecrypt", "a"));
        }
    }
}
