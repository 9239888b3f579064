/*
 * Shows an update progress window whose progress control Update_Info is set to its full range, 100
 * of 100, on construction.
 */
using VelmeVo.Common;
using System.Windows;
using System.Windows.Controls;

namespace VelmeVo.SubWindows
{
    /// <summary>
    /// 更新界面类：显示更新进度界面
    /// </summary>
    public partial class UpdateProcessWindow : Window
    {
        public UpdateProcessWindow()
        {
            InitializeComponent();
            Update_Info.Maximum = 100;
            Update_Info.Value = 100;
        }     
    }
}
