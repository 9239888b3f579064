/*
 * Builds framed messages for sending. Each frame starts with an 8-byte header: 4 bytes of total
 * length, then 4 bytes of Type, both written by GetBytes in BitConverter byte order. The first
 * constructor wraps a captured IP packet with the exit node id, stream limits, flow id, group
 * level and exit node IP, and for TCP it derives TcpBindFlag from the addresses and ports. The
 * second constructor wraps a JSON object's UTF-8 text. Type must be set before GetBytes is called,
 * because GetBytes stamps the header into Data.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace NaTools.Tools.DataType
{
    public class SendPacket
    {
        /// <summary>
        /// Static, and cleared after the first TCP packet is dumped, so only one packet per process
        /// is logged in binary.
        /// </summary>
        static Boolean needDebugPacket = true;

        public UInt32 Type = 0;

        public byte Protocol = 0;

        /// <summary>
        /// Sum of the IP address bytes and the TCP port bytes. Because it is a plain sum, both
        /// directions of one connection give the same value.
        /// </summary>
        public int TcpBindFlag = 0;

        Byte[] Data = null;

        public SendPacket(Byte[] Buffer, UInt32 BufferLength, FlowGroup FlowGroupBuffer, UInt32 FlowId, UInt16 up_stream_limit, UInt16 down_stream_limit)
        {
            // Index is where the IP packet begins: the 8-byte header, the exit Id, a 4-byte stream
            // limit, a 4-byte flow id, a 1-byte level, then the exit Ip. With a 4-byte Id and a
            // 4-byte Ip, Index = 8+4+4+4+1+4 = 25.
            Int32 Index = 8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length + 4 + 4 + 1 + FlowGroupBuffer.OutNodeServerBuffer.Ip.Length;
            // The up limit fills the high 16 bits and the down limit the low 16. For example, up
            // 100 and down 200 give 100*65536+200 = 6553800.
            UInt32 stream_limit = (((UInt32)up_stream_limit) << 16) + down_stream_limit;

            // The first SEND_IPPACKET_SKIP_LENGTH bytes of Buffer are dropped and the rest is
            // placed after the header. BufferLength must be at least that skip length, or the
            // UInt32 subtraction wraps.
            Data = new byte[Index + BufferLength - sysDefine.SEND_IPPACKET_SKIP_LENGTH];

            Array.Copy(Buffer, sysDefine.SEND_IPPACKET_SKIP_LENGTH, Data, Index, (Int32)(BufferLength - sysDefine.SEND_IPPACKET_SKIP_LENGTH));

            Array.Copy(FlowGroupBuffer.OutNodeServerBuffer.Id, 0, Data, 8, FlowGroupBuffer.OutNodeServerBuffer.Id.Length);
            Array.Copy(BitConverter.GetBytes(stream_limit), 0, Data, 8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length, 4);
            // The flow id written is FlowId plus the group's FlowGroupId.
            Array.Copy(BitConverter.GetBytes(FlowId+ FlowGroupBuffer.FlowGroupId), 0, Data, 8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length + 4, 4);
            Data[8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length + 4 + 4] = FlowGroupBuffer.FlowGroupLevel;

            Array.Copy(FlowGroupBuffer.OutNodeServerBuffer.Ip , 0, Data, 8 + FlowGroupBuffer.OutNodeServerBuffer.Id.Length + 4 + 4 +1, FlowGroupBuffer.OutNodeServerBuffer.Ip.Length );

            // Byte 9 of an IPv4 header is the protocol number; packets other than TCP get no
            // TcpBindFlag and are not logged.
            Protocol = Data[Index + 9];
            if (Protocol != sysDefine.PROTOCOL_TCP)
            {
                return;
            }

            // The IHL nibble counts 32-bit words, so a value of 5 means a 20-byte header and the
            // TCP ports start at Index + 20.
            Int32 iPHeadLength = (Data[Index] & 0x0F) * 4;
            Int32 i = 0;

            // Offsets 12 to 19 of the IP header hold the source and destination addresses.
            for (i = 0; i < 8; i ++)
            {
                TcpBindFlag += Data[Index + 12 + i];
            }

            // The first 4 bytes of the TCP header hold the source and destination ports.
            for (i = 0; i < 4; i++)
            {
                TcpBindFlag += Data[Index + iPHeadLength + i];
            }

            if (TcpBindFlag < 0)
            {
                TcpBindFlag *= -1;
            }

            if (needDebugPacket == true)
            {
                String SendString = "";

                // Each byte is written as 8 bits, most significant bit first, with a line break
                // every 8 bytes.
                for (i = 0; i < Data.Length; i ++)
                {
                    if ((i % 8) == 0)
                    {
                        SendString += "\r\n";
                    }

                    for (Int32 j = 7; j >= 0; j --)
                    {
                        if ((Data[i] & (1 << j)) != 0)
                        {
                            SendString += "1";
                        }
                        else
                        {
                            SendString += "0";
                        }
                    }

                    SendString += " ";
                }

                NaLog.mLog.Info(string.Format("FlowId = {0}, up_stream_limit={1}, down_stream_limit={2}", FlowId, up_stream_limit, down_stream_limit));
                NaLog.mLog.Info(string.Format("stream_limit = {0} FlowGroupBuffer.OutNodeServerBuffer.Id.Length={1}", stream_limit, FlowGroupBuffer.OutNodeServerBuffer.Id.Length));
                NaLog.mLog.Info(string.Format("Packet Is:\r\n{0}", SendString));

                needDebugPacket = false;
            }
        }

        /// <summary>
        /// The first 8 bytes are left empty for the header that GetBytes fills in.
        /// </summary>
        public SendPacket(JObject JsonBuffer)
        {
            Byte[] JsonByte = System.Text.Encoding.UTF8.GetBytes(JsonBuffer.ToString());
            Data = new byte[8 + JsonByte.Length];
            Array.Copy(JsonByte, 0, Data, 8, JsonByte.Length);
        }

        /// <summary>
        /// On every call, writes Data.Length, header included, and Type into the first 8 bytes,
        /// then returns the internal array itself.
        /// </summary>
        public byte[] GetBytes()
        {
            Array.Copy(System.BitConverter.GetBytes(Data.Length), 0, Data, 0, 4);
            Array.Copy(System.BitConverter.GetBytes(Type), 0, Data, 4, 4);
            return Data;
        }

        public int BytesLength
        {
            get { return Data.Length; }
        }
    }
}
