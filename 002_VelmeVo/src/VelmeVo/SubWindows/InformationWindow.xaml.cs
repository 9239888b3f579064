/*
 * Shows a modeless message window owned by another window, with its title and message bound
 * through a small view model. Each Show builds a new window and keeps only the newest one in a
 * static field, which the static Close later closes. Both buttons close their own window instance.
 */
using VelmeVo.Common;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VelmeVo.SubWindows
{
    public partial class InformationWindow : Window
    {
        public enum Results
        {
            YES,
            NO,
            CLOSE
        }


        #region constructor
        [MethodImpl(MethodImplOptions.NoInlining)]
        private InformationWindow(Window owner, string title, string message)
        {
            this.InitializeComponent();
            this.Owner = owner;
            // The view model becomes the DataContext so that XAML bindings to Title and Message
            // pick up the values.
            this.DataContext = new InformationWindowViewModel(title, message);
        }
        #endregion


        #region static
        /// <summary>
        /// Holds only the window from the most recent Show, so earlier windows stay open but can no
        /// longer be reached here. Calling Close before any Show finds this field null.
        /// </summary>
        private static InformationWindow informationWindow;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Show(Window owner, string title, string message)
        {
            informationWindow = new InformationWindow(owner, title, message);
            informationWindow.Show();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Close(bool hahaha)
        {
            // The bool argument is not used.
            informationWindow.Close();
        }
        #endregion


        #region event
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Close() with no arguments resolves to Window.Close on this instance, not to the
            // static Close(bool), so the static field still refers to the closed window.
            Close();
        }
        #endregion


        #region event
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConfimButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion


        private class InformationWindowViewModel : BinderBase
        {
            private string _Title;
            private string _Message;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public InformationWindowViewModel(string title, string message)
            {
                Title = title;
                Message = message;
            }

            public string Title
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return this._Title; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { this._Title = value; Notify("Title"); }
            }

            public string Message
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return this._Message; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { this._Message = value; Notify("Message"); }
            }
        }
    }
}
