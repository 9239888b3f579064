/*
 * Data shapes for the speedup node list reply: code and msg describe the outcome, and result holds
 * the entrance and exit node arrays. Entrance also keeps local ping results and a last-ping time,
 * which is set to the moment each instance is created.
 */
using System;
using System.Collections.Generic;

namespace LanveRix.Models
{
    /// <summary>
    /// 获取加速节点列表的JSON
    /// </summary>
    public class SpeedupServersResponse
    {
        public int code { get; set; }
        public string msg { get; set; }
        public Servers result { get; set; }
    }

    public class Servers
    {
        public Entrance[] entrance { get; set; }
        public Exit[] exit { get; set; }
    }

    public class Entrance
    {
        public string ip { get; set; }
        /// <summary>
        /// One entrance ip can offer several ports.
        /// </summary>
        public int[] port { get; set; }
        /// <summary>
        /// Ping线路状态检测的值，如果是-1则进行Tcp连接来检测进行状态
        /// </summary>
        public List<double> NetworkStatusTestPingResult = new List<double>();
        /// <summary>
        /// 上次Ping的时间，如果是0或已经很长时间则不使用这个值
        /// </summary>
        public DateTime LastPingTime = DateTime.Now;
    }
    public class Exit
    {
        public string addr { get; set; }
        public string nat { get; set; }
        public string addr1 { get; set; }
        public string nat1 { get; set; }
    }
}
