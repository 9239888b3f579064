/*
 * Exit node: raw Id and Ip bytes that SendPacket copies into its header, plus the IP as text.
 */
using System;

namespace NaTools.Tools.DataType
{
    public class OutNodeServer
    {
        public Byte[] Id = new Byte[0];

        public Byte[] Ip = new Byte[0];
        public String IpString = "";
    }
}
