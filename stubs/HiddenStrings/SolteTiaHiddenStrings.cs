// 替身（stand-in）：SolteTia 的隐藏字符串。
// 原程序用混淆器的解码函数 fSxStKlmqHyEdGRUYu.m4bpguG5abU260W8Ln.iAGT7PZUW(n) 和
// Utils.AesDecrypt("…", dicK, dicIv) 隐藏自身的字面量。这里只让代码能编译运行：
// 不解码任何字符串，一律返回空串，也不含任何明文。依赖这些字符串的步骤见 README 的 "## SolteTia"。
// 由 002_VelmeVo/src/SolteTia/SolteTia.csproj 编入程序集 SolteTia。
using System;

namespace fSxStKlmqHyEdGRUYu
{
    internal static class m4bpguG5abU260W8Ln
    {
        internal static string iAGT7PZUW(int Index)
        {
            return "";
        }
    }
}

namespace SolteTia
{
    internal static class Utils
    {
        internal static string AesDecrypt(string Text, byte[] Key, byte[] Iv)
        {
            return "";
        }
    }

    public partial class BribetroFD
    {
        private static readonly byte[] dicK = new byte[0];
        private static readonly byte[] dicIv = new byte[0];
    }
}
