/*
 * Classifies Windows by the prefix of Environment.OSVersion.Version, read once into m_version. For
 * example, "6.1.7601.0" matches IsWindows7. IsX64 asks the runtime directly.
 */
using System;

namespace NaTools.Tools
{
    public class MyOsVersion
    {
       public static String m_version = Environment.OSVersion.Version.ToString();
        public static Boolean IsX64()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Versions 5.1 and 5.2 both count as XP.
        /// </summary>
        public static Boolean IsXP()
        {
            return ((m_version.StartsWith("5.1.")) || (m_version.StartsWith("5.2.")));
        }

        public static Boolean IsWindows7()
        {
            return (m_version.StartsWith("6.1."));
        }

        /// <summary>
        /// Versions 6.2 and 6.3 both count as Windows 8.
        /// </summary>
        public static Boolean IsWindows8()
        {
            return ((m_version.StartsWith("6.2.")) || (m_version.StartsWith("6.3.")));
        }

        public static Boolean IsWindows10()
        {
            return (m_version.StartsWith("10."));
        }
    }
}
