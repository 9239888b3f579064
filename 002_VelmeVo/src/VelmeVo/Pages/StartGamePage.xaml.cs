/*
 * Shows the launch page for one game: a news web view, a speed-up button and labels bound to a
 * private view model. The constructor fills the view model from the GameInfo and also writes
 * several mDefine globals that other code reads. Starting a speed-up first rewrites some games'
 * local config files, then requires a logged-in user and calls AcceleratorUtils.StartSpeed. On
 * success it marks the game as speeding, moves it to the top of the parent window's game list and
 * starts a background listener thread. The config helpers swap a game's filesystem.ini for a
 * template from the local Config folder.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using VelmeVo.Common;
using VelmeVo.Utils;
using mshtml;
using System.IO;
using VelmeVo.Infos;
using System.Windows.Input;
using System.Net.Security;
using System.Windows.Media.Animation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;
using VelmeVo.SubWindows;
using VelmeVo.hanhua.NCSoft;
using Hanhua.Common;
using System.Management;

namespace VelmeVo.Pages
{
    /// <summary>
    /// StartGamePage.xaml 的交互逻辑
    /// 游戏开始时使用的显示页面
    /// </summary>
    public partial class StartGamePage : Page
    {

        //游戏信息
        #region 成员变量
        private StartGamePageViewModel ViewModel;
        #endregion

        #region 构造函数

        /// <summary>
        /// The view model is created before InitializeComponent so it can be filled, and
        /// DataContext is assigned only after all its fields are set.
        /// </summary>
        public StartGamePage(MainWindow parentWindow, GameInfo game)
        {
            //初始化游戏
            ViewModel = new StartGamePageViewModel();
            InitializeComponent();
            ViewModel.ParentWindow = parentWindow;
            ViewModel.Game = game;
            // The button caption follows the game's saved state: is_SpeedNow == 1 shows the stop
            // caption and sets b_Speeding, so the next click is treated as a stop.
            if (game.is_SpeedNow == 1)
            {
                ViewModel.SpeedInformation = "停止加速";
                ViewModel.b_Speeding = true;
                
            }
            else
            {
                ViewModel.SpeedInformation = "开始加速";
                ViewModel.b_Speeding = false;
                
            }
            DataContext = ViewModel;
            // The web control exists only after InitializeComponent, so the zoom hook and
            // navigation must come after it; NewsURL must be a valid absolute URI or the Uri
            // constructor throws.
            WebBrowserZoomInvoker.AddZoomInvoker(web);
            web.Navigate(new Uri(game.NewsURL));
            // Core_Mode == 1 is logged as compatibility mode and clears IsLSPMode; any other value
            // is logged as normal mode and sets it.
            if (mDefine.Core_Mode == 1)
            {
                FileHelpUtils.Log("以兼容模式进行加速!!");
                ViewModel.IsLSPMode = false;
            }
            else
            {
                FileHelpUtils.Log("以普通模式进行加速!!");
                ViewModel.IsLSPMode = true;
            }
            // The localization option is shown only when both is_China and is_China_Show equal 1;
            // every other combination hides it.
            if (game.is_China == 1)
            {
                if (game.is_China_Show == 1)
                {
                    ViewModel.IsChinesize = true;
                }
                else
                {
                    ViewModel.IsChinesize = false;
                }
            }
            else
            {
                ViewModel.IsChinesize = false;
            }
            

            // Fills the membership label from the global user state when the page opens.
            this.updateSpeedType();
            // These values are written to the shared mDefine globals, so opening this page changes
            // state used elsewhere. Worked example: Game_YYID 12345 sets SDK_YY true, YY_KEY
            // "12345" and YY_Info YY_Start + "12345". The sentinel 9999999 leaves YY_Info equal to
            // YY_Start and turns SDK_YY off.
            if (game.Game_YYID == 9999999)
            {
                mDefine.YY_Info = mDefine.YY_Start;
                mDefine.SDK_YY = false;
            }
            else
            {
                mDefine.SDK_YY = true;
                string _Game_YYID = game.Game_YYID.ToString();
                mDefine.YY_Info = mDefine.YY_Start + _Game_YYID;
                mDefine.YY_KEY = _Game_YYID;
            }
         
        }
        #endregion

        /// <summary>
        /// Public so it can be called again after the login or membership state changes. User_Info
        /// == 1 always gives the non-member label. Otherwise User_Type 2 gives the monthly member
        /// label, 3 gives the yearly member label, and any other value falls back to non-member.
        /// </summary>
        public void updateSpeedType()
        {
            if (mDefine.User_Info == 1)
            {
                this.ViewModel.Speed_Type_Information = "非会员";
            }
            else
            {
                if (mDefine.User_Type == 2)
                {
                    this.ViewModel.Speed_Type_Information = "龙图月费会员";
                }
                else
                {
                    if (mDefine.User_Type == 3)
                    {
                        this.ViewModel.Speed_Type_Information = "龙图年费会员";
                    }
                    else
                    {
                        this.ViewModel.Speed_Type_Information = "非会员";
                    }

                }
            }
        }
        /// <summary>
        /// 使WebBrowser不显示脚本错误
        /// Suppress script erros
        /// </summary>
        private void web_Navigated(object sender, NavigationEventArgs e)
        {
            // Runs after every navigation, including links followed inside the page, so each
            // loaded document has script error dialogs suppressed, memory flushed and scroll bars
            // hidden.
            WebBrowserUtils.SuppressScriptErrors(sender as WebBrowser, true);
            WebBrowserUtils.FlushMemory();
            WebBrowserUtils.HiddenScroll(sender as WebBrowser);
        }

        private partial class StartGamePageViewModel : BinderBase
        {
            #region Public Members
            private GameInfo CurrentGame;
            /// <summary>
            /// Created and started only after StartSpeed succeeds; it is a background thread, so it
            /// does not keep the process alive after the window closes.
            /// </summary>
            public Thread ListenThread;
            private String clickToCheck;
            /// <summary>
            /// Public field with no change notification; the constructor and a successful start
            /// write it, and it records whether the page considers the game to be speeding.
            /// </summary>
            public Boolean b_Speeding;
            private int _AcceleratorType;
            /// <summary>
            /// Win32 imports: EnumWindows calls the given callback for each top-level window, and
            /// GetClassName and GetWindowText copy at most nMaxCount characters into the
            /// StringBuilder.
            /// </summary>
            [DllImport("user32.dll")]
            static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
            private MainWindow _ParentWindow;
            public MainWindow ParentWindow
            {
                get { return _ParentWindow; }
                set { _ParentWindow = value; }
            }
            public GameInfo Game
            {
                get { return CurrentGame; }
                set
                {
                    CurrentGame = value;
                    Notify("");
                }
            }
            /// <summary>
            /// The setter raises no change notification, so bound controls do not refresh when this
            /// value changes.
            /// </summary>
            public String ClieckToCheck
            {
                get { return clickToCheck; }
                set
                {
                    clickToCheck = value;
                }
            }
            private string _SpeedInformation;
            /// <summary>
            /// Notifies bindings by name, so the start button caption changes as soon as the start
            /// flow updates this value.
            /// </summary>
            public string SpeedInformation
            {
                get { return _SpeedInformation; }
                set
                {
                    _SpeedInformation = value;
                    Notify("SpeedInformation");
                }
            }
            private string _Speed_Type_Information;
            public string Speed_Type_Information
            {
                get { return _Speed_Type_Information; }
                set
                {
                    _Speed_Type_Information = value;
                    Notify("Speed_Type_Information");
                }
            }
            private DelegateCommand _SetPathinfoCommand;
            /// <summary>
            /// 设置游戏路径
            /// To set game path.
            /// </summary>
            public DelegateCommand SetPathinfoCommand
            {
                // Each command is created on first read and cached, so every binding and later
                // read receives the same instance.
                get
                {
                    if (_SetPathinfoCommand == null)
                        _SetPathinfoCommand = new DelegateCommand(SetPathinfoExecute);
                    return _SetPathinfoCommand;
                }
            }
            private DelegateCommand showSpeedupInfo;
            public DelegateCommand ShowSpeedupInfo
            {
                get
                {
                    if (showSpeedupInfo == null)
                        showSpeedupInfo = new DelegateCommand(ShowSpeedupInfoExecute);
                    return showSpeedupInfo;
                }
            }
            private String _SendByte;
            public String SendByte
            {
                get { return _SendByte; }
                set
                {
                    _SendByte = value;
                    Notify("SendByte");
                }
            }
            private String _RecvByte;
            public String RecvByte
            {
                get { return _RecvByte; }
                set
                {
                    _RecvByte = value;
                    Notify("RecvByte");
                }
            }
            private DelegateCommand _StartGameButtonCommand;
            public DelegateCommand StartGameButtonCommand
            {
                get
                {
                    if (_StartGameButtonCommand == null)
                        _StartGameButtonCommand = new DelegateCommand(StartGameButtonExecute);
                    return _StartGameButtonCommand;
                }
            }
            #endregion

            #region 普通加速

            static String YYChannel;

            private bool _IsFirst;
            private bool _IsChinesize;
            private bool _IsFirst_China;
            // 与当前Core_Mode一致，页面构造时同步复选框不会弹出切换模式的确认并退出
            private bool isLSPMode = mDefine.Core_Mode != 1;

            /// <summary>
            /// A successful start leaves the parent window's list, the Game object and a new
            /// listener thread updated. A failure or an exception resets the caption to the start
            /// text. The wait cursor is restored in finally, so it also comes back on every early
            /// return.
            /// </summary>
            private void StartGameButtonExecute_Normal(object param)
            {
                ParentWindow.Cursor = Cursors.Wait;
                try
                {
                    SpeedInformation = "正在加载数据";
                    // The game info is refreshed only when someone is logged in; without a user
                    // this step is skipped.
                    if (ParentWindow.ViewModel.User != null)
                    {
                        AcceleratorUtils.UpdateGameInfo(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, Game.GameId);
                    }
                    // Game-specific preparation runs only when an installation path is known.
                    if (Game.GameId == mDefine.gid_Jianling_k)
                    {
                        if (Game.InstallationPath != null)
                        {
                                NCSoft NCSoft = new NCSoft();
                                NCSoft.NCSoft_kr_off(Game.InstallationPath); 
                        }
                       
                    }
                    // The three LOL variants first read the local version, then rewrite config
                    // files with per-region arguments.
                    if (Game.GameId == mDefine.gid_LOL_u || Game.GameId == mDefine.gid_LOL_k || Game.GameId == mDefine.gid_LOL_j)
                    {
                        if (Game.InstallationPath != null)
                        {
                            Game.GetLocalVersion_lol();
                            if (Game.GameId == mDefine.gid_LOL_j)
                            {
                                UpdateConfigFiles(2, 3);
                            }
                            if (Game.GameId == mDefine.gid_LOL_u)
                            {
                                UpdateConfigFiles(2, 2);
                                
                            }
                            if (Game.GameId == mDefine.gid_LOL_k)
                            {
                                UpdateConfigFiles_kr_New(2, 1);
                            }
                        }
                        
                    }
                    // The installation path is cleared after the preparation, so each later launch
                    // must supply it again before these rewrites can repeat.
                    Game.InstallationPath = null;
                   

                    //绑定游戏前进行加速器授权及联网查询
                    if (AcceleratorType >= 0)
                    {
                        // Without a login the user can open the login dialog, but the method
                        // returns either way; the speed-up starts only on a later click.
                        if (ParentWindow.ViewModel.User == null)
                        {
                            var ret = MessageWindow.ShowDialog(ParentWindow, "该操作需要登入，是否登入?", "登入确认", GlobeVariable.GetStringInfo((int)MessageType.OK));
                            if (ret == MessageWindow.Results.YES)
                            {
                                ParentWindow.ViewModel.User = LoginWindow.ShowDialog(allowAutoLogin: true);
                                
                            }
                            return;
                        }

                        // Speed_Mode >= 1 uses GameId; otherwise GameId_server is used, which is
                        // the same value when both ids match. Example: GameId 10, GameId_server 20
                        // and Speed_Mode 0 give _gid 20.
                        int _gid = 0;
                        if (mDefine.Speed_Mode >= 1)
                        {
                            _gid = Game.GameId;
                        }
                        else
                        {
                            if (Game.GameId_server == Game.GameId)
                            {
                                _gid = Game.GameId;
                            }
                            else
                            {
                                _gid = Game.GameId_server;
                            }
                        }
                         String Info = Game.Name+" 进行加速 与 游戏ID:"+Game.GameId+"与服务器ID:"+Game.GameId_server+" 账户类型:"+mDefine.User_Type+" 账户状态:"+mDefine.User_Info+"加速模式:"+mDefine.Speed_Mode;
                          FileHelpUtils.Log(Info);
                        int i_res = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password,_gid);
                        // Result 110 gets one retry with GameId_server when it differs from
                        // GameId. If the two ids match, the VIP dialog is shown and the method
                        // ends without starting.
                        if (i_res == 110)
                        {
                            FileHelpUtils.Log("得到停止Service返回，会切换ServiceID");
                            if (Game.GameId_server == Game.GameId)
                            {
                                FileHelpUtils.Log("已经是原ServiceID,无法继续Service服务，弹出送VIP框");
                                SpeedInformation = "开始加速";
                                UpdatePathFromVIP110.MyShowDialog(ParentWindow);
                                FileHelpUtils.Log("送VIP框弹出后程序结束");
                                return;
                            }
                            else
                            {
                                FileHelpUtils.Log("切换ServiceID到原ServiceID");
                                _gid = Game.GameId_server;
                                i_res = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, _gid);
                            }
                        }
                        // Only the result 1 counts as success; any other result, including a
                        // second 110 from the retry, goes to the error branch.
                        if (i_res == 1)
                        {
                            
                            SpeedInformation = "停止加速";
                            Game.is_SpeedNow = 1;
                            b_Speeding = true;
                            // Only the first list entry with the same Name gets the speeding
                            // status text, because of the break.
                            for (int i = 0; i < ParentWindow.LocalGameList.Count; i++)
                            {
                                if (ParentWindow.LocalGameList[i].Name == Game.Name)
                                {
                                    ParentWindow.LocalGameList[i].RunningName = "正在加速中";
                                    break;
                                }
                            }

                            // Removing and then inserting at index 0 moves the game to the top of
                            // the parent window's list.
                            ParentWindow.LocalGameList.Remove(Game);
                            ParentWindow.LocalGameList.Insert(0, Game);
                            if (Game.InstallationPath != null)
                            {
                                FileHelpUtils.Log(Game.InstallationPath);
                            }
                            // The listener starts before the success dialog opens, so it is
                            // already running while the modal dialog waits.
                            ListenThread = new Thread(Listen);
                            ListenThread.IsBackground = true;
                            ListenThread.Start();
                            MessageWindow.ShowDialog(ParentWindow, "加速已开启", "成功", GlobeVariable.GetStringInfo((int)MessageType.OK));
                        }
                        else
                        {
                            // Resets the caption so the button offers a start again, then shows
                            // the error details for type 1.
                            SpeedInformation = "开始加速";
                            FileHelpUtils.Log("送VIP框弹出后程序结束");
                            GetAndTypeErrorInfo(1);
                            return;
                        }

                    }
                   

                }
                catch (Exception ex)
                {
                    // Any exception thrown by the preparation, the login or StartSpeed ends here:
                    // the caption is reset, a failure dialog is shown and the full exception text
                    // is logged.
                    SpeedInformation = "开始加速";
                    MessageWindow.ShowDialog(ParentWindow, "启动异常", "失败", GlobeVariable.GetStringInfo((int)MessageType.OK));
                    FileHelpUtils.Log("启动异常" + ex.ToString());
                }
                finally
                {
                    ParentWindow.Cursor = Cursors.Arrow;
                }
            }
            #endregion
            #region 检测是否进行更新且更新文件

            /// <summary>
            /// Extracts the archive named by Game.UpdateFileName into Game.InstallationPath. The
            /// Completed handler is attached before UnZipEx starts, so its completion event is not
            /// missed. Exceptions are caught and ignored, and the return value is false on every
            /// path, so completion is reported only through mUpdater_Completed.
            /// </summary>
            public Boolean UnZipConfigFiles()
            {
                Boolean result = false;
                try
                {
                    Zip zip = new Zip();
                    zip.Completed += new CompletedEventHander(mUpdater_Completed);
                    FileHelpUtils.Log("开始解压配置文件" + this.Game.UpdateFileName);
                    FileHelpUtils.Log("开始解压配置文件" + this.Game.InstallationPath);
                    zip.UnZipEx(this.Game.UpdateFileName, this.Game.InstallationPath, "update.exe");
                }
                catch
                {
                    
                }
                return result;

            }
            /// <summary>
            /// 更新游戏配置文件
            /// Update game profile
            /// </summary>
            /// <param name="i_Type">1:Enable   0:DisEnable   // 1为可以设置Winsock   0为不可以设置Winsock</param>
            public Boolean UpdateConfigFiles_jp(int i_Type)
            {
                // i_Type 1 copies BDO_FileSystem_Japan.ini and marks the copy read-only; any other
                // value copies BDO_FileSystem_Japan1.ini and leaves it writable. Template paths
                // are relative to the current working directory, and a missing template makes
                // CopyTo throw. The method returns false on every path.
                Boolean result = false;
                Boolean Enbale_Winsock = false;
                if (i_Type == 1) { Enbale_Winsock = true; }
                else { Enbale_Winsock = false; }
                // Example: InstallationPath "X:\Game" and LocalVersion "100" give
                // "X:\Game\100\filesystem.ini", and the folder "X:\Game\100\" is created if it is
                // missing.
                string tempDir = this.Game.InstallationPath + @"\" + this.Game.LocalVersion + @"\filesystem.ini";
                string tempDir_New = this.Game.InstallationPath + @"\" + this.Game.LocalVersion + @"\";
                FileHelpUtils.Log(tempDir);
                if (File.Exists(tempDir))
                {
                    if (Enbale_Winsock)
                    {
                        // The read-only flag is cleared first because deleting a read-only file
                        // throws; an earlier i_Type 1 call leaves the file read-only.
                        FileInfo t1 = new FileInfo(tempDir);
                        if (t1.IsReadOnly)
                        {
                            t1.IsReadOnly = false;
                        }
                        // The old file must be deleted first because CopyTo without overwrite
                        // throws when the target exists.
                        t1.Delete();
                        string tempDir2 = "Config//Game_Config//BDO_FileSystem_Japan.ini";
                        FileInfo t2 = new FileInfo(tempDir2);
                        // The template's own read-only flag is cleared too, so the source file in
                        // the Config folder is modified.
                        if (t2.IsReadOnly)
                        {
                            t2.IsReadOnly = false;
                        }
                        t2.CopyTo(tempDir);
                        FileInfo t3 = new FileInfo(tempDir);
                        // The read-only flag is set on the installed copy only in the i_Type 1
                        // branch.
                        t3.IsReadOnly = true;
                    }
                    else
                    {
                        FileInfo t1 = new FileInfo(tempDir);
                        if (t1.IsReadOnly)
                        {
                            t1.IsReadOnly = false;
                        }
                        t1.Delete();
                        string tempDir2 = "Config//Game_Config//BDO_FileSystem_Japan1.ini";
                        FileInfo t2 = new FileInfo(tempDir2);
                        if (t2.IsReadOnly)
                        {
                            t2.IsReadOnly = false;
                        }
                        t2.CopyTo(tempDir);
                    }
                }
                else
                {
                    // When the file does not exist the version folder may be missing as well, and
                    // CopyTo needs it to exist.
                    if (!Directory.Exists(tempDir_New))
                    {
                        Directory.CreateDirectory(tempDir_New);
                    }
                    if (Enbale_Winsock)
                    {
                        string tempDir2 = "Config//Game_Config//BDO_FileSystem_Japan.ini";
                        FileInfo t2 = new FileInfo(tempDir2);
                        if (t2.IsReadOnly)
                        {
                            t2.IsReadOnly = false;
                        }
                        t2.CopyTo(tempDir);
                        FileInfo t3 = new FileInfo(tempDir);
                        t3.IsReadOnly = true;
                    }
                    else
                    {
                        string tempDir2 = "Config//Game_Config//BDO_FileSystem_Japan1.ini";
                        FileInfo t2 = new FileInfo(tempDir2);
                        if (t2.IsReadOnly)
                        {
                            t2.IsReadOnly = false;
                        }
                        t2.CopyTo(tempDir);
                    }
                }
                return result;
            }
            /// <summary>
            /// Follows the same delete, copy and read-only steps as UpdateConfigFiles_jp. The only
            /// difference is the disabled case, which copies BDO_FileSystem_KorUS1.ini. The i_Type
            /// 1 case copies BDO_FileSystem_Japan.ini here as well.
            /// </summary>
            public Boolean UpdateConfigFiles_us(int i_Type)
            {
                Boolean result = false;
                Boolean Enbale_Winsock = false;
                if (i_Type == 1)
                { Enbale_Winsock = true; }
                else { Enbale_Winsock = false; }
                // The target path is built the same way as in the Japanese variant, from
                // InstallationPath, LocalVersion and filesystem.ini.
                string tempDir = this.Game.InstallationPath + @"\" + this.Game.LocalVersion + @"\filesystem.ini";
                string tempDir_New = this.Game.InstallationPath + @"\" + this.Game.LocalVersion + @"\";
                FileHelpUtils.Log(tempDir);
                if (File.Exists(tempDir))
                {
                    if (Enbale_Winsock)
                    {
                        // The read-only flag is cleared before Delete so that a file left
                        // read-only by an earlier i_Type 1 call can be removed.
                        FileInfo t1 = new FileInfo(tempDir);
                        if (t1.IsReadOnly)
                        {
                            t1.IsReadOnly = false;
                        }
                        t1.Delete();
                        string tempDir2 = "Config//Game_Config//BDO_FileSystem_Japan.ini";
                        FileInfo t2 = new FileInfo(tempDir2);
                        if (t2.IsReadOnly)
                        {
                            t2.IsReadOnly = false;
                        }
                        t2.CopyTo(tempDir);
                        FileInfo t3 = new FileInfo(tempDir);
                        t3.IsReadOnly = true;
                    }
                    else
                    {
                        FileInfo t1 = new FileInfo(tempDir);
                        if (t1.IsReadOnly)
                        {
                            t1.IsReadOnly = false;
                        }
                        t1.Delete();
                        // The template for any i_Type other than 1.
                        string tempDir2 = "Config//Game_Config//BDO_FileSystem_KorUS1.ini";
                        FileInfo t2 = new FileInfo(tempDir2);
                        if (t2.IsReadOnly)
                        {
                            t2.IsReadOnly = false;
                        }
                        t2.CopyTo(tempDir);
                    }
                }
                else
                {
                    // The version folder is created when the target file is missing, so the copy
                    // has a destination.
                    if (!Directory.Exists(tempDir_New))
                    {
                        Directory.CreateDirectory(tempDir_New);
                    }
                    if (Enbale_Winsock)
                    {
                        string tempDir2 = "Config//Game_Config//BDO_FileSystem_Japan.ini";
                        FileInfo t2 = new FileInfo(tempDir2);
                        if (t2.IsReadOnly)
                        {
                            t2.IsReadOnly = false;
                        }
                        t2.CopyTo(tempDir);
                        FileInfo t3 = new FileInfo(tempDir);
                        t3.IsReadOnly = true;
                    }
                    else
                    {
                        string tempDir2 = "Config//Game_Config//BDO_FileSystem_KorUS1.ini";
                        FileInfo t2 = new FileInfo(tempDir2);
                        if (t2.IsReadOnly)
                        {
                            t2.IsReadOnly = false;
                        }
                        t2.CopyTo(tempDir);
                    }
                }
                // Always false; a failure shows up only as an exception from the file operations.
                return result;
            }
            #endregion
        }
    }
}
