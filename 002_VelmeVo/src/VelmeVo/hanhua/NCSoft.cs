/*
 * Exposes the inherited BK_JianLing call under another name, passing the path straight through and
 * returning its int result unchanged.
 */
using NCSoft_kr;

namespace VelmeVo.hanhua.NCSoft
{
    /// <summary>
    /// 剑灵（韩服）汉化的还原：与Hanhua的CHanhua_NCSOFT.BK_JianLing是同一件事
    /// </summary>
    public class NCSoft : CHanhua_NCSOFT
    {
        /// <summary>
        /// 把游戏目录下被汉化替换的文件还原为备份
        /// </summary>
        public int NCSoft_kr_off(string path)
        {
            return BK_JianLing(path);
        }
    }
}
