using System;

namespace Hanhua.Common
{
    /// <summary>
    /// 压缩事件参数
    /// </summary>
    public class ZipEventArgs : EventArgs
    {
        /// <summary>
        /// 文件总数
        /// </summary>
        public int FileCount { get; private set; }
        /// <summary>
        /// 当前第几个文件
        /// </summary>
        public int Current { get; private set; }
        /// <summary>
        /// 当前文件的路径
        /// </summary>
        public string CurrentFilePath { get; private set; }

        /// <summary>
        ///  压缩事件参数
        /// </summary>
        /// <param name="fileCount">文件总数</param>
        /// <param name="current">当前第几个文件</param>
        /// <param name="currentFilePath">当前文件路径</param>
        public ZipEventArgs(int fileCount, int current, string currentFilePath)
        {
            this.FileCount = fileCount;
            this.Current = current;
            this.CurrentFilePath = currentFilePath;
        }
    }

    public delegate void ZipChangedEventHander(object sender, ZipEventArgs e);

    public delegate void UnZipChangedEventHander(object sender, ZipEventArgs e);

    /// <summary>
    /// 结束事件参数
    /// </summary>
    public class CompleteEventArgs
    {
        /// <summary>
        /// 异常信息
        /// </summary>
        public string ErrMsg { get; private set; }

        /// <summary>
        /// 是否出错(当错误信息不为空或NULL时，表示有错误)
        /// </summary>
        public bool IsError
        {
            get { return !string.IsNullOrEmpty(ErrMsg); }
        }

        /// <summary>
        /// 压缩完成参数
        /// </summary>
        /// <param name="errMsg">错误消息</param>
        public CompleteEventArgs(string errMsg)
        {
            this.ErrMsg = errMsg;
        }
    }

    /// <summary>
    /// 压缩或解压完成事件
    /// </summary>
    /// <param name="sender">事件源</param>
    /// <param name="e">完成参数</param>
    public delegate void CompletedEventHander(object sender, CompleteEventArgs e);    
}
