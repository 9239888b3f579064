/*
 * Holds the part of the start-game page's view model that runs a translated game's speed-up.
 * Per-region entry methods pass either a version lookup or a preparation step into one of two
 * shared flows, which check the game and then call StartSpeedAndListen. That method handles login,
 * picks the game id, starts the accelerator, marks the game as running in the main window's list
 * and starts the background Listen thread. Accelerator failures are read back and shown by
 * GetAndTypeErrorInfo. A window-enumeration callback fills the static YYChannel, and two small
 * handlers open settings and speed-up statistics.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using Hanhua.Common;
using Newtonsoft.Json.Linq;
using VelmeVo.Common;
using VelmeVo.SubWindows;
using VelmeVo.Utils;
using VelmeVo.ViewModel;

namespace VelmeVo.Pages
{
    /// <summary>
    /// StartGamePage 的视图模型：汉化加速的各区入口、共用的加速步骤、设置、加速信息与YY频道读取
    /// </summary>
    public partial class StartGamePage : Page
    {
        private partial class StartGamePageViewModel : BinderBase
        {
            #region YY频道

            /// <summary>
            /// Callback shape for window enumeration: returning true moves on to the next window,
            /// and returning false stops the enumeration.
            /// </summary>
            delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

            /// <summary>
            /// EnumWindows的回调，保存在静态字段中以免被回收
            /// </summary>
            static EnumWindowsProc hw;

            /// <summary>
            /// 逐个顶层窗口：类名含"YY"且标题形如"频道名(频道号)"的窗口即YY频道窗口，取括号中的频道号放入YYChannel，找到后停止枚举
            /// </summary>
            static bool ik(IntPtr hWnd, IntPtr lParam)
            {
                // Class names are read into a 256-character buffer. A window whose class lacks
                // "YY" in any letter case is skipped by returning true, so the enumeration
                // continues.
                StringBuilder className = new StringBuilder(256);
                GetClassName(hWnd, className, className.Capacity);
                if (className.ToString().IndexOf("YY", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    return true;
                }
                StringBuilder windowText = new StringBuilder(512);
                GetWindowText(hWnd, windowText, windowText.Capacity);
                string text = windowText.ToString();
                // Only the last pair of brackets counts. For example, "某频道(12345)" gives start 3
                // and end 9, and the channel is "12345". "名称()" has end equal to start + 1 and is
                // skipped, as is a title with a bracket missing or reversed.
                int start = text.LastIndexOf('(');
                int end = text.LastIndexOf(')');
                if (start == -1 || end <= start + 1)
                {
                    return true;
                }
                // Storing the channel and returning false ends the enumeration at the first
                // matching window, so later YY windows are not read.
                YYChannel = text.Substring(start + 1, end - start - 1).Trim();
                return false;
            }

            #endregion

            #region 错误提示

            /// <summary>
            /// 显示加速程序记录的最近一次错误。1：开始加速失败，2：加速中断开。可在监听线程中调用
            /// </summary>
            private void GetAndTypeErrorInfo(int i_Type)
            {
                // The accelerator's last error may be JSON or plain text; it is logged raw, with
                // the type number in front.
                string ErrorMessage = AcceleratorUtils.Get_ErrorInfo();
                FileHelpUtils.Log("错误信息:" + i_Type + " " + ErrorMessage);
                JObject ErrorObject = new JObject();
                // A parse failure is swallowed and leaves the empty object, so neither key is
                // found and the raw text becomes the message.
                try
                {
                    ErrorObject = JObject.Parse(ErrorMessage);
                }
                catch
                {
                }
                string Message = ErrorMessage;
                // "message" wins over "msg". For example, {"msg":"超时"} shows 超时, while {"code":3}
                // has neither key and shows the whole JSON text.
                if (ErrorObject["message"] != null)
                {
                    Message = ErrorObject["message"].ToString();
                }
                else if (ErrorObject["msg"] != null)
                {
                    Message = ErrorObject["msg"].ToString();
                }
                string Title = i_Type == 1 ? GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_UPDATE_FAIL_TITLE) : "加速已断开";
                // Dispatcher.Invoke runs the dialog on the UI thread and waits for the delegate to
                // return, which is what lets the listening thread call this method.
                ParentWindow.Dispatcher.Invoke(new Action(() =>
                {
                    MessageWindow.ShowDialog(ParentWindow, Title, Message, GlobeVariable.GetStringInfo((int)MessageType.OK));
                }));
            }

            #endregion

            #region 配置文件

            /// <summary>
            /// 按区改写游戏配置：i_Index 1韩服，2美服，3日服；i_Type 1可设置Winsock，其他为还原
            /// </summary>
            public Boolean UpdateConfigFiles(int i_Type, int i_Index)
            {
                // Indexes 1 and 2 both end in the same UpdateConfigFiles_us call, which drops
                // i_Index. Any other index besides 3, for example 4, changes nothing and returns
                // false.
                if (i_Index == 1)
                {
                    return UpdateConfigFiles_kr_New(i_Type, i_Index);
                }
                if (i_Index == 2)
                {
                    return UpdateConfigFiles_us(i_Type);
                }
                if (i_Index == 3)
                {
                    return UpdateConfigFiles_jp(i_Type);
                }
                return false;
            }

            /// <summary>
            /// 韩服与美服共用模板（BDO_FileSystem_KorUS1.ini），步骤同UpdateConfigFiles_us
            /// </summary>
            public Boolean UpdateConfigFiles_kr_New(int i_Type, int i_Index)
            {
                return UpdateConfigFiles_us(i_Type);
            }

            /// <summary>
            /// 游戏进程启动后把韩服配置还原（LOL_KR_Listen）
            /// </summary>
            public Boolean UpdateConfigFiles_kr_New_Recove(int i_Type, int i_Index)
            {
                return UpdateConfigFiles_kr_New(i_Type, i_Index);
            }

            /// <summary>
            /// 解压更新包完成
            /// </summary>
            private void mUpdater_Completed(object sender, CompleteEventArgs e)
            {
                // Only logs the outcome; nothing else here reacts to e.IsError.
                if (e.IsError)
                {
                    FileHelpUtils.Log("解压配置文件失败" + e.ErrMsg);
                }
                else
                {
                    FileHelpUtils.Log("解压配置文件完成");
                }
            }

            #endregion

            #region 汉化加速

            private int StartGameButtonExecute_IsChinesize_us(object param)
            {
                // Index 2 makes the shared flow rewrite the US configuration after the version
                // check; the Japan entry below passes 3 the same way.
                return StartGameButtonExecute_IsChinesize_lol(param, GetServerVersion_us, 2);
            }

            private int StartGameButtonExecute_IsChinesize_jp(object param)
            {
                return StartGameButtonExecute_IsChinesize_lol(param, GetServerVersion_jp, 3);
            }

            private int StartGameButtonExecute_IsChinesize_H1Z1(object param)
            {
                // The Off_ delegates are the game-specific preparation steps; when one returns 0,
                // the speed-up is cancelled before it starts.
                return StartGameButtonExecute_IsChinesize_Off(param, Off_H1Z1);
            }

            private int StartGameButtonExecute_IsChinesize_BAOLEIZHIYE(object param)
            {
                return StartGameButtonExecute_IsChinesize_Off(param, Off_BAOLEIZHIYE);
            }

            /// <summary>
            /// 剑灵（韩服）：先选安装路径，再由Hanhua下载并装上汉化包，然后加速。
            /// Set_JianLing成功与失败都返回0，所以它的返回值不作判断
            /// </summary>
            private int StartGameButtonExecute_IsChinesize_NCSoft_kr(object param)
            {
                return StartGameButtonExecute_IsChinesize_Off(param, () =>
                {
                    // A null path opens the picker. Cancelling or picking a wrong file returns 0,
                    // so nothing is sped up.
                    if (Game.InstallationPath == null && !SelectInstallationPath())
                    {
                        return 0;
                    }
                    VelmeVo.hanhua.NCSoft.NCSoft NCSoft_kr_s = new VelmeVo.hanhua.NCSoft.NCSoft();
                    NCSoft_kr_s.Set_JianLing(Game.InstallationPath, ParentWindow.ViewModel.User.UserName);
                    return 1;
                });
            }

            /// <summary>
            /// 同StartGameButtonExecute_IsChinesize_START：Off为0时不加速并返回0
            /// </summary>
            private int StartGameButtonExecute_IsChinesize_Off(object param, Func<int> Off)
            {
                // The wait cursor is reset in finally, so every exit, including an early return 0
                // and an exception, restores the arrow.
                ParentWindow.Cursor = Cursors.Wait;
                try
                {
                    SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_UPDATEING_GAME_INFO);
                    // Game info is refreshed only for a logged-in user. Without one, the flow
                    // still reaches StartSpeedAndListen, which then asks the user to log in.
                    if (ParentWindow.ViewModel.User != null)
                    {
                        AcceleratorUtils.UpdateGameInfo(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, Game.GameId);
                    }
                    if (Off() == 0)
                    {
                        return 0;
                    }
                    // A negative AcceleratorType skips speeding and falls through to return 1.
                    if (this.AcceleratorType >= 0)
                    {
                        return StartSpeedAndListen();
                    }
                }
                catch (Exception ex)
                {
                    MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_UPDATE_FAIL_TITLE),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                    FileHelpUtils.Log("'StartGameButtonExecute' caught an unexpected exception: " + ex.ToString());
                }
                finally
                {
                    ParentWindow.Cursor = Cursors.Arrow;
                }
                return 1;
            }

            /// <summary>
            /// 同StartGameButtonExecute_IsChinesize_kr_New（美服、日服没有另外三组版本）：
            /// 取服务器版本与本地版本，一致时改写该区配置再加速
            /// </summary>
            private int StartGameButtonExecute_IsChinesize_lol(object param, Action GetServerVersion, int i_Index)
            {
                ParentWindow.Cursor = Cursors.Wait;
                try
                {
                    SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_UPDATEING_GAME_INFO);
                    // Unlike the Off flow, game info is refreshed before any check, using the
                    // logged-in user's credentials.
                    AcceleratorUtils.UpdateGameInfo(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, this.Game.GameId);
                    // The install path is resolved before any version work; a cancelled or wrong
                    // pick returns 0 here.
                    if (Game.InstallationPath == null && !SelectInstallationPath())
                    {
                        return 0;
                    }

                    MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BEGIN_SPEED), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_SPEED_INFO), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));

                    // The lookup returns nothing itself, so its outcome is read back from
                    // Game.ServerVersion; null there means it failed.
                    GetServerVersion();
                    if (Game.ServerVersion == null)
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_CUREVERSION),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not get Server Version");
                        return 0;
                    }
                    if (!Game.GetLocalVersion_lol())
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GET_LOCAL_VESION_INFO),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not get Local Version");
                        return 0;
                    }
                    FileHelpUtils.Log(Game.LocalVersion);
                    // The versions are compared with ==, so any difference blocks the speed-up,
                    // not only an older local version.
                    if (!(Game.LocalVersion == Game.ServerVersion))
                    {
                        MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_VERSION_NOT_SAME),
                            GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                        FileHelpUtils.Log("StartGameButtonExecute not version not same");
                        return 0;
                    }

                    // Type 1 is the rewrite mode, and i_Index picks the region: 2 for US, 3 for
                    // Japan.
                    UpdateConfigFiles(1, i_Index); //升级配置文件

                    if (AcceleratorType >= 0)
                    {
                        return StartSpeedAndListen();
                    }
                }
                catch (System.Exception e)
                {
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
            /// 选择游戏启动程序，取其所在目录（含末尾的分隔符）为安装路径；取消或选错返回false
            /// </summary>
            private bool SelectInstallationPath()
            {
                // The callers here run this only when Game.InstallationPath is null, so the prompt
                // always comes before the file dialog.
                MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_INSTALLPATH),
                    GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_ERROR_GAME_INSTALLPATH_TITLE),
                    GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));

                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The filter is "游戏程序|" plus Game.FileName, for example "游戏程序|Client.exe", so the
                // dialog lists only files with that exact name.
                openFileDialog.Filter = GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_SELECT_GAME_PATH_FILTER) + this.Game.FileName;
                if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_NOT_SELECT_INSTALLPATH_TITLE),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                    FileHelpUtils.Log("UpdatePathButtonExecute not get Install Path");
                    return false;
                }
                string tmp_InstallationPath = openFileDialog.FileName;
                // The search for the file name in the chosen path ignores case and takes the first
                // match. For "D:\Games\LoL\Client.exe" and FileName "client.exe", the index is 13,
                // so the path becomes "D:\Games\LoL\" with its trailing backslash.
                int i_index = tmp_InstallationPath.ToUpper().IndexOf(Game.FileName.ToUpper());
                if (i_index == -1)
                {
                    MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_INSTALLPATH_NOT_RIGHT),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_INSTALLPATH_NOT_RIGHT_TITLE),
                        GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                    return false;
                }
                this.Game.InstallationPath = tmp_InstallationPath.Substring(0, i_index);
                FileHelpUtils.Log(this.Game.InstallationPath);
                return true;
            }

            /// <summary>
            /// 各汉化加速共用的加速步骤：未登录时提示登录并返回0；110时换服务器ID重试一次；成功后置顶游戏并启动监听线程
            /// </summary>
            private int StartSpeedAndListen()
            {
                // Without a user nothing starts. A YES answer opens the login window and stores
                // its result, but the method still returns 0, so the user has to press start
                // again.
                if (ParentWindow.ViewModel.User == null)
                {
                    MessageWindow.Results result = MessageWindow.ShowDialog(ParentWindow, GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_LOGIN_TITLE_ERROR), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_LOGIN_OR_REGISTER_ERROR), GlobeVariable.GetStringInfo((int)MessageType.MESSAGE_BUTTON_CANCEL));
                    if (result == MessageWindow.Results.YES)
                    {
                        ParentWindow.ViewModel.User = LoginWindow.ShowDialog(true);
                    }
                    return 0;
                }

                // The id sent is GameId when Speed_Mode is 1 or more or when the two ids agree,
                // and GameId_server otherwise; for example, Speed_Mode 0, GameId 5 and
                // GameId_server 7 give 7.
                int gameid_sp = (mDefine.Speed_Mode >= 1 || this.Game.GameId_server == this.Game.GameId) ? this.Game.GameId : this.Game.GameId_server;
                FileHelpUtils.Log(Game.Name + "-server gameid=" + Game.GameId + "-localinstall gameid=" + Game.GameId_server
                    + "-UserType=" + mDefine.User_Type + "-infoType=" + mDefine.User_Info + "-SpeedMode=" + mDefine.Speed_Mode);

                // StartSpeed returns 1 on success; 110 leads to the handling below.
                int i_ret = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, gameid_sp);
                if (i_ret == 110) //VIP用户 鉴权
                {
                    // With equal ids there is no other id to try, so the path-update window opens
                    // and the start ends with 0.
                    if (Game.GameId_server == Game.GameId)
                    {
                        this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME);
                        UpdatePathFromVIP110.MyShowDialog(ParentWindow);
                        return 0;
                    }
                    // The second StartSpeed result replaces the first and is checked below like
                    // any other result.
                    gameid_sp = this.Game.GameId_server;
                    i_ret = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, gameid_sp);
                }

                // Any result other than 1 counts as a failure, including a second 110; the
                // accelerator's own error text is then shown under the start-failure title.
                if (i_ret != 1)
                {
                    this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_START_GAME);
                    FileHelpUtils.Log("StartGameButtonExecute start fail");
                    GetAndTypeErrorInfo(1);
                    return 0;
                }

                // SpeedInformation shows the Stop text while speeding and goes back to the Start
                // text on each failure above.
                this.SpeedInformation = GlobeVariable.GetStringInfo((int)MessageType.SPEED_STARTOK);
                this.Game.is_SpeedNow = 1;
                b_Speeding = true;
                // The running label is set on the list entry matched by name, while the move below
                // works on this.Game itself.
                for (int i = 0; i < ParentWindow.LocalGameList.Count; i++)
                {
                    if (ParentWindow.LocalGameList[i].Name == Game.Name)
                    {
                        ParentWindow.LocalGameList[i].RunningName = GlobeVariable.GetStringInfo((int)MessageType.TOU_RUNNING);
                        break;
                    }
                }
                // Removing the game and inserting it again moves it to the top of the local list.
                ParentWindow.LocalGameList.Remove(this.Game);
                ParentWindow.LocalGameList.Insert(0, this.Game);

                // As a background thread, the listener does not keep the process alive once the
                // application's foreground threads end.
                ListenThread = new Thread(new ThreadStart(Listen));
                ListenThread.IsBackground = true;
                ListenThread.Start();
                return 1;
            }

            #endregion

            #region 设置与加速信息

            /// <summary>
            /// 设置按钮：按会员类型给出升级窗口
            /// </summary>
            private void SetPathinfoExecute(object param)
            {
                // Only forwards to StartSetPathButtonExecute, passing the command parameter on
                // unchanged.
                StartSetPathButtonExecute(param);
            }

            /// <summary>
            /// 打开加速信息窗口（线路延迟、丢包、流量）
            /// </summary>
            private void ShowSpeedupInfoExecute(object param)
            {
                // An empty account name is passed when nobody is logged in, so the info window
                // still opens.
                string account = ParentWindow.ViewModel.User == null ? "" : ParentWindow.ViewModel.User.UserName;
                SpeedupInfoViewModel speedupInfo = new SpeedupInfoViewModel(account, Game.Name, ParentWindow.ViewModel.Version, IsLSPMode);
                new SpeedupInfoWindow(ParentWindow, speedupInfo).Show();
            }

            #endregion
        }
    }
}
