/*
 * Shows a modal two-button message box and reports which button or close control was used.
 * ShowDialog builds a window bound to a view model holding the title, the message and two button
 * captions. It waits on the modal loop and then returns the static result. A single click handler
 * sets that result from the clicked button's CommandParameter.
 */
using VelmeVo.Common;
using System.Windows;
using System.Windows.Controls;

namespace VelmeVo.SubWindows
{
    /// <summary>
    /// MessageWindow2.xaml 的交互逻辑
    /// </summary>
    public partial class MessageWindow2 : Window
    {
        #region 成员变量...


        /// <summary>
        /// 显示结果
        /// </summary>
        public enum Results
        {
            OK = 0,
            CANCEL,
            CLOSE,
        }

        /// <summary>
        /// Static and shared across instances: it is written by Button_Click before Close and read
        /// by ShowDialog after the window closes.
        /// </summary>
        private static Results result;

        private static MessageWindow2 messageWindow2 = null;
        #endregion

        #region 绑定属性 
        /// <summary>
        /// These auto-properties raise no change notification, unlike the view model in
        /// MessageWindow, so the bound texts are the values set in the constructor.
        /// </summary>
        private class MessageWindow2ViewModel : BinderBase
        {
            public MessageWindow2ViewModel(string title, string message, string buttonText1, string buttonText2)
            {
                Title = title;
                Message = message;
                ButtonText1 = buttonText1;
                ButtonText2 = buttonText2;
            }
            public string Title { get; set; }

            public string Message { get; set; }

            public string ButtonText1 { get; set; }

            public string ButtonText2 { get; set; }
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
        private MessageWindow2(Window owner, string title, string message, string buttonText1, string buttonText2)
        {
            InitializeComponent();
            Owner = owner;
            //绑定数据
            this.DataContext = new MessageWindow2ViewModel(title, message, buttonText1, buttonText2);
        }
        /// <summary>
        /// 静态创建实例方法
        /// </summary>
        /// <param name="owner">主窗体</param>
        /// <param name="title">标题</param>
        /// <param name="message">要显示的消息</param>
        /// <param name="buttonText">按钮的显示消息</param>
        public static Results ShowDialog(Window owner, string title, string message, string buttonText1 = "确定", string buttonText2 = "取消")
        {
            messageWindow2 = new MessageWindow2(owner, title, message, buttonText1, buttonText2);
            // Returns only after Button_Click or another close path ends the modal loop.
            messageWindow2.ShowDialog();
            return result;
        }
        #endregion
        #region event ...

        /// <summary>
        /// 定义前台事件
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            // One handler serves all three buttons, and the text of the CommandParameter set in
            // the XAML picks the result. For example, a button whose parameter is "CANCEL" yields
            // Results.CANCEL. Any other text leaves result unchanged, but the window still closes.
            switch (btn.CommandParameter.ToString())
            {
                case "OK":
                    result = Results.OK;
                    break;
                case "CANCEL":
                    result = Results.CANCEL;
                    break;
                case "CLOSE":
                    result = Results.CLOSE;
                    break;
            }
            Close();
        }
        #endregion
    }
}
