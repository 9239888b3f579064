/*
 * Compresses a directory tree into a zip archive and extracts zip archives, optionally
 * password-protected, into a directory, using SharpZipLib streams. The Async methods queue the
 * work on the thread pool and return at once, so progress and completion events fire on a pool
 * thread rather than the caller's. The directory compress and the two extract methods report each
 * entry through ZipChanged or UnZipChanged. They then raise Completed with an empty message on
 * success, or with an error text when validation fails or an exception is caught inside their try
 * block. The static string-array overload raises no events, and extraction skips entries that
 * resolve outside the target directory.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Threading;

namespace Hanhua.Common
{
    /// <summary>
    /// zip压缩类
    /// </summary>
    public class Zip
    {

        /// <summary>
        /// 压缩进度变化事件
        /// </summary>
        public event ZipChangedEventHander ZipChanged;

        /// <summary>
        /// 解压进度变化事件
        /// </summary>
        public event UnZipChangedEventHander UnZipChanged;
        
        /// <summary>
        /// 完成事件
        /// </summary>
        public event CompletedEventHander Completed;

        /// <summary>
        /// 异步压缩
        /// </summary>
        /// <param name="dirPath">要压缩的文件夹路径</param>
        /// <param name="zipFilePath">压缩文件路径(如果为空则压缩文件为压缩文件夹同级的zip文件)</param>
        public void AsyncZip(string dirPath, string zipFilePath)
        {
            // ZipEx runs on a worker thread, so any event handler that touches UI objects has to
            // marshal back to the UI thread itself.
            ThreadPool.QueueUserWorkItem(a => ZipEx(dirPath, zipFilePath));           
        }

        /// <summary>
        /// 压缩
        /// </summary>
        /// <param name="dirPath">要压缩的文件夹路径</param>
        /// <param name="zipFilePath">压缩文件路径</param>
        private void ZipEx(string dirPath, string zipFilePath)
        {
            // Only the empty string is rejected here; a null path falls through to
            // Directory.Exists, which returns false for it. Both cases are reported through
            // Completed, not thrown.
            if (dirPath == string.Empty)
            {
                Complete("要压缩的文件夹不能为空！");
                return;
            }
            if (!Directory.Exists(dirPath))
            {
                Complete("要压缩的文件夹不存在！");
                return;
            }

            //压缩文件名为空时使用文件夹名＋.zip
            if (zipFilePath == string.Empty)
            {
                // Strips one trailing backslash so that "C:\data\" gives "C:\data.zip" beside the
                // folder, not "C:\data\.zip" inside it.
                if (dirPath.EndsWith("\\"))
                {
                    dirPath = dirPath.Substring(0, dirPath.Length - 1);                
                }
                zipFilePath = dirPath + ".zip";
            }

            try
            {
                // Lists every file in all subdirectories up front so the total is known for
                // progress; empty directories produce no entries.
                string[] filenames = Directory.GetFiles(dirPath, string.Format("{0}", "*"), SearchOption.AllDirectories);

                // File.Create overwrites any existing archive at that path.
                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFilePath)))
                {
                    s.SetLevel(9); // 最高压缩级别
                    byte[] buffer = new byte[4096];
                    int i = 0;
                    foreach (string file in filenames)
                    {
                        // The counter is 1-based, so the first event reports current 1 of
                        // filenames.Length.
                        i++;                        

                        //打开压缩文件
                        ZipChange(filenames.Length, i, file);
                        
                        // The entry name is the path relative to dirPath: with "C:\data", the file
                        // "C:\data\sub\a.txt" becomes "sub\a.txt", which keeps the folder layout
                        // inside the archive. Replace removes every occurrence of the prefix, not
                        // only the leading one.
                        ZipEntry entry = new ZipEntry(file.Replace(dirPath + "\\", ""));
                        // Stamps the entry with the time of compression, not the source file's
                        // last-write time.
                        entry.DateTime = DateTime.Now;

                        // PutNextEntry must come before the entry's bytes; everything written
                        // until the next PutNextEntry belongs to this entry.
                        s.PutNextEntry(entry);                        

                        using (FileStream fs = File.OpenRead(file))
                        {
                            int sourceBytes;
                            do
                            {
                                // Copies in 4096-byte chunks; the last Read returns 0, and the
                                // zero-length Write adds nothing before the loop ends.
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
                    // Finish writes the archive's central directory; without it the output is not
                    // a readable zip.
                    s.Finish();
                    s.Close();
                }
            }
            catch (Exception e)
            {
                // A partly written archive can stay on disk after a failure, because File.Create
                // has already made it.
                Complete(e.Message);
                return;
            }

            // An empty message means success, which CompleteEventArgs.IsError reads as false.
            Complete(string.Empty);

        }

        /// <summary>
        /// 异步解压
        /// </summary>
        /// <param name="zipFilePath">压缩文件路径</param>
        /// <param name="unZipDir">解压到文件夹(如果为空则解压到压缩文件同级目录中，文件夹名为压缩文件名)</param>
        public void AsyncUnZip(string zipFilePath, string unZipDir)
        {
            ThreadPool.QueueUserWorkItem(a => UnZipEx(zipFilePath, unZipDir));
        }

        /// <summary>
        /// 异步解压(包括密码)
        /// </summary>
        public void AsyncUnZip(string zipFilePath, string unZipDir, string password)
        {
            ThreadPool.QueueUserWorkItem(a => UnZipEx(zipFilePath, unZipDir, password));
        }



        /// <summary>
        /// ZIP压缩多个文件并加密
        /// </summary>
        /// <param name="fileToZips">要压缩的文件路径</param>
        /// <param name="unZipDir">压缩后存放路径</param>
        /// <param name="password">设置密码</param>
        public void AsyncUnZip(string[] fileToZips, string unZipDir, string password)
        {
            // Queues the static overload below, which adds the listed files into the archive at
            // unZipDir rather than extracting. No progress or Completed event is raised for it.
            ThreadPool.QueueUserWorkItem(a => UnZipEx(fileToZips, unZipDir, password));
        }

        /// <summary>
        /// Opens the existing archive at zipedFile, sets the password for entries added in this
        /// update, and adds every path in one batch. Nothing here catches exceptions, so when this
        /// is queued by AsyncUnZip they escape the thread-pool work item.
        /// </summary>
        public static void UnZipEx(string[] fileToZips, string zipedFile, string pwd)
        {
            using (ZipFile file = new ZipFile(zipedFile))
            {
                file.Password = pwd;
                // Additions are only staged between BeginUpdate and CommitUpdate; CommitUpdate
                // writes them into the file.
                file.BeginUpdate();
                foreach (string fileToZip in fileToZips)
                {
                    file.Add(fileToZip);
                }
                file.CommitUpdate();
                file.Close();
            }
        }
        /// <param name="zipFilePath">压缩文件路径</param>
        /// <param name="unZipDir">解压到文件夹(如果为空则解压到压缩文件同级目录中，文件夹名为压缩文件名)</param>
        public void UnZipEx(string zipFilePath, string unZipDir)
        {
            if (zipFilePath == string.Empty)
            {
                Complete("压缩文件不能为空！");
                return;
            }
            if (!File.Exists(zipFilePath))
            {
                Complete("压缩文件不存在！");
                return;
            }
             //解压文件夹为空时默认与压缩文件同级目录下，跟压缩文件同名的文件夹
            if (unZipDir == string.Empty)
                unZipDir = zipFilePath.Replace(Path.GetFileName(zipFilePath), Path.GetFileNameWithoutExtension(zipFilePath));
            // For "D:\pkg\a.zip" the default folder is "D:\pkg\a". The trailing backslash added
            // here lets entry names be appended directly, as in "D:\pkg\a\" + "sub/x.txt".
            if (!unZipDir.EndsWith("\\"))
                unZipDir += "\\";
            // This runs before the try, so a failure to create the folder throws to the caller
            // instead of reaching Completed.
            if (!Directory.Exists(unZipDir))
                Directory.CreateDirectory(unZipDir);
            
            try
            {
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
                {
                    ZipEntry theEntry;
                    int i = 0;
                    // GetNextEntry returns null after the last entry. Each call also positions the
                    // stream at that entry's data, which the Read loop below consumes.
                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        i++;

                        //打开压缩文件
                        UnZipChange((int)s.Length, i, theEntry.Name);                        

                        // An entry whose name resolves outside unZipDir, such as "..\x.txt", is
                        // skipped silently even though progress was already reported for it. This
                        // keeps every written file inside the target folder.
                        if (!IsUnderDirectory(unZipDir, unZipDir + theEntry.Name))
                            continue;

                        // For "sub/x.txt" the parts are "sub" and "x.txt". A directory entry
                        // "sub/" gives an empty file name, so it only creates the folder.
                        string directoryName = Path.GetDirectoryName(theEntry.Name);
                        string fileName = Path.GetFileName(theEntry.Name);

                        if (directoryName.Length > 0)
                        {
                            Directory.CreateDirectory(unZipDir + directoryName);
                        }
                        if (fileName != String.Empty)
                        {
                            // File.Create overwrites an existing file of the same name.
                            using (FileStream streamWriter = File.Create(unZipDir + theEntry.Name))
                            {
                                byte[] data = new byte[2048];
                                while (true)
                                {
                                    // Read returns at most the current entry's remaining bytes and
                                    // 0 at its end, so this loop stops at each entry boundary.
                                    int size = s.Read(data, 0, data.Length);
                                    if (size > 0)
                                        streamWriter.Write(data, 0, size);
                                    else
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Complete(e.Message);
                return;
            }
            Complete(string.Empty);
        }

        /// <summary>
        /// Matches the two-argument overload, except that Password is set on the stream before the
        /// first GetNextEntry so that encrypted entries are decrypted while they are read. An error
        /// caused by a wrong password lands in the catch and is reported through Completed.
        /// </summary>
        public void UnZipEx(string zipFilePath, string unZipDir, string password)
        {
            if (zipFilePath == string.Empty)
            {
                Complete("压缩文件不能为空！");
                return;
            }
            if (!File.Exists(zipFilePath))
            {
                Complete("压缩文件不存在！");
                return;
            }
            //解压文件夹为空时默认与压缩文件同级目录下，跟压缩文件同名的文件夹
            if (unZipDir == string.Empty)
                unZipDir = zipFilePath.Replace(Path.GetFileName(zipFilePath), Path.GetFileNameWithoutExtension(zipFilePath));
            if (!unZipDir.EndsWith("\\"))
                unZipDir += "\\";
            if (!Directory.Exists(unZipDir))
                Directory.CreateDirectory(unZipDir);

            try
            {
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
                {
                    s.Password = password;
                    ZipEntry theEntry;
                    int i = 0;
                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        i++;
                       
                        //打开压缩文件
                        UnZipChange((int)s.Length, i, theEntry.Name);

                        if (!IsUnderDirectory(unZipDir, unZipDir + theEntry.Name))
                            continue;

                        string directoryName = Path.GetDirectoryName(theEntry.Name);
                        string fileName = Path.GetFileName(theEntry.Name);

                        if (directoryName.Length > 0)
                        {
                            Directory.CreateDirectory(unZipDir + directoryName);
                        }
                        if (fileName != String.Empty)
                        {
                            using (FileStream streamWriter = File.Create(unZipDir + theEntry.Name))
                            {
                                byte[] data = new byte[2048];
                                while (true)
                                {
                                    int size = s.Read(data, 0, data.Length);
                                    if (size > 0)
                                        streamWriter.Write(data, 0, size);
                                    else
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Complete(e.Message);
                return;
            }
            Complete(string.Empty);
        }

        /// <summary>
        /// 判断路径是否位于指定文件夹内
        /// </summary>
        private static bool IsUnderDirectory(string baseDir, string path)
        {
            // GetFullPath resolves relative and ".." segments, so "C:\out\..\x" becomes "C:\x"
            // before the prefix test.
            string fullBase = Path.GetFullPath(baseDir);
            // The added separator stops a sibling such as "C:\out2\f" from passing as inside
            // "C:\out". The comparison ignores case, as Windows paths do.
            if (!fullBase.EndsWith("\\"))
                fullBase += "\\";
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 完成
        /// </summary>
        private void Complete(string msg)
        {
            // Handlers run on the thread doing the work; with no subscriber, the outcome is simply
            // dropped.
            if (Completed != null)
                Completed(this, new CompleteEventArgs(msg));
        }

        /// <summary>
        /// 压缩
        /// </summary>
        /// <param name="count">文件总数</param>
        /// <param name="current">当前第几个文件</param>
        /// <param name="file">文件名</param>
        private void ZipChange(int count, int current, string file)
        {
            // FileCount here is the real number of files found by Directory.GetFiles.
            if (ZipChanged != null)
                ZipChanged(this, new ZipEventArgs(count, current, file));
        }

        /// <summary>
        /// 解压
        /// </summary>
        /// <param name="count">压缩流长度</param>
        /// <param name="current">当前第几个文件</param>
        /// <param name="file">文件名</param>
        private void UnZipChange(int count, int current, string file)
        {
            // count receives whatever the caller passes, which in the extract methods is the
            // stream length.
            if (UnZipChanged != null)
                UnZipChanged(this, new ZipEventArgs(count, current, file));
        }
    }
}
