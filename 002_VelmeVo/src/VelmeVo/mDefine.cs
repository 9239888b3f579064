/*
 * Holds shared settings and run-time state as mutable public static fields, with no locking, so
 * any class can read or overwrite them and every later reader sees the last value written. Static
 * initializers run in the order they are written, so Vip_URL is built from WEB_ADD's first value,
 * and reassigning WEB_ADD later leaves Vip_URL unchanged.
 */
namespace VelmeVo
{
	internal class mDefine
	{
		public static bool SDK_Error = false;

		public static bool SDK_L3 = true;

		public static int User_Info = 0;

		public static int User_Type = 2;

		public static int Free_Type = 1;

		public static bool SDK_login = false;

		public static int Speed_Mode = 0;

		/// <summary>
		/// YY_Info and YY_KEY are null until assigned, unlike YY_Start, which starts as an empty
		/// string, so readers must handle null.
		/// </summary>
		public static string YY_Info;

		public static bool SDK_YY = false;

		public static string YY_Start = "";

		public static string YY_KEY;

		/// <summary>
		/// None of these ids are readonly, so code elsewhere can replace the numbers at run time.
		/// </summary>
		public static int gid_Jianling_k = 834;

		public static int gid_HIZ1_u = 2051;

		public static int gid_HIZ1_ao = 2053;

		public static int gid_HIZ1_o = 2054;

		public static int gid_HIZ1_j = 3584;

		public static int gid_LOL_u = 59;

		public static int gid_LOL_k = 105;

		public static int gid_LOL_j = 654;

		public static int gid_START_u = 710;

		public static int gid_START_r = 135;

		public static int gid_START_o = 3360;

		public static int gid_BAOLEI_j = 4310;

		public static int gid_BAOLEI_u = 1466;

		public static int gid_BAOLEI_ao = 3815;

		public static int gid_BAOLEI_o = 3814;

		public static int SDK_Model = 3;

		public static int SDK_Load = 0;

		public static string DIR_BOX = "";

		public static string Server_Current = "";

		public static int Core_Mode = 1;

		/// <summary>
		/// 保存Core_Mode的本地配置文件（与LoginWindow读写的Config.ini相同，按字节异或'U'）
		/// </summary>
		public static string UserInfoFile = "Config.ini";

		public static int SDK_stopping = 0;

		/// <summary>
		/// 官网域名，各子窗口以"http://" + WEB_ADD + "/"打开
		/// </summary>
		public static string WEB_ADD = "www.gamebox.example";

		/// <summary>
		/// 会员充值页
		/// </summary>
		public static string Vip_URL = "http://" + WEB_ADD + "/vip/";

		/// <summary>
		/// 计时（Free_Type 1）用户的标记文件，由AcceleratorUtils.LognIn建立或删除
		/// </summary>
		public static string vip_path = System.AppDomain.CurrentDomain.BaseDirectory + "vip.ini";

		/// <summary>
		/// 更新用的目录与文件，均相对于工作目录（与UpdateFileModel的"_temp/"、"_bak/"一致）
		/// </summary>
		public static string Path_DirUpdate = Update.UpdateDefault.TEMP_FILE_DIR;

		/// <summary>
		/// Taken from Update.UpdateDefault like Path_DirUpdate, so the backup directory and log
		/// name follow that class's values.
		/// </summary>
		public static string Path_DirBackup = Update.UpdateDefault.BAK_FILE_DIR;

		public static string Path_LocalUpdateLog = Update.UpdateDefault.LOG_NAME;

		/// <summary>
		/// 下载下来的更新文件列表（服务器上的FileMd5.inf）
		/// </summary>
		public static string Path_LocalGetUpdateFileListFile = "FileMd5.inf";

		/// <summary>
		/// A bare file name, so file APIs resolve it against the current working directory, unlike
		/// vip_path, which is anchored to the application base directory.
		/// </summary>
		public static string Path_LocalGetifion = "Getifion.inf";

		/// <summary>
		/// FileCompare校验MD5时复制出的临时文件后缀
		/// </summary>
		public static string GET_UPDATE_FILE_LIST_TEMP_POSTFIX = Update.UpdateDefault.TEMP_FILE_DIR;
	}
}
