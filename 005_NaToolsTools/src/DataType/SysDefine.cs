/*
 * Shared constants: an 8-byte flow group header size, the number of leading bytes SendPacket drops
 * from a captured packet, and the IP protocol numbers for ICMP, TCP and UDP.
 */
using System;

using System.Net.Sockets;

using Microsoft.Win32;

namespace NaTools.Tools.DataType {
    public class sysDefine {
        public const UInt32 FLOW_GROUP_HEADER_SIZE = 8;

        public const UInt32 SEND_IPPACKET_SKIP_LENGTH = 8; //Skip beginning 8 byte 

        public const byte PROTOCOL_ICMP = 1;
        public const byte PROTOCOL_TCP = 6;
        public const byte PROTOCOL_UDP = 17;
    }
}
