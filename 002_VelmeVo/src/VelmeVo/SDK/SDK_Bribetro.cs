/*
 * Wraps the LanveRix App and Speedup calls in instance methods that share state through static
 * mDefine fields. Each L3_ wrapper returns 0 (or 0.0) without calling the SDK when
 * mDefine.SDK_Model is 2, and turns any exception into that same 0. L3_LognIn sets the SDK up in
 * driver or LSP mode and records in mDefine.SDK_Load whether it loaded, then logs in. L3_LognOut
 * reads that flag to decide whether to unload before logging out. The speed, byte-counter and info
 * methods forward straight to Speedup or App.
 */
using LanveRix.API;
using LanveRix.Models;
using System.Runtime.CompilerServices;
using VelmeVo.Utils;

namespace VelmeVo.SDK
{
    internal class SDK_Bribetro
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_LognIn(string sName, string sPassword, string ClientVersion)
        {
            try
            {
                FileHelpUtils.Log("");
                // The SDK_Model 2 skip happens before SDK_Load is reset, so a load flag from an
                // earlier call is kept.
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                FileHelpUtils.Log("");
                // Cleared before any Init so that the flag is 1 only when this call's Init
                // returned 1. L3_LognOut relies on it to decide whether to call App.Unload.
                mDefine.SDK_Load = 0;

                int result = 0;
                // Core_Mode 2 goes straight to LSP. Any other value, including 3, is overwritten
                // with 1 and the driver is tried first.
                if (mDefine.Core_Mode == 2)
                {
                    FileHelpUtils.Log("lsp_sdk");
                    result = App.Init(SpeedupMode.Lsp, mDefine.Server_Current);
                    if (result == 1)
                    {
                        FileHelpUtils.Log("lsp_sdk_down");
                        mDefine.SDK_Load = 1;
                    }
                    else
                    {
                        FileHelpUtils.Log("lsp_sdk_same");
                        // An LSP result of 107 is reported to the caller as 108 and skips Login.
                        // Any other result that is not 1 still goes on to Login.
                        if (result == 107)
                        {
                            result = 108;
                            return result;
                        }
                    }
                }
                else
                {
                    mDefine.Core_Mode = 1;
                    FileHelpUtils.Log("driver_sdk");
                    result = App.Init(SpeedupMode.Driver, mDefine.Server_Current);
                    if (result == 1)
                    {
                        FileHelpUtils.Log("driver_sdk_down");
                        mDefine.SDK_Load = 1;
                    }
                    else
                    {
                        // A driver result of 108 starts a fallback. Core_Mode becomes 2, so later
                        // calls go straight to LSP, and Init is retried in LSP mode, whose result
                        // replaces the driver's.
                        if (result == 108)
                        {
                            mDefine.Core_Mode = 2;
                            FileHelpUtils.Log("driver_sdk_un");
                            FileHelpUtils.Log("auto change to lsp!");
                            result = App.Init(SpeedupMode.Lsp, mDefine.Server_Current);
                            if (result == 1)
                            {
                                FileHelpUtils.Log("lsp_sdk_down");
                                mDefine.SDK_Load = 1;
                            }
                            else
                            {
                                FileHelpUtils.Log("lsp_sdk_same");
                                if (result == 107)
                                {
                                    result = 108;
                                    return result;
                                }
                            }
                        }
                        // This is reached with 107 only when the driver Init itself returned 107,
                        // because an LSP 107 in the fallback has already returned. Traced
                        // examples: driver 107 sets Core_Mode 3 and returns 108; driver 108
                        // followed by LSP 1 sets SDK_Load to 1 and goes on to Login.
                        if (result == 107)
                        {
                            mDefine.Core_Mode = 3;
                            result = 108;
                            return result;
                        }
                    }
                }

                // The Login result is returned unchanged, and the language is always Chinese.
                result = App.Login(sName, sPassword, ClientVersion, Language.Chinese);
                return result;
            }
            catch
            {
                // An exception from Init or Login gives 0, the same value as the SDK_Model 2 skip,
                // so the return value alone cannot tell the two apart.
                return 0;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_LognOut()
        {
            // Cleared before the SDK_Model check and outside the try, so the logged-in flag resets
            // even when the SDK is skipped or Unload throws.
            mDefine.SDK_login = false;
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                // Unloads only when this session's Init reported 1. Resetting SDK_Load stops a
                // second logout from unloading again.
                if (mDefine.SDK_Load == 1)
                {
                    App.Unload();
                    mDefine.SDK_Load = 0;
                }
                // Logout runs whether or not Unload ran, and its result is returned.
                return App.Logout();
            }
            catch
            {
                return 0;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_StartSpeed(int i_gid)
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                // The game id is passed through unchanged. The result is 0 on the SDK_Model 2 skip
                // or on an exception.
                return Speedup.StartSpeedup(i_gid);
            }
            catch
            {
                return 0;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_StopSpeed()
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                return Speedup.StopSpeedup();
            }
            catch
            {
                return 0;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_StartSuccess()
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                return Speedup.StartSuccess();
            }
            catch
            {
                return 0;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_ExitSpeed()
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                return Speedup.ExitSpeed();
            }
            catch
            {
                return 0;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public double L3_SendByte()
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0.0;
                }
                // The counter is returned as a double, and 0.0 covers both the skip and an
                // exception.
                return Speedup.SendByte();
            }
            catch
            {
                return 0.0;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public double L3_RecvByte()
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0.0;
                }
                return Speedup.ReceiveByte();
            }
            catch
            {
                return 0.0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_StartProcess()
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                // Both paths return 0 without any SDK call.
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_LognOut_Exit()
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                // Both paths return 0 without any SDK call.
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int L3_SendChinesizeType(int i_gid)
        {
            try
            {
                if (mDefine.SDK_Model == 2)
                {
                    return 0;
                }
                return Speedup.L3_SendChinesizeType(i_gid);
            }
            catch
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Send_YY_Info(int gameId, int yyId)
        {
            try
            {
                // Unlike the L3_ wrappers there is no SDK_Model check, so this forwards even when
                // the model is 2.
                return Speedup.Send_YY_Info(gameId, yyId);
            }
            catch
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Get_YY_NEW()
        {
            // The Get_ and Set_ methods have no try/catch, so exceptions from App reach the
            // caller.
            return App.ReturnNewYY();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Get_LoginInfo()
        {
            return App.LoginReturnInfo();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Set_LoginInfo(int i_Start)
        {
            return App.SetNetWorkReturnInfo(i_Start);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Get_ErrorInfo()
        {
            return App.GetErrorInfo();
        }
    }
}
