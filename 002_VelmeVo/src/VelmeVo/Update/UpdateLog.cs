/*
 * Keeps one update log file: Init deletes it to start fresh and Add appends timestamped lines,
 * both under the same lock.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace VelmeVo.Update
{
    public class UpdateLog
    {
        static readonly Object m_LockHelper = new Object();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            lock (m_LockHelper)
            {
                if (File.Exists(mDefine.Path_LocalUpdateLog))
                {
                    try
                    {
                        File.Delete(mDefine.Path_LocalUpdateLog);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Each entry becomes "&lt;local time&gt; : text" plus '\n'; the lock stops concurrent
        /// lines from interleaving, and write errors are dropped so logging cannot abort an update.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(string strContent)
        {
            try
            {
                lock (m_LockHelper)
                {
                    strContent = DateTime.Now.ToString() + " : " + strContent + "\n";
                    File.AppendAllText(mDefine.Path_LocalUpdateLog, strContent);
                }
            }
            catch { }
        }
    }
}
