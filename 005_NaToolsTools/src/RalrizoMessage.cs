/*
 * Declares Win32 window-lookup and message functions from user32.dll. The one-argument PostMessage
 * overload posts a message number with wParam and lParam set to zero.
 */
using System;
using System.Runtime.InteropServices;

namespace NaTools.Tools
{
    public class RalrizoMessage
    {
        /// <summary>
        /// Only FindWindow and the two-argument PostMessage are public. The other imports are
        /// reachable only from inside this class.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr next, string sClassName, IntPtr sWindowTitle);

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("User32.dll", EntryPoint = "PostMessage")]
        private static extern int PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public static void PostMessage(IntPtr Handle, Int32 Number)
        {
            // PostMessage queues the message and returns without waiting for the target window to
            // handle it, unlike SendMessage.
            PostMessage(Handle, Number, 0, 0);
        }
    }
}
