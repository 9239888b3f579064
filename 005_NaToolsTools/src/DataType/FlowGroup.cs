/*
 * Shared state for one flow group: its id and level, the selected entrance and exit nodes with
 * their candidate lists, a target IP, a rule id, and speed-test bookkeeping guarded by
 * SpeedTestingLock. Both timestamps start at DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace NaTools.Tools.DataType
{
    public class FlowGroup
    {
        public UInt32 FlowGroupId = 0;
        public Byte FlowGroupLevel = 0;

        public InNodeServer InNodeServerBuffer = null;
        public OutNodeServer OutNodeServerBuffer = null;

        public String TargetIp;

        public List<InNodeServer> InNodeServerList = new List<InNodeServer>();
        public List<OutNodeServer> OutNodeServerList = new List<OutNodeServer>();

        public int ruleId=0;
        public Boolean SpeedTestDone = false;
        public Object SpeedTestingLock = new Object();
        public DateTime LastSpeedTestTime = DateTime.MinValue;

        public DateTime LastPostApiPathTime = DateTime.MinValue;
    }
}
