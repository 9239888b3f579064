/*
 * Hashes a file's contents with SHA-1 and returns the digest as 40 uppercase hex characters
 * without dashes. If any exception occurs, it is logged and an empty string is returned.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace NaTools.Tools
{
    public class MySha1
    {
        /// <summary>
        /// SHA1 加密，返回大写字符串
        /// </summary>
        /// <param name="fileName">文件完整路径</param>
        /// <returns></returns>
        public static string MySha1File(string fileName)
        {
            try
            {
                // The hash covers the file's text re-encoded as UTF-8, not its raw bytes.
                string str = File.ReadAllText(fileName);
                byte[] tmpByte;
                tmpByte = Encoding.UTF8.GetBytes(str);

                SHA1 sha1 = SHA1.Create();
                byte[] hash = sha1.ComputeHash(tmpByte);
                StringBuilder tmpStringBuilder = new StringBuilder();
                // BitConverter yields pairs joined by dashes, such as "A1-B2"; removing the dashes
                // leaves plain uppercase hex.
                return BitConverter.ToString(hash).Replace("-", "");
            }
            catch (Exception ex)
            {
                NaLog.mLog.Error(string.Format("Exception:{0}", ex.ToString()));
            }
            return "";
        }
    }
}
