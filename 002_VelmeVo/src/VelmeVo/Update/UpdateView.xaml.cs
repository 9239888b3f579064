/*
 * Runs the update in a WPF window whose DataContext is the shared UpdateViewData. A thread-pool
 * worker fetches the stale-file list, downloads each file to its temp path with hash checking,
 * then backs up and swaps in the files. The window closes afterwards. bNeedRestart turns true only
 * when all of this finishes without an exception, and bUpdate picks the white list.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using ICSharpCode.SharpZipLib.Zip;
using System.Windows.Threading;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace VelmeVo.Update
{
    public partial class UpdateView : Window
    {
        private bool bUpdate = false;

        /// <summary>
        /// Read by the window's opener to learn whether files were replaced; stays false when the
        /// worker failed.
        /// </summary>
        public bool bNeedRestart = false;

        List<UpdateFileModel> UpdateFileList = new List<UpdateFileModel>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UpdateView(bool bUpdate = false)
        {
            this.bUpdate = bUpdate;
            InitializeComponent();
            this.DataContext = UpdateViewData.GetInstance();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(Work);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Work(Object obj)
        {
            try
            {
                UpdateLog.Add("开始检查更新文件。");
                // Both branches share the list URL, base path and black list; only the white list
                // differs.
                if (bUpdate)
                {
                    UpdateFileList.AddRange(UpdateFileService.GetUpdateFileList(UpdateDefault.URL_BOX_MD5_INF, UpdateDefault.URL_BOX_CLIENT_PATH,
                        UpdateDefault.BOX_BLACK_FILES, UpdateDefault.BOX_WHITE_FILES));
                }
                else
                {
                    UpdateFileList.AddRange(UpdateFileService.GetUpdateFileList(UpdateDefault.URL_BOX_MD5_INF, UpdateDefault.URL_BOX_CLIENT_PATH,
                        UpdateDefault.BOX_BLACK_FILES, UpdateDefault.BRIBETRO_WHITE_FILES));
                }

                UpdateLog.Add(string.Format("检查更新文件完成，共{0}个文件需要更新。", UpdateFileList.Count));

                // The maximum equals the file count, so each finished download moves the bar one
                // step; with zero files the loops do nothing and the update still completes.
                UpdateViewData.GetInstance().ProgressBarMaximum = UpdateFileList.Count;
                if (!Directory.Exists(mDefine.Path_DirUpdate))
                {
                    Directory.CreateDirectory(mDefine.Path_DirUpdate);
                }
                //下载
                for (int i = 0; i < UpdateFileList.Count; i++)
                {
                    
                    // Up to three attempts per file: a false first result triggers a second, and a
                    // false second throws into the catch, which makes a third. An exception from
                    // either early attempt also jumps there. A final failure escapes to the outer
                    // catch before any backup or replacement.
                    try
                    {
                        if (!DownloadService.HttpDownload(UpdateFileList[i].Url, UpdateFileList[i].TempFileFullName, UpdateFileList[i].Md5))
                        {
                            if (!DownloadService.HttpDownload(UpdateFileList[i].Url, UpdateFileList[i].TempFileFullName, UpdateFileList[i].Md5))
                            {
                                throw new Exception(string.Format("Download file faield. file:{0}", UpdateFileList[i].Name));
                            }
                        }
                    }
                    catch
                    {
                        if (!DownloadService.HttpDownload(UpdateFileList[i].Url, UpdateFileList[i].TempFileFullName, UpdateFileList[i].Md5))
                        {
                            throw new Exception(string.Format("Download file faield. file:{0}", UpdateFileList[i].Name));
                        }
                    }
                    UpdateViewData.GetInstance().ProgressBarVaule += 1;

                    UpdateLog.Add(string.Format("Finish download: {0}", UpdateFileList[i].Url));
                }
                //备份
                if (!Directory.Exists(mDefine.Path_DirBackup))
                {
                    Directory.CreateDirectory(mDefine.Path_DirBackup);
                }
                // CreateFileDir makes the parent folder for files new to this install.
                for (int i = 0; i < UpdateFileList.Count; i++)
                {
                    UpdateFileService.CreateFileDir(UpdateFileList[i].Path);
                    try
                    {
                        // The old backup is removed first because File.Move fails when the
                        // destination exists.
                        File.Delete(UpdateFileList[i].BakFileFullName);
                    }
                    catch { }
                    try
                    {
                        File.Move(UpdateFileList[i].Path, UpdateFileList[i].BakFileFullName);
                    }
                    catch { }
                    //--更新
                    try
                    {
                        // Frees the target path in case the move to backup failed, so the temp
                        // file can take its place; errors in these steps are swallowed.
                        File.Delete(UpdateFileList[i].Path);
                    }
                    catch { }
                    try
                    {
                        File.Move(UpdateFileList[i].TempFileFullName, UpdateFileList[i].Path);
                    }
                    catch { }
                }

                UpdateLog.Add("完成更新");
                bNeedRestart = true;
            }
            catch (Exception ex)
            {
                UpdateLog.Add("更新异常:" + ex.Message);
            }
            StopAndClose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StopAndClose()
        {
            // Work calls this after success or failure from a pool thread, so Close is marshalled
            // onto the window's thread through the Dispatcher.
            new Thread(() =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.Close();
                }));
            }).Start();
        }
    }
}
