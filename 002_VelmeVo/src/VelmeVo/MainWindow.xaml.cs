/*
 * Runs the main window of a WPF game-accelerator client. It loads the user's saved game list from
 * a byte-XOR-encoded settings file and builds a game catalog from a plain or gzip-compressed JSON
 * file. Catalog entries replace the matching saved entries, and saved entries that are absent from
 * the catalog are dropped. A nested view model serves the XAML bindings and commands, and it works
 * on the window's own LocalGameList. The constructor must run SetInitData before creating the view
 * model, and Loaded must run before anything navigates, because only Loaded sets
 * MainWindowNavigationService. A background thread and the Window_Closing path share static
 * mDefine flags to stop acceleration, log out and end the process.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using VelmeVo.Common;
using VelmeVo.Infos;
using VelmeVo.Pages;
using VelmeVo.SubWindows;
using VelmeVo.Utils;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using VelmeVo.SDK;

using System.Windows.Shell;
using System.Windows.Interop;

namespace VelmeVo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public const string BackupFileName = "_bak";
        
		/// <summary>
		/// The application base directory. The settings-file paths are built from it with a leading
		/// backslash, while the catalog file is read from AppDomain.CurrentDomain.BaseDirectory and
		/// the gameData path from the current working directory.
		/// </summary>
		public static string AppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        
        /// <summary>
        /// The full catalog built by SetInitData. The search handlers filter from it, and the
        /// pruning step uses it as the list of names that may stay in LocalGameList. Entries are
        /// added in file order and are never removed here.
        /// </summary>
        List<GameInfo> GameLibraryList;
        /// <summary>
        /// Serves as the window's DataContext. It holds no game list of its own. Every command
        /// reads and changes View.LocalGameList and navigates through
        /// View.MainWindowNavigationService, so it depends on the window being constructed and
        /// loaded.
        /// </summary>
        public class MainWindowViewModel : BinderBase
        {
            /// <summary>
            /// 视图
            /// </summary>
            MainWindow View;
            /// <summary>
            /// Keeps the owning window so that the commands below can reach its collections, its
            /// navigation service and SaveGameConfig.
            /// </summary>
            public MainWindowViewModel(MainWindow view)
            {
                this.View = view;
            }
            /// <summary>
            /// 用户类型
            /// </summary>
            public string _UserType = "免费";
            /// <summary>
            /// 版本号
            /// </summary>
            private string _AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            /// <summary>
            /// 用户类型
            /// </summary>
			public string UserType
			{
				get { return _UserType; }
				set { _UserType = value; Notify("UserType"); }
			}
            /// <summary>
            /// 版本
            /// </summary>
			public string Version
			{
				get { return _AppVersion; }
				set { _AppVersion = value; Notify("Version"); }
			}


            /// <summary>
            /// 游戏列表
            /// </summary>
			public ObservableCollection<GameInfo> GamesList
			{
                // This property has no backing field. Getting and setting go straight to the
                // window's LocalGameList, so the binding, SetInitData, the commands and
                // SaveGameConfig all see the same collection. Only the setter raises a change
                // notification.
                get { return View.LocalGameList; }
                set { View.LocalGameList = value; Notify("GamesList"); }
			}
            
            /// <summary>
            /// The button-state properties hold plain strings such as "Selected", "Unselected" and
            /// "Selected_A", which the command handlers assign. At startup the game-library, forum
            /// and secondary information buttons read "Selected" and the information button reads
            /// "Unselected".
            /// </summary>
            private string _InformationButtonState = "Unselected";
			public string InformationButtonState
			{
				get { return _InformationButtonState; }
				set { _InformationButtonState = value; Notify("InformationButtonState"); }
			}
            private string _GameLibraryButtonState = "Selected";
			public string GameLibraryButtonState
			{
				get { return _GameLibraryButtonState; }
				set { _GameLibraryButtonState = value; Notify("GameLibraryButtonState"); }
			}
            private string _PlayerForumButtonState = "Selected";
			public string PlayerForumButtonState
			{
				get { return _PlayerForumButtonState; }
				set { _PlayerForumButtonState = value; Notify("PlayerForumButtonState"); }
			}
            private string _InformationButtonState_A = "Selected";
			public string InformationButtonState_A
			{
				get { return _InformationButtonState_A; }
				set { _InformationButtonState_A = value; Notify("InformationButtonState_A"); }
			}
            /// <summary>
            /// Created on first access and cached, so every binding receives the same
            /// DelegateCommand instance, which forwards its parameter to NavigationButtonExecute.
            /// </summary>
            private DelegateCommand _NavigationButtonCommand;
			public DelegateCommand NavigationButtonCommand
			{
				get
				{
					if (this._NavigationButtonCommand == null)
					{
                        this._NavigationButtonCommand = new DelegateCommand((param) => NavigationButtonExecute(param));
					}
					return this._NavigationButtonCommand;
				}
			}
            /// <summary>
            /// The parameter's ToString() picks the action, so a null parameter throws before the
            /// switch. Cases that change pages set the button states and create a page. Cases that
            /// open an external address leave page null, so no navigation follows. An unknown name
            /// does nothing.
            /// </summary>
            private void NavigationButtonExecute(Object param)
            {
                string ParameterName = param.ToString();
                Page page = null;
                switch (ParameterName)
                {
                    case "GameLibraryButton":
                        // While any saved game has is_SpeedNow == 1, this case only shows a dialog
                        // naming that game and returns without navigating. The dialog's result is
                        // not read, so either button leaves the current page in place. The same
                        // guard is repeated in the next two page cases.
                        foreach (GameInfo info in View.LocalGameList)
                        {
                            if (info.is_SpeedNow == 1)
                            {
                                string ProbMessage = "是否要退出加速游戏:" + info.Name;
                                MessageWindow.ShowDialog(View, "操作确认", ProbMessage, "退出确认");
                                return;
                            }
                        }

                        InformationButtonState = "Unselected";
                        GameLibraryButtonState = "Selected";
                        InformationButtonState_A = "Selected_A";
                        // Only a new page instance is created here. The actual navigation happens
                        // once after the switch, which keeps every page-changing case on a single
                        // Navigate call.
                        page = new InformationPage();
                        break;
                    case "AddGamesButton":
                        
                        foreach (GameInfo info in View.LocalGameList)
                        {
                            if (info.is_SpeedNow == 1)
                            {
                                string ProbMessage = "是否要退出加速游戏:" + info.Name;
                                MessageWindow.ShowDialog(View, "操作确认", ProbMessage, "退出确认");
                                return;
                            }
                        }
                        
                        InformationButtonState = "Unselected";
                        GameLibraryButtonState = "Selected";
                        InformationButtonState_A = "Selected_A";
                        // The second argument 0 opens AddGamesPage in the mode used for menu
                        // navigation. The search handlers pass 1 after refilling
                        // ViewGameLibraryList.
                        page = new AddGamesPage(View,0);
                        break;
                    case "WebSiteButton":
                        // Opens an external address through the shell and leaves page null, so the
                        // frame keeps its current content.
                        Process.Start("http://www.gamebox.example/");
                        break;
                    case "InformationButton":
                        foreach (GameInfo info in View.LocalGameList)
                        {
                            if (info.is_SpeedNow == 1)
                            {
                                string ProbMessage = "是否要退出加速游戏:" + info.Name;
                                MessageWindow.ShowDialog(View, "操作确认", ProbMessage, "退出确认");
                                return;
                            }
                        }
                        InformationButtonState = "Selected";
                        GameLibraryButtonState = "Unselected";
                        InformationButtonState_A = "Selected_A";
                        page = new WebSiteInfoPage();
                        break;
                    case "InformationButton_A":
                        // Opens whatever address mDefine.Server_Current holds when the button is
                        // pressed.
                        Process.Start(mDefine.Server_Current);
                        break;
                    case "QQGameLibraryButton":
                        Process.Start("http://qun.qq.com/jion/@100000000");
                        break;
                    case "HtBbs":
                        Process.Start("http://forum.gamebox.example/");
                        break;
                    default:
                        break;
                }
                // Page is still null for the external-address cases and for unknown parameters, so
                // the frame is left alone.
                if(page!=null)
                    View.MainWindowNavigationService.Navigate(page);
            }
            /// <summary>
            /// Cached in the same way as the navigation command. The parameter is a game's Name.
            /// </summary>
            private DelegateCommand _GameButtonCommand;
			public DelegateCommand GameButtonCommand
			{
				get
				{
					if (this._GameButtonCommand == null)
					{
                        this._GameButtonCommand = new DelegateCommand((param) => GameButtonExecute(param));
					}
					return this._GameButtonCommand;
				}
			}

            /// <summary>
            /// Cached in the same way. The parameter is expected to be the Name string of the game
            /// to remove.
            /// </summary>
            private DelegateCommand _DeleteGameCommand;
            public DelegateCommand DeleteGameCommand
            {
                get
                {
                    if (this._DeleteGameCommand == null)
                    {
                        this._DeleteGameCommand = new DelegateCommand((param) => DeleteGameExecute(param));
                    }
                    return this._DeleteGameCommand;
                }
            }
            /// <summary>
            /// Finds the first game in LocalGameList whose Name equals the parameter, using ordinal
            /// string equality. A non-string parameter becomes null and matches only a game with a
            /// null Name. On a match it navigates away to AddGamesPage before removing the item, so
            /// the page showing that game is replaced first. SaveGameConfig runs in every case, so
            /// an unmatched name still rewrites the settings file with the unchanged list.
            /// </summary>
            private void DeleteGameExecute(Object param)
            {
                string GameName = param as string;

                int GameIndex = -1;
                for (int i = 0; i < View.LocalGameList.Count; i++)
                {
                    if (View.LocalGameList[i].Name == GameName)
                    {
                        GameIndex = i;
                        break;
                    }
                }
                if (GameIndex != -1)
                {
                    View.MainWindowNavigationService.Navigate(new AddGamesPage(View,0));

                    InformationButtonState = "Unselected";
                    GameLibraryButtonState = "Selected";
                    PlayerForumButtonState = "Unselected";
                    InformationButtonState_A = "Unselected";

                    View.LocalGameList.RemoveAt(GameIndex);
                }

                View.SaveGameConfig();
            }
            /// <summary>
            /// Resolves the clicked Name to a GameInfo. Before navigating it refuses if any game is
            /// already accelerating: the same game produces a "currently accelerating" notice, and
            /// a different game produces an "already accelerated" notice naming the running one.
            /// For example, if A is running and B is clicked, the dialog names A and the method
            /// returns. Only when nothing is running and the name was found does it open
            /// StartGamePage for that game.
            /// </summary>
            private void GameButtonExecute(Object param)
            {
                if (param == null)
                {
                    return;
                }
                string GameName = param.ToString();
                GameInfo CurGameInfo = null;

                foreach (GameInfo tGameInfo in View.LocalGameList)
                {
                    if (tGameInfo.Name == GameName)
                    {
                        CurGameInfo = tGameInfo;
                        break;
                    }
                }

                // Only the first running game found decides the message, because both branches
                // return.
                foreach (GameInfo info in View.LocalGameList)
                {//加速点选后方法
                    if (info.is_SpeedNow == 1)
                    {
                        if (info.Name == GameName)
                        {
                            string ProbMessage = "正在加速游戏:" + info.Name;
                            MessageWindow.ShowDialog(View, "提示", ProbMessage, "确定");
                            return;
                        }
                        else
                        {
                            string ProbMessage = "已经加速:" + info.Name;
                            MessageWindow.ShowDialog(View, "提示", ProbMessage, "确定");
                            return;
                        }
                    }
                }

                if (null != CurGameInfo)
                {
                    View.MainWindowNavigationService.Navigate(new StartGamePage(View, CurGameInfo));

                    InformationButtonState = "Unselected";
                    GameLibraryButtonState = "Selected";
                    PlayerForumButtonState = "Unselected";
                    InformationButtonState_A = "Unselected";
                }
            }
			/// <summary>
			/// The login result goes here. The setter derives CurrentUserState from it: a non-null
			/// user gives "Login" and null gives "Unlogin". CurrentUserState is notified before
			/// User.
			/// </summary>
			private UserInfo _User;
			public UserInfo User
			{
				get
				{
					return _User;
				}

				set
				{
					_User = value;
                    if (_User != null)
                    {
                        CurrentUserState = "Login";
                    }
                    else
                    {
                        CurrentUserState = "Unlogin";
                    }
					Notify("User");
				}
			}
            private string _CurrentUserState = "Unlogin";
			public string CurrentUserState
			{
				get
				{
					return _CurrentUserState;
				}

				set
				{
					_CurrentUserState = value;
					Notify("CurrentUserState");
				}
			}
            private string _LogoutText = "退出";
            public string LogoutText
            {
                get
                {
                    return _LogoutText;
                }

                set
                {
                    _LogoutText = value;
                    Notify("LogoutText");
                }
            }
            
        }
        
        /// <summary>
        /// Holds the catalog entries whose MainType is 1, plus one fixed entry appended at the end
        /// of SetInitData.
        /// </summary>
        public ObservableCollection<GameInfo> MainGameLibraryList;
        /// <summary>
        /// The list the search handlers rebuild. SetInitData fills it with every catalog entry, so
        /// before any search it mirrors GameLibraryList.
        /// </summary>
        public ObservableCollection<GameInfo> ViewGameLibraryList;
        /// <summary>
        /// The user's own game list. It is restored from LocalUserSetting.json, its entries are
        /// swapped for fresh catalog objects, and it is written back by SaveGameConfig.
        /// </summary>
        public ObservableCollection<GameInfo> LocalGameList;
        public MainWindowViewModel ViewModel { get; set; }
        /// <summary>
        /// Stays null until MainWindow_Loaded assigns the frame's navigation service. Every
        /// Navigate call in this class goes through it.
        /// </summary>
        public System.Windows.Navigation.NavigationService MainWindowNavigationService;
        /// <summary>
        /// A Windows Forms tray icon. AddTaskBar creates it once and RemoveTaskBar disposes it and
        /// sets it back to null.
        /// </summary>
        System.Windows.Forms.NotifyIcon TaskBarIcon;
        /// <summary>
        /// The prefix added to relative image paths from the catalog. For example, an icon of
        /// "/i/a.png" becomes this value plus "/i/a.png". SetInitData replaces the constructor
        /// default with mDefine.Server_Current before parsing any entries.
        /// </summary>
        string WebBaseUrl_Update;
        /// <summary>
        /// When true, Window_Closing takes the branch that calls ClosingDoing(0) without a prompt.
        /// The field starts false.
        /// </summary>
        bool IsLoginWindowClose;

        /// <summary>
        /// Runs four stages in order. First it restores LocalGameList from the settings file. Next
        /// it builds the catalog from zChinsizeConfig.jsonz or zChinsizeConfig.json into
        /// GameLibraryList, ViewGameLibraryList and MainGameLibraryList, merging each entry into
        /// LocalGameList. Then it appends a fixed entry and prunes saved games that the catalog no
        /// longer lists. Last it sets up the embedded browser. Catalog failures are swallowed, any
        /// other failure in the middle stages shows a dialog, and browser-setup errors are ignored.
        /// </summary>
        public void SetInitData()
        {
            FileHelpUtils.Log("开始SetInitData");
            try
            {
                FileHelpUtils.Log(AppPath + "\\LocalUserSetting.json");
                FileHelpUtils.Log("判断LocalUserSetting.json");
                if (File.Exists(AppPath + "\\LocalUserSetting.json"))
                {
                    FileHelpUtils.Log("判断SJY_GameList.json");
                    byte[] TempData = File.ReadAllBytes(AppPath+@"\LocalUserSetting.json");                    
                    for (int i = 0; i < TempData.Length; i++)
                    {
                        // Undoes the encoding used by SaveGameConfig: each byte is XORed with
                        // 0x55, and applying this twice gives back the original. For example, the
                        // byte 0x7B becomes 0x2E on save and 0x7B again here.
                        TempData[i] ^= (byte)0x55;
                    }
                    JObject JsonData = JObject.Parse(System.Text.Encoding.UTF8.GetString(TempData));
                    FileHelpUtils.Log("判断LocalUserSetting.json数据");
                    if (JsonData["GameInfoList"] != null)
                    {
                        // SaveGameConfig stores the list as a JSON string value, so ToString()
                        // yields the inner JSON text, which is then deserialized. If the key is
                        // absent, LocalGameList stays the empty collection created by the
                        // constructor.
                        LocalGameList = JsonConvert.DeserializeObject<ObservableCollection<GameInfo>>(JsonData["GameInfoList"].ToString());
                        foreach (GameInfo info in LocalGameList)
                        {
                            // The accelerating state does not survive a restart. Any game saved
                            // while running is reset to not running, and its button text is reset
                            // to the start-game label.
                            if (info.is_SpeedNow == 1)
                            {
                                info.is_SpeedNow = 0;
                                info.RunningName = "开始游戏";
                            }
                        }
                        FileHelpUtils.Log("读取游戏列表完成");
                    }
                }
            }
            catch
            {
                // Any read, decode or parse failure deletes the settings file, so the next save
                // starts a fresh file. LocalGameList keeps whatever it held when the exception
                // occurred.
                FileHelpUtils.Log("自动生成SJY_GameList.json");
                if (File.Exists(AppPath + "\\LocalUserSetting.json"))
                {
                    FileHelpUtils.Log("删除SJY_GameList.json");
                    File.Delete(AppPath + "\\LocalUserSetting.json");
                }
            }

            FileHelpUtils.Log("判断csk_Core文件");
            FileHelpUtils.Log("判断Core文件");

            // The outer try turns failures in the catalog and initialization stages into a dialog.
            // The inner try below swallows every catalog error, so a missing or corrupt catalog
            // only leaves the catalog lists empty.
            try
            {
            try
            {
                FileHelpUtils.Log(System.IO.Directory.GetCurrentDirectory());
                string filePath = System.IO.Directory.GetCurrentDirectory() + @"\Data\gameData.txt";
                FileHelpUtils.Log(filePath);
                FileHelpUtils.Log(filePath);
                WebBaseUrl_Update = "http://www.gamebox.example";
                FileHelpUtils.Log(WebBaseUrl_Update);
                // The second assignment wins. Every image path in the catalog is prefixed with the
                // current server address, not with the constant just logged.
                WebBaseUrl_Update = mDefine.Server_Current;
                FileHelpUtils.Log(WebBaseUrl_Update);
                JObject gameFrameVersionSource = null;

                // The compressed file takes precedence. When it exists, the plain file is deleted
                // first, and a failed delete is ignored. The plain file is only read when no
                // compressed file exists.
                if (File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + @"zChinsizeConfig.jsonz") == true)
                {
                    try
                    {
                        File.Delete(System.AppDomain.CurrentDomain.BaseDirectory + @"zChinsizeConfig.json");
                    }
                    catch
                    {
                    }
                    Byte[] filedataFrami = File.ReadAllBytes(System.AppDomain.CurrentDomain.BaseDirectory + @"zChinsizeConfig.jsonz");
                    using (MemoryStream filems = new MemoryStream(filedataFrami))
                    {
                        using (MemoryStream msTemp = new MemoryStream())
                        {
                            // The whole gzip stream is decompressed into memory and then decoded
                            // as UTF-8 text before parsing.
                            using (GZipStream zip = new GZipStream(filems, CompressionMode.Decompress))
                            {
                                zip.CopyTo(msTemp);
                                zip.Close();
                                filedataFrami = msTemp.ToArray();
                            }
                        }
                    }
                    gameFrameVersionSource = JObject.Parse(System.Text.Encoding.UTF8.GetString(filedataFrami));
                }
                else
                {
                    // If neither file exists, this read throws and the inner catch skips the whole
                    // catalog.
                    gameFrameVersionSource = JObject.Parse(File.ReadAllText(System.AppDomain.CurrentDomain.BaseDirectory + @"zChinsizeConfig.json", Encoding.UTF8));
                }
                // The data is used only when ReturnType is present and converts to 0. A
                // non-numeric ReturnType throws, and the inner catch then skips the whole catalog.
                if ((gameFrameVersionSource["ReturnType"] != null) && ((int)gameFrameVersionSource["ReturnType"] == 0))
                {
                    if (gameFrameVersionSource["ResultData"] != null)
                    {
                        JArray AArray = (JArray)gameFrameVersionSource["ResultData"];
                        for (int iNum = 0; iNum < AArray.Count; iNum++)
                        {
                            // The per-entry try means that one malformed entry, such as a
                            // non-numeric Game_ID or a missing "img" key (which is not part of the
                            // required-key check), is skipped without stopping the remaining
                            // entries.
                            try
                            {
                            // An entry needs all five keys to be considered. If any one is
                            // missing, the entry is silently skipped.
                            if ((AArray[iNum]["Game_YYID"] == null) || (AArray[iNum]["Game_ID"] == null) || (AArray[iNum]["Name"] == null) || (AArray[iNum]["product_id"] == null) || (AArray[iNum]["tag"] == null))
                            {
                                continue;
                            }

                            GameInfo tGameInfo = new GameInfo();

                            tGameInfo.GameId = (int)AArray[iNum]["Game_ID"];
                            // The stored Game_YYID comes from cy_app_id, with 9999999 used when
                            // that key is missing or does not convert to an int. The JSON key
                            // named Game_YYID is used only when building the display name below.
                            tGameInfo.Game_YYID = 9999999;
                            if (AArray[iNum]["cy_app_id"] != null)
                            {
                                try
                                {
                                    int yy_id = (int)AArray[iNum]["cy_app_id"];
                                    tGameInfo.Game_YYID = yy_id;
                                }
                                catch
                                {
                                    tGameInfo.Game_YYID = 9999999;
                                }
                            }
                            // GameId_server defaults to GameId. When a GameId_dianyou array
                            // exists, the first element that carries a Game_ID wins. For example,
                            // [{}, {"Game_ID": 12}] gives 12.
                            if (AArray[iNum]["GameId_dianyou"] == null)
                            {
                                tGameInfo.GameId_server = tGameInfo.GameId;
                            }
                            else
                            {
                                tGameInfo.GameId_server = tGameInfo.GameId;
                                JArray Region = (JArray)AArray[iNum]["GameId_dianyou"];
                                for (int ii = 0; ii < Region.Count; ii++)
                                {
                                    if (Region[ii]["Game_ID"] != null)
                                    {
                                        tGameInfo.GameId_server = (int)Region[ii]["Game_ID"];
                                        break;
                                    }
                                }
                            }

                            tGameInfo.product_id = (int)AArray[iNum]["product_id"];

                            // The display Name doubles as the lookup key for LocalGameList
                            // matching, the delete and game-button commands, and search. For
                            // example, Name "Foo" with Game_YYID 123 gives "Foo(123".
                            tGameInfo.Name = AArray[iNum]["Name"].ToString() + "(" + AArray[iNum]["Game_YYID"].ToString();

                            tGameInfo.img = AArray[iNum]["img"].ToString();
                            tGameInfo.tag = AArray[iNum]["tag"].ToString();

                            // Icon rule, reused for the other image keys below: a missing value or
                            // one shorter than 2 characters becomes a placeholder name ("no_icon"
                            // here), and anything else is prefixed with WebBaseUrl_Update.
                            if (AArray[iNum]["icon"] == null)
                            {
                                tGameInfo.icon = "no_icon";
                            }
                            else
                            {
                                string tempIconUrl = AArray[iNum]["icon"].ToString();
                                if (tempIconUrl.Length < 2)
                                {
                                    tGameInfo.icon = "no_icon";
                                }
                                else
                                {
                                    tGameInfo.icon = WebBaseUrl_Update + AArray[iNum]["icon"].ToString();                                    
                                }
                            }

                            // NewsURL falls back to the current server address both when
                            // OnClickUrl is missing and when it is an empty string.
                            if (AArray[iNum]["OnClickUrl"] != null)
                            {
                                tGameInfo.NewsURL = AArray[iNum]["OnClickUrl"].ToString();
                            }
                            else
                            {
                                tGameInfo.NewsURL = mDefine.Server_Current;
                            }
                            if (tGameInfo.NewsURL.Length < 1)
                            {
                                tGameInfo.NewsURL = mDefine.Server_Current;
                            }


                            // Defaults for optional keys: is_hot 2, a fixed "no install path" text
                            // for PathInfo, is_China_Free 2 and heziTag 3. Catalog entries get
                            // NewType 1, while the fixed entry added later gets NewType 0.
                            if (AArray[iNum]["is_hot"] != null)
                            {
                                tGameInfo.is_hot = (int)AArray[iNum]["is_hot"];
                            }
                            else
                            {
                                tGameInfo.is_hot = 2;
                            }

                            if (AArray[iNum]["PathInfo"] != null)
                            {
                                tGameInfo.PathInfo = AArray[iNum]["PathInfo"].ToString();
                            }
                            else
                            {
                                tGameInfo.PathInfo = "安装路径：无";
                            }

                            if (AArray[iNum]["is_China_Free"] == null)
                            {
                                tGameInfo.is_China_Free = 2;
                            }
                            else
                            {
                                tGameInfo.is_China_Free = (int)AArray[iNum]["is_China_Free"];
                            }

                            if (AArray[iNum]["heziTag"] == null)
                            {
                                tGameInfo.heziTag = 3;
                            }
                            else
                            {
                                tGameInfo.heziTag = (int)AArray[iNum]["heziTag"];
                            }
                            tGameInfo.NewType = 1;



                            // is_China_Show starts at 2 and becomes 1 only when is_China is 1. It
                            // returns to 2 when is_China_Free is not 2, except when User_Type is 2
                            // or 3 and User_Info is 0, where it stays 1. For example, with
                            // User_Type 1 and is_China_Free 2 it stays 1, and with is_China_Free 1
                            // it becomes 2. The mDefine values are read once, during construction.
                            tGameInfo.is_China_Show = 2;
                            if (AArray[iNum]["is_China"] == null)
                            {
                                tGameInfo.is_China = 2;
                            }
                            else
                            {
                                tGameInfo.is_China = (int)AArray[iNum]["is_China"];
                                if (tGameInfo.is_China == 1)
                                {
                                    FileHelpUtils.Log("进入免费判断流程");
                                    tGameInfo.is_China_Show = 1;
                                    if (mDefine.User_Type == 2 || mDefine.User_Type == 3)
                                    {
                                        if (mDefine.User_Info == 0)
                                        {
                                            FileHelpUtils.Log("免费热点用户。。。。。。");
                                        }
                                        else
                                        {
                                            if (tGameInfo.is_China_Free == 2)
                                            {
                                                FileHelpUtils.Log("进入免费加速流程2222222");
                                            }
                                            else
                                            {
                                                FileHelpUtils.Log("VIP禁止免费判断流程");
                                                tGameInfo.is_China_Show = 2;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (tGameInfo.is_China_Free == 2)
                                        {
                                            FileHelpUtils.Log("进入免费加速流程3");
                                        }
                                        else
                                        {
                                            tGameInfo.is_China_Show = 2;
                                            FileHelpUtils.Log("VIP禁止免费判断流程");
                                        }
                                    }
                                }
                            }
                            // An entry with is_China 1 gets a more specific code based on its
                            // GameId. The gid_LOL_* ids give 5. Otherwise the four checks run in
                            // order (3, 4, 6, 8), and a later match overwrites an earlier one. An
                            // id that matches no group keeps 1.
                            if (tGameInfo.is_China == 1)
                            {
                                FileHelpUtils.Log("进入" + tGameInfo.Name);
                                if (tGameInfo.GameId == mDefine.gid_LOL_u || tGameInfo.GameId == mDefine.gid_LOL_k || tGameInfo.GameId == mDefine.gid_LOL_j)
                                {
                                    tGameInfo.is_China = 5;
                                }
                                else
                                {
                                    if (tGameInfo.GameId == mDefine.gid_HIZ1_u || tGameInfo.GameId == mDefine.gid_HIZ1_j || tGameInfo.GameId == mDefine.gid_HIZ1_ao || tGameInfo.GameId == mDefine.gid_HIZ1_o)
                                    {
                                        tGameInfo.is_China = 3;
                                    }

                                    if (tGameInfo.GameId == mDefine.gid_Jianling_k)
                                    {
                                        tGameInfo.is_China = 4;
                                    }

                                    if (tGameInfo.GameId == mDefine.gid_START_u || tGameInfo.GameId == mDefine.gid_START_r || tGameInfo.GameId == mDefine.gid_START_o)
                                    {
                                        tGameInfo.is_China = 6;
                                    }
                                    if (tGameInfo.GameId == mDefine.gid_BAOLEI_j || tGameInfo.GameId == mDefine.gid_BAOLEI_u || tGameInfo.GameId == mDefine.gid_BAOLEI_o || tGameInfo.GameId == mDefine.gid_BAOLEI_ao)
                                    {
                                        tGameInfo.is_China = 8;
                                    }
                                }
                            }
                            // is_China_Setting keeps the specific code, such as 5 or 8, while the
                            // branches below fold is_China back to 1. For codes 0, 2 or an
                            // unmatched 1, both fields end up equal.
                            tGameInfo.is_China_Setting = tGameInfo.is_China;
                            // Code 5 gets a fixed executable, data directory, version file and
                            // flag values, plus three source-to-destination file pairs under the
                            // update path. All three pairs have IsBackupInitFile set to false.
                            if (tGameInfo.is_China == 5)
                            {
                                tGameInfo.is_China = 1;
                                tGameInfo.FileName = "GameFrameSteam.exe";
                                tGameInfo.FileDirectory = @"\data\base\";

                                tGameInfo.LocalVersionFilePath = @"\data\base\base.patch.version.dat";
                                tGameInfo.FlagFilePath = @"\data\base\GameFrameSteam.exe";
                                tGameInfo.Flag = "fa1f025f217ede10a88b41c3d4434f63";

                                tGameInfo.UpdateUrl = @"data/GameFrame/";
                                tGameInfo.ChinsizeFileInfoList = new List<ChinsizeFileInfo>();
                                for (int iLoop = 0; iLoop < 3; iLoop++)
                                {
                                    ChinsizeFileInfo resultInfo = new ChinsizeFileInfo();
                                    if (iLoop == 0)
                                    {
                                        resultInfo.SourceFilePath = @"data/GameFrame/Global/GameFrameSteam.exe";
                                        resultInfo.DestinationFilePath = @"\data\base\GameFrameSteam.exe";
                                    }
                                    if (iLoop == 1)
                                    {
                                        resultInfo.SourceFilePath = @"data/GameFrame/Global/base.patch.version.dat";
                                        resultInfo.DestinationFilePath = @"\data\base\base.patch.version.dat";
                                    }
                                    if (iLoop == 2)
                                    {
                                        resultInfo.SourceFilePath = @"Bin/Data/gameData.txt";
                                        resultInfo.DestinationFilePath = @"\Data\gameData.txt";
                                    }
                                    resultInfo.IsBackupInitFile = false;
                                    tGameInfo.ChinsizeFileInfoList.Add(resultInfo);
                                }
                            }
                            else if (tGameInfo.is_China == 3)
                            {
                                tGameInfo.is_China = 1;
                                if (AArray[iNum]["FileName"] != null)
                                {
                                    tGameInfo.FileName = AArray[iNum]["FileName"].ToString();
                                }
                                else
                                {
                                    tGameInfo.FileName = "GameFrame.exe";
                                }
                                FileHelpUtils.Log("游戏存储名称" + tGameInfo.FileName);
                            }
                            else if (tGameInfo.is_China == 4)
                            {
                                tGameInfo.FileName = "SWJX.exe";
                                tGameInfo.is_China = 1;
                                FileHelpUtils.Log("进入" + tGameInfo.Name);
                            }
                            else if (tGameInfo.is_China == 6)
                            {
                                tGameInfo.FileName = "GameFrame_BL_CN.exe";
                                tGameInfo.is_China = 1;
                                FileHelpUtils.Log("进入" + tGameInfo.Name);
                            }
                            else if (tGameInfo.is_China == 8)
                            {
                                tGameInfo.FileName = "GameFrame_BL_CN.exe";
                                tGameInfo.is_China = 1;
                                FileHelpUtils.Log("进入" + tGameInfo.Name);
                            }
                            else
                            {
                                // Any other code (0, 2 or an unmatched 1) gets the default
                                // executable name and keeps its is_China value unchanged.
                                tGameInfo.FileName = "GameFrame_BL_CN.exe";
                            }
                            // MainType defaults to 2. Only MainType 1 entries resolve all four
                            // display images and join MainGameLibraryList. Other entries get fixed
                            // normal and big placeholders, and only their list background and logo
                            // are resolved.
                            if (AArray[iNum]["MainType"] == null)
                            {
                                tGameInfo.MainType = 2;
                            }
                            else
                            {
                                tGameInfo.MainType = (int)AArray[iNum]["MainType"];
                            }
                            tGameInfo.is_SpeedNow = 0;
                            if (tGameInfo.MainType == 1)
                            {
                                if (AArray[iNum]["LocalNormalImageURL"] != null)
                                {
                                    var tempIconUrl = AArray[iNum]["LocalNormalImageURL"].ToString();
                                    if (tempIconUrl.Length < 2)
                                    {
                                        tGameInfo.LocalNormalImageURL = "no_icon";
                                    }
                                    else
                                    {
                                        tGameInfo.LocalNormalImageURL = WebBaseUrl_Update + AArray[iNum]["LocalNormalImageURL"].ToString();
                                    }

                                }
                                else
                                {
                                    tGameInfo.LocalNormalImageURL = "no_icon";
                                }


                                if (AArray[iNum]["LocalBigImageURL"] != null)
                                {
                                    var tempIconUrl = AArray[iNum]["LocalBigImageURL"].ToString();
                                    if (tempIconUrl.Length < 2)
                                    {
                                        tGameInfo.LocalBigImageURL = "back_icon";
                                    }
                                    else
                                    {
                                        tGameInfo.LocalBigImageURL = WebBaseUrl_Update + AArray[iNum]["LocalBigImageURL"].ToString();
                                    }
                                }
                                else
                                {
                                    tGameInfo.LocalBigImageURL = "back_icon";
                                }

                                if (AArray[iNum]["LocalListBackgroundURL"] != null)
                                {
                                    var tempIconUrl = AArray[iNum]["LocalListBackgroundURL"].ToString();
                                    if (tempIconUrl.Length < 2)
                                    {
                                        tGameInfo.LocalListBackgroundURL = "list_icon";
                                    }
                                    else
                                    {
                                        tGameInfo.LocalListBackgroundURL = WebBaseUrl_Update + AArray[iNum]["LocalListBackgroundURL"].ToString();
                                    }
                                }
                                else
                                {
                                    tGameInfo.LocalListBackgroundURL = "list_icon";
                                }

                                if (AArray[iNum]["LocalLibraryLogoURL"] != null)
                                {
                                    var tempIconUrl = AArray[iNum]["LocalLibraryLogoURL"].ToString();
                                    if (tempIconUrl.Length < 2)
                                    {
                                        // The library logo falls back to the already resolved
                                        // icon, which may itself be "no_icon".
                                        tGameInfo.LocalLibraryLogoURL = tGameInfo.icon;
                                    }
                                    else
                                    {
                                        tGameInfo.LocalLibraryLogoURL = WebBaseUrl_Update + AArray[iNum]["LocalLibraryLogoURL"].ToString();
                                    }
                                }
                                else
                                {
                                    tGameInfo.LocalLibraryLogoURL = tGameInfo.icon;
                                }
                                tGameInfo.LocalListLogoURL = tGameInfo.icon;
                                MainGameLibraryList.Add(tGameInfo);
                            }
                            else
                            {
                                tGameInfo.LocalNormalImageURL = "no_icon";
                                tGameInfo.LocalBigImageURL = "back_icon";
                                if (AArray[iNum]["LocalListBackgroundURL"] != null)
                                {
                                    var tempIconUrl = AArray[iNum]["LocalListBackgroundURL"].ToString();
                                    if (tempIconUrl.Length < 2)
                                    {
                                        tGameInfo.LocalListBackgroundURL = "list_icon";
                                    }
                                    else
                                    {
                                        tGameInfo.LocalListBackgroundURL = WebBaseUrl_Update + AArray[iNum]["LocalListBackgroundURL"].ToString();
                                    }
                                }
                                else
                                {
                                    tGameInfo.LocalListBackgroundURL = "list_icon";
                                }
                                if (AArray[iNum]["LocalLibraryLogoURL"] != null)
                                {
                                    var tempIconUrl = AArray[iNum]["LocalLibraryLogoURL"].ToString();
                                    if (tempIconUrl.Length < 2)
                                    {
                                        tGameInfo.LocalLibraryLogoURL = tGameInfo.icon;
                                    }
                                    else
                                    {
                                        tGameInfo.LocalLibraryLogoURL = WebBaseUrl_Update + AArray[iNum]["LocalLibraryLogoURL"].ToString();
                                    }
                                }
                                else
                                {
                                    tGameInfo.LocalLibraryLogoURL = tGameInfo.icon;
                                }

                                tGameInfo.LocalListLogoURL = tGameInfo.icon;
                            }
                            // Every accepted entry, whatever its MainType, goes into both the full
                            // catalog and the visible search list.
                            GameLibraryList.Add(tGameInfo);
                            ViewGameLibraryList.Add(tGameInfo);

                            // A saved game with the same Name is replaced by the fresh catalog
                            // object, so it picks up current catalog fields while keeping the
                            // user's InstallationPath. Only the first saved match is replaced.
                            for (int i = 0; i < LocalGameList.Count; i++)
                            {
                                if (LocalGameList[i].Name == tGameInfo.Name)
                                {
                                    tGameInfo.InstallationPath = LocalGameList[i].InstallationPath;
                                    LocalGameList[i] = tGameInfo;
                                    break;
                                }
                            }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            #region 对象初始化

            {
                // A built-in entry that uses packaged image paths. It is added only to
                // MainGameLibraryList, not to GameLibraryList, so search and pruning never see it.
                // NewsURL is set after the Add, which still takes effect because the list holds
                // the same object.
                GameInfo tGameInfo = new GameInfo();

                tGameInfo.MainType = 1;
                tGameInfo.NewType = 0;
                tGameInfo.is_China = 0;
                tGameInfo.is_SpeedNow = 0;
                tGameInfo.LocalNormalImageURL = @"/Images/Gameicons/cuteimoli_html/myimages/2011_zhizhuo_three.png";
                tGameInfo.LocalBigImageURL = "/Images/Gameicons/cuteimoli_html/myimages/zhizhuo_three_backimg.jpg";
                tGameInfo.Name = "Naadanvip";
                MainGameLibraryList.Add(tGameInfo);
                tGameInfo.NewsURL = @"";
            }

            {
                // Pruning runs only when the catalog has entries, so a failed catalog load keeps
                // every saved game. Each outer pass removes at most one saved game whose Name is
                // not in GameLibraryList and then starts over. The outer loop runs
                // GameLibraryList.Count times, which caps the number of removals. For example,
                // with 3 catalog entries and 2 unknown saved games, both are gone after two
                // passes.
                if (GameLibraryList.Count >= 1)
                {
                    string WhichNo = "";
                    bool isFind = false;

                    for (int i = 0; i < GameLibraryList.Count; i++)
                    {
                        for (int j = 0; j < LocalGameList.Count; j++)
                        {
                            isFind = false;
                            WhichNo = LocalGameList[j].Name;
                            for (int k = 0; k < GameLibraryList.Count; k++)
                            {
                                if (GameLibraryList[k].Name == WhichNo)
                                {
                                    isFind = true;
                                    break;
                                }
                            }
                            if (!isFind)
                            {
                                LocalGameList.Remove(LocalGameList[j]);
                                break;
                            }
                        }
                    }
                }
            }


            

            FileHelpUtils.Log("SetInitData完成");

            #endregion
            }
            catch (Exception exp)
            {
                //上级目录读取文件异常，无法加载配置文件
                MessageWindow.ShowDialog(this, "客户端初始化异常!", "提示信息", "退出程序");
                // After the dialog closes, the exception is logged and construction continues,
                // leaving the lists as far as they were filled.
                FileHelpUtils.Log(exp.ToString());
            }
            try
            {
                // Sets the embedded browser's emulation mode from the detected version and clears
                // the cache. Any failure here is ignored, so the window still opens.
                WebBrowserUtils.SetWebBrowserFeatures(WebBrowserUtils.GetBrowserVersion());
                WebBrowserUtils.ClearIECache();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The collections must exist before SetInitData, which adds to them. The view model is
        /// created after SetInitData, so the bindings see the loaded lists. The error-polling
        /// thread is a background thread, so it does not keep the process alive on its own.
        /// </summary>
        public MainWindow()
        {
            GameLibraryList = new List<GameInfo>();
            MainGameLibraryList = new ObservableCollection<GameInfo>();
            ViewGameLibraryList = new ObservableCollection<GameInfo>();
            LocalGameList = new ObservableCollection<GameInfo>();
            WebBaseUrl_Update = "http://www.gamebox.example";
            
            InitializeComponent();
            SetInitData();//加载json文件--for 修改增加显示游戏
            DataContext = this.ViewModel = new MainWindowViewModel(this);
            Loaded += MainWindow_Loaded;
            // 定时检测SDK_Error的线程，关闭时由ClosingDoing结束
            LogOutThread = new Thread(CheckErrorNow);
            LogOutThread.IsBackground = true;
            LogOutThread.Start();
        }
        /// <summary>
        /// Checks mDefine.SDK_Error every 5 seconds and, when it is set, ends the whole process
        /// with exit code 0 from this thread. The catch lets the loop finish quietly when
        /// ClosingDoing aborts the thread.
        /// </summary>
        private void CheckErrorNow()
        {
            try
            {
                while (true)
                {
                    FileHelpUtils.Log("定时检测线程---ErrorCode！");
                    if (mDefine.SDK_Error == true)
                    {
                        FileHelpUtils.Log("!关闭程序结束进程线程!");
                        System.Environment.Exit(0);
                    }
                    Thread.Sleep(5000);
                }

            }
            catch
            {

            }
        }
        /// <summary>
        /// Runs once the window is loaded. It adds the tray icon, hooks navigation cleanup, then
        /// stores the frame's navigation service before the first Navigate call, since every later
        /// navigation depends on that field.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AddTaskBar();

            frame.NavigationService.Navigating += NavigationService_Navigating;
            MainWindowNavigationService = this.frame.NavigationService;
            MainWindowNavigationService.Navigate(new InformationPage());
        }
        #region 私有方法

        /// <summary>
        /// 如果页面不为空就清除相应的数据，最后调用把前面ViewSources里面的DataSource清掉
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NavigationService_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Before each navigation, a WebBrowser named "webBrowserShow" on the outgoing page is
            // disposed. RemoveBackEntry then drops one journal entry, so back history does not
            // grow with each page change.
            Page CurPageNow = MainWindowNavigationService.Content as Page;
            if (null != CurPageNow)
            {
                WebBrowser tWebBrowser = (WebBrowser)CurPageNow.FindName("webBrowserShow");
                if (null != tWebBrowser)
                {
                    tWebBrowser.Dispose();
                }
            }
            MainWindowNavigationService.RemoveBackEntry();
        }
        #endregion

        #region 最小化 关闭事件
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Only hides the window. The process and tray icon stay alive, and the tray's open action
        /// or double-click shows the window again.
        /// </summary>
        public void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
        }
        #endregion

        #region 任务栏图标管理
        /// <summary>
        /// The null check means repeated Loaded events create only one tray icon. The icon image
        /// comes from the application's embedded resources.
        /// </summary>
        private void AddTaskBar()
        {
            if (TaskBarIcon != null)
            {
                return;
            }

            TaskBarIcon = new System.Windows.Forms.NotifyIcon();
            TaskBarIcon.Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new System.Uri("pack://application:,,,/VelmeVo;component/images/GameStartButton.ico")).Stream);
            TaskBarIcon.Text = "极速游戏加速器";
                
            System.Windows.Forms.ContextMenu CurContextMenu = new System.Windows.Forms.ContextMenu();
			System.Windows.Forms.MenuItem CurMenuItemExit = new System.Windows.Forms.MenuItem();
            CurMenuItemExit.Text = "退出";
            CurMenuItemExit.Click += Exit_Click;
            System.Windows.Forms.MenuItem CurMenuItemOpen = new System.Windows.Forms.MenuItem();
            CurMenuItemOpen.Text = "打开";
            CurMenuItemOpen.Click += Open_Click;
            CurContextMenu.MenuItems.Add(CurMenuItemOpen);
            CurContextMenu.MenuItems.Add(CurMenuItemExit);
            TaskBarIcon.ContextMenu = CurContextMenu;
            TaskBarIcon.DoubleClick += Open_Click;
            TaskBarIcon.Visible = true;
        }
        /// <summary>
        /// Shows the window and, if it was minimized, restores it to normal size.
        /// </summary>
        private void Open_Click(Object sender, EventArgs e)
        {
            Show();
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }
        }
        /// <summary>
        /// Calls Close, which raises Window_Closing and its confirmation and logout steps.
        /// </summary>
        private void Exit_Click(Object sender, EventArgs e)
        {
            Close();
        }
        /// <summary>
        /// The icon is hidden before disposal so it leaves the notification area. Setting the field
        /// to null lets AddTaskBar create a new one later.
        /// </summary>
        private void RemoveTaskBar()
        {
            if (TaskBarIcon != null)
            {
                TaskBarIcon.Visible = false;
                TaskBarIcon.Dispose();
                TaskBarIcon = null;
            }
        }
        #endregion

        #region 本地配置文件管理
        //游戏列表
        public void SaveGameConfig()
        {
            // Writes the exact format SetInitData reads. LocalGameList is serialized to JSON text
            // and stored as a string value under GameInfoList, the whole object is encoded as
            // UTF-8, each byte is XORed with 0x55, and the result overwrites the file in AppPath.
            // Write errors propagate to the caller.
            Newtonsoft.Json.Linq.JObject jsonTP = new Newtonsoft.Json.Linq.JObject();
            jsonTP["GameInfoList"] = JsonConvert.SerializeObject(LocalGameList);
            byte[] file = Encoding.UTF8.GetBytes(jsonTP.ToString());
            for (int i = 0; i < file.Length; i++)
            {
                file[i] ^= (byte)0x55;
            }
            File.WriteAllBytes(AppPath+@"\LocalUserSetting.json",file);
        }
        #endregion

        #region 导航条游戏列表
        /// <summary>
        /// Each text change refuses to search while a game is accelerating. Otherwise it rebuilds
        /// ViewGameLibraryList from the full catalog and opens AddGamesPage in mode 1 to show it.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            foreach (GameInfo info in LocalGameList)
            {
                if (info.is_SpeedNow == 1)
                {
                    string ProbMessage = "正在加速游戏:" + info.Name;
                    MessageWindow.ShowDialog(this, "操作确认", ProbMessage, "退出确认");
                    return;
                }
            }

            TextBox CurTextBox = sender as TextBox;
            if (null == CurTextBox || null == CurTextBox.Text)
                return;
            string ChangedText = CurTextBox.Text;
            ViewGameLibraryList.Clear();
            
            ChangedText = ChangedText.ToUpper();
            string StrNotUpper = "";
            string StrNotNotUpper = "";
            foreach (GameInfo CurGameInfo in GameLibraryList)        //，将GameLibraryList中的数据逐个读出
            {
                StrNotUpper = CurGameInfo.Name;
                StrNotUpper = StrNotUpper.ToUpper();
                StrNotNotUpper = CurGameInfo.tag;
                StrNotNotUpper = StrNotNotUpper.ToUpper();
                    // Matching is case-insensitive and works in both directions, on Name and then
                    // on tag. Typing "AB" matches a name such as "XABY(12", and typing "FOO(1234"
                    // matches "FOO(12" because the name occurs inside the text. Empty text matches
                    // every entry, since IndexOf("") is 0.
                    if (StrNotUpper.IndexOf(ChangedText) != -1 || (ChangedText).IndexOf(StrNotUpper) != -1)
                    {
                        ViewGameLibraryList.Add(CurGameInfo);
                    }
                    else if (StrNotNotUpper.IndexOf(ChangedText) != -1 || (ChangedText).IndexOf(StrNotNotUpper) != -1)
                    {
                        ViewGameLibraryList.Add(CurGameInfo);
                    }
            }
            MainWindowNavigationService.Navigate(new AddGamesPage(this,1));
            ViewModel.InformationButtonState = "Unselected";
            ViewModel.GameLibraryButtonState = "Selected";
        }

        /// <summary>
        /// 搜索框回车时按名称或标签筛选游戏库
        /// </summary>
        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Acts only on the Return key. It applies the same accelerating guard, two-way Name
            // and tag matching, and mode-1 AddGamesPage navigation as SearchBox_TextChanged.
            if (e.Key != Key.Return)
                return;

            foreach (GameInfo speedingInfo in LocalGameList)
            {
                if (speedingInfo.is_SpeedNow == 1)
                {
                    string SpeedingMessage = "正在加速游戏:" + speedingInfo.Name;
                    MessageWindow.ShowDialog(this, "操作确认", SpeedingMessage, "退出确认");
                    return;
                }
            }

            TextBox InputBox = sender as TextBox;
            if (null == InputBox || null == InputBox.Text)
                return;
            string KeyWord = InputBox.Text;
            ViewGameLibraryList.Clear();
            KeyWord = KeyWord.ToUpper();
            foreach (GameInfo LibraryInfo in GameLibraryList)
            {
                string NameUpper = LibraryInfo.Name.ToUpper();
                string TagUpper = LibraryInfo.tag.ToUpper();
                bool NameMatched = NameUpper.IndexOf(KeyWord) != -1 || KeyWord.IndexOf(NameUpper) != -1;
                bool TagMatched = TagUpper.IndexOf(KeyWord) != -1 || KeyWord.IndexOf(TagUpper) != -1;
                if (NameMatched || TagMatched)
                {
                    ViewGameLibraryList.Add(LibraryInfo);
                }
            }
            MainWindowNavigationService.Navigate(new AddGamesPage(this, 1));
            ViewModel.InformationButtonState = "Unselected";
            ViewModel.GameLibraryButtonState = "Selected";
        }

        #endregion

        #region 关闭窗口

        /// <summary>
        /// Returns 1 when StopSpeeding reports that quitting should not go ahead. For a result of 0
        /// (nothing running) or 2 (the user confirmed stopping), it logs out through the SDK_L3
        /// path or the B5 path depending on mDefine.SDK_L3, removes the tray icon, aborts the
        /// polling thread and returns 0.
        /// </summary>
        private int ClosingDoing(int i_Type)//0-登陆关闭 1-退出登录或正常关闭
        {
            int iResultSpeed = StopSpeeding(i_Type); if (iResultSpeed == 1) return 1;
            if (mDefine.SDK_L3)
            {
                SDK_Bribetro Test = new SDK_Bribetro();
                Test.L3_LognOut();
            }
            else
            {
                AcceleratorUtils.B5_LognOut();

            }
            RemoveTaskBar();
            try
            {
                LogOutThread.Abort();
            }
            catch
            {

            }

            return 0;
        }
        

        /// <summary>
        /// 通过右上角X号关闭窗口
        /// </summary>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The login-close flag runs ClosingDoing(0) without a prompt. Otherwise an in-progress
            // logout runs ClosingDoing(1) without asking, and any other close asks for
            // confirmation first. Closing is cancelled when the user declines or when ClosingDoing
            // returns 1.
            if (IsLoginWindowClose == true)
            {
                if (ClosingDoing(0) == 1)
                    return;
                IsLoginWindowClose = false;
            }
            else
            {
                if (isLogouting == true)
                {//正在退出
                    if (ClosingDoing(1) == 1)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                else
                {

                    // Any result other than OK, including the "no" button, cancels the close, so
                    // the window stays open and nothing is stopped.
                    MessageWindow2.Results result = MessageWindow2.ShowDialog(this, "操作确认", "确认退出加速器？", "退出确认", "否");
                    if (result == MessageWindow2.Results.OK)
                    {
                        if (ClosingDoing(1) == 1)
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
                return;
            }
        }//结束 Window_Closing
        #endregion




        #region 会员登陆
        /// <summary>
        /// 登陆
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            Login(true);
        }
        /// <summary>
        /// 登陆
        /// </summary>
        private void Login(bool allowAutoLogin)
        {
            // Shows the login dialog modally. Whatever it returns, including null, becomes
            // ViewModel.User, and the User setter then updates CurrentUserState.
            ViewModel.User = LoginWindow.ShowDialog(allowAutoLogin);
        }
        #endregion

        #region 注册
        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.gamebox.example/auth/");
        }
        #endregion

        #region 退出
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {

            // The isLogouting flag keeps a second click from starting another logout once one is
            // under way.
            if (!isLogouting)
            {
                LogOut();
                //调用退出方法
            }
        }
        #region 强制退加速
        /// <summary>
        /// 强制退加速
        /// </summary>
        /// <param name="i_Type">0-关闭按钮 1-退出按钮</param>
        /// <returns>0-正确退出 1-不退出</returns>
		public int StopSpeeding(int i_Type)
        {
            mDefine.SDK_stopping = 1;
            foreach (GameInfo info in LocalGameList)
            {
                if (info.is_SpeedNow == 1)
                {
                    if (i_Type == 1)
                    {
                        string ProbMessage = "是否要退出加速游戏:" + info.Name + "退出将会被强制退出游戏！";
                        MessageWindow2.Results result = MessageWindow2.ShowDialog(this, "操作确认", ProbMessage, "退出确认", "否");
                        if (result == MessageWindow2.Results.OK)
                        {
                            if (mDefine.SDK_L3)
                            {
                                SDK_Bribetro Test = new SDK_Bribetro();
                                Test.L3_StopSpeed();
                            }
                            else
                            {
                                AcceleratorUtils.B5_StopSpeed();

                            }
                            return 2;
                        }
                        else
                        {
                            string StrHint = "取消退出:" + info.Name;
                            MessageWindow.ShowDialog(this, "取消操作", StrHint, "退出确认");
                            return 1;
                        }
                    }
                    else
                    {
                        string ProbMessage = "已经加速:" + info.Name;
                        MessageWindow.ShowDialog(this, "提示", ProbMessage, "确定");
                        return 1;
                    }

                }
            }
            return 0;
        }
        #endregion
        /// <summary>
        /// After confirmation, it deletes Log_ClientUserInfo.txt from the working directory. It
        /// then sets isLogouting so that Window_Closing skips its own prompt and calls
        /// ClosingDoing(1). Finally it starts a new VelmeVo.exe from the current directory and ends
        /// this process with exit code -1.
        /// </summary>
        private void LogOut()
		{
			MessageWindow2.Results result = MessageWindow2.ShowDialog(this, "操作确认", "确认退出登录？", "退出确认","否");
			if (result == MessageWindow2.Results.OK)
			{
				if (File.Exists("Log_ClientUserInfo.txt"))
				{
					File.Delete("Log_ClientUserInfo.txt");
				}
                isLogouting = true;
				{
                    Close();
                    ProcessStartInfo Info = new ProcessStartInfo();
                    Info.FileName = Path.Combine(System.Environment.CurrentDirectory, @"VelmeVo.exe");
                    Info.Arguments = "";//参数
                    Info.WindowStyle = ProcessWindowStyle.Normal;//窗体模式
                    Process.Start(Info);
                    Environment.Exit(-1);
				}
			}
		}

        /// <summary>
        /// The SDK_Error polling thread started in the constructor. ClosingDoing aborts it.
        /// </summary>
        Thread LogOutThread;
        /// <summary>
        /// Set to true by LogOut before it calls Close. Window_Closing reads it to skip the
        /// confirmation prompt, and LogoutButton_Click reads it to ignore repeated clicks.
        /// </summary>
        bool isLogouting = false;
        #endregion
    }
}
