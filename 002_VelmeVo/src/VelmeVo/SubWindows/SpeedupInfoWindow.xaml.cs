/*
 * A window bound to the given view model and owned by the caller's window, so it stays in front of
 * that window and closes with it.
 */
using System.Windows;
using VelmeVo.ViewModel;

namespace VelmeVo.SubWindows
{
    /// <summary>
    /// 加速信息窗口：显示SpeedupInfoViewModel每秒刷新的线路与流量
    /// </summary>
    public partial class SpeedupInfoWindow : Window
    {
        public SpeedupInfoWindow(Window owner, SpeedupInfoViewModel viewModel)
        {
            InitializeComponent();
            Owner = owner;
            DataContext = viewModel;
        }
    }
}
