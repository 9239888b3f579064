/*
 * Part of the start-game page's view model that fetches remote version text into shared static
 * Game fields, guards several settings behind confirmation dialogs, and runs the
 * start-acceleration flow. Version fetches either keep the first line of a downloaded text or poll
 * an XML document until an entry matches a game name. The LSP mode switch stores the core mode in
 * an XOR-masked JSON user file and then ends the process. Starting acceleration sets is_SpeedNow
 * and b_Speeding, which the localization and LSP setters check, and starts a background listener
 * thread that the finalizer aborts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using VelmeVo.Utils;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using VelmeVo.Infos;
using VelmeVo.Common;
using VelmeVo.SubWindows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace VelmeVo.Pages
{
    /// <summary>
    /// StartGamePage.xaml 的交互逻辑
    /// </summary>
    /// 
    public partial class StartGamePage : Page
    {
        private partial class StartGamePageViewModel : BinderBase
        {
            #region 加速服务器真假判断

            /// <summary>
            /// Indexes 1, 2 and 3 each pick one download source. Any other index returns at once
            /// and leaves ServerVersion null. On success ServerVersion holds only the first line of
            /// the response.
            /// </summary>
            private void GetServerVersion_lol(int i_Index)
            {
                // ServerVersion is cleared first so a caller can tell failure from an earlier
                // result. Every path that misses the assignment below leaves it null.
                Game.ServerVersion = null;

                string body = "";

                // Any exception from the download or the parsing reaches the catch, which sets
                // ServerVersion to null again, so no exception leaves this method.
                try
                {
                    // DownloadString blocks the calling thread until the whole response has
                    // arrived.
                    WebClient http = new WebClient();

                    if (i_Index == 1)
                        body = http.DownloadString(StringDecoder.Get(13746));//中国
                    else if (i_Index == 2)
                        body = http.DownloadString(StringDecoder.Get(13946));//美国
                    else if (i_Index == 3)
                        body = http.DownloadString(StringDecoder.Get(14144));//日本
                    else
                        return;

                // An empty response skips parsing, so ServerVersion stays null.
                if (!string.IsNullOrEmpty(body))
                {
                    using (StringReader reader = new StringReader(body))
                    {
                        // ReadLine returns the text before the first line break, so a body of
                        // "1.2\r\nabc" yields "1.2". The local body is reused to hold that line.
                        if ((body = reader.ReadLine()) != null)
                        {
                            Game.ServerVersion = body;

                            FileHelpUtils.Log(StringDecoder.Get(14342) + Game.ServerVersion);
                            return;
                        }
                    }
                }
                }
                catch { Game.ServerVersion = null; }
            }

            /// <summary>
            /// Uses the same first-line pattern with a fixed source. It decodes string id 14144,
            /// the same id as index 3 of GetServerVersion_lol, so the two calls read the same
            /// resource.
            /// </summary>
            private void GetServerVersion_jp()
            {
                Game.ServerVersion = null;

                string body = "";

                try
                {
                    WebClient http = new WebClient();

                    body = http.DownloadString(StringDecoder.Get(14144));

                    if (!string.IsNullOrEmpty(body))
                    {
                        using (StringReader reader = new StringReader(body))
                        {
                            if ((body = reader.ReadLine()) != null)
                            {
                                Game.ServerVersion = body;
                                VelmeVo.Utils.FileHelpUtils.Log(StringDecoder.Get(14342) + Game.ServerVersion);
                                return;
                            }
                        }
                    }
                }
                catch { Game.ServerVersion = null; }
            }

            /// <summary>
            /// Same pattern with string id 13946, matching index 2 of GetServerVersion_lol.
            /// </summary>
            private void GetServerVersion_us()
            {
                Game.ServerVersion = null;

                string body = "";

                try
                {
                    WebClient http = new WebClient();

                    body = http.DownloadString(StringDecoder.Get(13946));

                    if (!string.IsNullOrEmpty(body))
                    {
                        using (StringReader reader = new StringReader(body))
                        {
                            if ((body = reader.ReadLine()) != null)
                            {
                                Game.ServerVersion = body;
                                VelmeVo.Utils.FileHelpUtils.Log(StringDecoder.Get(14342) + Game.ServerVersion);
                                return;
                            }
                        }
                    }
                }
                catch { Game.ServerVersion = null; }
            }

            /// <summary>
            /// Same pattern with string id 13746, matching index 1 of GetServerVersion_lol.
            /// </summary>
            private void GetServerVersion_kr()
            {
                Game.ServerVersion = null;

                string body = "";

                try
                {
                    WebClient http = new WebClient();

                    body = http.DownloadString(StringDecoder.Get(13746));

                    if (!string.IsNullOrEmpty(body))
                    {
                        using (StringReader reader = new StringReader(body))
                        {
                            if ((body = reader.ReadLine()) != null)
                            {
                                Game.ServerVersion = body;
                                VelmeVo.Utils.FileHelpUtils.Log(StringDecoder.Get(14342) + Game.ServerVersion);
                                return;
                            }
                        }
                    }
                }
                catch { Game.ServerVersion = null; }
            }

            /// <summary>
            /// The first line goes into Game.Server_LocalVersion_Projects rather than ServerVersion
            /// and is logged with its own prefix. ServerVersion is still cleared on entry, so
            /// calling this after another fetch discards that fetch's result.
            /// </summary>
            private void GetServerVersion_kr_projects_league_client_releases()
            {
                Game.ServerVersion = null;
                string body = "";
                try
                {
                    WebClient http = new WebClient();
                    body = http.DownloadString(StringDecoder.Get(14364));
                    if (!string.IsNullOrEmpty(body))
                    {
                        using (StringReader reader = new StringReader(body))
                        {
                            if ((body = reader.ReadLine()) != null)
                            {
                                // On an empty body or an exception, Server_LocalVersion_Projects
                                // keeps whatever value it had before.
                                Game.Server_LocalVersion_Projects = body;
                                VelmeVo.Utils.FileHelpUtils.Log(StringDecoder.Get(14550) + Game.Server_LocalVersion_Projects);
                                return;
                            }
                        }
                    }
                }
                catch { Game.ServerVersion = null; }
            }

            /// <summary>
            /// Same pattern. It stores the first line in Game.Server_LocalVersion_Solutions_A and
            /// also clears ServerVersion on entry.
            /// </summary>
            private void GetServerVersion_kr_solutions_league_client_sln_releases()
            {
                Game.ServerVersion = null;
                string body = "";
                try
                {
                    WebClient http = new WebClient();
                    body = http.DownloadString(StringDecoder.Get(14638));
                    if (!string.IsNullOrEmpty(body))
                    {
                        using (StringReader reader = new StringReader(body))
                        {
                            if ((body = reader.ReadLine()) != null)
                            {
                                Game.Server_LocalVersion_Solutions_A = body;
                                VelmeVo.Utils.FileHelpUtils.Log(StringDecoder.Get(14834) + Game.Server_LocalVersion_Solutions_A);
                                return;
                            }
                        }
                    }
                }
                catch { Game.ServerVersion = null; }
            }

            /// <summary>
            /// Same pattern, reading string id 13746 and storing the first line in
            /// Game.Server_LocalVersion_Solutions_B. ServerVersion is cleared here as well.
            /// </summary>
            private void GetServerVersion_kr_solutions_lol_game_client_sln_releases()
            {
                Game.ServerVersion = null;
                string body = "";
                try
                {
                    WebClient http = new WebClient();
                    body = http.DownloadString(StringDecoder.Get(13746));
                    if (!string.IsNullOrEmpty(body))
                    {
                        using (StringReader reader = new StringReader(body))
                        {
                            if ((body = reader.ReadLine()) != null)
                            {
                                Game.Server_LocalVersion_Solutions_B = body;
                                VelmeVo.Utils.FileHelpUtils.Log(StringDecoder.Get(14932) + Game.Server_LocalVersion_Solutions_B);
                                return;
                            }
                        }
                    }
                }
                catch { Game.ServerVersion = null; }
            }

            /// <summary>
            /// Polls until ServerVersion is non-null. Each pass downloads an XML document and walks
            /// the children of one selected node. It takes a version attribute from the first child
            /// whose identifying attribute equals gameName. There is no retry limit. A pass that
            /// finds no match repeats at once with no pause, and only a pass that throws waits one
            /// second.
            /// </summary>
            private void GetServerVersion(object gameName)
            {
                Game.ServerVersion = null;

                // The loop ends only when a match sets ServerVersion, so the caller's thread stays
                // here until the data contains that game.
                while (Game.ServerVersion == null)
                {
                    try
                    {
                        string body = FileHelpUtils.GetHttpFile(StringDecoder.Get(15034));

                        XmlDocument xml = new XmlDocument();
                        // Malformed XML makes LoadXml throw. The catch below then pauses and the
                        // whole download is retried.
                        xml.LoadXml(body);

                        // SelectSingleNode returns null when the path matches nothing. Reading
                        // ChildNodes then throws, which also leads to the pause and a retry.
                        XmlNode node = xml.SelectSingleNode(StringDecoder.Get(15130));

                        foreach (var childNode in node.ChildNodes)
                        {
                            // The cast expects every child to be an element. A text or comment
                            // child throws InvalidCastException, which restarts the pass after the
                            // pause.
                            XmlElement element = (XmlElement)childNode;

                            // gameName must be a string or null. Any other type makes this cast
                            // throw on every pass, so the loop keeps retrying.
                            if (element.GetAttribute(StringDecoder.Get(1932)) == (string)gameName)
                            {
                                Game.ServerVersion = element.GetAttribute(StringDecoder.Get(15154));
                                break;
                            }
                        }
                    }
                    catch
                    {
                        Thread.Sleep(1000);
                    }
                }

                // This line is reached only after a match, so the log always carries the found
                // version.
                VelmeVo.Utils.FileHelpUtils.Log(StringDecoder.Get(14342) + Game.ServerVersion);
            }

            /// <summary>
            /// The setter has three cases. If is_China is 1 and is_China_Show is 2, the value is
            /// ignored and a settings dialog may open. If is_China is 1 otherwise, the value is
            /// stored and applied, unless acceleration is running. In every other case the value is
            /// never stored, and only a message may appear.
            /// </summary>
            public bool IsChinesize
            {
                get
                {
                    return _IsChinesize;
                }
                set
                {
                    // In this case _IsChinesize is never written, and no change notification is
                    // raised.
                    if (Game.is_China == 1 && Game.is_China_Show == 2)
                    {
                        // The dialog opens only if the flag was already true. The flag is then
                        // set, so every later set in this case opens it.
                        if (_IsFirst_China)
                        {
                            UpdateChinaSetting.MyShowDialog(ParentWindow);
                        }
                        _IsFirst_China = true;
                    }
                    else
                    {
                        if (Game.is_China == 1)
                        {
                            // While acceleration runs, is_SpeedNow is 1. The change is refused
                            // with a message, and the old value stays.
                            if (Game.is_SpeedNow == 1)
                            {
                                MessageWindow.ShowDialog(ParentWindow, StringDecoder.Get(15186), StringDecoder.Get(15198), StringDecoder.Get(3574));
                            }
                            else
                            {
                            // The stored value maps to is_China_Setting: true gives 1 and false
                            // gives 2.
                            _IsChinesize = value;

                            if (_IsChinesize)
                            {
                                Game.is_China_Setting = 1;
                            }
                            else
                            {
                                Game.is_China_Setting = 2;

								// Turning localization off also runs a game-specific off routine.
								// Each group of game ids selects at most one routine.
								if (Game.GameId == mDefine.gid_HIZ1_u || Game.GameId == mDefine.gid_HIZ1_j || Game.GameId == mDefine.gid_HIZ1_ao || Game.GameId == mDefine.gid_HIZ1_o)
									Off_H1Z1();
								if(Game.GameId == mDefine.gid_BAOLEI_j || Game.GameId == mDefine.gid_BAOLEI_u || Game.GameId == mDefine.gid_BAOLEI_o || Game.GameId == mDefine.gid_BAOLEI_ao)
                                    Off_BAOLEIZHIYE();
								// This routine needs an installation path, so a null path skips
								// it.
								if (Game.GameId == mDefine.gid_Jianling_k && Game.InstallationPath != null)
                                {
                                    VelmeVo.hanhua.NCSoft.NCSoft ncsoft = new VelmeVo.hanhua.NCSoft.NCSoft();

                                    ncsoft.NCSoft_kr_off(Game.InstallationPath);
                                }
                            }



                            // Raised only on the accepted path, after is_China_Setting and any off
                            // routine are updated.
                            Notify(StringDecoder.Get(15236));
                            }
                        }
                        else
                        {
                            // Shown only when _IsFirst was already true. Both branches below set
                            // it true, so the message is skipped on the first set after _IsFirst
                            // starts false.
                            if (_IsFirst)
                            {
                                MessageWindow.ShowDialog(ParentWindow, StringDecoder.Get(15186), StringDecoder.Get(15262), StringDecoder.Get(3574));
                            }
                        }

                        _IsFirst = true;
                    }
                }
            }

            #endregion

            #region 联众模式

            /// <summary>
            /// The setter refuses any change while acceleration runs. A real change needs
            /// confirmation in a dialog whose text depends on the direction. On OK it saves the
            /// core mode, stops acceleration and ends the process.
            /// </summary>
            public bool IsLSPMode
            {
                get { return isLSPMode; }

                set
                {
                    if (b_Speeding)
                    {
                        string text = StringDecoder.Get(3534) + Game.Name;
                        MessageWindow.ShowDialog(ParentWindow, StringDecoder.Get(15296), text, StringDecoder.Get(3574));
                        return;
                    }

                    // Setting the current value again does nothing and opens no dialog.
                    if (isLSPMode != value)
                    {
                        MessageWindow2.Results result = MessageWindow2.Results.OK;

                        if (isLSPMode == false)
                        {
                            result = MessageWindow2.ShowDialog(ParentWindow, StringDecoder.Get(15316), StringDecoder.Get(15332), StringDecoder.Get(15372), StringDecoder.Get(15378));
                        }
                        else
                        {
                            result = MessageWindow2.ShowDialog(ParentWindow, StringDecoder.Get(15316), StringDecoder.Get(15384), StringDecoder.Get(15372), StringDecoder.Get(15378));
                        }

                        // If the user does not confirm, isLSPMode stays unchanged and no
                        // notification is raised.
                        if (result == MessageWindow2.Results.OK)
                        {
                            isLSPMode = value;

                            Notify(StringDecoder.Get(15424));

                            // true maps to Core_Mode 2 and false to Core_Mode 1.
                            if (isLSPMode == true)
                                mDefine.Core_Mode = 2;
                            else
                                mDefine.Core_Mode = 1;

                            // The mode is written to the user file before exit because
                            // Environment.Exit ends the process. Otherwise the new mode would
                            // exist only in memory.
                            UpdateUserInfo();

                            //关闭客户端
                            AcceleratorUtils.StopSpeed();
                            // Exit terminates the process, so no code after this setter call ever
                            // runs.
                            Environment.Exit(0);
                        }
                    }
                }
            }

            /// <summary>
            /// Changes one key in the user file and leaves it otherwise in place. If the file does
            /// not exist, nothing is written.
            /// </summary>
            private void UpdateUserInfo()
            {
                string path = mDefine.UserInfoFile;

                // The path is a plain string concatenation, so the separator between the two parts
                // must come from one of them.
                if (File.Exists(MainWindow.AppPath + path))
                {
                    byte[] values = File.ReadAllBytes(MainWindow.AppPath + path);

                    // Each byte is XORed with 'U' (0x55) to unmask the file. Applying the same XOR
                    // twice restores a byte: '{' is 0x7B, 0x7B^0x55 is 0x2E, and 0x2E^0x55 is 0x7B
                    // again.
                    for (int i = 0; i < values.Length; ++i) values[i] ^= (byte)'U';

                    JObject jObject = new JObject();

                    try 
                    {
                        // If the unmasked text is not valid JSON, the empty object created above
                        // is kept. The file is then rewritten with only the core-mode key, and its
                        // other keys are lost.
                        jObject = JObject.Parse(Encoding.UTF8.GetString(values));
                    }
                    catch { }

                    // Adds the key or overwrites its existing value.
                    jObject[StringDecoder.Get(4578)] = mDefine.Core_Mode;

                    values = Encoding.UTF8.GetBytes(jObject.ToString());

                    // The text is masked again with the same byte before writing, so the next read
                    // unmasks it the same way.
                    for (int i = 0; i < values.Length; ++i) values[i] ^= (byte)'U';

                    // WriteAllBytes replaces the whole file.
                    File.WriteAllBytes(MainWindow.AppPath + path, values);
                }
            }

            #endregion

            #region 免费版变收费版

            /// <summary>
            /// 切换到收费版
            /// </summary>
            public void UpdateFreeToVip()
            {
                UpdatePathFromFree.MyShowDialog(ParentWindow);
            }

            /// <summary>
            /// 切换到SVIP版
            /// </summary>
            public void UpdateFreeToSVip()
            {
                UpdatePathFromFree2S.MyShowDialog(ParentWindow);
            }

            /// <summary>
            /// Opens the dialog for moving from the VIP version to the SVIP version.
            /// </summary>
            public void UpdatesVipToSVip()
            {
                UpdatePathFromVIP.MyShowDialog(ParentWindow);
            }

            #endregion

            #region 加速类型

            /// <summary>
            /// Values 0, 1 and 2 are compared here. Only the upgrades 0→1, 0→2 and 1→2 open a
            /// dialog. Any other change, including downgrades and setting the same value, only
            /// stores the value and notifies.
            /// </summary>
            public int AcceleratorType
            {
                get { return _AcceleratorType; }
                set
                {
                    // The old value is kept so the transition can be checked after the field is
                    // overwritten.
                    int temp = _AcceleratorType;

                    _AcceleratorType = value;

                    // The field and the notification are updated before any dialog opens. The new
                    // value therefore stays whatever the dialog's outcome.
                    Notify(StringDecoder.Get(15446));

                    if (temp == 0 && value == 1)
                        UpdateFreeToVip();

                    if (temp == 0 && value == 2)
                        UpdateFreeToSVip();

                    // Example: going from 1 to 2 fails the first two checks and opens only the
                    // VIP-to-SVIP dialog.
                    if (temp == 1 && value == 2)
                        UpdatesVipToSVip();
                }
            }

            //速度切换时弹窗
            private void updateSpeedModeNow(object sender, SelectionChangedEventArgs e)
            {
                // Shows the same message on every selection change, whatever the new selection is.
                MessageWindow.ShowDialog(ParentWindow, StringDecoder.Get(15480), StringDecoder.Get(15492), StringDecoder.Get(3574));
            }

            #endregion

            /// <summary>
            /// Runs on the finalizer thread when the view model is collected. Any exception from
            /// Abort is swallowed, including the one thrown when ListenThread was never started and
            /// is null.
            /// </summary>
            ~StartGamePageViewModel()
            {
                try
                {
                    ListenThread.Abort();
                }
                catch { }
            }

            /// <summary>
            /// Returns 0 when the flow stops early: Off_START returned 0, no user is logged in, or
            /// starting failed. Otherwise it returns 1, including when AcceleratorType is negative
            /// and when an exception was caught.
            /// </summary>
            private int StartGameButtonExecute_IsChinesize_START(object param)
            {
                // The wait cursor is restored in the finally block on every path, including the
                // early returns.
                ParentWindow.Cursor = Cursors.Wait;
                try
                {
                    #region 真假加速
                    try
                    {
                        SpeedInformation = StringDecoder.Get(11040);

                        // Game info is sent only for a logged-in user. A null user is handled just
                        // below.
                        if (ParentWindow.ViewModel.User != null)
                            VelmeVo.Utils.AcceleratorUtils.UpdateGameInfo(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, Game.GameId);

                        int Off = Off_START();
                        if (Off == 0)
                        {
                            return 0;
                        }

                        // Only when AcceleratorType is at least 0 does the logged-in check and
                        // start attempt run. A negative value skips straight to returning 1.
                        if (this.AcceleratorType >= 0)
                        {
                            if (ParentWindow.ViewModel.User == null)
                            {
                                MessageWindow.Results result = MessageWindow.ShowDialog(ParentWindow, StringDecoder.Get(8522), StringDecoder.Get(8534), StringDecoder.Get(3574));

                                // Even after a successful login the method returns 0, so
                                // acceleration does not start until start is requested again.
                                if (result == MessageWindow.Results.YES)
                                {
                                    ParentWindow.ViewModel.User = LoginWindow.ShowDialog(true);
                                }
                                return 0;
                            }

                            ///////////////////////速度////////////////////////////////////////////////////////////
                            #region Gameid

                            int m_GameId = 0;

                            // With Speed_Mode of 1 or more, the id sent is GameId. Otherwise it is
                            // GameId_server, because the inner branch picks GameId only when the
                            // two are equal. Example: GameId 5, GameId_server 7 and Speed_Mode 0
                            // give 7.
                            if (mDefine.Speed_Mode >= 1)
                            {
                                m_GameId = Game.GameId;
                            }
                            else
                            {
                                if (Game.GameId_server == Game.GameId)
                                {
                                    m_GameId = Game.GameId;
                                }
                                else
                                {
                                    m_GameId = Game.GameId_server;
                                }
                            }
                            string compalinfo01 = Game.Name + StringDecoder.Get(8570) + Game.GameId + StringDecoder.Get(8590) + Game.GameId_server + StringDecoder.Get(8622) + mDefine.User_Type + StringDecoder.Get(8646) + mDefine.User_Info + StringDecoder.Get(8670) + mDefine.Speed_Mode;

                            FileHelpUtils.Log(compalinfo01);

                            int Result = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, m_GameId);

                            // Result 110 triggers a fallback. If the two ids are equal, there is
                            // no other id to try, so a dialog opens and the method returns 0.
                            // Otherwise StartSpeed runs once more with GameId_server.
                            if (Result == 110)
                            {
                                FileHelpUtils.Log(StringDecoder.Get(8696));

                                if (Game.GameId_server == Game.GameId)
                                {
                                    FileHelpUtils.Log(StringDecoder.Get(8760));
                                    this.SpeedInformation = StringDecoder.Get(8190);

                                    UpdatePathFromVIP110.MyShowDialog(ParentWindow);
                                    FileHelpUtils.Log(StringDecoder.Get(8778));
                                    return 0;
                                }
                                else
                                {
                                    FileHelpUtils.Log(StringDecoder.Get(8790));
                                    m_GameId = Game.GameId_server;
                                    Result = AcceleratorUtils.StartSpeed(ParentWindow.ViewModel.User.UserName, ParentWindow.ViewModel.User.Password, m_GameId);
                                }
                            }

                            // Result 1 is the only success code here. Any other code, including a
                            // second 110 from the retry, takes the failure branch.
                            if (Result == 1)
                            {
                                this.SpeedInformation = StringDecoder.Get(8178);

                                // These two flags make the localization and LSP setters refuse
                                // changes while acceleration runs.
                                Game.is_SpeedNow = 1;
                                b_Speeding = true;

                                // Only the first list entry whose Name matches the game is marked
                                // as running.
                                for (int i = 0; i < ParentWindow.LocalGameList.Count; ++i)
                                {
                                    if (ParentWindow.LocalGameList[i].Name == Game.Name)
                                    {
                                        ParentWindow.LocalGameList[i].RunningName = StringDecoder.Get(8804);
                                        break;
                                    }
                                }

                                // Removing the game and inserting it at index 0 moves it to the
                                // head of the list.
                                ParentWindow.LocalGameList.Remove(Game);
                                ParentWindow.LocalGameList.Insert(0, Game);

                                if (Game.InstallationPath != null)
                                {
                                    VelmeVo.Utils.FileHelpUtils.Log(Game.InstallationPath);
                                }


                                // A background thread does not keep the process alive when the
                                // application exits. The thread is kept in ListenThread so the
                                // finalizer can abort it.
                                this.ListenThread = new Thread(this.Listen);
                                this.ListenThread.IsBackground = true;
                                this.ListenThread.Start();
                            }
                            else
                            {
                                this.SpeedInformation = StringDecoder.Get(8190);

                                FileHelpUtils.Log(StringDecoder.Get(8778));
                                // Error info is fetched with argument 1 after the failure is
                                // logged, before returning 0.
                                GetAndTypeErrorInfo(1);

                                return 0;
                            }

                            #endregion
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the flow shows an error dialog and logs the full
                        // exception. Execution then continues to the return of 1 below.
                        MessageWindow.ShowDialog(ParentWindow, StringDecoder.Get(8190), StringDecoder.Get(8872), StringDecoder.Get(3574));

                        FileHelpUtils.Log(StringDecoder.Get(11674) + ex.ToString());
                    }
                    #endregion
                }
                finally
                {
                    ParentWindow.Cursor = Cursors.Arrow;
                }
                return 1;
            }

        }
    }
}
