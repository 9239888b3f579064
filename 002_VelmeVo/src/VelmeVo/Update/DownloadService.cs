/*
 * Downloads a file over HTTP into a sibling .temp file and replaces the target only after the
 * download succeeds. It reports success as a bool instead of throwing. The second overload adds an
 * MD5 check through UpdateFileService.FileCompare. On a mismatch it downloads and checks once
 * more, logging both attempts through UpdateLog.
 */
using System.Net;
using System.IO;

namespace VelmeVo.Update
{
    /// <summary>
    /// 下载服务
    /// </summary>
    public class DownloadService
    {
        /// <summary>
        /// Http下载文件
        /// </summary>
        /// <param name="Url">下载文件地址</param>
        /// <param name="filename">下载文件物理路径</param>
        /// <returns></returns>
        public static bool HttpDownload(string Url, string filename)
        {
            try
            {
                WebClient wc = new WebClient();

                // Writing to the .temp name first means that a failed download leaves any existing
                // target file in place.
                string temp_filename = filename + ".temp";
                //删除临时文件
                try { File.Delete(temp_filename); }
                catch { }

                // Throws on a network or server failure; the outer catch turns that into false
                // before the target is touched.
                wc.DownloadFile(Url, temp_filename);               

                //删除原文件
                try { File.Delete(filename); }
                catch { }

                //重命名临时文件为文件名称
                try
                {
                    // Copy then delete, instead of a move. Copy without overwrite throws if the
                    // target still exists (for example, when the earlier delete failed silently),
                    // and that case returns false.
                    System.IO.File.Copy(temp_filename, filename);
                    System.IO.File.Delete(temp_filename);
                }
                catch
                {
                    //磁盘写故障
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }           
        }
        /// <summary>
        /// http下载文件2
        /// </summary> 
        /// <param name="Url">下载文件地址</param> 
        /// <param name="SavePathWithName">下载后文件保存路径文件名。如：c:\aa.txt</param> 
        /// <param name="Md5">文件的md5校验值</param>
        /// <returns></returns> 
        public static bool HttpDownload(string Url, string SavePathWithName,string Md5)
        {
            // Example: the first download succeeds but its hash differs, so the file is fetched
            // again. A second mismatch returns false and leaves the mismatched file at the target
            // path.
            if (!HttpDownload(Url, SavePathWithName))
            {                
                return false;
            }
            else
            {
                //必须再次验证下md5
                if (!UpdateFileService.FileCompare(Md5, SavePathWithName))
                {
                    //失败，再试一次下载，再验证一次
                    UpdateLog.Add(string.Format("HttpDownload {0}失败，再次尝试下载..", Url));
                    if (!HttpDownload(Url, SavePathWithName))
                    {                       
                        return false;
                    }
                    else
                    {
                        if (!UpdateFileService.FileCompare(Md5, SavePathWithName))
                        {
                            UpdateLog.Add(string.Format("HttpDownload {0}再次尝试失败，最终md5校验失败！！！。", Url));
                            return false;
                        }
                    }
                }                
            }
            return true;
        }
    }
}
