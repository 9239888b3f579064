/*
 * Shows a modal window and reports which button was pressed as a Results value. MyShowDialog
 * blocks in ShowDialog and then returns the static result that Button_Click set before closing;
 * Cancel and Exit also start an external target through Process.Start.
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
    /// StartGameFromFree.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class StartGameFromFree : Window
    {
        public enum Results
        {
            OK,
            CANCEL,
            CLOSE
        }

        /// <summary>
        /// Static and not reset by MyShowDialog, so closing the window without a button keeps the
        /// previous dialog's value, or OK, the enum's zero default, if none ran.
        /// </summary>
        private static StartGameFromFree.Results result;
        private static StartGameFromFree updateGameMessageWindow;

        private StartGameFromFree(Window owner)
        {
            this.InitializeComponent();
            this.Owner = owner;
        }

        public static StartGameFromFree.Results MyShowDialog(Window owner)
        {
            updateGameMessageWindow = new StartGameFromFree(owner);
            updateGameMessageWindow.ShowDialog();
            return result;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;

            // Preset so a CommandParameter that matches no case still yields CLOSE.
            result = Results.CLOSE;
            switch (btn.CommandParameter.ToString())
            {
                case "OK":
                    result = Results.OK;
                    break;
                case "Cancel":
                    result = Results.CANCEL;
                    System.Diagnostics.Process.Start("http://" + mDefine.WEB_ADD + "/");
                    break;
                case "Exit":
                    System.Diagnostics.Process.Start(mDefine.YY_Info);
                    result = Results.CLOSE;
                    break;
            }

            // Close ends ShowDialog, letting MyShowDialog return the value set above.
            this.Close();
        }

    }
}
