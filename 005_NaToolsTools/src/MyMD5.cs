/*
 * Hashes byte arrays or whole files with MD5 and turns digests into uppercase hex text. The file
 * helper chains the two steps and logs any failure instead of throwing it.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace NaTools.Tools
{
    public class MyMD5
    {
        /// <summary>
        /// MD5 摘要
        /// </summary>
        public static byte[] MyMD5Array(byte[] buffer)
        {
            MD5 md5 = MD5.Create();
            return md5.ComputeHash(buffer);
        }

        /// <summary>
        /// 字节数组转十六进制大写字符串
        /// </summary>
        /// <param name="withDash">是否保留 "-" 分隔</param>
        public static string ArrayToHexString(byte[] array, bool withDash)
        {
            // BitConverter gives pairs such as "0A-1B". Removing the dashes turns a 16-byte digest
            // into 32 characters.
            string str = BitConverter.ToString(array);
            return withDash ? str : str.Replace("-", "");
        }

        /// <summary>
        /// 文件 MD5，返回大写字符串
        /// </summary>
        /// <param name="fileName">文件完整路径</param>
        public static string MyMD5File(string fileName)
        {
            try
            {
                // The whole file is read into memory before it is hashed, so memory use grows with
                // file size.
                return ArrayToHexString(MyMD5Array(File.ReadAllBytes(fileName)), false);
            }
            catch (Exception ex)
            {
                NaLog.mLog.Error(string.Format("Exception:{0}", ex.ToString()));
            }
            // An empty string stands for any failure, such as a missing or locked file, so callers
            // must test for it because nothing is thrown.
            return "";
        }
    }
}
