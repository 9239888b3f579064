/*
 * Result of one speed test for an entrance IP and port and an exit id: the reply count, three
 * delay and loss pairs labelled A, B and C, a Result_ABC value and a NAT IP.
 */
using System;

namespace NaTools.Tools.DataType
{
    public class SpeedTestResult
    {
        public String EntranceIp = "";
        public Int32 EntrancePort = 0; 

        public String ExitId = "";

        public Int32 ReplyCount = 0;

        public Double Delay_A = 0;
        public Double Lost_A = 0;

        public Double Delay_B = 0;
        public Double Lost_B = 0;

        public Double Delay_C = 0;
        public Double Lost_C = 0;

        public Double Result_ABC = 0;

        public String NatIp = "";
    }
}
