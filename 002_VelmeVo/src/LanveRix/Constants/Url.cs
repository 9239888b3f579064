using System.Runtime.CompilerServices;

namespace LanveRix.Constants
{
	internal class Url
	{
		public static bool b_SetUrl;

		public static string baseUrl;

		public static string BaseUrl_IP;

		public static string LogServerIp
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return "203.0.113.10";
			}
		}

		public static int LogServerPort
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return 10001;
			}
		}

		public static string MyIp
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return "";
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
		/// A new array is built on each call, so a caller may reorder or edit it without touching
		/// anyone else's copy.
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
				return "log.service.example";
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static Url()
		{
			Url.b_SetUrl = false;
			// Starts as the first WebUrls entry. The field is static, so a write through BaseUrl
			// replaces it for the whole process.
			Url.baseUrl = "https://cf.service.example";
			Url.BaseUrl_IP = "";
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Url()
		{
		}
	}
}
