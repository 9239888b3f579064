/*
 * Keeps per-user string settings in a registry key under HKEY_CURRENT_USER, with a path built from
 * Resource.regKey, and turns a per-user startup entry on or off. Write and Read each get that key
 * from OpenMyUserInfoKey and close it in their finally blocks, so no key handle lasts beyond one
 * call. No failure leaves Write, Read or SetBootStart: errors become false or an empty string, and
 * Write and SetBootStart also log them.
 */
using Microsoft.Win32;
using NaLog;
using System;
namespace NaTools.Tools
{
    public class MyRegistry
    {
        // 打开注册表节点
        static private RegistryKey OpenMyUserInfoKey()
        {
            // Returns a writable key that the caller owns and must close. It first tries to open
            // the existing subkey and, if that fails or yields null, creates it. Every failure,
            // including one from CreateSubKey, is turned into the same generic exception, so the
            // original cause is not passed on.
            try
            {
                RegistryKey rKey = null;
                // Builds the path Software\{Major}\{Minor}\{UserInfo} relative to
                // HKEY_CURRENT_USER from three Resource.regKey values.
                string subkey = String.Format(@"Software\{0}\{1}\{2}", Resource.regKey.Major, Resource.regKey.Minor, Resource.regKey.UserInfo);

                try
                {
                    // Opening with writable=true is required because Write calls SetValue on the
                    // returned key.
                    rKey = Registry.CurrentUser.OpenSubKey(subkey, true);
                }
                catch (Exception)
                {
                    // Errors here are swallowed on purpose so that control reaches the
                    // CreateSubKey fallback below.
                    ;
                }

                if (null == rKey)
                {
                    // CreateSubKey opens the key if it already exists and creates it otherwise,
                    // and the result is writable.
                    rKey = Registry.CurrentUser.CreateSubKey(subkey);
                }

                if (null == rKey)
                {
                    throw new Exception("注册表打开失败");
                }

                return rKey;
            }
            catch (Exception)
            {
                throw new Exception("注册表打开失败");
            }
        }

        // 写入注册表节点
        static public bool Write(string key, string value)
        {
            RegistryKey rKey = null;
            try
            {
                rKey = OpenMyUserInfoKey();
                // Always stores the value as a REG_SZ string, so Read gets it back as text.
                rKey.SetValue(key, value, RegistryValueKind.String);
                return true;
            }
            catch (Exception e)
            {
                // Logs the key, the value and the full exception, then reports failure through the
                // return value.
                NaLog.mLog.Error(string.Format(@"写入注册表失败  key={0}, value={1}, ErrorMsg={2}", key, value, e.ToString()));
                return false;
            }
            finally
            {
                // rKey stays null when OpenMyUserInfoKey threw, so the null check keeps Close from
                // being called on nothing.
                if (null != rKey)
                {
                    rKey.Close();
                }
            }
        }

        // 读取注册表节点
        static public string Read(string key)
        {
            RegistryKey rKey = null;
            try
            {
                rKey = OpenMyUserInfoKey();
                // GetValue returns null for a missing name. ToString on that throws, and the catch
                // below turns it into "".
                object val = rKey.GetValue(key, null);
                return val.ToString();
            }
            catch (Exception)
            {
                // The caller cannot tell a missing value, a failed open and a stored empty string
                // apart, because all three return "".
                return "";
            }
            finally
            {
                if (null != rKey)
                {
                    rKey.Close();
                }
            }
        }

        // 设置开机启动
        static public bool SetBootStart(bool value, string AppPathAndName)
        {
            try
            {
                if (value)
                {
                    // The startup command is the application path in double quotes with the
                    // -autolaunch argument appended.
                    string s = "\"" + AppPathAndName + "\"" + "-autolaunch";
                    RegistryKey registryMachine = Registry.CurrentUser;
                    // CreateSubKey opens the per-user Run key, or creates it if it is missing, in
                    // writable form, and both branches need that.
                    RegistryKey registrySoftware = registryMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");

                    // The entry name "ralrizo" must stay the same as in the delete branch, or
                    // disabling would leave the old entry in place.
                    registrySoftware.SetValue("ralrizo", s);
                    registrySoftware.Close();
                    registryMachine.Close();
                }
                else
                {
                    string s = "\"" + AppPathAndName + "\"" + "-autolaunch";
                    RegistryKey registryMachine = Registry.CurrentUser;
                    RegistryKey registrySoftware = registryMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");

                    // throwOnMissingValue is false, so turning off a startup entry that does not
                    // exist still returns true.
                    registrySoftware.DeleteValue("ralrizo", false);
                    registrySoftware.Close();
                    registryMachine.Close();
                }

                return true;
            }
            catch (System.Exception err)
            {
                NaLog.mLog.Error(string.Format("Exception:{0}", err.ToString()));
            }

            // Reached only when an exception was caught and logged.
            return false;
        }
    }
}
