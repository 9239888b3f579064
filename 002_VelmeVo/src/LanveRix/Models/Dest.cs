using System.Runtime.Serialization;

namespace LanveRix.Models
{
    /// <summary>
    /// 需要重定向的目标
    /// </summary>
    [DataContract]
    public class Dest
    {
        /// <summary>
        /// 进程名
        /// </summary>
        [DataMember(Name = "process")]
        public string process { get; set; }
        /// <summary>
        /// 服务器Host
        /// </summary>
        [DataMember(Name = "host")]
        public string host { get; set; }
        /// <summary>
        /// 服务器端口
        /// </summary>
        [DataMember(Name = "port")]
        public string port { get; set; }
        /// <summary>
        /// 协议
        /// </summary>
        [DataMember(Name = "protocol")]
        public string protocol { get; set; }
    }
}
