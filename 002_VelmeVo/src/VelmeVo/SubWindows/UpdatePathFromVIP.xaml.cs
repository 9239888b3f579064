/*
 * Shows a modal window whose OK button starts mDefine.Vip_URL through Process.Start, while Cancel
 * and Exit only close it. MyShowDialog blocks in ShowDialog and returns the static result, which
 * Button_Click sets to OK for every button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;

using System.ServiceProcess;

using System.Diagnostics;

using System.Windows.Threading;
using System.Resources;

namespace VelmeVo.SubWindows
{
    /// <summary>
    /// UpdatePathFromVIP.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UpdatePathFromVIP : Window
    {
        public enum Results
        {
            OK,
            CANCEL,
            CLOSE
        }

        /// <summary>
        /// Static field shared across calls, so closing without a button returns the last stored
        /// value, OK by default.
        /// </summary>
        private static UpdatePathFromVIP.Results result;
        private static UpdatePathFromVIP updateGameMessageWindow;

        private UpdatePathFromVIP(Window owner)
        {
            this.InitializeComponent();
            this.Owner = owner;
        }

        public static UpdatePathFromVIP.Results MyShowDialog(Window owner)
        {
            updateGameMessageWindow = new UpdatePathFromVIP(owner);
            updateGameMessageWindow.ShowDialog();
            return result;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button makes btn null, and the switch then throws.
            var btn = sender as Button;

            switch (btn.CommandParameter.ToString())
            {
                case "OK":
                    System.Diagnostics.Process.Start(mDefine.Vip_URL);
                    break;
                case "Cancel":
                    break;
                case "Exit":
                    break;
            }

            result = Results.OK;

            // Close returns control to MyShowDialog, which reads result.
            this.Close();
        }

    }
}
