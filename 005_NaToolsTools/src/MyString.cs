using NaLog;
using System;
using System.Text;
using System.Security.Cryptography;


namespace NaTools.Tools
{
    // 用户函数
    public class MyString
    {
        /// <summary>
        /// The index of each entry is the number of random filler characters that follow it.
        /// Encrypt uses indexes 1 to 10, and Decrypt accepts any index, including 0.
        /// </summary>
        private static string[] RndEncryptTable = { "MA", "cQ", "cw", "Yw", "Zg", "dA", "aA", "bQ", "aw", "bw", "Ow" };
        /// <summary>
        /// The index of each entry is the count of '=' padding characters that were removed: 0, 1
        /// or 2.
        /// </summary>
        private static string[] RndDecryptTable = { "MA", "cQ", "cw" };
        /// <summary>
        /// A single shared random source used here and by sysFuns.SelectEntrancePort.
        /// </summary>
        public static System.Random MyRnd = new System.Random();

        //-------------------------------------------------------

        // 获取随机变长字符串 20131012 
        public static string GetRndString(int Length)
        {
            // The filler comes from the Base64 alphabet, so it cannot be told apart from the
            // payload by its content. Decrypt skips it by length alone.
            string BaseString = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
            string s = "";
            for (int i = 0; i < Length; ++i)
            {
                s += BaseString[MyRnd.Next(BaseString.Length)];
            }
            return s;
        }

        //-------------------------------------------------------

        // 加密接口 20130710
        public static string Encrypt(string Buffer)
        {
            try
            {
                string Result = "";
                int i = 0;
                byte[] bBuffer = Encoding.UTF8.GetBytes(Buffer);

                for (i = 0; i < bBuffer.Length; ++i)
                {
                    // Takes the bitwise complement of each byte in place. For "a", 0x61 becomes
                    // 0x9E.
                    bBuffer[i] = (byte)~bBuffer[i];
                }

                Result = Convert.ToBase64String(bBuffer);

                // Base64 padding is always at the end, so the number of '=' characters is the
                // length minus the index of the first one. For 0x9E the encoding is "ng==", '=' is
                // at index 2 and Count is 2.
                if ((i = Result.IndexOf('=')) != (-1))
                {
                    Int32 Count = Result.Length - i;
                    Result = Result.Substring(0, i);
                    // Drops the padding and puts its count in front as a marker. For the example,
                    // RndDecryptTable[2] + "ng".
                    Result = RndDecryptTable[Count] + Result;
                }
                else
                {
                    Result = RndDecryptTable[0] + Result;
                }

                // Next(1, 11) picks 1 to 10, which is both the table index and the filler length.
                Int32 nn = MyRnd.Next(1, 11);
                Result = RndEncryptTable[nn] + GetRndString(nn) + Result;
                return Result;
            }
            catch (Exception e)
            {
                NaLog.mLog.Error(string.Format("Encrypt {0} Error. And Exception is {1}", Buffer, e.ToString()));
                // Logs the input together with the exception, and returns "" on failure.
                return "";
            }
        }

        //-------------------------------------------------------

        // 解密接口  20130710
        public static string Decrypt(string Buffer)
        {
            try
            {
                string Result = "";
                int Index = 0;
                // Any input too short for a marker, or with a marker not found in the table, gives
                // "" and no exception.
                if (Buffer.Length < 2)
                {
                    return "";
                }

                Result = Buffer.Substring(0, 2);
                // The position of the marker in RndEncryptTable tells how many filler characters
                // to skip.
                if ((Index = Array.FindIndex(RndEncryptTable, (target) => { return target == Result; })) == (-1))
                {
                    return "";
                }

                // Skips the 2-character marker plus Index filler characters. With marker index 3,
                // the payload starts at offset 5.
                Buffer = Buffer.Substring(2 + (Index));

                if (Buffer.Length < 2)
                {
                    return "";
                }

                Result = Buffer.Substring(0, 2);
                if ((Index = Array.FindIndex(RndDecryptTable, (target) => { return target == Result; })) == (-1))
                {
                    return "";
                }

                // Adds back the number of '=' characters that the padding marker records, for
                // example "ng" with index 2 becomes "ng==".
                Buffer = Buffer.Substring(2) + "".PadRight(Index, '=');
                // Pads the string to a multiple of 4 characters. When the length is already a
                // multiple, 4 - 0 = 4 is turned into 0, so nothing is added.
                Index = 4 - Buffer.Length % 4;
                Index = Index >= 4 ? 0 : Index;
                Buffer += "".PadRight(Index, '=');
                byte[] bBuffer = Convert.FromBase64String(Buffer);
                // Complements each byte again, which restores the original UTF-8 bytes.
                for (Index = 0; Index < bBuffer.Length; ++Index)
                {
                    bBuffer[Index] = (byte)~bBuffer[Index];
                }

                Result = Encoding.UTF8.GetString(bBuffer);
                return Result;
            }
            catch (Exception e)
            {
                NaLog.mLog.Error(string.Format("Decrypt {0} Error. And Exception is {1}", Buffer, e.ToString()));
                return "";
            }
        }

        // Md5
        public static string GetStringMd5(string Buffer)
        {
            // Null, empty or whitespace-only input returns "" without hashing.
            if (string.IsNullOrWhiteSpace(Buffer))
                return "";
            // Hashes the UTF-8 bytes through the MyMD5 helpers and lowercases the hex text.
            return MyMD5.ArrayToHexString(MyMD5.MyMD5Array(Encoding.UTF8.GetBytes(Buffer)), false).ToLower();
        }
    }
}
