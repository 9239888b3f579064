/*
 * Works out which client files need replacing by downloading a list of "md5|relative name" lines,
 * filtering the names through black and white suffix lists and hashing the local copies.
 * GetUpdateFileList drives that check through IsRelativeFileName, FileNameExist and FileCompare.
 * Its models go back to the caller for download and swap. The other methods clear the update and
 * backup folders, create parent folders for target files and ask the server whether an update
 * applies. Paths and URLs come from mDefine and UpdateDefault, and progress goes to UpdateLog.
 */
using ICSharpCode.SharpZipLib.Zip;
using NaTools.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.CompilerServices;
using System.Web;

namespace VelmeVo.Update
{
    internal class UpdateFileService
    {
        /// <summary>
        /// Returns entries in list order and only those passing every check, so an up-to-date
        /// install yields an empty list; the list file goes to one fixed local path and each call
        /// overwrites it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<UpdateFileModel> GetUpdateFileList(string UrlMd5File, string UrlBase,
            string[] BlackFiles, string[] WhiteFiles)
        {
            var UpdateFileList = new List<UpdateFileModel>();
            // A failed list download throws, so the caller stops before anything is downloaded or
            // replaced.
            if (!DownloadService.HttpDownload(UrlMd5File, mDefine.Path_LocalGetUpdateFileListFile))
            {
                throw new Exception(string.Format("", UrlMd5File));
            }
            UpdateLog.Add(string.Format("---------------------------------", UrlMd5File));

            string[] strMd5FileLines = File.ReadAllLines(mDefine.Path_LocalGetUpdateFileListFile);
            for (int i = 0; i < strMd5FileLines.Length; i++)
            {
                // Each line must split into exactly two fields, hash first: "ab12|bin/x.dll" gives
                // ["ab12", "bin/x.dll"], while a blank line (one field) or a name containing '|'
                // (three fields) is logged with its 1-based line number and skipped.
                string[] LineParms = strMd5FileLines[i].Split('|');
                if (LineParms.Length != 2 || !IsRelativeFileName(LineParms[1]))
                {
                    UpdateLog.Add(string.Format("", i + 1, strMd5FileLines[i]));
                    continue;
                }
                UpdateFileModel update = new UpdateFileModel(LineParms[1], LineParms[0], UrlBase);
                // The black list wins over the white list, and since FileNameExist returns false
                // for an empty array, an empty white list selects nothing.
                if (!FileNameExist(update.Name, BlackFiles) && FileNameExist(update.Name, WhiteFiles))
                {
                    if (FileCompare(update.Md5, update.Path) == false)
                    {
                        UpdateLog.Add(string.Format("", update.Path));
                        UpdateFileList.Add(update);
                    }
                }
            }
            return UpdateFileList;
        }

        /// <summary>
        /// Hashes a temporary copy beside the file, after deleting any leftover copy because
        /// File.Copy without overwrite fails on an existing target; if no copy can be made the
        /// result is false and the file counts as changed. Hex case is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FileCompare(string md5,string path)
        {
            if (File.Exists(path) == false)
            {
                return false;
            }

            string tmpMd5WorkingDir = path + mDefine.GET_UPDATE_FILE_LIST_TEMP_POSTFIX;

            try
            {
                File.Delete(tmpMd5WorkingDir);
            }
            catch { }

            try
            {
                File.Copy(path, tmpMd5WorkingDir);
            }
            catch { }

            bool IsMatch = false;
            if (File.Exists(tmpMd5WorkingDir) &&
                md5.ToLower() == MyMD5.MyMD5File(tmpMd5WorkingDir).ToLower())
            {
                IsMatch = true;
            }

            try
            {
                File.Delete(tmpMd5WorkingDir);
            }
            catch { }

            return IsMatch;
        }

        /// <summary>
        /// Rejects invalid path characters, rooted names such as "C:\x" or "/x", and any '/' or '\'
        /// segment that trims to "..", so "bin/../x.dll" fails while "sub\a.dll" passes.
        /// </summary>
        private static bool IsRelativeFileName(string name)
        {
            if (name.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.IsPathRooted(name))
            {
                return false;
            }
            foreach (string part in name.Split('/', '\\'))
            {
                if (part.Trim() == "..")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Suffix match: entry ".dll" matches "lib/a.dll", "*" matches anything, blank entries are
        /// skipped; a null array throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool FileNameExist(string TargetFile, string[] AllFiles)
        {
            for (int i = 0; i < AllFiles.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(AllFiles[i]))
                {
                    if (AllFiles[i] == "*" || TargetFile.EndsWith(AllFiles[i]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DelOldFiles()
        {
            DelAllFile(mDefine.Path_DirUpdate);
            DelAllFile(mDefine.Path_DirBackup);

            UpdateDefault.ThreadSelectBestWebBaseUrlWorker_Api_L3();

            UpdateLog.Add(mDefine.Server_Current);
        }

        /// <summary>
        /// Deletes only top-level files, then tries the folder itself; Directory.Delete fails while
        /// subfolders remain, and that failure, like a missing folder, is swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DelAllFile(string Dir)
        {
            try
            {
                DirectoryInfo dirs = new DirectoryInfo(Dir);
                FileInfo[] files = dirs.GetFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        File.Delete(files[i].FullName);
                    }
                    catch { }
                }
                try
                {
                    Directory.Delete(Dir);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Takes the text before the last '/': "a/b/c.dll" gives "a/b". Without any '/',
        /// Substring(0, -1) throws and the catch leaves nothing created; "/x" gives an empty parent
        /// and returns early.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateFileDir(string FileFullPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(FileFullPath))
                {
                    return;
                }
                var path = FileFullPath.Substring(0, FileFullPath.LastIndexOf('/'));
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Posts the URL-encoded assembly version in a small JSON body to the box server's /exec
        /// endpoint and returns true only for code 0 with data.query equal to 1; every other reply
        /// or error is logged and yields false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BoxToUpdated()
        {
            try
            {
                string resVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string jsonPost;
                if (File.Exists(mDefine.Path_LocalGetifion))
                {
                    jsonPost = @"{""x"":""1"",""locale"":""" + HttpUtility.UrlEncode(resVersion) + @"""}";
                }
                else
                {
                    jsonPost = @"{""x"":""1"",""locale"":""" + HttpUtility.UrlEncode(resVersion) + @"""}";
                }
                var strUrl = UpdateDefault.URL_BOX_BASE + "/exec";
                var wc = new WebClient();
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Proxy = null;
                wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                var req = UpdateWebService.TryRequest(strUrl, jsonPost);
                if (req == null ||
                    req["code"] == null ||
                    (int)req["code"] != 0)
                {
                    throw new Exception(req != null && req["msg"] != null ? req["msg"].ToString() : "");
                }
                // A reply without a data object makes this indexing throw a
                // NullReferenceException, which the catch turns into false as well.
                if (req["data"]["query"] == null)
                {
                    throw new Exception("request faield. result exception.");
                }
                bool result = (int)req["data"]["query"] == 1;
                return result;

            }
            catch (Exception ex)
            {
                UpdateLog.Add(string.Format("Get web result faield. {0}", ex.ToString()));
            }
            return false;
        }
    }
}
