/*
 * Shows a modal window whose buttons all end with result set to OK, and only the OK button also
 * starts the http address built from mDefine.WEB_ADD. MyShowDialog waits in ShowDialog and returns
 * that static field, so callers receive OK after any button click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;

using System.ServiceProcess;

using System.Diagnostics;

using System.Windows.Threading;

namespace VelmeVo.SubWindows
{
    /// <summary>
    /// UpdateChinaSetting.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UpdateChinaSetting : Window
    {
        public enum Results
        {
            OK,
            CANCEL,
            CLOSE
        }

        /// <summary>
        /// Static, so if the window closes without a button click it still holds its previous
        /// value, which is OK by default.
        /// </summary>
        private static UpdateChinaSetting.Results result;
        private static UpdateChinaSetting updateGameMessageWindow;

        private UpdateChinaSetting(Window owner)
        {
            this.InitializeComponent();
            this.Owner = owner;
        }

        public static UpdateChinaSetting.Results MyShowDialog(Window owner)
        {
            updateGameMessageWindow = new UpdateChinaSetting(owner);
            updateGameMessageWindow.ShowDialog();
            return result;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            switch (button.CommandParameter.ToString())
            {
                case "OK":
                    {
                        System.Diagnostics.Process.Start("http://" + mDefine.WEB_ADD + "/");
                        break;
                    }
                case "Cancel":
                    {
                        break;
                    }
                case "Exit":
                    {
                        break;
                    }
            }

            // Set after the switch, so Cancel, Exit or an unmatched parameter all report OK too.
            result = Results.OK;

            this.Close();

        }
    }
}
