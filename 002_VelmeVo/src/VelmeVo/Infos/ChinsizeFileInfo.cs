/*
 * One file copied during a translation install: its source and destination paths, and whether the
 * overwritten original is backed up first.
 */
namespace VelmeVo.Infos
{
    /// <summary>
    /// 汉化时复制的一个文件：SourceFilePath相对于程序目录，DestinationFilePath相对于游戏安装目录
    /// </summary>
    public class ChinsizeFileInfo
    {
        public string SourceFilePath { get; set; }

        public string DestinationFilePath { get; set; }

        /// <summary>
        /// 覆盖前是否备份原文件（.backup），还原时用
        /// </summary>
        public bool IsBackupInitFile { get; set; }
    }
}
