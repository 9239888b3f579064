/*
 * Wraps the acceleration service calls so that every operation goes either through a new
 * SDK.SDK_Bribetro instance, when mDefine.SDK_L3 is true, or through the native exports declared
 * below. Most wrappers turn the integer status into a bool that is true only for 1. Login and game
 * setup share the User.ini file beside the application: UpdateGameInfo and LognIn recreate it, and
 * StartSpeed and L3_SendChinesizeType delete it. LognIn also decodes the returned status into
 * account fields on mDefine and creates or removes the file at mDefine.vip_path.
 */
using System;
using System.Net.NetworkInformation;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using VelmeVo;

namespace VelmeVo.Utils
{
    public class AcceleratorUtils
    {
        /// <summary>
        /// Native entry points used only when mDefine.SDK_L3 is false; each returns an int status,
        /// and the wrappers below treat 1 as success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("BlackDesert_32.dll")]
        static extern int B5_LognIn();

        [System.Runtime.InteropServices.DllImport("BlackDesert_32.dll")]
        public static extern int B5_LognOut();

        [System.Runtime.InteropServices.DllImport("BlackDesert_32.dll")]
        static extern int B5_StartSpeed();

        [System.Runtime.InteropServices.DllImport("BlackDesert_32.dll")]
        public static extern int B5_StartSuccess();

        [System.Runtime.InteropServices.DllImport("BlackDesert_32.dll")]
        public static extern int B5_StopSpeed();

        [System.Runtime.InteropServices.DllImport("BlackDesert_32.dll")]
        public static extern int B5_ExitSpeed();

        [System.Runtime.InteropServices.DllImport("BlackDesert_32.dll")]
        public static extern int B5_SendByte();

        [System.Runtime.InteropServices.DllImport("BlackDesert_32.dll")]
        public static extern int B5_RecvByte();

        /// <summary>
        /// Rebuilds User.ini from an empty file and writes the game id and the fixed version value
        /// "pc" into its login section; userName and password are not written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateGameInfo(string userName, string password, int gameId) {
            // Deleting first drops keys left from a previous run, so the file then holds only the
            // two keys written below.
            File.Delete(MainWindow.AppPath + "User.ini");
            if (!File.Exists(MainWindow.AppPath + "User.ini")) {
                FileStream file = File.Create(MainWindow.AppPath + "User.ini");
                file.Close();
            }
            FileHelpUtils.WritePrivateProfileString("login", "gameid", gameId.ToString(), MainWindow.AppPath + "User.ini");
           
            FileHelpUtils.WritePrivateProfileString("login", "version", "pc", MainWindow.AppPath + "User.ini");
            // The file is only opened for reading and closed again; nothing is read from it.
            FileStream file2 = File.OpenRead(MainWindow.AppPath + "User.ini");
            file2.Flush();
            file2.Close();
        }

        /// <summary>
        /// Starts acceleration for a game, stopping a running session first so that a start is
        /// never issued while one is already active; returns the backend's raw status.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int StartSpeed(string userName, string password, int gameId) {
            int retValue = 0;
            // The L3 path passes gameId to the start call, while the native start takes no
            // arguments.
            if (mDefine.SDK_L3) {
                SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
                if (sdk.L3_StartSuccess() == 1) {
                    sdk.L3_StopSpeed();
                }
                retValue = sdk.L3_StartSpeed(gameId);
            }
            else {
                if (B5_StartSuccess() == 1) {
                    B5_StopSpeed();
                }
                retValue = B5_StartSpeed();
            }
            // User.ini is removed whatever the start result, so UpdateGameInfo must run again
            // before the next start that needs it.
            File.Delete(MainWindow.AppPath + "User.ini");
            return retValue;
        }

        /// <summary>
        /// Stops acceleration and reports true only when the backend returns exactly 1; any other
        /// status, including 0, gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool StopSpeed() {
            bool ret = true;
            int retValue = 0;
            if (mDefine.SDK_L3) {
                SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
                retValue = sdk.L3_StopSpeed();
            }
            else {
                retValue = B5_StopSpeed();
            }

            if (retValue == 1) {
                ret = true;
            }
            else {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Same status mapping as StopSpeed, applied to the exit call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ExitSpeed() {
            bool ret = true;
            int retValue = 0;
            if (mDefine.SDK_L3) {
                SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
                retValue = sdk.L3_ExitSpeed();
            }
            else {
                retValue = B5_ExitSpeed();
            }

            if (retValue == 1) {
                ret = true;
            }
            else {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Only the L3 backend supports this call; on the native path the status is forced to 0, so
        /// the method always returns false there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LognOut_Exit() {
            bool ret = true;
            int retValue = 0;
            if (mDefine.SDK_L3) {
                SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
                retValue = sdk.L3_LognOut_Exit();
            }
            else {
                retValue = 0;
            }

            if (retValue == 1) {
                ret = true;
            }
            else {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Logs in and decodes the status: 108 means bad credentials, 0 or below is also a failure,
        /// and any other positive value encodes account type and time info in its tens and units
        /// digits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int LognIn(string userName, string password) {
            File.Delete(MainWindow.AppPath + "User.ini");
            if (!File.Exists(MainWindow.AppPath + "User.ini")) {
                FileStream file = File.Create(MainWindow.AppPath + "User.ini");
                file.Close();
            }
            FileStream file2 = File.OpenRead(MainWindow.AppPath + "User.ini");
            file2.Flush();
            file2.Close();
            // The assembly version string is sent only to the L3 login.
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            int retValue = 0;
            if (mDefine.SDK_L3) {
                SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
                retValue = sdk.L3_LognIn(userName, password, version);
            }
            else {
                retValue = B5_LognIn();
            }

            // Checked before the general success test because 108 is positive and would otherwise
            // be decoded as an account.
            if (retValue == 108) {
                FileHelpUtils.Log("账号或者密码错误");
                return retValue;
            }

            if (retValue >= 1) {
                FileHelpUtils.Log("登录成功");
                // Example: a status of 42 gives User_Type 4 and User_Info 42 - 40 - 1 = 1; a
                // status of 41 gives User_Info 0.
                mDefine.User_Type = retValue / 10;
                mDefine.User_Info = (retValue - mDefine.User_Type * 10) - 1;
                // Free_Type defaults to 2 and becomes 1 only when User_Info is non-zero, so 42
                // gives 1 and 41 gives 2.
                mDefine.Free_Type = 2;
                if (mDefine.User_Info != 0) {
                    mDefine.Free_Type = 1;
                }
                // A type-4 account with User_Info 0 is recorded as type 3, so a status of 41 ends
                // up as User_Type 3.
                if (mDefine.User_Type == 4) {
                    if (mDefine.User_Info == 0) {
                        mDefine.User_Type = 3;
                    }
                }
                string sLog = "登陆成功:" + retValue + "用户权限:" + mDefine.User_Type + " " + mDefine.User_Info + " 时间类型:" + mDefine.Free_Type;
                FileHelpUtils.Log(sLog);
                // The file at vip_path is kept in step with Free_Type: it exists exactly when
                // Free_Type is 1 after a successful login.
                if (mDefine.Free_Type == 1) {
                    if (!File.Exists(mDefine.vip_path)) {
                        File.Create(mDefine.vip_path).Close();
                    }
                }
                else {
                    if (File.Exists(mDefine.vip_path)) {
                        File.Delete(mDefine.vip_path);
                    }
                }
                // Every successful login returns 1 rather than the raw status, so callers see 108,
                // 1 or 0 only.
                return 1;
            }
            FileHelpUtils.Log("账号或者密码错误");
            return 0;
        }

        /// <summary>
        /// Ends the session only if acceleration reports it is running; the L3 path logs out, while
        /// the native path only stops acceleration. The credentials are not used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LognPut(string userName, string password) {
            if (mDefine.SDK_L3) {
                SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
                if (sdk.L3_StartSuccess() == 1) {
                    sdk.L3_LognOut();
                }
            }
            else {
                if (B5_StartSuccess() == 1) {
                    B5_StopSpeed();
                }
            }
        }

        /// <summary>
        /// On the native path there is nothing to send, so the status is taken as 1 and the method
        /// returns true; User.ini is deleted on both paths.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool L3_SendChinesizeType(int gameId) {
            bool ret = true;
            int retValue = 0;
            if (mDefine.SDK_L3) {
                SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
                retValue = sdk.L3_SendChinesizeType(gameId);
            }
            else {
                retValue = 1;
            }
            if (retValue == 1) {
                ret = true;
            }
            else {
                ret = false;
            }
            File.Delete(MainWindow.AppPath + "User.ini");
            return ret;
        }

        /// <summary>
        /// The remaining methods always use the L3 SDK, whatever mDefine.SDK_L3 holds, and pass its
        /// results through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Send_YY_Info(int gameId, int yyId) {
            SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
            int retValue = sdk.Send_YY_Info(gameId,yyId);
            return retValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Get_YY_NEW() {
            SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
            int retValue = sdk.Get_YY_NEW();
            return retValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get_LoginInfo()
        {
            SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
            return sdk.Get_LoginInfo() ;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Set_LoginInfo(int i_Start)
        {
            SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
            return sdk.Set_LoginInfo(i_Start);

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get_ErrorInfo()
        {
            SDK.SDK_Bribetro sdk = new SDK.SDK_Bribetro();
            return sdk.Get_ErrorInfo();

        }
    }

}
