/*
 * Shows a modal message box with a title, a message and one confirm button, and reports how it was
 * closed. The static ShowDialog builds a new window and binds a view model holding the three texts
 * as its data context. It then blocks on the window's own modal loop. The click handlers write the
 * shared static result before closing, so the value returned is whatever a handler last wrote.
 */
using VelmeVo.Common;
using System.Windows;
using System.Windows.Controls;

namespace VelmeVo.SubWindows
{
    /// <summary>
    /// MessageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MessageWindow : Window
    {
        #region 成员变量...


        /// <summary>
        /// Outcome handed back by ShowDialog; the confirm handler yields YES and the exit handler
        /// yields CLOSE.
        /// </summary>
        public enum Results
        {
            YES,
            NO,
            CLOSE,
        }

        /// <summary>
        /// Holds the most recently created window; each ShowDialog call replaces it with a fresh
        /// instance.
        /// </summary>
        private static MessageWindow messageWindow = null;

        /// <summary>
        /// Static and shared by every instance: the click handlers write it just before Close, and
        /// ShowDialog reads it after the modal loop returns.
        /// </summary>
        private static Results result;
        #endregion

        #region 绑定属性 
        /// <summary>
        /// Each setter calls Notify with the property name, so bound controls in the XAML refresh
        /// when a text is reassigned after construction.
        /// </summary>
        private class MessageWindowViewModel : BinderBase
        {
            public MessageWindowViewModel(string title, string message, string buttonText="确定")
            {
                Title = title;
                Message = message;
                ButtonText = buttonText;
            }

            #region 绑定属性 
            private string _Title;
            public string Title
            {
                set
                {
                    this._Title = value;
                    this.Notify("Title");
                }
                get
                {
                    return this._Title;
                }
            }

            private string _Message;
            public string Message
            {
                set
                {
                    this._Message = value;
                    this.Notify("Message");
                }
                get
                {
                    return this._Message;
                }
            }

            private string _ButtonText;
            public string ButtonText
            {
                set
                {
                    this._ButtonText = value;
                    this.Notify("ButtonText");
                }
                get
                {
                    return this._ButtonText;
                }
            }
            #endregion
        }
        #endregion

        #region construct...
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="owner">主窗体</param>
        /// <param name="title">标题</param>
        /// <param name="message">要显示的消息</param>
        /// <param name="buttonText">按钮的显示消息</param>
        private MessageWindow(Window owner, string title, string message, string buttonText)
        {
            InitializeComponent();
            // Setting Owner ties the dialog to the given window, so it stays above that window and
            // minimizes with it.
            Owner = owner;
            //绑定数据
            this.DataContext = new MessageWindowViewModel(title, message, buttonText);
        }
        /// <summary>
        /// 静态创建实例方法
        /// </summary>
        /// <param name="owner">主窗体</param>
        /// <param name="title">标题</param>
        /// <param name="message">要显示的消息</param>
        /// <param name="buttonText">按钮的显示消息</param>
        public static Results ShowDialog(Window owner, string title, string message, string buttonText = "确定")
        {
            messageWindow = new MessageWindow(owner, title, message, buttonText);
            // Blocks until a handler calls Close, so result has already been written when the next
            // line reads it.
            messageWindow.ShowDialog();
            return result;
        }
        #endregion
        #region event ...

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            result = Results.CLOSE;
            Close();
        }

        private void ConfimButton_Click(object sender, RoutedEventArgs e)
        {
            result = Results.YES;
            Close();
        }

        #endregion
    }
}
