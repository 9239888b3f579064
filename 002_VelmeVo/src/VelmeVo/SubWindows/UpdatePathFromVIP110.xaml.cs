/*
 * Shows a modal window whose OK button opens one of two addresses depending on mDefine.User_Type
 * and mDefine.User_Info, while Cancel and Exit only close it. MyShowDialog blocks in ShowDialog
 * and returns the static result, which Button_Click sets to OK after any button.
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
    /// UpdatePathFromVIP110.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UpdatePathFromVIP110 : Window
    {
        public enum Results
        {
            OK,
            CANCEL,
            CLOSE
        }

        /// <summary>
        /// Static, so if the window is closed without a button, MyShowDialog returns the previous
        /// value, OK by default.
        /// </summary>
        private static UpdatePathFromVIP110.Results result;
        private static UpdatePathFromVIP110 updateGameMessageWindow;

        private UpdatePathFromVIP110(Window owner)
        {
            this.InitializeComponent();
            this.Owner = owner;
        }

        public static UpdatePathFromVIP110.Results MyShowDialog(Window owner)
        {
            updateGameMessageWindow = new UpdatePathFromVIP110(owner);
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
                        //프리미엄 유저가 아닌일경우
                        if ((mDefine.User_Type == 2 && mDefine.User_Info == 0))
                        {
                            // Both conditions must hold. User_Type 2 with User_Info 0 opens
                            // Vip_URL, while User_Type 2 with User_Info 1, or any other User_Type,
                            // falls to the else branch.
                            System.Diagnostics.Process.Start(mDefine.Vip_URL);
                        }
                        else
                        {
                            System.Diagnostics.Process.Start("http://" + mDefine.WEB_ADD + "/");
                        }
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
            // Set after the switch, so every button reports OK.
            result = Results.OK;

            this.Close();
        }
    }
}
