/*
 * Holds part of the start-game page's view model: handlers that make sure the selected game has an
 * install path, compare local and server versions, refresh configuration files and then ask
 * AcceleratorUtils to start, plus a dispatcher that picks a handler by index, a path-setting
 * handler that branches on user type, and a helper that enumerates top-level windows. Each start
 * handler shows a wait cursor and returns 0 at the first failed check, after showing a message
 * dialog. Otherwise it returns 1, including when AcceleratorType is negative or when an exception
 * is caught and logged. On success the game is marked as sped up, moved to the front of the parent
 * window's local game list, and a background Listen thread is started. The steps must run in
 * order, because the install path found in the first step is the base of every later path and
 * version lookup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Threading;
using System.Windows.Threading;
using System.IO;
using System.ServiceProcess;
using System.Web;
using VelmeVo.Common;
using VelmeVo.ViewModel;
using VelmeVo.Infos;
using VelmeVo.Utils;
using VelmeVo.SubWindows;
using ICSharpCode.SharpZipLib.Zip;

namespace VelmeVo.Pages
{
    /// <summary>
    /// StartGamePage.xaml 的交互逻辑
    /// </summary>
    public partial class StartGamePage : Page
    {
        private partial class StartGamePageViewModel : BinderBase
        {
            /// <summary>
            /// Runs the full start sequence for the current Game. It first checks one version pair,
            /// then checks that the version folder can be written, updates the configuration files
            /// and starts the accelerator. It returns 0 when a check fails or the user cancels, and
            /// 1 when the sequence finishes or an exception was caught.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private int StartGameButtonExecute_IsChinesize_kr(object param)
            {
                // The cursor is set before the try block so that the finally block restores the
                // arrow on every exit, including each early return of 0.
                ParentWindow.Cursor = Cursors.Wait;

                try
                {
                    // Shows a status text while the game info is refreshed through
                    // AcceleratorUtils with the logged-in user's credentials and the game's
                    // GameId.
                    SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_UPDATEING_GAME_INFO);
                    AcceleratorUtils.UpdateGameInfo(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, this.Game.GameId);
                    // With no stored install path, the user must pick the game's file. The install
                    // path is then taken as everything before the spot where the game's file name
                    // appears in the chosen path.
                    if (Game.InstallationPath == null)
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_INSTALLPATH_TITLE),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));

                        System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                        openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        string filter = GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_SELECT_GAME_PATH_FILTER) + this.Game.FileName;
                        FileHelpUtils.Log(filter);
                        openFileDialog.Filter = filter;

                        System.Windows.Forms.DialogResult result = openFileDialog.ShowDialog();
                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            string tmp_InstallationPath = openFileDialog.FileName;
                            FileHelpUtils.Log(tmp_InstallationPath);
                            FileHelpUtils.Log(Game.FileName);

                            // Both strings are uppercased so the search ignores case. For example,
                            // choosing C:\Games\X\Game.exe when FileName is "game.exe" finds
                            // "GAME.EXE" at index 11. The match is not at index 3, because "GAMES"
                            // is not followed by ".EXE".
                            String up_tmp_InstallationPath = tmp_InstallationPath.ToUpper();
                            String up_FileName = Game.FileName.ToUpper();
                            int i_index = up_tmp_InstallationPath.IndexOf(up_FileName);
                            // An index of -1 means the chosen path does not contain the game's
                            // file name. The user is told, nothing is stored, and the handler
                            // returns 0.
                            if (i_index == -1)
                            {
                                MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_INSTALLPATH_NOT_RIGHT),
                                    GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_INSTALLPATH_NOT_RIGHT_TITLE),
                                    GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                                return 0;
                            }
                            // Continuing the example, Substring(0, 11) stores "C:\Games\X\". The
                            // trailing separator is kept, and the concatenations below rely on it
                            // when they append the version directly.
                            this.Game.InstallationPath = tmp_InstallationPath.Substring(0, i_index);
                            FileHelpUtils.Log(this.Game.InstallationPath);
                        }
                        else
                        {
                            // Cancelling the dialog ends the handler with 0 and leaves
                            // InstallationPath null, so the next attempt asks for the file again.
                            MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                                GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH_TITLE),
                                GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                            FileHelpUtils.Log("UpdatePathButtonExecute not get Install Path");
                            return 0;
                        }
                    }

                    // An informational dialog shown before the version checks. Its result is
                    // ignored, so the sequence continues whichever button is pressed.
                    MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BEGIN_SPEED), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_SPEED_INFO), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));

                    // Game.ServerVersion is tested right after this call, so this lookup is what
                    // the check depends on. A null value afterwards is treated as a failed lookup.
                    GetServerVersion_kr();

                    if (Game.ServerVersion == null)
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_CUREVERSION),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not get Server Version");
                        return 0;
                    }

                    // The local version getter reports failure through its bool result. Only when
                    // it returns true is Game.LocalVersion logged and compared.
                    if (!Game.GetLocalVersion_lol())
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GET_LOCAL_VESION_INFO),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not get Local Version");
                        return 0;
                    }


                    FileHelpUtils.Log(Game.LocalVersion);

                    // Any difference between the local and server values stops the start. No
                    // ordering of versions is attempted, so a local version that is newer is
                    // rejected the same way as an older one.
                    if (!(Game.LocalVersion == Game.ServerVersion))
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_VERSION_NOT_SAME),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not version not same");
                        return 0;
                    }

                    // The archive path is the install path, then the local version, then a fixed
                    // relative part. For example, "C:\Games\X\" + "1.2" + "\Linux\_1.zip" gives
                    // "C:\Games\X\1.2\Linux\_1.zip".
                    this.Game.UpdateFileName = Game.InstallationPath + Game.LocalVersion + "\\Linux\\_1.zip";
                    FileHelpUtils.Log(Game.UpdateFileName);

                    // If the archive exists, only its size is read. Otherwise the version folder
                    // is created when missing, and a temporary file is created and removed there.
                    // If the folder cannot be written, File.Create throws and the catch block
                    // below reports it.
                    if (File.Exists(Game.UpdateFileName))
                    {
                        FileInfo fileInfo = new FileInfo(Game.UpdateFileName);
                        long length = fileInfo.Length;
                    }
                    else
                    {
                        if (!Directory.Exists(Game.InstallationPath + Game.LocalVersion))
                        {
                            Directory.CreateDirectory(Game.InstallationPath + Game.LocalVersion);
                        }
                        String TmpUpdateFileName = Game.InstallationPath + Game.LocalVersion + "\\Lebox.tmp";
                        // File.Delete does not throw when the file is absent. Deleting first
                        // therefore clears a file left over from an earlier run without a separate
                        // existence check.
                        File.Delete(TmpUpdateFileName);
                        FileStream fileStream = File.Create(TmpUpdateFileName);
                        // The stream is closed before the second delete, because an open handle
                        // would make File.Delete fail.
                        fileStream.Close();
                        File.Delete(TmpUpdateFileName);
                    }


                    // This runs only after the versions matched and the folder check passed.
                    UpdateConfigFiles(1, 1); //升级配置文件

                    // A negative AcceleratorType skips the whole login and acceleration block, and
                    // the handler still returns 1.
                    if (AcceleratorType >= 0)
                    {
                        // With no logged-in user, a dialog is shown. If it is answered YES, the
                        // login window's result becomes the current user, but the handler still
                        // returns 0, so the user must press start again.
                        if (ParentWindow.ViewModel.User == null)
                        {
                            MessageWindow.Results result = MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_LOGIN_TITLE_ERROR), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_LOGIN_OR_REGISTER_ERROR), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                            if (result == MessageWindow.Results.YES)
                            {
                                ParentWindow.ViewModel.User = LoginWindow.ShowDialog(true);
                            }
                            return 0;
                        }

                        // Picks the game id sent to the accelerator. A Speed_Mode of 1 or more
                        // always uses GameId. Otherwise GameId_server is used when it differs from
                        // GameId. For example, with GameId 5 and GameId_server 7, Speed_Mode 0
                        // sends 7 and Speed_Mode 1 sends 5.
                        int gameid_sp = 0;
                        //普通模式使用 region 正式区的文件
                        if (mDefine.Speed_Mode >= 1)
                        {
                            gameid_sp = this.Game.GameId;
                        }
                        else
                        {
                            //专业模式使用 region 测试区的文件
                            if (this.Game.GameId_server == this.Game.GameId)
                            {
                                //正式区|regin文件正式|regin文件测试 都一样 就用正式的
                                gameid_sp = this.Game.GameId;
                            }
                            else
                            {
                                //正式区|测试区
                                gameid_sp = this.Game.GameId_server;
                            }
                        }

                        // Logs the game name, both ids and the user and mode flags, so the log
                        // shows which id was chosen and why.
                        string log_tmp = Game.Name + "-server gameid=" + Game.GameId + "-localinstall gameid=" + Game.GameId_server 
                            + "-UserType=" + mDefine.User_Type + "-infoType=" + mDefine.User_Info + "-SpeedMode=" + mDefine.Speed_Mode;
                        FileHelpUtils.Log(log_tmp);

                        // Only three outcomes are told apart below: 1 is success, 110 leads to one
                        // retry with GameId_server, and any other value is treated as failure.
                        int i_ret = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, gameid_sp);
                        if (i_ret == 110) //VIP用户 鉴权
                        {
                            FileHelpUtils.Log("VIP110 和RIVOT002");

                            // When both ids are equal, a retry would repeat the same request.
                            // Instead, the UpdatePathFromVIP110 dialog is shown and the handler
                            // returns 0.
                            if (Game.GameId_server == Game.GameId)
                            {
                                FileHelpUtils.Log("testpath==eee");
                                //错误 另一个服务器位置和形同值
                                this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME);
                                UpdatePathFromVIP110.MyShowDialog(ParentWindow);
                                FileHelpUtils.Log("StartGameButtonExecute start lol fail");
                                return 0;
                            }
                            else
                            {
                                FileHelpUtils.Log("testpath==ff");

                                // The retry result replaces i_ret, so it is judged by the same
                                // success test below as a first attempt.
                                gameid_sp = this.Game.GameId_server;

                                i_ret = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, gameid_sp);
                            }
                        }

                        // On success, is_SpeedNow and b_Speeding both record that acceleration is
                        // on for this game.
                        if (i_ret == 1)
                        {
                            this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_STARTOK);
                            this.Game.is_SpeedNow = 1;
                            b_Speeding = true;
                            // Only the first list entry whose Name matches gets its RunningName
                            // set, and that entry may be a different object from this.Game.
                            for (int i = 0; i < ParentWindow.LocalGameList.Count; i++) 
                            {
                                if (ParentWindow.LocalGameList[i].Name == Game.Name) 
                                {
                                    ParentWindow.LocalGameList[i].RunningName = GlobeVariable.GetStringInfo((int)MessageType.TOU_RUNNING);
                                    break;
                                }
                            }
                            // Remove followed by Insert(0) moves this.Game to the front. If
                            // this.Game was not in the list, Remove does nothing and Insert adds
                            // it at the front.
                            ParentWindow.LocalGameList.Remove(this.Game);
                            ParentWindow.LocalGameList.Insert(0, this.Game);

                            if (Game.InstallationPath != null)
                            {
                                FileHelpUtils.Log(Game.InstallationPath);
                            }

                            // Listen runs on a background thread so the UI stays responsive, and
                            // the thread does not keep the process alive at exit. Each successful
                            // start creates a new thread and stores it in ListenThread.
                            ListenThread = new Thread(new ThreadStart(Listen));
                            ListenThread.IsBackground = true;
                            ListenThread.Start();
                        }
                        else
                        {
                            // Any result other than 1 after the optional retry sets the start-game
                            // status text, logs the failure, hands reporting to
                            // GetAndTypeErrorInfo with argument 1, and returns 0.
                            this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME);
                            FileHelpUtils.Log("StartGameButtonExecute start lol fail");
                            GetAndTypeErrorInfo(1);
                            return 0;
                        }

                    }
                }
                catch (System.Exception e)
                {
                    // Exceptions from the file checks, dialogs or remote calls all end here. They
                    // are shown in a dialog and logged, and because the catch block does not
                    // return, the method falls through to return 1.
                    MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_UPDATE_FAIL_TITLE),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                    FileHelpUtils.Log("'StartGameButtonExecute' caught an unexpected exception: " + e.ToString());
                }
                finally
                {
                    // Runs on every exit path, including the early returns inside the try block.
                    ParentWindow.Cursor = Cursors.Arrow;
                }
                return 1;
            }

            /// <summary>
            /// Runs the same start sequence as the handler above, with three more server and local
            /// version pairs compared after the main one, and with UpdateConfigFiles_kr_New in
            /// place of UpdateConfigFiles. There is no archive or temporary-file check. The
            /// dispatcher below calls this handler for index 1.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private int StartGameButtonExecute_IsChinesize_kr_New(object param)
            {
                // As above, the wait cursor is set before the try block so that the finally block
                // always resets it.
                ParentWindow.Cursor = Cursors.Wait;

                try
                {
                    SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_UPDATEING_GAME_INFO);
                    AcceleratorUtils.UpdateGameInfo(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, this.Game.GameId);
                    // Picks the install path the same way as the handler above: case-insensitive
                    // search for the file name, then keep the prefix with its trailing separator.
                    if (Game.InstallationPath == null)
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_INSTALLPATH_TITLE),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));

                        System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                        openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        string filter = GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_SELECT_GAME_PATH_FILTER) + this.Game.FileName;
                        FileHelpUtils.Log(filter);
                        openFileDialog.Filter = filter;

                        System.Windows.Forms.DialogResult result = openFileDialog.ShowDialog();
                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            string tmp_InstallationPath = openFileDialog.FileName;
                            FileHelpUtils.Log(tmp_InstallationPath);
                            FileHelpUtils.Log(Game.FileName);

                            String up_tmp_InstallationPath = tmp_InstallationPath.ToUpper();
                            String up_FileName = Game.FileName.ToUpper();
                            int i_index = up_tmp_InstallationPath.IndexOf(up_FileName);
                            // A chosen path without the game's file name returns 0 and leaves
                            // InstallationPath null.
                            if (i_index == -1)
                            {
                                MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_INSTALLPATH_NOT_RIGHT),
                                    GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_INSTALLPATH_NOT_RIGHT_TITLE),
                                    GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                                return 0;
                            }
                            this.Game.InstallationPath = tmp_InstallationPath.Substring(0, i_index);
                            FileHelpUtils.Log(this.Game.InstallationPath);
                        }
                        else
                        {
                            MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                                GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH_TITLE),
                                GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                            FileHelpUtils.Log("UpdatePathButtonExecute not get Install Path");
                            return 0;
                        }
                    }

                    MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BEGIN_SPEED), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_SPEED_INFO), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));

                    // The main version pair must match before the extra pairs are fetched.
                    GetServerVersion_kr();

                    if (Game.ServerVersion == null)
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_CUREVERSION),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not get Server Version");
                        return 0;
                    }

                    // Only this local getter's bool result is checked. The three getters below are
                    // called without checking their results, so only the comparisons decide for
                    // them.
                    if (!Game.GetLocalVersion_lol())
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GET_LOCAL_VESION_INFO),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not get Local Version");
                        return 0;
                    }


                    FileHelpUtils.Log(Game.LocalVersion);

                    if (!(Game.LocalVersion == Game.ServerVersion))
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_VERSION_NOT_SAME),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not version not same");
                        return 0;
                    }
                    // Each extra step follows the same pattern. A server lookup fills a Server_
                    // field, the matching local getter fills the local field, and any mismatch
                    // stops the start with the version-not-same message.
                    GetServerVersion_kr_projects_league_client_releases();
                    FileHelpUtils.Log(Game.Server_LocalVersion_Projects);
                    Game.GetLocalVersion_lol_Projects();

                    // If both the server and the local lookup leave their values equal, including
                    // both null, this check passes.
                    if (!(Game.Server_LocalVersion_Projects == Game.LocalVersion_Projects))
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_VERSION_NOT_SAME),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not version not same");
                        return 0;
                    }
                    // The second extra pair is checked only after the first one matched, so a
                    // failure names the earliest mismatching pair in the log order.
                    GetServerVersion_kr_solutions_league_client_sln_releases();
                    FileHelpUtils.Log(Game.Server_LocalVersion_Solutions_A);
                    Game.GetLocalVersion_lol_Solutions_A();

                    if (!(Game.Server_LocalVersion_Solutions_A == Game.LocalVersion_Solutions_A))
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_VERSION_NOT_SAME),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not version not same");
                        return 0;
                    }
                    // The third extra pair is the last version gate before the configuration files
                    // are changed.
                    GetServerVersion_kr_solutions_lol_game_client_sln_releases();
                    FileHelpUtils.Log(Game.Server_LocalVersion_Solutions_B);
                    Game.GetLocalVersion_lol_Solutions_B();

                    if (!(Game.Server_LocalVersion_Solutions_B == Game.LocalVersion_Solutions_B))
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_VERSION_NOT_SAME),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not version not same");
                        return 0;
                    }
                    // Configuration files are updated only after all four comparisons matched.
                    UpdateConfigFiles_kr_New(1, 1); //升级配置文件
                    if (AcceleratorType >= 0)
                    {
                        // As above, answering YES logs the user in but still returns 0, so a new
                        // start press is needed.
                        if (ParentWindow.ViewModel.User == null)
                        {
                            MessageWindow.Results result = MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_LOGIN_TITLE_ERROR), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_LOGIN_OR_REGISTER_ERROR), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                            if (result == MessageWindow.Results.YES)
                            {
                                ParentWindow.ViewModel.User = LoginWindow.ShowDialog(true);
                            }
                            return 0;
                        }

                        // Same id choice as above: a Speed_Mode of 1 or more uses GameId,
                        // otherwise GameId_server when it differs.
                        int gameid_sp = 0;
                        //普通模式使用 region 正式区的文件
                        if (mDefine.Speed_Mode >= 1)
                        {
                            gameid_sp = this.Game.GameId;
                        }
                        else
                        {
                            //专业模式使用 region 测试区的文件
                            if (this.Game.GameId_server == this.Game.GameId)
                            {
                                //正式区|regin文件正式|regin文件测试 都一样 就用正式的
                                gameid_sp = this.Game.GameId;
                            }
                            else
                            {
                                //正式区|测试区
                                gameid_sp = this.Game.GameId_server;
                            }
                        }

                        string log_tmp = Game.Name + "-server gameid=" + Game.GameId + "-localinstall gameid=" + Game.GameId_server
                            + "-UserType=" + mDefine.User_Type + "-infoType=" + mDefine.User_Info + "-SpeedMode=" + mDefine.Speed_Mode;
                        FileHelpUtils.Log(log_tmp);

                        // A result of 110 leads to one retry with GameId_server, a result of 1 is
                        // success, and anything else is failure.
                        int i_ret = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, gameid_sp);
                        if (i_ret == 110) //VIP用户 鉴权
                        {
                            FileHelpUtils.Log("VIP110 和RIVOT002");

                            if (Game.GameId_server == Game.GameId)
                            {
                                FileHelpUtils.Log("testpath==eee");
                                //错误 另一个服务器位置和形同值
                                this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME);
                                // With equal ids there is nothing else to retry, so the
                                // UpdatePathFromVIP110 dialog is shown and the handler returns 0.
                                UpdatePathFromVIP110.MyShowDialog(ParentWindow);
                                FileHelpUtils.Log("StartGameButtonExecute start lol fail");
                                return 0;
                            }
                            else
                            {
                                FileHelpUtils.Log("testpath==ff");

                                gameid_sp = this.Game.GameId_server;

                                i_ret = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, gameid_sp);
                            }
                        }

                        // Success marks the game as sped up, tags the first list entry with the
                        // same Name, and moves this.Game to the front of the list.
                        if (i_ret == 1)
                        {
                            this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_STARTOK);
                            this.Game.is_SpeedNow = 1;
                            b_Speeding = true;
                            for (int i = 0; i < ParentWindow.LocalGameList.Count; i++)
                            {
                                if (ParentWindow.LocalGameList[i].Name == Game.Name)
                                {
                                    ParentWindow.LocalGameList[i].RunningName = GlobeVariable.GetStringInfo((int)MessageType.TOU_RUNNING);
                                    break;
                                }
                            }
                            ParentWindow.LocalGameList.Remove(this.Game);
                            ParentWindow.LocalGameList.Insert(0, this.Game);

                            if (Game.InstallationPath != null)
                            {
                                FileHelpUtils.Log(Game.InstallationPath);
                            }
                            
                            // Every successful start creates a new background Listen thread and
                            // stores it in ListenThread.
                            ListenThread = new Thread(new ThreadStart(Listen));
                            ListenThread.IsBackground = true;
                            ListenThread.Start();
                        }
                        else
                        {
                            this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME);
                            FileHelpUtils.Log("StartGameButtonExecute start lol fail");
                            GetAndTypeErrorInfo(1);
                            return 0;
                        }

                    }
                }
                catch (System.Exception e)
                {
                    // Caught exceptions are shown and logged, then control falls through to return
                    // 1.
                    MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_UPDATE_FAIL_TITLE),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                    FileHelpUtils.Log("'StartGameButtonExecute' caught an unexpected exception: " + e.ToString());
                }
                finally
                {
                    ParentWindow.Cursor = Cursors.Arrow;
                }
                return 1;
            }

            /// <summary>
            /// Chooses the start handler from i_Index: 1 runs the _kr_New handler, 2 the _us
            /// handler and 3 the _jp handler, and the chosen handler's result is passed back. Any
            /// other index, such as 0, returns 0 without doing anything.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private int StartGameButtonExecute_IsChinesize(object param, int i_Index)
            {
                int i_ret = 0;


                if (i_Index == 1)
                {
                    i_ret = StartGameButtonExecute_IsChinesize_kr_New(param);
                    return i_ret;
                }
                else if (i_Index == 2)
                {
                    i_ret = StartGameButtonExecute_IsChinesize_us(param);
                    return i_ret;
                }
                else if (i_Index == 3)
                {
                    i_ret = StartGameButtonExecute_IsChinesize_jp(param);
                    return i_ret;
                }
                else
                {
                    return i_ret;
                }

            }

            /// <summary>
            /// Writes two log lines and nothing else. No game, list or thread state is changed.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public void StopByError()
            {
                FileHelpUtils.Log("Stop Wakeup");
                FileHelpUtils.Log("OK Game Over!");
            }

            /// <summary>
            /// Branches on user flags in a fixed order. User_Type 3 or more with User_Info 0 only
            /// gets a message. User_Type 2 with User_Info 0 gets the UpdatePathFromVIP dialog.
            /// Otherwise a Speed_Mode of 1 returns silently, and everyone else gets the
            /// UpdatePathFromFree dialog. For example, User_Type 3 with User_Info 1 and Speed_Mode
            /// 0 skips the first two checks and reaches the free dialog.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private void StartSetPathButtonExecute(object param)
            {
                if ((mDefine.User_Type >= 3) && mDefine.User_Info == 0)
                {
                    //VIP1以上用户
                    MessageWindow.ShowDialog(ParentWindow, "尽情享受所有XJB游戏吧!",
                        "觉吧VIP1用户",
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                    return;
                }

                if ((mDefine.User_Type == 2) && mDefine.User_Info == 0)
                {
                    //VIP1(标红)用户
                    UpdatePathFromVIP.MyShowDialog(ParentWindow);
                    return;
                }

                // Reached only by users who did not match either branch above, so this silent
                // return applies to them only.
                if (mDefine.Speed_Mode == 1)
                {
                    return;
                }

                //非VIP用户
                UpdatePathFromFree.MyShowDialog(ParentWindow);
            }

            /// <summary>
            /// Resets YYChannel, then walks all top-level windows through EnumWindows, which calls
            /// the given callback once per window.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static void GetYYChannel()
            {
                // The delegate is created only while the static field is still null, and it stays
                // referenced there. This keeps it alive while native code holds the callback.
                if (hw == null)
                {
                    hw = new StartGamePageViewModel.EnumWindowsProc(ik);
                }
                // 没有找到YY频道窗口时保持"null"
                YYChannel = "null";
                // IntPtr.Zero is passed as the extra value handed to each callback call.
                // EnumWindows returns only after the enumeration ends, so YYChannel holds its
                // final value when this method returns.
                EnumWindows(hw, IntPtr.Zero);
            }
        }
    }
}
