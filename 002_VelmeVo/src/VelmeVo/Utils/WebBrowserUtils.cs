/*
 * Helpers for hosting the WPF WebBrowser control and for the process around it. Feature setup
 * reads the installed Internet Explorer major version from the registry, maps it to an emulation
 * mode and stores that mode for this executable under the current user's FeatureControl key. Other
 * helpers hide scroll bars and script error dialogs on a given control through its COM document
 * and its wrapped ActiveX object, clear the IE cache through rundll32, and shrink the process
 * working set.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using mshtml;
using System.Security;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace VelmeVo.Utils
{
    public class WebBrowserUtils
    {

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, String lpDirectory, int nShowCmd);

        /// <summary>
        /// 清理IE的缓存
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void ClearIECache()
        {
            // A show value of 0 runs rundll32 without a visible window; the call returns at once
            // and does not wait for clearing to finish.
            ShellExecute(IntPtr.Zero, "open", "rundll32.exe", "InetCpl.cpl,ClearMyTracksByProcess 8", "", 0);
        }

        /// <summary>
        /// Collecting and running finalizers first frees managed objects, then
        /// SetProcessWorkingSetSize with -1 for both limits asks Windows to trim as many pages as
        /// it can from the working set.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void FlushMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr proc, int min, int max);

        //隐藏滚动条
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void HiddenScroll(WebBrowser web)
        {
            // The cast to the mshtml document needs a page already loaded in the control.
            HTMLDocument doc = (HTMLDocument)web.Document;
            //隐藏水平滚动条
            doc.documentElement.style.overflow = "hidden";
            //隐藏竖直滚动条
            doc.body.setAttribute("scroll", "no", 1);
        }

        /// <summary>
        /// The WPF control keeps its ActiveX browser in the non-public field _axIWebBrowser2, which
        /// is read through reflection and its Silent property set through late binding; if the
        /// field is absent or not yet filled the call does nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SuppressScriptErrors(WebBrowser web, bool Hide) {
            FieldInfo fi = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi == null) return;
            Object browser = fi.GetValue(web);
            if (browser == null) return;
            browser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, browser, new object[] { Hide });

        }

        /// <summary>
        /// Writes a DWORD named after the executable file name, so the emulation mode applies only
        /// to this program; every exception is swallowed, so failure leaves the IE default.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetWebBrowserFeatures(int ieVersion)
        {
            try
            {
                // don't change the registry if running in-proc inside Visual Studio  
                if (LicenseManager.UsageMode != LicenseUsageMode.Runtime)
                    return;

                var appName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

                var featureControlRegKey = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\";

                Microsoft.Win32.Registry.SetValue(featureControlRegKey + "FEATURE_BROWSER_EMULATION",
                    appName, GeoEmulationModee(ieVersion),
                    Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers svcVersion over Version and keeps only the part before the first dot, so
        /// "11.0.9600" gives 11; a value that does not parse leaves 0, which fails the check for 7
        /// or higher below.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int GetBrowserVersion()
        {
            int bVersion = 0;

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer",
                RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.QueryValues))
            {
                object version = key.GetValue("svcVersion");
                if (null == version)
                {
                    version = key.GetValue("Version");
                    if (null == version)
                        throw new ApplicationException("Microsoft Internet Explorer is required!");
                }
                int.TryParse(version.ToString().Split('.')[0], out bVersion);
            }

            if (bVersion < 7)
            {
                throw new ApplicationException("不支持的IE浏览器版本!");
            }

            return bVersion;
        }


        /// <summary>
        /// Maps major versions 7 to 10 to that version times 1000, for example 9 to 9000; every
        /// other value, including 11 and above, gives 11000.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static uint GeoEmulationModee(int browserVersion)
        {
            uint mode = 11000; // use IE11 Standard Mode.  
            switch (browserVersion)
            {
                case 7:
                    mode = 7000;
                    // use IE7 Standard Mode. Default value for applications hosting the WebBrowser Control.  
                    break;
                case 8:
                    mode = 8000;
                    // use IE8 Standard Mode  
                    break;
                case 9:
                    mode = 9000;
                    // use IE9 Standard Mode. Webpages containing standards-based !DOCTYPE directives are displayed in IE9 mode.  
                    break;
                case 10:
                    mode = 10000;
                    // use IE10 Standard Mode. Webpages containing standards-based !DOCTYPE directives are displayed in IE10 Standards mode. Default value for Internet Explorer 10.  
                    break;
                default:
                    // use IE11 Standard Mode.  
                    break;
            }
            return mode;
        }
    }
}
