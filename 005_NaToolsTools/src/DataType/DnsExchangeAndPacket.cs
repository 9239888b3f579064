/*
 * Defines DNS record holders and a parser for raw DNS messages. DnsPacket's constructor decodes a
 * byte range into header fields, a list of DnsQuestion entries and, for responses only, a list of
 * DnsAnswer entries. Status becomes 1 only when parsing runs to the end without an early return or
 * an exception. DomainAndIp, BlockRulesDns and BlockRulesDomain are plain mapping and rule
 * records. DnsExchange keeps the local and remote endpoints of one DNS transaction together with
 * its creation time.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NaTools.Tools.DataType
{
    public class DomainAndIp
    {
        public String Domain = "";
        public String Ip = "";
    }

    public class BlockRulesDns
    {
        public String DnsServerIp = "";
        public List<String> DomainList = new List<String>();
    }

    /// <summary>
    /// Rule record matched by process name, domain, protocol and a remote port range from
    /// RemotePort_Min to RemotePort_Max, carrying a flow group id and level.
    /// </summary>
    public class BlockRulesDomain
    {
        public String ProcessName = "";
        public String Domain = "";
        public String Protocol = "";
        public UInt16 RemotePort_Min=0;
        public UInt16 RemotePort_Max=0;
        public Byte FlowGroupLevel = 0;
        public Boolean BlackRule = false;
        public UInt32 FlowGroupId = 0;
    }

    /// <summary>
    /// Addresses are raw 4-byte IPv4 arrays and ports are raw 2-byte arrays; CreateTime is set when
    /// the object is constructed.
    /// </summary>
    public class DnsExchange
    {
        public UInt16 TransactionID = 0;

        public byte[] LocalIp = new byte[4];
        public byte[] LocalPort = new byte[2];

        public byte[] RemoteIp = new byte[4];
        public byte[] RemotePort = new byte[2];

        public DateTime CreateTime = DateTime.Now;
    }

    public class DnsPacket
    {
        /// <summary>
        /// Stays 0 unless the constructor finishes parsing. Any early return or exception leaves it
        /// 0, so it must be checked before the lists are trusted.
        /// </summary>
        public int Status = 0;

        public UInt16 TransactionID = 0;
        public byte Response = 0;
        public byte OpCode = 0;
        public byte Authoritative = 0;
        public byte Truncated = 0;
        public byte RecursionDesired = 0;
        public byte RecursionAvailable = 0;
        public byte Z = 0;
        public byte AnswerAuthenticated = 0;
        public byte NonAuthenticatedData = 0;
        public byte ReplyCode = 0;

        public UInt16 Questions = 0;
        public UInt16 AnswerRRs = 0;
        public UInt16 AuthorityRRs = 0;
        public UInt16 AdditionalRRs = 0;

        public List<DnsQuestion> QuestionList = new List<DnsQuestion>();
        public List<DnsAnswer> AnswerList = new List<DnsAnswer>();

        /// <summary>
        /// Parses Length bytes of Bytes starting at Index. Multi-byte fields are read big-endian,
        /// so bytes 0x12 0x34 give TransactionID 0x1234.
        /// </summary>
        public DnsPacket(byte[] Bytes, int Index, int Length)
        {
            // Any exception, such as reading past the end of a truncated message, is swallowed.
            // Status stays 0, and the lists keep whatever was parsed before the exception.
            try
            {
                // Twelve bytes is the fixed DNS header size, so anything shorter is rejected with
                // Status left at 0.
                if (Length < 12)
                {
                    return;
                }

                // Copying into a zero-based buffer lets every offset below count from the start of
                // the message instead of from Index.
                byte[] Buffer = new byte[Length];

                Array.Copy(Bytes, Index, Buffer, 0, Length);

                TransactionID = (UInt16)((Buffer[0] << 8) + Buffer[1]);

                // Byte 2 holds QR in bit 7, the 4-bit opcode in bits 6-3, then AA, TC and RD. For
                // example, 0x81 gives Response 1, OpCode 0 and RecursionDesired 1.
                Response = (byte)((Buffer[2] & 0x80) >> 7);
                OpCode = (byte)((Buffer[2] & 0x78) >> 3);
                Authoritative = (byte)((Buffer[2] & 0x04) >> 2);
                Truncated = (byte)((Buffer[2] & 0x02) >> 1);
                RecursionDesired = (byte)((Buffer[2] & 0x01) >> 0);

                // Byte 3 holds RA, Z, AD and CD in its high bits and the 4-bit reply code in its
                // low nibble.
                RecursionAvailable = (byte)((Buffer[3] & 0x80) >> 7);
                Z = (byte)((Buffer[3] & 0x40) >> 6);
                AnswerAuthenticated = (byte)((Buffer[3] & 0x20) >> 5);
                NonAuthenticatedData = (byte)((Buffer[3] & 0x10) >> 4);
                ReplyCode = (byte)((Buffer[3] & 0x0F) >> 0);

                Questions = (UInt16)((Buffer[4] << 8) + Buffer[5]);
                AnswerRRs = (UInt16)((Buffer[6] << 8) + Buffer[7]);
                AuthorityRRs = (UInt16)((Buffer[8] << 8) + Buffer[9]);
                AdditionalRRs = (UInt16)((Buffer[10] << 8) + Buffer[11]);

                // Only standard queries, opcode 0, are parsed further.
                if (OpCode != 0)
                {
                    return;
                }

                if (Questions == 0)
                {
                    return;
                }

                // A query may carry only questions; a query with any answer, authority or
                // additional record is rejected.
                if (Response == 0)
                {
                    if ((AnswerRRs != 0) || (AuthorityRRs != 0) || (AdditionalRRs != 0))
                    {
                        return;
                    }
                }

                // A response with no answer records is rejected, so empty replies also leave
                // Status at 0.
                if (Response == 1)
                {
                    if (AnswerRRs == 0)
                    {
                        return;
                    }
                }

                StringBuilder str = new StringBuilder();
                // The Index parameter is reused as the read cursor and starts at offset 0x0C, just
                // after the header. The shared StringBuilder is cleared before each name is read.
                Index = 0x0C;
                while (QuestionList.Count < Questions)
                {
                    DnsQuestion DnsQuestionBuffer = new DnsQuestion();

                    str.Length = 0;
                    // The value ReadDomainString returns is added to Index, which moves the cursor
                    // past the name so that Type and Class are read next.
                    Index += sysFuns.ReadDomainString(Buffer, Index, str);

                    DnsQuestionBuffer.Name = str.ToString();
                    // Each question is a name followed by a 16-bit Type and a 16-bit Class, 4
                    // bytes in all after the name.
                    DnsQuestionBuffer.Type = (UInt16)((Buffer[Index] << 8) + Buffer[Index + 1]);
                    Index += 2;
                    DnsQuestionBuffer.Class = (UInt16)((Buffer[Index] << 8) + Buffer[Index + 1]);
                    Index += 2;

                    QuestionList.Add(DnsQuestionBuffer);
                }

                // Only the answer section of a response is read; authority and additional records
                // are not parsed.
                if (Response == 1)
                {
                    while (AnswerList.Count < AnswerRRs)
                    {
                        DnsAnswer DnsAnswerBuffer = new DnsAnswer();

                        str.Length = 0;
                        Index += sysFuns.ReadDomainString(Buffer, Index, str);

                        DnsAnswerBuffer.Name = str.ToString();

                        DnsAnswerBuffer.Type = (UInt16)((Buffer[Index] << 8) + Buffer[Index + 1]);
                        Index += 2;

                        DnsAnswerBuffer.Class = (UInt16)((Buffer[Index] << 8) + Buffer[Index + 1]);
                        Index += 2;

                        // TTL is a 32-bit big-endian value, and casting each byte to UInt32 keeps
                        // the whole sum unsigned.
                        DnsAnswerBuffer.TimeToLive = ((UInt32)Buffer[Index] << 24) + ((UInt32)Buffer[Index + 1] << 16) + ((UInt32)Buffer[Index + 2] << 8) + ((UInt32)Buffer[Index + 3]);
                        Index += 4;

                        DnsAnswerBuffer.DataLength = (UInt16)((Buffer[Index] << 8) + Buffer[Index + 1]);
                        Index += 2;

                        if (DnsAnswerBuffer.Type == 0x0001)
                        {
                            DnsAnswerBuffer.IP = ((UInt32)Buffer[Index] << 24) + ((UInt32)Buffer[Index + 1] << 16) + ((UInt32)Buffer[Index + 2] << 8) + ((UInt32)Buffer[Index + 3]);
                            DnsAnswerBuffer.IPString = Buffer[Index].ToString() + "." + Buffer[Index + 1].ToString() + "." + Buffer[Index + 2].ToString() + "." + Buffer[Index + 3].ToString();
                            Index += 4;
                        }
                        else if (DnsAnswerBuffer.Type == 0x05)
                        {
                            // Type 5 data is itself an encoded name and is read like an owner
                            // name. Index advances by what ReadDomainString returns, not by
                            // DataLength.
                            str.Length = 0;
                            Index += sysFuns.ReadDomainString(Buffer, Index, str);

                            DnsAnswerBuffer.CNAME = str.ToString();
                        }
                        else
                        {
                            // Other record types are skipped by their declared DataLength, so the
                            // next record starts at the right offset.
                            Index += DnsAnswerBuffer.DataLength;
                        }

                        AnswerList.Add(DnsAnswerBuffer);
                    }
                }

                // Reached only after every question and, for responses, every answer record has
                // been read.
                Status = 1; 
            }
            catch
            {
            }
        }
    }

    public class DnsQuestion
    {
        public String Name = "";
        public UInt16 Type = 0;
        public UInt16 Class = 0;
    }

    /// <summary>
    /// Filled by DnsPacket. IP and IPString are set only for type 1 and CNAME only for type 5;
    /// every other record keeps the defaults.
    /// </summary>
    public class DnsAnswer
    {
        public String Name = "";
        public UInt16 Type = 0;
        public UInt16 Class = 0;
        public UInt32 TimeToLive = 0;
        public UInt16 DataLength = 0;
        
        //For Type = 1 : Host Address
        public UInt32 IP = 0;
        public String IPString = "";

        //For Type = 5:  CNAME
        public String CNAME = "";
    }
}
