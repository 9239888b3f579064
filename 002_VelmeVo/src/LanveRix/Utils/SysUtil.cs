/*
 * Ends running processes by name from a static list; the list starts empty, so the step does
 * nothing until a caller fills it.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace LanveRix.Utils
{
    internal static class SysUtil
    {
        /// <summary>
        /// 开始加速前要结束的进程名（不带.exe），默认为空
        /// </summary>
        public static List<string> KillProcessList = new List<string>();

        /// <summary>
        /// 结束KillProcessList中正在运行的进程，失败时抛出异常由调用者记录
        /// </summary>
        public static void KillProcessInKillProcessList()
        {
            foreach (string processName in KillProcessList)
            {
                // One name can match several processes, and each match is logged and killed. An
                // exception from Kill stops the loop, so later processes and names are left
                // running.
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    Logger.Log("Kill process " + processName);
                    process.Kill();
                }
            }
        }
    }
}
