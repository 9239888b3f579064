/*
 * Shows the current server address in the page's browser; a value that is not an absolute URI
 * leaves the browser blank.
 */
using System;
using System.Windows.Controls;

namespace VelmeVo.Pages
{
    /// <summary>
    /// 首页：显示当前服务器（mDefine.Server_Current）的页面
    /// </summary>
    public partial class InformationPage : Page
    {
        public InformationPage()
        {
            InitializeComponent();
            Uri uri;
            if (Uri.TryCreate(mDefine.Server_Current, UriKind.Absolute, out uri))
            {
                webBrowserShow.Navigate(uri);
            }
        }
    }
}
