/*
 * Shows a modal window and reports OK whichever button is pressed. MyShowDialog creates the window
 * for the given owner, blocks in ShowDialog, and returns the static result written by
 * Button_Click. The Cancel and Exit buttons also start the http address built from
 * mDefine.WEB_ADD, while OK only closes.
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
    /// UpdatePathFromFree2S.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UpdatePathFromFree2S : Window
    {
        public enum Results
        {
            OK,
            CANCEL,
            CLOSE
        }

        private static UpdatePathFromFree2S.Results result;
        private static UpdatePathFromFree2S updateGameMessageWindow;

        private UpdatePathFromFree2S(Window owner)
        {
            this.InitializeComponent();
            this.Owner = owner;
        }

        public static UpdatePathFromFree2S.Results MyShowDialog(Window owner)
        {
            updateGameMessageWindow = new UpdatePathFromFree2S(owner);
            updateGameMessageWindow.ShowDialog();
            return result;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            // CommandParameter.ToString() is matched exactly and case-sensitively, so a parameter
            // such as "ok" falls through every case and just reaches the lines below.
            switch (button.CommandParameter.ToString())
            {
                case "OK":
                    {
                        break;
                    }
                case "Cancel":
                    {
                        System.Diagnostics.Process.Start("http://" + mDefine.WEB_ADD + "/");
                        break;
                    }
                case "Exit":
                    {
                        System.Diagnostics.Process.Start("http://" + mDefine.WEB_ADD + "/");
                        break;
                    }
            }
            // Written before Close so that MyShowDialog sees it once ShowDialog returns.
            result = Results.OK;

            this.Close();
        }
    }
}
