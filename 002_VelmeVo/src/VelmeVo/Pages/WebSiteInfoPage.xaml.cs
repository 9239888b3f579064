/*
 * Shows the site whose host is in mDefine.WEB_ADD in the page's browser, starting the load as soon
 * as the page is built.
 */
using System;
using System.Windows.Controls;

namespace VelmeVo.Pages
{
    /// <summary>
    /// 资讯页：显示官网（mDefine.WEB_ADD）
    /// </summary>
    public partial class WebSiteInfoPage : Page
    {
        public WebSiteInfoPage()
        {
            InitializeComponent();
            // WEB_ADD gets a scheme and trailing slash added here, so it has to hold only a host,
            // optionally with a port.
            webBrowserShow.Navigate(new Uri("http://" + mDefine.WEB_ADD + "/"));
        }
    }
}
