/*
 * Holds the path of the local log file, which is computed once when the type is initialised.
 */
using System;
using System.IO;

namespace LanveRix.Constants
{
    internal class Bribetro
    {
        /// <summary>
        /// 本地日志文件（Logger.Log逐行写入加密的日志），位于程序目录
        /// </summary>
        public static string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanveRix.log");
    }
}
