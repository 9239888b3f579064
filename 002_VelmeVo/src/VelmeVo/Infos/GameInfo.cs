/*
 * Holds the data of one game entry and keeps its version and update state. Most members are plain
 * get/set properties. InstallationPath, ServerVersion, LocalVersion, CanUpdate and IsChecked call
 * Notify with their own name when set. Setting either ServerVersion or LocalVersion recomputes
 * CanUpdate once both are non-null. The read methods fill the version fields from a version file
 * or from version-named folders under InstallationPath. ChinesizePropertiesFile and
 * ReductionPropertiesFile copy files in from ChinsizeFileInfoList and restore them, using a
 * ".backup" file next to each destination.
 */
using VelmeVo.Common;
using VelmeVo.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
namespace VelmeVo.Infos
{
public class GameInfo : BinderBase
{
private int _GameId = 0;
/// <summary>
/// Kept apart from _GameId, so the local id and the server id can differ.
/// </summary>
private int _GameId_Server = 0;
private int _Game_YYID =0;
private int _is_DeleteNow = 0;
private int _is_SpeedNow = 0;
private int _MainType = 0;
private int _is_China = 0;
private int _is_China_Free = 0;
private int _is_China_Setting = 0;
private int _is_China_Show = 0;
private int _NewType = 0;
private int _is_hot = 0;
private int _heziTag = 0;
private int _product_id = 0;
private string _icon = null;
private string _UpdateUrl = null;
private string _img = null;
private string _tag = null;
private string _LocalListBackgroundURL = null;
private string _LocalListLogoURL = null;
private string _LocalNormalImageURL = null;
private string _LocalBigImageURL = null;
private string _LocalLibraryLogoURL = null;
private string _Name = null;
private string _RunningName = null;
private string _FileName = null;
private string _FileDirectory = null;
private string _UpdateFileName = null;
private string _ServerVersion;
private string _LocalVersion;
private string _LocalVersionFilePath;
private string _InstallationPath;
/// <summary>
/// Every path below is built by joining InstallationPath and a relative path as plain strings, with
/// no separator added, so InstallationPath must end with a backslash.
/// </summary>
private string _FlagFilePath = null; // 标记文件路径
private string _Flag = null; // 标记
private bool _CanUpdate;
/// <summary>
/// Has no default value. ChinesizePropertiesFile and ReductionPropertiesFile loop over it, so it
/// must be set before either is called, or the foreach throws NullReferenceException.
/// </summary>
private List<ChinsizeFileInfo> _ChinsizeFileInfoList;
/// <summary>
/// Public scratch state shared by the four folder-scan methods: each resets TempKey to 1, then
/// keeps the highest folder score seen so far in it and stores each folder's score in Temp.
/// </summary>
public long TempKey = 1;
public long Temp = 0;
/// <summary>
/// The Server_ fields and the plain LocalVersion_ fields form pairs: Projects, Solutions_A and
/// Solutions_B. Only the three LocalVersion_ fields are filled by methods in this class.
/// </summary>
private string _Server_LocalVersion_Projects = null;
private string _Server_LocalVersion_Solutions_A = null;
private string _Server_LocalVersion_Solutions_B = null;
private string _LocalVersion_Projects = null;
private string _LocalVersion_Solutions_A = null;
private string _LocalVersion_Solutions_B = null;
private bool _IsChecked;
private string _NewsURL;
private string _PathInfo;
private string _DownloadGameURL = null; // 下载游戏URL
public GameInfo()
{
}
~GameInfo()
{
}
public int GameId
{
get { return _GameId; }
set { _GameId = value; }
}
public int GameId_server
{
get { return _GameId_Server; }
set { _GameId_Server = value; }
}
public int Game_YYID
{
get { return _Game_YYID; }
set { _Game_YYID = value; }
}
public int is_DeleteNow
{
get { return _is_DeleteNow; }
set { _is_DeleteNow = value; }
}
public int is_SpeedNow
{
get { return _is_SpeedNow; }
set { _is_SpeedNow = value; }
}
public int MainType
{
get { return _MainType; }
set { _MainType = value; }
}
public int is_China
{
get { return _is_China; }
set { _is_China = value; }
}
public int is_China_Free
{
get { return _is_China_Free; }
set { _is_China_Free = value; }
}
public int is_China_Setting
{
get { return _is_China_Setting; }
set { _is_China_Setting = value; }
}
public int is_China_Show
{
get { return _is_China_Show; }
set { _is_China_Show = value; }
}
public int NewType
{
get { return _NewType; }
set { _NewType = value; }
}
public int is_hot
{
get { return _is_hot; }
set { _is_hot = value; }
}
public int heziTag
{
get { return _heziTag; }
set { _heziTag = value; }
}
public int product_id
{
get { return _product_id; }
set { _product_id = value; }
}
public string icon
{
get { return _icon; }
set { _icon = value; }
}
public string UpdateUrl
{
get { return _UpdateUrl; }
set { _UpdateUrl = value; }
}
public string img
{
get { return _img; }
set { _img = value; }
}
public string tag
{
get { return _tag; }
set { _tag = value; }
}
public string LocalListBackgroundURL
{
get { return _LocalListBackgroundURL; }
set { _LocalListBackgroundURL = value; }
}
public string LocalListLogoURL
{
get { return _LocalListLogoURL; }
set { _LocalListLogoURL = value; }
}
public string LocalNormalImageURL
{
get { return _LocalNormalImageURL; }
set { _LocalNormalImageURL = value; }
}
public string LocalBigImageURL
{
get { return _LocalBigImageURL; }
set { _LocalBigImageURL = value; }
}
public string LocalLibraryLogoURL
{
get { return _LocalLibraryLogoURL; }
set { _LocalLibraryLogoURL = value; }
}
public string Name
{
get { return _Name; }
set { _Name = value; }
}
public string RunningName
{
get { return _RunningName; }
set { _RunningName = value; }
}
public string FileName
{
get { return _FileName; }
set { _FileName = value; }
}
public string FileDirectory
{
get { return _FileDirectory; }
set { _FileDirectory = value; }
}
public string UpdateFileName
{
get { return _UpdateFileName; }
set { _UpdateFileName = value; }
}
/// <summary>
/// 游戏安装路径
/// </summary>
public string InstallationPath
{
get
{
return _InstallationPath;
}
set
{
_InstallationPath = value;
Notify("InstallationPath");
}
}
/// <summary>
/// 服务器端游戏版本
/// </summary>
public string ServerVersion
{
get { return _ServerVersion; }
set
{
_ServerVersion = value;
Notify("ServerVersion");
// The null check stops CanUpdate from being computed before both versions are known. The
// comparison is a culture-sensitive string comparison, not a numeric one. For example, server
// "1.2" against local "1.1" gives a positive result, so CanUpdate becomes true.
if (_LocalVersion != null && _ServerVersion != null)
{
CanUpdate = _ServerVersion.CompareTo(_LocalVersion) > 0;
}
}
}
/// <summary>
/// 本地游戏版本文件路径
/// </summary>
public string LocalVersionFilePath
{
get { return _LocalVersionFilePath; }
set { _LocalVersionFilePath = value; }
}
/// <summary>
/// 本地游戏英雄联盟服务器端版本
/// </summary>
public string Server_LocalVersion_Projects
{
get { return _Server_LocalVersion_Projects; }
set { _Server_LocalVersion_Projects = value; }
}
/// <summary>
/// 本地游戏英雄联盟解决方案版本
/// </summary>
public string Server_LocalVersion_Solutions_A
{
get { return _Server_LocalVersion_Solutions_A; }
set { _Server_LocalVersion_Solutions_A = value; }
}
/// <summary>
/// 本地游戏英雄联盟解决方案版本 B
/// </summary>
public string Server_LocalVersion_Solutions_B
{
get { return _Server_LocalVersion_Solutions_B; }
set { _Server_LocalVersion_Solutions_B = value; }
}
/// <summary>
/// 本地游戏英雄联盟版本
/// </summary>
public string LocalVersion_Projects
{
get { return _LocalVersion_Projects; }
set { _LocalVersion_Projects = value; }
}
/// <summary>
/// 本地游戏英雄联盟解决方案版本
/// </summary>
public string LocalVersion_Solutions_A
{
get { return _LocalVersion_Solutions_A; }
set { _LocalVersion_Solutions_A = value; }
}
/// <summary>
/// 本地游戏英雄联盟解决方案版本 B
/// </summary>
public string LocalVersion_Solutions_B
{
get { return _LocalVersion_Solutions_B; }
set { _LocalVersion_Solutions_B = value; }
}
/// <summary>
/// 本地游戏版本
/// </summary>
public string LocalVersion
{
get { return _LocalVersion; }
set
{
_LocalVersion = value;
Notify("LocalVersion");
// Mirrors the ServerVersion setter, so whichever version is set second triggers the CanUpdate
// check.
if (_LocalVersion != null && _ServerVersion != null)
{
CanUpdate = _ServerVersion.CompareTo(_LocalVersion) > 0;
}
}
}
/// <summary>
/// 标记文件路径
/// </summary>
public string FlagFilePath
{
get { return _FlagFilePath; }
set { _FlagFilePath = value; }
}
public string Flag
{
get { return _Flag; }
set { _Flag = value; }
}
/// <summary>
/// 是否可以升级
/// </summary>
public bool CanUpdate
{
get { return _CanUpdate; }
// Private, so CanUpdate only changes through the ServerVersion and LocalVersion setters.
private set
{
_CanUpdate = value;
Notify("CanUpdate");
}
}
public List<ChinsizeFileInfo> ChinsizeFileInfoList
{
get { return _ChinsizeFileInfoList; }
set { _ChinsizeFileInfoList = value; }
}
public bool IsChecked
{
get { return _IsChecked; }
set
{
_IsChecked = value;
Notify("IsChecked");
}
}
/// <summary>
/// 资讯Url
/// </summary>
public string NewsURL
{
get { return _NewsURL; }
set { _NewsURL = value; }
}
/// <summary>
/// 详情参数
/// </summary>
public string PathInfo
{
get { return _PathInfo; }
set { _PathInfo = value; }
}
/// <summary>
/// 下载游戏URL
/// </summary>
public string DownloadGameURL
{
get { return _DownloadGameURL; }
set { _DownloadGameURL = value; }
}
/// <summary>
/// 获取游戏本地版本
/// </summary>
/// <returns></returns>
public bool GetLocalVersion()
{
// When the file exists, the whole file is decoded as UTF-8 and used untrimmed as LocalVersion.
// That goes through the setter, so CanUpdate may be recomputed. When the file is missing,
// LocalVersion is left unchanged and false is returned.
if (File.Exists(InstallationPath + LocalVersionFilePath))
{
byte[] data = File.ReadAllBytes(InstallationPath + LocalVersionFilePath);
LocalVersion = Encoding.UTF8.GetString(data);
return true;
}
return false;
}
public static long IpToInt(string ip)
{
char[] separator = new char[] { '.' };
string[] items = ip.Split(separator);
return long.Parse(items[0]) << 24
| long.Parse(items[1]) << 16
| long.Parse(items[2]) << 8
| long.Parse(items[3]);
}
/// <summary>
/// 获取英雄联盟本地版本
/// </summary>
/// <returns></returns>
public bool GetLocalVersion_lol()
{
// Treats each subfolder name as a dotted version and picks the highest-scoring one as
// LocalVersion.
string u_path = InstallationPath + @"Game\InstallCache";
FileHelpUtils.Log(u_path);
if (Directory.Exists(u_path))
{
string retDir = "";
string tempRetDir = "";
TempKey = 1;
// Every subfolder name must parse in IpToInt, or the exception escapes this method. A score equal
// to the current best also wins, so on a tie the folder enumerated later is kept. A folder scoring
// 0 is never chosen, because TempKey starts at 1.
foreach (string subDir in Directory.GetDirectories(u_path))
{
tempRetDir = subDir;
string tttt = Path.GetFileName(tempRetDir);
Temp = IpToInt(tttt);
if (Temp >= TempKey)
{
TempKey = Temp;
retDir = tempRetDir;
}
}
// If no folder qualified, retDir is still empty, Path.GetFileName returns an empty string, and
// true is still returned.
LocalVersion = Path.GetFileName(retDir);
FileHelpUtils.Log(LocalVersion);
return true;
}
// Reached only when the InstallCache folder is missing. Clearing LocalVersion goes through its
// setter, which calls Notify, but CanUpdate is not recomputed because the value is null.
LocalVersion = null;
return false;
}
/// <summary>
/// 获取英雄联盟本地版本
/// </summary>
/// <returns></returns>
public bool GetLocalVersion_lol_Projects()
{
// Same scan as GetLocalVersion_lol, but it reads the Projects config folder and stores its result
// in LocalVersion_Projects, which has no change notification.
string u_path = InstallationPath + @"Solutions\projects_LOWA_Product\LOL\Game\Config";
FileHelpUtils.Log(u_path);
if (Directory.Exists(u_path))
{
string retDir = "";
string tempRetDir = "";
TempKey = 1;
foreach (string subDir in Directory.GetDirectories(u_path))
{
tempRetDir = subDir;
string tttt = Path.GetFileName(tempRetDir);
Temp = IpToInt(tttt);
if (Temp >= TempKey)
{
TempKey = Temp;
retDir = tempRetDir;
}
}
LocalVersion_Projects = Path.GetFileName(retDir);
FileHelpUtils.Log(LocalVersion_Projects);
return true;
}
// On a missing folder this clears LocalVersion, not LocalVersion_Projects.
LocalVersion = null;
return false;
}
/// <summary>
/// 获取英雄联盟本地版本
/// </summary>
/// <returns></returns>
public bool GetLocalVersion_lol_Solutions_A()
{
// Same scan applied to Solutions\config. The result goes into LocalVersion_Solutions_A.
string u_path = InstallationPath + @"Solutions\config";
FileHelpUtils.Log(u_path);
if (Directory.Exists(u_path))
{
string retDir = "";
string tempRetDir = "";
TempKey = 1;
foreach (string subDir in Directory.GetDirectories(u_path))
{
tempRetDir = subDir;
string tttt = Path.GetFileName(tempRetDir);
Temp = IpToInt(tttt);
if (Temp >= TempKey)
{
TempKey = Temp;
retDir = tempRetDir;
}
}
LocalVersion_Solutions_A = Path.GetFileName(retDir);
FileHelpUtils.Log(LocalVersion_Solutions_A);
return true;
}
LocalVersion = null;
return false;
}
/// <summary>
/// 获取英雄联盟本地版本
/// </summary>
/// <returns></returns>
public bool GetLocalVersion_lol_Solutions_B()
{
// Scans the same Game\InstallCache folder as GetLocalVersion_lol, but writes the folder name into
// LocalVersion_Solutions_B instead of LocalVersion.
string u_path = InstallationPath + @"Game\InstallCache";
FileHelpUtils.Log(u_path);
if (Directory.Exists(u_path))
{
string retDir = "";
string tempRetDir = "";
TempKey = 1;
foreach (string subDir in Directory.GetDirectories(u_path))
{
tempRetDir = subDir;
string tttt = Path.GetFileName(tempRetDir);
Temp = IpToInt(tttt);
if (Temp >= TempKey)
{
TempKey = Temp;
retDir = tempRetDir;
}
}
LocalVersion_Solutions_B = Path.GetFileName(retDir);
FileHelpUtils.Log(LocalVersion_Solutions_B);
return true;
}
LocalVersion = null;
return false;
}
/// <summary>
/// 更新修复游戏
/// </summary>
public void UpdateRepairButtonExecute()
{
try
{
// Restores the backed-up files first, so the patcher starts from the files as they were before
// ChinesizePropertiesFile ran.
ReductionPropertiesFile();
Process.Start(InstallationPath + @"patcher\patcher\LettersPatcher.exe");
}
catch (Exception ex)
{
// The full exception is only logged. Callers receive a new exception with a fixed message and no
// inner exception.
FileHelpUtils.Log(ex.ToString());
throw new Exception("一键修复执行失败,请您重新下载游戏!");
}
}
/// <summary>
/// 文件中文化
/// </summary>
public void ChinesizePropertiesFile()
{
// Each entry's source path is relative to MainWindow.AppPath, and its destination path is relative
// to InstallationPath.
foreach (var file in ChinsizeFileInfoList)
{
// 备份初始化文件
if (file.IsBackupInitFile && !File.Exists(InstallationPath + file.DestinationFilePath + @".backup") &&
File.Exists(InstallationPath + file.DestinationFilePath))
{
// A backup is made only if none exists yet. Running this method again therefore keeps the first,
// unmodified copy instead of backing up an already replaced file. When the destination does not
// exist, no backup is made and the copy below simply creates the file.
File.Copy(InstallationPath + file.DestinationFilePath, InstallationPath + file.DestinationFilePath + @".backup");
}
// 复制文件
File.Copy(MainWindow.AppPath + file.SourceFilePath, InstallationPath + file.DestinationFilePath, true);
}
}
/// <summary>
/// 文件还原初始化
/// </summary>
public void ReductionPropertiesFile()
{
// Only entries marked IsBackupInitFile that still have a ".backup" file are restored. Other copied
// files stay in place.
foreach (var file in ChinsizeFileInfoList)
{
// 还原初始化文件
if (file.IsBackupInitFile && File.Exists(InstallationPath + file.DestinationFilePath + @".backup"))
{
// Overwrites the current file with the backup and then deletes the backup. A later
// ChinesizePropertiesFile call will then take a fresh backup, and a second restore does nothing.
File.Copy(InstallationPath + file.DestinationFilePath + @".backup", InstallationPath + file.DestinationFilePath, true);
File.Delete(InstallationPath + file.DestinationFilePath + @".backup");
}
}
}
}
}
