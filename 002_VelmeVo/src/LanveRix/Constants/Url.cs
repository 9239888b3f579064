/*
 * Holds process-wide endpoint settings as static fields: a base address, a log server's IP, port
 * and domain, and the host's external IP. The static constructor seeds the defaults before first
 * use. The properties read and write those fields directly, and the two log upload addresses are
 * rebuilt from LogServerDomain on every read.
 */
using System.Runtime.CompilerServices;

namespace LanveRix.Constants
{
	internal class Url
	{
		public static bool b_SetUrl;

		public static string baseUrl;

		public static string BaseUrl_IP;

		public static string logServerIp;

		public static int logServerPort;

		public static string logServerDomain;

		public static string myIp;

		public static string LogServerIp
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Url.logServerIp;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				Url.logServerIp = value;
			}
		}

		public static int LogServerPort
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Url.logServerPort;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				Url.logServerPort = value;
			}
		}

		/// <summary>
		/// 查询本机外网IP的地址，空字符串时不查询
		/// </summary>
		public static string MyIp
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Url.myIp;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				Url.myIp = value;
			}
		}

		public static string BaseUrl
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Url.baseUrl;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				Url.baseUrl = value;
			}
		}

		/// <summary>
		/// A new array is built on each read, so any change a caller makes to it is gone by the
		/// next read; the first entry equals the default baseUrl, and only the last ends with a
		/// slash.
		/// </summary>
		public static string[] WebUrls
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new string[]
				{
					"https://cf.service.example",
					"http://cf1.service.example",
					"https://cf2.cf.service.example",
					"https://cf3.cf.service.example/"
				};
			}
		}

		public static string LogServerDomain
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Url.logServerDomain;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				Url.logServerDomain = value;
			}
		}

		/// <summary>
		/// 错误日志上传地址
		/// </summary>
		public static string LogError
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return "http://" + Url.LogServerDomain + "/APIV2/Log/sendError";
			}
		}

		/// <summary>
		/// 游戏路径日志上传地址
		/// </summary>
		public static string LogPath
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return "http://" + Url.LogServerDomain + "/APIV2/Log/sendPath";
			}
		}

		/// <summary>
		/// Runs once, before any static member is first used, so every property above already holds
		/// these values; an empty myIp and BaseUrl_IP start as "" rather than null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static Url()
		{
			Url.b_SetUrl = false;
			Url.baseUrl = "https://cf.service.example";
			Url.BaseUrl_IP = "";
			Url.logServerIp = "203.0.113.10";
			Url.logServerPort = 10001;
			Url.logServerDomain = "log.service.example";
			Url.myIp = "";
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Url()
		{
		}
	}
}
