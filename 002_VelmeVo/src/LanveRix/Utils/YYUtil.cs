/*
 * Holds the YY box channel and state in static fields that are set from outside; IsYYOn_INT just
 * returns the state.
 */
namespace LanveRix.Utils
{
    /// <summary>
    /// YY盒子状态。由YY盒子（第三方宿主程序）告知，心跳按它补发YY信息或按重复登录下线
    /// </summary>
    internal static class YYUtil
    {
        /// <summary>
        /// YY频道号，"0"表示不在YY盒子中运行
        /// </summary>
        public static string YYChannel = "0";

        /// <summary>
        /// 0：YY盒子未开启，2：账号在其他客户端登录，3：YY盒子已开启并在频道中
        /// </summary>
        public static int YYState = 0;

        /// <summary>
        /// Returned to API callers through App.ReturnNewYY.
        /// </summary>
        public static int IsYYOn_INT()
        {
            return YYState;
        }
    }
}
