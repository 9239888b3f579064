/*
 * Runs a modal login dialog whose view model drives the fields, button caption and error texts,
 * and returns a UserInfo when login succeeds. On load, the window takes credentials from one of
 * two places. If ServerConfig.ini exists, it asks the configured UDP endpoint for credentials and
 * a mode. Otherwise it reads the XOR-masked Config.ini, which can start a login at once. Login
 * runs on a background thread: it saves Config.ini, calls AcceleratorUtils.LognIn and sets the
 * static ReturnState. The static ShowDialog reads ReturnState after the window closes. The
 * RndEncrypt/RndDecrypt pair wraps the UDP payloads in a randomized Base64 form.
 */
using VelmeVo.Utils;
using VelmeVo.Infos;
using VelmeVo.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace VelmeVo.SubWindows
{
    public partial class LoginWindow : Window
    {

        /// <summary>
        /// Bindable state for the window, set as its DataContext. Each setter stores the value and
        /// raises Notify with the property's name, so bindings refresh on every assignment, even
        /// when the value is unchanged.
        /// </summary>
        class LoginWindowViewModel : BinderBase
        {
            private string _UserName;

            private string _ErrorInfo;
            /// <summary>
            /// Recomputes UserNameAndPasswordOK only once Password has been set, because the check
            /// reads both lengths. For example, UserName "a" with Password "" gives false. Any edit
            /// also hides the empty-field error shown by Login.
            /// </summary>
            public string UserName
            {
                get { return _UserName; }
                set
                {
                    this._UserName = value;
                    if (this._Password != null)
                    {
                        this.UserNameAndPasswordOK = this._UserName.Length > 0 && this._Password.Length > 0;
                    }
                    this.ErrorMessageVisiblity = Visibility.Hidden;
                    this.Notify("UserName");
                }
            }

            public string ErrorInfo
            {
                get { return _ErrorInfo; }
                set
                {
                    this._ErrorInfo = value;
                    this.Notify("ErrorInfo");
                }
            }

            private string _Password;
            /// <summary>
            /// Mirrors the UserName setter and also keeps PasswordIsEmpty in step. A null value
            /// would throw at value.Length. The code-behind always passes PasswordBox.Password or a
            /// config string.
            /// </summary>
            public string Password
            {
                get { return _Password; }
                set
                {
                    this._Password = value;
                    if (this._UserName != null)
                    {
                        this.UserNameAndPasswordOK = this._UserName.Length > 0 && this._Password.Length > 0;
                    }
                    this.ErrorMessageVisiblity = Visibility.Hidden;
                    this.PasswordIsEmpty = value.Length == 0;
                    this.Notify("Password");
                }
            }

            private bool _PasswordIsEmpty = true;
            /// <summary>
            /// Starts true so the password field counts as empty before any input arrives.
            /// </summary>
            public bool PasswordIsEmpty
            {
                get { return _PasswordIsEmpty; }
                set
                {
                    this._PasswordIsEmpty = value;
                    this.Notify("PasswordIsEmpty");
                }
            }

            private bool _UserNameAndPasswordOK;
            public bool UserNameAndPasswordOK
            {
                get { return _UserNameAndPasswordOK; }
                set
                {
                    this._UserNameAndPasswordOK = value;
                    this.Notify("UserNameAndPasswordOK");
                }
            }

            /// <summary>
            /// Caption for the login button. Login replaces it while working and on success, and
            /// its finally block restores this initial text.
            /// </summary>
            private string _LoginInformation = "登录";
            public string LoginInformation
            {
                get { return _LoginInformation; }
                set
                {
                    this._LoginInformation = value;
                    this.Notify("LoginInformation");
                }
            }

            private string _ErrorInformation = "请输入用户名和密码";
            public string ErrorInformation
            {
                get { return this._ErrorInformation; }
                set
                {
                    this._ErrorInformation = value;
                    this.Notify("ErrorInformation");
                }
            }

            /// <summary>
            /// Set Visible by Login when either field is empty. It is hidden again by the next edit
            /// of either field.
            /// </summary>
            private Visibility _ErrorMessageVisiblity = Visibility.Hidden;
            public Visibility ErrorMessageVisiblity
            {
                get { return _ErrorMessageVisiblity; }
                set
                {
                    this._ErrorMessageVisiblity = value;
                    this.Notify("ErrorMessageVisiblity");
                }
            }

            /// <summary>
            /// Set Visible by Login for any LognIn result other than 1. Unlike
            /// ErrorMessageVisiblity, nothing in the view model hides it again.
            /// </summary>
            private Visibility _LoginErrorMessageVisiblity = Visibility.Hidden;
            public Visibility LoginErrorMessageVisiblity
            {
                get { return _LoginErrorMessageVisiblity; }
                set
                {
                    this._LoginErrorMessageVisiblity = value;
                    this.Notify("LoginErrorMessageVisiblity");
                }
            }

            /// <summary>
            /// Only affects SaveConfig: when true, the password is stored in Config.ini. It does
            /// not start a login by itself.
            /// </summary>
            private bool _AutoLogin;
            public bool AutoLogin
            {
                get { return _AutoLogin; }
                set
                {
                    this._AutoLogin = value;
                    this.Notify("AutoLogin");
                }
            }

            /// <summary>
            /// When loaded as true from Config.ini, InitData starts Login without a click.
            /// SaveConfig also stores the password when this is set.
            /// </summary>
            private bool _AutoLogin_A = false;
            public bool AutoLogin_A
            {
                get { return _AutoLogin_A; }
                set
                {
                    this._AutoLogin_A = value;
                    this.Notify("AutoLogin_A");
                }
            }
        }

        private LoginWindowViewModel ViewModel = new LoginWindowViewModel();

        /// <summary>
        /// Holds the most recent window created by ShowDialog, so ShowDialog can read its view
        /// model after the modal loop ends.
        /// </summary>
        private static LoginWindow loginWindow = null;

        /// <summary>
        /// Static result flag. Login sets it true on success and ExitButton_Click sets it false.
        /// ShowDialog reads it after the window closes.
        /// </summary>
        private static bool ReturnState = false;

        /// <summary>
        /// Acts as a busy flag. The click and auto-login paths start a thread only when it is 0.
        /// Login raises it and resets it to 0 in its finally block.
        /// </summary>
        private int LoginCount = 0;

        private Thread LoginThread;

        private bool AllowAutoLogin;

        public LoginWindow(bool allowAutoLogin)
        {
            InitializeComponent();
            this.DataContext = this.ViewModel;
            this.AllowAutoLogin = allowAutoLogin;
            this.Loaded += LoginWindow_Loaded;
		}

        /// <summary>
        /// Finalizer that aborts any login thread. The empty catch also absorbs the
        /// NullReferenceException raised when no thread was ever started.
        /// </summary>
        ~LoginWindow()
        {
            try
            {
                this.LoginThread.Abort();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes UserName, the two auto-login flags and the current mDefine.Core_Mode as JSON.
        /// InitData reverses the byte mask below when it loads the file.
        /// </summary>
        private void SaveConfig()
        {
            Newtonsoft.Json.Linq.JObject ConfigObject = new Newtonsoft.Json.Linq.JObject();
            ConfigObject["UserName"] = this.ViewModel.UserName;
            // The password is persisted only when one of the auto-login options is on. Otherwise
            // the saved file carries no Password key, and InitData leaves the field empty.
            if (this.ViewModel.AutoLogin || this.ViewModel.AutoLogin_A)
            {
                ConfigObject["Password"] = this.ViewModel.Password;
            }
            ConfigObject["AutoLogin"] = this.ViewModel.AutoLogin;
            ConfigObject["AutoLogin_A"] = this.ViewModel.AutoLogin_A;
            ConfigObject["Core_Mode"] = mDefine.Core_Mode;
            byte[] ConfigBuffer = Encoding.UTF8.GetBytes(ConfigObject.ToString());
            // XOR with 85 is its own inverse, so the identical loop in InitData restores the UTF-8
            // JSON text.
            for (int i = 0; i < ConfigBuffer.Length; i++)
            {
                ConfigBuffer[i] = (byte)(ConfigBuffer[i] ^ 85);
            }
            File.WriteAllBytes(MainWindow.AppPath + "Config.ini", ConfigBuffer);
        }

        Random MyRnd = new Random();

        /// <summary>
        /// Builds a string of Length characters, each picked uniformly from Chars, including
        /// characters that appear there more than once. RndEncrypt uses it as filler, and
        /// RndDecrypt skips that filler by count alone.
        /// </summary>
        string GetRndString(int Length)
        {
            string Chars = "gybndrtfeikms4wlpxohuvjc7395812680SXUVWZOPQRJKDEFGCABIJKLMNOPQRSTLTUVWXYZabcdefghijklmnopqrstGHYIpqrsGH";
            string Result = "";
            for (int i = 0; i < Length; i++)
            {
                Result += Chars[MyRnd.Next(Chars.Length)];
            }
            return Result;
        }

        /// <summary>
        /// Tag table for the filler length. RndEncrypt prefixes entry i and then i filler
        /// characters, so RndDecrypt can find the table index from the first two characters and
        /// skip 2 + i characters.
        /// </summary>
        static string[] RndEncryptTable =
        {
            "kP", "AT", "jD", "wL", "Bn", "Qa", "Zf", "Oi", "Wu", "Hq", "Fz"
        };

        /// <summary>
        /// Tag table for the count of stripped Base64 '=' padding characters, from 0 to 2, indexed
        /// by that count.
        /// </summary>
        static string[] RndDecryptTable =
        {
            "kP", "AT", "jD"
        };

        /// <summary>
        /// Inverts every UTF-8 byte, Base64-encodes the result and strips the padding. It then adds
        /// a padding tag, a random filler tag and the filler. Any exception yields an empty string.
        /// </summary>
        string RndEncrypt(string Buffer)
        {
            try
            {
                string BuffString = "";
                int i;

                byte[] BuffByteArray = Encoding.UTF8.GetBytes(Buffer);
                for (i = 0; i < BuffByteArray.Length; i++)
                {
                    BuffByteArray[i] = (byte)~BuffByteArray[i];
                }

                BuffString = Convert.ToBase64String(BuffByteArray);

                // Base64 padding appears only at the end, so the first '=' marks where it starts.
                // For "connect" (7 bytes), the encoding has 12 characters with '=' at index 10.
                // HeadPos is then 2, the body keeps 10 characters and gets the "jD" prefix.
                int LastIndex;
                if ((LastIndex = BuffString.IndexOf('=')) != -1)
                {
                    int HeadPos = BuffString.Length - LastIndex;
                    BuffString = BuffString.Substring(0, LastIndex);
                    BuffString = RndDecryptTable[HeadPos] + BuffString;
                }
                else
                {
                    BuffString = RndDecryptTable[0] + BuffString;
                }

                // Next(1, 11) yields 1 to 10, so the filler is 1 to 10 characters long and entry 0
                // of the encrypt table is never produced. With HeadIndex 3, "connect" becomes
                // "wL", then 3 random characters, then "jD" and the 10-character body, 17
                // characters in all.
                int HeadIndex = MyRnd.Next(1, 11);
                return RndEncryptTable[HeadIndex] + GetRndString(HeadIndex) + BuffString;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reverses RndEncrypt. It reads the filler tag, skips the tag and the filler, reads the
        /// padding tag, restores the '=' characters, Base64-decodes and inverts the bytes. An
        /// unknown tag, too short an input or any decode error yields an empty string.
        /// </summary>
        string RndDecrypt(string Buffer)
        {
            try
            {
                int i, j;
                string Result = "";
                i = 0;

                if (Buffer.Length < 2)
                {
                    return "";
                }
                Result = Buffer.Substring(0, 2);
                // Matching the first two characters against the encrypt table gives the filler
                // length j. "wL" gives 3, so 2 + 3 characters are removed next.
                j = Array.FindIndex(RndEncryptTable, delegate (string target) { return target == Result; });
                if (j == -1)
                {
                    return "";
                }
                Buffer = Buffer.Substring(2 + j);


                if (Buffer.Length < 2)
                {
                    return "";
                }
                Result = Buffer.Substring(0, 2);
                // The index in this table is the number of '=' characters stripped during
                // encryption. "jD" gives 2, so "==" is appended.
                j = Array.FindIndex(RndDecryptTable, delegate (string target) { return target == Result; });
                if (j == -1)
                {
                    return "";
                }
                Buffer = Buffer.Substring(2) + "".PadRight(j, '=');

                // Pads to a multiple of 4 in case the input lacked the expected padding. When the
                // length is already a multiple of 4, 4 - 0 gives 4, which is turned into 0 below.
                j = 4 - Buffer.Length % 4;
                j = j >= 4 ? 0 : j;
                Buffer += "".PadRight(j, '=');

                byte[] BuffByteArray = Convert.FromBase64String(Buffer);
                for (i = 0; i < BuffByteArray.Length; i++)
                {
                    BuffByteArray[i] = (byte)~BuffByteArray[i];
                }
                Result = Encoding.UTF8.GetString(BuffByteArray);


                return Result;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// InitData runs on the UI thread, so the UDP request in OnConfigLogin holds up the window
        /// until it returns.
        /// </summary>
        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.InitData();
        }

        private ServerConfig serverConfig;
        /// <summary>
        /// Reads "address:port" from ServerConfig.ini and sends an encrypted "connect" datagram
        /// there. A decrypted reply containing "status" is deserialized into serverConfig. A
        /// timeout or any config error leaves serverConfig null.
        /// </summary>
        private void OnConfigLogin()
        {
            if (File.Exists(MainWindow.AppPath + "ServerConfig.ini"))
            {
                try
                {
                    // The split must yield exactly two parts, so any extra ':' in the file counts
                    // as malformed.
                    string[] Config = File.ReadAllText(MainWindow.AppPath + "ServerConfig.ini").Split(new char[] { ':' });
                    if (Config.Length != 2)
                    {
                        throw new Exception("端口配置内容错误");
                    }
                    IPAddress _IPAddress = null;
                    int _Port=0;

                    IPAddress.TryParse(Config[0], out _IPAddress);
                    int.TryParse(Config[1], out _Port);

                    // TryParse leaves the address null or the port 0 on failure. A port written as
                    // 0 is also refused here.
                    if (_IPAddress == null || _Port == 0)
                    {
                        throw new Exception("端口配置内容错误");
                    }

                    // Each pass uses a new socket and a new send. A pass starts over only when
                    // ReceiveFrom throws. A wait of more than one second with no data ends the
                    // loop through the exception below.
                    while (true)
                    {
                        Socket ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        EndPoint EndPoint = new IPEndPoint(_IPAddress, _Port);
                        IOControlSocketForReceiveFrom(ServerSocket);

                        byte[] SendBuffer = Encoding.UTF8.GetBytes(RndEncrypt("connect"));
                        ServerSocket.SendTo(SendBuffer, EndPoint);

                        bool Retry = false;
                        DateTime StartTime = DateTime.Now;
                        while (true)
                        {
                            // Poll with a 1-microsecond timeout returns almost at once. The inner
                            // loop therefore spins, checking the clock until data arrives or more
                            // than a second has passed.
                            if (ServerSocket.Poll(1, SelectMode.SelectRead))
                            {
                                byte[] Buffer = new byte[65536 + 1024];
                                EndPoint = new IPEndPoint(IPAddress.Any, 0);
                                try
                                {
                                    int RecvLength = ServerSocket.ReceiveFrom(Buffer, 0, Buffer.Length, SocketFlags.None, ref EndPoint);
                                    // The socket is closed as soon as one datagram has been read,
                                    // because only a single reply is expected.
                                    try
                                    {
                                        if (ServerSocket != null)
                                        {
                                            ServerSocket.Close();
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    string nBuffer = RndDecrypt(Encoding.UTF8.GetString(Buffer, 0, RecvLength));
                                    // A reply without "status" is treated as not usable and leaves
                                    // serverConfig unchanged. The method still returns, without
                                    // retrying.
                                    if (nBuffer.IndexOf("status") != -1)
                                    {
                                        this.serverConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<VelmeVo.Utils.ServerConfig>(nBuffer);
                                    }
                                    return;
                                }
                                catch
                                {
                                    // A failed ReceiveFrom closes this socket and sets Retry, so
                                    // the outer loop sends a fresh "connect" on a new socket.
                                    try
                                    {
                                        if (ServerSocket != null)
                                        {
                                            ServerSocket.Close();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    Retry = true;
                                    break;
                                }
                            }
                            else
                            {
                                DateTime NowTime = DateTime.Now;

                                TimeSpan TimeOut = NowTime.Subtract(StartTime);
                                if (TimeOut.TotalSeconds > 1)
                                {
                                    break;
                                }
                            }
                        }

                        if (Retry)
                        {
                            continue;
                        }

                        // Reaching this line means the one-second wait ran out. The exception is
                        // caught by the outer handler, which clears serverConfig.
                        throw new Exception("请求服务器初始化请求超时,服务器端口配置情况:"+_IPAddress.ToString()+":"+_Port.ToString()+",准备重试!");
                    }
                }
                catch
                {
                    this.serverConfig = null;
                }
            }
        }

        /// <summary>
        /// Applies a vendor Winsock input control code, built as IOC_IN | IOC_VENDOR | 12, with a
        /// single byte of false as its input buffer. It is called before the first SendTo on each
        /// new socket.
        /// </summary>
        private void IOControlSocketForReceiveFrom(Socket SocketBuffer)
        {
            uint IOC_VENDOR = 0x18000000;
            uint IOC_IN = 0x80000000;
            uint IOC_WS2 = IOC_IN | IOC_VENDOR | 12;
            SocketBuffer.IOControl((int)IOC_WS2, new Byte[] { Convert.ToByte(false) }, null);
        }

        /// <summary>
        /// ServerConfig.ini takes precedence: when it exists, Config.ini is not read at all, and
        /// that path never starts an automatic login.
        /// </summary>
        private void InitData()
        {
            FileHelpUtils.Log("初始化登录窗口");
            if (File.Exists(MainWindow.AppPath + "ServerConfig.ini"))
            {
                FileHelpUtils.Log("开始服务器初始化");
                this.OnConfigLogin();
                FileHelpUtils.Log("结束服务器初始化");

                // Server-supplied credentials go into both the view model and the PasswordBox,
                // because the PasswordBox cannot be data-bound. Setting the PasswordBox raises
                // PasswordChanged, which writes the same value back.
                if (this.serverConfig != null)
                {
                    this.ViewModel.UserName = this.serverConfig.UserName;
                    this.ViewModel.Password = this.serverConfig.Password;
                    this.PasswordBox.Password = this.ViewModel.Password;
                    // IsBackupMode maps to mode 0, anything else to mode 1. SaveConfig later
                    // persists whichever mode is set here.
                    if (this.serverConfig.IsBackupMode)
                    {
                        mDefine.Core_Mode = 0;
                    }
                    else
                    {
                        mDefine.Core_Mode = 1;
                    }
                    FileHelpUtils.Log("服务器初始化配置成功，开始初始化登录界面");
                }
                else
                {
                    FileHelpUtils.Log("服务器初始化失败，普通模式进入登录页");
                }
            }
            else if (File.Exists(MainWindow.AppPath + "Config.ini"))
            {
                // Unmasks the bytes with the same XOR 85 that SaveConfig used. If parsing fails,
                // ConfigObject stays empty, every key below reads null and Core_Mode falls back to
                // 1.
                byte[] ConfigBuffer = File.ReadAllBytes(MainWindow.AppPath + "Config.ini");
                for (int i = 0; i < ConfigBuffer.Length; i++)
                {
                    ConfigBuffer[i] = (byte)(ConfigBuffer[i] ^ 85);
                }
                JObject ConfigObject = new JObject();

                try
                {
                    ConfigObject = JObject.Parse(Encoding.UTF8.GetString(ConfigBuffer));

                }
                catch
                {

                }
                if (ConfigObject["UserName"] != null)
                {
                    this.ViewModel.UserName = ConfigObject["UserName"].ToString();
                }
                if (ConfigObject["Password"] != null)
                {
                    this.ViewModel.Password = ConfigObject["Password"].ToString();
                    this.PasswordBox.Password = this.ViewModel.Password;
                }
                if (ConfigObject["AutoLogin"] != null)
                {
                    this.ViewModel.AutoLogin = bool.Parse(ConfigObject["AutoLogin"].ToString());
                }
                if (ConfigObject["AutoLogin_A"] != null)
                {
                    this.ViewModel.AutoLogin_A = bool.Parse(ConfigObject["AutoLogin_A"].ToString());
                }
                // A saved Core_Mode is applied as is. When the key is absent, the mode defaults to
                // 1.
                if (ConfigObject["Core_Mode"] != null)
                {
                    mDefine.Core_Mode = int.Parse(ConfigObject["Core_Mode"].ToString());
                    if (mDefine.Core_Mode == 1) { FileHelpUtils.Log("设置主服务器模式"); } else { FileHelpUtils.Log("设置备用服务器模式"); }
                }
                else
                {
                    mDefine.Core_Mode = 1;
                    FileHelpUtils.Log("设置主服务器模式");
                }


                // Only AutoLogin_A starts a login here, and only when no login is running. Login
                // then runs with the values just loaded.
                if (this.ViewModel.AutoLogin_A)
                {
                    System.Threading.Thread.Sleep(20);
                    if (this.LoginCount == 0)
                    {
                        LoginThread = new Thread(this.Login);
                        LoginThread.IsBackground = true;
                        LoginThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Records a failed result before closing, so ShowDialog returns null after this button.
        /// </summary>
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            ReturnState = false;
            this.Close();
        }

        /// <summary>
        /// Bridges PasswordBox.Password, which is not bindable, into the view model. This also
        /// updates PasswordIsEmpty and UserNameAndPasswordOK.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Password = (sender as PasswordBox).Password;
        }

        /// <summary>
        /// Starts Login on a background thread so the UI stays responsive during the blocking call.
        /// LoginCount keeps a second click from starting a second thread while one is running.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.LoginCount == 0)
            {
                LoginThread = new Thread(this.Login);
                LoginThread.IsBackground = true;
                LoginThread.Start();
            }
        }

        /// <summary>
        /// Runs on the worker thread and writes view-model properties that the bindings observe.
        /// The window is closed only through the Dispatcher. Whatever the outcome, finally resets
        /// the caption and LoginCount.
        /// </summary>
        private void Login()
        {
            this.LoginCount++;
            this.ViewModel.LoginInformation = "登录中";
            FileHelpUtils.Log("开始登录操作");

            // The config is saved before validation, so the typed user name and flags persist even
            // when the attempt fails or is rejected.
            this.SaveConfig();
            FileHelpUtils.Log("保存本地登录缓存");
            try
            {
                FileHelpUtils.Log("开始预检验输入框内容");

                // Both fields must be non-empty. Otherwise the empty-field message is shown and no
                // LognIn call is made.
                if (this.ViewModel.UserName.Length == 0 || this.ViewModel.Password.Length == 0)
                {
                    FileHelpUtils.Log("验证失败退出操作");
                    this.ViewModel.ErrorMessageVisiblity = Visibility.Visible;
                    return;
                }

                FileHelpUtils.Log("开始底层登录操作");
                // LognIn blocks until it returns a status code. 1 means success here and 108 has
                // its own branch. Every other value takes the generic error path.
                int LoginResult = AcceleratorUtils.LognIn(this.ViewModel.UserName, this.ViewModel.Password);

                FileHelpUtils.Log("底层登录操作返回状态：");
                if (LoginResult == 1)
                {
                    FileHelpUtils.Log("登录成功！");
                    ReturnState = true;
                    this.ViewModel.LoginInformation = "登录成功";
                    FileHelpUtils.Log(this.ViewModel.UserName + " 登录成功");
                    // The one-second pause leaves the success caption visible before the window
                    // closes.
                    System.Threading.Thread.Sleep(1000);
                    // Close must run on the UI thread, so it is invoked through the Dispatcher.
                    // The finally block runs after Close returns.
                    Dispatcher.Invoke(new ThreadStart(() =>
                    {
                        this.Close();
                    }));
                }
                else if (LoginResult == 108)
                {
                    // Code 108 shows the login error message without replacing ErrorInformation,
                    // so the default prompt text is left in place.
                    FileHelpUtils.Log("已在其他地方登录");
                    FileHelpUtils.Log(this.ViewModel.UserName + " 登录失败");
                    this.ViewModel.LoginInformation = "请重新登录";
                    this.ViewModel.LoginErrorMessageVisiblity = Visibility.Visible;
                }
                else
                {
                    FileHelpUtils.Log("请确定国家  用户名或账户密码正确，否则无法登陆");
                    FileHelpUtils.Log(this.ViewModel.UserName + " 登录失败");
                    // Get_ErrorInfo is expected to return JSON. If parsing fails, ErrorObject
                    // stays empty and every field check below is skipped.
                    string ErrorMessage = AcceleratorUtils.Get_ErrorInfo();
                    JObject ErrorObject = new JObject();
                    try
                    {
                        ErrorObject = JObject.Parse(ErrorMessage);
                    }
                    catch
                    {

                    }
                    // The shown message is "result message". For
                    // {"result":3,"message":"m","description":"d"}, ErrorInformation becomes "3
                    // m". The log gets "3 ", then a server-response label and "d".
                    string Prefix = "";

                    if (ErrorObject["result"] != null)
                    {
                        Prefix = ErrorObject["result"].ToString()+" ";
                    }

                    if (ErrorObject["message"] != null)
                    {
                        this.ViewModel.ErrorInformation = Prefix+ErrorObject["message"].ToString();
                    }
                    if (ErrorObject["description"] != null)
                    {
                        Prefix = Prefix + " 服务器响应：" + ErrorObject["description"].ToString();
                    }
                    FileHelpUtils.Log(Prefix);
                    this.ViewModel.LoginErrorMessageVisiblity = Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                FileHelpUtils.Log("登录操作发生异常。");
                FileHelpUtils.Log(e.ToString());
            }
            finally
            {
                // Runs after every path, including the early return for empty fields and the
                // success path, so a new login can always be started afterwards.
                this.ViewModel.LoginInformation = "登录";
                this.LoginCount = 0;
                FileHelpUtils.Log("登录操作完成\n\n");
            }
        }

        /// <summary>
        /// Enter in an input box behaves like clicking Login. The handler ignores both arguments,
        /// so passing nulls is harmless.
        /// </summary>
        private void Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.LoginButton_Click(null, null);
            }
        }

        /// <summary>
        /// Shows the login window modally and blocks until it closes. When ReturnState is set, it
        /// builds a UserInfo from the typed credentials and the accelerator's login info. Otherwise
        /// it returns null.
        /// </summary>
        public static UserInfo ShowDialog(bool allowAutoLogin)
        {
            loginWindow = new LoginWindow(allowAutoLogin);
            loginWindow.ShowDialog();

            // ReturnState is static and is only reset by ExitButton_Click, so its value at this
            // point comes from the last Login or Exit that ran.
            if (ReturnState)
            {
                mDefine.SDK_login=true;

                UserInfo myUserInfo = new UserInfo();
                myUserInfo.UserName = loginWindow.ViewModel.UserName;
                myUserInfo.Password = loginWindow.ViewModel.Password;

                // Login info is parsed as JSON. If parsing fails, an empty object is used, and
                // Expire_date keeps whatever value it had before.
                string MyUserInfo = Utils.AcceleratorUtils.Get_LoginInfo();
                Newtonsoft.Json.Linq.JObject AcceleratorObject = new Newtonsoft.Json.Linq.JObject();
                try
                {
                    AcceleratorObject = Newtonsoft.Json.Linq.JObject.Parse(MyUserInfo);
                }
                catch
                {

                }
                if (AcceleratorObject["end_date"] != null)
                {
                    myUserInfo.Expire_date = "生效期:" + AcceleratorObject["end_date"].ToString();
                }

                // Type labels depend on mDefine.User_Type values 2, 3 and 4. Other values leave
                // Type unset.
                if (mDefine.User_Type == 2)
                {
                    myUserInfo.Type = "尊贵的黄金会员";
                }
                if (mDefine.User_Type == 3)
                {
                    myUserInfo.Type = "永久试用账户";
                }
                if (mDefine.User_Type == 4)
                {
                    myUserInfo.Type = "尊贵的白银会员";
                }

                // Any nonzero User_Info overrides the label chosen above with the same label used
                // for User_Type 4.
                if (mDefine.User_Info != 0)
                {
                    myUserInfo.Type = "尊贵的白银会员";
                }



                return myUserInfo;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Register_Click and ForgetPasswordButton_Click open the same address through
        /// Process.Start, which hands it to the system's default handler.
        /// </summary>
        private void Register_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.account.example/");
        }
        private void ForgetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.account.example/");
        }
    }
}
