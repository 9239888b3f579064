/*
 * Shows a modal dialog owned by the caller's window and reports which button closed it. The choice
 * goes into a static field, which the static show method reads after ShowDialog returns. A
 * clickable element opens a custom URI through the shell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelmeVo.SubWindows {
    /// <summary>
    /// UpdateGameMessageWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UpdateGameMessageWindow : Window {
        static private UpdateGameMessageWindow updateGameMessageWindow = null;
        /// <summary>
        /// Shared by every instance and never reset, so closing the dialog without a button returns
        /// the previous call's value, or OK on the first call.
        /// </summary>
        static private Results result;
        public enum Results {
            OK,
            CANCEL,
            CLOSE
        };

        private UpdateGameMessageWindow(Window owner) {
            InitializeComponent();

            Owner = owner;
        }

        static new public Results MyShowDialog(Window owner) {
            updateGameMessageWindow = new UpdateGameMessageWindow(owner);
            updateGameMessageWindow.ShowDialog();

            return result;
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            Button btn = sender as Button;

            // Note the mapping: "exit" yields CANCEL and "cancel" yields CLOSE.
            switch (btn.CommandParameter.ToString()) {
            case "ok":
                result = Results.OK;
                break;
            case "exit":
                result = Results.CANCEL;
                break;
            case "cancel":
                result = Results.CLOSE;
                break;
            }
            Close();
        }

        private void OpenLink_MouseDown(object sender, MouseButtonEventArgs e) {
            System.Diagnostics.Process.Start("captiveappengine://default");
        }
    }
}
