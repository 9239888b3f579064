/*
 * Declares the shapes for server replies and for per-group network state. SpeedupConfigResponse is
 * the root of a JSON reply whose result carries a flow id, a Config and a url; Config in turn
 * holds arrays of DN, Blacklist and Vni records, and each Vni lists Dest, Entrance and Exit items.
 * DataMember names bind properties to JSON keys for the DataContractJsonSerializer whose namespace
 * is imported here, so keys that are not legal C# identifiers still bind. CommonResponse and
 * FlowGroup carry no contract attributes.
 */
using LanveRix.Models;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LanveRix.Models
{
	/// <summary>
	/// The result is an object array, so each element's type is only known at run time and callers
	/// must cast or inspect it before use.
	/// </summary>
	internal class CommonResponse
	{
		private int codeValue;

		private string msgValue;

		private object[] resultValue;

		public int code
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.codeValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.codeValue = value;
			}
		}

		public string msg
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.msgValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.msgValue = value;
			}
		}

		public object[] result
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.resultValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.resultValue = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public CommonResponse()
		{
		}
	}

	/// <summary>
	/// Has no DataContract or DataMember marks, unlike the reply types below.
	/// </summary>
	internal class FlowGroup
	{
		private Entrance entrance;

		private List<double> networkStatusTestPingResult;

		/// <summary>
		/// A byte, so a level must fit 0 to 255.
		/// </summary>
		private byte flowGroupLevel;

		private uint flowGroupOffset;
		private uint flowGroupId;
		private string pingTestIpString;
		private bool displayPingResult;

		private string exitIp;

		public byte FlowGroupLevel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.flowGroupLevel;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.flowGroupLevel = value;
			}
		}

		public uint FlowGroupOffset
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.flowGroupOffset;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.flowGroupOffset = value;
			}
		}

		public uint FlowGroupId
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.flowGroupId;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.flowGroupId = value;
			}
		}

		public string PingTestIpString
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.pingTestIpString;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.pingTestIpString = value;
			}
		}

		public bool DisplayPingResult
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.displayPingResult;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.displayPingResult = value;
			}
		}

		public string ExitIp
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.exitIp;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.exitIp = value;
			}
		}

		public Entrance Entrance
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.entrance;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.entrance = value;
			}
		}

		public List<double> NetworkStatusTestPingResult
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.networkStatusTestPingResult;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.networkStatusTestPingResult = value;
			}
		}

		/// <summary>
		/// The constructor creates an Entrance and an empty ping list, so a fresh instance can be
		/// read without null checks; the setters can still replace either with null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public FlowGroup()
		{
			this.entrance = new Entrance();
			this.networkStatusTestPingResult = new List<double>();
		}
	}

	/// <summary>
	/// Under DataContract only members marked DataMember are read or written. A key missing from
	/// the JSON leaves its property at the default: 0 for code, null for msg and result. Check
	/// result for null before reaching into config.
	/// </summary>
	[DataContract]
	public class SpeedupConfigResponse
	{
		private int codeValue;

		private string msgValue;

		private SpeedupConfigResult resultValue;

		[DataMember(Name = "code")]
		public int code
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.codeValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.codeValue = value;
			}
		}

		[DataMember(Name = "msg")]
		public string msg
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.msgValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.msgValue = value;
			}
		}

		[DataMember(Name = "result")]
		public SpeedupConfigResult result
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.resultValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.resultValue = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SpeedupConfigResponse()
		{
		}
	}

	/// <summary>
	/// flowId is a uint, so the value must lie between 0 and 4294967295.
	/// </summary>
	public class SpeedupConfigResult
	{
		private uint flowIdValue;

		private Config configValue;

		private string urlValue;

		[DataMember(Name = "flowId")]
		public uint flowId
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.flowIdValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.flowIdValue = value;
			}
		}

		[DataMember(Name = "config")]
		public Config config
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.configValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.configValue = value;
			}
		}

		[DataMember(Name = "url")]
		public string url
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.urlValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.urlValue = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SpeedupConfigResult()
		{
		}
	}

	/// <summary>
	/// Any array key absent from the reply leaves its property null rather than empty, so callers
	/// should test DNS, blacklist and vniarray for null before looping.
	/// </summary>
	[DataContract]
	public class Config
	{
		private DN[] dnsValue;

		private Blacklist[] blacklistValue;

		private Vni[] vniArrayValue;

		private object[] updateRuleValue;

		private object[] updateBlackListValue;

		private string updateDomainValue;

		private string s5rulesValue;

		private string proxyTypeValue;

		[DataMember(Name = "DNS")]
		public DN[] DNS
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.dnsValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.dnsValue = value;
			}
		}

		[DataMember(Name = "blacklist")]
		public Blacklist[] blacklist
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.blacklistValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.blacklistValue = value;
			}
		}

		/// <summary>
		/// The JSON key contains a hyphen, which cannot appear in a C# name, so the explicit Name
		/// is what binds it to vniarray; renaming or dropping it stops the array from loading.
		/// </summary>
		[DataMember(Name = "vni-array")]
		public Vni[] vniarray
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.vniArrayValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.vniArrayValue = value;
			}
		}

		/// <summary>
		/// Typed as object[], so items keep whatever runtime type the serializer produced and need
		/// a cast.
		/// </summary>
		[DataMember(Name = "updateRule")]
		public object[] updateRule
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.updateRuleValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.updateRuleValue = value;
			}
		}

		[DataMember(Name = "updateBlackList")]
		public object[] updateBlackList
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.updateBlackListValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.updateBlackListValue = value;
			}
		}

		[DataMember(Name = "updateDomain")]
		public string updateDomain
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.updateDomainValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.updateDomainValue = value;
			}
		}

		/// <summary>
		/// Carried as a single string and not split here.
		/// </summary>
		[DataMember(Name = "s5rules")]
		public string s5rules
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.s5rulesValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.s5rulesValue = value;
			}
		}

		[DataMember(Name = "proxyType")]
		public string proxyType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.proxyTypeValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.proxyTypeValue = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Config()
		{
		}
	}

	/// <summary>
	/// Pairs one server string with a list of domain strings.
	/// </summary>
	[DataContract]
	public class DN
	{
		private string serverValue;

		private string[] domainValue;

		[DataMember(Name = "server")]
		public string server
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.serverValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.serverValue = value;
			}
		}

		[DataMember(Name = "domain")]
		public string[] domain
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.domainValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.domainValue = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public DN()
		{
		}
	}

	/// <summary>
	/// Every field, port included, is a string, so a consumer that needs a numeric port must parse
	/// it and handle text that is not a number.
	/// </summary>
	[DataContract]
	public class Blacklist
	{
		private string processValue;

		private string hostValue;

		private string portValue;

		private string protocolValue;

		[DataMember(Name = "process")]
		public string process
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.processValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.processValue = value;
			}
		}

		[DataMember(Name = "host")]
		public string host
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.hostValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.hostValue = value;
			}
		}

		[DataMember(Name = "port")]
		public string port
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.portValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.portValue = value;
			}
		}

		[DataMember(Name = "protocol")]
		public string protocol
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.protocolValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.protocolValue = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Blacklist()
		{
		}
	}

	/// <summary>
	/// Numeric fields use unsigned or byte types, so a value below 0 or above the type's range
	/// cannot be stored.
	/// </summary>
	[DataContract]
	public class Vni
	{
		private uint idValue;

		private uint offsetValue;

		private byte flowLevelValue;

		private int businessValue;

		private string testpingValue;

		private Dest[] destValue;

		private Entrance[] entranceValue;

		private Exit[] exitValue;

		[DataMember(Name = "id")]
		public uint id
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.idValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.idValue = value;
			}
		}

		[DataMember(Name = "offset")]
		public uint offset
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.offsetValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.offsetValue = value;
			}
		}

		/// <summary>
		/// The hyphenated key needs this Name to bind; as a byte the level must be 0 to 255.
		/// </summary>
		[DataMember(Name = "flow-level")]
		public byte flowLevel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.flowLevelValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.flowLevelValue = value;
			}
		}

		/// <summary>
		/// Unlike the other numeric fields this one is a signed int.
		/// </summary>
		[DataMember(Name = "business")]
		public int business
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.businessValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.businessValue = value;
			}
		}

		[DataMember(Name = "testping")]
		public string testping
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.testpingValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.testpingValue = value;
			}
		}

		[DataMember(Name = "dest")]
		public Dest[] dest
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.destValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.destValue = value;
			}
		}

		/// <summary>
		/// The JSON key entrance maps to entrance_New, and exit below maps to exit_New, so the
		/// property names differ from the wire names.
		/// </summary>
		[DataMember(Name = "entrance")]
		public Entrance[] entrance_New
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.entranceValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.entranceValue = value;
			}
		}

		[DataMember(Name = "exit")]
		public Exit[] exit_New
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.exitValue;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.exitValue = value;
			}
		}

		/// <summary>
		/// Arrays stay null until the serializer or a caller assigns them.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Vni()
		{
		}
	}
}
