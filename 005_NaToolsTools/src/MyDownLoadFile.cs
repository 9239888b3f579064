/*
 * Starts asynchronous file downloads described by DownLoadFileInfo. Each info object carries the
 * URL, the save path, a needs-sync flag and optional progress and completion callbacks.
 * DownLoadFile hooks those callbacks to a WebClient and calls DownloadFileAsync. The info object
 * is passed as user state, so handlers can read it back from the event arguments' UserState.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.IO;

namespace NaTools.Tools
{
    //下载需要的参数
    public class DownLoadFileInfo
    {
        //保存名字
        public string strName { get; set; }
        //下载地址
        public string strDownPath { get; set; }
        //保存路径
        public string strSavePath { get; set; }
        //是否需要更新
        public bool bNeedSyn { get; set; }

        //同步进度
        public string SynProgress { get; set; }


        //下载进度变化回调
        public DownloadProgressChanged funProgressChanged { get; set; }

        //下载完成回调
        public DownloadFileFinish funDownFinish { get; set; }

        /// <summary>
        /// New entries start with bNeedSyn true and SynProgress "0", so DownLoadFile acts on them
        /// until something clears the flag.
        /// </summary>
        public DownLoadFileInfo(string name, string downPath, string savePath, DownloadProgressChanged changed, DownloadFileFinish finish)
        {
            strName = name;
            strDownPath = downPath;
            strSavePath = savePath;
            funProgressChanged = changed;
            funDownFinish = finish;
            bNeedSyn = true;
            SynProgress = "0";
        }
    }

    public class MyDownLoadFlie
    {
        /// <summary>
        /// 异步下载文件
        /// </summary>
        public static void DownLoadFile(DownLoadFileInfo FileInfo)
        {
            // Entries with bNeedSyn false are skipped, and neither callback fires.
            if (FileInfo.bNeedSyn)
            {
                // DownloadFileAsync returns at once. Failures during the transfer reach
                // funDownFinish through the completed event's Error; only setup failures, such as
                // a malformed URL, land in the catch.
                try
                {
                    WebClient download = new WebClient();
                    if (FileInfo.funProgressChanged != null) download.DownloadProgressChanged += new DownloadProgressChangedEventHandler(FileInfo.funProgressChanged.Invoke);
                    if (FileInfo.funDownFinish != null) download.DownloadFileCompleted += new AsyncCompletedEventHandler(FileInfo.funDownFinish.Invoke);
                    download.DownloadFileAsync(new Uri(FileInfo.strDownPath), FileInfo.strSavePath, FileInfo);
                }
                catch (Exception ex)
                {
                    NaLog.mLog.Error(string.Format("Exception:{0}", ex.ToString()));
                }
            }
        }
    }
}
