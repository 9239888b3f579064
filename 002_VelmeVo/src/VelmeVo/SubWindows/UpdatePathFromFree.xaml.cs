/*
 * Shows a modal dialog owned by the caller's window and returns the button choice. The choice goes
 * through a static field that the static show method reads once ShowDialog returns. Two of the
 * buttons open the same web address through the shell before the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelmeVo.SubWindows {
    /// <summary>
    /// UpdatePathFromFree.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UpdatePathFromFree : Window {
        static private UpdatePathFromFree updateGameMessageWindow = null;
        static private Results result;
        public enum Results {
            OK,
            CANCEL,
            CLOSE
        };

        private UpdatePathFromFree(Window owner) {
            InitializeComponent();

            Owner = owner;
        }

        static new public Results MyShowDialog(Window owner) {
            updateGameMessageWindow = new UpdatePathFromFree(owner);
            updateGameMessageWindow.ShowDialog();

            return result;
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            Button btn = sender as Button;
            // OK is set before the switch, so "ok", "cancel" and any unmatched parameter all yield
            // OK; only "exit" changes it to CLOSE.
            result = Results.OK;
            switch (btn.CommandParameter.ToString()) {
            case "ok":
                break;
            case "exit":
                System.Diagnostics.Process.Start("https://play.google.com/store/apps/details?id=com.zalravan.lonliefree45");
                result = Results.CLOSE;
                break;
            case "cancel":
                System.Diagnostics.Process.Start("https://play.google.com/store/apps/details?id=com.zalravan.lonliefree45");
                break;
            }
            Close();
        }
    }
}
