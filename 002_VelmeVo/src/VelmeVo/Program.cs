/*
 * Runs start-up in two phases. First a modal update dialog runs. If the dialog asks for a restart,
 * a new VelmeVo.exe is launched and this process ends. Otherwise the main window becomes the
 * application's lifetime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using VelmeVo.Update;

namespace VelmeVo
{
    /// <summary>
    /// 程序入口：先选更新服务器并更新，需要时重启；再显示主窗口
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application app = new Application();
            // Closing the update dialog would otherwise shut the application down before Run is
            // ever reached.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // 删除上次更新的临时文件，选出更新服务器并设置mDefine.Server_Current
            UpdateFileService.DelOldFiles();
            UpdateView updateView = new UpdateView();
            updateView.ShowDialog();
            if (updateView.bNeedRestart)
            {
                // The path is built from the working directory, not from the executable's own
                // folder, so a different working directory launches a different file or fails.
                Process.Start(Path.Combine(Environment.CurrentDirectory, @"VelmeVo.exe"));
                return;
            }

            // Switching the mode only now means closing the main window, and no earlier window,
            // ends the app.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.Run(new MainWindow());
        }
    }
}
