/*
 * Hooks a WebBrowser so that, after each page load, it reads the hosting window's DPI scale and
 * sends it as a percentage zoom to the browser's underlying COM object through reflection. Missing
 * pieces quietly skip the zoom, and exceptions are logged instead of escaping the event handler.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace VelmeVo.Utils
{
    /// <summary>
    /// 让WebBrowser中的页面按系统DPI缩放：每次页面加载完成后以OLECMDID_OPTICAL_ZOOM设置缩放比例
    /// </summary>
    public static class WebBrowserZoomInvoker
    {
        private const int OLECMDID_OPTICAL_ZOOM = 63;
        private const int OLECMDEXECOPT_DONTPROMPTUSER = 2;

        public static void AddZoomInvoker(WebBrowser web)
        {
            web.LoadCompleted += (sender, e) =>
            {
                try
                {
                    PresentationSource source = PresentationSource.FromVisual(web);
                    // Until the control sits in a shown window there is no presentation source, so
                    // no scale can be read and that load stays unzoomed.
                    if (source == null || source.CompositionTarget == null)
                    {
                        return;
                    }
                    // M11 is the horizontal device scale. At 144 DPI it is 1.5, which gives a zoom
                    // of 150.
                    int zoom = (int)(source.CompositionTarget.TransformToDevice.M11 * 100);
                    // 与WebBrowserUtils.SuppressScriptErrors一样取控件内部的IWebBrowser2
                    FieldInfo fi = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The private field is a WPF internal. If it is absent or not yet set, the
                    // zoom is skipped for this load.
                    object browser = fi == null ? null : fi.GetValue(web);
                    if (browser == null)
                    {
                        return;
                    }
                    // ExecWB takes the command id, the prompt option, the input and the output.
                    // The input here is the percentage.
                    browser.GetType().InvokeMember("ExecWB", BindingFlags.InvokeMethod, null, browser,
                        new object[] { OLECMDID_OPTICAL_ZOOM, OLECMDEXECOPT_DONTPROMPTUSER, zoom, null });
                }
                catch (Exception ex)
                {
                    FileHelpUtils.Log(ex.ToString());
                }
            };
        }
    }
}
